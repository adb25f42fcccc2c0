// A small stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), written for this project: the real
// library is Windows-only. It hands every call on to System.IO and holds only the members that the
// agent (002_Selrinor/src) calls.
using System;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    [Flags]
    public enum MoveOptions
    {
        /// <summary>
        /// Only ReplaceExisting is defined here, while AlphaFS's MoveOptions also has flags such as
        /// CopyAllowed, DelayUntilReboot and WriteThrough.
        /// </summary>
        ReplaceExisting = 1
    }

    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        public static void Copy(string sourcePath, string destinationPath, bool overwrite)
        {
            System.IO.File.Copy(sourcePath, destinationPath, overwrite);
        }

        // Like MoveFileEx, this moves files and directories; ReplaceExisting overwrites a file
        // already at the destination.
        public static void Move(string sourcePath, string destinationPath, MoveOptions moveOptions)
        {
            if (System.IO.Directory.Exists(sourcePath)) {
                System.IO.Directory.Move(sourcePath, destinationPath);
            } else if ((moveOptions & MoveOptions.ReplaceExisting) != 0 && System.IO.File.Exists(destinationPath)) {
                System.IO.File.Replace(sourcePath, destinationPath, null);
            } else {
                System.IO.File.Move(sourcePath, destinationPath);
            }
        }

        public static FileStream Open(string path, FileMode mode)
        {
            return System.IO.File.Open(path, mode);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return System.IO.File.Open(path, mode, access, share);
        }

        public static FileStream OpenRead(string path)
        {
            return System.IO.File.OpenRead(path);
        }

        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
        {
            System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }

        public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc)
        {
            System.IO.File.SetCreationTimeUtc(path, creationTimeUtc);
        }
    }

    public static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path)
        {
            return new DirectoryInfo(System.IO.Directory.CreateDirectory(path).FullName);
        }

        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static void Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        public static void Move(string sourcePath, string destinationPath)
        {
            System.IO.Directory.Move(sourcePath, destinationPath);
        }
    }

    public abstract class FileSystemInfo
    {
        protected readonly System.IO.FileSystemInfo info;

        protected FileSystemInfo(System.IO.FileSystemInfo theInfo)
        {
            info = theInfo;
        }

        public string Name { get { return info.Name; } }

        public bool Exists { get { return info.Exists; } }

        public FileAttributes Attributes { get { return info.Attributes; } }

        public DateTime LastWriteTimeUtc { get { return info.LastWriteTimeUtc; } }

        public DateTime CreationTimeUtc { get { return info.CreationTimeUtc; } }

        public override string ToString()
        {
            return info.ToString();
        }
    }

    public class FileInfo : FileSystemInfo
    {
        public FileInfo(string fileName) : base(new System.IO.FileInfo(fileName))
        {
        }

        public long Length { get { return ((System.IO.FileInfo)info).Length; } }
    }

    public class DirectoryInfo : FileSystemInfo
    {
        public DirectoryInfo(string path) : base(new System.IO.DirectoryInfo(path))
        {
        }

        // Entries carry their full path, as in AlphaFS.
        public FileInfo[] GetFiles()
        {
            return Array.ConvertAll(((System.IO.DirectoryInfo)info).GetFiles(), f => new FileInfo(f.FullName));
        }

        public DirectoryInfo[] GetDirectories()
        {
            return Array.ConvertAll(((System.IO.DirectoryInfo)info).GetDirectories(), d => new DirectoryInfo(d.FullName));
        }
    }
}
