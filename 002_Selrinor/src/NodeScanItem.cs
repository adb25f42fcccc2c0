/*
 * Scans one file or link for a backup tree. When the file is unchanged it reuses the previous
 * node's data blob keys; otherwise it stores the data anew. It then attaches the resulting node to
 * the parent mutable tree under its name. A failure becomes one of three outcomes: a tree scan
 * queued ahead of the remaining items, a logged skip, or an error that stops processing. Callers
 * collect queued items through GetItemsToInsertInFrontOfQueue after Process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using log4net;
using System.Reflection;
namespace Selrinor {
    public class NodeScanItem : ScanItem {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private BucketFileScanner bucketFileScanner;
        private string path;
        private Stat stat;
        private MutableTree parentMutableTree;
        private string nodeName;
        private Node oldNode;
        private bool queueItemsForLater;
        /// <summary>
        /// Filled only by Process, and stays empty unless the scan failed with code -34.
        /// </summary>
        private List<ScanItem> itemsToInsertInFrontOfQueue = new List<ScanItem>();
        
        public NodeScanItem(BucketFileScanner theBFS, string thePath, Stat theStat, MutableTree theParentMutableTree, string theNodeName, Node theOldNode, bool theQueueItemsForLater) {
            this.bucketFileScanner = theBFS;
            this.path = thePath;
            this.stat = theStat;
            this.parentMutableTree = theParentMutableTree;
            this.nodeName = theNodeName;
            this.oldNode = theOldNode;
            this.queueItemsForLater = theQueueItemsForLater;
        }
        
        public string GetErrorDomain() {
            return "NodeScanItemErrorDomain";
        }
        public string GetPath() {
            return this.path;
        }		
        public bool Process(FileScannerDelegate theFSD, FilesToRescanDB theFTR, ref FError error) {
            FError err = null;
            // err is kept apart from error so that skipped failures do not reach the caller. error
            // is set only when Process returns false.
            Node node = this.GetUpdatedNode(theFSD, theFTR, ref err);
            if (node == null) {
                // Code -34 turns this entry into a tree scan queued ahead of the remaining items,
                // reusing the old tree key when the old node was a tree. A missing oldNode
                // queues the tree scan without an old tree key.
                if (err.Code == -34) {
                    BlobKey oldTreeBlobKey = null;
                    if (oldNode != null && oldNode.IsTree) {
                        oldTreeBlobKey = oldNode.TreeBlobKey;
                    }
                    TreeScanItem treeItem = new TreeScanItem(this.bucketFileScanner, this.path, oldTreeBlobKey, this.parentMutableTree, false);
                    this.itemsToInsertInFrontOfQueue.Add(treeItem);
                }
                else {
                    // The mount point is checked before the file itself, so an unmounted volume
                    // fails the whole scan with code -2. Otherwise every file on it would be
                    // logged as disappeared and skipped.
                    if (!FileManager.SharedFileManager.ItemExistsAtPath(this.bucketFileScanner.GetBucket().LocalMountPoint)) {
                        error = new FError(this.GetErrorDomain(), -2, "volume " + this.bucketFileScanner.GetBucket().LocalMountPoint + " not mounted");
                        return false;
                    }
                    if (!FileManager.SharedFileManager.ItemExistsAtPath(this.path)) {
                        log.Info(this.path + " disappeared; skipping");
                    } else if (err.Code == -18) {
                        log.Info("skipping " + this.path + ": " + err.ToString());
                    }
                    else {
                        log.Error("failed to scan " + this.path + ": " + err.ToString());
                        error = err;
                        return false;
                    }
                }
            }
            else {
                // Only a successful scan touches the parent tree here. Skipped and queued entries
                // leave it unchanged.
                this.parentMutableTree.SetChildNode(this.nodeName, node);
            }
            
            return true;
        }

        public List<ScanItem> GetItemsToInsertInFrontOfQueue() {
            return this.itemsToInsertInFrontOfQueue;
        }
        
        /// <summary>
        /// Counts the file as scanned, then returns a node built from the blob keys and the stat,
        /// or null with error set when storing or the status update fails.
        /// </summary>
        private Node GetUpdatedNode(FileScannerDelegate theFSD, FilesToRescanDB theFTR, ref FError error) {
            this.bucketFileScanner.FileWasScanned();
            List<BlobKey> result = null;
            ulong uncompressedDataSize = stat.Length;
            // Reuse requires three things: an old node, an mtime, mode and size that match the
            // current stat, and no pending rescan for the path in FilesToRescanDB. If any of these
            // fails, the file is stored again.
            if (this.oldNode != null && this.oldNode.MTimeAndModeAndSizeMatchStat(this.stat) && !theFTR.ContainsPath(this.path)) {
                //, file hadn't been modified
                this.bucketFileScanner.AddToScanned(uncompressedDataSize);
                result = this.oldNode.DataBlobKeys;
                uncompressedDataSize = this.oldNode.UncompressedDataSize;
                
                // The status update also runs on the reuse path. If it fails, the null result is
                // handled by Process like any other failure.
                if (!this.bucketFileScanner.SendStatus(false, ref error)) {
                    return null;
                }
            }
            else {
                // Reparse points go to PutLink. Everything else goes to PutRegularFile, which also
                // receives queueItemsForLater.
                if (stat.IsReparsePoint) {
                    result = this.bucketFileScanner.PutLink(this.path, ref error);
                }
                else {
                    log.Debug("scanning file " + this.path);
                    result = this.bucketFileScanner.PutRegularFile(this.path, this.queueItemsForLater, ref error);
                }
                
                if (result == null) {
                    return null;
                }
            }
            
            return new Node(result, this.stat);
        }
    }
}
