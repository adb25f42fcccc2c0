/*
 * Holds one entry of a stored tree, either a file or a reference to a subtree, together with its
 * POSIX and Finder metadata, and reads and writes it in a versioned binary layout. NewNode builds
 * one from a stream through Init, which accepts several older layouts of the compression fields
 * and of the extra blob keys. WriteToStream writes only the layout used from version 19 onward and
 * does not write the version itself. MTimeAndModeAndSizeMatchStat and CtimeMatchesStat compare
 * stored times with a live Stat at whole-second precision. Equals and GetHashCode let nodes be
 * compared by content.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Selrinor {
	public class Node {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The mode value these classes store for reparse points. MTimeAndModeAndSizeMatchStat
        /// expects exactly this value for a reparse point and 0 otherwise.
        /// </summary>
        public const int S_IFLNK = 120000;
        public const int S_IFREG = 100000;
        
        /// <summary>
        /// Chooses which stream layout Init reads. Nodes built in memory use 22.
        /// </summary>
        protected int treeVersion;
        protected bool isTree;
        protected bool treeContainsMissingItems;
        protected System.UInt64 uncompressedDataSize;
        /// <summary>
        /// For tree nodes this holds the subtree's key at index 0. For file nodes it holds the data
        /// keys in order, and WriteToStream records one compression type for all of them, taken
        /// from the first key.
        /// </summary>
        protected System.Collections.Generic.List<BlobKey> dataBlobKeys;
        protected BlobKey xattrsBlobKey;
        protected System.UInt64 xattrsSize;
        protected BlobKey aclBlobKey;
        protected int uid;
        protected int gid;
        protected int mode;
        protected long mtime_sec;
        protected long mtime_nsec;
        protected long flags;
        protected int finderFlags;
        protected int extendedFinderFlags;
        protected string finderFileType;
        protected string finderFileCreator;
        protected bool isFileExtensionHidden;
        protected int st_dev;
        protected int st_ino;
        protected System.UInt32 st_nlink;
        protected int st_rdev;
        protected long ctime_sec;
        protected long ctime_nsec;
        protected long createTime_sec;
        protected long createTime_nsec;
        protected long st_blocks;
        protected System.UInt32 st_blksize;
		
		/// <summary>
		/// Returns null when any read fails. The same error reference is handed to every read
		/// helper so the caller can see why.
		/// </summary>
		public static Node NewNode(Stream stream, int theTreeVersion, ref FError error) {
			Node node = new Node();
			return node.Init(stream, theTreeVersion, ref error);
		}
		
		/// <summary>
		/// For a non-reparse entry, mode stays 0, which is the value MTimeAndModeAndSizeMatchStat
		/// expects for such entries. A failed time conversion is logged and leaves that seconds
		/// field at 0.
		/// </summary>
		public Node(System.Collections.Generic.List<BlobKey> theDataBlobKeys, Stat theStat) {
			this.treeVersion = 22;
			this.isTree = false;
			this.uncompressedDataSize = theStat.Length;
			this.dataBlobKeys = theDataBlobKeys;
			try {
				this.mtime_sec = (long)Dates.TimeIntervalSince1970(theStat.LastWriteTimeUtc);
			} catch (Exception e) {
                log.Error("failed to get last write time for " + theStat.Name + ": " + e);
			}
			this.mtime_nsec = 0;
			try {
				this.ctime_sec = (long)Dates.TimeIntervalSince1970(theStat.CreationTimeUtc);
			} catch (Exception e) {
                log.Error("failed to get last write time for " + theStat.Name + ": " + e);

			}
			this.ctime_nsec = 0;
			if (theStat.IsReparsePoint) {
				this.mode = S_IFLNK;
			}
		}

        public int TreeVersion {
            get {
                return this.treeVersion;
            }
        }
		
		public bool IsTree {
			get {
				return this.isTree;
			}
		}
		
		/// <summary>
		/// Returns null for file nodes. For tree nodes it assumes the list has at least one key,
		/// and an empty list makes the indexer throw.
		/// </summary>
		public BlobKey TreeBlobKey {
			get {
				if (this.IsTree) {
					return this.dataBlobKeys[0];
				}
				return null;
			}
		}
		
		public bool TreeContainsMissingItems {
			get {
				return this.treeContainsMissingItems;
			}
		}
		
		public ulong UncompressedDataSize {
			get {
				return this.uncompressedDataSize;
			}
		}
		
		public System.Collections.Generic.List<BlobKey> DataBlobKeys {
			get {
				return this.dataBlobKeys;
			}
		}
		
		public BlobKey XAttrsBlobKey {
			get {
				return this.xattrsBlobKey;
			}
		}
		
		public ulong XattrsSize {
			get {
				return this.xattrsSize;
			}
		}
		
		public BlobKey AclBlobKey {
			get {
				return this.aclBlobKey;
			}
		}
		
		public int Uid {
			get {
				return this.uid;
			}
		}
		
		public int Gid {
			get {
				return this.gid;
			}
		}
		
		public int Mode {
			get {
				return this.mode;
			}
		}
		
		public long Mtime_sec {
			get {
				return this.mtime_sec;
			}
		}
		
		public long Mtime_nsec {
			get {
				return this.mtime_nsec;
			}
		}

		public long Flags {
			get {
				return this.flags;
			}
		}
		
		public int FinderFlags {
			get {
				return this.finderFlags;
			}
		}
		
		public int ExtendedFinderFlags {
			get {
				return this.extendedFinderFlags;
			}
		}
		
		public string FinderFileType {
			get {
				return this.finderFileType;
			}
		}
		
		public string FinderFileCreator {
			get {
				return this.finderFileCreator;
			}
		}
		
		public bool IsFileExtensionHidden {
			get {
				return this.isFileExtensionHidden;
			}
		}
		
		public int St_dev {
			get {
				return this.st_dev;
			}
		}
		
		public int St_ino {
			get {
				return this.st_ino;
			}
		}
		
		public uint St_nlink {
			get {
				return this.st_nlink;
			}
		}
		
		public int St_rdev {
			get {
				return this.st_rdev;
			}
		}
		
		public long Ctime_sec {
			get {
				return this.ctime_sec;
			}
		}
		
		public long Ctime_nsec {
			get {
				return this.ctime_nsec;
			}
		}
		
		public long CreateTime_sec {
			get {
				return this.createTime_sec;
			}
		}
		
		public long CreateTime_nsec {
			get {
				return this.createTime_nsec;
			}
		}
		
		public long St_blocks {
			get {
				return this.st_blocks;
			}
		}
		
		public uint St_blksize {
			get {
				return this.st_blksize;
			}
		}

        /// <summary>
        /// Adds the nanoseconds as a fraction before truncating. For example, mtime_sec 1000 with
        /// mtime_nsec 999999999 gives 1000.999999999, which truncates to 1000 and matches a Stat
        /// whose last write time is anywhere within second 1000.
        /// </summary>
        public bool MTimeAndModeAndSizeMatchStat(Stat info) {
            long my_mtime = (long)(this.mtime_sec + this.Mtime_nsec / 1000000000.0);
            long their_mtime = (long)Dates.TimeIntervalSince1970(info.LastWriteTimeUtc);
            // The expected mode is S_IFLNK for reparse points and 0 otherwise, so a node whose
            // mode holds any other value never matches.
            int mode = (info.IsReparsePoint ? Node.S_IFLNK : 0);
            return their_mtime == my_mtime && this.uncompressedDataSize == info.Length && this.mode == mode;
        }

        /// <summary>
        /// The stored ctime is truncated to whole seconds the same way, then compared with the
        /// Stat's CreationTimeUtc.
        /// </summary>
        public bool CtimeMatchesStat(Stat info) {
            long my_ctime = (long)(this.Ctime_sec + this.Ctime_nsec / 1000000000.0);
            // Unlike the mtime check, neither mode nor size plays a part here.
            long their_ctime = (long)Dates.TimeIntervalSince1970(info.CreationTimeUtc);
            return their_ctime == my_ctime;
        }

        /// <summary>
        /// The write order must mirror what Init reads for version 19 and later: three uint32
        /// compression types, then the key count and keys, with no extra blob keys. Signed fields
        /// are cast to unsigned, and in the default unchecked context Init's casts back restore
        /// them; for example, uid -2 is written as 4294967294 and read back as -2.
        /// </summary>
        public void WriteToStream(MemoryStream stream) {
            BooleanIO.Write(this.isTree, stream);
            BooleanIO.Write(this.treeContainsMissingItems, stream);
            // An empty key list records no compression. Otherwise the first key's type is written,
            // and Init applies that single type to every data key it reads back.
            IntegerIO.WriteUInt32((uint)(this.dataBlobKeys.Count == 0 ? BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone : this.dataBlobKeys[0].CompressionType), stream);
            // A missing xattrs or ACL key is recorded as uncompressed.
            IntegerIO.WriteUInt32((uint)(this.xattrsBlobKey != null ? this.xattrsBlobKey.CompressionType : BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone), stream);
            IntegerIO.WriteUInt32((uint)(this.aclBlobKey != null ? this.aclBlobKey.CompressionType : BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone), stream);
            // The count comes before the keys so the reader knows how many to read.
            IntegerIO.WriteUInt32((uint)this.dataBlobKeys.Count, stream);
            foreach (BlobKey dataBlobKey in this.dataBlobKeys) {
                BlobKeyIO.Write(dataBlobKey, stream);
            }
            IntegerIO.WriteUInt64(this.uncompressedDataSize, stream);
            BlobKeyIO.Write(this.xattrsBlobKey, stream);
            IntegerIO.WriteUInt64(this.xattrsSize, stream);
            BlobKeyIO.Write(this.aclBlobKey, stream);
            IntegerIO.WriteUInt32((uint)this.uid, stream);
            IntegerIO.WriteUInt32((uint)this.gid, stream);
            IntegerIO.WriteUInt32((uint)this.mode, stream);
            IntegerIO.WriteUInt64((ulong)this.mtime_sec, stream);
            IntegerIO.WriteUInt64((ulong)this.mtime_nsec, stream);
            IntegerIO.WriteUInt64((ulong)this.flags, stream);
            IntegerIO.WriteUInt32((uint)this.finderFlags, stream);
            IntegerIO.WriteUInt32((uint)this.extendedFinderFlags, stream);
            StringIO.Write(this.finderFileType, stream);
            StringIO.Write(this.finderFileCreator, stream);
            BooleanIO.Write(this.isFileExtensionHidden, stream);
            IntegerIO.WriteUInt32((uint)this.st_dev, stream);
            IntegerIO.WriteUInt32((uint)this.st_ino, stream);
            IntegerIO.WriteUInt32(this.st_nlink, stream);
            IntegerIO.WriteUInt32((uint)this.st_rdev, stream);
            IntegerIO.WriteUInt64((ulong)this.ctime_sec, stream);
            IntegerIO.WriteUInt64((ulong)this.ctime_nsec, stream);
            IntegerIO.WriteUInt64((ulong)this.createTime_sec, stream);
            IntegerIO.WriteUInt64((ulong)this.createTime_nsec, stream);
            IntegerIO.WriteUInt64((ulong)this.st_blocks, stream);
            IntegerIO.WriteUInt32(this.st_blksize, stream);
        }

		/// <summary>
		/// Compares the fields in turn and stops at the first difference. isTree,
		/// treeContainsMissingItems, mode and isFileExtensionHidden are not among the fields
		/// compared.
		/// </summary>
		public override bool Equals(object obj) {
			Node another = obj as Node;
			if (another == null) {
				return false;
			}
			if (treeVersion != another.treeVersion) {
				return false;
			}
			if (this.uncompressedDataSize != another.uncompressedDataSize) {
				return false;
			}
			// Element-wise and order-sensitive, using each BlobKey's own equality, so the same
			// keys in a different order count as different.
			if (! this.dataBlobKeys.SequenceEqual(another.dataBlobKeys)) {
				return false;
			}
			if (! Objects.AreEqual(this.xattrsBlobKey, another.xattrsBlobKey)) {
				return false;
			}
			if (this.xattrsSize != another.xattrsSize) {
				return false;
			}
			if (! Objects.AreEqual(this.aclBlobKey, another.aclBlobKey)) {
				return false;
			}
			if (this.uid != another.uid) {
				return false;
			}
			if (this.gid != another.gid) {
				return false;
			}
			if (this.mtime_sec != another.mtime_sec) {
				return false;
			}
			if (this.mtime_nsec != another.mtime_nsec) {
				return false;
			}
			if (this.flags != another.flags) {
				return false;
			}
			if (this.finderFlags != another.finderFlags) {
				return false;
			}
			if (this.extendedFinderFlags != another.extendedFinderFlags) {
				return false;
			}
			if (! Objects.AreEqual(this.finderFileType, another.finderFileType)) {
				return false;
			}
			if (! Objects.AreEqual(this.finderFileCreator, another.finderFileCreator)) {
				return false;
			}
			if (this.st_dev != another.st_dev) {
				return false;
			}
			if (this.st_ino != another.st_ino) {
				return false;
			}
			if (this.st_nlink != another.st_nlink) {
				return false;
			}
			if (this.st_rdev != another.st_rdev) {
				return false;
			}
			if (this.ctime_sec != another.ctime_sec) {
				return false;
			}
			if (this.ctime_nsec != another.ctime_nsec) {
				return false;
			}
			if (this.createTime_sec != another.createTime_sec) {
				return false;
			}
			if (this.createTime_nsec != another.createTime_nsec) {
				return false;
			}
			if (this.st_blocks != another.st_blocks) {
				return false;
			}
			if (this.st_blksize != another.st_blksize) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Uses only treeVersion and size, both of which Equals compares, so equal nodes always get
		/// equal hashes. For example, version 22 with size 10 gives 22 + 10 = 32. The int addition
		/// wraps on overflow.
		/// </summary>
		public override int GetHashCode() {
			return treeVersion + uncompressedDataSize.GetHashCode();
		}
		
		/// <summary>
		/// Leaves every field at its default and is used by NewNode before Init fills the fields,
		/// and by subclasses that set fields themselves.
		/// </summary>
		protected Node() {
		}
		
		/// <summary>
		/// Reads the fields in a fixed order that depends on the version. The first failed read
		/// returns null and the partly filled node is discarded.
		/// </summary>
		private Node Init(Stream theStream, int theTreeVersion, ref FError error) {
			this.treeVersion = theTreeVersion;
			this.dataBlobKeys = new System.Collections.Generic.List<BlobKey>();
			if (! BooleanIO.Read(ref this.isTree, theStream, ref error)) {
				return null;
			}
			// The missing-items flag exists only from version 18 on, and older versions leave it
			// false.
			if (theTreeVersion >= 18 && ! BooleanIO.Read(ref this.treeContainsMissingItems, theStream, ref error)) {
				return null;
			}
			BlobKey.BlobKeyCompressionType dataBlobsCompressionType = BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
			BlobKey.BlobKeyCompressionType xattrsBlobCompressionType = BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
			BlobKey.BlobKeyCompressionType aclBlobCompressionType = BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
			// Versions 12 through 18 store three booleans, where true means Gzip. Before version
			// 12 nothing is stored and all three types stay None.
			if (this.treeVersion >= 12 && this.treeVersion <= 18) {
				bool isDataCompressed = false;
				bool isXAttrsCompressed = false;
				bool isAclCompressed = false;
				if (! BooleanIO.Read(ref isDataCompressed, theStream, ref error)) {
					return null;
				}
				if (! BooleanIO.Read(ref isXAttrsCompressed, theStream, ref error)) {
					return null;
				}
				if (! BooleanIO.Read(ref isAclCompressed, theStream, ref error)) {
					return null;
				}
				dataBlobsCompressionType = isDataCompressed ? BlobKey.BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
				xattrsBlobCompressionType = isXAttrsCompressed ? BlobKey.BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
				aclBlobCompressionType = isAclCompressed ? BlobKey.BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
			}
			// From version 19 on, the raw uint32 values are cast straight to the enum without
			// checking the range.
			if (this.treeVersion >= 19) {
				uint theDataBlobsCompressionType = 0;
				uint theXattrsBlobCompressionType = 0;
				uint theAclBlobCompressionType = 0;
				if (!IntegerIO.ReadUInt32(ref theDataBlobsCompressionType, theStream, ref error)
				    || !IntegerIO.ReadUInt32(ref theXattrsBlobCompressionType, theStream, ref error)
				    || !IntegerIO.ReadUInt32(ref theAclBlobCompressionType, theStream, ref error)) {
					return null;
				}
				dataBlobsCompressionType = (BlobKey.BlobKeyCompressionType)theDataBlobsCompressionType;
				xattrsBlobCompressionType = (BlobKey.BlobKeyCompressionType)theXattrsBlobCompressionType;
				aclBlobCompressionType = (BlobKey.BlobKeyCompressionType)theAclBlobCompressionType;
			}
			
			uint dataBlobKeysCount = 0;
			if (! IntegerIO.ReadUInt32(ref dataBlobKeysCount, theStream, ref error)) {
				return null;
			}
			// Keys that read back as null are skipped, so the list can end up shorter than the
			// stored count.
			for (uint i = 0; i < dataBlobKeysCount; i++) {
				BlobKey dataBlobKey = null;
				if (! BlobKeyIO.Read(ref dataBlobKey, theStream, theTreeVersion, dataBlobsCompressionType, ref error)) {
					return null;
				}
				if (dataBlobKey != null) {
					this.dataBlobKeys.Add(dataBlobKey);
				}
			}
			if (! IntegerIO.ReadUInt64(ref this.uncompressedDataSize, theStream, ref error)) {
				return null;
			}
			// Versions before 18 carry two more blob keys after the size. Both are read into a
			// throwaway variable only to move the stream past them.
			if (theTreeVersion < 18) {
				BlobKey compressedDataBlobKey = null;
				if (! BlobKeyIO.Read(ref compressedDataBlobKey, theStream, theTreeVersion, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error)) {
					return null;
				}
				if (! BlobKeyIO.Read(ref compressedDataBlobKey, theStream, theTreeVersion, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error)) {
					return null;
				}
			}
			// The xattrs and ACL keys each use the compression type read for them above, not the
			// data type.
			if (! BlobKeyIO.Read(ref this.xattrsBlobKey, theStream, this.treeVersion, xattrsBlobCompressionType, ref error)) {
				return null;
			}
			if (! IntegerIO.ReadUInt64(ref this.xattrsSize, theStream, ref error)) {
				return null;
			}
			if (! BlobKeyIO.Read(ref this.aclBlobKey, theStream, this.treeVersion, aclBlobCompressionType, ref error)) {
				return null;
			}
			// Values stored unsigned are cast back to the signed fields, so 4294967294 becomes -2.
			uint theUid = 0;
			if (! IntegerIO.ReadUInt32(ref theUid, theStream, ref error)) {
				return null;
			}
			this.uid = (int)theUid;
			uint theGid = 0;
			if (! IntegerIO.ReadUInt32(ref theGid, theStream, ref error)) {
				return null;
			}
			this.gid = (int)theGid;
            uint theMode = 0;
            if (! IntegerIO.ReadUInt32(ref theMode, theStream, ref error)) {
                return null;
            }
			this.mode = (int)theMode;
            ulong theMtime_sec = 0;
			if (! IntegerIO.ReadUInt64(ref theMtime_sec, theStream, ref error)) {
				return null;
			}
			this.mtime_sec = (long)theMtime_sec;
			ulong theMtime_nsec = 0;
			if (! IntegerIO.ReadUInt64(ref theMtime_nsec, theStream, ref error)) {
				return null;
			}
			this.mtime_nsec = (long)theMtime_nsec;
			ulong theFlags = 0;
			if (! IntegerIO.ReadUInt64(ref theFlags, theStream, ref error)) {
				return null;
			}
			this.flags = (long)theFlags;
			uint theFinderFlags = 0;
			if (! IntegerIO.ReadUInt32(ref theFinderFlags, theStream, ref error)) {
				return null;
			}
			this.finderFlags = (int)theFinderFlags;
			uint theExtendedFinderFlags = 0;
			if (! IntegerIO.ReadUInt32(ref theExtendedFinderFlags, theStream, ref error)) {
				return null;
			}
			this.extendedFinderFlags = (int)theExtendedFinderFlags;
			if (! StringIO.Read(ref this.finderFileType, theStream, ref error)) {
				return null;
			}
			if (! StringIO.Read(ref this.finderFileCreator, theStream, ref error)) {
				return null;
			}
			if (! BooleanIO.Read(ref this.isFileExtensionHidden, theStream, ref error)) {
				return null;
			}
			uint theSt_dev = 0;
			if (! IntegerIO.ReadUInt32(ref theSt_dev, theStream, ref error)) {
				return null;
			}
			this.st_dev = (int)theSt_dev;
			uint theSt_ino = 0;
			if (! IntegerIO.ReadUInt32(ref theSt_ino, theStream, ref error)) {
				return null;
			}
			this.st_ino = (int)theSt_ino;
			// st_nlink and st_blksize are already unsigned fields, so they are read directly with
			// no cast.
			if (! IntegerIO.ReadUInt32(ref this.st_nlink, theStream, ref error)) {
				return null;
			}
			uint theSt_rdev = 0;
			if (! IntegerIO.ReadUInt32(ref theSt_rdev, theStream, ref error)) {
				return null;
			}
			this.st_rdev = (int)theSt_rdev;
			ulong theCtime_sec = 0;
			if (! IntegerIO.ReadUInt64(ref theCtime_sec, theStream, ref error)) {
				return null;
			}
			this.ctime_sec = (long)theCtime_sec;
			ulong theCtime_nsec = 0;
			if (! IntegerIO.ReadUInt64(ref theCtime_nsec, theStream, ref error)) {
				return null;
			}
			this.ctime_nsec = (long)theCtime_nsec;
			ulong theCreateTime_sec = 0;
			if (! IntegerIO.ReadUInt64(ref theCreateTime_sec, theStream, ref error)) {
				return null;
			}
			this.createTime_sec = (long)theCreateTime_sec;
			ulong theCreateTime_nsec = 0;
			if (! IntegerIO.ReadUInt64(ref theCreateTime_nsec, theStream, ref error)) {
				return null;
			}
			this.createTime_nsec = (long)theCreateTime_nsec;
			ulong theSt_blocks = 0;
			if (! IntegerIO.ReadUInt64(ref theSt_blocks, theStream, ref error)) {
				return null;
			}
			this.st_blocks = (long)theSt_blocks;
			if (! IntegerIO.ReadUInt32(ref this.st_blksize, theStream, ref error)) {
				return null;
			}
			// A key without a SHA1 is turned into null, so a missing key is always null
			// afterwards. WriteToStream's null checks and Equals rely on that form.
			if (this.xattrsBlobKey != null && this.xattrsBlobKey.SHA1 == null) {
				this.xattrsBlobKey = null;
			}
			if (this.aclBlobKey != null && this.aclBlobKey.SHA1 == null) {
				this.aclBlobKey = null;
			}
			return this;
		}
	}
}
