/*
 * A Tree whose child map and missing-child map can be edited until SetReadOnly is called; after
 * that, every mutator throws. It can be built empty, as a copy of another Tree's metadata and both
 * maps, or from a directory Stat plus a name-to-Node dictionary. Node objects are never cloned, so
 * the maps share the same Node references as their source.
 */
using System;

namespace Selrinor {
    public class MutableTree : Tree {
        /// <summary>
        /// One-way switch: SetReadOnly sets it and nothing clears it. It guards every mutator
        /// below, while reads stay allowed.
        /// </summary>
        private bool readOnly = false;

        public MutableTree() {
        }
        
        /// <summary>
        /// Copies the stat-style fields one by one, then rebuilds both maps name by name through
        /// the source tree's accessors. The new maps are separate dictionaries, so later edits here
        /// do not change the source tree's maps, but the Node values are the same objects.
        /// </summary>
        public MutableTree(Tree theTree) {
            this.treeVersion = theTree.TreeVersion;
            this.xattrsBlobKey = theTree.XattrsBlobKey;
            this.xattrsSize = theTree.XattrsSize;
            this.aclBlobKey = theTree.AclBlobKey;
            this.uid = theTree.Uid;
            this.gid = theTree.Gid;
            this.mode = theTree.Mode;
            this.mtime_sec = theTree.Mtime_sec;
            this.mtime_nsec = theTree.Mtime_nsec;
            this.flags = theTree.Flags;
            this.finderFlags = theTree.FinderFlags;
            this.extendedFinderFlags = theTree.ExtendedFinderFlags;
            this.st_dev = theTree.St_dev;
            this.st_ino = theTree.St_ino;
            this.st_nlink = theTree.St_nlink;
            this.st_rdev = theTree.St_rdev;
            this.ctime_sec = theTree.Ctime_sec;
            this.ctime_nsec = theTree.Ctime_nsec;
            this.createTime_sec = theTree.CreateTime_sec;
            this.createTime_nsec = theTree.CreateTime_nsec;
            this.st_blocks = theTree.St_blocks;
            this.st_blksize = theTree.St_blksize;
            foreach (string missingChildNodeName in theTree.MissingChildNodeNames) {
                this.missingNodes.Add(missingChildNodeName, theTree.GetMissingChildNodeWithName(missingChildNodeName));
            }
            foreach (string childNodeName in theTree.ChildNodeNames) {
                this.nodes.Add(childNodeName, theTree.GetChildNodeWithName(childNodeName));
            }
        }
        
        /// <summary>
        /// Only the whole-second mtime and ctime come from the Stat, and every other metadata field
        /// keeps its default. Unlike the Node constructors, a failing date conversion here is not
        /// caught and propagates to the caller.
        /// </summary>
        public MutableTree(Stat theDirInfo, System.Collections.Generic.Dictionary<string,Node> theNodes) {
            this.mtime_sec = (long) Dates.TimeIntervalSince1970(theDirInfo.LastWriteTimeUtc);
            this.ctime_sec = (long) Dates.TimeIntervalSince1970(theDirInfo.CreationTimeUtc);
            // The source is a Dictionary, so its keys are unique and each entry goes in once under
            // the same name.
            foreach (string nodeName in theNodes.Keys) {
                this.nodes.Add(nodeName, theNodes[nodeName]);
            }
        }
        
        public void SetReadOnly() {
            this.readOnly = true;
        }
        
        /// <summary>
        /// Indexer assignment adds the name if it is new and replaces the existing child if it is
        /// not, so calling this twice with one name keeps the last node.
        /// </summary>
        public void SetChildNode(string theName, Node theNode) {
            if (this.readOnly) {
                throw new Exception("mutable tree is set read-only; can't set child node");
            }
            this.nodes[theName] = theNode;
        }
        
        /// <summary>
        /// Removing a name that is not present does nothing and does not throw.
        /// </summary>
        public void RemoveChildForNodeName(string theName) {
            if (this.readOnly) {
                throw new Exception("mutable tree is set read-only; can't remove child node");
            }
            this.nodes.Remove(theName);
        }
        
        public void ClearChildNodes() {
            if (this.readOnly) {
                throw new Exception("mutable tree is set read-only; can't remove child node");
            }
            this.nodes.Clear();
        }
        
        /// <summary>
        /// Removing first matters because Dictionary.Add throws on an existing key; the pair gives
        /// replace-or-add behaviour.
        /// </summary>
        public void SetMissingChildNode(string theName, Node theNode) {
            if (this.readOnly) {
                throw new Exception("mutable tree is set read-only; can't remove child node");
            }
            this.RemoveMissingChildNodeWithName(theName);
            this.missingNodes.Add(theName, theNode);
        }

        /// <summary>
        /// Names that are not present are ignored, so this can be called for any name.
        /// </summary>
        public void RemoveMissingChildNodeWithName(string theNodeName) {
            if (this.readOnly) {
                throw new Exception("mutable tree is set read-only; can't remove child node");
            }
            if (this.missingNodes.ContainsKey(theNodeName)) {
                this.missingNodes.Remove(theNodeName);
            }
        }
    }
}
