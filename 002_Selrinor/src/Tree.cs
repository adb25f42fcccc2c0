/*
 * Represents one directory's stored metadata (extended-attribute and ACL blob keys, ownership,
 * mode, timestamps, flags and stat fields) together with its child Node entries, keyed by name,
 * and a separate set of missing children. NewTree parses a binary record whose layout depends on
 * the version in its 8-byte header, accepting versions 10 through CURRENT_TREE_VERSION except 13.
 * WriteToStream always emits the current layout. Accessors expose the parsed fields read-only,
 * ContainsMissingItems and AggregateUncompressedDataSize combine information from the child nodes,
 * and Equals compares every field plus both child maps.
 */
namespace Selrinor {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    
    public class Tree {
        /// <summary>
        /// This is the version WriteToStream puts into every header and the highest one init
        /// accepts, so both methods must agree on the layout for this number.
        /// </summary>
        public const int CURRENT_TREE_VERSION = 22;

        /// <summary>
        /// Holds the version parsed from the header, or the current one for a tree built by the
        /// constructor. It steers init's layout choices, but WriteToStream ignores it, so
        /// re-serializing a parsed version-16 tree produces a version-22 record.
        /// </summary>
        protected int treeVersion;
        protected BlobKey xattrsBlobKey;
        protected ulong xattrsSize;
        protected BlobKey aclBlobKey;
        protected int uid;
        protected int gid;
        protected int mode;
        protected long mtime_sec;
        protected long mtime_nsec;
        protected long flags;
        protected int finderFlags;
        protected int extendedFinderFlags;
        protected int st_dev;
        protected int st_ino;
        protected int st_nlink;
        protected int st_rdev;
        protected long ctime_sec;
        protected long ctime_nsec;
        protected long createTime_sec;
        protected long createTime_nsec;
        protected long st_blocks;
        protected uint st_blksize;
        /// <summary>
        /// Children listed as missing. They are read only from streams of version 18 or later, and
        /// they are excluded from AggregateUncompressedDataSize and ChildNodeNames.
        /// </summary>
        protected Dictionary<string, Node> missingNodes; // <String, Node>
        /// <summary>
        /// Present children by name. Names are unique because Dictionary.Add in init throws on a
        /// repeated name.
        /// </summary>
        protected Dictionary<string, Node> nodes; // <String, Node>

        /// <summary>
        /// Returns null when parsing fails. Header and version problems set error with code -3;
        /// failed reads leave error as the reader helpers set it.
        /// </summary>
        public static Tree NewTree(Stream theStream, ref FError error)
        {
            return new Tree().init(theStream, ref error);
        }

        /// <summary>
        /// Starts at the current version with empty child maps; init then overwrites the version
        /// and fills the maps from the stream.
        /// </summary>
        public Tree() {
            treeVersion = CURRENT_TREE_VERSION;
            missingNodes = new Dictionary<string, Node>();
            nodes = new Dictionary<string, Node>();
        }

        public string GetErrorDomain() {
            return "TreeErrorDomain";
        }

        public int TreeVersion {
            get {
                return treeVersion;
            }
        }
        /// <summary>
        /// Sums xattrsSize and each present child's UncompressedDataSize, leaving out missing
        /// children. Example: xattrsSize 100 with children of 1000 and 24 bytes gives 1124.
        /// </summary>
        public ulong AggregateUncompressedDataSize {
            get {
                ulong ret = xattrsSize;
                foreach (var node in nodes.Values) {
                    ret += node.UncompressedDataSize;
                }
                return ret;
            }
        }
        public BlobKey XattrsBlobKey {
            get {
                return xattrsBlobKey;
            }
        }
        public ulong XattrsSize {
            get {
                return xattrsSize;
            }
        }
        public BlobKey AclBlobKey {
            get {
                return aclBlobKey;
            }
        }
        public int Uid {
            get {
                return uid;
            }
        }
        public int Gid {
            get {
                return gid;
            }
        }
        public int Mode {
            get {
                return mode;
            }
        }
        public long Mtime_sec {
            get {
                return mtime_sec;
            }
        }
        public long Mtime_nsec {
            get {
                return mtime_nsec;
            }
        }
        public long Flags {
            get {
                return flags;
            }
        }
        public int FinderFlags {
            get {
                return finderFlags;
            }
        }
        public int ExtendedFinderFlags {
            get {
                return extendedFinderFlags;
            }
        }
        public int St_dev {
            get {
                return st_dev;
            }
        }
        public int St_ino {
            get {
                return st_ino;
            }
        }
        public int St_nlink {
            get {
                return st_nlink;
            }
        }
        public int St_rdev {
            get {
                return st_rdev;
            }
        }
        public long Ctime_sec {
            get {
                return ctime_sec;
            }
        }
        public long Ctime_nsec {
            get {
                return ctime_nsec;
            }
        }
        public long CreateTime_sec {
            get {
                return createTime_sec;
            }
        }
        public long CreateTime_nsec {
            get {
                return createTime_nsec;
            }
        }
        public long St_blocks {
            get {
                return st_blocks;
            }
        }
        public uint St_blksize {
            get {
                return st_blksize;
            }
        }

