/*
 * Runs TDFHandler over a fresh temp root with an S3FileTransfer built on the test S3 client. Each
 * test calls Create, sets any callbacks, then calls Run, which starts UploadFiles on its own
 * thread. The test then writes TDF files into the handler's folders and polls until they move to
 * the folder that shows their outcome. Dispose, which xUnit calls after each test, stops the
 * handler and joins that thread, so every test must call both Create and Run, or Dispose throws on
 * a null field. Find checks which transfers the handler has loaded, and ObjectExists checks what
 * reached the bucket.
 */
using System;
using System.IO;
using System.Threading;
using Taltebex.S3FileTransfer;
using Taltebex.TDFHandler;
using Xunit;
using States = Taltebex.S3FileTransfer.TransferDescription.TransferStates;

namespace Backend.Tests
{
    public class HandlerTests : IDisposable
    {
        private readonly string root = TestSupport.NewFolder();
        private readonly S3FileTransfer s3ft = new S3FileTransfer(TestSupport.NewS3Client());
        private TDFHandler handler;
        private Thread watcher;

        private void Create(bool loadCompleteFiles = false)
        {
            // loadCompleteFiles defaults to false; only EarlierTdfsAreTakenUpAtStart passes true.
            handler = new TDFHandler(root, 100, loadCompleteFiles);
        }

        private void Run()
        {
            // UploadFiles keeps running until StopWatching is called, so it gets a thread of its
            // own while the test writes files and polls.
            watcher = new Thread(() => handler.UploadFiles(s3ft));
            watcher.Start();
        }

        public void Dispose()
        {
            handler.StopWatching();
            watcher.Join();
        }

        private string Write(string folder, string name, string bucket = TestSupport.Bucket, string extra = "", int size = 1000)
        {
            // Each TDF points at a new source file of size random bytes in root, and uses the TDF
            // name as the object key. For example, "good.tdf" uploads to key "good.tdf" in
            // TestSupport.Bucket. A null bucket leaves the Bucket element out entirely.
            return TestSupport.WriteTdf(folder, name, TestSupport.NewSourceFile(root, size), bucket, name, extra);
        }

        private TransferDescription Find(string folder, string name)
        {
            string fn = Path.Combine(folder, name);
            // Matches on the full path, so a result also tells which folder the handler loaded the
            // file from; null means the handler holds no transfer for it.
            return s3ft.TransferDescriptions.Find(td => td.DescriptionFile == fn);
        }

        private bool ObjectExists(string key)
        {
            // ListObjects treats the key as a prefix and can return longer keys, so the exact key
            // is checked.
            return s3ft.s3Client.ListObjects(TestSupport.Bucket, key).S3Objects.Exists(o => o.Key == key);
        }

