# Shared by the project's commands: installs Mono when it is missing, builds, and starts the
# stand-ins (moto's S3 server, stubs/FTSWebServer), which are stopped when the command ends.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."

if ! command -v mono >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi

stand_ins=()
stop_stand_ins() {
    for pid in "${stand_ins[@]+"${stand_ins[@]}"}"; do kill "$pid" 2>/dev/null || true; done
}
trap stop_stand_ins EXIT

build() {
    dotnet build Backend.slnx -nologo -v q
}

wait_for() {
    for _ in $(seq 150); do
        curl -s -o /dev/null "$1" && return 0
        sleep 0.2
    done
    echo "$1 does not answer" >&2
    return 1
}

# start_s3 PORT BUCKET: moto's S3 server on this machine, with BUCKET created.
start_s3() {
    moto_server -H 127.0.0.1 -p "$1" >/dev/null 2>&1 &
    stand_ins+=($!)
    wait_for "http://127.0.0.1:$1/"
    curl -s -f -o /dev/null -X PUT "http://127.0.0.1:$1/$2"
}

# start_fts PORT USER PASSWORD: the FTS stand-in, with the one account that may sign in.
start_fts() {
    mono stubs/FTSWebServer/bin/Debug/net48/FTSWebServer.exe "http://127.0.0.1:$1/" "$2" "$3" >/dev/null &
    stand_ins+=($!)
    wait_for "http://127.0.0.1:$1/content/0"
}