        public List<string> ChildNodeNames {
            get {
                // Copy the keys collection so that enumerate-and-delete patterns work.
                return new List<string>(nodes.Keys);
            }
        }

        /// <summary>
        /// Returns null for an unknown name, unlike GetMissingChildNodeWithName.
        /// </summary>
        public Node GetChildNodeWithName(string theName) {
            if (nodes.ContainsKey(theName)) {
                return nodes[theName];
            }
            return null;
        }

        /// <summary>
        /// True if this tree lists any missing child itself, or if any present child that is a tree
        /// reports missing items. This carries the check into subtrees as far as Node's
        /// TreeContainsMissingItems reports them.
        /// </summary>
        public bool ContainsMissingItems {
            get {
                if (missingNodes.Count > 0) {
                    return true;
                }
                foreach (var node in nodes.Values) {
                    if (node.IsTree && node.TreeContainsMissingItems) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the dictionary's live key view rather than a copy, so missingNodes must not
        /// change while a caller enumerates it.
        /// </summary>
        public IEnumerable<string> MissingChildNodeNames {
            get {
                return missingNodes.Keys;
            }
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for a name that is not among the missing
        /// children.
        /// </summary>
        public Node GetMissingChildNodeWithName(string theName) {
            return missingNodes[theName];
        }

        /// <summary>
        /// Combines the ctime seconds and nanoseconds into fractional seconds and compares them,
        /// for exact double equality, with the value Dates.TimeIntervalSince1970 gives for the
        /// Stat's creation time. For example, ctime_sec 1000 and ctime_nsec 500000000 give 1000.5,
        /// which matches only when that value is exactly 1000.5. It uses the ctime fields, not
        /// createTime.
        /// </summary>
        public bool CtimeMatchesStat(Stat info) {
            double ctimeUTC = this.Ctime_sec + (this.Ctime_nsec / 1000000000.0);
            double creationTimeUTC = Dates.TimeIntervalSince1970(info.CreationTimeUtc);
            return creationTimeUTC == ctimeUTC;
        }

        // [magic: "TreeVxxx"][xattrsCompression][aclCompression][xattrsBlobKey][xattrsSize][aclBlobKey][uid][gid][mode]
        // [mtime_sec][mtime_nsec][flags][finderflags][xfinderflags][st_dev][st_ino][st_nlink][st_rdev]
        // [ctime_sec][ctime_nsec][st_blocks][st_blksize][createTime_sec][createTime_nsec][missingchildnodecount][childnodecount]
        public bool WriteToStream(MemoryStream stream, ref FError error) {
            // Writes the version-19-and-later layout: compression types as two uint32 values, no
            // legacy unused uint64, creation time present, and a missing-child section, matching
            // the branches init takes for version 22. Any exception becomes an FError with code
            // -1, and bytes already written stay in the stream.
            try {
                // Formats the version to three digits, so 22 becomes "TreeV022", exactly the 8
                // bytes init reads back. The version must stay below 1000 to keep the header at 8
                // bytes.
                string mark = "TreeV" + string.Format("{0,1:000}", CURRENT_TREE_VERSION);
                byte[] markBytes = Encoding.UTF8.GetBytes(mark);
                stream.Write(markBytes, 0, markBytes.Length);
                // A null blob key is recorded as compression type 0.
                IntegerIO.WriteUInt32((uint)(xattrsBlobKey != null ? (int)xattrsBlobKey.CompressionType : 0), stream);
                IntegerIO.WriteUInt32((uint)(aclBlobKey != null ? (int)aclBlobKey.CompressionType : 0), stream);
                BlobKeyIO.Write(xattrsBlobKey, stream);
                IntegerIO.WriteUInt64(xattrsSize, stream);
                BlobKeyIO.Write(aclBlobKey, stream);
                // Signed fields are cast to unsigned for writing and cast back in init, so the bit
                // pattern round-trips; for example, a uid of -1 is written as 4294967295 and read
                // back as -1.
                IntegerIO.WriteUInt32((uint)uid, stream);
                IntegerIO.WriteUInt32((uint)gid, stream);
                IntegerIO.WriteUInt32((uint)mode, stream);
                IntegerIO.WriteUInt64((ulong)mtime_sec, stream);
                IntegerIO.WriteUInt64((ulong)mtime_nsec, stream);
                IntegerIO.WriteUInt64((ulong)flags, stream);
                IntegerIO.WriteUInt32((uint)finderFlags, stream);
                IntegerIO.WriteUInt32((uint)extendedFinderFlags, stream);
                IntegerIO.WriteUInt32((uint)st_dev, stream);
                IntegerIO.WriteUInt32((uint)st_ino, stream);
                IntegerIO.WriteUInt32((uint)st_nlink, stream);
                IntegerIO.WriteUInt32((uint)st_rdev, stream);
                IntegerIO.WriteUInt64((ulong)ctime_sec, stream);
                IntegerIO.WriteUInt64((ulong)ctime_nsec, stream);
                IntegerIO.WriteUInt64((ulong)st_blocks, stream);
                IntegerIO.WriteUInt32(st_blksize, stream);
                IntegerIO.WriteUInt64((ulong)createTime_sec, stream);
                IntegerIO.WriteUInt64((ulong)CreateTime_nsec, stream);
                IntegerIO.WriteUInt32((uint)missingNodes.Count, stream);
                // Missing children are written in dictionary enumeration order, not sorted like
                // the present children below.
                foreach (string childName in missingNodes.Keys) {
                    StringIO.Write(childName, stream);
                    missingNodes[childName].WriteToStream(stream);
                }
                IntegerIO.WriteUInt32((uint)nodes.Count, stream);
                // Sorting the names with the culture-sensitive default string comparison makes the
                // output independent of insertion order, so trees with the same children serialize
                // identically.
                List<string> nodeKeys = new List<string>(nodes.Keys);
                nodeKeys.Sort();
                foreach (string childName in nodeKeys) {
                    StringIO.Write(childName, stream);
                    nodes[childName].WriteToStream(stream);
                }
                return true;
            } catch (Exception ex) {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Compares every stored field and both child maps. SequenceEqual compares key-value pairs
        /// in enumeration order, so the maps must enumerate in the same order to compare equal, and
        /// the Node values are compared through their Equals.
        /// </summary>
        public override bool Equals(Object obj) {
            Tree that = obj as Tree;
            if (that == null) {
                return false;
            }
            return (treeVersion == that.treeVersion
                && Objects.AreEqual(xattrsBlobKey, that.XattrsBlobKey)
                && xattrsSize == that.xattrsSize
                && Objects.AreEqual(aclBlobKey, that.AclBlobKey)
                && uid == that.Uid
                && gid == that.Gid
                && mode == that.Mode
                && mtime_sec == that.Mtime_sec
                && mtime_nsec == that.Mtime_nsec
                && flags == that.Flags
                && finderFlags == that.FinderFlags
                && extendedFinderFlags == that.ExtendedFinderFlags
                && st_dev == that.St_dev
                && st_ino == that.St_ino
                && st_nlink == that.St_nlink
                && st_rdev == that.St_rdev
                && ctime_sec == that.Ctime_sec
                && ctime_nsec == that.Ctime_nsec
                && createTime_sec == that.CreateTime_sec
                && createTime_nsec == that.CreateTime_nsec
                && missingNodes.SequenceEqual(that.missingNodes)
                && st_blocks == that.St_blocks
                && st_blksize == that.St_blksize
                && nodes.SequenceEqual(that.nodes)
                );
        }
        /// <summary>
        /// Uses only the version and the child count, both of which Equals checks, so equal trees
        /// always get equal hash codes.
        /// </summary>
        public override int GetHashCode() {
            return treeVersion + nodes.Count;
        }

        /// <summary>
        /// Reads fields strictly in stream order and returns null at the first failed read. For a
        /// version-16 record the reads are: header, two compression booleans, xattrs key, size, ACL
        /// key, the fixed stat fields, the unused uint64, creation time, then the child count and
        /// children, with no missing-child section.
        /// </summary>
        private Tree init(Stream theStream, ref FError error) {
            // The header is always 8 bytes; a stream shorter than that fails here.
            byte[] magicBytes = Streams.ReadExactly(theStream, 8, ref error);
            if (magicBytes == null) {
                return null;
            }
            string magicString = Encoding.UTF8.GetString(magicBytes);
            // eg TreeV012
            Match match = Regex.Match(magicString, "^TreeV(\\d+)$");
            // Anything other than "TreeV" followed only by digits fails with code -3.
            if (!match.Success) {
                error = new FError(GetErrorDomain(), -3, "invalid Tree header: " + magicString);
                return null;
            }
            this.treeVersion = int.Parse(match.Groups[1].Value);
            // Versions above the current one, below 10, or exactly 13 are rejected with code -3.
            // For example, "TreeV012" parses as 12 and passes, while "TreeV013" is rejected.
            if (this.treeVersion > CURRENT_TREE_VERSION) {
                error = new FError(GetErrorDomain(), -3, "invalid Tree version: " + this.treeVersion);
                return null;
            }
            if (this.treeVersion < 10) {
                error = new FError(GetErrorDomain(), -3, "invalid Tree version: " + this.treeVersion);
                return null;
            }
            if (this.treeVersion == 13) {
                error = new FError(GetErrorDomain(), -3, "invalid Tree version: " + this.treeVersion);
                return null;
            }

            // Versions 10 and 11 store no compression information, so both keys default to no
            // compression.
            BlobKey.BlobKeyCompressionType xattrsCompression = BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
            BlobKey.BlobKeyCompressionType aclCompression = BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
            // Versions 12 to 18 store two booleans, mapped to compression type 1 when true and 0
            // otherwise.
            if (this.treeVersion >= 12 && this.treeVersion <= 18) {
                bool xattrsCompressed = false;
                bool aclCompressed = false;
                if (!BooleanIO.Read(ref xattrsCompressed, theStream, ref error)) {
                    return null;
                }
                if (!BooleanIO.Read(ref aclCompressed, theStream, ref error)) {
                    return null;
                }
                xattrsCompression = (BlobKey.BlobKeyCompressionType)(xattrsCompressed ? 1 : 0);
                aclCompression = (BlobKey.BlobKeyCompressionType)(aclCompressed ? 1 : 0);
            }
            // From version 19 on, the raw uint32 values are cast straight to the compression enum,
            // matching what WriteToStream writes.
            if (this.treeVersion >= 19) {
                uint xattrsCompressionType = 0;
                uint aclCompressionType = 0;
                if (!IntegerIO.ReadUInt32(ref xattrsCompressionType, theStream, ref error) || !IntegerIO.ReadUInt32(ref aclCompressionType, theStream, ref error)) {
                    return null;
                }
                xattrsCompression = (BlobKey.BlobKeyCompressionType)xattrsCompressionType;
                aclCompression = (BlobKey.BlobKeyCompressionType)aclCompressionType;
            }

            // Both blob key reads depend on the compression values chosen above, so they must come
            // after that block.
            if (!BlobKeyIO.Read(ref xattrsBlobKey, theStream, this.treeVersion, xattrsCompression, ref error)) {
                return null;
            }
            ulong xattrsSize = 0;
            if (!IntegerIO.ReadUInt64(ref xattrsSize, theStream, ref error)) {
                return null;
            }
            this.xattrsSize = xattrsSize;
            if (!BlobKeyIO.Read(ref aclBlobKey, theStream, this.treeVersion, aclCompression, ref error)) {
                return null;
            }
            uint uid = 0;
            if (!IntegerIO.ReadUInt32(ref uid, theStream, ref error)) {
                return null;
            }
            this.uid = (int)uid;
            uint gid = 0;
            if (!IntegerIO.ReadUInt32(ref gid, theStream, ref error)) {
                return null;
            }
            this.gid = (int)gid;
            uint mode = 0;
            if (!IntegerIO.ReadUInt32(ref mode, theStream, ref error)) {
                return null;
            }
            this.mode = (int)mode;
            ulong mtimeSec = 0;
            if (!IntegerIO.ReadUInt64(ref mtimeSec, theStream, ref error)) {
                return null;
            }
            this.mtime_sec = (long)mtimeSec;
            ulong mtimeNsec = 0;
            if (!IntegerIO.ReadUInt64(ref mtimeNsec, theStream, ref error)) {
                return null;
            }
            this.mtime_nsec = (long)mtimeNsec;
            ulong flags = 0;
            if (!IntegerIO.ReadUInt64(ref flags, theStream, ref error)) {
                return null;
            }
            this.flags = (long)flags;
            uint finderFlags = 0;
            if (!IntegerIO.ReadUInt32(ref finderFlags, theStream, ref error)) {
                return null;
            }
            this.finderFlags = (int)finderFlags;
            uint extendedFinderFlags = 0;
            if (!IntegerIO.ReadUInt32(ref extendedFinderFlags, theStream, ref error)) {
                return null;
            }
            this.extendedFinderFlags = (int)extendedFinderFlags;
            uint stDev = 0;
            if (!IntegerIO.ReadUInt32(ref stDev, theStream, ref error)) {
                return null;
            }
            this.st_dev = (int)stDev;
            uint stIno = 0;
            if (!IntegerIO.ReadUInt32(ref stIno, theStream, ref error)) {
                return null;
            }
            this.st_ino = (int)stIno;
            uint stNlink = 0;
            if (!IntegerIO.ReadUInt32(ref stNlink, theStream, ref error)) {
                return null;
            }
            this.st_nlink = (int)stNlink;
            uint stRdev = 0;
            if (!IntegerIO.ReadUInt32(ref stRdev, theStream, ref error)) {
                return null;
            }
            this.st_rdev = (int)stRdev;
            ulong ctimeSec = 0;
            if (!IntegerIO.ReadUInt64(ref ctimeSec, theStream, ref error)) {
                return null;
            }
            this.ctime_sec = (long)ctimeSec;
            ulong ctimeNsec = 0;
            if (!IntegerIO.ReadUInt64(ref ctimeNsec, theStream, ref error)) {
                return null;
            }
            this.ctime_nsec = (long)ctimeNsec;
            ulong stBlocks = 0;
            if (!IntegerIO.ReadUInt64(ref stBlocks, theStream, ref error)) {
                return null;
            }
            this.st_blocks = (long)stBlocks;
            // Reads directly into the field, since st_blksize is already unsigned.
            if (!IntegerIO.ReadUInt32(ref this.st_blksize, theStream, ref error)) {
                return null;
            }
            // Versions 11 to 16 carry an extra uint64 here, which is read only to advance past it
            // and then discarded.
            if (this.treeVersion >= 11 && this.treeVersion <= 16) {
                ulong unusedValue = 0;
                if (!IntegerIO.ReadUInt64(ref unusedValue, theStream, ref error)) {
                    return null;
                }
            }

            // Creation time exists from version 15 on; older trees keep createTime at 0.
            if (this.treeVersion >= 15) {
                ulong createTimeSec = 0;
                if (!IntegerIO.ReadUInt64(ref createTimeSec, theStream, ref error)) {
                    return null;
                }
                this.createTime_sec = (long)createTimeSec;
                ulong createTimeNsec = 0;
                if (!IntegerIO.ReadUInt64(ref createTimeNsec, theStream, ref error)) {
                    return null;
                }
                this.createTime_nsec = (long)createTimeNsec;
            }

            // The missing-child section exists from version 18 on. Each entry is a name followed
            // by a Node parsed with this tree's version.
            if (this.treeVersion >= 18) {
                uint childCount = (uint)0;
                if (!IntegerIO.ReadUInt32(ref childCount, theStream, ref error)) {
                    return null;
                }
                for (uint i = 0; i < childCount; i++) {
                    string name = null;
                    if (!StringIO.Read(ref name, theStream, ref error)) {
                        return null;
                    }
                    Node child = Node.NewNode(theStream, this.treeVersion, ref error);
                    if (child == null) {
                        return null;
                    }
                    // Add throws ArgumentException on a repeated name instead of returning an
                    // error, since init has no exception handling.
                    missingNodes.Add(name, child);
                }
            }

            // Every version ends with the present children, each a name followed by a Node.
            uint nodecount = (uint)0;
            if (!IntegerIO.ReadUInt32(ref nodecount, theStream, ref error)) {
                return null;
            }
            for (uint i2 = 0; i2 < nodecount; i2++) {
                string name2 = null;
                if (!StringIO.Read(ref name2, theStream, ref error)) {
                    return null;
                }
                Node child2 = Node.NewNode(theStream, this.treeVersion, ref error);
                if (child2 == null) {
                    return null;
                }
                nodes.Add(name2, child2);
            }
            return this;
        }
    }
}
