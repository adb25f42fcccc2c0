/*
 * Models one entry of a tree: its metadata plus the blob keys that hold its data, extended
 * attributes and ACL. Nodes come from three places: New parses the binary form with a layout
 * chosen by tree version, the public constructor builds a non-tree node from a Stat, and
 * NewWithBrowseJSON rebuilds a slim node from a browse array. WriteToStream emits the binary form,
 * WriteBrowseJSON emits the browse array with a SHA-1 digest of the metadata, and ToJSON gives a
 * dictionary view. Equals compares stored digests when both nodes carry one and otherwise walks
 * the fields, while MTimeAndSizeMatchStat and CtimeMatchesStat check a node against current file
 * info.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BlobKeyCompressionType = Selrinor.BlobKey.BlobKeyCompressionType;

namespace Selrinor
{
    /// <summary>
    /// Every field is protected and exposed read-only; within this class, values are assigned only
    /// by the constructors, Init and NewWithBrowseJSON.
    /// </summary>
    public class Arq5Node
    {
        /// <summary>
        /// Parses a node from the binary form. theTreeVersion decides which optional fields Init
        /// expects, and the result is null as soon as any read fails, so callers must check for
        /// null before use.
        /// </summary>
        public static Arq5Node New(Stream stream, int theTreeVersion, ref FError error)
        {
            var node = new Arq5Node();
            return node.Init(stream, theTreeVersion, ref error);
        }

        public Arq5Node(List<BlobKey> theDataBlobKeys, Stat theStat)
        {
            // A node built from a Stat is always a version-4 non-tree node; uid, gid, mode, flags
            // and the createTime fields are left at zero.
            this.treeVersion = 4;
            this.isTree = false;
            this.uncompressedDataSize = theStat.Length;
            this.dataBlobKeys = theDataBlobKeys;

            FError error = null;
            DateTime? dt = theStat.LastWriteTimeUtc;
            if (dt == null)
            {
                log.Error("failed to get last write time for " + theStat.Name + ": " + error.Description);
            }
            else
            {
                // Splits seconds into whole and fractional parts, e.g. 1500000000.25 gives
                // mtime_sec 1500000000 and mtime_nsec about 250000000, within double rounding.
                double timeIntervalSince1970 = Dates.TimeIntervalSince1970(dt.Value);
                this.mtime_sec = (long)timeIntervalSince1970;
                this.mtime_nsec = (long)((timeIntervalSince1970 - this.mtime_sec) * 1e9);
            }
            dt = theStat.CreationTimeUtc;
            // A missing creation time ends the constructor early, leaving ctime_sec and ctime_nsec
            // at zero while the mtime fields already set are kept.
            if (dt == null)
            {
                log.Error("failed to get creation time for " + theStat.Name + ": " + error.Description);
                return;
            }
            var ctimeIntervalSince1970 = Dates.TimeIntervalSince1970(dt.Value);
            this.ctime_sec = (long)ctimeIntervalSince1970;
            this.ctime_nsec = (long)((ctimeIntervalSince1970 - this.ctime_sec) * 1e9);
        }

        public int TreeVersion { get { return treeVersion; } }
        public bool IsTree { get { return isTree; } }
        /// <summary>
        /// For a tree node the first data key points to the child tree; a non-tree node reports
        /// null here.
        /// </summary>
        public BlobKey TreeBlobKey { get { return IsTree ? dataBlobKeys[0] : null; } }
        public bool TreeContainsMissingItems { get { return treeContainsMissingItems; } }
        public ulong UncompressedDataSize { get { return uncompressedDataSize; } }
        public List<BlobKey> DataBlobKeys { get { return dataBlobKeys; } }
        public BlobKey XAttrsBlobKey { get { return xattrsBlobKey; } }
        public ulong XattrsSize { get { return xattrsSize; } }
        public BlobKey AclBlobKey { get { return aclBlobKey; } }
        public int Uid { get { return uid; } }
        public int Gid { get { return gid; } }
        public int Mode { get { return mode; } }
        public long Mtime_sec { get { return mtime_sec; } }
        public long Mtime_nsec { get { return mtime_nsec; } }
        public long Flags { get { return flags; } }
        public int FinderFlags { get { return finderFlags; } }
        public int ExtendedFinderFlags { get { return extendedFinderFlags; } }
        public string FinderFileType { get { return finderFileType; } }
        public string FinderFileCreator { get { return finderFileCreator; } }
        public bool IsFileExtensionHidden { get { return isFileExtensionHidden; } }
        public int St_dev { get { return st_dev; } }
        public int St_ino { get { return st_ino; } }
        public uint St_nlink { get { return st_nlink; } }
        public int St_rdev { get { return st_rdev; } }
        public long Ctime_sec { get { return ctime_sec; } }
        public long Ctime_nsec { get { return ctime_nsec; } }
        public long CreateTime_sec { get { return createTime_sec; } }
        public long CreateTime_nsec { get { return createTime_nsec; } }
        public long St_blocks { get { return st_blocks; } }
        public uint St_blksize { get { return st_blksize; } }

        /// <summary>
        /// True only when the stored size equals the file's length and both modification times
        /// agree to the whole second.
        /// </summary>
        public bool MTimeAndSizeMatchStat(Stat info)
        {
            // The nanoseconds are added and the total is then truncated, so 1500000000 s plus
            // 750000000 ns becomes 1500000000 and matches a file time of 1500000000.2.
            long mtime = (long)(mtime_sec + Mtime_nsec / 1e9);
            FError error = null;
            DateTime? lwtUtc = info.LastWriteTimeUtc;
            if (lwtUtc == null)
            {
                log.Error("error getting last write time of " + info.Name + ": " + error.Description);
                return false;
            }
            // Both sides are truncated toward zero, so sub-second differences never cause a
            // mismatch, but a one-second difference does.
            return (long)Dates.TimeIntervalSince1970(lwtUtc.Value) == mtime && uncompressedDataSize == info.Length;
        }
        /// <summary>
        /// Compares the stored ctime with the file's creation time at whole-second resolution; a
        /// missing creation time counts as a mismatch.
        /// </summary>
        public bool CtimeMatchesStat(Stat info)
        {
            long ctime = (long)(Ctime_sec + Ctime_nsec / 1e9);
            FError error = null;
            DateTime? ctimeUtc = info.CreationTimeUtc;
            if (ctimeUtc == null)
            {
                log.Error("error getting creation time of " + info.Name + ": " + error.Description);
                return false;
            }
            return (long)Dates.TimeIntervalSince1970(ctimeUtc.Value) == ctime;
        }

        /// <summary>
        /// Writes fields in the order Init reads them for treeVersion 19 and above: the
        /// treeContainsMissingItems flag, three uint32 compression types, then no discarded legacy
        /// keys.
        /// </summary>
        public void WriteToStream(MemoryStream stream)
        {
            BooleanIO.Write(isTree, stream);
            BooleanIO.Write(treeContainsMissingItems, stream);
            // Only the first data key's compression type is written, and an empty list writes
            // None; Init applies that single type to every data key it reads back.
            IntegerIO.WriteUInt32((uint)(dataBlobKeys.Count == 0 ? BlobKeyCompressionType.BlobKeyCompressionNone : dataBlobKeys[0].CompressionType), stream);
            IntegerIO.WriteUInt32((uint)(xattrsBlobKey != null ? xattrsBlobKey.CompressionType : BlobKeyCompressionType.BlobKeyCompressionNone), stream);
            IntegerIO.WriteUInt32((uint)(aclBlobKey != null ? aclBlobKey.CompressionType : BlobKeyCompressionType.BlobKeyCompressionNone), stream);

            // The count precedes the keys so Init knows how many BlobKeyIO reads to run.
            IntegerIO.WriteUInt32((uint)dataBlobKeys.Count, stream);
            foreach (var key in dataBlobKeys)
            {
                BlobKeyIO.Write(key, stream);
            }

            IntegerIO.WriteUInt64(uncompressedDataSize, stream);
            // The xattrs key, its size and then the ACL key follow the data size, matching the
            // slots Init fills for versions 18 and up.
            BlobKeyIO.Write(xattrsBlobKey, stream);
            IntegerIO.WriteUInt64(xattrsSize, stream);
            BlobKeyIO.Write(aclBlobKey, stream);
            // Signed fields are written through unsigned casts and Init casts them back, so a uid
            // of -2 is stored as 4294967294 and read back as -2.
            IntegerIO.WriteUInt32((uint)uid, stream);
            IntegerIO.WriteUInt32((uint)gid, stream);
            IntegerIO.WriteUInt32((uint)mode, stream);
            IntegerIO.WriteUInt64((ulong)mtime_sec, stream);
            IntegerIO.WriteUInt64((ulong)mtime_nsec, stream);
            IntegerIO.WriteUInt64((ulong)flags, stream);
            IntegerIO.WriteUInt32((uint)finderFlags, stream);
            IntegerIO.WriteUInt32((uint)extendedFinderFlags, stream);
            StringIO.Write(finderFileType, stream);
            StringIO.Write(finderFileCreator, stream);
            BooleanIO.Write(isFileExtensionHidden, stream);
            IntegerIO.WriteUInt32((uint)st_dev, stream);
            IntegerIO.WriteUInt32((uint)st_ino, stream);
            IntegerIO.WriteUInt32((uint)st_nlink, stream);
            IntegerIO.WriteUInt32((uint)st_rdev, stream);
            IntegerIO.WriteUInt64((ulong)ctime_sec, stream);
            IntegerIO.WriteUInt64((ulong)ctime_nsec, stream);
            IntegerIO.WriteUInt64((ulong)createTime_sec, stream);
            IntegerIO.WriteUInt64((ulong)createTime_nsec, stream);
            IntegerIO.WriteUInt64((ulong)st_blocks, stream);
            IntegerIO.WriteUInt32(st_blksize, stream);
        }

        /// <summary>
        /// Emits a seven-element array: name, isTree, the tree key JSON or null, size, mtime
        /// seconds, mtime nanoseconds and the digest. NewWithBrowseJSON reads these positions back
        /// by index, so their order must not change.
        /// </summary>
        public void WriteBrowseJSON(string theName, JsonWriter theWriter)
        {
            theWriter.WriteStartArray();
            theWriter.WriteValue(theName);
            theWriter.WriteValue(isTree);
            if (isTree)
            {
                // The tree key goes in as a nested JSON object built from its ToJSON dictionary
                // rather than as a plain value.
                Newtonsoft.Json.JsonSerializer.CreateDefault().Serialize(theWriter, TreeBlobKey.ToJSON());
            }
            else
            {
                theWriter.WriteNull();
            }
            theWriter.WriteValue(uncompressedDataSize);
            theWriter.WriteValue(mtime_sec);
            theWriter.WriteValue(mtime_nsec);
            // The digest is recomputed on every call from the current fields; it is not cached in
            // browseDigest.
            theWriter.WriteValue(BrowseDigest());
            theWriter.WriteEndArray();
        }

        /// <summary>
        /// Rebuilds a node from a WriteBrowseJSON array. Index 0, the name, is ignored. Only the
        /// tree flag, tree key, size, mtime and digest are restored; every other field stays at its
        /// default, including treeVersion 0.
        /// </summary>
        public static Arq5Node NewWithBrowseJSON(JArray theJSON)
        {
            var node = new Arq5Node();

            node.isTree = theJSON[1].Value<bool>();
            // A tree node gets exactly one key, the tree key, so TreeBlobKey works on the result;
            // a non-tree node gets an empty list.
            node.dataBlobKeys = new List<BlobKey>(node.isTree ? 1 : 0);
            if (node.isTree)
            {
                node.dataBlobKeys.Add(new BlobKey(theJSON[2]));
            }

            node.uncompressedDataSize = theJSON[3].Value<ulong>();
            node.mtime_sec = theJSON[4].Value<long>();
            node.mtime_nsec = theJSON[5].Value<long>();

            // Keeping the digest lets Equals compare this slim node with another node from a
            // browse array, even though most of its fields are zero.
            node.browseDigest = theJSON[6].Value<string>();

            return node;
        }

        /// <summary>
        /// The xattrs key, ACL key, finder type and creator are left out entirely when null rather
        /// than written as null values. browseDigest is never included.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            var ret = new Dictionary<string, object> {
                { "isTree", isTree },
                { "treeContainsMissingItems", treeContainsMissingItems },
            };

            var dataBlobKeyJSONs = new List<Dictionary<string, object>>();
            foreach (var key in dataBlobKeys)
            {
                dataBlobKeyJSONs.Add(key.ToJSON());
            }
            ret.Add("dataBlobKeys", dataBlobKeyJSONs);
            ret.Add("uncompressedDataSize", uncompressedDataSize);
            if (xattrsBlobKey != null)
            {
                ret.Add("xattrsBlobKey", xattrsBlobKey.ToJSON());
            }
            ret.Add("xattrsSize", xattrsSize);
            if (aclBlobKey != null)
            {
                ret.Add("aclBlobKey", aclBlobKey.ToJSON());
            }
            ret.Add("uid", uid);
            ret.Add("gid", gid);
            ret.Add("mode", mode);
            ret.Add("mtime_sec", mtime_sec);
            ret.Add("mtime_nsec", mtime_nsec);
            ret.Add("flags", flags);
            ret.Add("finderFlags", finderFlags);
            ret.Add("extendedFinderFlags", extendedFinderFlags);
            if (finderFileType != null)
            {
                ret.Add("finderFileType", finderFileType);
            }
            if (finderFileCreator != null)
            {
                ret.Add("finderFileCreator", finderFileCreator);
            }
            ret.Add("isFileExtensionHidden", isFileExtensionHidden);
            ret.Add("st_dev", st_dev);
            ret.Add("treeVersion", treeVersion);
            ret.Add("st_rdev", st_rdev);
            ret.Add("ctime_sec", ctime_sec);
            ret.Add("ctime_nsec", ctime_nsec);
            ret.Add("createTime_sec", createTime_sec);
            ret.Add("createTime_nsec", createTime_nsec);
            ret.Add("st_nlink", st_nlink);
            ret.Add("st_ino", st_ino);
            ret.Add("st_blocks", st_blocks);
            ret.Add("st_blksize", st_blksize);

            return ret;
        }

        /// <summary>
        /// Two paths: if both nodes hold a digest only the digests are compared, otherwise the
        /// fields are compared one by one.
        /// </summary>
        public override bool Equals(object obj)
        {
            Arq5Node other = obj as Arq5Node;
            if (other == null)
            {
                return false;
            }

            // In this class only NewWithBrowseJSON sets browseDigest, so this shortcut applies
            // when both nodes came from browse arrays.
            if (browseDigest != null && other.browseDigest != null)
            {
                return browseDigest == other.browseDigest;
            }

            // The field walk does not compare isTree, treeContainsMissingItems, mode or
            // isFileExtensionHidden.
            if (treeVersion != other.treeVersion)
            {
                return false;
            }

            if (uncompressedDataSize != other.uncompressedDataSize)
            {
                return false;
            }
            // Order matters here: SequenceEqual pairs keys by position using BlobKey equality, so
            // the same keys in another order are unequal.
            if (!dataBlobKeys.SequenceEqual(other.dataBlobKeys))
            {
                return false;
            }
            // The optional keys and strings, which may be null, are compared through
            // Objects.AreEqual rather than through a direct Equals call.
            if (!Objects.AreEqual(xattrsBlobKey, other.xattrsBlobKey))
            {
                return false;
            }
            if (xattrsSize != other.xattrsSize)
            {
                return false;
            }
            if (!Objects.AreEqual(aclBlobKey, other.aclBlobKey))
            {
                return false;
            }

            if (uid != other.uid)
            {
                return false;
            }
            if (gid != other.gid)
            {
                return false;
            }
            if (mtime_sec != other.mtime_sec)
            {
                return false;
            }
            if (mtime_nsec != other.mtime_nsec)
            {
                return false;
            }
            if (flags != other.flags)
            {
                return false;
            }
            if (finderFlags != other.finderFlags)
            {
                return false;
            }
            if (extendedFinderFlags != other.extendedFinderFlags)
            {
                return false;
            }
            if (!Objects.AreEqual(finderFileType, other.finderFileType))
            {
                return false;
            }
            if (!Objects.AreEqual(finderFileCreator, other.finderFileCreator))
            {
                return false;
            }
            if (st_dev != other.st_dev)
            {
                return false;
            }
            if (st_ino != other.st_ino)
            {
                return false;
            }
            if (st_nlink != other.st_nlink)
            {
                return false;
            }
            if (st_rdev != other.st_rdev)
            {
                return false;
            }
            if (ctime_sec != other.ctime_sec)
            {
                return false;
            }
            if (ctime_nsec != other.ctime_nsec)
            {
                return false;
            }
            if (createTime_sec != other.createTime_sec)
            {
                return false;
            }
            if (createTime_nsec != other.createTime_nsec)
            {
                return false;
            }
            if (st_blocks != other.st_blocks)
            {
                return false;
            }
            if (st_blksize != other.st_blksize)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This stays consistent with Equals only when browseDigest is not in play, since
        /// digest-equal nodes may differ in treeVersion. Only the key count of the list is used, so
        /// equal nodes with separate lists hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            return treeVersion + dataBlobKeys.Count;
        }

        /// <summary>
        /// Chosen by the caller of New and fixed for the node's life; Init uses it to decide which
        /// legacy or newer fields the stream holds.
        /// </summary>
        protected int treeVersion;
        protected bool isTree;
        protected bool treeContainsMissingItems;
        protected ulong uncompressedDataSize;
        /// <summary>
        /// Holds the data keys in stream order; for a tree node the first entry is the child tree's
        /// key.
        /// </summary>
        protected List<BlobKey> dataBlobKeys;
        /// <summary>
        /// Set only from a browse array; nodes from Init or the Stat constructor leave it null.
        /// </summary>
        protected string browseDigest;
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
        protected string finderFileType;
        protected string finderFileCreator;
        protected bool isFileExtensionHidden;
        protected int st_dev;
        protected int st_ino;
        protected uint st_nlink;
        protected int st_rdev;
        protected long ctime_sec;
        protected long ctime_nsec;
        protected long createTime_sec;
        protected long createTime_nsec;
        protected long st_blocks;
        protected uint st_blksize;

        /// <summary>
        /// Leaves every field at its default; New and NewWithBrowseJSON fill it afterwards.
        /// </summary>
        protected Arq5Node() { }

        /// <summary>
        /// Builds a newline- and colon-separated text of the metadata and returns the Base64 form
        /// of its SHA-1 hash. isTree, treeVersion, treeContainsMissingItems, mode and
        /// isFileExtensionHidden are not part of the text, so they do not affect the digest.
        /// </summary>
        private string BrowseDigest()
        {
            var sb = new StringBuilder();
            // The text starts with the size on its own line, then one line per data key, so a node
            // of size 10 with one key begins "10\n" followed by that key's line.
            sb.Append(uncompressedDataSize).Append('\n');
            foreach (var key in dataBlobKeys)
            {
                AppendBlobKey(sb, key);
            }
            AppendBlobKey(sb, xattrsBlobKey);
            sb.Append(xattrsSize).Append('\n');
            AppendBlobKey(sb, aclBlobKey);
            // A null finder type or creator appends nothing, leaving two adjacent colons in that
            // position.
            sb.Append(uid).Append(':').Append(gid).Append(':').Append(mtime_sec).Append(':').Append(mtime_nsec).Append(':').Append(flags).Append(':').Append(finderFlags).Append(':').Append(extendedFinderFlags).Append(':').Append(finderFileType).Append(':').Append(finderFileCreator).Append(':').Append(st_dev).Append(':').Append(st_ino).Append(':').Append(st_nlink).Append(':').Append(st_rdev).Append(':').Append(ctime_sec).Append(':').Append(ctime_nsec).Append(':').Append(createTime_sec).Append(':').Append(createTime_nsec).Append(':').Append(st_blocks).Append(':').Append(st_blksize).Append('\n');

            // SHA-1 yields 20 bytes, which Base64 encodes as a 28-character string ending in one
            // '='.
            using (var sha1 = new SHA1Managed())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
            }
        }

        /// <summary>
        /// Writes one line per key; a null key becomes "-\n" so that present and absent keys still
        /// give distinct text.
        /// </summary>
        private static void AppendBlobKey(StringBuilder theSB, BlobKey theBlobKey)
        {
            if (theBlobKey == null)
            {
                theSB.Append("-\n");
                return;
            }
            // An upload date contributes its tick count and a missing one an empty field, keeping
            // the seven-field layout constant.
            theSB.Append(theBlobKey.SHA1).Append(':').Append((int)theBlobKey.StorageType).Append(':').Append(theBlobKey.ArchiveId).Append(':').Append(theBlobKey.ArchiveSize).Append(':').Append(theBlobKey.ArchiveUploadedDate.HasValue ? theBlobKey.ArchiveUploadedDate.Value.Ticks.ToString() : "").Append(':').Append(theBlobKey.StretchEncryptionKey).Append(':').Append((int)theBlobKey.CompressionType).Append('\n');
        }

        /// <summary>
        /// Reads fields strictly in stream order; any failed read returns null at once, and the
        /// partly filled node is dropped.
        /// </summary>
        private Arq5Node Init(Stream theStream, int theTreeVersion, ref FError error)
        {
            this.treeVersion = theTreeVersion;
            this.dataBlobKeys = new List<BlobKey>();

            if (!BooleanIO.Read(ref this.isTree, theStream, ref error))
            {
                return null;
            }

            // treeContainsMissingItems exists only from version 18 on; older versions leave it
            // false.
            if (theTreeVersion >= 18)
            {
                if (!BooleanIO.Read(ref this.treeContainsMissingItems, theStream, ref error))
                {
                    return null;
                }
            }

            // The compression types are used below
            var compressionType = BlobKeyCompressionType.BlobKeyCompressionNone;
            var xattrsCompressionType = BlobKeyCompressionType.BlobKeyCompressionNone;
            var aclCompressionType = BlobKeyCompressionType.BlobKeyCompressionNone;

            // For example, version 12 reads three booleans that map to Gzip or None, version 20
            // reads three uint32 values, and version 10 reads neither, so all three types stay
            // None.
            if (this.treeVersion >= 12 && this.treeVersion <= 18)
            {
                // read boolean FIRST but overwrite later on - for backwards compatibility
                bool compressionValue = false;
                bool compressionValueXattrs = false;
                bool compressionValueAcl = false;

                if (!BooleanIO.Read(ref compressionValue, theStream, ref error))
                {
                    return null;
                }
                if (!BooleanIO.Read(ref compressionValueXattrs, theStream, ref error))
                {
                    return null;
                }
                if (!BooleanIO.Read(ref compressionValueAcl, theStream, ref error))
                {
                    return null;
                }
                compressionType = compressionValue ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
                xattrsCompressionType = compressionValueXattrs ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
                aclCompressionType = compressionValueAcl ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
            }

            // read uint32 AFTER boolean but overwrite earlier boolean values - for backwards compatibility
            if (this.treeVersion >= 19)
            {
                uint compressionValue = 0;
                uint compressionValueXattrs = 0;
                uint compressionValueAcl = 0;
                if (!IntegerIO.ReadUInt32(ref compressionValue, theStream, ref error))
                {
                    return null;
                }
                if (!IntegerIO.ReadUInt32(ref compressionValueXattrs, theStream, ref error))
                {
                    return null;
                }
                if (!IntegerIO.ReadUInt32(ref compressionValueAcl, theStream, ref error))
                {
                    return null;
                }
                // The uint32 values are cast straight to the enum, so their numbering matches what
                // WriteToStream writes with (uint).
                compressionType = (BlobKeyCompressionType)compressionValue;
                xattrsCompressionType = (BlobKeyCompressionType)compressionValueXattrs;
                aclCompressionType = (BlobKeyCompressionType)compressionValueAcl;
            }

            uint countValue = 0;
            if (!IntegerIO.ReadUInt32(ref countValue, theStream, ref error))
            {
                return null;
            }
            // A key read back as null is skipped, so dataBlobKeys can end up shorter than
            // countValue.
            for (uint i = 0; i < countValue; i++)
            {
                BlobKey blobKey = null;
                if (!BlobKeyIO.Read(ref blobKey, theStream, theTreeVersion, compressionType, ref error))
                {
                    return null;
                }
                if (blobKey != null)
                {
                    dataBlobKeys.Add(blobKey);
                }
            }

            if (!IntegerIO.ReadUInt64(ref this.uncompressedDataSize, theStream, ref error))
            {
                return null;
            }

            // Versions below 18 hold two extra keys at this position; they are read with no
            // compression to advance the stream and then discarded.
            if (theTreeVersion < 18)
            {
                BlobKey junk = null;
                if (!BlobKeyIO.Read(ref junk, theStream, theTreeVersion, BlobKeyCompressionType.BlobKeyCompressionNone, ref error))
                {
                    return null;
                }
                if (!BlobKeyIO.Read(ref junk, theStream, theTreeVersion, BlobKeyCompressionType.BlobKeyCompressionNone, ref error))
                {
                    return null;
                }
            }

            // The xattrs and ACL keys use the compression types read above, not the data keys'
            // type.
            if (!BlobKeyIO.Read(ref this.xattrsBlobKey, theStream, this.treeVersion, xattrsCompressionType, ref error))
            {
                return null;
            }
            if (!IntegerIO.ReadUInt64(ref this.xattrsSize, theStream, ref error))
            {
                return null;
            }
            if (!BlobKeyIO.Read(ref this.aclBlobKey, theStream, this.treeVersion, aclCompressionType, ref error))
            {
                return null;
            }

            // Unsigned values are cast to signed fields unchecked, so a stored 4294967294 becomes
            // -2; WriteToStream reverses this.
            uint uid = 0;
            if (!IntegerIO.ReadUInt32(ref uid, theStream, ref error))
            {
                return null;
            }
            this.uid = (int)uid;

            uint gid = 0;
            if (!IntegerIO.ReadUInt32(ref gid, theStream, ref error))
            {
                return null;
            }
            this.gid = (int)gid;

            uint mode = 0;
            if (!IntegerIO.ReadUInt32(ref mode, theStream, ref error))
            {
                return null;
            }
            this.mode = (int)mode;

            ulong mtime_sec = 0;
            if (!IntegerIO.ReadUInt64(ref mtime_sec, theStream, ref error))
            {
                return null;
            }
            this.mtime_sec = (long)mtime_sec;

            ulong mtime_nsec = 0;
            if (!IntegerIO.ReadUInt64(ref mtime_nsec, theStream, ref error))
            {
                return null;
            }
            this.mtime_nsec = (long)mtime_nsec;

            ulong flags = 0;
            if (!IntegerIO.ReadUInt64(ref flags, theStream, ref error))
            {
                return null;
            }
            this.flags = (long)flags;

            uint finderFlags = 0;
            if (!IntegerIO.ReadUInt32(ref finderFlags, theStream, ref error))
            {
                return null;
            }
            this.finderFlags = (int)finderFlags;

            uint extendedFinderFlags = 0;
            if (!IntegerIO.ReadUInt32(ref extendedFinderFlags, theStream, ref error))
            {
                return null;
            }
            this.extendedFinderFlags = (int)extendedFinderFlags;

            if (!StringIO.Read(ref this.finderFileType, theStream, ref error))
            {
                return null;
            }
            if (!StringIO.Read(ref this.finderFileCreator, theStream, ref error))
            {
                return null;
            }

            if (!BooleanIO.Read(ref this.isFileExtensionHidden, theStream, ref error))
            {
                return null;
            }

            uint st_dev = 0;
            if (!IntegerIO.ReadUInt32(ref st_dev, theStream, ref error))
            {
                return null;
            }
            this.st_dev = (int)st_dev;

            uint st_ino = 0;
            if (!IntegerIO.ReadUInt32(ref st_ino, theStream, ref error))
            {
                return null;
            }
            this.st_ino = (int)st_ino;

            // st_nlink and st_blksize are unsigned fields, so they are read directly without a
            // temporary.
            if (!IntegerIO.ReadUInt32(ref this.st_nlink, theStream, ref error))
            {
                return null;
            }

            uint st_rdev = 0;
            if (!IntegerIO.ReadUInt32(ref st_rdev, theStream, ref error))
            {
                return null;
            }
            this.st_rdev = (int)st_rdev;

            ulong ctime_sec = 0;
            if (!IntegerIO.ReadUInt64(ref ctime_sec, theStream, ref error))
            {
                return null;
            }
            this.ctime_sec = (long)ctime_sec;

            ulong ctime_nsec = 0;
            if (!IntegerIO.ReadUInt64(ref ctime_nsec, theStream, ref error))
            {
                return null;
            }
            this.ctime_nsec = (long)ctime_nsec;

            ulong createTime_sec = 0;
            if (!IntegerIO.ReadUInt64(ref createTime_sec, theStream, ref error))
            {
                return null;
            }
            this.createTime_sec = (long)createTime_sec;

            ulong createTime_nsec = 0;
            if (!IntegerIO.ReadUInt64(ref createTime_nsec, theStream, ref error))
            {
                return null;
            }
            this.createTime_nsec = (long)createTime_nsec;

            ulong st_blocks = 0;
            if (!IntegerIO.ReadUInt64(ref st_blocks, theStream, ref error))
            {
                return null;
            }
            this.st_blocks = (long)st_blocks;

            if (!IntegerIO.ReadUInt32(ref this.st_blksize, theStream, ref error))
            {
                return null;
            }

            // A key read back without a SHA1 is treated as absent, so callers only need to test
            // XAttrsBlobKey and AclBlobKey for null.
            if (this.xattrsBlobKey != null && this.xattrsBlobKey.SHA1 == null)
            {
                this.xattrsBlobKey = null;
            }
            if (this.aclBlobKey != null && this.aclBlobKey.SHA1 == null)
            {
                this.aclBlobKey = null;
            }

            return this;
        }

        /// <summary>
        /// One logger is shared by all nodes and used by the Stat-based constructor and match
        /// checks.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
