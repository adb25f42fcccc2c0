/*
 * Drives a whole restore: it opens the repository for the bucket, loads the requested commit and
 * tree, creates the destination directories and then lets eight worker threads pull
 * StandardRestoreItems from a shared work list until it is empty or cancelled. The list, byte
 * counters and load error are guarded by syncObject; GetNextItem pops the front item and inserts
 * its children at the front, giving depth-first order. The restorer also serves items as their
 * source of trees and blob data and as the sink for progress, and a delegate callback that returns
 * true ends the restore with a cancel error. Restore blocks until WorkerDidFinish has released the
 * semaphore eight times.
 */
namespace Selrinor {
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// The standard Restorer. Restores snapshots of your data to a destination path.
    /// </summary>
    public class StandardRestorer : TargetConnectionDelegate, IDisposable {
        #region Constants
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Number of workers started and also the number of semaphore releases Restore waits for;
        /// the semaphore's maximum count matches it.
        /// </summary>
        private static readonly int NUM_WORKER_THREADS = 8;
        #endregion
        
        #region Fields
        private RestorerParamSet paramSet = null;
        /// <summary>
        /// Wraps the caller's delegate; every progress, message and result callback goes through
        /// it. Cleared by Dispose.
        /// </summary>
        private StandardRestorerDelegateMux srdMux = null;
        // Initial configuration
        
        // Set on load
        private Repo repo = null;
        private Commit commit = null;
        private string commitDescription = null; // 08/10/10, 07:42 PM
        
        /// <summary>
        /// Tree loaded from TreeBlobKey; it is the starting point for both whole-tree and
        /// single-node restores.
        /// </summary>
        private Tree rootTree = null;
        
        /// <summary>
        /// Null means the whole root tree is restored; otherwise only this node is restored to the
        /// destination path.
        /// </summary>
        private Node nodeToRestore = null;
        
        /// <summary>
        /// Work queue shared by the workers, read and changed only under syncObject.
        /// </summary>
        private List<StandardRestoreItem> standardRestoreItems = null;
        private readonly object syncObject = null;
        
        /// <summary>
        /// Starts at zero, so Restore's waits block until workers release it.
        /// </summary>
        private Semaphore workerThreadSemaphore = null;
        
        /// <summary>
        /// Running totals sent to the delegate; each addition is made under syncObject.
        /// </summary>
        private ulong totalBytesToTransfer = 0;
        private ulong bytesTransferred = 0;
        
        /// <summary>
        /// Once set, GetNextItem hands out no more items and transient network errors are not
        /// retried.
        /// </summary>
        private bool cancelRequested = false;
        
        /// <summary>
        /// Set under syncObject when a subtree's children could not be loaded.
        /// </summary>
        private FError loadError = null;
        #endregion

        /// <summary>
        /// Only stores the parameters and allocates the queue, semaphore and lock; no repository
        /// work happens until Restore.
        /// </summary>
        public StandardRestorer(RestorerParamSet theParamSet, StandardRestorerDelegate theDelegate) {
            this.paramSet = theParamSet;
            this.srdMux = new StandardRestorerDelegateMux(theDelegate);
            this.standardRestoreItems = new List<StandardRestoreItem>();
            this.workerThreadSemaphore = new Semaphore(0, NUM_WORKER_THREADS);
            this.syncObject = new object();
        }
        
        public string GetErrorDomain() {
            return "StandardRestorerErrorDomain";
        }
        
        /// <summary>Restore data from a <code>Backup</code>, and report activity
        /// to the <code>StandardRestorerDelegate</code> it was initialized with.</summary>
        public void Restore() {
            // Reports exactly one outcome to the delegate: failure with the error, or success.
            FError error = null;
            if (!Restore(ref error)) {
                srdMux.StandardRestorerDidFail(error);
                return;
            }
            srdMux.StandardRestorerDidSucceed();
        }
        
        public StandardRestoreItem GetNextItem() {
            // May be called by StandardRestoreWorker.
            // Protect from cocurrent access.
            StandardRestoreItem ret = null;
            
            // Expanding the popped item happens inside the lock, so a subtree load from the
            // repository blocks other workers until it returns. Children go to the front of the
            // queue, so work proceeds depth-first.
            lock (syncObject) {
                if (!cancelRequested && (standardRestoreItems.Count > 0)) {
                    ret = standardRestoreItems[0];
                    standardRestoreItems.RemoveAt(0);
                    FError itemError = null;
                    List<StandardRestoreItem> newItems = ret.GetNextItems(ref itemError);
                    // A failed expansion still returns the popped item, whose own Restore does
                    // nothing; only the first load error is kept for Restore to return.
                    if (newItems == null) {
                        log.Error("failed to load next items for " + ret.Path + ": " + itemError);
                        if (loadError == null) {
                            loadError = itemError ?? new FError(GetErrorDomain(), -1, "failed to load next items for " + ret.Path);
                        }
                    } else {
                        standardRestoreItems.InsertRange(0, newItems);
                    }
                }
            } // unlock
            // Null tells the caller that the queue is empty or a cancel was requested.
            if (ret == null) {
                log.Debug("no more restore items");
            }
            return ret;
        }
        
