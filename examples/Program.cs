/*
 * Calls the FTS operations in an order where each step depends on the last. It signs in and
 * creates /Example, then uploads one file through the start, settings and complete calls and a
 * second by PUT to a URL. It then pages through /Example, renames the first file, looks it up by
 * path and by id, downloads the second file to compare it, and deletes the folder.
 */
using System;
using System.Net;
using System.Reflection;
using FTS;
using FTS.FTSWeb;

namespace LibraryExample
{
    /// <summary>
    /// What a caller of these libraries writes: logging through System.Log and System.LogSys, and a
    /// walk through FTSClient. Usage: LibraryExample.exe FTS_URL USER PASSWORD
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Log.Version();
            Log.SetThreadName("Example");
            // args[0] is the service URL, args[1] the user and args[2] the password. With fewer
            // arguments, the program stops with IndexOutOfRangeException.
            LogSys.LogUserAttrAtMsgInfo("user", args[1], "Example started");
            LogSys.LogWebLogin(args[0], args[1], args[1] + "@example.com", "1", "example-session", "none", "0", "127.0.0.1");
            try
            {
                throw new InvalidOperationException("An example exception");
            }
            catch (Exception ex)
            {
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            LogSys.StackTrace();

            FTSClient fts = new FTSClient(args[0]);
            fts.SetLoginDetails(args[1], args[2]);
            Console.WriteLine("CreateContainerNode /Example: {0}", fts.CreateContainerNode("/Example"));

            string first = "/Example";
            // Arguments are evaluated left to right, so first is printed after StartUploadFile has
            // replaced it with the new file's path.
            Console.WriteLine("StartUploadFile: {0}, nodePath {1}", fts.StartUploadFile(ref first, "first.txt", "<Settings />"), first);
            Console.WriteLine("UpdateUploadFileSettings: {0}", fts.UpdateUploadFileSettings(first));
            Console.WriteLine("CompleteUploadFile: {0}", fts.CompleteUploadFile(first));

            string second = "/Example";
            const string content = "Uploaded by URL";
            Console.WriteLine("StartUploadFile: {0}, nodePath {1}", fts.StartUploadFile(ref second, "second.txt", "<Settings />"), second);
            using (WebClient web = new WebClient())
            {
                string uploadUrl = fts.GetURLUpload(second);
                Console.WriteLine("GetURLUpload: {0}", uploadUrl);
                web.UploadString(uploadUrl, "PUT", content);
                fts.NotifyUploadByURLComplete(second);

                string marker = null;
                do
                {
                    // maxRes 1 makes each page hold at most one node, so the loop runs once per
                    // page and shows marker paging at work.
                    FTSNodeEnumResponse page = fts.EnumNodes("/Example", 1, marker);
                    foreach (FTSNode node in page.Nodes)
                    {
                        Console.WriteLine("EnumNodes: {0} (id {1})", node.Path, node.Id);
                    }
                    marker = page.NextMarker;
                } while (!string.IsNullOrEmpty(marker));

                Console.WriteLine("RenameNode first.txt to renamed.txt: {0}", fts.RenameNode(first, "renamed.txt"));
                // Assumes the first file landed directly under /Example, so renaming it gives this
                // path.
                FTSNode renamed = fts.GetNode("/Example/renamed.txt");
                Console.WriteLine("GetNodeById {0}: {1}", renamed.Id, fts.GetNodeById(renamed.Id).Path);

                string downloadUrl = fts.GetURLDownload(second);
                string downloaded = web.DownloadString(downloadUrl);
                Console.WriteLine("GetURLDownload: {0}, content \"{1}\", equals the upload: {2}", downloadUrl, downloaded, downloaded == content);
            }
            // Deletes the folder with both files in it. The logout entry below is written only if
            // no call above threw.
            Console.WriteLine("DeleteNode /Example: {0}", fts.DeleteNode("/Example"));
            LogSys.LogWebLogout(args[1], "example-session");
        }
    }
}