        [Fact]
        public void QueuedTdfsAreFiledByOutcome()
        {
            Create();
            Run();
            Write(handler.queueFolder, "good.tdf");
            Write(handler.queueFolder, "deleted.tdf", extra: "<DeleteTDFOnSuccess>true</DeleteTDFOnSuccess>");
            Write(handler.queueFolder, "nobucket.tdf", "no-such-bucket");
            Write(handler.queueFolder, "unnamed.tdf", null);
            string failed = Path.Combine(handler.failedFolder, "nobucket.tdf");

            // The wait ends only once the error text has been written into the failed TDF, not
            // just when the file appears there, so the content check below cannot run too early.
            TestSupport.WaitUntil(() => Directory.GetFiles(handler.queueFolder).Length == 0 && Directory.GetFiles(handler.inProgressFolder).Length == 0
                && File.Exists(failed) && File.ReadAllText(failed).Contains("<Error>"));

            // Only good.tdf stays in complete. deleted.tdf was uploaded, but DeleteTDFOnSuccess
            // removed its TDF, which the search of the whole root at the end confirms.
            Assert.Equal(new[] { Path.Combine(handler.completeFolder, "good.tdf") }, Directory.GetFiles(handler.completeFolder));
            Assert.True(ObjectExists("good.tdf"));
            Assert.True(ObjectExists("deleted.tdf"));
            Assert.Contains("<Error>The specified bucket does not exist</Error>", File.ReadAllText(failed));
            // A TDF with no Bucket element is filed into failed as well.
            Assert.True(File.Exists(Path.Combine(handler.failedFolder, "unnamed.tdf")));
            Assert.Empty(Directory.GetFiles(root, "deleted.tdf", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EarlierTdfsAreTakenUpAtStart(bool loadCompleteFiles)
        {
            Create(loadCompleteFiles);
            // These files are written before Run, so they test what the handler picks up from each
            // folder at start.
            Write(handler.inProgressFolder, "left.tdf");
            Write(handler.completeFolder, "done.tdf");
            Write(handler.failedFolder, "failed.tdf");
            Write(handler.pausedFolder, "paused.tdf");
            Run();

            // The file left in progress is uploaded and moves to complete. Files already in
            // complete or failed are loaded with their state only when loadCompleteFiles is true,
            // while a paused file is always loaded as Paused.
            TestSupport.WaitUntil(() => File.Exists(Path.Combine(handler.completeFolder, "left.tdf")));

            Assert.Equal(loadCompleteFiles ? States.Completed : (States?)null, Find(handler.completeFolder, "done.tdf")?.State);
            Assert.Equal(loadCompleteFiles ? States.Failed : (States?)null, Find(handler.failedFolder, "failed.tdf")?.State);
            Assert.Equal(States.Paused, Find(handler.pausedFolder, "paused.tdf").State);
        }

        [Fact]
        public void PausedTransferIsFiledIntoPausedAndResumes()
        {
            TransferDescription transfer = null;
            Create();
            // The callback pauses every transfer and returns true, so the upload proceeds but is
            // held in the Paused state.
            handler.OnBeforeUpload_Event = td => { td.State = States.Paused; transfer = td; return true; };
            Run();
            // 6 MiB is 6 * 1024 * 1024 = 6,291,456 bytes.
            Write(handler.queueFolder, "paused.tdf", size: 6 * 1024 * 1024);

            TestSupport.WaitUntil(() => File.Exists(Path.Combine(handler.pausedFolder, "paused.tdf")));
            Assert.Equal(States.Paused, transfer.State);
            // Setting the state back from the test thread resumes the paused transfer. It then
            // finishes and its TDF moves from paused to complete.
            transfer.State = States.WorkInProgress;
            TestSupport.WaitUntil(() => File.Exists(Path.Combine(handler.completeFolder, "paused.tdf")));

            Assert.Equal(States.Completed, transfer.State);
            Assert.True(ObjectExists("paused.tdf"));
        }

        [Fact]
        public void CallbacksAreCalledAndOnBeforeUploadCanHoldATransfer()
        {
            int loaded = 0;
            int idle = 0;
            Create();
            handler.OnLoaded_Event = () => loaded++;
            handler.OnIdle_Event = () => idle++;
            // Returning false holds the transfer: it stays in progress with no UploadId and
            // nothing in the bucket.
            handler.OnBeforeUpload_Event = td => false;
            Run();
            Write(handler.queueFolder, "held.tdf");

            // Waiting for more than three idle callbacks gives the handler several passes in which
            // it could have uploaded the held file. OnLoaded still fires only once.
            TestSupport.WaitUntil(() => idle > 3 && Find(handler.inProgressFolder, "held.tdf") != null);

            Assert.Equal(1, loaded);
            Assert.Null(Find(handler.inProgressFolder, "held.tdf").UploadId);
            Assert.True(File.Exists(Path.Combine(handler.inProgressFolder, "held.tdf")));
            Assert.False(ObjectExists("held.tdf"));
        }

        [Fact]
        public void MoveFileOntoATakenNameNumbersIt()
        {
            Create();
            // MoveFile is static and does not need the handler thread. Run is called so that
            // Dispose has a thread to join.
            Run();
            File.WriteAllText(Path.Combine(handler.lostAndFoundFolder, "job.tdf"), "earlier");
            string moved = Path.Combine(root, "job.tdf");
            File.WriteAllText(moved, "later");

            // The target folder already holds job.tdf, so the moved file gets "_01" before its
            // extension and the existing file is left as it was.
            TDFHandler.MoveFile(moved, handler.lostAndFoundFolder);

            Assert.Equal("earlier", File.ReadAllText(Path.Combine(handler.lostAndFoundFolder, "job.tdf")));
            Assert.Equal("later", File.ReadAllText(Path.Combine(handler.lostAndFoundFolder, "job_01.tdf")));
        }

        [Fact]
        public void StopWatchingEndsTheHandlerAndAbortsWhatRuns()
        {
            TransferDescription transfer = null;
            Create();
            handler.OnBeforeUpload_Event = td => { td.State = States.Paused; transfer = td; return true; };
            Run();
            Write(handler.queueFolder, "stopped.tdf");
            // The 1000-byte file makes a single part; waiting for it means the transfer has
            // started before the stop.
            TestSupport.WaitUntil(() => transfer != null && transfer.Parts.Count == 1);

            handler.StopWatching();

            // Stopping returns UploadFiles within 10 seconds, marks the paused transfer Failed,
            // and leaves no multipart upload open for its key.
            Assert.True(watcher.Join(10000));
            Assert.Equal(States.Failed, transfer.State);
            Assert.DoesNotContain(s3ft.s3Client.ListMultipartUploads(TestSupport.Bucket).MultipartUploads, u => u.Key == "stopped.tdf");
        }
    }
}
