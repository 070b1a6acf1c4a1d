// Stand-in for the native LogSys logging library, a Windows DLL that can't be had here. It has the
// entry points that System.LogSys (System.LogSys/src/LogSys.NET.cs) calls and writes each log entry as
// one line to standard error. Screenshots, window selection and problem reports have no screen or
// mail service here: they only write a line saying what was asked.
using System.Reflection;
using System.Threading;

namespace System
{
    /// <summary>
    /// Routes the logging, report, screenshot and module entry points through Write, which holds
    /// one shared lock while it checks the logging flag and prints a timestamped line to
    /// Console.Error. Each line carries the level, the calling thread's name (or its managed thread
    /// id if SetThreadName never ran on that thread) and, if one is set, the session in braces.
    /// SetSessionPerThread picks whether SetSessionName and Write use the per-thread or the
    /// process-wide session, so switching it changes which stored name appears. The enable, start,
    /// stop, switch and user-selected methods all write the same logging flag. LogThrowException
    /// marks the calling thread before it throws, and IsThisExceptionSimulated reads that mark and
    /// can clear it.
    /// </summary>
    public static unsafe class NativeMethods
    {
        private static readonly object sync = new object();
        private static bool logging = true;
        private static bool autostart;
        private static bool initialiseAtNextStartup = true;
        private static bool sessionPerThread;
        private static string session;

        [ThreadStatic] private static string threadName;
        [ThreadStatic] private static string threadSession;
        [ThreadStatic] private static bool simulatedException;

        private static void Write(string level, string message)
        {
            lock (sync)
            {
                if (!logging)
                {
                    return;
                }
                string name = threadName ?? Thread.CurrentThread.ManagedThreadId.ToString();
                string sessionName = sessionPerThread ? threadSession : session;
                Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}]{3} {4}", DateTime.Now, level, name,
                    sessionName == null ? "" : " {" + sessionName + "}", message);
            }
        }

        private static string Text(char* value)
        {
            return new string(value);
        }

        public static void LogInfo(char* message) { Write("INFO", Text(message).Replace("%%", "%")); }

        public static void LogWarning(char* message) { Write("WARNING", Text(message).Replace("%%", "%")); }

        public static void LogError(char* message) { Write("ERROR", Text(message).Replace("%%", "%")); }

        public static void LogStoreRegValues(char* registryPath, bool recursive)
        {
            Write("INFO", string.Format("Registry values requested: {0} (recursive: {1})", Text(registryPath), recursive));
        }

        public static void LogStoreRegValuesCfg(bool recursive)
        {
            Write("INFO", string.Format("Configured registry values requested (recursive: {0})", recursive));
        }

        private static int UserAttribute(string level, char* name, char* value, char* message)
        {
            Write(level, string.Format("{0}={1}: {2}", Text(name), Text(value), Text(message)));
            return 1;
        }

        public static int LogUserAttrAtMsgInfo(char* name, char* value, char* message) { return UserAttribute("INFO", name, value, message); }

        public static int LogUserAttrAtMsgWarning(char* name, char* value, char* message) { return UserAttribute("WARNING", name, value, message); }

        public static int LogUserAttrAtMsgError(char* name, char* value, char* message) { return UserAttribute("ERROR", name, value, message); }

        private static bool ScopeAttribute(string scope, char* name, char* value)
        {
            Write("INFO", string.Format("{0} attribute {1}={2}", scope, Text(name), Text(value)));
            return true;
        }

        public static bool LogUserAttrAtProcess(char* name, char* value) { return ScopeAttribute("Process", name, value); }

        public static bool LogUserAttrAtThread(char* name, char* value) { return ScopeAttribute("Thread", name, value); }

        public static bool LogUserAttrAtModule(char* name, char* value) { return ScopeAttribute("Module", name, value); }

        public static void SetThreadName(char* name) { threadName = Text(name); }

        public static void SetSessionName(char* name)
        {
            if (sessionPerThread)
            {
                threadSession = Text(name);
            }
            else
            {
                session = Text(name);
            }
        }

        public static bool SetSessionPerThread(bool value) { sessionPerThread = value; return true; }

        public static bool SetSessionPerModule(bool value) { return true; }

        public static bool LogSysReportProblem(uint option, int arg1, int arg2, int arg3, int arg4, int arg5)
        {
            Write("INFO", string.Format("Problem report requested (option {0}): not sent", option));
            return false;
        }

        public static bool LogSysManualReport(uint option, uint minutes, int noEmail, int noPCInfo)
        {
            Write("INFO", string.Format("Manual report of {0} minutes requested (option {1}): not sent", minutes, option));
            return false;
        }

        public static bool IsCurrentlyLoggingMessages() { return logging; }

        public static bool WasLoggingInitialisedAtStartup() { return true; }

        public static bool WillLoggingBeInitialisedAtNextStartup() { return initialiseAtNextStartup; }

        public static void StartLoggingMessages() { logging = true; }

        public static void StopLoggingMessages() { logging = false; }

        public static void InitialiseAndStartLoggingAtNextClientStartup() { initialiseAtNextStartup = true; }

        public static void DoNotInitialiseLoggingAtNextClientStartup() { initialiseAtNextStartup = false; }

        public static void UserSelectedEnableLogging() { logging = true; }

        public static void UserSelectedDisableLogging() { logging = false; }

        public static void TakeScreenshot(int mode, IntPtr window)
        {
            Write("INFO", string.Format("Screenshot requested (mode {0}, window {1}): no screen", mode, window));
        }

        public static IntPtr SelectWindowForSnapshot(IntPtr parent)
        {
            Write("INFO", "Window selection requested: no window selected");
            return IntPtr.Zero;
        }

        public static IntPtr GetForegroundWindow() { return IntPtr.Zero; }

        public static bool SetForegroundWindow(IntPtr window) { return false; }

        public static void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }

        public static void LogModules()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Write("INFO", "Module " + assembly.FullName);
            }
        }

        public static bool IsThisExceptionSimulated(bool reset)
        {
            bool result = simulatedException;
            if (reset)
            {
                simulatedException = false;
            }
            return result;
        }

        public static void LogThrowException(uint type)
        {
            simulatedException = true;
            throw new InvalidOperationException(string.Format("Simulated exception of type {0}", type));
        }

        public static void LogWebLogin(char* tsAddress, char* userName, char* eMail, char* accountId, char* sessionId,
            char* browserType, char* browserVersion, char* ipAddress)
        {
            Write("INFO", string.Format("Web login at {0}: user {1} <{2}>, account {3}, session {4}, browser {5} {6}, address {7}",
                Text(tsAddress), Text(userName), Text(eMail), Text(accountId), Text(sessionId), Text(browserType),
                Text(browserVersion), Text(ipAddress)));
        }

        public static void LogWebLogout(char* userName, char* sessionId)
        {
            Write("INFO", string.Format("Web logout: user {0}, session {1}", Text(userName), Text(sessionId)));
        }

        public static void SetEnableLogging(bool value) { logging = value; }

        public static bool GetEnableLogging() { return logging; }

        public static void SwitchLogging(bool value) { logging = value; }

        public static void SetAutostartState(bool value, bool showMessage) { autostart = value; }

        public static bool GetAutostartState() { return autostart; }
    }
}
