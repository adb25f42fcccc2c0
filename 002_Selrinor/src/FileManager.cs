/*
 * Provides one shared entry point for file operations on slash-separated paths and sends each call
 * to one of two FileManagerImpl delegates, picked by the path's prefix. Paths that begin with "//"
 * go to the UNC implementation and every other path goes to the local one. Directory creation
 * builds missing parents recursively before creating the leaf. Atomic writes copy into a randomly
 * named file in a temp directory, close it, and then move it onto the destination, removing the
 * temp file when the copy or the move fails. Failures are reported through a bool or null return
 * together with an FError set through the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Selrinor {
    public class FileManager {
        /// <summary>
        /// The constructor is private, so this static instance is the only FileManager, and it
        /// holds the only pair of delegate objects.
        /// </summary>
        public static FileManager SharedFileManager {
            get {
                return instance;
            }
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly FileManager instance = new FileManager();
        /// <summary>
        /// Receives every path starting with "//" (see GetDelegate); the local delegate gets
        /// everything else.
        /// </summary>
        private FileManagerImpl uncFileManager = new UNCFileManagerImpl();
        private FileManagerImpl localFileManager = new LocalFileManagerImpl();

        private FileManager() {
        }

        public static String GetErrorDomain() {
            return "FileManagerErrorDomain";
        }
        /// <summary>
        /// Returns null when the Windows temp path cannot be converted; the failure is only logged,
        /// so callers must check for null themselves.
        /// </summary>
        public string GetTempDirectory() {
            FError error = null;
            string windowsTempPath = Path.GetTempPath();
            string unixTempPath = Strings.GetUnixPathForWindowsPath(windowsTempPath, ref error);
            if (unixTempPath == null) {
                log.Error("failed to calculate unix equivalent for windows temp path " + windowsTempPath + ": " + error.Description);
            }
            return unixTempPath;
        }
        /// <summary>
        /// The bool result says whether the check itself worked, and the answer goes into isRemote.
        /// A converted path starting with "/" or "\" counts as remote without any lookup. For a
        /// path like "C:\data\x", the root "C:\" is looked up and the path counts as remote only if
        /// that drive's type is Network. On an exception, error is set, isRemote is left untouched
        /// and false is returned.
        /// </summary>
        public bool PathIsRemote(ref bool isRemote, string thePath, ref FError error) {
            string windowsPath = Strings.GetWindowsPath(thePath, ref error);
            if (windowsPath == null) {
                return false;
            }

            try {
                if (!windowsPath.StartsWith("/") && !windowsPath.StartsWith("\\")) {
                    System.IO.DriveInfo driveInfo = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(windowsPath));
                    isRemote = (driveInfo.DriveType == System.IO.DriveType.Network);
                } else {
                    isRemote = true;
                }

            } catch (Exception e) {
                log.Debug("exception in PathIsRemote: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recurses from the leaf upward. For "/a/b/c/" with createIntermediates, the trailing
        /// slash is removed and the parent "/a/b" is checked; if it is missing, this method is
        /// called again for "/a/b", and so on. Directories are therefore created top-down as the
        /// recursion unwinds.
        /// </summary>
        public bool CreateDirectory(string thePath, bool createIntermediates, ref FError err) {
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);

            // Sanity check - make sure it starts with /
            if (!thePath.StartsWith("/")) {
                err = new FError(GetErrorDomain(), -1, "can't create directory (doesn't start with slash): " + thePath);
                return false;
            }
            
            // The "/" test stops the recursion at the root, which has no parent to create.
            if (createIntermediates && !thePath.Equals("/")) {
                // Create any of the intermediate directories necessary.
                String thisPath = Strings.GetStringByDeletingLastPathComponent(thePath);
                bool thisPathIsDir = false;
                // The parent is checked through the delegate chosen for the child path, not
                // through this class's ItemExistsAtPath, so the "/" shortcut there does not apply
                // here.
                if (GetDelegate(thePath).ItemExistsAtPath(thisPath, ref thisPathIsDir)) {
                    if (!thisPathIsDir) {
                        err = new FError(GetErrorDomain(),  -1, "Failed to create " + thePath + ": " + thisPath + " exists and is not a directory");
                        return false;
                    }
                } else {
                    if (!CreateDirectory(thisPath, true, ref err)) {
                        return false;
                    }
                }                    
            }
            
            if (!GetDelegate(thePath).CreateDirectory(thePath, ref err)) {
                return false;
            }
            return true;
        }
        public bool EnsureParentPathExistsForPath(string thePath, ref FError err) {
            String parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            return EnsureDirectoryExists(parentPath, ref err);
        }

        public bool ItemExistsAtPath(String thePath) {
            bool isDirectory = false;
            return ItemExistsAtPath(thePath, ref isDirectory);
        }
        /// <summary>
        /// "/" is always reported as an existing directory without asking a delegate.
        /// </summary>
        public bool ItemExistsAtPath(String thePath, ref bool isDirectory) {
            if (thePath.Equals("/")) {
                isDirectory = true;
                return true;
            }
            return GetDelegate(thePath).ItemExistsAtPath(thePath, ref isDirectory);
        }
        public bool RemoveItemAtPath(string thePath, ref FError err) {
            return GetDelegate(thePath).RemoveItemAtPath(thePath, ref err);
        }
        public bool MoveItem(String theFromPath, String theToPath, ref FError error) {
            return GetDelegate(theFromPath).MoveItem(theFromPath, theToPath, ref error);
        }
        public List<Stat> ListDirectory(string thePath, ref FError err) {
            return GetDelegate(thePath).ListDirectory(thePath, ref err);
        }
        public List<String> GetContentsOfDirectory(string thePath, ref FError err) {
            return GetDelegate(thePath).GetContentsOfDirectory(thePath, ref err);
        }
        public FileStream CreateFileInputStream(string thePath, ref FError err) {
            return GetDelegate(thePath).CreateFileInputStream(thePath, ref err);
        }
        public FileStream CreateFileOutputStream(string thePath, bool append, ref FError err) {
            // Create truncates an existing file, so writing fewer bytes into an existing longer
            // file leaves no old tail in place.
            FileMode fileMode = append ? FileMode.Append : FileMode.Create;
            return GetDelegate(thePath).OpenFile(thePath, fileMode, ref err);
        }
        public bool TouchFile(String thePath, ref FError err) {
            return GetDelegate(thePath).TouchFile(thePath, ref err);
        }
        public Stat GetStat(string thePath, ref FError err) {
            return GetDelegate(thePath).GetStat(thePath, ref err);
        }
        public bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUTC, ref FError err) {
            return GetDelegate(thePath).SetLastWriteTimeUtc(thePath, theLastWriteTimeUTC, ref err);
        }
        public bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUTC, ref FError err) {
            return GetDelegate(thePath).SetCreationTimeUtc(thePath, theCreationTimeUTC, ref err);
        }
        public string GetMountPointForPath(string thePath, ref FError err) {
            return GetDelegate(thePath).GetMountPointForPath(thePath, ref err);
        }
        public bool GetContentsOfFile(String thePath, MemoryStream theOutBuffer, ref FError error) {
            return GetContentsOfRangeOfFile(thePath, 0, -1, theOutBuffer, ref error);
        }
        /// <summary>
        /// The output buffer must be empty and at position 0, so the read contents are all the
        /// buffer holds. A length of zero or less reads the whole file from byte 0 and ignores
        /// offset; GetContentsOfFile relies on this by passing -1.
        /// </summary>
        public bool GetContentsOfRangeOfFile(String thePath, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            if (theOutBuffer.Length > 0L || theOutBuffer.Position > 0L) {
                error = new FError(FileManager.GetErrorDomain(), -1, "GetContentsOfFile: output buffer length must be zero");
                return false;
            }
            using (FileStream inputStream = CreateFileInputStream(thePath, ref error)) {
                if (inputStream == null) {
                    return false;
                }
                bool ret = true;
                // Example: offset 100 with length 50 copies bytes 100 to 149; offset 100 with
                // length 0 copies the whole file.
                if (length > 0L) {
                    ret = Streams.CopyFromStreamToStream(inputStream, offset, length, theOutBuffer, ref error);
                } else {
                    ret = Streams.CopyFromStreamToStream(inputStream, 0L, inputStream.Length, theOutBuffer, ref error);
                }
                if (!ret) {
                    log.Debug("failed to copy " + inputStream.Length + " bytes from " + inputStream);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Order matters. The temp directory is ensured first, then data is copied into a new temp
        /// file, flushed, and closed, and only then moved onto thePath. This way the destination
        /// gets a complete file in one move instead of a partly written one.
        /// </summary>
        public bool TransferFromStreamAtomicallyToFile(string theTempDir, Stream theInputStream, long offset, long length, string thePath, ref FError error) {
            if (!EnsureDirectoryExists(theTempDir, ref error)) {
                return false;
            }
            String randomUUID = Strings.StringWithRandomUUID();
            // A random UUID name keeps concurrent writers in the same temp directory from sharing
            // a temp file.
            string tempFilename = theTempDir + "/" + randomUUID;
            FileStream outStream = SharedFileManager.CreateFileOutputStream(tempFilename, false, ref error);
            if (outStream == null) {
                return false;
            }
            // Leaving this using block closes outStream before the move below, so the file is no
            // longer held open when it is renamed.
            using (outStream) {
                if (!Streams.CopyFromStreamToStream(theInputStream, offset, length, outStream, ref error)) {
                    FError e = null;
                    if (!SharedFileManager.RemoveItemAtPath(tempFilename, ref e)) {
                        log.Error("failed to remove tmp file " + tempFilename + ": " + e);
                    }
                    return false;
                }
                try {
                    outStream.Flush();
                } catch (Exception e) {
                    log.Debug("exception in TransferFromStreamAtomicallyToFile: " + e.Message + "; " + e.StackTrace);
                    error = new FError(FileManager.GetErrorDomain(), -1, "flush error: " + e.Message);
                    return false;
                }
            }
            // If the move fails, the temp file is removed. A failed removal is only logged, and
            // the caller still receives the move's error.
            bool ret = SharedFileManager.MoveItem(tempFilename, thePath, ref error);
            if (!ret) {
                FError e = null;
                if (!SharedFileManager.RemoveItemAtPath(tempFilename, ref e)) {
                    log.Error("failed to remove tmp file " + tempFilename + ": " + e);
                }
            }
            return ret;
        }
        /// <summary>
        /// Wraps the byte array in a stream and writes all of it, from offset 0 for data.Length
        /// bytes.
        /// </summary>
        public bool WriteDataAtomicallyToFile(string theTempDir, byte[] data, string thePath, ref FError error) {
            using (MemoryStream memoryStream = new MemoryStream(data)) {
                return WriteDataAtomicallyToFile(theTempDir, memoryStream, 0L, data.Length, thePath, ref error);
            }
        }
        /// <summary>
        /// theDescription is not used; this overload behaves the same as the one without it.
        /// </summary>
        public bool WriteDataAtomicallyToFile(string theTempDir, byte[] data, string theDescription, string thePath, ref FError error) {
            return WriteDataAtomicallyToFile(theTempDir, data, thePath, ref error);
        }
        /// <summary>
        /// On failure, the error is replaced with one that names the destination in Windows form.
        /// If conversion fails, the original path is used, and the inner error's description is
        /// kept at the end of the message.
        /// </summary>
        public bool WriteDataAtomicallyToFile(string theTempDir, MemoryStream stream, long offset, long length, string thePath, ref FError error) {
            bool ret = TransferFromStreamAtomicallyToFile(theTempDir, stream, offset, length, thePath, ref error);
            if (!ret) {
                FError e = null;
                string windowsPath = Strings.GetWindowsPath(thePath, ref e);
                if (windowsPath == null) {
                    windowsPath = thePath;
                }
                error = new FError(FileManager.GetErrorDomain(), -1, "Failed to write data atomically to " + windowsPath + ": " + error.Description);
            }
            return ret;
        }
   
        /// <summary>
        /// An existing directory counts as success. An existing non-directory is an error. A
        /// missing path is created along with all of its missing parents.
        /// </summary>
        private bool EnsureDirectoryExists(string theDir, ref FError err) {
            bool isDirectory = false;
            if (ItemExistsAtPath(theDir, ref isDirectory)) {
                if (!isDirectory) {
                    err = new FError(FileManager.GetErrorDomain(), -1, theDir + " already exists and is not a directory");
                    return false;
                }
            }
            else {
                if (!CreateDirectory(theDir, true, ref err)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Example: "//server/share/x" goes to the UNC delegate, while "/Users/x" and "relative"
        /// both go to the local one.
        /// </summary>
        private FileManagerImpl GetDelegate(string thePath) {
            if (thePath.StartsWith("//")) {
                return uncFileManager;
            }
            return localFileManager;
        }
    }
}
