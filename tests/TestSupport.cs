/*
 * Holds the settings and helpers that every test class uses. Service addresses come from the
 * FTS_URL and S3_SERVICE_URL environment variables, with local addresses as fallback. Every helper
 * is stateless except ReadStandardError, which swaps the process-wide Console.Error for the length
 * of one action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Amazon.Runtime;
using Amazon.S3;
using Xunit;

// Console.Error is swapped while a test reads it, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// What the tests share: the stand-ins' addresses (set by the test command), temp folders,
    /// TDF files, waiting, and reading standard error.
    /// </summary>
    public static class TestSupport
    {
        public const string Bucket = "test-transfers";

        public static string FtsUrl
        {
            get { return Environment.GetEnvironmentVariable("FTS_URL") ?? "http://127.0.0.1:8190/FTSWeb.asmx"; }
        }

        public static IAmazonS3 NewS3Client()
        {
            // ForcePathStyle puts the bucket in the URL path rather than in the host name, which a
            // bare IP address and port cannot carry.
            return new AmazonS3Client(new BasicAWSCredentials("testing", "testing"), new AmazonS3Config
            {
                ServiceURL = Environment.GetEnvironmentVariable("S3_SERVICE_URL") ?? "http://127.0.0.1:5100",
                ForcePathStyle = true
            });
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string NewSourceFile(string folder, int size)
        {
            string fn = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bin");
            byte[] data = new byte[size];
            // Seeding with the size gives files of equal size the same bytes.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(fn, data);
            return fn;
        }

        public static string WriteTdf(string folder, string name, string source, string bucket, string key, string extra = "")
        {
            string fn = Path.Combine(folder, name);
            // For example, source "/t/x.bin", bucket "test-transfers" and key "a.tdf" give
            // "<TransferDescription><Source>/t/x.bin</Source><Bucket>test-transfers</Bucket><Key>a.tdf</Key></TransferDescription>",
            // with extra appended before the closing tag.
            File.WriteAllText(fn, string.Format("<TransferDescription><Source>{0}</Source>{1}<Key>{2}</Key>{3}</TransferDescription>",
                source, bucket == null ? "" : "<Bucket>" + bucket + "</Bucket>", key, extra));
            return fn;
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked first and then every 50 ms; past the limit (30 seconds
                // by default) the assertion fails the test.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting");
                Thread.Sleep(50);
            }
        }

        public static string ReadStandardError(Action action)
        {
            StringWriter writer = new StringWriter();
            TextWriter old = Console.Error;
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                // The writer is restored even when the action throws. Threads that the action
                // started and joined have written into the same writer.
                Console.SetError(old);
            }
            return writer.ToString();
        }
    }
}
