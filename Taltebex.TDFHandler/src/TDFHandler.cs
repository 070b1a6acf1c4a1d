/*
 * Runs a folder-based upload queue for transfer description files under one root folder, which has
 * Queue, In Progress, Paused, Complete, Failed and other working subfolders. The constructor
 * resolves the root and creates the subfolders. UploadFiles then loops until StopWatching is
 * called. On each pass it files finished or paused descriptions into their folders, moves the
 * first untracked queued file to In Progress and hands it to S3FileTransfer, and returns resumed
 * paused files to In Progress. Each pass runs under lockAccess, and an idle pass waits on
 * forceEvent for up to pollingInterval milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltebex.S3FileTransfer;
using System.IO;
using BBLog = System.Log;
using System.Threading;
using System.Reflection;
using System.Configuration;
using System.Collections.Specialized;

namespace Taltebex.TDFHandler
{
    /// <summary>
    /// UploadFiles blocks its caller until StopWatching is called from another thread or a
    /// callback, or until an exception ends it.
    /// </summary>
    public class TDFHandler
    {
        /// <summary>
        /// Default idle wait in milliseconds, passed to forceEvent.WaitOne between passes that find
        /// nothing to do.
        /// </summary>
        private const int defPollingInterval = 5000;

        private const string QueueFolderName = "Queue";
        private const string InProgressFolderName = "In Progress";
        private const string PausedFolderName = "Paused";
        private const string CompleteFolderName = "Complete";
        private const string FailedFolderName = "Failed";
        private const string CopyToHereToPauseFolderName = "Copy to here to pause";
        private const string LostAndFoundFolderName = "Lost and Found";

        private string rootFolder;
        public string queueFolder;
        public string inProgressFolder;
        public string pausedFolder;
        public string completeFolder;
        public string failedFolder;
        public string copyToHereToPauseFolder;
        public string lostAndFoundFolder;

        /// <summary>
        /// Set only when the constructor reads RootFolder from AppSettings, and left null when a
        /// working folder is given.
        /// </summary>
        private NameValueCollection appConfig;
        private bool stopWatching;
        private int pollingInterval;
        /// <summary>
        /// Held for each whole scan-and-pick pass of UploadFiles, but not during the idle wait.
        /// Code that locks it can change the folders without racing a pass.
        /// </summary>
        public object lockAccess;
        /// <summary>
        /// When true, UploadFiles loads the descriptions already in Complete and Failed at startup,
        /// so they take part in the same-Source cleanup when a new file is queued.
        /// </summary>
        private bool loadCompleteFiles;

        /// <summary>
        /// AutoResetEvent, so one Set releases one wait and then resets. A Set made while no pass
        /// is waiting makes the next idle wait return at once.
        /// </summary>
        private AutoResetEvent forceEvent;

        public delegate void OnIdleEvent();

        public delegate void OnLoadedEvent();

        /// <summary>
        /// Called just before an upload starts. Returning false skips the upload, and the file
        /// stays in In Progress rather than going back to the queue.
        /// </summary>
        public delegate bool OnBeforeUploadEvent(TransferDescription td);

        private OnIdleEvent onIdleEvent;
        private OnLoadedEvent onLoadedEvent;
        private OnBeforeUploadEvent onBeforeUploadEvent;

        /// <summary>
        /// workingFolder must not be null, because its Length is read. An empty string means the
        /// RootFolder app setting is used, and that setting must exist, since a null root would
        /// make ExpandEnvironmentVariables throw.
        /// </summary>
        public TDFHandler(string workingFolder = "", int pollingInterval = defPollingInterval, bool loadCompleteFiles = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Start");

            forceEvent = new AutoResetEvent(false);

            lockAccess = new Object();

            this.loadCompleteFiles = loadCompleteFiles;
            this.pollingInterval = pollingInterval;

            if( workingFolder.Length > 0)
            {
                rootFolder = workingFolder;
            }
            else
            {
                appConfig = ConfigurationManager.AppSettings;
                rootFolder = appConfig["RootFolder"];
            }
            // Lets the configured root contain variables, so "%TEMP%\Transfers" becomes a path
            // under the user's temp folder.
            rootFolder = Environment.ExpandEnvironmentVariables(rootFolder);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Got settings: RootFolder={0}", rootFolder);

            queueFolder = Path.Combine(rootFolder, QueueFolderName);
            // A folder that cannot be created is only logged, so construction goes on, and later
            // file operations on that path fail instead.
            CheckAndCreateFolder(queueFolder);

            inProgressFolder = Path.Combine(rootFolder, InProgressFolderName);
            CheckAndCreateFolder(inProgressFolder);

            pausedFolder = Path.Combine(rootFolder, PausedFolderName);
            CheckAndCreateFolder(pausedFolder);

            completeFolder = Path.Combine(rootFolder, CompleteFolderName);
            CheckAndCreateFolder(completeFolder);

            failedFolder = Path.Combine(rootFolder, FailedFolderName);
            CheckAndCreateFolder(failedFolder);

            copyToHereToPauseFolder = Path.Combine(rootFolder, CopyToHereToPauseFolderName);
            CheckAndCreateFolder(copyToHereToPauseFolder);

            lostAndFoundFolder = Path.Combine(rootFolder, LostAndFoundFolderName);
            CheckAndCreateFolder(lostAndFoundFolder);

            BBLog.Info(MethodBase.GetCurrentMethod(), "End");
        }

        /// <summary>
        /// Wakes an idle UploadFiles at once instead of letting it wait out pollingInterval, so a
        /// file dropped into Queue is picked up without delay.
        /// </summary>
        public void ForceExecution()
        {
            forceEvent.Set();
        }

        private void CheckAndCreateFolder(string dn)
        {
            try
            {
                if (!Directory.Exists(dn))
                {
                    Directory.CreateDirectory(dn);
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Startup restores state from the folders, then the loop runs passes until stopWatching is
        /// set. Any exception is logged and ends the method, and in that case the abort step at the
        /// end is skipped.
        /// </summary>
        public void UploadFiles(S3FileTransfer.S3FileTransfer s3ft)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Start");

            bool loaded = false;

            try
            {
                if (!Directory.Exists(rootFolder))
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Root folder {0} does not exist", rootFolder);
                    return;
                }

                String[] files = null;

                // Files left in In Progress from an earlier run go back to Queue. No description
                // exists for them yet, so FindFileToUpload will pick them again.
                files = Directory.GetFiles(inProgressFolder);
                foreach (var file in files)
                {
                    MoveFile(file, queueFolder);
                }

                if (loadCompleteFiles)
                {
                    files = Directory.GetFiles(completeFolder);
                    foreach (var file in files)
                    {
                        TransferDescription td = s3ft.TransferDescriptions.CreateDescription(file, s3ft.MaxPartRetries);

                        // A completed description marked DeleteTDFOnSuccess is dropped from
                        // TransferDescriptions and its file deleted, with errors ignored. The
                        // others are re-registered as Completed.
                        if (td.DeleteTDFOnSuccess)
                        {
                            try
                            {
                                s3ft.TransferDescriptions.Remove(td);
                                File.Delete(td.DescriptionFile);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        else
                        {
                            if (td.s3Client == null)
                            {
                                td.s3Client = s3ft.s3Client;
                            }

                            td.State = TransferDescription.TransferStates.Completed;
                        }
                    }

                    // Failed descriptions are loaded as Failed, using the shared client when they
                    // have none of their own.
                    files = Directory.GetFiles(failedFolder);
                    foreach (var file in files)
                    {
                        TransferDescription td = s3ft.TransferDescriptions.CreateDescription(file, s3ft.MaxPartRetries);

                        if (td.s3Client == null)
                        {
                            td.s3Client = s3ft.s3Client;
                        }

                        td.State = TransferDescription.TransferStates.Failed;
                    }
                }

                // Paused files are always loaded, whatever loadCompleteFiles is. They stay in
                // Paused until the paused scan below sees their state become WorkInProgress.
                files = Directory.GetFiles(pausedFolder);
                foreach (var file in files)
                {
                    TransferDescription td = s3ft.TransferDescriptions.CreateDescription(file, s3ft.MaxPartRetries);

                    if (td.s3Client == null)
                    {
                        td.s3Client = s3ft.s3Client;
                    }

                    td.State = TransferDescription.TransferStates.Paused;
                }

                // stopWatching is checked only at the top, so a running pass always finishes
                // before the loop exits.
                while (true)
                {
                    if (stopWatching)
                    {
                        break;
                    }

                    bool noMoreFilesToUpload = false;

                    lock (lockAccess)
                    {
                        files = Directory.GetFiles(inProgressFolder);
                        foreach (var file in files)
                        {
                            // Only descriptions that are finished or paused come back here. A
                            // transfer still running returns null and is looked up again below.
                            TransferDescription td = s3ft.TransferDescriptions.FindDescriptionFileFinishedOrPaused(file);

                            if (td != null)
                            {
                                if (td.State == TransferDescription.TransferStates.Completed)
                                {

                                    if (td.DeleteTDFOnSuccess)
                                    {
                                        // The description is dropped only once its file is gone,
                                        // so a failed delete is tried again on the next pass.
                                        try
                                        {
                                            File.Delete(td.DescriptionFile);
                                            s3ft.TransferDescriptions.Remove(td);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    else
                                    {
                                        MoveFile(file, completeFolder);
                                        // The path is rebuilt from the old file name, so the
                                        // description follows the file into Complete, and Archived
                                        // marks it as filed.
                                        td.DescriptionFile = Path.Combine(completeFolder, Path.GetFileName(td.DescriptionFile));
                                        td.Archived = true;
                                    }
                                }
                                else if (td.State == TransferDescription.TransferStates.Failed)
                                {
                                    MoveFile(file, failedFolder);
                                    td.DescriptionFile = Path.Combine(failedFolder, Path.GetFileName(td.DescriptionFile));
                                    td.Archived = true;

                                    // A failed description marked DeleteTDFOnSuccess is dropped
                                    // and its moved file deleted, with errors ignored. Otherwise
                                    // UpdateErrorInFile is called on the kept file.
                                    if (td.DeleteTDFOnSuccess)
                                    {
                                        try
                                        {
                                            s3ft.TransferDescriptions.Remove(td);
                                            File.Delete(td.DescriptionFile);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    else
                                    {
                                        td.UpdateErrorInFile();
                                    }
                                }
                                else if (td.State == TransferDescription.TransferStates.Paused)
                                {
                                    MoveFile(file, pausedFolder);
                                    td.DescriptionFile = Path.Combine(pausedFolder, Path.GetFileName(td.DescriptionFile));
                                }
                            }
                            else
                            {
                                // A description that is neither finished nor paused is only acted
                                // on if it is Failed. A running transfer's file stays in In
                                // Progress.
                                td = s3ft.TransferDescriptions.FindDescriptionFile(file);

                                if (td != null && td.State==TransferDescription.TransferStates.Failed)
                                {
                                    MoveFile(file, failedFolder);
                                    td.DescriptionFile = Path.Combine(failedFolder, Path.GetFileName(td.DescriptionFile));
                                    td.Archived = true;

                                    if (td.DeleteTDFOnSuccess)
                                    {
                                        try
                                        {
                                            s3ft.TransferDescriptions.Remove(td);
                                            File.Delete(td.DescriptionFile);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    else
                                    {
                                        td.UpdateErrorInFile();
                                    }
                                }
                            }
                        }

                        // Directory.GetFiles gives no fixed order, so the names are sorted and the
                        // queue is served by name, for example "001.tdf" before "002.tdf".
                        List<string> filesList = new List<string>(Directory.GetFiles(queueFolder));
                        filesList.Sort();
                        files = filesList.ToArray();

                        // Only one file starts per pass. Busy passes loop again without waiting,
                        // so a queue of three files needs at least three passes.
                        string newFile = FindFileToUpload(s3ft, files);
                        if (!String.IsNullOrEmpty(newFile))
                        {
                            string newFileInProgress = Path.Combine(inProgressFolder, Path.GetFileName(newFile));
                            MoveFile(newFile, inProgressFolder);
                            TransferDescription td = s3ft.TransferDescriptions.CreateDescription(newFileInProgress, s3ft.MaxPartRetries);
                            // UpdateS3Client runs first, and the handler's shared s3Client is used
                            // only if the description still has no client after that.
                            td.UpdateS3Client();

                            // Earlier Completed or Failed descriptions with the same Source,
                            // compared without case, are dropped and their files deleted, so only
                            // the newest description of a source is kept. A failed delete here
                            // reaches the outer catch and ends UploadFiles.
                            for (int i = 0; i < s3ft.TransferDescriptions.Count; i++)
                            {
                                TransferDescription t = s3ft.TransferDescriptions[i];
                                if (t.State == TransferDescription.TransferStates.Completed ||
                                    t.State == TransferDescription.TransferStates.Failed)
                                {
                                    if (t.Source != null && t.Source.Equals(td.Source, StringComparison.OrdinalIgnoreCase))
                                    {
                                        s3ft.TransferDescriptions.Remove(t);
                                        File.Delete(t.DescriptionFile);
                                        // Remove shifts later items down by one. For example,
                                        // after removing index 2 the next item is now at 2, so i
                                        // steps back to check it.
                                        i--;
                                    }
                                }
                            }

                            bool upload = true;
                            if (onBeforeUploadEvent != null)
                            {
                                upload = onBeforeUploadEvent(td);
                            }

                            if (upload == true)
                            {

                                if (td.s3Client == null)
                                {
                                    td.s3Client = s3ft.s3Client;
                                }

                                // An invalid description, or one with no client, is not uploaded
                                // and is filed in Failed, while its description stays registered.
                                if (td.IsValid && td.s3Client != null)
                                {
                                    s3ft.UploadFile(td);
                                }
                                else
                                {
                                    BBLog.Warning(MethodBase.GetCurrentMethod(), "The file {0} is NOT valid. Skipped.", newFile);
                                    MoveFile(newFileInProgress, failedFolder);
                                    td.DescriptionFile = Path.Combine(failedFolder, Path.GetFileName(td.DescriptionFile));
                                }
                            }
                        }
                        else
                        {
                            noMoreFilesToUpload = true;
                        }

                        // Paused files whose description has gone back to WorkInProgress return to
                        // In Progress. This counts as work, so the pass does not idle.
                        files = Directory.GetFiles(pausedFolder);
                        foreach (var file in files)
                        {
                            TransferDescription td = s3ft.TransferDescriptions.FindDescriptionFile(file);
                            if (td != null && td.State == TransferDescription.TransferStates.WorkInProgress)
                            {
                                MoveFile(file, inProgressFolder);
                                td.DescriptionFile = Path.Combine(inProgressFolder, Path.GetFileName(td.DescriptionFile));
                                noMoreFilesToUpload = false;
                            }
                        }
                    }

                    // The wait runs outside the lock, and onIdleEvent fires after each idle wait,
                    // whether the wait timed out or was ended by ForceExecution.
                    if (noMoreFilesToUpload)
                    {
                        forceEvent.WaitOne(pollingInterval);

                        if (onIdleEvent != null)
                        {
                            onIdleEvent();
                        }
                    }

                    // Fires once, after the first full pass. If no handler is set yet, it fires
                    // after the first pass that finds one.
                    if (loaded == false)
                    {
                        if (onLoadedEvent != null)
                        {
                            onLoadedEvent();
                            loaded = true;
                        }
                    }
                }

                // After a stop, uploads that are still running, failed or paused are aborted,
                // while completed ones are left alone.
                foreach (var td in s3ft.TransferDescriptions)
                {
                    if (td.State == TransferDescription.TransferStates.WorkInProgress ||
                        td.State == TransferDescription.TransferStates.Failed ||
                        td.State == TransferDescription.TransferStates.Paused)
                    {
                        s3ft.AbortUpload(td);
                    }
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "End");
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// The flag is set before the event, so the woken wait leads straight to the check at the
        /// top of the loop.
        /// </summary>
        public void StopWatching()
        {
            stopWatching = true;
            ForceExecution();
        }

        /// <summary>
        /// Returns null when there are no files. Otherwise it returns the first queued file whose
        /// name has no description registered under In Progress, so a name already being
        /// transferred is skipped.
        /// </summary>
        private string FindFileToUpload(S3FileTransfer.S3FileTransfer s3ft, string[] files)
        {
            if ((files == null) || (files.Length == 0) || (!IsUploadAvailable()))
                return null;

            foreach (var file in files)
            {
                // The lookup uses the path the file would have in In Progress, because new
                // descriptions are created at that path.
                string descfile = Path.Combine(inProgressFolder, Path.GetFileName(file));
                TransferDescription td = s3ft.TransferDescriptions.FindDescriptionFile(descfile);
                if (td == null)
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>
        /// Checked by FindFileToUpload before any file is chosen. It returns true, so only an empty
        /// queue or names already tracked stop a pick.
        /// </summary>
        private bool IsUploadAvailable()
        {
            return true;
        }

        /// <summary>
        /// Errors are logged twice, first with the file name and then with the exception, and are
        /// not rethrown.
        /// </summary>
        private void DeleteFile(string fn)
        {
            try
            {
                File.Delete(fn);
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "File {0} cannot be deleted", fn);
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Never overwrites an existing file. If the target name is taken, a two-digit suffix is
        /// added and raised until a free name is found. Failures are logged and not thrown, so the
        /// caller cannot tell whether the move happened.
        /// </summary>
        public static void MoveFile(string fn, string destFolder)
        {
            string destFile = Path.Combine(destFolder, Path.GetFileName(fn));
            string filename = Path.GetFileNameWithoutExtension(destFile);
            string extension = Path.GetExtension(destFile);

            try
            {
                int count = 0;
                while (true)
                {
                    if (File.Exists(destFile) == false)
                    {
                        File.Move(fn, destFile);
                        BBLog.Info(MethodBase.GetCurrentMethod(), "File {0} moved to {1}", fn, destFile);
                        break;
                    }
                    // With "job.tdf" and "job_01.tdf" both already in the target, count goes 1
                    // then 2, and the file is moved as "job_02.tdf".
                    string numberedName = string.Format("{0}_{1:D2}{2}", filename, ++count, extension);
                    destFile = Path.Combine(destFolder, numberedName);
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Plain assignment replaces any earlier handler rather than adding to it, and null turns
        /// the callback off. The same holds for the two properties below.
        /// </summary>
        public OnIdleEvent OnIdle_Event
        {
            get { return onIdleEvent; }
            set { onIdleEvent = value; }
        }

        public OnLoadedEvent OnLoaded_Event
        {
            get { return onLoadedEvent; }
            set { onLoadedEvent = value; }
        }

        public OnBeforeUploadEvent OnBeforeUpload_Event
        {
            get { return onBeforeUploadEvent; }
            set { onBeforeUploadEvent = value; }
        }
    }
}
