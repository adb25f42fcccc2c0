/*
 * Fixed snapshot of modification time, size and a directory flag, taken at construction from a
 * drive, directory or file object. The three properties only read these stored values.
 */
using System;
using System.IO;
using Pri.LongPath;

namespace Selrinor
{
    public class WinFileInfo
    {
        /// <summary>
        /// The drive argument is not read. A drive root gets the current UTC time, zero length and
        /// the directory flag.
        /// </summary>
        public WinFileInfo(DriveInfo info)
        {
            this.lastWriteTime = DateTime.UtcNow;
            this.length = 0;
            this.isDirectory = true;
        }
        public WinFileInfo(Pri.LongPath.DirectoryInfo info)
        {
            this.lastWriteTime = info.LastWriteTime;
            this.length = 0;
            this.isDirectory = true;
        }
        /// <summary>
        /// isDirectory keeps its default value false here, which marks a file.
        /// </summary>
        public WinFileInfo(Pri.LongPath.FileInfo info)
        {
            this.lastWriteTime = info.LastWriteTime;
            this.length = (ulong)info.Length;
        }

        public bool IsDirectory
        {
            get { return this.isDirectory; }
        }

        public DateTime LastWriteTime
        {
            get { return this.lastWriteTime; }
        }

        public ulong Length
        {
            get { return this.length; }
        }

        private DateTime lastWriteTime;
        private ulong length;
        private bool isDirectory;
    }
}
