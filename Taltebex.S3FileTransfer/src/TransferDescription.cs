using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Amazon.Runtime;
using Amazon.S3;

namespace Taltebex.S3FileTransfer
{
    /// <summary>
    /// One transfer, read from a transfer description file (TDF): an XML file whose root
    /// TransferDescription holds Source, Bucket, Key, DeleteTDFOnSuccess and, for a transfer with
    /// an S3 account of its own, ServiceURL, AccessKey and SecretKey.
    /// </summary>
    public class TransferDescription
    {
        public enum TransferStates { WorkInProgress, Paused, Completed, Failed }

        public IAmazonS3 s3Client;

        private string serviceURL;
        private string accessKey;
        private string secretKey;

        public string DescriptionFile { get; set; }
        public string Source { get; private set; }
        public string Bucket { get; private set; }
        public string Key { get; private set; }
        public bool DeleteTDFOnSuccess { get; private set; }
        public TransferDescriptions Parent { get; set; }
        public List<Part> Parts { get; private set; }
        public int MaxPartRetries { get; private set; }
        public TransferStates State { get; set; }
        public bool Archived { get; set; }
        public bool IsValid { get; private set; }
        public string LastError { get; set; }

        /// <summary>
        /// The multipart upload on S3, until it is completed or aborted.
        /// </summary>
        public string UploadId { get; set; }

        public bool Finished
        {
            get { return State == TransferStates.Completed || State == TransferStates.Failed; }
        }

        public TransferDescription(string fn, int MaxPartRetries)
        {
            DescriptionFile = fn;
            this.MaxPartRetries = MaxPartRetries;
            Parts = new List<Part>();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fn);
                Source = Read(doc, "Source");
                Bucket = Read(doc, "Bucket");
                Key = Read(doc, "Key");
                DeleteTDFOnSuccess = string.Equals(Read(doc, "DeleteTDFOnSuccess"), "true", StringComparison.OrdinalIgnoreCase);
                serviceURL = Read(doc, "ServiceURL");
                accessKey = Read(doc, "AccessKey");
                secretKey = Read(doc, "SecretKey");

                IsValid = !string.IsNullOrEmpty(Bucket) && !string.IsNullOrEmpty(Key) && File.Exists(Source);
                if (!IsValid)
                {
                    LastError = "The description needs a Bucket, a Key and a Source file that exists";
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private static string Read(XmlDocument doc, string name)
        {
            XmlElement element = doc.DocumentElement[name];
            return element == null ? null : element.InnerText.Trim();
        }

        /// <summary>
        /// Makes a client for the TDF's own S3 account when it names one; else s3Client stays as it is.
        /// </summary>
        public void UpdateS3Client()
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
            {
                return;
            }

            try
            {
                AmazonS3Config config = new AmazonS3Config();
                if (!string.IsNullOrEmpty(serviceURL))
                {
                    config.ServiceURL = serviceURL;
                    config.ForcePathStyle = true;
                }
                s3Client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Writes the last error into the description file, at its current path, as Error.
        /// </summary>
        public void UpdateErrorInFile()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(DescriptionFile);
                XmlElement error = doc.DocumentElement["Error"] ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("Error"));
                error.InnerText = LastError ?? "";
                doc.Save(DescriptionFile);
            }
            catch (Exception ex)
            {
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
    }
}
