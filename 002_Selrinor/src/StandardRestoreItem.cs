/*
 * Represents one unit of restore work and carries it out: restoring a whole tree, restoring one
 * file or link node into its path, or applying a directory's timestamps. A RestoreTree item does
 * nothing when restored; instead GetNextItems expands it into one item per child plus a final
 * ApplyTree item, loading child trees through the StandardRestorer. File and link items download
 * each data blob through the restorer, decompress it and write it out, reporting byte counts back
 * so progress and cancellation flow through the restorer. Timestamps are applied after a file's
 * data is written, and an existing file whose modification seconds match is skipped, which lets a
 * re-run resume.
 */
namespace Selrinor {
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <context>The standard restore context for a specific item, either a <code>Tree</code> or a <code>Node</code> within the Tree.</context>
    public class StandardRestoreItem {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owner that supplies trees and blob data and receives byte counts; every item created
        /// during one restore shares it.
        /// </summary>
        private StandardRestorer standardRestorer;
        /// <summary>
        /// Local destination path this item writes to or, for ApplyTree, stamps with times.
        /// </summary>
        private string path;
        /// <summary>
        /// For a node item this is the parent tree the node belongs to; for the tree actions it is
        /// the tree itself.
        /// </summary>
        private Tree tree;
        /// <summary>
        /// Set only by the node constructor; null for both tree actions.
        /// </summary>
        private Node node;
        /// <summary>
        /// Chosen by which constructor runs and never changed afterwards; Restore and GetNextItems
        /// both switch on it.
        /// </summary>
        private RestoreAction restoreAction;

        /// <summary>
        /// Builds a RestoreTree item. The argument order, with the path before the tree, is all
        /// that separates this constructor from the ApplyTree one below, so swapping arguments
        /// silently changes the action.
        /// </summary>
        public StandardRestoreItem(StandardRestorer theStandardRestorer, string thePath, Tree theTree) {
            // Restore   every item in tree.
            // Apply     tree.
            standardRestorer = theStandardRestorer;
            this.path = thePath;
            this.tree = theTree;
            this.restoreAction = RestoreAction.RestoreTree;
        }
        /// <summary>
        /// Builds a RestoreNode item for a file or link; the node is written to thePath itself, not
        /// to a child of it.
        /// </summary>
        public StandardRestoreItem(StandardRestorer theStandardRestorer, string thePath, Tree theTree, Node theNode) {
            // Restore    item in tree.
            standardRestorer = theStandardRestorer;
            this.path = thePath;
            this.tree = theTree;
            this.node = theNode;
            this.restoreAction = RestoreAction.RestoreNode;
        }
        /// <summary>
        /// Builds an ApplyTree item, which only sets the directory's creation and modification
        /// times.
        /// </summary>
        public StandardRestoreItem(StandardRestorer theStandardRestorer, Tree theTree, string thePath) {
            // Apply      tree.
            standardRestorer = theStandardRestorer;
            this.path = thePath;
            this.tree = theTree;            
            this.restoreAction = RestoreAction.ApplyTree;
        }
        
        public string Path {
            get { return path; }
        }
        
        /// <summary>
        /// Domain string attached to every FError this class creates.
        /// </summary>
        public string GetErrorDomain() {
            return "StandardRestoreItemErrorDomain";
        }
        
        /// <summary>
        /// Performs this item's own work and returns false with error set on failure. RestoreTree
        /// does nothing and returns true, because its work is the expansion done by GetNextItems;
        /// any other action value yields an error.
        /// </summary>
        public bool Restore(ref FError error) {
            bool ret = true;
            switch (restoreAction) {
            case RestoreAction.RestoreNode:
                ret = RestoreNode(ref error);
                break;
            case RestoreAction.ApplyTree:
                ret = ApplyTree(ref error);
                break;
            case RestoreAction.RestoreTree:
                //not used
                break;
            default:
                error = new FError(GetErrorDomain(), -1, "unknown restore action");
                ret = false;
                break;
            }
            return ret;
        }
        
