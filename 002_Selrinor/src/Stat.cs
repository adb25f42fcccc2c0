/*
 * Holds a read-only snapshot of a file or directory entry: its name, UTC write and creation times,
 * length in bytes, and whether it is a directory or a reparse point. Values are fixed at
 * construction and only read back through properties; ToString gives a short summary for logs.
 */
using System;

namespace Selrinor
{
    public class Stat
    {
        /// <summary>
        /// Each member is a separate bit, so members combine with |; Hidden | ReadOnly is 32 + 2048
        /// = 2080.
        /// </summary>
        public enum Attributes
        {
            Archive = 1 << 0,
            Compressed = 1 << 1,
            Device = 1 << 2,
            Directory = 1 << 3,
            Encrypted = 1 << 4,
            Hidden = 1 << 5,
            IntegrityStream = 1 << 6,
            Normal = 1 << 7,
            NoScrubData = 1 << 8,
            NotContentIndexed = 1 << 9,
            Offline = 1 << 10,
            ReadOnly = 1 << 11,
            ReparsePoint = 1 << 12,
            SparseFile = 1 << 13,
            System = 1 << 14,
            Temporary = 1 << 15,
        }

        private string name;
        private DateTime lastWriteTimeUtc;
        private DateTime creationTimeUtc;
        private ulong length;
        private bool isDirectory;
        private bool isReparsePoint;

        public Stat(string theName, DateTime theLastWriteTimeUTC, DateTime theCreationTimeUTC, ulong theLength, bool theIsDirectory, bool theIsReparsePoint)
        {
            this.name = theName;
            this.lastWriteTimeUtc = theLastWriteTimeUTC;
            this.creationTimeUtc = theCreationTimeUTC;
            this.length = theLength;
            this.isDirectory = theIsDirectory;
            this.isReparsePoint = theIsReparsePoint;
        }

        public string Name
        {
            get { return name; }
        }

        public bool IsDirectory
        {
            get { return isDirectory; }
        }

        public bool IsReparsePoint
        {
            get { return isReparsePoint; }
        }

        /// <summary>
        /// No separate change time is stored; this reports the last write time.
        /// </summary>
        public DateTime ChangeTimeUtc
        {
            get { return lastWriteTimeUtc; }
        }

        public DateTime LastWriteTimeUtc
        {
            get { return lastWriteTimeUtc; }
        }

        public DateTime CreationTimeUtc
        {
            get { return creationTimeUtc; }
        }

        public ulong Length
        {
            get { return length; }
        }

        public override string ToString()
        {
            // A 10-byte file named a.txt prints as <Stat: file a.txt (10 bytes)>.
            return "<Stat: " + (isDirectory ? "dir" : "file") + " " + name + " (" + length + " bytes)>";
        }
    }
}
