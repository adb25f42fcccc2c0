/*
 * Implements ItemFS on Google Drive and forwards most calls to a GoogleDrive object built from the
 * email address and refresh token. Paths under a backup's "objects" folder get special handling.
 * That folder reports 256 virtual two-hex-digit subfolders that share its own item id. A file
 * "objects/ab/<38 chars>" is stored directly in the objects folder under the 40-character name
 * "ab<38 chars>". Creating or removing a virtual subfolder does nothing on Drive, and moving items
 * is not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Selrinor {
    public class GoogleDriveItemFS : ItemFS {
        /// <summary>
        /// The \S{8}-\S{4}-\S{4}-\S{4}-\S{12} part matches a UUID-shaped folder name. Group 2 of
        /// the subdirectory and file patterns captures the two-character subfolder name.
        /// </summary>
        private static string OBJECTS_DIR_REGEX = @"^/Selrinor Backup Data/\S{8}-\S{4}-\S{4}-\S{4}-\S{12}/objects$";
        private static string OBJECTS_SUBDIR_REGEX = @"^(/Selrinor Backup Data/\S{8}-\S{4}-\S{4}-\S{4}-\S{12}/objects/)(\S{2})$";
        private static string OBJECTS_FILE_REGEX = @"^(/Selrinor Backup Data/\S{8}-\S{4}-\S{4}-\S{4}-\S{12}/objects/)(\S{2})/([^/]{38})$";

        private string emailAddress;
        private string refreshToken;
        private GoogleDrive googleDrive;

        public GoogleDriveItemFS(string theEmailAddress, string theRefreshToken) {
            emailAddress = theEmailAddress;
            refreshToken = theRefreshToken;
            googleDrive = new GoogleDrive(emailAddress, refreshToken);
        }
        public String GetErrorDomain() {
            return "GoogleDriveItemFSErrorDomain";
        }
        public String GetItemFSDescription() {
            return "googledrive:" + emailAddress;
        }
        public bool CanRemoveDirectoriesAtomically() {
            return false;
        }
        public bool UsesFolderIds() {
            return true;
        }
        public bool EnforcesUniqueFilenames() {
            return false;
        }

        /// <summary>
        /// Built locally with the fixed id "root"; no Drive call is made, so this never sets error.
        /// </summary>
        public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
            return new Item() { ItemId = "root", Name = "/", IsDirectory = true };
        }

        public Dictionary<String, Item> GetItemsByName(Item theDirectoryItem, String theDirectoryPath, TargetConnectionDelegate theTCD, ref Boolean duplicatesWereMerged, ref FError error) {
            Dictionary<string, Item> ret = null;
            
            // Produces names from "00" to "ff" in lowercase hex ({0:x2} turns 10 into "0a"). Every
            // entry carries the objects folder's own item id, which is how the subdirectory branch
            // later finds the real folder. duplicatesWereMerged is not touched here.
            if (Regex.IsMatch(theDirectoryPath, OBJECTS_DIR_REGEX)) {
                // Return 256 directories.
                Dictionary<String, Item> d = new Dictionary<String, Item>();
                for (int i = 0; i < 256; i++) {
                    Item item = new Item();
                    item.ItemId = theDirectoryItem.ItemId;
                    item.Name = String.Format("{0:x2}", i);
                    item.IsDirectory = true;
                    d.Add(item.Name, item);
                }
                ret = d;
            } else if (Regex.IsMatch(theDirectoryPath, OBJECTS_SUBDIR_REGEX)) {
                // Lie.
                GoogleDriveFolderLister lister = new GoogleDriveFolderLister(emailAddress, refreshToken, theDirectoryItem.ItemId, Strings.GetLastPathComponent(theDirectoryPath));
                // theDirectoryItem here is one of the virtual subfolders, so its id is the objects
                // folder's id. The lister also receives the two-character subfolder name.
                List<Item> items = lister.GetGoogleDriveItems(theTCD, ref error);
                if (items == null) {
                    return null;
                }
                  
                Dictionary<String, Item> d = new Dictionary<String, Item>();
                foreach (Item item in items) {
                    // Strips the two-character prefix, so "ab" followed by 38 characters is listed
                    // as just the 38 characters. If two items end up with the same stripped name,
                    // the later one replaces the earlier.
                    item.Name = item.Name.Substring(2);
                    d[item.Name] = item;
                }

                ret = d;
            } else {
                ret = googleDrive.GetItemsByName(theDirectoryItem, theDirectoryPath, theTCD, ref duplicatesWereMerged, ref error);
            }
            return ret;
        }
        public Item CreateDirectory(String theName, Item theDirectoryItem, String thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (Regex.IsMatch(thePath, OBJECTS_SUBDIR_REGEX)) {
                return new Item() { ItemId = theDirectoryItem.ItemId, Name = theName, IsDirectory = true };
            }
            return googleDrive.CreateDirectory(theName, theDirectoryItem, thePath, theTCD, ref error);
        }
        public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, String theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
            // Virtual subfolders have nothing on Drive to delete, so removing one reports success
            // at once.
            if (Regex.IsMatch(theItemPath, OBJECTS_SUBDIR_REGEX)) {
                return true;
            }
            return googleDrive.RemoveItemById(theItem.ItemId, theTCD, ref error);
        }
        public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            theFullPath = Translate(theFullPath);
            return googleDrive.GetContentsOfRangeOfFileItem(theItem, offset, length, theFullPath, theOutBuffer, theDTD, theTCD, ref error);
        }
        public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            theFullPath = Translate(theFullPath);
            
            // theName might actually be a file path.
            string origName = theName;
            // The name stored on Drive is the last part of the translated path, for example "ab"
            // plus 38 characters. The original name is put back on the returned item so callers
            // see the name they asked for.
            theName = Strings.GetLastPathComponent(theFullPath);

            Item item = googleDrive.CreateOrOverwriteFileItemAtomically(stream, offset, length, theName, theDirectoryItem, theExistingItem, theFullPath, theDTD, theTCD, ref error);
            if (item == null) {
                return null;
            }

            // Fix name on returned item.
            item.Name = origName;
            return item;
        }
        public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
            // Always fails with this error, whatever the arguments.
            error = new FError(GetErrorDomain(), -1, "MoveItem not implemented");
            return false;
        }
        public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
            return googleDrive.RemoveItemById(theItem.ItemId, theTCD, ref error);
        }
        public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            return googleDrive.GetFreeBytes(thePath, theTCD, ref error);
        }
        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            // Always true. All googledrive objects are always restored.
            return true;
        }
        public bool RemoveItemById(String theItemId, TargetConnectionDelegate theTCD, ref FError error) {
            return googleDrive.RemoveItemById(theItemId, theTCD, ref error);
        }

        /// <summary>
        /// Example: ".../objects/ab/" followed by 38 characters becomes ".../objects/ab" followed
        /// by the same 38 characters. Paths that do not match, including names that are not exactly
        /// 38 characters, are returned unchanged.
        /// </summary>
        private string Translate(string theFullPath) {
            Match m = Regex.Match(theFullPath, OBJECTS_FILE_REGEX);
            if (m.Success) {
                string pre = m.Groups[1].Value;
                string pre2 = m.Groups[2].Value;
                string post = m.Groups[3].Value;
                return pre + pre2 + post;
            }
            return theFullPath;
        }
    }
}
