/*
 * A work item in a step-by-step walk of a backup tree, used to request blobs from a Restorer.
 * Request handles one item and returns the follow-up items for the caller to process next. A tree
 * item requests its xattrs and ACL blobs and then emits one node item per child. A node that is a
 * tree is loaded from the Repo and wrapped as a tree item with the same path. A file node requests
 * its xattrs, ACL and first data blob, then each later data blob is handled by its own chained
 * item. Failures return null with the error set. Error code -2 on a data blob is logged as not
 * found, and the walk goes on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor {
    public class GlacierRequestItem {
        static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        private Tree tree;
        private Node node;
        private string path;
        /// <summary>
        /// Items from the public constructors leave this false and the index at 0, so they take the
        /// first-blob branch.
        /// </summary>
        private bool requestedFirstBlobKey;
        private int dataBlobKeyIndex;
                
        // init with tree
        public GlacierRequestItem(string thePath, Tree theTree) {
            path = thePath;
            tree = theTree;
        }
        
        // init with node
        public GlacierRequestItem(string thePath, Node theNode) {
            path = thePath;
            node = theNode;
        }

        // init with node and data blob key index > 0
        private GlacierRequestItem(string thePath, Node theNode, int theDataBlobKeyIndex) {
            if (theDataBlobKeyIndex <= 0) {
                throw new Exception("theDataBlobKeyIndex must be > 0!");
            }
            path = thePath;
            node = theNode;
            dataBlobKeyIndex = theDataBlobKeyIndex;
            requestedFirstBlobKey = true;
        }
        
        public List<GlacierRequestItem> Request(Restorer theRestorer, Repo theRepo, ref FError error) {
            List<GlacierRequestItem> requestItems = new List<GlacierRequestItem>();
            
            // Each public constructor sets exactly one of tree and node; the private one sets
            // node.
            if (tree != null) {
                if (!theRestorer.RequestBlobKey(tree.XattrsBlobKey, ref error)) {
                    return null;
                }
                if (!theRestorer.RequestBlobKey (tree.AclBlobKey, ref error)) {
                    return null;
                }
                
                List<string> childNodeNames = tree.ChildNodeNames;
                foreach (string childNodeName in childNodeNames) {
                    Node childNode = tree.GetChildNodeWithName (childNodeName);
                    // Child paths are the parent path with the child's name appended as a path
                    // component.
                    string childPath = Strings.GetStringByAppendingPathComponent (path, childNodeName);
                    requestItems.Add(new GlacierRequestItem(childPath, childNode));
                }
            } else {
                if (node == null) {
                    error = new FError (theRestorer.GetErrorDomain(), -1, "node can't be nil if tree is nil");
                    return null;
                }
                if (node.IsTree) {
                    // A tree node adds no requests itself; the loaded Tree becomes a new item
                    // under the same path.
                    Tree childTree = theRepo.GetTree (node.TreeBlobKey, ref error);
                    if (childTree == null) {
                        return null;
                    }
                    requestItems.Add(new GlacierRequestItem(path, childTree));
                } else {
                    if (!requestedFirstBlobKey) {
                        if (!theRestorer.RequestBlobKey (node.XAttrsBlobKey, ref error)) {
                            return null;
                        }
                        if (!theRestorer.RequestBlobKey (node.AclBlobKey, ref error)) {
                            return null;
                        }
                        // Skipped files and files with no data blobs get no data requests and no
                        // follow-up items.
                        if (!theRestorer.ShouldSkipFile (path) && node.DataBlobKeys.Count > 0) {
                            BlobKey dataBlobKey = node.DataBlobKeys[0];
                            log.Debug("requesting first data blob of " + node.DataBlobKeys.Count + " for " + path);
                            if (!theRestorer.RequestBlobKey(dataBlobKey, ref error)) {
                                // A -2 code means the blob object was not found; it is logged and
                                // the item still continues to the next blob.
                                if (error.Code == -2){
                                    log.Debug ("object not found for " + path);
                                } else {
                                    return null;
                                }
                            }
                            // For three data blob keys, this item requests index 0 and emits index
                            // 1. Index 1 then emits index 2. At index 2 the check 3 > 3 fails, so
                            // the chain stops.
                            if (node.DataBlobKeys.Count > 1) {
                                requestItems.Add(new GlacierRequestItem(path, node, 1));
                            }
                        }
                    } else {
                        BlobKey dataBlobKey = node.DataBlobKeys[dataBlobKeyIndex];
                        log.Debug("requesting data blob " + (dataBlobKeyIndex+1) + " of " + node.DataBlobKeys.Count + " for " + path);
                        if (!theRestorer.RequestBlobKey (dataBlobKey, ref error)) {
                            if (error.Code == -2){
                                log.Debug ("object not found for " + path);
                            } else {
                                return null;
                            }
                        }
                        if (node.DataBlobKeys.Count > dataBlobKeyIndex + 1) {
                            requestItems.Add (new GlacierRequestItem (path, node, dataBlobKeyIndex + 1));
                        }
                    }
                }
            }
            
            return requestItems;
        }
    }
}
