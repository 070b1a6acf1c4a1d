/*
 * Builds one S3 client from the app settings and runs TDFHandler.UploadFiles on a foreground
 * thread. It then blocks until Ctrl+C or the end of standard input, calls StopWatching, and joins
 * that thread, so the process ends only after UploadFiles returns.
 */
using System;
using System.Configuration;
using System.Collections.Specialized;
using System.Threading;
using Amazon.Runtime;
using Amazon.S3;

namespace Taltebex.TDFHandler
{
    /// <summary>
    /// The host program: runs the handler on a thread of its own until Ctrl+C or the end of
    /// standard input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            AmazonS3Client s3Client = new AmazonS3Client(new BasicAWSCredentials(settings["AccessKey"], settings["SecretKey"]),
                new AmazonS3Config { ServiceURL = settings["ServiceURL"], ForcePathStyle = true });
            S3FileTransfer.S3FileTransfer s3ft = new S3FileTransfer.S3FileTransfer(s3Client);
            TDFHandler handler = new TDFHandler();

            Thread watcher = new Thread(() => handler.UploadFiles(s3ft));
            watcher.Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            // e.Cancel = true keeps Ctrl+C from ending the process at once, so the shutdown below
            // still runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadToEnd(); stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            handler.StopWatching();
            watcher.Join();
        }
    }
}
