/*
 * Shared gateway to the local Windows file system for a program that works in slash-rooted,
 * Unix-style paths. Each public method first converts its path with GetWinPath, then works through
 * the Pri.LongPath File, Directory and info types. Failures are caught and returned as an FError
 * plus a null, false or zero result. Code -1 marks a general failure and -2 marks a missing item.
 * The existence and directory checks instead log the problem and answer false. The single instance
 * is created in a static field and keeps no state between calls; only MoveItem locks on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Pri.LongPath;
using System.Reflection;
using Newtonsoft.Json;


namespace Selrinor
{
    public sealed class WinFileManager
    {
        #region Singleton

        /// <summary>
        /// Logger for the methods that have no error out parameter, so their failures are recorded
        /// somewhere.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static WinFileManager Instance
        {
            get { return instance; }
        }


        private WinFileManager()
        {
           
        }

        /// <summary>
        /// Created by the static initializer before Instance is first read, so creating it needs no
        /// locking. The private constructor keeps it the only instance.
        /// </summary>
        private static readonly WinFileManager instance = new WinFileManager();
        #endregion

        #region Public
        public static string GetErrorDomain() { return "WinFileManagerErrorDomain"; }

        /// <summary>
        /// Gets the file system volume path in unix format for the specified windows or unix path.
        /// </summary>
        /// <param name="thePath">This will usually be a windows path to a drive or mounted image file.</param>
        /// <returns>A unix file system mount point, i.e. /Volumes/Fart</returns>
        public string GetMountPointForPath(string thePath, ref FError error)
        {
            // Buffer of 1024 characters. Its Capacity is passed as the buffer length in
            // characters, so a volume path longer than that makes the call fail.
            StringBuilder mountPoint = new StringBuilder(1024);
            try
            {
                // On a false return, the Win32 last error, kept because the import sets
                // SetLastError, is turned into an HRESULT and then thrown. The catch below turns
                // that exception into the FError. For any path on drive C, for example, the result
                // is C:\.
                if (!GetVolumePathName(thePath, mountPoint, (UInt32)mountPoint.Capacity))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Failed to get mount point for " + thePath + ": " + ex.Message);
                return null;
            }
            string mp = mountPoint.ToString();
            // Converts the Windows volume root back to the program's Unix-style form. If that
            // fails, Strings sets error and the result is null.
            return Strings.GetUnixPathForWindowsPath(mp, ref error);
        }

        public bool CreateDirectory(string thePath, bool createIntermediates, ref FError error)
        {
            // The path must be absolute and start with a slash once any trailing slash is removed;
            // relative paths are rejected before any disk access.
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);
            if (!thePath.StartsWith("/"))
            {
                error = new FError(GetErrorDomain(), -1, "can't create directory (doesn't start with slash): " + thePath);
                return false;
            }
            // With createIntermediates, the method first makes sure the parent exists, creating it
            // if needed, and checks '/' first because the root has no parent. For example, with
            // only '/a' present, '/a/b/c' calls itself for '/a/b', which finds '/a' and creates
            // '/a/b', and then '/a/b/c' is created. A parent that exists as a file stops the whole
            // chain.
            if (createIntermediates && !thePath.Equals("/"))
            {
                string parent = Strings.GetStringByDeletingLastPathComponent(thePath);
                bool isDirectory = false;
                bool exists = this.ItemExistsAtPath(parent, ref isDirectory);
                if (exists)
                {
                    if (!isDirectory)
                    {
                        error = new FError(GetErrorDomain(), -1, "Failed to create " + thePath + ": " + parent + " exists and is not a directory");
                        return false;
                    }
                }
                else
                {
                    if (!this.CreateDirectory(parent, true, ref error))
                    {
                        return false;
                    }
                }
            }

            // Conversion happens only after the parents are handled; a null path means error was
            // already set.
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return false;
            }

            try
            {
                Pri.LongPath.Directory.CreateDirectory(winPath);
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Failed to create " + thePath + ": " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns bare names, not full paths, with all subdirectories first and then all files.
        /// For example, a folder holding directory 'x' and file 'y.txt' gives ['x', 'y.txt']. An
        /// empty folder gives an empty list, not null.
        /// </summary>
        public List<string> GetContentsOfDirectory(string thePath, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return null;
            }

            try
            {
                List<string> contents = new List<string>();
                Pri.LongPath.DirectoryInfo dirInfo = new Pri.LongPath.DirectoryInfo(winPath);
                Pri.LongPath.DirectoryInfo[] subdirs = dirInfo.GetDirectories();
                foreach (Pri.LongPath.DirectoryInfo subdir in subdirs)
                {
                    contents.Add(subdir.Name);
                }
                Pri.LongPath.FileInfo[] files = dirInfo.GetFiles();
                foreach (Pri.LongPath.FileInfo file in files)
                {
                    contents.Add(file.Name);
                }
                return contents;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "failed to get contents of " + thePath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tests for a file first and then a directory. A path that is neither returns null with
        /// code -2, so callers can tell 'not found' from a failed lookup, which is -1.
        /// </summary>
        public WinFileInfo GetWinFileInfo(string thePath, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return null;
            }

            try
            {
                if (Pri.LongPath.File.Exists(winPath))
                {
                    Pri.LongPath.FileInfo fileInfo = new Pri.LongPath.FileInfo(winPath);
                    return new WinFileInfo(fileInfo);
                }
                else if (Pri.LongPath.Directory.Exists(winPath))
                {
                    // Matches a bare drive root such as C:\: one word character, a colon and a
                    // backslash, with nothing after. The trailing backslash is cut off, giving C:,
                    // and the result is the drive record, whose time is the current UTC time
                    // rather than one read from disk.
                    Match match = Regex.Match(winPath, @"^\w:\\$");
                    if (match.Success)
                    {
                        winPath = winPath.Substring(0, winPath.Length - 1);
                        DriveInfo di = new DriveInfo(winPath);
                        return new WinFileInfo(di);
                    }

                    Pri.LongPath.DirectoryInfo dirInfo = new Pri.LongPath.DirectoryInfo(winPath);
                    return new WinFileInfo(dirInfo);
                }
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Failed to get file info for " + thePath + ": " + ex.Message);
                return null;
            }
            error = new FError(GetErrorDomain(), -2, thePath + " not found");
            return null;
        }
        /// <summary>
        /// Copies each checked System.IO flag into the matching WinFile.Attributes bit one at a
        /// time, because the two numberings differ. For example, ReadOnly plus Hidden gives 2048 |
        /// 32 = 2080. Zero is returned on failure, so callers must look at error to tell failure
        /// from an item with none of these flags.
        /// </summary>
        public int GetFileAttributes(string thePath, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return 0;
            }

            try
            {
                FileAttributes attribs = Pri.LongPath.File.GetAttributes(winPath);
                int generalizedAttribs = 0;
                if ((attribs & FileAttributes.Archive) == FileAttributes.Archive)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Archive;
                }
                if ((attribs & FileAttributes.Compressed) == FileAttributes.Compressed)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Compressed;
                }
                if ((attribs & FileAttributes.Device) == FileAttributes.Device)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Device;
                }
                if ((attribs & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Directory;
                }
                if ((attribs & FileAttributes.Encrypted) == FileAttributes.Encrypted)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Encrypted;
                }
                if ((attribs & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Hidden;
                }
                if ((attribs & FileAttributes.Normal) == FileAttributes.Normal)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Normal;
                }
                if ((attribs & FileAttributes.NotContentIndexed) == FileAttributes.NotContentIndexed)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.NotContentIndexed;
                }
                if ((attribs & FileAttributes.Offline) == FileAttributes.Offline)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Offline;
                }
                if ((attribs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.ReadOnly;
                }
                if ((attribs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.ReparsePoint;
                }
                if ((attribs & FileAttributes.SparseFile) == FileAttributes.SparseFile)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.SparseFile;
                }
                if ((attribs & FileAttributes.System) == FileAttributes.System)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.System;
                }
                if ((attribs & FileAttributes.Temporary) == FileAttributes.Temporary)
                {
                    generalizedAttribs |= (int)WinFile.Attributes.Temporary;
                }
                return generalizedAttribs;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Error getting attributes of " + thePath + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Overload for callers that don't need the directory flag.
        /// </summary>
        public bool ItemExistsAtPath(string thePath)
        {
            bool isDir = false;
            return ItemExistsAtPath(thePath, ref isDir);
        }
        /// <summary>
        /// '/' counts as an existing directory without any conversion or disk access. Directories
        /// are tested before files, and isDirectory is left unchanged when nothing is found.
        /// Conversion errors and exceptions are logged and answered as false, so 'missing' and
        /// 'could not check' look the same to callers.
        /// </summary>
        public bool ItemExistsAtPath(string thePath, ref bool isDirectory)
        {
            if (thePath.Equals("/"))
            {
                isDirectory = true;
                return true;
            }
            FError error = null;
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                log.Error("error checking for existence of " + thePath + ": " + error.Description);
                return false;
            }
            bool exists = false;
            try
            {
                if (Pri.LongPath.Directory.Exists(winPath))
                {
                    exists = true;
                    isDirectory = true;
                }
                else if (Pri.LongPath.File.Exists(winPath))
                {
                    exists = true;
                    isDirectory = false;
                }
            }
            catch(Exception ex)
            {
                log.Error("ItemExistsAtPath(" + thePath + "): " + ex.Message);
            }
            return exists;
        }

        /// <summary>
        /// Reads the directory bit straight from the attributes. A conversion error or any
        /// exception, including one for a path that is absent, is logged and answered as false.
        /// </summary>
        public bool FileIsDirectory(string thePath)
        {
            FError error = null;
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                log.Error("error checking if " + thePath + " is directory: " + error.Description);
                return false;
            }

            try
            {
                return (Pri.LongPath.File.GetAttributes(winPath) & FileAttributes.Directory) == FileAttributes.Directory;
            }
            catch (Exception ex)
            {
                log.Error("FileIsDirectory(" + thePath + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing file gives code -2 before any open is attempted. The file is opened read-only
        /// but shares both read and write, so other handles that are reading or writing it don't
        /// block this open. The caller owns the returned stream and must dispose of it.
        /// </summary>
        public FileStream CreateFileInputStream(string thePath, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return null;
            }

            try
            {
                if (!Pri.LongPath.File.Exists(winPath))
                {
                    error = new FError(GetErrorDomain(), -2, thePath + " does not exist");
                    return null;
                }

                FileStream istr = Pri.LongPath.File.Open(winPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return istr;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Error opening " + winPath + ": " + ex.Message);
                return null;
            }
        }

        public FileStream CreateFileOutputStream(string thePath, bool append, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return null;
            }

            // Append keeps the existing bytes and writes at the end, creating the file if it is
            // absent. Create empties an existing file or creates a new one.
            FileMode mode = append ? FileMode.Append : FileMode.Create;
            try
            {
                // The caller owns the returned stream and must close it.
                FileStream istr = Pri.LongPath.File.Open(winPath, mode);
                return istr;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Error opening " + winPath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes a file, or a directory together with everything inside it, since the recursive
        /// flag is true. A path that is neither is left alone and still returns true, so removing a
        /// missing item counts as success.
        /// </summary>
        public bool RemoveItemAtPath(string thePath, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return false;
            }

            try
            {
                if (Pri.LongPath.File.Exists(winPath))
                {
                    Pri.LongPath.File.Delete(winPath);
                }
                else if (Pri.LongPath.Directory.Exists(winPath))
                {
                    Pri.LongPath.Directory.Delete(winPath, true);
                }
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Failed to delete " + winPath + ": " + ex.Message);
                return false;
            }
            return true;
        }
        public bool MoveItem(string theFromPath, string theToPath, ref FError error)
        {
            string winFromPath = GetWinPath(theFromPath, ref error);
            if (winFromPath == null)
            {
                return false;
            }
            string winToPath = GetWinPath(theToPath, ref error);
            if (winToPath == null)
            {
                return false;
            }

            // Locking the shared instance runs moves one at a time across threads, so one call's
            // delete and move cannot interleave with another MoveItem. The other methods don't
            // take this lock.
            lock (instance)
            {
                try
                {
                    // A file already at the destination is deleted before the move. The two steps
                    // are separate, so if the move then throws, the old destination file is
                    // already gone.
                    if (Pri.LongPath.File.Exists(winToPath))
                    {
                        log.Debug("deleting " + winToPath);
                        Pri.LongPath.File.Delete(winToPath);
                    }
                    log.Debug("moving " + winFromPath + " to " + winToPath);
                    Pri.LongPath.File.Move(winFromPath, winToPath);
                }
                catch (Exception ex)
                {
                    error = new FError(GetErrorDomain(), -1, "Failed to move " + theFromPath + " to " + theToPath + ": " + ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For an existing file, only its last write time is set to the current UTC time and the
        /// content is untouched. For a missing file, an empty file is created and closed at once.
        /// The parent directory must already exist; Files.EnsureParentPathExistsForPath can create
        /// it.
        /// </summary>
        public bool TouchFile(string thePath, ref FError error)
        {
            string winPath = GetWinPath(thePath, ref error);
            if (winPath == null)
            {
                return false;
            }

            try
            {
                Pri.LongPath.FileInfo fileInfo = new Pri.LongPath.FileInfo(winPath);
                if (fileInfo.Exists)
                {
                    Pri.LongPath.File.SetLastWriteTimeUtc(winPath, DateTime.UtcNow);
                }
                else
                {
                    FileStream fstr = Pri.LongPath.File.Open(winPath, FileMode.Create);
                    fstr.Close();
                }
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "Failed to touch " + thePath + ": " + ex.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region Private
        /// <summary>
        /// The one place where Unix-style paths become Windows paths. A null result means Strings
        /// set error, and every caller stops there.
        /// </summary>
        private string GetWinPath(string thePath, ref FError error)
        {
            return Strings.GetWindowsPath(thePath, ref error);
        }

        /// <summary>
        /// Win32 call that writes the root of the volume holding a path into the buffer.
        /// SetLastError keeps the failure code so GetHRForLastWin32Error can read it afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetVolumePathName(string lpszFileName, [Out] StringBuilder lpszVolumePathName, UInt32 cchBufferLength);
        #endregion
    }
}
