/*
 * Presents a folder as an ItemFS by handing every operation, by path, to
 * FileManager.SharedFileManager and turning the Stat results into Item objects through NewItem.
 * Item and directory-item arguments are mostly unused, since a path alone identifies each entry,
 * and no method here reads the TargetConnectionDelegate. After each read or write the byte count
 * goes to the DataTransferDelegate, and a false answer from it fails the call. tempDir is the only
 * state kept: it is the staging area for atomic writes and the source of the description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// Item file system over FileManager, for folder targets on local disks and network volumes.
    /// New files are written into the temp folder first and then moved into place.
    /// </summary>
    public class LocalItemFS : ItemFS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Staging folder handed to WriteDataAtomicallyToFile; the path with its last component
        /// removed also names this file system in GetItemFSDescription.
        /// </summary>
        private string tempDir;

        public LocalItemFS(string theTempDir) {
            this.tempDir = theTempDir;
        }

        public static string GetErrorDomain() {
            return "LocalItemFSErrorDomain";
        }

        public string GetItemFSDescription() {
            return "local:" + Strings.GetStringByDeletingLastPathComponent(tempDir);
        }

        /// <summary>
        /// These answers match a disk folder: a whole directory is removed by one call in
        /// RemoveDirectory, entries are addressed by path rather than by ID, and the file system
        /// itself refuses two entries with one name.
        /// </summary>
        public bool CanRemoveDirectoriesAtomically() {
            return true;
        }

        public bool UsesFolderIds() {
            return false;
        }

        public bool EnforcesUniqueFilenames() {
            return true;
        }

        public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
            // The root is a synthetic item named "/"; nothing on disk is read.
            return new Item() { Name = "/", IsDirectory = true };
        }

        public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
            duplicatesWereMerged = false;
            // A missing directory lists as empty, as with the SFTP backend.
            bool isDir = false;
            if (!FileManager.SharedFileManager.ItemExistsAtPath(theDirectoryPath, ref isDir)) {
                return new Dictionary<string, Item>();
            }
            // A path that exists but is a file is an error, not an empty listing.
            if (!isDir) {
                error = new FError(GetErrorDomain(), -1, theDirectoryPath + " is not a directory");
                return null;
            }
            List<Stat> stats = FileManager.SharedFileManager.ListDirectory(theDirectoryPath, ref error);
            if (stats == null) {
                return null;
            }
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            // Names are unique within a folder, so no entry is overwritten here and
            // duplicatesWereMerged stays false.
            foreach (Stat stat in stats) {
                ret[stat.Name] = NewItem(stat);
            }
            return ret;
        }

        public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!FileManager.SharedFileManager.CreateDirectory(thePath, true, ref error)) {
                return null;
            }
            // The returned item's timestamps come from the clock, not from the new directory on
            // disk.
            return new Item() { Name = theName, IsDirectory = true, UtcFileLastModified = DateTime.UtcNow, UtcCreatedDate = DateTime.UtcNow };
        }

        public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
            return FileManager.SharedFileManager.RemoveItemAtPath(theItemPath, ref error);
        }

        public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            // The delegate is told how many bytes this call appended, measured as the buffer's
            // growth: a buffer of 100 bytes that ends at 130 reports 30, whatever length was asked
            // for.
            long startLength = theOutBuffer.Length;
            if (!FileManager.SharedFileManager.GetContentsOfRangeOfFile(theFullPath, offset, length, theOutBuffer, ref error)) {
                return false;
            }
            if (theDTD != null) {
                // A fresh null throttle is passed, and whatever the delegate puts there is not
                // used.
                HTTPThrottle throttle = null;
                return theDTD.DataTransferDidDownloadBytes((ulong)(theOutBuffer.Length - startLength), ref throttle, ref error);
            }
            return true;
        }

        public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            // Writes length bytes of stream, starting at offset, into tempDir first and then into
            // place at theFullPath.
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(tempDir, stream, offset, length, theFullPath, ref error)) {
                return null;
            }
            if (theDTD != null) {
                HTTPThrottle throttle = null;
                // The requested length is reported as uploaded, once, after the whole write has
                // finished.
                if (!theDTD.DataTransferDidUploadBytes((ulong)length, ref throttle, ref error)) {
                    return null;
                }
            }
            // Size and times come from a Stat of the written file, while the checksum is computed
            // from the same range of the in-memory stream rather than by reading the file back.
            Stat stat = FileManager.SharedFileManager.GetStat(theFullPath, ref error);
            if (stat == null) {
                return null;
            }
            Item item = NewItem(stat);
            item.Checksum = "md5:" + Strings.HexStringWithBytes(MD5Hash.ComputeHash(stream, offset, length));
            return item;
        }

        public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
            // Both paths are built as directory plus name: the old name from theItem and the new
            // one from theNewName, so one move can also rename.
            return FileManager.SharedFileManager.MoveItem(Strings.GetStringByAppendingPathComponent(theFromDir, theItem.Name), Strings.GetStringByAppendingPathComponent(theToDir, theNewName), ref error);
        }

        public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
            return FileManager.SharedFileManager.RemoveItemAtPath(theFullPath, ref error);
        }

        public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            string winPath = Strings.GetWindowsPath(thePath, ref error);
            if (winPath == null) {
                return null;
            }
            try {
                // The path is made absolute, cut to its root and queried through DriveInfo for the
                // space available to the current user; any exception becomes a -1 error in this
                // class's domain.
                return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(winPath))).AvailableFreeSpace;
            } catch (Exception e) {
                log.Debug("GetFreeBytes(" + thePath + "): " + e);
                error = new FError(GetErrorDomain(), -1, "failed to get free space at " + winPath + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Files on disk are always available, so there is nothing to restore.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            alreadyRestoredOrRestoring = true;
            return true;
        }

        public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
            return false;
        }

        /// <summary>
        /// Directories get size 0 whatever Length holds; the Stat's write and creation times become
        /// the item's modification and creation dates.
        /// </summary>
        private static Item NewItem(Stat theStat) {
            return new Item() {
                Name = theStat.Name,
                IsDirectory = theStat.IsDirectory,
                FileSize = theStat.IsDirectory ? 0 : theStat.Length,
                UtcFileLastModified = theStat.LastWriteTimeUtc,
                UtcCreatedDate = theStat.CreationTimeUtc
            };
        }
    }
}
