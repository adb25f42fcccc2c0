using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// Restores one node, or a whole tree, from a commit into the destination path. Files that
    /// already match on disk are marked by empty files under a per-job skip root and left alone
    /// during the restore.
    /// </summary>
    public class S3Restorer : Restorer, TargetConnectionDelegate {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private RestorerParamSet paramSet;
        private RestorerDelegate restorerDelegate;
        private string skipFilesRoot;
        
        private Repo repo;
        private Commit commit;
        private string commitDescription;
        private Tree rootTree;
        private Node rootNode;
        private List<CalculateItem> calculateItems = new List<CalculateItem>();
        private List<RestoreItem> restoreItems = new List<RestoreItem>();
        private UInt64 totalBytesToTransfer;
        private UInt64 bytesTransferred;
        
        public S3Restorer(RestorerParamSet theParamSet, RestorerDelegate theDelegate) {
            paramSet = theParamSet;
            restorerDelegate = theDelegate;
            // The seconds-since-reference-date suffix gives each restore job its own skip-file
            // directory, so marks from an earlier job never cause a file to be skipped.
            skipFilesRoot = UserLibrary.GetArqUserLibraryPath() + "/Cache/RestoreJobSkipFiles/" + Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow).ToString();
        }
        #region Restorer
        public string GetErrorDomain() {
            return "S3RestorerErrorDomain";
        }
        /// <summary>
        /// Runs in order: set up the repo and root, calculate sizes and skip marks, then restore.
        /// Sizes must come first because ShouldSkipFile reads the marks that CalculateSizes writes.
        /// </summary>
        public bool Restore(ref FError error) {
            if (!restorerDelegate.RestorerMessageDidChange("Starting restore of " + Strings.GetLastPathComponent(paramSet.DestinationPath), ref error)) {
                return false;
            }
            if (!SetUp(ref error)) {
                return false;
            }
            if (!restorerDelegate.RestorerMessageDidChange("Calculating sizes", ref error)) {
                return false;
            }
            if (!CalculateSizes(ref error)) {
                return false;
            }
            
            string winPath = Strings.GetWindowsPath(paramSet.DestinationPath, ref error);
            if (!restorerDelegate.RestorerMessageDidChange("Restoring " + paramSet.NodeName + " from " + commitDescription + " to " + winPath, ref error)) {
                return false;
            }
            
            bool ret = true;
            // This is a depth-first walk over an explicit work list. Each item's children are
            // inserted at the front, so a directory's contents are restored before its later
            // siblings.
            while (restoreItems.Count > 0) {
                RestoreItem item = restoreItems[0];
                FError itemError = null;
                if (!item.Restore(this, ref itemError)) {
                    // Only code -7 in this restorer's domain stops the whole restore. Any other
                    // item error is reported for that path, and the walk goes on.
                    if (itemError.IsErrorWithDomainAndCode(GetErrorDomain(), -7)) {
                        error = itemError;
                        ret = false;
                        break;
                    } else {
                        restorerDelegate.RestorerErrorMessageDidOccurForPath(itemError.Description, item.Path);
                    }
                }
                // A null result means reading the children failed, which ends the restore. An
                // empty list means the item is a leaf.
                List<RestoreItem> nextItems = item.GetNextItems(repo, ref error);
                if (nextItems == null) {
                    ret = false;
                    break;
                }
                // The item is removed only after its children are fetched, so a failure above
                // leaves it at the head of the list.
                restoreItems.RemoveAt(0);
                if (nextItems.Count > 0) {
                    restoreItems.InsertRange(0, nextItems);
                }
            }
            
            return ret;
        }
        #endregion
        
        #region TargetConnectionDelegate
        public bool RequestBlobKey(BlobKey theBlobKey, ref FError error) {
            return true;
        }
        public bool GetSizeOfBlob(ref UInt64 theSize, BlobKey theBlobKey, ref FError error) {
            Boolean isPacked = false;
            // The return value only says whether the lookup ran. A blob that is not packed counts
            // as not found here, so that case must be checked separately.
            if (!repo.ContainsBlobForBlobKey(ref isPacked, theBlobKey, ref theSize, ref error)) {
                return false;
            }
            if (!isPacked) {
                error = new FError(GetErrorDomain(), -2, "size of blob " + theBlobKey + " not found because blob not found");
                return false;
            }
            return true;
        }
        public bool ShouldSkipFile(string thePath) {
            string skipFilePath = skipFilesRoot + thePath;
            FError winError = null;
            string winSkipFilePath = Strings.GetWindowsPath(skipFilePath, ref winError);
            // Pri.LongPath is used so that deep restore paths can be checked. If the path is still
            // too long, the file is not skipped, and the restore simply overwrites it.
            try {
                Pri.LongPath.FileInfo fi = new Pri.LongPath.FileInfo(winSkipFilePath);
                return fi.Exists;
            } catch (PathTooLongException e) {
                log.Debug("stupid PathTooLongException in ShouldSkipFile: " + e);
                return false;
            }
        }
        /// <summary>
        /// Every blob is reported as available and never needs a restore request first.
        /// </summary>
        public bool IsObjectAvailableForBlobKey(ref bool available, BlobKey theBlobKey, ref FError error) {
            available = true;
            return true;
        }
        public byte[] GetDataForBlobKey(BlobKey theBlobKey, ref FError error) {
            byte[] data = repo.GetData(theBlobKey, ref error);
            if (data == null) {
                return null;
            }
            // Progress is counted in bytes of blob data downloaded, not in bytes written to disk.
            if (!AddToBytesTransferred((UInt64)data.Length, ref error)) {
                return null;
            }
            return data;
        }
        public bool TargetConnectionShouldRetryOnTransientError() {
            return true;
        }
        #endregion
        
        private bool SetUp(ref FError error) {
            TargetObjectSet blobTOS = new TargetObjectSet().Init(paramSet.Bucket.Target, Bucket.StorageType.S3, paramSet.Bucket.ComputerUUID, false, this, ref error);
            if (blobTOS == null) {
                return false;
            }
            TargetObjectSet glacierBlobTOS = null;
            // The Glacier object set is built only when the endpoint maps to a region that
            // supports Glacier. Otherwise the repo gets null for it.
            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithS3Endpoint(paramSet.Bucket.Target.Endpoint);
            if (awsRegion != null && awsRegion.SupportsGlacier) {
                glacierBlobTOS = new TargetObjectSet().Init(paramSet.Bucket.Target, Bucket.StorageType.S3Glacier, paramSet.Bucket.ComputerUUID, false, this, ref error);
                if (glacierBlobTOS == null) {
                    return false;
                }
            }
            repo = Repo.newRepo(paramSet.Bucket, false, blobTOS, glacierBlobTOS, this, null, true, ref error);
            if (repo == null) {
                return false;
            }
            commit = repo.GetCommit(paramSet.CommitBlobKey, ref error);
            if (commit == null) {
                return false;
            }
            commitDescription = commit.CreationDate.ToString();
            
            rootTree = repo.GetTree(paramSet.TreeBlobKey, ref error);
            if (rootTree == null) {
                return false;
            }

            if (paramSet.NodeName != null) {
                rootNode = rootTree.GetChildNodeWithName(paramSet.NodeName);

                // restore node from missing backup folders
                if (rootTree.ChildNodeNames.Count == 1 && rootTree.ChildNodeNames[0].Equals(".")) {
                    rootNode = rootTree.GetChildNodeWithName(".");
                }

                if (rootNode == null) {
                    error = new FError(GetErrorDomain(), -1, "Node named '" + paramSet.NodeName + "' not found in Tree!");
                    return false;
                }
                UInt64 itemTotal = rootNode.UncompressedDataSize;
                calculateItems.Add(new CalculateItem(paramSet.DestinationPath, rootNode));
                restoreItems.Add(new RestoreItem(paramSet.DestinationPath, rootTree, rootNode));
            } else {
                UInt64 itemTotal = rootTree.AggregateUncompressedDataSize;
                calculateItems.Add(new CalculateItem(paramSet.DestinationPath, rootTree));
                restoreItems.Add(new RestoreItem(paramSet.DestinationPath, rootTree));
            }
            return true;
        }
        /// <summary>
        /// If nothing exists yet at the destination, the full uncompressed size is the total and no
        /// file is marked for skipping. The per-item walk runs only when the destination already
        /// exists.
        /// </summary>
        private bool CalculateSizes(ref FError error) {
            string winPath = Strings.GetWindowsPath(paramSet.DestinationPath, ref error);
            if (winPath == null) {
                return false;
            }
            if (!Pri.LongPath.File.Exists(winPath)) {
                UInt64 itemTotal = 0;
                if (rootNode != null) {
                    itemTotal = rootNode.UncompressedDataSize;
                } else {
                    itemTotal = rootTree.AggregateUncompressedDataSize;
                }
                if (!AddToTotalBytesToTransfer(itemTotal, ref error)) {
                    return false;
                }
                return true;
            }
            bool ret = true;
            while (calculateItems.Count > 0) {
                CalculateItem item = calculateItems[0];
                if (!item.Calculate(repo, this, ref error)) {
                    ret = false;
                    break;
                }
                // Skip marks are written as each item is calculated, so they must all be in place
                // before the restore loop begins.
                foreach (string fileToSkip in item.FilesToSkip) {
                    SkipFile(fileToSkip);
                }
                calculateItems.RemoveAt(0);
                List<CalculateItem> nextItems = item.NextItems;
                if (nextItems.Count > 0) {
                    calculateItems.InsertRange(0, nextItems);
                }
            }
            return ret;
        }
        /// <summary>
        /// Totals are cumulative, so the delegate always receives the running sum and never the
        /// increment. A false return from the delegate aborts the caller.
        /// </summary>
        private bool AddToTotalBytesToTransfer(UInt64 theCount, ref FError error) {
            totalBytesToTransfer += theCount;
            if (!restorerDelegate.RestorerTotalBytesToTransferDidChange(totalBytesToTransfer, ref error)) {
                return false;
            }
            return true;
        }
        private bool AddToBytesTransferred(UInt64 theLength, ref FError error) {
            bytesTransferred += theLength;
            if (!restorerDelegate.RestorerBytesTransferredDidChange(bytesTransferred, ref error)) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The skip mark is an empty file that mirrors the restore path under the skip root.
        /// Failures are only logged, so the worst outcome is that the file gets restored again.
        /// </summary>
        private void SkipFile(string thePath) {
            string skipFilePath = skipFilesRoot + thePath;
            FError error = null;
            if (!Files.EnsureParentPathExistsForPath(skipFilePath, ref error)) {
                log.Error("error creating parent dir for " + skipFilePath + ": " + error);
                return;
            }
            if (!Files.TouchFile(skipFilePath, ref error)) {
                log.Error("error touching " + skipFilePath + ": " + error);
            }
        }
    }
}
