/*
 * Integration tests that drive S3FileTransfer uploads against an S3 client from TestSupport and
 * check the TransferDescriptions registry it keeps. Each test builds descriptions through
 * Describe, which writes a random source file and a .tdf describing it, then registers it with the
 * registry. Tests steer uploads by setting State before and after UploadFile, then poll with
 * WaitUntil until parts appear or Finished is set. Final checks read the uploaded object back from
 * the bucket, or read the description file on disk.
 */
using System;
using System.IO;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using Taltebex.S3FileTransfer;
using Xunit;
using States = Taltebex.S3FileTransfer.TransferDescription.TransferStates;

namespace Backend.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own folder
        /// and transfer object.
        /// </summary>
        private readonly string folder = TestSupport.NewFolder();
        private readonly S3FileTransfer s3ft = new S3FileTransfer(TestSupport.NewS3Client());

        /// <summary>
        /// The default size of 11 MiB is what lets the tests expect three parts. The random file
        /// name keeps descriptions that share the folder apart.
        /// </summary>
        private TransferDescription Describe(string bucket, int size = 11 * 1024 * 1024)
        {
            string source = TestSupport.NewSourceFile(folder, size);
            string tdf = TestSupport.WriteTdf(folder, Guid.NewGuid().ToString("N") + ".tdf", source, bucket, Path.GetFileName(source));
            TransferDescription td = s3ft.TransferDescriptions.CreateDescription(tdf, s3ft.MaxPartRetries);
            // The description only gets the client here, and ReadObject and the abort check use
            // it.
            td.s3Client = s3ft.s3Client;
            return td;
        }

        private static byte[] ReadObject(IAmazonS3 client, string key)
        {
            // Reads the whole object into memory, so it only suits the small files these tests
            // write.
            using (GetObjectResponse response = client.GetObject(TestSupport.Bucket, key))
            using (MemoryStream data = new MemoryStream())
            {
                response.ResponseStream.CopyTo(data);
                return data.ToArray();
            }
        }

        [Fact]
        public void PausedUploadWaitsInPartsAndResumedCompletesByteForByte()
        {
            TransferDescription td = Describe(TestSupport.Bucket);

            // Pausing before UploadFile lets the parts be counted and checked while none has
            // finished uploading.
            td.State = States.Paused;
            s3ft.UploadFile(td);
            TestSupport.WaitUntil(() => td.Parts.Count == 3);
            // The short sleep lets all three part threads start before they are counted.
            Thread.Sleep(500);

            Assert.Equal(3, s3ft.TransferDescriptions.GetActiveThreadsNumber());
            // Part numbers start at 1, so part 2 must be the second entry in Parts.
            Assert.Same(td.Parts[1], s3ft.TransferDescriptions.FindPartByUploadIdAndPartNum(td.UploadId, 2));
            // A null ETag on every part shows that no part was sent while paused.
            Assert.True(td.Parts.TrueForAll(p => p.ETag == null));

            // Resuming only changes State; the waiting threads are expected to notice it and
            // continue.
            td.State = States.WorkInProgress;
            TestSupport.WaitUntil(() => td.Finished);

            Assert.Equal(States.Completed, td.State);
            Assert.Equal(0, s3ft.TransferDescriptions.GetActiveThreadsNumber());
            Assert.Equal(File.ReadAllBytes(td.Source), ReadObject(td.s3Client, td.Key));
        }

        [Fact]
        public void MissingBucketFailsWithTheErrorInTheFile()
        {
            TransferDescription td = Describe("no-such-bucket", 1000);

            s3ft.UploadFile(td);
            TestSupport.WaitUntil(() => td.Finished);
            // The error must be written into the .tdf explicitly before the file text is checked.
            td.UpdateErrorInFile();

            Assert.Equal(States.Failed, td.State);
            Assert.Contains("<Error>The specified bucket does not exist</Error>", File.ReadAllText(td.DescriptionFile));
        }

        [Fact]
        public void AbortUploadLeavesNoMultipartUpload()
        {
            TransferDescription td = Describe(TestSupport.Bucket);
            TransferDescription neverStarted = Describe(TestSupport.Bucket, 10);

            td.State = States.Paused;
            s3ft.UploadFile(td);
            TestSupport.WaitUntil(() => td.Parts.Count == 3);
            s3ft.AbortUpload(td);
            // Aborting a description that never started must still mark it Failed and must not
            // throw.
            s3ft.AbortUpload(neverStarted);

            Assert.Equal(States.Failed, td.State);
            Assert.Equal(States.Failed, neverStarted.State);
            Assert.Equal(0, s3ft.TransferDescriptions.GetActiveThreadsNumber());
            // Listing open multipart uploads shows that the abort removed the upload on the S3
            // side as well.
            ListMultipartUploadsResponse uploads = td.s3Client.ListMultipartUploads(TestSupport.Bucket);
            Assert.DoesNotContain(uploads.MultipartUploads, u => u.Key == td.Key);
        }

        [Fact]
        public void LookupsTellTransfersApart()
        {
            TransferDescription running = Describe(TestSupport.Bucket, 10);
            TransferDescription completed = Describe(TestSupport.Bucket, 10);
            TransferDescription archived = Describe(TestSupport.Bucket, 10);
            TransferDescription paused = Describe(TestSupport.Bucket, 10);
            // Only State and Archived are changed; none of these four transfers is ever started.
            completed.State = States.Completed;
            archived.State = States.Failed;
            archived.Archived = true;
            paused.State = States.Paused;
            TransferDescriptions tds = s3ft.TransferDescriptions;

            Assert.Same(running, tds.FindDescriptionFile(running.DescriptionFile));
            Assert.Null(tds.FindDescriptionFile(completed.DescriptionFile));
            // The false flag leaves out archived descriptions, and true, two lines below, includes
            // them.
            Assert.Same(completed, tds.FindDescriptionFileFinished(completed.DescriptionFile, false));
            Assert.Null(tds.FindDescriptionFileFinished(archived.DescriptionFile, false));
            Assert.Same(archived, tds.FindDescriptionFileFinished(archived.DescriptionFile, true));
            Assert.Same(paused, tds.FindDescriptionFileFinishedOrPaused(paused.DescriptionFile));
            Assert.Same(completed, tds.FindDescriptionFileFinishedOrPaused(completed.DescriptionFile));
            Assert.Null(tds.FindDescriptionFileFinishedOrPaused(running.DescriptionFile));
            Assert.Same(running, tds.FindSource(running.Source));
            Assert.Null(tds.FindSource(completed.Source));
            Assert.Same(completed, tds.FindSourceFinished(completed.Source));
            Assert.Null(tds.FindSourceFinished(running.Source));
        }

        [Fact]
        public void CountAndPartLookupRunWhileTransfersAreAddedAndRemoved()
        {
            TransferDescription first = Describe(TestSupport.Bucket, 10);
            TransferDescriptions tds = s3ft.TransferDescriptions;
            Thread changer = new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    // Every pass registers another description from the same file and removes the
                    // even ones, so the registry keeps changing while the main thread reads it.
                    TransferDescription td = tds.CreateDescription(first.DescriptionFile);
                    if (i % 2 == 0)
                    {
                        tds.Remove(td);
                    }
                }
            });

            changer.Start();
            while (changer.IsAlive)
            {
                // These lookups must not throw while the registry is being changed, and no new
                // description may count as an active thread.
                Assert.Null(tds.FindPartByUploadIdAndPartNum("none", 1));
                Assert.Equal(0, tds.GetActiveThreadsNumber());
            }
            changer.Join();
        }
    }
}
