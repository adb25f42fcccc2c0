/*
 * Maps slash-separated paths onto an ItemFS backend for one target, resolving each path by listing
 * its parent directory and looking up the last component. Listings come from ItemsDB when it holds
 * them, and from the backend otherwise, after which they are stored. Each create, remove or move
 * calls the backend first and then edits the cached listings to match. EnsureDirectory and
 * GetDirectoryItem supply the directory items that backend calls need, creating missing parents
 * recursively. The backend's CanRemoveDirectoriesAtomically and UsesFolderIds answers choose
 * between alternative paths, and errors come back through the ref FError with a null or false
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// Path-based access to one target's ItemFS. Directory listings are kept in ItemsDB (per
    /// target UUID) and updated on every change made through this class; reference counts for
    /// unreferenced-object removal are kept there too.
    /// </summary>
    public class RemoteFS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ItemFS itemFS;
        /// <summary>
        /// Key that separates this target's listings and reference counts from other targets' in
        /// the shared ItemsDB.
        /// </summary>
        private string targetUUID;

        public RemoteFS(ItemFS theItemFS, string theTargetUUID) {
            this.itemFS = theItemFS;
            this.targetUUID = theTargetUUID;
        }

        public static string GetErrorDomain() {
            return "RemoteFSErrorDomain";
        }

        public Item GetItemAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // The trailing slash is stripped so "/a/b/" and "/a/b" resolve alike; both "/" and ""
            // mean the root.
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);
            if (thePath.Equals("/") || thePath.Equals("")) {
                return itemFS.GetRootDirectoryItem(theTCD, ref error);
            }
            // Example: "/bkt/docs/a.txt" lists "/bkt/docs" (from the cache if loaded) and looks up
            // "a.txt" in it.
            Dictionary<string, Item> itemsByName = GetItemsByNameInDirectory(Strings.GetStringByDeletingLastPathComponent(thePath), theTCD, ref error);
            if (itemsByName == null) {
                return null;
            }
            Item item = null;
            if (!itemsByName.TryGetValue(Strings.GetLastPathComponent(thePath), out item)) {
                // ERROR_NOT_FOUND here is the code EnsureDirectory tests to decide whether to
                // create a missing directory; any other code makes it give up.
                error = new FError(GetErrorDomain(), FError.ERROR_NOT_FOUND, thePath + " not found");
                return null;
            }
            return item;
        }

        public Dictionary<string, Item> GetItemsByNameInDirectory(string theDirectory, TargetConnectionDelegate theTCD, ref FError error) {
            return GetItemsByNameInDirectory(theDirectory, true, theTCD, ref error);
        }

        /// <summary>
        /// With theUseCache false the directory is always listed again, and the cache is left as
        /// it was.
        /// </summary>
        public Dictionary<string, Item> GetItemsByNameInDirectory(string theDirectory, bool theUseCache, TargetConnectionDelegate theTCD, ref FError error) {
            theDirectory = Strings.GetStringByDeletingTrailingSlash(theDirectory);
            if (theUseCache) {
                bool loaded = false;
                // A false return aborts with null; loaded says whether a listing is stored for
                // this directory and target.
                if (!ItemsDB.SharedItemsDB.CacheIsLoadedForDirectory(ref loaded, theDirectory, targetUUID, ref error)) {
                    return null;
                }
                if (loaded) {
                    return ItemsDB.SharedItemsDB.GetItemsByName(theDirectory, targetUUID, ref error);
                }
            }
            // On a miss the backend needs the directory's item, which for folder-id backends takes
            // a lookup in the parent listing.
            Item dirItem = GetDirectoryItem(theDirectory, theTCD, ref error);
            if (dirItem == null) {
                return null;
            }
            bool duplicatesWereMerged = false;
            // The merge flag the backend reports is not used here.
            Dictionary<string, Item> itemsByName = itemFS.GetItemsByName(dirItem, theDirectory, theTCD, ref duplicatesWereMerged, ref error);
            if (itemsByName == null) {
                return null;
            }
            if (theUseCache && !ItemsDB.SharedItemsDB.SetItemsByName(itemsByName, theDirectory, targetUUID, ref error)) {
                return null;
            }
            return itemsByName;
        }

        public bool GetContentsOfFile(string thePath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            return GetContentsOfRangeOfFile(thePath, 0, -1, theOutBuffer, theDTD, theTCD, ref error);
        }

        public bool GetContentsOfRangeOfFile(string thePath, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            Item item = GetItemAtPath(thePath, theTCD, ref error);
            if (item == null) {
                return false;
            }
            // Directories are refused before any backend read.
            if (item.IsDirectory) {
                error = new FError(GetErrorDomain(), -1, thePath + " is a directory");
                return false;
            }
            return itemFS.GetContentsOfRangeOfFileItem(item, offset, length, thePath, theOutBuffer, theDTD, theTCD, ref error);
        }

        /// <summary>
        /// Creates missing parent directories first. Returns the new item, or null on failure.
        /// </summary>
        public Item CreateFileAtomically(MemoryStream stream, long offset, long length, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            string dir = Strings.GetStringByDeletingLastPathComponent(thePath);
            string name = Strings.GetLastPathComponent(thePath);
            Item dirItem = EnsureDirectory(dir, theTCD, ref error);
            if (dirItem == null) {
                return null;
            }
            // Listing the directory finds any file already under the name and leaves the listing
            // cached, so AddOrReplaceItem below edits a loaded listing.
            Dictionary<string, Item> itemsByName = GetItemsByNameInDirectory(dir, theTCD, ref error);
            if (itemsByName == null) {
                return null;
            }
            Item existing = null;
            itemsByName.TryGetValue(name, out existing);
            // A file cannot replace a directory; an existing file is handed to the backend so it
            // can overwrite it.
            if (existing != null && existing.IsDirectory) {
                error = new FError(GetErrorDomain(), -1, thePath + " is a directory");
                return null;
            }
            Item item = itemFS.CreateOrOverwriteFileItemAtomically(stream, offset, length, name, dirItem, existing, thePath, theDTD, theTCD, ref error);
            if (item == null) {
                return null;
            }
            // The cache entry is written only after the backend call returned an item, so a failed
            // upload leaves the listing unchanged.
            if (!ItemsDB.SharedItemsDB.AddOrReplaceItem(item, dir, targetUUID, ref error)) {
                return null;
            }
            return item;
        }

        /// <summary>
        /// Removes a file, or a directory with everything in it.
        /// </summary>
        public bool RemoveItem(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // The trailing slash is stripped before splitting, so dir and the key for the
            // directory's own listing have the same form the lookups use.
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);
            string dir = Strings.GetStringByDeletingLastPathComponent(thePath);
            Item item = GetItemAtPath(thePath, theTCD, ref error);
            if (item == null) {
                return false;
            }
            if (item.IsDirectory) {
                // Backends that cannot drop a directory with its contents get a depth-first walk:
                // each child, and recursively its children, is removed through this method before
                // the directory itself, and the first failure stops the walk.
                if (!itemFS.CanRemoveDirectoriesAtomically()) {
                    Dictionary<string, Item> children = GetItemsByNameInDirectory(thePath, theTCD, ref error);
                    if (children == null) {
                        return false;
                    }
                    foreach (string childName in children.Keys) {
                        if (!RemoveItem(Strings.GetStringByAppendingPathComponent(thePath, childName), theTCD, ref error)) {
                            return false;
                        }
                    }
                }
                Item parentItem = GetDirectoryItem(dir, theTCD, ref error);
                if (parentItem == null) {
                    return false;
                }
                if (!itemFS.RemoveDirectory(item, parentItem, thePath, theTCD, ref error)) {
                    return false;
                }
                // The removed directory's own listing is cleared; its entry in the parent's
                // listing is removed below.
                if (!ItemsDB.SharedItemsDB.ClearItemsByNameInDirectory(thePath, targetUUID, ref error)) {
                    return false;
                }
            } else if (!itemFS.RemoveFileItem(item, thePath, theTCD, ref error)) {
                return false;
            }
            // Both branches end here, dropping the entry by name from the parent's cached listing.
            return ItemsDB.SharedItemsDB.RemoveItem(item.Name, dir, targetUUID, ref error);
        }

        public bool MoveItem(string theFromPath, string theToPath, TargetConnectionDelegate theTCD, ref FError error) {
            string fromDir = Strings.GetStringByDeletingLastPathComponent(theFromPath);
            string toDir = Strings.GetStringByDeletingLastPathComponent(theToPath);
            Item item = GetItemAtPath(theFromPath, theTCD, ref error);
            if (item == null) {
                return false;
            }
            Item fromDirItem = GetDirectoryItem(fromDir, theTCD, ref error);
            if (fromDirItem == null) {
                return false;
            }
            Item toDirItem = EnsureDirectory(toDir, theTCD, ref error);
            // Listing the destination makes sure its listing is loaded in ItemsDB before the moved
            // item is added to it.
            if (toDirItem == null || GetItemsByNameInDirectory(toDir, theTCD, ref error) == null) {
                return false;
            }
            string newName = Strings.GetLastPathComponent(theToPath);
            if (!itemFS.MoveItem(item, newName, fromDirItem, fromDir, toDirItem, toDir, theTCD, ref error)) {
                return false;
            }
            // The old entry is removed while item.Name still holds the old name; the rename comes
            // after.
            if (!ItemsDB.SharedItemsDB.RemoveItem(item.Name, fromDir, targetUUID, ref error)) {
                return false;
            }
            // A moved directory's listing is cached under its old path, which no longer exists, so
            // it is cleared; the new path is listed from the backend when next read.
            if (item.IsDirectory && !ItemsDB.SharedItemsDB.ClearItemsByNameInDirectory(theFromPath, targetUUID, ref error)) {
                return false;
            }
            item.Name = newName;
            return ItemsDB.SharedItemsDB.AddOrReplaceItem(item, toDir, targetUUID, ref error);
        }

        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            return itemFS.RestoreObject(thePath, theDays, theTier, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }

        public bool FreeBytesAtPath(ref ulong freeBytes, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            ulong? ret = itemFS.GetFreeBytes(thePath, theTCD, ref error);
            // A null count means the backend failed, and freeBytes is left unchanged.
            if (ret == null) {
                return false;
            }
            freeBytes = ret.Value;
            return true;
        }

        public bool ClearCacheForPath(string thePath, ref FError error) {
            // The listing of that directory is cleared, keyed in the same slash-stripped form the
            // lookups use.
            return ItemsDB.SharedItemsDB.ClearItemsByNameInDirectory(Strings.GetStringByDeletingTrailingSlash(thePath), targetUUID, ref error);
        }

        public bool DestroyCache(ref FError error) {
            return ItemsDB.SharedItemsDB.Destroy(targetUUID, ref error);
        }

        public bool ClearReferenceCounts(ref FError error) {
            return ItemsDB.SharedItemsDB.ClearReferenceCountsForTargetUUID(targetUUID, ref error);
        }

        public bool SetReferenceCountOfFileAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            return ItemsDB.SharedItemsDB.SetReferenceCountOfFileAtPath(thePath, targetUUID, ref error);
        }

        public bool GetTotalSizeOfReferencedFilesInDirectory(string theDirectory, ref ulong outSize, ref FError error) {
            return ItemsDB.SharedItemsDB.GetTotalSizeOfReferencedFilesInDirectory(targetUUID, theDirectory, ref outSize, ref error);
        }

        /// <summary>
        /// Deletes every cached file under the directories whose reference count is 0, on the
        /// deleter's worker threads.
        /// </summary>
        public bool DeleteUnreferencedFilesInDirectories(List<string> theDirectories, DeleteDelegate theDD, TargetConnectionDelegate theTCD, ref FError error) {
            // Paths from every directory are gathered before anything is deleted, so a failed
            // lookup returns false with nothing removed.
            List<string> paths = new List<string>();
            foreach (string dir in theDirectories) {
                List<string> dirPaths = ItemsDB.SharedItemsDB.GetPathsOfUnreferencedFilesInDirectory(dir, targetUUID, ref error);
                if (dirPaths == null) {
                    return false;
                }
                paths.AddRange(dirPaths);
            }
            log.Info("deleting " + paths.Count + " unreferenced files from " + itemFS.GetItemFSDescription());
            // WillDelete gets the total count and can stop the run by returning false.
            if (theDD != null && !theDD.WillDelete(paths.Count, ref error)) {
                return false;
            }
            // The deleter runs the deletions on its worker threads, and this call blocks until
            // they finish, so DidFinishDeleting follows all of them; the return value reflects
            // only the listing and WillDelete steps.
            new RemoteFSFileDeleter(this, paths, theDD, theTCD).WaitForCompletion();
            if (theDD != null) {
                theDD.DidFinishDeleting(paths.Count);
            }
            return true;
        }

        /// <summary>
        /// Backends that address by path get a directory item made from the path; the others
        /// look it up in the parent's listing.
        /// </summary>
        private Item GetDirectoryItem(string theDirectory, TargetConnectionDelegate theTCD, ref FError error) {
            theDirectory = Strings.GetStringByDeletingTrailingSlash(theDirectory);
            if (theDirectory.Equals("/") || theDirectory.Equals("")) {
                return itemFS.GetRootDirectoryItem(theTCD, ref error);
            }
            if (!itemFS.UsesFolderIds()) {
                // Path-addressed backends need no lookup: a directory item is made from the last
                // component without checking that the directory exists.
                return new Item() { Name = Strings.GetLastPathComponent(theDirectory), IsDirectory = true };
            }
            Item item = GetItemAtPath(theDirectory, theTCD, ref error);
            // A null item passes through with the lookup's error; a file at the path is reported
            // as not a directory.
            if (item != null && !item.IsDirectory) {
                error = new FError(GetErrorDomain(), -1, theDirectory + " is not a directory");
                return null;
            }
            return item;
        }

        private Item EnsureDirectory(string theDirectory, TargetConnectionDelegate theTCD, ref FError error) {
            theDirectory = Strings.GetStringByDeletingTrailingSlash(theDirectory);
            if (theDirectory.Equals("/") || theDirectory.Equals("")) {
                return itemFS.GetRootDirectoryItem(theTCD, ref error);
            }
            // A separate error keeps a not-found miss from reaching the caller when the directory
            // is then created.
            FError lookupError = null;
            Item item = GetItemAtPath(theDirectory, theTCD, ref lookupError);
            if (item != null) {
                if (!item.IsDirectory) {
                    error = new FError(GetErrorDomain(), -1, theDirectory + " is not a directory");
                    return null;
                }
                // For path-addressed backends the found item is swapped for one made from the
                // path, matching what GetDirectoryItem returns.
                return itemFS.UsesFolderIds() ? item : GetDirectoryItem(theDirectory, theTCD, ref error);
            }
            if (lookupError.Code != FError.ERROR_NOT_FOUND) {
                error = lookupError;
                return null;
            }
            string parent = Strings.GetStringByDeletingLastPathComponent(theDirectory);
            // Recursion walks up to an existing directory or the root, then creates each missing
            // level top-down; for "/b/x/y" with only "/b" present, x is created and then y.
            Item parentItem = EnsureDirectory(parent, theTCD, ref error);
            if (parentItem == null) {
                return null;
            }
            item = itemFS.CreateDirectory(Strings.GetLastPathComponent(theDirectory), parentItem, theDirectory, theTCD, ref error);
            if (item == null) {
                return null;
            }
            // The new directory is added to its parent's listing and given an empty listing of its
            // own, so a file created in it next is found without another backend listing.
            if (!ItemsDB.SharedItemsDB.AddOrReplaceItem(item, parent, targetUUID, ref error)
                || !ItemsDB.SharedItemsDB.SetItemsByName(new Dictionary<string, Item>(), theDirectory, targetUUID, ref error)) {
                return null;
            }
            return item;
        }
    }
}