        public Tree GetTree(BlobKey theBlobKey, ref FError error) {
            return repo.GetTree(theBlobKey, ref error);
        }
        
        public bool GetData(BlobKey theBlobKey, MemoryStream theOutBuffer, ref FError error) {
            if (!repo.GetData(theBlobKey, theOutBuffer, ref error)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Each call releases one count; Restore waits for eight.
        /// </summary>
        public void WorkerDidFinish() {
            this.workerThreadSemaphore.Release();
        }
        #region TargetConnectionDelegate implementation
        /// <summary>
        /// Called by the repository connection on a transient error; once a cancel is requested the
        /// error becomes the cancel error with code -7 and retrying stops.
        /// </summary>
        public bool TargetConnectionShouldRetryOnTransientError(ref FError error) {
            // Should this network op be retried at all? Based on cancel.
            if (cancelRequested) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }
        #endregion
        #region IDisposable
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Disposes the repository and drops the delegate; calling again does nothing more because
        /// repo is set to null.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (repo != null) {
                    repo.Dispose();
                    repo = null;
                }
                this.srdMux = null;
            }
        }
        #endregion
        
        /// <summary>
        /// Order matters: setup must load the trees before directories are created, and directories
        /// must exist before any worker writes files. A delegate returning true from a message
        /// change cancels before the next step.
        /// </summary>
        private bool Restore(ref FError error) {
            if (!SetUp(ref error)) {
                return false;
            }
            
            string winDestPath = Strings.GetWindowsPath(paramSet.DestinationPath, ref error);
            if (winDestPath == null) {
                return false;
            }
            
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(paramSet.DestinationPath, ref error)) {
                return false;
            }
            if (srdMux.StandardRestorerMessageDidChange("Creating directories at " + winDestPath)) {
                cancelRequested = true;
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            if (!CreateDirectoryTree(ref error)) {
                return false;
            }
            
            if (srdMux.StandardRestorerMessageDidChange("Restoring " + paramSet.NodeName + " from " + commitDescription + " to " + winDestPath)) {
                cancelRequested = true;
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            StandardRestoreItem item = null;
            if (nodeToRestore != null) {
                // A single node is restored directly at the destination path; otherwise the whole
                // tree is restored into it.
                item = new StandardRestoreItem(this, paramSet.DestinationPath, rootTree, nodeToRestore);
            } else {
                item = new StandardRestoreItem(this, paramSet.DestinationPath, rootTree);
            }
            standardRestoreItems.Add(item);
            // One StandardRestoreWorker is created per slot; the queue holds only the first item,
            // and later items appear as trees are expanded through GetNextItem.
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                new StandardRestoreWorker(this, srdMux, i);
            }
            
            // Waits for eight semaphore releases from WorkerDidFinish.
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                workerThreadSemaphore.WaitOne();
            }
            // A tree expansion failure recorded by GetNextItem turns the whole restore into a
            // failure.
            lock (syncObject) {
                if (loadError != null) {
                    error = loadError;
                    return false;
                }
            } // unlock
            return true;
        }
        
        /// <summary>
        /// Opens the repository, then loads the commit and tree and registers the total byte count
        /// with the delegate. Any failure returns false with error set.
        /// </summary>
        private bool SetUp(ref FError error) {
            // Get the commit the user requested.
            repo = Repo.NewRepo(paramSet.Bucket, this, null, null, ref error);
            if (repo == null) {
                return false;
            }

            if (srdMux.StandardRestorerMessageDidChange("Caching object list from " + paramSet.Bucket.Target.EndpointDisplayName)) {
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            // Prime the Repo's blob location cache.
            BlobKey packSetBlobKey = new BlobKey(Encoding.UTF8.GetBytes("8415144341c9b0e937f2ed466125c8e32a31aeee"), Bucket.StorageType.S3, true, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone);
            using (MemoryStream buffer = new MemoryStream()) {
                repo.GetData(packSetBlobKey, buffer, ref error);
            }
            // Commit
            commit = repo.GetCommit(paramSet.CommitBlobKey, ref error);
            if (commit == null) {
                return false;
            }
            // Used only in the restoring message; formatted in local time as two-digit month, day
            // and year with a 12-hour clock and AM/PM.
            this.commitDescription = commit.CreationDateUtc.ToLocalTime().ToString("MM/dd/yy, hh:mm tt");
            // Tree
            rootTree = repo.GetTree(paramSet.TreeBlobKey, ref error);
            if (rootTree == null) {
                return false;
            }

            // If NodeName is specified then we need to find the corresponding Node.  We will then restore this node and any children it has.
            ulong addFileSize = 0;
            if (paramSet.NodeName != null) {
                nodeToRestore = rootTree.GetChildNodeWithName(paramSet.NodeName);
                // When the root tree has exactly one child named '.', that child is used whatever
                // NodeName is, replacing the lookup above.
                if (rootTree.ChildNodeNames.Count == 1 && rootTree.ChildNodeNames[0].Equals(".")) {
                    nodeToRestore = rootTree.GetChildNodeWithName(".");
                }
                if (nodeToRestore == null) {
                    error = new FError(GetErrorDomain(), -1, "Node named '" + paramSet.NodeName + "' not found in Tree!");
                    return false;
                }
                // The total is the node's own uncompressed size for a single node, or the tree's
                // aggregate size for a whole tree.
                addFileSize = nodeToRestore.UncompressedDataSize;
            } else {
                addFileSize = rootTree.AggregateUncompressedDataSize;
            }
            if (!AddToTotalFileBytesToRestore(addFileSize, ref error)) {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// For a whole tree every directory is created up front; for one node only the
        /// destination's parent is ensured.
        /// </summary>
        private bool CreateDirectoryTree(ref FError error) {
            if (nodeToRestore == null) {
                // Create all directories for tree.
                if (!CreateDirectoriesForTreeInDirectory(rootTree, paramSet.DestinationPath, ref error)) {
                    return false;
                }
            } else {
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(paramSet.DestinationPath, ref error)) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Creates theDir and then recurses into each child that is a tree, loading each subtree
        /// from the repository; file children are ignored here. Stops at the first error.
        /// </summary>
        private bool CreateDirectoriesForTreeInDirectory(Tree theTree, string theDir, ref FError error) {
            if (!CreateDirectory(theDir, theTree, ref error)) {
                return false;
            }
            foreach (string childName in theTree.ChildNodeNames) {
                Node childNode = theTree.GetChildNodeWithName(childName);
                if (childNode.IsTree) {
                    if (!IsPathComponent(childName)) {
                        error = new FError(GetErrorDomain(), -1, "invalid item name '" + childName + "' in tree");
                        return false;
                    }
                    string childPath = Strings.GetStringByAppendingPathComponent(theDir, childName);
                    Tree childTree = repo.GetTree(childNode.TreeBlobKey, ref error);
                    if (childTree == null) {
                        return false;
                    }
                    if (!CreateDirectoriesForTreeInDirectory(childTree, childPath, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Same rule as StandardRestoreItem.IsPathComponent: null, '..' and names with either slash
        /// are rejected.
        /// </summary>
        private static bool IsPathComponent(string theName) {
            return theName != null && theName != ".." && theName.IndexOf('/') < 0 && theName.IndexOf('\\') < 0;
        }
        
        /// <summary>
        /// An existing directory is accepted; an existing non-directory is an error naming the
        /// Windows path, or the raw path if conversion fails.
        /// </summary>
        private bool CreateDirectory(string thePath, Tree theTree, ref FError error) {
            bool ret = false;
            // ret receives whether the existing item is a directory.
            if (FileManager.SharedFileManager.ItemExistsAtPath(thePath, ref ret)) {
                if (!ret) {
                    // not a dir
                    string winPath = Strings.GetWindowsPath(thePath, ref error);
                    if (winPath == null) {
                        winPath = thePath;
                    }
                    error = new FError(GetErrorDomain(), -1, winPath + " exists and is not a directory");
                    return false;
                }
            } else if (!FileManager.SharedFileManager.CreateDirectory(thePath, true, ref error)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Adds to the restored byte count and reports the new total; a true answer from the
        /// delegate requests a cancel and fails the caller.
        /// </summary>
        public bool AddToFileBytesRestored(ulong theLength, ref FError error) {
            lock (syncObject) {
                bytesTransferred += theLength;
            } // unlock
            
            if (srdMux.StandardRestorerFileBytesRestoredDidChange(bytesTransferred)) {
                cancelRequested = true;
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Same pattern for the expected total, which SetUp calls once.
        /// </summary>
        public bool AddToTotalFileBytesToRestore(ulong theCount, ref FError error) {
            lock (syncObject) {
                totalBytesToTransfer += theCount;
            } // unlock
            
            if (srdMux.StandardRestorerTotalFileBytesToRestoreDidChange(totalBytesToTransfer)) {
                cancelRequested = true;
                error = new FError(GetErrorDomain(), -7, "cancel requested");
                return false;
            }
            return true;
        }
    }
}
