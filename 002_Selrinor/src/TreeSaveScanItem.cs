/*
 * A scan-queue item that finishes one directory. It marks the directory's MutableTree read-only,
 * stores it through the repo to get a blob key, and records that key as a node in the parent tree
 * under the last component of the path. It then commits the named trees. Process pops the
 * scanner's named tree after every attempt, whether storing succeeded or failed, and the item
 * never puts new items in front of the queue.
 */
using System;
using System.Collections.Generic;

namespace Selrinor {
    public class TreeSaveScanItem : ScanItem {
        BucketFileScanner bucketFileScanner;
        String path;
        MutableTree mutableTree;
        MutableTree parentMutableTree;

        public TreeSaveScanItem(BucketFileScanner theBFS, String thePath, MutableTree theMutableTree, MutableTree theParentMutableTree) {
            this.bucketFileScanner = theBFS;
            this.path = thePath;
            this.mutableTree = theMutableTree;
            this.parentMutableTree = theParentMutableTree;
        }

        public string GetPath() {
            return this.path;
        }
        public bool Process(FileScannerDelegate theFSD, FilesToRescanDB theFTR, ref FError error) {
            bool retval = this.DoProcess(theFSD, ref error);
            this.bucketFileScanner.PopNamedTree();
            return retval;
        }

        bool DoProcess(FileScannerDelegate theFSD, ref FError error) {
            this.mutableTree.SetReadOnly();
            BlobKey blobKey = this.bucketFileScanner.GetRepo().PutTree(this.mutableTree, ref error);
            if (blobKey == null) {
                return false;
            }
            // Besides the key, the node copies the tree's missing-items flag and its aggregate
            // uncompressed size.
            Node node = new MutableNode(blobKey, this.mutableTree.ContainsMissingItems, this.mutableTree.AggregateUncompressedDataSize);
            this.parentMutableTree.SetChildNode(Strings.GetLastPathComponent(this.path), node);

            if (!this.bucketFileScanner.CommitNamedTrees(ref error)) {
                return false;
            }
            return true;
        }
        public List<ScanItem> GetItemsToInsertInFrontOfQueue() {
            return new System.Collections.Generic.List<ScanItem>();
        }
    }

}
