/*
 * Provides one shared file-system facade over Unix-style paths held in a singleton, with many
 * operations forwarded to a LocalFileManagerImpl. On top of that it builds recursive directory
 * creation, reads of a whole file or byte range into an empty MemoryStream, and atomic writes. An
 * atomic write copies to a uniquely named temp file, flushes it to disk, renames it over the
 * target and compares its first 64 KB with the source; WriteDataAtomicallyToFile retries that up
 * to three times. Failures come back as false or null with an FError in the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
    public class FileManager
    {
        public static FileManager SharedFileManager
        {
            get
            {
                return instance;
            }
        }

        public static string GetErrorDomain()
        {
            return "FileManagerErrorDomain";
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The single instance is created during type initialization and reached through
        /// SharedFileManager; the private constructor keeps other code from making more.
        /// </summary>
        private static readonly FileManager instance = new FileManager();

        FileManager()
        {
        }
        /// <summary>
        /// Backend for the forwarding methods below and for the existence checks inside
        /// CreateDirectory.
        /// </summary>
        private FileManagerImpl _localFileManagerImpl = new LocalFileManagerImpl();

        /// <summary>
        /// Converts the system temp path to its Unix form; if conversion fails it logs and returns
        /// null, so callers must check the result.
        /// </summary>
        public string GetTempDirectory()
        {
            FError error = null;
            string windowsTempPath = Path.GetTempPath();
            string unixTempPath = Strings.GetUnixPathForWindowsPath(windowsTempPath, ref error);
            if (unixTempPath == null)
            {
                log.Error("failed to calculate unix equivalent for windows temp path " + windowsTempPath + ": " + error.Description);
            }
            return unixTempPath;
        }
        /// <summary>
        /// The answer goes in isRemote; the return value only tells whether the check succeeded. A
        /// path whose Windows form starts with a slash or backslash counts as a UNC share and so as
        /// remote. Otherwise the drive at the path's root is queried, and only DriveType.Network
        /// counts. Exceptions become an FError with code -1.
        /// </summary>
        public bool PathIsRemote(ref bool isRemote, string thePath, ref FError error)
        {
            string windowsPath = Strings.GetWindowsPath(thePath, ref error);
            if (windowsPath == null)
            {
                return false;
            }
            
            try
            {
                if (!(windowsPath.StartsWith("/") || windowsPath.StartsWith("\\")))
                {
                    DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(windowsPath));
                    isRemote = (driveInfo.DriveType == DriveType.Network);
                }
                else
                {
                    isRemote = true; // UNC path
                }
            }
            catch (Exception ex)
            {
				log.Debug ("exception in PathIsRemote: " + ex.Message + "; " + ex.StackTrace);
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;
        }
        public bool CreateDirectory(string thePath, bool createIntermediates, ref FError error)
        {
            // Removing the trailing slash first makes "/a/b/" and "/a/b" the same request.
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);

            if (!thePath.StartsWith("/"))
            {
                error = new FError(GetErrorDomain(), -1, "can't create directory (doesn't start with slash): " + thePath);
                return false;
            }

            // Missing ancestors are created by recursion, nearest existing one first: for "/a/b/c"
            // with only "/a" present, the call for "/a/b" creates it, then "/a/b/c" is created. An
            // ancestor that exists as a file stops the walk with an error. "/" itself never
            // recurses, which ends the walk at the root.
            if (createIntermediates && !(thePath.Equals("/")))
            {
                string parentDir = Strings.GetStringByDeletingLastPathComponent(thePath);
                bool isDir = false;
                if (_localFileManagerImpl.ItemExistsAtPath(parentDir, ref isDir))
                {
                    if (!isDir)
                    {
                        error = new FError(GetErrorDomain(), -1, "Failed to create " + thePath + ": " + parentDir + " exists and is not a directory");
                        return false;
                    }
                }
                else
                {
                    if (!CreateDirectory(parentDir, true, ref error))
                    {
                        return false;
                    }
                }
            }
            if (!_localFileManagerImpl.CreateDirectory(thePath, ref error))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Makes sure the directory part of thePath exists, creating its ancestors as needed; the
        /// file named by thePath is not touched.
        /// </summary>
        public bool EnsureParentPathExistsForPath(string thePath, ref FError error)
        {
            string parentDir = Strings.GetStringByDeletingLastPathComponent(thePath);
            return EnsureDirectoryExists(parentDir, ref error);
        }
        /// <summary>
        /// Succeeds when theDir is already a directory, fails when it is a file, and otherwise
        /// creates it along with any missing ancestors.
        /// </summary>
        public bool EnsureDirectoryExists(string theDir, ref FError error)
        {
            bool isDir = false;
            if (ItemExistsAtPath(theDir, ref isDir))
            {
                if (!isDir)
                {
                    error = new FError(GetErrorDomain(), -1, theDir + " already exists and is not a directory");
                    return false;
                }
            }
            else
            {
                if (!CreateDirectory(theDir, true, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        public bool ItemExistsAtPath(string thePath)
        {
            bool isDir = false;
            return ItemExistsAtPath(thePath, ref isDir);
        }
        /// <summary>
        /// "/" is answered here as an existing directory without asking the implementation.
        /// </summary>
        public bool ItemExistsAtPath(string thePath, ref bool isDirectory)
        {
            if (thePath.Equals("/"))
            {
                isDirectory = true;
                return true;
            }
            return _localFileManagerImpl.ItemExistsAtPath(thePath, ref isDirectory);
        }
        public bool RemoveItemAtPath(string thePath, ref FError error)
        {
            return _localFileManagerImpl.RemoveItemAtPath(thePath, ref error);
        }
        public bool MoveItem(string theFromPath, string theToPath, ref FError error)
        {
            return _localFileManagerImpl.MoveItem(theFromPath, theToPath, ref error);
        }
        public bool CopyDirectory(string theFromDir, string theToDir, ref FError error)
        {
            return _localFileManagerImpl.CopyDirectory(theFromDir, theToDir, ref error);
        }
        public List<Stat> ListDirectory(string thePath, ref FError error)
        {
            return _localFileManagerImpl.ListDirectory(thePath, ref error);
        }
        public List<string> GetContentsOfDirectory(string thePath, ref FError error)
        {
            return _localFileManagerImpl.GetContentsOfDirectory(thePath, ref error);
        }
        public FileStream CreateFileInputStream(string thePath, ref FError error)
        {
            return _localFileManagerImpl.CreateFileInputStream(thePath, ref error);
        }
        public FileStream CreateFileOutputStream(string thePath, bool append, ref FError error)
        {
            // Create truncates an existing file, so a new write replaces all of its old content.
            FileMode fileMode = (append ? FileMode.Append : FileMode.Create);
            return _localFileManagerImpl.OpenFile (thePath, fileMode, ref error);
        }
        public bool TouchFile (string thePath, ref FError error)
        {
            return _localFileManagerImpl.TouchFile (thePath, ref error);
        }
        public Stat GetStat(string thePath, ref FError error)
        {
            return _localFileManagerImpl.GetStat(thePath, ref error);
        }
        public bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUTC, ref FError error)
        {
            return _localFileManagerImpl.SetLastWriteTimeUtc(thePath, theLastWriteTimeUTC, ref error);
        }
        public bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUTC, ref FError error)
        {
            return _localFileManagerImpl.SetCreationTimeUtc(thePath, theCreationTimeUTC, ref error);
        }
        /// <summary>
        /// A length of -1 selects the whole-file branch of GetContentsOfRangeOfFile.
        /// </summary>
        public bool GetContentsOfFile(string thePath, MemoryStream theOutBuffer, ref FError error)
        {
            return GetContentsOfRangeOfFile(thePath, 0, -1, theOutBuffer, ref error);
        }
        /// <summary>
        /// theOutBuffer must be empty and at position 0, so the result never mixes with earlier
        /// data. With length above 0 it copies length bytes starting at offset. With 0 or less the
        /// offset is ignored and the whole file is copied from byte 0. Once the input stream is
        /// opened, it is closed on every path.
        /// </summary>
        public bool GetContentsOfRangeOfFile(string thePath, long offset, long length, MemoryStream theOutBuffer, ref FError error)
        {
            if (theOutBuffer.Length > 0 || theOutBuffer.Position > 0)
            {
                error = new FError(GetErrorDomain(), -1, "GetContentsOfFile: output buffer length must be zero");
                return false;
            }
            
            Stream localInputStream = CreateFileInputStream(thePath, ref error);
            if (localInputStream == null)
            {
                return false;
            }
            using (localInputStream)
            {
                bool ret = true;
                if (length > 0)
                {
                    ret = Streams.CopyFromStreamToStream(localInputStream, thePath, offset, length, theOutBuffer, "memory stream", ref error);
                    if (!ret)
                    {
                        log.Error("FileManager.GetContentsOfRangeOfFile: error copying " + length + " bytes at offset " + offset + " from stream(" + thePath + "): " + error);
                    }
                }
                else
                {
                    ret = Streams.CopyFromStreamToStream(localInputStream, Strings.TryGetWindowsPath(thePath), 0, localInputStream.Length, theOutBuffer, "memory stream", ref error);
                    if (!ret)
                    {
                        log.Error("FileManager.GetContentsOfRangeOfFile: error copying " + localInputStream.Length + " bytes at offset 0 from stream(" + thePath + "): " + error);
                    }
                }

                if (!ret)
                {
                    log.Debug("failed to copy " + localInputStream.Length + " bytes from " + thePath + " offset " + offset);
                    return false;
                }
            }
            return true;
        }
        public bool TransferFromStreamAtomicallyToFile(string theTempDir, Stream theInputStream, string streamDescription, long offset, long length, string thePath, ref FError error)
        {
            // Make sure the temp directory exists. We have to do this before creating a temp file path in the temp directory.
            if (!EnsureDirectoryExists(theTempDir, ref error))
            {
                return false;
            }

            // Create a temp file and transfer to it.
            string tmpPath = theTempDir + "/" + Strings.StringWithRandomUUID();
            // A random UUID name keeps concurrent transfers that share theTempDir from writing the
            // same temp file. Append is false, so the file starts empty.
            FileStream tmpOutputStream = SharedFileManager.CreateFileOutputStream(tmpPath, false, ref error);
            if (tmpOutputStream == null)
            {
                return false;
            }
            // The stream is disposed at the end of this block, so the file is closed before it is
            // renamed below.
            using (tmpOutputStream)
            {
                if (!Streams.CopyFromStreamToStream(theInputStream, streamDescription, offset, length, tmpOutputStream, "temp path: " + tmpPath, ref error))
                {
                    log.Error("FileManager.transferFromStreamAtomicallyToFile: error copying " + length + " bytes at offset " + offset + " from stream: " + error);

                    FError e0 = null;
                    // The partial temp file is removed. A failure to remove it is only logged, so
                    // error keeps the copy failure.
                    if (!SharedFileManager.RemoveItemAtPath(tmpPath, ref e0))
                    {
                        log.Error("failed to remove tmp file " + tmpPath + ": " + e0);
                    }
                    return false;
                }

                // Flush, then fsync.
                try
                {
                    tmpOutputStream.Flush(true);
                }
                catch (Exception ex)
                {
					log.Debug ("exception in TransferFromStreamAtomicallyToFile: " + ex.Message + "; " + ex.StackTrace);
                    error = new FError(GetErrorDomain(), -1, "flush error: " + ex.Message);
                    return false;
                }
            }

            // Rename the temp file to the intended path name.
            bool ret = SharedFileManager.MoveItem(tmpPath, thePath, ref error);
            if (!ret)
            {
                FError e1 = null;
                // When the rename fails, the temp file is deleted so it does not stay behind, and
                // the caller sees the rename's error.
                if (!SharedFileManager.RemoveItemAtPath(tmpPath, ref e1))
                {
                    log.Error("failed to remove tmp file " + tmpPath + ": " + e1);
                }
                return false;
            }

            // Read-back verification runs only for a positive length; with length 0 the rename
            // alone decides the result.
            if (length > 0)
            {
				// Read first 64k to make sure it's really there.
				long confirmLength = length;
				// Example: a length of 200000 checks 65536 bytes, while a length of 1000 checks
				// all 1000.
				if (confirmLength > 65536)
				{
					confirmLength = 65536;
				}
				try
				{
					using (MemoryStream fileData = new MemoryStream())
					{
						// get first 64k and store it in fileData
						if (!GetContentsOfRangeOfFile(thePath, 0, confirmLength, fileData, ref error))
						{
							log.Error ("failed to read the file we just wrote (" + thePath + "): " + error.Description);
							return false;
						}

						// read the start of the input stream into "readInData"
						byte[] readInData = new byte[confirmLength];
						// The comparison reads the input from offset, where the copied data began.
						theInputStream.Position = offset;
						theInputStream.Read (readInData, 0, (int)confirmLength);

						// is every element in readInData equal to every element in fileData
						if (!readInData.SequenceEqual(fileData.ToArray ()))
						{
							error = new FError(GetErrorDomain(), -1, "just-written file contains at least " + confirmLength + " nulls");
							return false;
						}
					}
				}
				catch (Exception e2)
				{
					error = new FError(GetErrorDomain(), -1, "Exception while reading back the just-written file " + thePath + ": " + e2.Message);
				}
            }

            return ret;
        }
        /// <summary>
        /// Wraps the array in a stream and writes all of it, from offset 0 for theData.Length
        /// bytes; the stream is disposed once the attempts finish.
        /// </summary>
        public bool WriteDataAtomicallyToFile(string theTempDir, byte[] theData, string theStreamDescription, string thePath, ref FError error)
        {
            using (MemoryStream stream = new MemoryStream(theData))
            {
                return WriteDataAtomicallyToFile(theTempDir, stream, theStreamDescription, 0, theData.Length, thePath, ref error);
            }
        }
        /// <summary>
        /// Each failed attempt logs a warning and then waits 2 seconds, for 3 attempts in all.
        /// After the third failure the error is replaced by one that wraps that attempt's
        /// description.
        /// </summary>
        public bool WriteDataAtomicallyToFile(string theTempDir, MemoryStream stream, string streamDescription, long offset, long length, string thePath, ref FError error)
        {
            // Try at least a few times to transfer atomically to the file.
            for (int i = 0; i < 3; i++)
            {
                if (TransferFromStreamAtomicallyToFile(theTempDir, stream, streamDescription, offset, length, thePath, ref error))
                {
                    return true;
                }
                else
                {
                    log.Warn("Failed to write data atomically to " + thePath + " (trying again): " + error.Description);
                    Thread.Sleep(2000);
                }
            }
            error = new FError(GetErrorDomain(), -1, "Failed to write data atomically to " + thePath + ": " + error.Description);
            return false;
        }
    }
}
