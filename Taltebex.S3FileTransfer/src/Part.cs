using System.Threading;

namespace Taltebex.S3FileTransfer
{
    /// <summary>
    /// One part of a multipart upload: a range of the source file, uploaded on its own thread.
    /// </summary>
    public class Part
    {
        public string UploadId { get; private set; }
        public int PartNum { get; private set; }
        public long Offset { get; private set; }
        public long Size { get; private set; }
        public Thread Thread { get; set; }

        /// <summary>
        /// Set once the part is up.
        /// </summary>
        public string ETag { get; set; }

        public Part(string uploadId, int partNum, long offset, long size)
        {
            UploadId = uploadId;
            PartNum = partNum;
            Offset = offset;
            Size = size;
        }
    }
}
