/*
 * Implements the ItemFS operations over SFTP. Each call takes a connection from the shared
 * SFTPServerFactory with the stored host, port, unescaped user info and credentials, performs one
 * server operation, and disposes the connection. The network operations share one retry pattern:
 * success ends the loop, and a failure is retried only when a TargetConnectionDelegate is
 * supplied, agrees to retry, and the error is transient. Retrying stops 60 seconds after the first
 * attempt, at which point the error is recoded to -41. Files are written by uploading under a
 * randomly named temp path inside the endpoint folder and renaming into place.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using log4net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;


namespace Selrinor
{
    public class SFTPItemFS : ItemFS
    {
        private const double INITIAL_RETRY_SLEEP = 0.5;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
        private const double MAX_RETRY_SLEEP = 5;
        /// <summary>
        /// The overall time limit for a call's retry loop, counted from its first attempt.
        /// </summary>
        private const double MAX_RETRY_SECONDS = 60;
        
        private Uri uri;
        /// <summary>
        /// NewSFTPItemFS sets only one of password and privateKeyPath, leaving the other null.
        /// </summary>
        private string password;
        private string privateKeyPath;
        private string passphrase;
        
        private string tempDir;
        private double sleepTime;
        /// <summary>
        /// Set once the temp folder has been created, so EnsureTempDirExists contacts the server
        /// only until that first success on this instance.
        /// </summary>
        private bool tempDirExists = false;
        private string itemFSDescription;
        
        
        /// <summary>
        /// Turns a target's stored secret into credentials. The secret is taken as a private key
        /// file path when it converts to a Windows path and a file exists there; otherwise it is
        /// used as the password.
        /// </summary>
        public static SFTPItemFS NewSFTPItemFS(Target theTarget, ref FError error) {
            string secret = theTarget.GetSecret(ref error);
            if (secret == null) {
                return null;
            }
            
            FError innerError = null;
            string thePrivateKeyPath = null;
            string thePassword = null;
            // innerError collects the path conversion's error, which is not otherwise acted on.
            if (Strings.GetWindowsPath(secret, ref innerError) != null && FileManager.SharedFileManager.ItemExistsAtPath(secret)) {
                thePrivateKeyPath = secret;
            } else {
                thePassword = secret;
            }
            
            // A null passphrase with error code -2 is accepted, and the instance is built without
            // a passphrase. Any other failure is returned to the caller.
            string thePassphrase = theTarget.GetPassphrase(ref innerError);
            if (thePassphrase == null && innerError.Code != -2) {
                error = innerError;
                return null;
            }
            return new SFTPItemFS(theTarget.Endpoint, thePassword, thePrivateKeyPath, thePassphrase);
        }
        
        public SFTPItemFS(Uri theUri, string thePassword, string thePrivateKeyPath, string thePassphrase) {
            uri = theUri;
            itemFSDescription = "sftp:" + theUri.Host;
            password = thePassword;
            privateKeyPath = thePrivateKeyPath;
            passphrase = thePassphrase;
            
            string thePath = Uris.GetPath(uri);
            // Mapping the root path to an empty string gives a tempDir of /temp rather than
            // //temp. A path of /backups gives /backups/temp.
            if (thePath.Equals("/")) {
                thePath = "";
            }
            tempDir = thePath + "/temp";
        }
        
        
        public string GetErrorDomain() {
            return "SFTPItemFSErrorDomain";
        }

        public string GetItemFSDescription() {
            return itemFSDescription;
        }


        /// <summary>
        /// These three methods return fixed capability answers. Directory removal is reported as
        /// atomic, items are addressed by path rather than by folder id, and names are unique
        /// within a folder.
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

        /// <summary>
        /// Builds the root item locally, with no server call; the delegate and error arguments are
        /// not used.
        /// </summary>
        public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
            return new Item() {
                Name = "/",
                IsDirectory = true
            };
        }
        
        /// <summary>
        /// Lists one directory through the server using the class's retry pattern.
        /// duplicatesWereMerged is always reported as false.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
            duplicatesWereMerged = false;
            Dictionary<string, Item> ret = null;
            FError internalError = null;
            // startTime is taken once, before the loop, so the 60 second limit covers all attempts
            // together rather than each attempt.
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                // If no connection can be obtained, the loop ends at once with the factory's
                // error; connection failures are not retried.
                if (sftpServer == null) {
                    break;
                }
                // Disposing at the end of each attempt releases the connection before a retry
                // obtains a new one.
                using (sftpServer) {
                    ret = sftpServer.GetItemsByName(theDirectoryItem, theDirectoryPath, ref internalError);
                }
                // The delegate can rewrite internalError through the ref, so the transient check
                // below sees the delegate's version.
                if (ret != null || theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                    break;
                }
                if (internalError.IsTransientError()) {
                    // Past the limit, the last error is replaced by code -41 in this domain,
                    // keeping its description.
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    } else {
                        // The retry starts immediately, with no wait between attempts.
                        continue;
                    }
                } else {
                    break;
                }
            }
            
            if (ret == null) {
                error = internalError;
            }
            return ret;
        }
        
        /// <summary>
        /// Creates the folder at thePath and returns a new directory item named theName. Each
        /// failed attempt is logged at debug level before the retry decision.
        /// </summary>
        public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            Item ret = null;
            FError internalError = null;
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                if (sftpServer == null) {
                    break;
                }
                using (sftpServer) {
                    if (sftpServer.CreateDirectory(thePath, ref internalError)) {
                        ret = new Item();
                        ret.IsDirectory = true;
                        ret.Name = theName;
                        break;
                    }
                }
                log.Debug("create directory " + thePath + " error: " + internalError.ToString());
                if (theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                    break;
                }
                if (internalError.IsTransientError()) {
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    } else {
                        continue;
                    }
                } else {
                    break;
                }
            }
            if (ret == null) {
                error = internalError;
            }
            return ret;
        }
        
        /// <summary>
        /// Directories are removed through the same path-based removal used for files.
        /// </summary>
        public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
            return RemoveFileItem(theItem, theItemPath, theTCD, ref error);
        }
        
        /// <summary>
        /// The buffer must be empty and at position 0 on entry; otherwise the call fails with code
        /// -1 before any connection is made.
        /// </summary>
        public bool GetContentsOfRangeOfFileItem(Item theItem, long theOffset, long theLength, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            if (theOutBuffer.Length > 0 || theOutBuffer.Position > 0) {
                error = new FError(GetErrorDomain(), -1, "SFTPItemFS GetContentsOfFile: output buffer length must be zero");
                return false;
            }
            bool ret = false;
            FError internalError = null;
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                if (sftpServer == null) {
                    break;
                }
                using (sftpServer) {
                    // Each attempt truncates the buffer, so bytes from a failed attempt don't stay
                    // in front of the retried download.
                    theOutBuffer.SetLength(0);
                    if (sftpServer.GetContentsOfRangeOfFileItem(theItem, theOffset, theLength, theFullPath, theOutBuffer, theDTD, ref internalError)) {
                        ret = true;
                        break;
                    }
                    // Here the retry checks sit inside the using block, so a failed connection is
                    // disposed when the block is left, after the decision has been made.
                    if (theTCD == null) {
                        break;
                    }
                    if (!theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                        break;
                    }
                    if (!internalError.IsTransientError()) {
                        break;
                    }
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    }
                }
            }
            if (!ret) {
                error = internalError;
            }
            return ret;
        }
        
        /// <summary>
        /// Uploads length bytes of stream, starting at offset, to replace whatever is at
        /// theFullPath, and on success returns an item describing the new file. theDirectoryItem
        /// and theExistingItem are not used.
        /// </summary>
        public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            bool ret = false;
            FError internalError = null;
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                if (sftpServer == null) {
                    break;
                }
                using (sftpServer) {
                    // Each attempt gets a new random name under tempDir.
                    string tempPath = Strings.GetStringByAppendingPathComponent(tempDir, Strings.StringWithRandomUUID());
                    // The steps run in order and stop at the first failure: ensure the temp folder
                    // exists, upload to the temp name, remove the old file, then rename the temp
                    // file into place. Because the upload comes first, the old file is removed
                    // only after CreateFile has reported success.
                    ret = EnsureTempDirExists(ref internalError)
                    && sftpServer.CreateFile(stream, offset, length, tempPath, theDTD, ref internalError)
                    && sftpServer.RemoveFileAtPath(theFullPath, ref internalError)
                    && sftpServer.RenameItem(tempPath, theFullPath, ref internalError);
                    if (ret) {
                        break;
                    }
                    if (theTCD == null) {
                        break;
                    }
                    if (!theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                        break;
                    }
                    if (!internalError.IsTransientError()) {
                        break;
                    }
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    }
                }
            }
            if (!ret) {
                error = internalError;
                return null;
            }
            // The item is built locally. Its modification time is the local clock, its size is
            // length, and its checksum is md5: followed by the hex MD5 of the same byte range.
            Item item = new Item();
            item.Name = theName;
            item.IsDirectory = false;
            item.UtcFileLastModified = DateTime.UtcNow;
            item.FileSize = (ulong)length;
            item.Checksum = "md5:" + Strings.HexStringWithBytes(MD5Hash.ComputeHash(stream, offset, length));
            return item;
        }
        
        /// <summary>
        /// Uses its own connection and doesn't retry. On failure tempDirExists stays false, so the
        /// next upload tries again.
        /// </summary>
        private bool EnsureTempDirExists(ref FError error) {
            if (!tempDirExists) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref error);
                if (sftpServer == null) {
                    return false;
                }
                using (sftpServer) {
                    if (!sftpServer.CreateDirectory(tempDir, ref error)) {
                        return false;
                    }
                }
                tempDirExists = true;
            }
            return true;
        }
        
        /// <summary>
        /// Renames the item with one server call. The source is theFromDir plus the item's current
        /// name and the target is theToDir plus theNewName, so moving and renaming are the same
        /// operation.
        /// </summary>
        public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
            bool ret = false;
            FError internalError = null;
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                if (sftpServer == null) {
                    break;
                }
                using (sftpServer) {
                    string fromPath = Strings.GetStringByAppendingPathComponent(theFromDir, theItem.Name);
                    string toPath = Strings.GetStringByAppendingPathComponent(theToDir, theNewName);
                    ret = sftpServer.RenameItem(fromPath, toPath, ref internalError);
                    if (ret) {
                        break;
                    }
                    if (theTCD == null) {
                        break;
                    }
                    if (!theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                        break;
                    }
                    if (!internalError.IsTransientError()) {
                        break;
                    }
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    }
                }
            }
            if (!ret) {
                error = internalError;
            }
            return ret;
        }
        
        /// <summary>
        /// Removes whatever is at theFullPath; theItem is not used.
        /// </summary>
        public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
            bool ret = false;
            FError internalError = null;
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                if (sftpServer == null) {
                    break;
                }
                using (sftpServer) {
                    ret = sftpServer.RemoveFileAtPath(theFullPath, ref internalError);
                    if (ret) {
                        break;
                    }
                    if (theTCD == null) {
                        break;
                    }
                    if (!theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                        break;
                    }
                    if (!internalError.IsTransientError()) {
                        break;
                    }
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    }
                }
            }
            if (!ret) {
                error = internalError;
            }
            return ret;
        }
        
        /// <summary>
        /// Returns the free space the server reports for thePath, or null with error set. A null
        /// result is what sends the loop into its retry decision.
        /// </summary>
        public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            ulong? ret = null;
            FError internalError = null;
            double startTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            for (;;) {
                SFTPServer sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(uri.Host, uri.Port, Uri.UnescapeDataString(uri.UserInfo), password, privateKeyPath, passphrase, ref internalError);
                if (sftpServer == null) {
                    break;
                }
                using (sftpServer) {
                    ret = sftpServer.GetFreeBytesAtPath(thePath, ref internalError);
                    if (ret != null) {
                        break;
                    }
                    if (theTCD == null) {
                        break;
                    }
                    if (!theTCD.TargetConnectionShouldRetryOnTransientError(ref internalError)) {
                        break;
                    }
                    if (!internalError.IsTransientError()) {
                        break;
                    }
                    if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > startTime + MAX_RETRY_SECONDS) {
                        internalError = new FError(GetErrorDomain(), -41, internalError.Description);
                        break;
                    }
                }
            }
            if (ret == null) {
                error = internalError;
            }
            return ret;
        }
        
        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            return true;
        }
        
        public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
            return false;
        }
        
        private void SleepBeforeRetry() {
            Thread.Sleep((int)sleepTime * 1000);
            sleepTime *= RETRY_SLEEP_GROWTH_FACTOR;
            if (sleepTime > MAX_RETRY_SLEEP) {
                sleepTime = MAX_RETRY_SLEEP;
            }
        }
        
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
