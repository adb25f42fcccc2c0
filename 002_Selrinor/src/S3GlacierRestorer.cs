/*
 * Restores backed-up data whose blobs sit in Glacier storage. It does this in three depth-first
 * passes over one root: CalculateSizes sums the bytes, RequestMoreGlacierItems asks the repo to
 * make blobs downloadable, and the loop in Restore writes RestoreItems to disk. Each pass keeps
 * its own work list, and the head of a list is processed, removed and replaced by its children.
 * Requests are paced in rounds sized from the download rate and the retrieval tier. Restoring
 * waits with growing sleeps while objects are not yet downloadable. Every delegate call that
 * returns true is taken as a cancel and becomes error -7, and Dispose releases the repo that
 * Restore opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor {
    // download Glacier-stored restore data
    public class S3GlacierRestorer : Restorer, TargetConnectionDelegate, IDisposable {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sleep backoff is counted in cycles of SLEEP_CYCLE_MILLISECONDS. It starts at one cycle,
        /// doubles after each failed attempt and is capped at ten, so the waits run 2, 4, 8, 16,
        /// 20, 20… seconds.
        /// </summary>
        private const int SLEEP_CYCLES_START = 1;
        private const int SLEEP_CYCLES_MAX = 10;
        private const int SLEEP_CYCLE_MILLISECONDS = 2000;
        /// <summary>
        /// Number of days passed to repo.RestoreObject for each blob that is requested.
        /// </summary>
        private const int RESTORE_DAYS = 10;
        private const int ARQ_MAX_BLOB_SIZE = 6000000;

        /// <summary>
        /// Three work lists, one per phase. Restore seeds each with a single item for the
        /// destination path, and each is consumed head-first with children put at the front.
        /// </summary>
        private readonly List<CalculateItem> calculateItems = new List<CalculateItem>();
        private readonly List<GlacierRequestItem> glacierRequestItems = new List<GlacierRequestItem>();
        private readonly List<RestoreItem> restoreItems = new List<RestoreItem>();

        private RestorerParamSet paramSet;
        /// <summary>
        /// The delegate is held weakly, so the restorer does not keep it alive; every report goes
        /// through rd.Target.
        /// </summary>
        private WeakReference rd;
        private Repo repo;
        private Commit commit;
        private Tree rootTree;
        private Node rootNode;

        public S3GlacierRestorer(RestorerParamSet theParamSet, S3GlacierRestorerDelegate theRD) {
            paramSet = theParamSet;
            rd = new WeakReference(theRD);

            // The tier sets the pause between request rounds, and the per-round byte budget is the
            // download rate times that pause. For example, 1,000 bytes/s on Bulk gives 1,000 ×
            // 21,600 = 21,600,000 bytes per round. Any tier other than Bulk or Expedited uses four
            // hours.
            switch (theParamSet.Tier) {
                case GlacierRetrievalTier.Bulk:
                    requestRoundTimeIntervalSeconds = 6 * 3600; // every six hours
                    break;
                case GlacierRetrievalTier.Expedited:
                    requestRoundTimeIntervalSeconds = 60; // every minute
                    break;
                default:
                    requestRoundTimeIntervalSeconds = 4 * 3600; // every four hours
                    break;
            }
            bytesToRequestPerRound = theParamSet.DownloadBytesPerSecond * (ulong) requestRoundTimeIntervalSeconds;
            // Starting at now lets the first round of requests go out on the first pass of the
            // restore loop.
            dateToResumeRequesting = DateTime.Now;

            // Skip markers live under a directory named by the creation time, so markers written
            // by one instance are not seen by another.
            skipFilesRoot = UserLibrary.GetArqUserLibraryPath() + "/Cache/RestoreJobSkipFiles/" + Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);

            sleepCycles = SLEEP_CYCLES_START;
        }

        public string GetErrorDomain() {
            return "RestorerErrorDomain";
        }

        /// <summary>
        /// Opens the repo, commit and root tree, seeds the work lists, sums the sizes, then loops
        /// until restoreItems is empty, mixing request rounds with restore attempts. It returns
        /// false with error set on setup failure or cancel. Per-item errors other than cancel and
        /// -24 are only passed to the delegate, and the item is still consumed.
        /// </summary>
        public bool Restore(ref FError error) {
            if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerMessageDidChange("Starting restore of " + Strings.GetLastPathComponent(paramSet.DestinationPath))) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }

            // This object is passed as the connection delegate, so the repo's transient-error
            // retries are decided by TargetConnectionShouldRetryOnTransientError.
            repo = Repo.NewRepo(paramSet.Bucket, (TargetConnectionDelegate) this, null, null, ref error);
            if (repo == null) {
                return false;
            }

            commit = repo.GetCommit(paramSet.CommitBlobKey, ref error);
            if (commit == null) {
                return false;
            }

            rootTree = repo.GetTree(paramSet.TreeBlobKey, ref error);
            if (rootTree == null) {
                return false;
            }

            // With a node name, the restore starts at that child of the root tree; without one,
            // the whole root tree is restored.
            if (paramSet.NodeName != null) {
                // NodeName is only null when this is called from the Backup Job Browser.
                rootNode = rootTree.GetChildNodeWithName(paramSet.NodeName);
                // A tree whose only child is named "." holds a single file, so that node replaces
                // whatever the name lookup returned.
                if (rootTree.ChildNodeNames.Count == 1 && rootTree.ChildNodeNames[0].Equals(".")) {
                    // This is a single-file restore.
                    rootNode = rootTree.GetChildNodeWithName(".");
                }
                if (rootNode == null) {
                    error = new FError(GetErrorDomain(), -1, "missing node for " + paramSet.NodeName);
                    return false;
                }
                calculateItems.Add(new CalculateItem(paramSet.DestinationPath, rootNode));
                glacierRequestItems.Add(new GlacierRequestItem(paramSet.DestinationPath, rootNode));
                restoreItems.Add(new RestoreItem(paramSet.DestinationPath, rootTree, rootNode));
            } else {
                calculateItems.Add(new CalculateItem(paramSet.DestinationPath, rootTree));
                glacierRequestItems.Add(new GlacierRequestItem(paramSet.DestinationPath, rootTree));
                restoreItems.Add(new RestoreItem(paramSet.DestinationPath, rootTree));
            }

            if (FileManager.SharedFileManager.ItemExistsAtPath(paramSet.DestinationPath)) {
                // Destination file or folder exists. This is probably a recovery from an earlier failed attempt.
                if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerMessageDidChange("Comparing existing files to backup data")) {
                    error = new FError(GetErrorDomain(), -7, "cancel requested");
                    return false;
                }
            } else {
                if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerMessageDidChange("Calculating sizes")) {
                    error = new FError(GetErrorDomain(), -7, "cancel requested");
                    return false;
                }
            }
            // Fills totalBytesToRequest and totalBytesToTransfer, and writes the skip markers that
            // restore items can later query through ShouldSkipFile.
            if (!CalculateSizes(ref error)) {
                return false;
            }

            bool success = true;
            bool isGlacierObjectsAvailableForRestore = false;
            // Each pass may send a request round, then tries the head restore item. The head is
            // consumed unless it reported -24 (not yet available); in that case the loop sleeps
            // and retries the same head.
            while (restoreItems.Count > 0) {
                if (glacierRequestItems.Count > 0) {
                    // Send no more than x bytes per round.
                    if (bytesActuallyRequestedThisRound >= bytesToRequestPerRound) {
                        roundsCompleted++;
                        bytesActuallyRequestedThisRound = 0;
                        DateTime newDate = dateToResumeRequesting.AddSeconds(requestRoundTimeIntervalSeconds);
                        dateToResumeRequesting = newDate;
                        log.Debug("reset next request resume date to " + newDate);
                    }

                    // Requests also wait for downloads to catch up to 90% of every finished round
                    // except the latest. With 100 MB per round and roundsCompleted = 3, the
                    // threshold is 100 × 2 × 0.90 = 180 MB transferred. While roundsCompleted is 0
                    // or 1, the threshold stays 0.
                    ulong thresholdForNextBlobDownloadRequest = 0;
                    if (roundsCompleted > 0) {
                        thresholdForNextBlobDownloadRequest = (ulong) ((double) bytesToRequestPerRound * (roundsCompleted - 1) * 0.90);
                    }
                    // All three gates must hold: budget is left in this round, downloads have
                    // passed the threshold, and the resume time has gone by.
                    if (bytesActuallyRequestedThisRound < bytesToRequestPerRound && bytesTransferred >= thresholdForNextBlobDownloadRequest && dateToResumeRequesting.CompareTo(DateTime.Now) < 0) {
                        if (glacierRequestItems.Count > 0 && (rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerMessageDidChange("Requesting Glacier items be made downloadable")) {
                            error = new FError(GetErrorDomain(), -7, "cancel requested");
                            return false;
                        }
                        if (!RequestMoreGlacierItems(ref error)) {
                            success = false;
                            break;
                        }
                    }

                    // Reached only once: the outer check needs request items left at the start of
                    // the pass, so only the pass that empties the list gets here. bytesRequested
                    // is then snapped to the total.
                    if (glacierRequestItems.Count == 0) {
                        // Finished requesting.
                        log.Debug("finished requesting");
                        bytesRequested = totalBytesToRequest;
                        if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerBytesRequestedDidChange(bytesRequested)) {
                            error = new FError(GetErrorDomain(), -7, "cancel requested");
                            success = false;
                            break;
                        }
                        if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerDidFinishRequesting()) {
                            error = new FError(GetErrorDomain(), -7, "cancel requested");
                            success = false;
                            break;
                        }
                    }
                }

                FError myError = null;
                RestoreItem nextRestoreItem = restoreItems[0];
                // Assumed true; only error -24 from the item's Restore clears it.
                isGlacierObjectsAvailableForRestore = true;
                log.Debug("attempting to restore " + nextRestoreItem);
                string windowsPath = Strings.GetWindowsPath(nextRestoreItem.Path, ref myError);
                if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerMessageDidChange("Restoring " + windowsPath)) {
                    error = new FError(GetErrorDomain(), -7, "cancel requested");
                    return false;
                }
                if (!nextRestoreItem.Restore(this, ref myError)) {
                    if (myError.Code == -24) {
                        log.Debug("glacier object not available yet");
                        isGlacierObjectsAvailableForRestore = false;
                    } else {
                        if (myError.IsErrorWithDomainAndCode(GetErrorDomain(), -7)) {
                            error = myError;
                            success = false;
                            break;
                        }
                        (rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerErrorMessageDidOccurForPath(myError.Description, nextRestoreItem.Path);
                    }
                }

                // On success, or on any error other than -24 and cancel, the item is consumed and
                // its children go to the front so the walk stays depth-first. The sleep backoff
                // also resets to one cycle.
                if (isGlacierObjectsAvailableForRestore) {
                    sleepCycles = SLEEP_CYCLES_START;

                    // A null list means GetNextItems failed with error set, which ends the
                    // restore.
                    List<RestoreItem> nextItems = nextRestoreItem.GetNextItems(repo, ref error);
                    if (nextItems == null) {
                        success = false;
                        break;
                    }

                    // Remove current item.
                    restoreItems.RemoveAt(0);

                    if (nextItems.Count > 0) {
                        // Next items go to front of list.
                        restoreItems.InsertRange(0, nextItems);
                    }
                }

                // The same head item is retried after the sleep. Each cycle reports the unchanged
                // transfer count, which lets the delegate cancel during the wait. A cancel breaks
                // only the inner loop, and the success check below then leaves the outer loop.
                if (!isGlacierObjectsAvailableForRestore) {
                    if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerMessageDidChange("Waiting for objects to become downloadable")) {
                        error = new FError(GetErrorDomain(), -7, "cancel requested");
                        return false;
                    }
                    log.Debug("sleeping");
                    for (int i = 0; i < sleepCycles; i++) {
                        if (!AddToBytesTransferred(0, ref error)) {
                            success = false;
                            break;
                        }
                        Thread.Sleep(SLEEP_CYCLE_MILLISECONDS);
                    }
                    sleepCycles *= 2;
                    if (sleepCycles > SLEEP_CYCLES_MAX) {
                        sleepCycles = SLEEP_CYCLES_MAX;
                    }
                }

                if (!success) {
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Answers yes for every transient error, so errors of that kind are retried instead of
        /// ending the restore.
        /// </summary>
        public bool TargetConnectionShouldRetryOnTransientError(ref FError error) {
            return true;
        }

        /// <summary>
        /// Asks the repo to restore one blob from Glacier for RESTORE_DAYS at the chosen tier, then
        /// counts its compressed size. A null key is a no-op success, and a key missing from the
        /// repo cache is only logged. When RestoreObject sets isRestoreRequested to true, the blob
        /// adds its full size to bytesRequested but nothing to this round's budget.
        /// </summary>
        public bool RequestBlobKey(BlobKey theBlobKey, ref FError error) {
            if (theBlobKey == null) {
                return true;
            }
            // Because it's convenient to work with keys that are marked as just S3 Standard, let's set StorageType = S3Glacier here.
            if (theBlobKey.StorageType == Bucket.StorageType.S3) {
                theBlobKey = theBlobKey.MakeCopyWithStorageType(Bucket.StorageType.S3Glacier);
            }
            ulong compressedDataSize = 0;
            bool found = false;
            if (!repo.ContainsBlobInCacheForBlobKey(ref found, theBlobKey, ref compressedDataSize, ref error)) {
                return false;
            }
            if (!found) {
                log.Error("repo does not contain " + theBlobKey);
            } else {
                bool isRestoreRequested = false;
                if (!repo.RestoreObject(theBlobKey, RESTORE_DAYS, paramSet.Tier, ref isRestoreRequested, ref error)) {
                    return false;
                }
                ulong actualBytesRequested = isRestoreRequested ? 0 : compressedDataSize;
                if (!AddToBytesRequested(compressedDataSize, actualBytesRequested, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the blob's compressed size from the repo cache into theSize. If the cache lookup
        /// itself fails, the repo's error is replaced by -2 in this class's domain.
        /// </summary>
        public bool GetSizeOfBlob(ref ulong theSize, BlobKey theBlobKey, ref FError error) {
            // Because it is convenient to work with keys that are marked as just S3 Standard, let's set StorageType = S3Glacier here.
            if (theBlobKey.StorageType == Bucket.StorageType.S3) {
                theBlobKey = theBlobKey.MakeCopyWithStorageType(Bucket.StorageType.S3Glacier);
            }
            bool found = false;
            if (!repo.ContainsBlobInCacheForBlobKey(ref found, theBlobKey, ref theSize, ref error)) {
                error = new FError(GetErrorDomain(), -2, "size of blob " + theBlobKey + " not found because blob not found");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Empties theOutBuffer first so it holds only this blob, then fetches the blob. Its length
        /// is counted as transferred, which also gives the delegate a chance to cancel.
        /// </summary>
        public bool GetDataForBlobKey(BlobKey theBlobKey, MemoryStream theOutBuffer, ref FError error) {
            using (MemoryStream filteredMS = new MemoryStream(ARQ_MAX_BLOB_SIZE)) {
                theOutBuffer.SetLength(0);
                if (!repo.GetData(theBlobKey, theOutBuffer, ref error)) {
                    return false;
                }
                if (!AddToBytesTransferred((ulong) theOutBuffer.Length, ref error)) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True when SkipFile left a marker for this path in this instance's skip directory during
        /// size calculation.
        /// </summary>
        public bool ShouldSkipFile(string thePath) {
            string path = skipFilesRoot + thePath;
            return FileManager.SharedFileManager.ItemExistsAtPath(path);
        }

        #region Dispose
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the repo opened by Restore and clears the field, so a second Dispose does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (repo != null) {
                    repo.Dispose();
                    repo = null;
                }
            }
        }
        #endregion

        #region private
        /// <summary>
        /// Sums the request and transfer totals. When the destination already exists, the root's
        /// size is used once for both totals. Otherwise the CalculateItems are walked depth-first,
        /// each adding its BytesToTransfer to both totals and naming files to skip.
        /// </summary>
        private bool CalculateSizes(ref FError error) {
            if (FileManager.SharedFileManager.ItemExistsAtPath(paramSet.DestinationPath)) {
                // This is probably a restore-retry. Skip calculating sizes because we're going to compare and restore only files with different file size or mtime.
                ulong bytes = 0;
                if (rootNode != null) {
                    bytes = rootNode.UncompressedDataSize; // Don't yet know if compressed == uncompressed for S3, but let's claim it are.
                } else {
                    bytes = rootTree.AggregateUncompressedDataSize;
                }
                if (!AddToTotalBytesToRequest(bytes, ref error)) {
                    return false;
                }
                if (!AddToTotalBytesToTransfer(bytes, ref error)) {
                    return false;
                }
                return true;
            }

            bool success = true;
            while (calculateItems.Count > 0) {
                CalculateItem nextCalculateItem = calculateItems[0];
                if (!nextCalculateItem.Calculate(repo, this, ref error)) {
                    success = false;
                    break;
                }

                // Failures writing markers are only logged; the item's bytes are still counted.
                foreach (string pathToSkip in nextCalculateItem.FilesToSkip) {
                    SkipFile(pathToSkip);
                }

                ulong bytesToRequest = nextCalculateItem.BytesToTransfer;
                if (!AddToTotalBytesToRequest(bytesToRequest, ref error)) {
                    success = false;
                    break;
                }
                if (!AddToTotalBytesToTransfer(bytesToRequest, ref error)) {
                    success = false;
                    break;
                }

                // Remove the current CalculateItem.
                calculateItems.RemoveAt(0);

                // If we're done with this item, go to the next one.
                List<CalculateItem> nextItems = nextCalculateItem.NextItems;
                if (nextItems.Count > 0) {
                    // Put this item's nextItems, if there are any, at the top of the list.
                    calculateItems.InsertRange(0, nextItems);
                }
            }
            return success;
        }

        /// <summary>
        /// Records a skip by creating an empty marker file at skipFilesRoot plus the path, making
        /// parent directories first. Errors are logged and never stop the restore.
        /// </summary>
        private void SkipFile(string path) {
            string skipPath = skipFilesRoot + path;
            FError myError = null;
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(skipPath, ref myError)) {
                log.Error("error creating parent dir for " + skipPath + ": " + myError);
                return;
            }
            if (!FileManager.SharedFileManager.TouchFile(skipPath, ref myError)) {
                log.Error("error touching " + skipPath + ": " + myError);
            }
        }

        /// <summary>
        /// Sends requests depth-first until this round's budget is reached or the list is empty.
        /// The budget is checked only between items, so one item's requests can carry the round
        /// past its budget.
        /// </summary>
        private bool RequestMoreGlacierItems(ref FError error) {
            bool success = true;
            while (bytesActuallyRequestedThisRound < bytesToRequestPerRound && glacierRequestItems.Count > 0) {
                List<GlacierRequestItem> nextItems = glacierRequestItems[0].Request(this, repo, ref error);
                if (nextItems == null) {
                    success = false;
                    break;
                }
                glacierRequestItems.RemoveAt(0);
                if (nextItems.Count > 0) {
                    // Rearrange list. Next items go to the front.
                    glacierRequestItems.InsertRange(0, nextItems);
                }
            }
            return success;
        }

        /// <summary>
        /// bytesRequested tracks overall progress at full size; bytesActuallyRequestedThisRound
        /// counts only what uses up the round budget.
        /// </summary>
        private bool AddToBytesRequested(ulong length, ulong actualBytesRequested, ref FError error) {
            bytesRequested += length;
            bytesActuallyRequestedThisRound += actualBytesRequested;
            if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerBytesRequestedDidChange(bytesRequested)) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Each Add helper raises its counter, reports the new value to the delegate, and turns a
        /// true (cancel) answer into error -7.
        /// </summary>
        private bool AddToTotalBytesToRequest(ulong length, ref FError error) {
            totalBytesToRequest += length;
            if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerTotalBytesToRequestDidChange(totalBytesToRequest)) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }

        private bool AddToBytesTransferred(ulong length, ref FError error) {
            bytesTransferred += length;
            if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerBytesTransferredDidChange(bytesTransferred)) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }
        private bool AddToTotalBytesToTransfer(ulong length, ref FError error) {
            totalBytesToTransfer += length;
            if ((rd.Target as S3GlacierRestorerDelegate).S3GlacierRestorerTotalBytesToTransferDidChange(totalBytesToTransfer)) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Progress counters reported to the delegate. The per-round counter is reset by Restore at
        /// each round boundary.
        /// </summary>
        private ulong bytesActuallyRequestedThisRound = 0;
        private ulong totalBytesToRequest = 0;
        private ulong bytesRequested = 0;
        private ulong totalBytesToTransfer = 0;
        private ulong bytesTransferred = 0;
        private string skipFilesRoot;
        /// <summary>
        /// Pacing state set in the constructor: the round length in seconds, the byte budget per
        /// round, and the earliest time the next round may start.
        /// </summary>
        private int requestRoundTimeIntervalSeconds;
        private ulong bytesToRequestPerRound;
        private DateTime dateToResumeRequesting;
        /// <summary>
        /// Count of rounds whose budget was filled; it drives the download threshold in Restore.
        /// </summary>
        private int roundsCompleted = 0;
        /// <summary>
        /// Current sleep length in cycles, kept between SLEEP_CYCLES_START and SLEEP_CYCLES_MAX.
        /// </summary>
        private int sleepCycles;
        #endregion
    }
}
