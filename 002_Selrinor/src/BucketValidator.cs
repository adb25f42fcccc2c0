/*
 * Checks the newest complete backup record of a bucket's repository against the files on disk,
 * using a fixed pool of worker threads. The public Validate opens a rescan database, walks back
 * from the head commit to the first complete one, puts its root tree on a shared stack and starts
 * the workers. Each worker pulls work through GetNextItem, which under a lock expands tree items
 * into their children and hands out node items that are processed outside the lock. Node paths
 * that fail because the file changed are queued for rescanning, and other failures go to the
 * scanner delegate. One lock guards the stack, the counters, status timing, pause handling and the
 * CPU-usage sleep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor {
    public class BucketValidator : RepoActivityListener {
        /// <summary>
        /// Number of worker threads; the delegate mux is created with the same count.
        /// </summary>
        const int NUM_THREADS = 8;
        /// <summary>
        /// Seconds that must pass between progress reports; pause and abort requests are only
        /// polled when a report is sent.
        /// </summary>
        const double STATUS_SEND_MIN_INTERVAL = 1.0;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Bucket bucket;
        private FileScannerDelegateMux fsdMux;
        private BucketValidatorDelegate bvd;
        /// <summary>
        /// LIFO work list shared by all workers; apart from the initial seed added before the
        /// threads start, it is only touched inside lock(this) in GetNextItem.
        /// </summary>
        private List<ValidateItem> stack = new List<ValidateItem>();
        private uint filesProcessed;
        private uint filesProcessedAtLastSleep;
        /// <summary>
        /// Percentage filled in by the pause checks; any value below 100 turns on the periodic
        /// sleep in GetNextItem.
        /// </summary>
        private int cpuUsage = 100;
        /// <summary>
        /// Set from an ABORTED error reported by repository activity or by a pause check; once set,
        /// GetNextItem hands out no more items, and the repository can read it through
        /// RepoActivityListenerRequestsAbort.
        /// </summary>
        private bool abortRequested = false;
        /// <summary>
        /// Starts at zero, so the first node item handed out always triggers a report and a pause
        /// check.
        /// </summary>
        private double lastStatusSentTime = 0;
        
        public BucketValidator(Bucket theBucket, FileScannerDelegate theFSD, BucketValidatorDelegate theBVD) {
            bucket = theBucket;
            fsdMux = new FileScannerDelegateMux(theFSD, NUM_THREADS);
            bvd = theBVD;
        }


        /// <summary>
        /// A failure of the private Validate is reported to the delegate with no path, and the
        /// rescan database is disposed either way.
        /// </summary>
        public void Validate() {
            using (FilesToRescanDB ftrdb = new FilesToRescanDB(bucket.Target.UUID, "validation")) {
                FError e = null;
                if (!this.Validate(ftrdb, ref e)) {
                    FError e2 = null;
                    fsdMux.FileScannerErrorWasAdded(e, null, ref e2);
                }
            }
        }

        public string GetErrorDomain() {
            return "BucketValidatorErrorDomain";
        }

        #region properties
        public uint FilesProcessed {
            get {
                return filesProcessed;
            }
        }
        #endregion

        #region RepoActivityListener interface
        public void RepoActivity(string theActivity) {
            FError e = null;
            HTTPThrottle t = null;
            // A failed status update whose error code is ABORTED becomes an abort request, which
            // the workers see on their next fetch.
            if (!fsdMux.FileScannerStatusDidChange("Validation: " + theActivity, null, 0, false, 0, 0, ref t, ref e)
                && e.Code == (int)FileScannerError.ABORTED) {
                abortRequested = true;
            }
        }
		public void RepoActivityWarning(string theWarning) {
            fsdMux.FileScannerDelegateAddToLog(theWarning + "\n");
		}
		public void RepoActivityDidFinish() {
            FError e = null;
            HTTPThrottle t = null;
            fsdMux.FileScannerStatusDidChange("Validating latest backup record", null, 0, false, 0, 0, ref t, ref e);
		}
		public bool RepoActivityListenerRequestsAbort() {
            return this.abortRequested;
        }
        #endregion
        
        #region private
        /// <summary>
        /// Returns true without validating anything when the head is unknown or no complete commit
        /// exists, since that only means nothing was backed up yet; other failures return false
        /// with error set.
        /// </summary>
        private bool Validate(FilesToRescanDB theFTRDB, ref FError error) {
            string path = Strings.GetWindowsPath(bucket.LocalPath, ref error);
            if (path == null) {
                return false;
            }

            if (!FileManager.SharedFileManager.ItemExistsAtPath(bucket.LocalPath)) {
                error = new FError(this.GetErrorDomain(), (int)ValidateError.MISSING_ITEMS, path + " not found");
                return false;
            }

            if (!fsdMux.FileScannerShouldContinue()) {
                error = new FError(this.GetErrorDomain(), (int)ValidateError.ABORTED, "abort requested");
                return false;
            }

            // Start with the HEAD commit. If it's complete, stop -- it was validated already.
            // If it's not complete, validate it. If there's a validation error, continue to the next parent until
            // a complete commit is found or until there are no parents left. If no complete commit is found, show a message
            // that nothing has been backed up.
            using (Repo repo = Repo.NewRepo(bucket, fsdMux, fsdMux, this, ref error)) {
                if (repo == null) {
                    return false;
                }

                BlobKey commitBlobKey = repo.GetHeadBlobKey(ref error);
                if (commitBlobKey == null) {
                    // An unknown head is the normal state of a bucket that has never been backed
                    // up, so it is logged rather than treated as an error.
                    if (error.Code == (int)RepoError.UNKNOWN_HEAD) {
                        fsdMux.FileScannerDelegateAddToLog(path + " not backed up yet.\n");
                        return true;
                    } else {
                        return false;
                    }
                }

                Commit commit = repo.GetCommit(commitBlobKey, ref error);
                if (commit == null) {
                    return false;
                }
                // Incomplete commits are skipped by following parent links; e.g. if the head is
                // incomplete and its parent is complete, the parent is validated, while an
                // incomplete commit with no parent ends with the not-backed-up message.
                while (!commit.IsComplete) {
                    commitBlobKey = commit.ParentCommitBlobKey;
                    if (commitBlobKey == null) {
                        fsdMux.FileScannerDelegateAddToLog(path + " not backed up yet.\n");
                        return true;
                    }
                    commit = repo.GetCommit(commitBlobKey, ref error);
                    if (commit == null) {
                        return false;
                    }
                }

                fsdMux.FileScannerDelegateAddToLog("Latest complete backup record for " + path + ": " + commit.CreationDateUtc.ToLocalTime()
                    + "\n");

                // The stat result is unused, but a failing stat of the bucket root still stops
                // validation before any worker starts.
                Stat st_not_used = FileManager.SharedFileManager.GetStat(bucket.LocalPath, ref error);
                if (st_not_used == null) {
                    return false;
                }

                // This is the only seed; every other stack entry comes from expanding tree items
                // inside GetNextItem.
                TreeValidateItem treeItem = new TreeValidateItem(bucket.LocalPath, commit.TreeBlobKey, true);
                stack.Add(treeItem);


                List<Thread> threads = new List<Thread>();
                for (int i = 0; i < NUM_THREADS; i++) {
                    // Each worker loops until GetNextItem returns null, which happens when the
                    // stack is empty, an abort was requested or a pause check failed.
                    Thread t = new Thread(() => {
                        Thread.CurrentThread.IsBackground = true;
                        while (true) {
                            NodeValidateItem item = this.GetNextItem(repo);
                            if (item == null) {
                                break;
                            }
                            FError itemError = null;
                            // Processing runs outside the lock, so up to NUM_THREADS node items
                            // are checked at once; a failing item is handled here and does not
                            // stop the other workers.
                            if (!item.Process(repo, fsdMux, ref itemError)) {
                                // A file that changed since the backup is not reported as an error
                                // but recorded for a later rescan.
                                if (itemError.Code == (int)RepoError.FILE_CHANGED) {
                                    theFTRDB.AddPath(item.GetPath());
                                } else {
                                    FError fserr = null;
                                    fsdMux.FileScannerErrorWasAdded(itemError, item.GetPath(), ref fserr);
                                }
                            }
                        }
                    });
                    t.Name = "validation worker " + i;
                    t.Start();
                    threads.Add(t);
                }
                // All workers must finish before packs are committed, so that no item is still
                // being processed when the repository writes them.
                foreach (Thread t in threads) {
                    t.Join();
                }

                if (!repo.CommitPacksIfNecessary(ref error)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns the next node item, or null when the work is done or must stop. Tree expansion
        /// also happens here under the lock, so an empty stack means no other worker can still add
        /// items, and returning null is final.
        /// </summary>
        private NodeValidateItem GetNextItem(Repo theRepo) {
            NodeValidateItem ret = null;
            lock (this) {
                if (abortRequested) {
                    return null;
                }
                while (stack.Count > 0) {
                    // Taking the last element makes the traversal depth-first.
                    ValidateItem item = stack.Last();
                    stack.Remove(item);
                    if (item is NodeValidateItem) {
                        ret = item as NodeValidateItem;
                        filesProcessed++;

                        // Less than one second after the last report, the item is returned at once
                        // without a report or a pause check.
                        if (!(Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) - lastStatusSentTime > STATUS_SEND_MIN_INTERVAL)) {
                            break;
                        }
                        bvd.BucketValidatorDidValidateFiles(filesProcessed, bucket);
                        lastStatusSentTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);

                        bool paused = false;
                        string pauseReason = null;
                        FError pauseError = null;
                        // If the pause check itself fails, this worker gets null and ends; only an
                        // ABORTED error also stops the other workers through abortRequested.
                        if (!fsdMux.FileScannerPauseWasRequested(ref paused, ref pauseReason, ref cpuUsage, ref pauseError)) {
                            if (pauseError.Code == (int)FileScannerError.ABORTED) {
                                this.abortRequested = true;
                            }
                            ret = null;
                            break;
                        }
                        if (!paused) {
                            break;
                        }
                        // Pause runs while the lock is held, so all workers stay blocked until it
                        // returns; the item is still handed out afterwards.
                        Pause();
                        break;
                    } else {
                        TreeValidateItem treeItem = item as TreeValidateItem;
                        FError e = null;
                        List<ValidateItem> newItems = treeItem.GetNextValidateItems(theRepo, ref e);
                        if (newItems == null) {
                            FError e2 = null;
                            fsdMux.FileScannerErrorWasAdded(e, treeItem.GetPath(), ref e2);
                        } else if (newItems.Count > 0) {
                            stack.AddRange(newItems);
                        }
                    }
                }

                // When CPU usage is limited, sleep after every cpuUsage*20 processed files.
                if (cpuUsage < 100 && (filesProcessed - filesProcessedAtLastSleep) > (cpuUsage * 20)) {
                    log.Debug("processed " + filesProcessed + " files; sleeping");
                    // The sleep also happens under the lock and so stalls every worker; e.g. with
                    // cpuUsage 50 it occurs once more than 1000 files have been processed since
                    // the last sleep.
                    Thread.Sleep(300);
                    filesProcessedAtLastSleep = filesProcessed;
                }
            }
            return ret;
        }

        /// <summary>
        /// Blocks until a pause check reports not paused or an abort; it is called with the
        /// validator's lock held.
        /// </summary>
        private void Pause() {
            log.Info("validation paused");
            HTTPThrottle t = null;
            FError e = null;
            fsdMux.FileScannerStatusDidChange("Validation paused", null, 0, false, 0, 0, ref t, ref e);
            Thread.Sleep(100);

            bool paused;
            // paused is reset before each poll, so a check that does not set it ends the loop
            // instead of repeating the last answer.
            do {
                paused = false;
                string reason = null;
                FError error = null;
                if (!fsdMux.FileScannerPauseWasRequested(ref paused, ref reason, ref cpuUsage, ref error)) {
                    if (error.Code == (int)FileScannerError.ABORTED) {
                        this.abortRequested = true;
                        return;
                    }
                }
            } while (paused);
            // The running status is restored only when the pause ends normally; an abort returns
            // before this line.
            fsdMux.FileScannerStatusDidChange("Validating latest backup record", null, 0, false, 0, 0, ref t, ref e);
        }
        #endregion
    }
}
