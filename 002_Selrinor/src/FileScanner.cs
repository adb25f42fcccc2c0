/*
 * Runs a full backup for one target and computer. It migrates Dropbox or OneDrive object layouts,
 * runs an optional preflight executable, and checks that a local target directory can be listed.
 * It then refreshes the computer info record, ensures the encryption data file exists, and backs
 * up each bucket through BucketFileScanner. Last it checks for a pause and runs an optional
 * postflight executable. BackUp returns nothing and reports every problem to the delegate through
 * FileScannerErrorWasAdded. A failed setup step ends the run, while an exception in one bucket is
 * reported and the next bucket still runs.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Selrinor
{
    public class FileScanner
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Target settings read throughout BackUp: type, endpoint, and the pre- and post-flight
        /// executables with their arguments.
        /// </summary>
        private Target target;
        private string computerUUID;
        /// <summary>
        /// Held weakly and cast back on every use, so the caller must keep the delegate alive for
        /// the whole BackUp.
        /// </summary>
        private WeakReference fileScannerDelegate;
        private bool saveUploadItemsToLog;
        private bool thinBackups;

        public FileScanner(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, bool theSaveUploadItemsToLog, bool theThinBackups)
        {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            this.fileScannerDelegate = new WeakReference(theFSD);
            this.saveUploadItemsToLog = theSaveUploadItemsToLog;
            this.thinBackups = theThinBackups;
        }

        public string GetErrorDomain()
        {
            return "FileScannerErrorDomain";
        }

        /// <summary>
        /// Each step stops the run on failure, so the postflight executable runs only if every
        /// setup step and the pause check succeeded. A failing computer-info update is the
        /// exception: it is only logged.
        /// </summary>
        public void BackUp()
        {
            // outError only receives failures from reporting to the delegate and is not examined.
            FError outError = null;
            FError error = null;

            // Migrate objects if appropriate
            if (!MigrateObjects(ref error))
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }

            // run the pre-flight script if neccesary
            if (target.RunPreflightExe && !RunExe(target.PreflightExe, target.PreflightExeArgs, ref error))
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }

            // make sure we can access the computer's backup set directory ("bucketdata")
            if (target.TargetType == TargetType.Local &&
                FileManager.SharedFileManager.GetContentsOfDirectory(Uris.GetPath(target.Endpoint), ref error) == null)
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }

            // Make sure computerinfo exists on S3 before backing up a large amount of data
            FError uacError = null;
            // A failure here is logged and the backup continues.
            if (!UpdateS3ComputerInfo(ref uacError))
            {
                log.Error("error updating computerinfo: " + uacError);
            }

            // get/save encryption_dat
            ObjectEncryptor objectEncryptor = ObjectEncryptor.NewObjectEncryptor(target, computerUUID, (TargetConnectionDelegate)(fileScannerDelegate.Target), ref error);
            if (objectEncryptor == null)
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }
            if (!objectEncryptor.EnsureDatFileExistsAtTarget((FileScannerDelegate)(fileScannerDelegate.Target), ref error))
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }

            // get the buckets to back up
            System.Collections.Generic.List<Bucket> bucketList = BucketFactory.SharedFactory.GetBuckets(target, computerUUID, (TargetConnectionDelegate)(fileScannerDelegate.Target), ref error);
            if (bucketList == null)
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }
            // An empty bucket list is reported as an error but does not return. The loop then does
            // nothing, and the pause check and postflight still run.
            if (bucketList.Count == 0)
            {
                // no buckets = friendly reminder
                error = new FError(GetErrorDomain(), -1, "No folders are configured. Nothing to back up!");
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
            }

            foreach (Bucket bucket in bucketList)
            {
                // Buckets flagged SkipDuringBackup are logged and passed over without being
                // scanned.
                if (bucket.SkipDuringBackup)
                {
                    log.Info("skipped detached folder " + bucket.BucketName);
                    continue;
                }
                // Catching per bucket keeps an exception in one bucket from stopping the others.
                // The exception text goes to both the log and the delegate.
                try
                {
                    BackUpBucket(bucket);
                }
                catch (Exception e)
                {
                    log.Error("exception in BackUpBucket: " + e.Message);
                    log.Error("stack trace: " + e.StackTrace);
                    error = new FError(GetErrorDomain(), -1, "exception: " + e.ToString());
                    ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                }
            }

            // check for a pause request
            bool isPauseRequested = false;
            string pauseReason = null;
            int cpuUsage = 0;
            // Only a failing delegate call stops the run here. The value of isPauseRequested is
            // not consulted before the postflight step.
            if (!((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerPauseWasRequested(ref isPauseRequested, ref pauseReason, ref cpuUsage, ref error))
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }
            // run the post-flight script if neccesary
            if (target.RunPostflightExe && !RunExe(target.PostflightExe, target.PostflightExeArgs, ref error))
            {
                ((FileScannerDelegate)(fileScannerDelegate.Target)).FileScannerErrorWasAdded(error, null, ref outError);
                return;
            }
        }

        /// <summary>
        /// Fetches the stored computer info and compares its user and computer names with a newly
        /// constructed UserAndComputer. A new record is written when the fetch fails, the XML fails
        /// to parse, or either name differs. Returns false only when the connection cannot be made
        /// or the save fails.
        /// </summary>
        private bool UpdateS3ComputerInfo(ref FError error)
        {
            bool ret = true;
            TargetConnection connection = TargetConnection.NewTargetConnection(target, ref error);
            if (connection == null)
            {
                return false;
            }

            FError getUacError = null;
            byte[] uacXmlData = connection.GetComputerInfo(computerUUID, (object)target as FileScannerDelegate, ref getUacError);
            UserAndComputer remoteUAC = new UserAndComputer();
            bool uacIsCurrent = false;
            // A failed fetch is treated like a missing record, so a fresh one is written below.
            if (uacXmlData == null)
            {
                // create new UAC on S3
                log.Debug("unable to get computer info: " + getUacError);
            }
            else
            {
                UserAndComputer gottenUAC = new UserAndComputer().InitWithXMLData(uacXmlData, ref getUacError);
                if (gottenUAC == null)
                {
                    log.Error("error parsing UserAndComputer XML data: " + getUacError);
                }
                else if (!gottenUAC.UserName.Equals(remoteUAC.UserName) || !gottenUAC.ComputerName.Equals(remoteUAC.ComputerName))
                {
                    log.Debug("existing UAC " + gottenUAC + " doesn't match " + remoteUAC);
                }
                else
                {
                    uacIsCurrent = true;
                }
            }
            if (!uacIsCurrent)
            {
                uacXmlData = remoteUAC.ToXMLData();
                if (!connection.SaveComputerInfo(uacXmlData, computerUUID, (object)target as FileScannerDelegate, ref error))
                {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// The using block disposes each BucketFileScanner as soon as its bucket is done, even if
        /// BackUp throws.
        /// </summary>
        private void BackUpBucket(Bucket theBucket)
        {
            using (BucketFileScanner bucketFileScanner = new BucketFileScanner(theBucket, this, (FileScannerDelegate)(fileScannerDelegate.Target), saveUploadItemsToLog, thinBackups))
            {
                bucketFileScanner.BackUp();
            }
        }

        /// <summary>
        /// Only Dropbox and OneDrive targets are migrated; every other target type returns true at
        /// once. A null migrator means construction failed, and error is already set.
        /// </summary>
        private bool MigrateObjects(ref FError error)
        {
            // Dropbox
            if (target.TargetType == TargetType.Dropbox)
            {
                DropboxObjectMigrator objectMigrator = DropboxObjectMigrator.NewDropboxObjectMigrator(target, computerUUID, fileScannerDelegate.Target as FileScannerDelegate, ref error);
                if (objectMigrator == null)
                {
                    return false;
                }
                if (!objectMigrator.Migrate(ref error))
                {
                    return false;
                }
            }
            // OneDrive
            if (target.TargetType == TargetType.OneDrive)
            {
                OneDriveObjectMigrator objectMigrator = OneDriveObjectMigrator.NewOneDriveObjectMigrator(target, computerUUID, fileScannerDelegate.Target as FileScannerDelegate, ref error);
                if (objectMigrator == null)
                {
                    return false;
                }
                if (!objectMigrator.Migrate(ref error))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Logs the command line, starts the executable without the shell, streams each stdout and
        /// stderr line into the delegate log, and waits for it to exit. Success means the process
        /// started and exited; its exit code is not read.
        /// </summary>
        private bool RunExe(string thePath, string theArgs, ref FError error)
        {
            if (theArgs == null)
            {
                ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog("Executing " + thePath + "\n");
            }
            else
            {
                ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog("Executing " + thePath + " " + theArgs + "\n");
            }

            try
            {
                Process process = new Process()
                {
                    StartInfo = {
                        FileName = thePath,
                        Arguments = theArgs,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    }
                };
                // connect the pipes
                process.OutputDataReceived += new DataReceivedEventHandler(
                    (sender, eventArgs) =>
                    {
                        // A null Data marks the end of the stream, so it is skipped rather than
                        // logged as an empty line.
                        if (eventArgs.Data != null)
                        {
                            ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog(eventArgs.Data + "\n");
                        }
                    });
                // Redirecting after the initializer still works, because only the StartInfo state
                // at Start() matters.
                process.StartInfo.RedirectStandardError = true;
                process.ErrorDataReceived += new DataReceivedEventHandler(
                    (sender, eventArgs) =>
                    {
                        if (eventArgs.Data != null)
                        {
                            ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog(eventArgs.Data + "\n");
                        }
                    });

                process.Start();
                // The asynchronous reads can begin only after Start(). Reading both pipes
                // asynchronously keeps the child from blocking on a full pipe while WaitForExit
                // waits.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                process.WaitForExit();

                if (theArgs == null)
                {
                    ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog("Successfully executed " + thePath + "\n");
                }
                else
                {
                    ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog("Successfully executed " + thePath + " " + theArgs + "\n");
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("error executing script " + thePath + ": " + e.Message);
                if (theArgs == null)
                {
                    ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog("Failed to execute " + thePath + ": " + e.Message + "\n");
                }
                else
                {
                    ((FileScannerDelegate)fileScannerDelegate.Target).FileScannerDelegateAddToLog("Failed to execute  " + thePath + " " + theArgs + ": " + e.Message + "\n");
                }
                error = new FError(GetErrorDomain(), -1, "error executing script " + thePath + ": " + e.Message);
                return false;
            }
        }
    }
}