        /// <summary>
        /// Returns the items that follow from this one. Only RestoreTree produces children; node
        /// and apply items return an empty list. A null return means failure with error set, and
        /// the caller must not treat it as an empty list.
        /// </summary>
        public List<StandardRestoreItem> GetNextItems(ref FError error) {
            List<StandardRestoreItem> ret = null;
            switch (restoreAction) {
            case RestoreAction.RestoreTree:
                ret = GetNextItemsForTree(ref error);
                break;
            case RestoreAction.RestoreNode:
                ret = new List<StandardRestoreItem>();
                break;
            case RestoreAction.ApplyTree:
                ret = new List<StandardRestoreItem>();
                break;
            default:
                error = new FError(GetErrorDomain(), -1, "unknown restore action");
                break;
            }
            return ret;
        }
        
        /// <summary>
        /// The mode is compared with Node.S_IFLNK, the decimal 120000, so Mode must hold that same
        /// number for a link to take the link branch.
        /// </summary>
        private bool RestoreNode(ref FError error) {
            // Links are restored from their blob content as a link target; all other modes go
            // through the regular file path.
            if (node.Mode == Node.S_IFLNK) {
                if (!RestoreLink(ref error)) {
                    log.Debug("failed to restore symbolic link " + path + ": " + error.Description);
                    return false;
                }
            } else {
                // When the file already exists, its modification time decides the outcome: newer
                // on disk is an error, equal is treated as already restored, and older is
                // overwritten below.
                if (FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                    Stat st = FileManager.SharedFileManager.GetStat(path, ref error);
                    if (st == null) {
                        return false;
                    }
                    // Both sides are whole seconds: the disk time is truncated, and the node time
                    // is seconds plus nanoseconds divided by a billion, then truncated. For
                    // example Mtime_sec 1000 with Mtime_nsec 999999999 gives 1000.999999999, cast
                    // to 1000.
                    long diskMtime = (long)Dates.TimeIntervalSince1970(st.LastWriteTimeUtc);
                    long srcMtime = (long)((double)node.Mtime_sec + ((double)node.Mtime_nsec / 1000000000.0));
                    if (diskMtime > srcMtime) {
                        error = new FError(GetErrorDomain(), -1, "Existing file on disk is newer; not overwriting");
                        return false;
                    }
                    if (diskMtime == srcMtime) {
                        log.Info(path + " is already restored");
                        // The skipped file still counts its on-disk length toward bytes restored
                        // so progress totals stay consistent; this call can also report a cancel.
                        if (!standardRestorer.AddToFileBytesRestored(st.Length, ref error)) {
                            return false;
                        }
                        return true;
                    }
                }
                // On failure the error from the restore is kept and the partial file is removed; a
                // failed removal is only logged and does not replace that error.
                if (!RestoreRegularFile(ref error)) {
                    log.Debug("failed to restore " + path + ": " + error.Description);
                    if (FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                        // Remove the file we failed to restore..it's probably incomplete.
                        log.Debug("removing incomplete file " + path);
                        FError removeError = null;
                        if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref removeError)) {
                            log.Error("failed to delete incomplete file " + path + ": " + removeError.Description);
                        }
                    }
                    return false;
                }
            }
            return true;
        }
        
        private bool RestoreLink(ref FError error) {
            // Both buffers are pre-sized to the shared large buffer size and disposed when the
            // link is done.
            using (MemoryStream downloadedCompressedBuf = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            using (MemoryStream uncompressedBuf = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                // Only the first data blob is read; the whole link target is expected to fit in
                // it.
                BlobKey dataBlobKey = node.DataBlobKeys[0];
                log.Debug("restoring symbolic link " + dataBlobKey + " to " + path);
                downloadedCompressedBuf.SetLength(0);
                if (!standardRestorer.GetData(dataBlobKey, downloadedCompressedBuf, ref error)) {
                    return false;
                }
                uncompressedBuf.SetLength(0);
                if (!MemoryStreams.UncompressAllBytesIntoBuffer(downloadedCompressedBuf, dataBlobKey.CompressionType, uncompressedBuf, ref error)) {
                    log.Debug("failed to uncompress all bytes from compressed buffer for " + dataBlobKey + ": " + error);
                    return false;
                }
                string linkPath = null;
                try {
                    // The decompressed bytes are decoded as UTF-8 to give the link target, which
                    // is passed unchanged to ReparsePoint.Create. Unlike regular files, no
                    // timestamps are applied afterwards.
                    linkPath = Encoding.UTF8.GetString(uncompressedBuf.ToArray());
                } catch (Exception ex) {
                    error = new FError(GetErrorDomain(), -1, "error creating reparse point " + path + ": " + ex.Message);
                    return false;
                }
                if (!ReparsePoint.Create(path, linkPath, ref error)) {
                    return false;
                }
            }
            return true;
        }
        
        private bool RestoreRegularFile(ref FError error) {
            // The converted path is used only in log and error text; all file operations use the
            // original path.
            string winPath = Strings.GetWindowsPath(path, ref error);
            if (winPath == null) {
                return false;
            }
            
            log.Debug("restoring " + winPath);
            try {
                // Any exception from opening, downloading or writing is caught below and turned
                // into an FError, so callers only see the bool result.
                using (FileStream restoredStream = FileManager.SharedFileManager.CreateFileOutputStream(path, false, ref error)) {
                    if (restoredStream == null) {
                        return false;
                    }
                    try {
                        // A node with no uncompressed data leaves the freshly created file empty
                        // and skips all downloads.
                        if (node.UncompressedDataSize > 0) {
                            using (MemoryStream downloadedCompressedBuf = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                            using (MemoryStream uncompressedBuf = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                                // Blobs are appended in list order, so DataBlobKeys must be in
                                // file order. The two buffers are reused for every blob by
                                // resetting their length.
                                foreach (BlobKey dataBlobKey in node.DataBlobKeys) {
                                    log.Debug("appending " + dataBlobKey + " to " + winPath);
                                    downloadedCompressedBuf.SetLength(0);
                                    if (!standardRestorer.GetData(dataBlobKey, downloadedCompressedBuf, ref error)) {
                                        // standardRestorer reports the error...stay silent here.
                                        return false;
                                    }
                                    log.Debug("uncompressing " + downloadedCompressedBuf.Length + "-byte compressed buffer for " + dataBlobKey);
                                    uncompressedBuf.SetLength(0);
                                    if (!MemoryStreams.UncompressAllBytesIntoBuffer(downloadedCompressedBuf, dataBlobKey.CompressionType, uncompressedBuf, ref error)) {
                                        log.Debug("failed to uncompress all bytes from compressed buffer for " + dataBlobKey + ": " + error);
                                        return false;
                                    }
                                    // Progress is counted before the chunk is written; a cancel
                                    // reported here stops the loop before that chunk reaches the
                                    // file.
                                    if (!standardRestorer.AddToFileBytesRestored((ulong)uncompressedBuf.Length, ref error)) {
                                        return false;
                                    }
                                    log.Debug("appending " + uncompressedBuf.Length + " bytes to " + winPath);
                                    if (!Streams.CopyFromStreamToStream(uncompressedBuf, 0, uncompressedBuf.Length, restoredStream, ref error)) {
                                        return false;
                                    }
                                }
                            }
                        }
                    } finally {
                        // The stream is closed before ApplyNode so the timestamps set there are
                        // not changed by a later flush or close.
                        restoredStream.Close();
                    }
                }
            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, "failed to restore file: " + ex.Message);
                return false;
            }
            // Reached only after all blobs were written; an early return above skips timestamps
            // and leaves RestoreNode to delete the file.
            if (!ApplyNode(winPath, ref error)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Applies a directory's creation and modification times from whole seconds. Failures are
        /// only logged and the method always returns true, so a directory time that cannot be set
        /// never fails the restore. A zero or negative time is left unset.
        /// </summary>
        private bool ApplyTree(ref FError error) {
            string winPath = Strings.GetWindowsPath(path, ref error);
            if (winPath == null) {
                return false;
            }
            if (tree.Ctime_sec > 0) {
                try {
                    DateTime ctime = (DateTime)Dates.UtcDateWithTimeIntervalSince1970(tree.Ctime_sec);
                    if (!FileManager.SharedFileManager.SetCreationTimeUtc(path, ctime, ref error)) {
                        log.Error(error.Description);
                    }
                } catch (Exception ex) {
                    log.Error("failed to set creation time on " + path + ": " + ex.Message);
                }
            }
            if (tree.Mtime_sec > 0) {
                try {
                    DateTime mtime = (DateTime)Dates.UtcDateWithTimeIntervalSince1970(tree.Mtime_sec);
                    if (!FileManager.SharedFileManager.SetLastWriteTimeUtc(path, mtime, ref error)) {
                        log.Error(error.Description);
                    }
                } catch (Exception ex) {
                    log.Error("failed to set last write time on " + path + ": " + ex.Message);
                }
            }
            return true;
        }
        
        /// <summary>
        /// Sets modification time first, then creation time, using whole seconds only; the
        /// nanoseconds are dropped. That matches the truncated comparison in RestoreNode: a node
        /// with Mtime_sec 1000 and Mtime_nsec 500000000 stamps 1000 on disk, and a re-run computes
        /// 1000 for the source, finds them equal and skips the file.
        /// </summary>
        private bool ApplyNode(string winPath, ref FError error) {
            // This err's on the side of not restoring anything (if an error occurs) rather than restoring something bad.
            // For example, if it couldn't set the modification time, it won't continue, because when the agent re-runs, it
            // will (incorrectly) think the disk file is current and not restore it.
            
            if (node.Mtime_sec > 0) {
                try {
                    DateTime mtime = (DateTime)Dates.UtcDateWithTimeIntervalSince1970(node.Mtime_sec);
                    if (!FileManager.SharedFileManager.SetLastWriteTimeUtc(path, mtime, ref error)) {
                        return false;
                    }
                } catch (Exception ex) {
                    error = new FError(GetErrorDomain(), -1, "exception setting modification date on " + winPath + ": " + ex.Message);
                    return false;
                }
            }
            if (node.Ctime_sec > 0) {
                try {
                    DateTime ctime = (DateTime)Dates.UtcDateWithTimeIntervalSince1970(node.Ctime_sec);
                    if (!FileManager.SharedFileManager.SetCreationTimeUtc(path, ctime, ref error)) {
                        return false;
                    }
                } catch (Exception ex) {
                    error = new FError(GetErrorDomain(), -1, "exception setting modification date on " + winPath + ": " + ex.Message);
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Expands a RestoreTree item into one item per child in ChildNodeNames order, followed by
        /// one ApplyTree item for this tree. Subtrees are fetched here, so a subtree's contents are
        /// loaded only when its own item is expanded. The first invalid name or failed tree load
        /// returns null with error set and discards the items built so far.
        /// </summary>
        private List<StandardRestoreItem> GetNextItemsForTree(ref FError error) {
            List<StandardRestoreItem> theItems = new List<StandardRestoreItem>();
            // Add the items for the tree's children.
            foreach (string childName in tree.ChildNodeNames) {
                Node childNode = tree.GetChildNodeWithName(childName);
                // Names are checked before use in a path so a child cannot resolve outside this
                // directory.
                if (!IsPathComponent(childName)) {
                    error = new FError(GetErrorDomain(), -1, "invalid item name '" + childName + "' in tree");
                    theItems = null;
                    break;
                }
                string itemPath = Strings.GetStringByAppendingPathComponent(path, childName);
                if (childNode.IsTree) {
                    Tree childTree = standardRestorer.GetTree(childNode.TreeBlobKey, ref error);
                    if (childTree == null) {
                        theItems = null;
                        break;
                    }
                    
                    // A subtree becomes another RestoreTree item that will be expanded in turn
                    // when it is dequeued.
                    StandardRestoreItem childItem = new StandardRestoreItem(standardRestorer, itemPath, childTree);
                    theItems.Add(childItem);
                } else {
                    // A file or link child is paired with this tree as its parent.
                    StandardRestoreItem childItem = new StandardRestoreItem(standardRestorer, itemPath, tree, childNode);
                    theItems.Add(childItem);
                }
            }
            if (theItems == null) {
                return null;
            }
            // Add an item to set attributes on the Tree.
            StandardRestoreItem applyItem = new StandardRestoreItem(standardRestorer, tree, path);
            theItems.Add(applyItem);
            return theItems;
        }
        
        /// <summary>
        /// Accepts a single path component: rejects null, '..' and any name containing a forward or
        /// back slash. Other names, including '.' and '...', pass.
        /// </summary>
        private static bool IsPathComponent(string theName) {
            return theName != null && theName != ".." && theName.IndexOf('/') < 0 && theName.IndexOf('\\') < 0;
        }
    }
}
