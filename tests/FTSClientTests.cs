/*
 * Tests FTSClient against the service at TestSupport.FtsUrl. xUnit builds a new instance of the
 * class for each test, so each test gets its own random top-level folder. SignedIn creates that
 * folder under the test account, and every node a test makes lives beneath it, so tests do not see
 * each other's nodes. A second client with a wrong password shows what each call returns when it
 * is not signed in.
 */
using System;
using System.Linq;
using System.Net;
using FTS;
using FTS.FTSWeb;
using Xunit;

namespace Backend.Tests
{
    public class FTSClientTests
    {
        /// <summary>
        /// "/" followed by the 32 hex digits of a new Guid in "N" format, with no dashes.
        /// </summary>
        private readonly string folder = "/" + Guid.NewGuid().ToString("N");

        private FTSClient SignedIn()
        {
            FTSClient fts = new FTSClient(TestSupport.FtsUrl);
            fts.SetLoginDetails("tester", "secret");
            // Creating the folder also proves that the credentials work, so a bad sign-in fails
            // here and not inside the step under test.
            Assert.True(fts.CreateContainerNode(folder));
            return fts;
        }

        [Fact]
        public void SignInIsKeptAndCallsWithoutItFail()
        {
            FTSClient fts = SignedIn();
            FTSClient stranger = new FTSClient(TestSupport.FtsUrl);
            stranger.SetLoginDetails("tester", "wrong");
            // StartUploadFile takes the folder by ref and rewrites it on success, so a copy is
            // passed and checked afterwards.
            string path = folder;

            Assert.Equal(folder, fts.GetNode(folder).Path);
            Assert.Null(stranger.GetNode(folder));
            Assert.Null(stranger.EnumNodes("/", 10, null));
            Assert.False(stranger.CreateContainerNode(folder + "/x"));
            // A refused start returns an empty upload id and leaves the path unchanged, as the
            // next assertion shows.
            Assert.Equal("", stranger.StartUploadFile(ref path, "a.txt", ""));
            Assert.Equal(folder, path);
            // Completing while not signed in gives -1, unlike the 0 for success and other nonzero
            // values seen in the upload tests.
            Assert.Equal(-1, stranger.CompleteUploadFile(folder));
        }

        [Fact]
        public void NodesAreListedInPages()
        {
            FTSClient fts = SignedIn();
            // The nodes are created out of order, so the "a", "b" then "c" pages show that the
            // listing is sorted by name and not by creation order.
            foreach (string name in new[] { "c", "a", "b" })
            {
                Assert.True(fts.CreateContainerNode(folder + "/" + name));
            }

            FTSNodeEnumResponse first = fts.EnumNodes(folder, 2, null);
            // The second page resumes at the marker the first page returned. With three nodes and
            // a page size of 2, it holds only "c", and its empty or null marker means there is
            // nothing more.
            FTSNodeEnumResponse second = fts.EnumNodes(folder, 2, first.NextMarker);

            Assert.Equal(new[] { "a", "b" }, first.Nodes.Select(n => n.Name));
            Assert.Equal(new[] { "c" }, second.Nodes.Select(n => n.Name));
            Assert.True(second.Nodes[0].IsContainer);
            Assert.True(string.IsNullOrEmpty(second.NextMarker));
        }

        [Fact]
        public void NodesAreCreatedRenamedAndDeleted()
        {
            FTSClient fts = SignedIn();

            Assert.True(fts.CreateContainerNode(folder + "/old"));
            Assert.True(fts.CreateContainerNode(folder + "/old/inner"));
            // Creating a node that already exists fails, and so does creating under a parent that
            // does not exist, because parents are not made on the way.
            Assert.False(fts.CreateContainerNode(folder + "/old/inner"));
            Assert.False(fts.CreateContainerNode(folder + "/missing/inner"));
            Assert.True(fts.CreateContainerNode(folder + "/taken"));
            // RenameNode takes a new name within the same parent, not a path, and it fails when a
            // sibling already has that name.
            Assert.False(fts.RenameNode(folder + "/old", "taken"));
            Assert.True(fts.RenameNode(folder + "/old", "new"));
            FTSNode inner = fts.GetNode(folder + "/new/inner");
            // The child moves with its renamed parent, and a lookup by Id reaches the same node at
            // its new path.
            Assert.Equal(inner.Path, fts.GetNodeById(inner.Id).Path);
            // Deleting a container removes its children too, and a second delete of the same path
            // fails because nothing is left there.
            Assert.True(fts.DeleteNode(folder + "/new"));
            Assert.Null(fts.GetNode(folder + "/new/inner"));
            Assert.False(fts.DeleteNode(folder + "/new"));
        }

        [Fact]
        public void UploadsStartCompleteAndCancel()
        {
            FTSClient fts = SignedIn();
            string first = folder;
            string second = folder;

            Assert.NotEqual("", fts.StartUploadFile(ref first, "report.txt", "<Settings>1</Settings>"));
            // Starting a second upload with the same file name gets a different path under the
            // same folder, so both uploads can exist side by side.
            Assert.NotEqual("", fts.StartUploadFile(ref second, "report.txt", "<Settings>2</Settings>"));

            Assert.Equal(folder + "/report.txt", first);
            Assert.StartsWith(folder + "/report", second);
            Assert.NotEqual(first, second);
            // Returns the settings text given when that upload was started.
            Assert.Equal("<Settings>2</Settings>", fts.UpdateUploadFileSettings(second));
            Assert.Equal(0, fts.CompleteUploadFile(first));
            // Completion succeeds once with 0; completing the same upload again gives a nonzero
            // result.
            Assert.NotEqual(0, fts.CompleteUploadFile(first));
            Assert.Equal(0, fts.CancelUploadFile(second));
            // Cancelling removes the pending node, and the completed one is kept.
            Assert.Null(fts.GetNode(second));
            Assert.NotNull(fts.GetNode(first));
        }

        [Fact]
        public void FilesAreUploadedAndDownloadedByUrl()
        {
            FTSClient fts = SignedIn();
            string path = folder;
            fts.StartUploadFile(ref path, "data.bin", "");

            using (WebClient web = new WebClient())
            {
                web.UploadData(fts.GetURLUpload(path), "PUT", new byte[] { 1, 2, 3 });
                // After the bytes are PUT to the upload URL, the notification finishes the upload.
                // That is why the CompleteUploadFile call that follows gives a nonzero result, as
                // a second completion does.
                fts.NotifyUploadByURLComplete(path);

                Assert.NotEqual(0, fts.CompleteUploadFile(path));
                Assert.Equal(new byte[] { 1, 2, 3 }, web.DownloadData(fts.GetURLDownload(path)));
            }
        }
    }
}
