/*
 * Uploads a file to S3 as a multipart upload in 5 MiB parts, each on its own background thread.
 * Upload initiates the upload, starts and joins the part threads, and completes the upload only if
 * every part has an ETag and the state isn't Failed; otherwise it aborts. td.State is shared with
 * the part threads: Paused holds them before their next attempt and Failed makes them stop.
 * AbortUpload may also be called from outside, and it clears UploadId under a lock on td, so a
 * later call sends nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;

namespace Taltebex.S3FileTransfer
{
    /// <summary>
    /// Uploads the sources of transfer descriptions to S3 as multipart uploads, each part on a
    /// thread of its own.
    /// </summary>
    public class S3FileTransfer
    {
        /// <summary>
        /// 5 MiB is 5,242,880 bytes, the smallest size S3 accepts for every part but the last.
        /// Every part except the final one is exactly this size.
        /// </summary>
        private const long PartSize = 5 * 1024 * 1024;

        public IAmazonS3 s3Client;

        public int MaxPartRetries { get; private set; }
        public TransferDescriptions TransferDescriptions { get; private set; }

        public S3FileTransfer(IAmazonS3 s3Client, int MaxPartRetries = 10)
        {
            this.s3Client = s3Client;
            this.MaxPartRetries = MaxPartRetries;
            TransferDescriptions = new TransferDescriptions();
        }

        /// <summary>
        /// Starts the upload of td.Source to td.Bucket/td.Key on td.s3Client and returns at once. A
        /// td that is Paused starts its upload and waits.
        /// </summary>
        public void UploadFile(TransferDescription td)
        {
            new Thread(() => Upload(td)) { IsBackground = true }.Start();
        }

        private void Upload(TransferDescription td)
        {
            try
            {
                td.UploadId = td.s3Client.InitiateMultipartUpload(new InitiateMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key }).UploadId;
                long size = new FileInfo(td.Source).Length;

                // Parts are added and started inside this lock, so AbortUpload's copy of the list
                // is taken either before the first part exists or after the last one has started.
                // It never holds an unstarted thread, on which Join would throw
                // ThreadStateException.
                lock (td.Parts)
                {
                    // The offset == 0 test gives an empty file one part of size 0. For a 12 MiB
                    // file, the offsets are 0, 5 and 10 MiB, the sizes 5, 5 and 2 MiB, and the
                    // part numbers 1 to 3. For exactly 10 MiB the loop stops at two parts.
                    for (long offset = 0; offset == 0 || offset < size; offset += PartSize)
                    {
                        Part part = new Part(td.UploadId, td.Parts.Count + 1, offset, Math.Min(PartSize, size - offset));
                        // part is declared inside the loop body, so each thread's lambda captures
                        // its own Part.
                        part.Thread = new Thread(() => UploadPart(td, part)) { IsBackground = true };
                        td.Parts.Add(part);
                        part.Thread.Start();
                    }
                }

                foreach (Part part in td.Parts)
                {
                    part.Thread.Join();
                }

                WaitWhilePaused(td);
                // A part that ran out of attempts leaves its ETag null, which sends the upload to
                // AbortUpload below instead of completing it.
                if (td.State != TransferDescription.TransferStates.Failed && td.Parts.TrueForAll(p => p.ETag != null))
                {
                    CompleteMultipartUploadRequest request = new CompleteMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key, UploadId = td.UploadId };
                    td.Parts.ForEach(p => request.AddPartETags(new PartETag(p.PartNum, p.ETag)));
                    td.s3Client.CompleteMultipartUpload(request);
                    td.State = TransferDescription.TransferStates.Completed;
                    Log.Info(MethodBase.GetCurrentMethod(), "{0} uploaded to {1}/{2}", td.Source, td.Bucket, td.Key);
                    return;
                }
            }
            catch (Exception ex)
            {
                td.LastError = ex.Message;
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            AbortUpload(td);
        }

        private void UploadPart(TransferDescription td, Part part)
        {
            // Each pass is one attempt, and time spent paused does not use one up. A failure is
            // retried at once, with no delay. If MaxPartRetries is 0 or less, no attempt is made
            // and the ETag stays null.
            for (int attempt = 1; attempt <= td.MaxPartRetries; attempt++)
            {
                WaitWhilePaused(td);
                if (td.State == TransferDescription.TransferStates.Failed)
                {
                    return;
                }

                try
                {
                    part.ETag = td.s3Client.UploadPart(new UploadPartRequest
                    {
                        BucketName = td.Bucket,
                        Key = td.Key,
                        UploadId = part.UploadId,
                        PartNumber = part.PartNum,
                        FilePath = td.Source,
                        FilePosition = part.Offset,
                        PartSize = part.Size
                    }).ETag;
                    return;
                }
                catch (Exception ex)
                {
                    td.LastError = ex.Message;
                    Log.Warning(MethodBase.GetCurrentMethod(), "Part {0} of {1}, try {2}: {3}", part.PartNum, td.Source, attempt, ex.Message);
                }
            }
        }

        private static void WaitWhilePaused(TransferDescription td)
        {
            while (td.State == TransferDescription.TransferStates.Paused)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Marks the transfer Failed, lets its parts stop and aborts its multipart upload on S3.
        /// </summary>
        public void AbortUpload(TransferDescription td)
        {
            // Set first so part threads stop before their next attempt; the joins below then wait
            // only for UploadPart calls already running.
            td.State = TransferDescription.TransferStates.Failed;

            Part[] parts;
            lock (td.Parts)
            {
                parts = td.Parts.ToArray();
            }
            foreach (Part part in parts)
            {
                part.Thread.Join();
            }

            // Held until the abort is done, so a second caller returns only once it is.
            lock (td)
            {
                // A call made before InitiateMultipartUpload has returned finds no id and stops
                // here. Upload's own thread later sees Failed, its parts return without ETags, and
                // it calls this again with the id set.
                if (td.UploadId == null)
                {
                    return;
                }

                try
                {
                    td.s3Client.AbortMultipartUpload(new AbortMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key, UploadId = td.UploadId });
                    Log.Info(MethodBase.GetCurrentMethod(), "Upload of {0} aborted", td.Source);
                }
                catch (Exception ex)
                {
                    Log.Exception(MethodBase.GetCurrentMethod(), ex);
                }
                td.UploadId = null;
            }
        }
    }
}
