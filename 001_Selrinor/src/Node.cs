/*
 * Node holds the metadata of one backed-up item. A tree node points at a single tree blob, and any
 * other node points at an ordered list of data blobs. Both kinds also carry ACL and
 * extended-attribute blob locations, sizes, second/nanosecond timestamps, owner names, Mac stat
 * fields, Windows attributes, reparse data and sparse-file holes. Nodes come from a binary stream
 * through New and Init, where the tree version decides which trailing fields exist, or from a
 * JObject. They go back out through WriteToStream, in the same field order Init reads, or through
 * ToJSON. Equals compares every field, while GetHashCode looks only at the blob locations that
 * give the node its content.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor {
    public class Node {
        /// <summary>
        /// Single-bit values that share no bits, so both can be set and tested in one attribute
        /// mask.
        /// </summary>
        public const int WIN_ATTR_SYMLINK = 0x0001;
        public const int WIN_ATTR_SYMLINK_IS_RELATIVE = 0x0002;

        /// <summary>
        /// Creates an empty node with the private constructor and lets Init fill it from the
        /// stream. Returns null as soon as any read fails. The error is passed by ref down to every
        /// reader, so the read that fails can report through it.
        /// </summary>
        static public Node New(Stream stream, uint theTreeVersion, ref FError error) {
            return (new Node()).Init(stream, theTreeVersion, ref error);
        }

        /// <summary>
        /// Decides which content locator is meaningful: TreeBlobLoc when true, DataBlobLocs when
        /// false. Serialization, copying and hashing all branch on it.
        /// </summary>
        public bool IsTree { get; private set; }

        /// <summary>
        /// Set only for tree nodes. The file constructor, and Init or the JSON constructor for
        /// non-tree input, leave it null.
        /// </summary>
        public BlobLoc TreeBlobLoc { get; private set; }

        public ComputerOSType ComputerOSType { get; private set; }

        /// <summary>
        /// Ordered list. Equals and GetHashCode both depend on its order. The tree constructor sets
        /// it to an empty list, never null.
        /// </summary>
        public List<BlobLoc> DataBlobLocs { get; private set; }

        /// <summary>
        /// Optional. Null means there is no ACL: WriteToStream then writes a false presence flag,
        /// and ToJSON leaves out the "aclBlobLoc" key.
        /// </summary>
        public BlobLoc AclBlobLoc { get; private set; }

        public List<BlobLoc> XAttrsBlobLocs { get; private set; }

        public ulong ItemSize { get; private set; }

        public ulong ContainedFilesCount { get; private set; }

        /// <summary>
        /// Each timestamp is split into seconds and nanoseconds. The stream stores them as unsigned
        /// 64-bit values, and the (ulong) and (long) casts keep the same 64 bits, so a negative
        /// value written out reads back unchanged.
        /// </summary>
        public long ModificationTime_sec { get; private set; }

        public long ModificationTime_nsec { get; private set; }

        public long ChangeTime_sec { get; private set; }

        public long ChangeTime_nsec { get; private set; }

        public long CreationTime_sec { get; private set; }

        public long CreationTime_nsec { get; private set; }

        /// <summary>
        /// May be null when built through a constructor. ToJSON then leaves out the "userName" key,
        /// and the same applies to GroupName.
        /// </summary>
        public string UserName { get; private set; }

        public string GroupName { get; private set; }

        public bool Deleted { get; private set; }

        public int Mac_st_dev { get; private set; }

        public ulong Mac_st_ino { get; private set; }

        /// <summary>
        /// Stored in the stream as 32 bits but held as 16, so Init keeps only the low 16 bits.
        /// IsReparsePoint tests the file-type bits of this value.
        /// </summary>
        public ushort Mac_st_mode { get; private set; }

        public ushort Mac_st_nlink { get; private set; }

        public ushort Mac_st_uid { get; private set; }

        public ushort Mac_st_gid { get; private set; }

        public int Mac_st_rdev { get; private set; }

        public uint Mac_st_flags { get; private set; }

        public uint WinAttrs { get; private set; }

        /// <summary>
        /// Present in the binary format only when the tree version is above 2, so nodes read from
        /// older streams keep 0 here and false in ReparsePointIsDirectory.
        /// </summary>
        public uint ReparseTag { get; private set; }

        public bool ReparsePointIsDirectory { get; private set; }

        /// <summary>
        /// This and the properties down to Holes exist in the binary format only when the tree
        /// version is above 3. Neither public constructor sets them, so CopyWithDeleted copies them
        /// over separately.
        /// </summary>
        public long AddedTime_sec { get; private set; }

        public long AddedTime_nsec { get; private set; }

        public uint DocumentID { get; private set; }

        public bool HasDocumentID { get; private set; }

        public bool IsSparse { get; private set; }

        public ulong SparseLogicalSize { get; private set; }

        /// <summary>
        /// Left null by both public constructors. ToJSON, WriteToStream and Equals all treat a null
        /// list as empty.
        /// </summary>
        public List<Hole> Holes { get; private set; }

        /// <summary>
        /// Builds a tree node. ReparseTag, ReparsePointIsDirectory and the added-time, document and
        /// sparse fields keep their defaults, and Holes stays null.
        /// </summary>
        public Node(BlobLoc theTreeBlobLoc, ComputerOSType theComputerOSType, BlobLoc theAclBlobLoc, List<BlobLoc> theXattrsBlobLocs, ulong theItemSize, ulong theContainedFilesCount, long theModificationTime_sec, long theModificationTime_nsec, long theChangeTime_sec, long theChangeTime_nsec, long theCreationTime_sec, long theCreationTime_nsec, string theUserName, string theGroupName, bool theDeleted, int theMac_st_dev, ulong theMac_st_ino, ushort theMac_st_mode, ushort theMac_st_nlink, ushort theMac_st_uid, ushort theMac_st_gid, int theMac_st_rdev, uint theMac_st_flags, uint theWinAttrs) {
            IsTree = true;
            // An empty list rather than null, because ToJSON and WriteToStream iterate
            // DataBlobLocs without a null check, and Equals returns false whenever either side's
            // list is null.
            DataBlobLocs = new List<BlobLoc>();
            TreeBlobLoc = theTreeBlobLoc;
            ComputerOSType = theComputerOSType;
            AclBlobLoc = theAclBlobLoc;
            XAttrsBlobLocs = theXattrsBlobLocs;
            ItemSize = theItemSize;
            ContainedFilesCount = theContainedFilesCount;
            ModificationTime_sec = theModificationTime_sec;
            ModificationTime_nsec = theModificationTime_nsec;
            ChangeTime_sec = theChangeTime_sec;
            ChangeTime_nsec = theChangeTime_nsec;
            CreationTime_sec = theCreationTime_sec;
            CreationTime_nsec = theCreationTime_nsec;
            UserName = theUserName;
            GroupName = theGroupName;
            Deleted = theDeleted;
            Mac_st_dev = theMac_st_dev;
            Mac_st_ino = theMac_st_ino;
            Mac_st_mode = theMac_st_mode;
            Mac_st_nlink = theMac_st_nlink;
            Mac_st_uid = theMac_st_uid;
            Mac_st_gid = theMac_st_gid;
            Mac_st_rdev = theMac_st_rdev;
            Mac_st_flags = theMac_st_flags;
            WinAttrs = theWinAttrs;
        }

        /// <summary>
        /// Builds a non-tree node. TreeBlobLoc stays null. The given lists are stored as the same
        /// instances the caller passed in.
        /// </summary>
        public Node(List<BlobLoc> theDataBlobLocs, ComputerOSType theComputerOSType, BlobLoc theAclBlobLoc, List<BlobLoc> theXattrsBlobLocs, ulong theItemSize, ulong theContainedFilesCount, long theModificationTime_sec, long theModificationTime_nsec, long theChangeTime_sec, long theChangeTime_nsec, long theCreationTime_sec, long theCreationTime_nsec, string theUserName, string theGroupName, bool theDeleted, int theMac_st_dev, ulong theMac_st_ino, ushort theMac_st_mode, ushort theMac_st_nlink, ushort theMac_st_uid, ushort theMac_st_gid, int theMac_st_rdev, uint theMac_st_flags, uint theWinAttrs, uint theReparseTag, bool theReparsePointIsDirectory) {
            IsTree = false;
            DataBlobLocs = theDataBlobLocs;
            ComputerOSType = theComputerOSType;
            AclBlobLoc = theAclBlobLoc;
            XAttrsBlobLocs = theXattrsBlobLocs;
            ItemSize = theItemSize;
            ContainedFilesCount = theContainedFilesCount;
            ModificationTime_sec = theModificationTime_sec;
            ModificationTime_nsec = theModificationTime_nsec;
            ChangeTime_sec = theChangeTime_sec;
            ChangeTime_nsec = theChangeTime_nsec;
            CreationTime_sec = theCreationTime_sec;
            CreationTime_nsec = theCreationTime_nsec;
            UserName = theUserName;
            GroupName = theGroupName;
            Deleted = theDeleted;
            Mac_st_dev = theMac_st_dev;
            Mac_st_ino = theMac_st_ino;
            Mac_st_mode = theMac_st_mode;
            Mac_st_nlink = theMac_st_nlink;
            Mac_st_uid = theMac_st_uid;
            Mac_st_gid = theMac_st_gid;
            Mac_st_rdev = theMac_st_rdev;
            Mac_st_flags = theMac_st_flags;
            WinAttrs = theWinAttrs;
            ReparseTag = theReparseTag;
            ReparsePointIsDirectory = theReparsePointIsDirectory;
        }

        /// <summary>
        /// Reads a node from the key names that ToJSON writes. A missing "dataBlobLocs" or
        /// "xattrsBlobLocs" key gives an empty list, and a missing "aclBlobLoc" key leaves
        /// AclBlobLoc null. "treeBlobLoc" is read only when "isTree" is true.
        /// </summary>
        public Node(JObject theJSON) {
            this.IsTree = JObjects.BoolValue(theJSON, "isTree");
            if (this.IsTree) {
                try {
                    this.TreeBlobLoc = new BlobLoc(theJSON["treeBlobLoc"] as JObject);
                } catch (Exception e) {
                    // A failure while building the tree location is logged with its message, and
                    // the exception is then thrown on to the caller.
                    log.Error("exception reading treeBlobLoc property: " + e.Message);
                    throw e;
                }
            }
            this.ComputerOSType = (ComputerOSType)JObjects.IntValue(theJSON, "computerOSType");

            List<BlobLoc> theDataBlobLocs = new List<BlobLoc>();
            if (theJSON.ContainsKey("dataBlobLocs")) {
                foreach (JToken t in theJSON["dataBlobLocs"]) {
                    theDataBlobLocs.Add(new BlobLoc(t as JObject));
                }
            }
            this.DataBlobLocs = theDataBlobLocs;
            if (theJSON.ContainsKey("aclBlobLoc")) {
                this.AclBlobLoc = new BlobLoc(theJSON["aclBlobLoc"] as JObject);
            }
            List<BlobLoc> theXattrsBlobLocs = new List<BlobLoc>();
            if (theJSON.ContainsKey("xattrsBlobLocs")) {
                foreach (JToken t in theJSON["xattrsBlobLocs"]) {
                    theXattrsBlobLocs.Add(new BlobLoc(t as JObject));
                }
            }
            this.XAttrsBlobLocs = theXattrsBlobLocs;
            this.ItemSize = JObjects.ULongValue(theJSON, "itemSize");
            this.ContainedFilesCount = JObjects.ULongValue(theJSON, "containedFilesCount");
            this.ModificationTime_sec = JObjects.LongValue(theJSON, "modificationTime_sec");
            this.ModificationTime_nsec = JObjects.LongValue(theJSON, "modificationTime_nsec");
            this.ChangeTime_sec = JObjects.LongValue(theJSON, "changeTime_sec");
            this.ChangeTime_nsec = theJSON["changeTime_nsec"].Value<long>();
            this.CreationTime_sec = theJSON["creationTime_sec"].Value<long>();
            this.CreationTime_nsec = theJSON["creationTime_nsec"].Value<long>();
            this.UserName = JObjects.StringValue(theJSON, "userName");
            this.GroupName = JObjects.StringValue(theJSON, "groupName");
            this.Deleted = JObjects.BoolValue(theJSON, "deleted");
            this.Mac_st_dev = JObjects.IntValue(theJSON, "mac_st_dev");
            // Read as a signed long and cast, so all 64 bits are kept as-is.
            this.Mac_st_ino = (ulong)JObjects.LongValue(theJSON, "mac_st_ino");
            this.Mac_st_mode = JObjects.UInt16Value(theJSON, "mac_st_mode");
            this.Mac_st_nlink = JObjects.UInt16Value(theJSON, "mac_st_nlink");
            this.Mac_st_uid = JObjects.UInt16Value(theJSON, "mac_st_uid");
            this.Mac_st_gid = JObjects.UInt16Value(theJSON, "mac_st_gid");
            this.Mac_st_rdev = JObjects.IntValue(theJSON, "mac_st_rdev");
            this.Mac_st_flags = JObjects.UInt32Value(theJSON, "mac_st_flags");
            this.WinAttrs = JObjects.UInt32Value(theJSON, "winAttrs");
            this.ReparseTag = JObjects.UInt32Value(theJSON, "reparseTag");
            this.ReparsePointIsDirectory = JObjects.BoolValue(theJSON, "reparsePointIsDirectory");
            this.AddedTime_sec = JObjects.LongValue(theJSON, "addedTime_sec");
            this.AddedTime_nsec = JObjects.LongValue(theJSON, "addedTime_nsec");
            this.DocumentID = JObjects.UInt32Value(theJSON, "documentID");
            this.HasDocumentID = JObjects.BoolValue(theJSON, "hasDocumentID");
            this.IsSparse = JObjects.BoolValue(theJSON, "isSparse");
            this.SparseLogicalSize = JObjects.ULongValue(theJSON, "sparseLogicalSize");
            List<Hole> holes = new List<Hole>();
            if (theJSON.ContainsKey("holes")) {
                // Entries that are not JSON objects fail the cast to null and are skipped. Each
                // object entry gives one Hole built from its "offset" and "length".
                foreach (JToken t in theJSON["holes"]) {
                    JObject obj = t as JObject;
                    if (obj != null) {
                        holes.Add(new Hole(JObjects.ULongValue(obj, "offset"), JObjects.ULongValue(obj, "length")));
                    }
                }
            }
            this.Holes = holes;
        }

        /// <summary>
        /// Returns a new node equal to this one except for Deleted. The constructor is picked by
        /// IsTree. A tree copy therefore gets an empty DataBlobLocs and zero or false reparse
        /// fields, because the tree constructor takes neither. The ACL, extended-attribute and hole
        /// lists are the same instances, not copies.
        /// </summary>
        public Node CopyWithDeleted(bool theDeleted) {
            Node ret;
            if (this.IsTree) {
                ret = new Node(this.TreeBlobLoc,
                    this.ComputerOSType,
                    this.AclBlobLoc,
                    this.XAttrsBlobLocs,
                    this.ItemSize,
                    this.ContainedFilesCount,
                    this.ModificationTime_sec,
                    this.ModificationTime_nsec,
                    this.ChangeTime_sec,
                    this.ChangeTime_nsec,
                    this.CreationTime_sec,
                    this.CreationTime_nsec,
                    this.UserName,
                    this.GroupName,
                    theDeleted,
                    this.Mac_st_dev,
                    this.Mac_st_ino,
                    this.Mac_st_mode,
                    this.Mac_st_nlink,
                    this.Mac_st_uid,
                    this.Mac_st_gid,
                    this.Mac_st_rdev,
                    this.Mac_st_flags,
                    this.WinAttrs);
            }
            else {
                ret = new Node(this.DataBlobLocs,
                    this.ComputerOSType,
                    this.AclBlobLoc,
                    this.XAttrsBlobLocs,
                    this.ItemSize,
                    this.ContainedFilesCount,
                    this.ModificationTime_sec,
                    this.ModificationTime_nsec,
                    this.ChangeTime_sec,
                    this.ChangeTime_nsec,
                    this.CreationTime_sec,
                    this.CreationTime_nsec,
                    this.UserName,
                    this.GroupName,
                    theDeleted,
                    this.Mac_st_dev,
                    this.Mac_st_ino,
                    this.Mac_st_mode,
                    this.Mac_st_nlink,
                    this.Mac_st_uid,
                    this.Mac_st_gid,
                    this.Mac_st_rdev,
                    this.Mac_st_flags,
                    this.WinAttrs,
                    this.ReparseTag,
                    this.ReparsePointIsDirectory);
            }
            // Neither constructor accepts these fields, so they are set on the copy after it is
            // built.
            ret.AddedTime_sec = this.AddedTime_sec;
            ret.AddedTime_nsec = this.AddedTime_nsec;
            ret.DocumentID = this.DocumentID;
            ret.HasDocumentID = this.HasDocumentID;
            ret.IsSparse = this.IsSparse;
            ret.SparseLogicalSize = this.SparseLogicalSize;
            ret.Holes = this.Holes;
            return ret;
        }

        /// <summary>
        /// Builds a dictionary using the key names the JObject constructor reads. "treeBlobLoc"
        /// appears only for tree nodes, and "aclBlobLoc", "userName" and "groupName" appear only
        /// when non-null. The lists are always present, even when empty.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();

            ret.Add("isTree", this.IsTree);

            if (this.IsTree) {
                // For a tree node this expects TreeBlobLoc to be set, as it is after Init or the
                // JSON constructor reads a tree node.
                ret.Add("treeBlobLoc", this.TreeBlobLoc.ToJSON());
            }

            // Written as the enum's integer value, which matches the IntValue read in the JObject
            // constructor.
            ret.Add("computerOSType", (int)this.ComputerOSType);

            List<Dictionary<string, object>> dataLocs = new List<Dictionary<string, object>>();
            foreach (BlobLoc loc in this.DataBlobLocs) {
                dataLocs.Add(loc.ToJSON());
            }
            ret.Add("dataBlobLocs", dataLocs);

            if (this.AclBlobLoc != null) {
                ret.Add("aclBlobLoc", this.AclBlobLoc.ToJSON());
            }
            List<Dictionary<string, object>> xattrsLocs = new List<Dictionary<string, object>>();
            foreach (BlobLoc loc in this.XAttrsBlobLocs) {
                xattrsLocs.Add(loc.ToJSON());
            }
            ret.Add("xattrsBlobLocs", xattrsLocs);

            ret.Add("itemSize", this.ItemSize);
            ret.Add("containedFilesCount", this.ContainedFilesCount);
            ret.Add("modificationTime_sec", this.ModificationTime_sec);
            ret.Add("modificationTime_nsec", this.ModificationTime_nsec);
            ret.Add("changeTime_sec", this.ChangeTime_sec);
            ret.Add("changeTime_nsec", this.ChangeTime_nsec);
            ret.Add("creationTime_sec", this.CreationTime_sec);
            ret.Add("creationTime_nsec", this.CreationTime_nsec);

            if (this.UserName != null) {
                ret.Add("userName", this.UserName);
            }
            if (this.GroupName != null) {
                ret.Add("groupName", this.GroupName);
            }
            ret.Add("deleted", this.Deleted);
            ret.Add("mac_st_dev", this.Mac_st_dev);
            ret.Add("mac_st_ino", this.Mac_st_ino);
            ret.Add("mac_st_mode", this.Mac_st_mode);
            ret.Add("mac_st_nlink", this.Mac_st_nlink);
            ret.Add("mac_st_uid", this.Mac_st_uid);
            ret.Add("mac_st_gid", this.Mac_st_gid);
            ret.Add("mac_st_rdev", this.Mac_st_rdev);
            ret.Add("mac_st_flags", this.Mac_st_flags);
            ret.Add("winAttrs", this.WinAttrs);
            ret.Add("reparseTag", this.ReparseTag);
            ret.Add("reparsePointIsDirectory", this.ReparsePointIsDirectory);
            ret.Add("addedTime_sec", this.AddedTime_sec);
            ret.Add("addedTime_nsec", this.AddedTime_nsec);
            ret.Add("documentID", this.DocumentID);
            ret.Add("hasDocumentID", this.HasDocumentID);
            ret.Add("isSparse", this.IsSparse);
            ret.Add("sparseLogicalSize", this.SparseLogicalSize);
            List<Dictionary<string, object>> holes = new List<Dictionary<string, object>>();
            // A null Holes list is written as an empty "holes" array, the same as an empty list.
            if (this.Holes != null) {
                foreach (Hole h in this.Holes) {
                    Dictionary<string, object> dh = new Dictionary<string, object>();
                    dh.Add("offset", h.Offset);
                    dh.Add("length", h.Length);
                    holes.Add(dh);
                }
            }
            ret.Add("holes", holes);

            return ret;
        }

        /// <summary>
        /// Writes the node in the order Init reads it. It always writes the reparse fields and the
        /// version-4 fields, so Init reads this output fully only when theTreeVersion is above 3.
        /// Returns false when a nested BlobLoc write fails, leaving that write's error in place.
        /// Any thrown exception becomes an FError with code -1 in this class's error domain.
        /// </summary>
        public bool WriteToStream(MemoryStream stream, ref FError error) {
            try {
                BooleanIO.Write(this.IsTree, stream);
                if (this.IsTree) {
                    // The tree location goes right after the IsTree flag, and only for tree nodes,
                    // which is the same condition Init uses when reading.
                    if (!this.TreeBlobLoc.WriteToStream(stream, ref error)) {
                        return false;
                    }
                }

                IntegerIO.WriteUInt32((uint)this.ComputerOSType, stream);

                // Each list is written as a 64-bit count followed by its entries. Init reads the
                // count first and then loops that many times.
                IntegerIO.WriteUInt64((ulong)this.DataBlobLocs.Count, stream);
                foreach (BlobLoc loc in this.DataBlobLocs) {
                    if (!loc.WriteToStream(stream, ref error)) {
                        return false;
                    }
                }

                // A presence flag comes before the optional ACL location, so Init knows whether to
                // read one.
                BooleanIO.Write(this.AclBlobLoc != null, stream);
                if (this.AclBlobLoc != null) {
                    if (!this.AclBlobLoc.WriteToStream(stream, ref error)) {
                        return false;
                    }
                }

                IntegerIO.WriteUInt64((ulong)this.XAttrsBlobLocs.Count, stream);
                foreach (BlobLoc loc in this.XAttrsBlobLocs) {
                    if (!loc.WriteToStream(stream, ref error)) {
                        return false;
                    }
                }

                IntegerIO.WriteUInt64(this.ItemSize, stream);
                IntegerIO.WriteUInt64(this.ContainedFilesCount, stream);
                IntegerIO.WriteUInt64((ulong)this.ModificationTime_sec, stream);
                IntegerIO.WriteUInt64((ulong)this.ModificationTime_nsec, stream);
                IntegerIO.WriteUInt64((ulong)this.ChangeTime_sec, stream);
                IntegerIO.WriteUInt64((ulong)this.ChangeTime_nsec, stream);
                IntegerIO.WriteUInt64((ulong)this.CreationTime_sec, stream);
                IntegerIO.WriteUInt64((ulong)this.CreationTime_nsec, stream);

                StringIO.Write(this.UserName, stream);
                StringIO.Write(this.GroupName, stream);

                BooleanIO.Write(this.Deleted, stream);

                // The int is cast to 32 unsigned bits, so -1 is written as 0xFFFFFFFF. Init's cast
                // back to int restores -1.
                IntegerIO.WriteUInt32((uint)this.Mac_st_dev, stream);
                IntegerIO.WriteUInt64(this.Mac_st_ino, stream);
                // The 16-bit mode, link count, uid and gid are each widened to 32 bits with zero
                // upper halves, and Init narrows them back.
                IntegerIO.WriteUInt32((uint)this.Mac_st_mode, stream);
                IntegerIO.WriteUInt32((uint)this.Mac_st_nlink, stream);
                IntegerIO.WriteUInt32((uint)this.Mac_st_uid, stream);
                IntegerIO.WriteUInt32((uint)this.Mac_st_gid, stream);
                IntegerIO.WriteUInt32((uint)this.Mac_st_rdev, stream);
                IntegerIO.WriteUInt32(this.Mac_st_flags, stream);

                IntegerIO.WriteUInt32(this.WinAttrs, stream);
                IntegerIO.WriteUInt32(this.ReparseTag, stream);
                BooleanIO.Write(this.ReparsePointIsDirectory, stream);
                IntegerIO.WriteUInt64((ulong)this.AddedTime_sec, stream);
                IntegerIO.WriteUInt64((ulong)this.AddedTime_nsec, stream);
                IntegerIO.WriteUInt32(this.DocumentID, stream);
                BooleanIO.Write(this.HasDocumentID, stream);
                BooleanIO.Write(this.IsSparse, stream);
                IntegerIO.WriteUInt64(this.SparseLogicalSize, stream);
                // Writes a count of 0 when Holes is null, so Init reads back an empty list.
                IntegerIO.WriteUInt64((ulong)(this.Holes != null ? this.Holes.Count : 0), stream);
                if (this.Holes != null) {
                    foreach (Hole h in this.Holes) {
                        IntegerIO.WriteUInt64(h.Offset, stream);
                        IntegerIO.WriteUInt64(h.Length, stream);
                    }
                }
            }
            catch (Exception e) {
                error = new FError(this.GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A node counts as a reparse point if it has any nonzero reparse tag, or if the file-type
        /// bits of its mode equal the symlink type value.
        /// </summary>
        public bool IsReparsePoint() {
            if (this.ReparseTag != 0) {
                return true;
            }
            // Parses the octal text "0120000", giving 40960 (0xA000). Only the file-type bits of
            // the mode are compared with it, so a symlink mode that includes permission bits such
            // as 0120755 also matches here.
            ushort S_IFLNK = System.Convert.ToUInt16("0120000", 8);
            // The octal mask 0170000 is 61440 (0xF000). For example, a regular-file mode of
            // 0100644 masked gives 0100000 (32768), which is not 40960, so the method returns
            // false.
            return ((Mac_st_mode & System.Convert.ToUInt16("0170000", 8)) == S_IFLNK);
        }

        // “Private”:
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used only by New. Every property keeps its default until Init assigns it.
        /// </summary>
        private Node() { }

        /// <summary>
        /// The error domain for the FError that WriteToStream builds from a caught exception.
        /// </summary>
        private string GetErrorDomain() {
            return "NodeErrorDomain";
        }

        /// <summary>
        /// Reads the fields in the order WriteToStream writes them and returns this on success. On
        /// the first failed read it returns null. The tree version is passed to every BlobLoc.New
        /// call and also gates the trailing fields: version 3 reads the reparse tag and flag but
        /// leaves the added time at 0 and Holes empty, and version 2 reads neither group.
        /// </summary>
        private Node Init(Stream stream, uint theTreeVersion, ref FError error) {
            bool ist = false;
            if (!BooleanIO.Read(ref ist, stream, ref error)) {
                return null;
            }
            // IsTree and the blob lists are assigned as they are read, so a node that fails later
            // is partly filled. Only null reaches the caller in that case.
            this.IsTree = ist;
            if (this.IsTree) {
                BlobLoc theTreeBlobLoc = BlobLoc.New(stream, theTreeVersion, ref error);
                if (theTreeBlobLoc == null) {
                    return null;
                }
                this.TreeBlobLoc = theTreeBlobLoc;
            }

            uint computerOSType = 0;
            if (!IntegerIO.ReadUInt32(ref computerOSType, stream, ref error)) {
                return null;
            }
            this.ComputerOSType = (ComputerOSType)computerOSType;

            ulong numDataBlobLocs = 0;
            if (!IntegerIO.ReadUInt64(ref numDataBlobLocs, stream, ref error)) {
                return null;
            }
            List<BlobLoc> theDataBlobLocs = new List<BlobLoc>();
            for (ulong i = 0; i < numDataBlobLocs; i++) {
                BlobLoc dataBlobLoc = BlobLoc.New(stream, theTreeVersion, ref error);
                if (dataBlobLoc == null) {
                    return null;
                }
                theDataBlobLocs.Add(dataBlobLoc);
            }
            this.DataBlobLocs = theDataBlobLocs;

            bool haveAclBlobLoc = false;
            if (!BooleanIO.Read(ref haveAclBlobLoc, stream, ref error)) {
                return null;
            }
            if (haveAclBlobLoc) {
                this.AclBlobLoc = BlobLoc.New(stream, theTreeVersion, ref error);
                if (this.AclBlobLoc == null) {
                    return null;
                }
            }

            ulong numXattrsBlobLocs = 0;
            List<BlobLoc> theXattrsBlobLocs = new List<BlobLoc>();
            if (!IntegerIO.ReadUInt64(ref numXattrsBlobLocs, stream, ref error)) {
                return null;
            }
            for (ulong i = 0; i < numXattrsBlobLocs; i++) {
                BlobLoc xattrsBlobLoc = BlobLoc.New(stream, theTreeVersion, ref error);
                if (xattrsBlobLoc == null) {
                    return null;
                }
                theXattrsBlobLocs.Add(xattrsBlobLoc);
            }
            this.XAttrsBlobLocs = theXattrsBlobLocs;

            // The scalar fields are read into locals first. They are assigned to properties only
            // after every read, including the version-gated ones, has succeeded.
            ulong itemSize = 0;
            ulong containedFilesCount = 0;
            ulong modificationTimeSec = 0;
            ulong modificationTimeNSec = 0;
            ulong changeTimeSec = 0;
            ulong changeTimeNSec = 0;
            ulong creationTimeSec = 0;
            ulong creationTimeNSec = 0;
            string theUserName = null;
            string theGroupName = null;
            bool theDeleted = false;
            uint mac_st_dev = 0;
            ulong mac_st_ino = 0;
            uint mac_st_mode = 0;
            uint mac_st_nlink = 0;
            uint mac_st_uid = 0;
            uint mac_st_gid = 0;
            uint mac_st_rdev = 0;
            uint mac_st_flags = 0;
            uint winAttrs = 0;

            // The || chain short-circuits, so reading stops at the first failure. The remaining
            // fields are not read, and error holds the failing read's report.
            if (!IntegerIO.ReadUInt64(ref itemSize, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref containedFilesCount, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref modificationTimeSec, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref modificationTimeNSec, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref changeTimeSec, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref changeTimeNSec, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref creationTimeSec, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref creationTimeNSec, stream, ref error) ||
                !StringIO.Read(ref theUserName, stream, ref error) ||
                !StringIO.Read(ref theGroupName, stream, ref error) ||
                !BooleanIO.Read(ref theDeleted, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_dev, stream, ref error) ||
                !IntegerIO.ReadUInt64(ref mac_st_ino, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_mode, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_nlink, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_uid, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_gid, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_rdev, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref mac_st_flags, stream, ref error) ||
                !IntegerIO.ReadUInt32(ref winAttrs, stream, ref error)) {

                return null;
            }
            uint reparseTag = 0;
            bool reparsePointIsDirectory = false;
            // The reparse fields exist in the stream only for tree versions above 2. Otherwise
            // they keep 0 and false.
            if (theTreeVersion > 2) {
                if (!IntegerIO.ReadUInt32(ref reparseTag, stream, ref error) ||
                    !BooleanIO.Read(ref reparsePointIsDirectory, stream, ref error)) {

                    return null;
                }
            }

            ulong addedTimeSec = 0;
            ulong addedTimeNSec = 0;
            uint documentID = 0;
            bool hasDocumentID = false;
            bool isSparse = false;
            ulong sparseLogicalSize = 0;
            List<Hole> holes = new List<Hole>();
            // The added time, document ID, sparse flag, logical size and hole list exist only for
            // tree versions above 3. Otherwise they keep their defaults and Holes is an empty
            // list, not null.
            if (theTreeVersion > 3) {
                ulong holesCount = 0;
                if (!IntegerIO.ReadUInt64(ref addedTimeSec, stream, ref error) ||
                    !IntegerIO.ReadUInt64(ref addedTimeNSec, stream, ref error) ||
                    !IntegerIO.ReadUInt32(ref documentID, stream, ref error) ||
                    !BooleanIO.Read(ref hasDocumentID, stream, ref error) ||
                    !BooleanIO.Read(ref isSparse, stream, ref error) ||
                    !IntegerIO.ReadUInt64(ref sparseLogicalSize, stream, ref error) ||
                    !IntegerIO.ReadUInt64(ref holesCount, stream, ref error)) {

                    return null;
                }
                // Each hole is two 64-bit values, offset and then length, in the order
                // WriteToStream writes them.
                for (ulong i = 0; i < holesCount; i++) {
                    ulong offset = 0;
                    ulong length = 0;
                    if (!IntegerIO.ReadUInt64(ref offset, stream, ref error) || !IntegerIO.ReadUInt64(ref length, stream, ref error)) {
                        return null;
                    }
                    holes.Add(new Hole(offset, length));
                }
            }

            this.ItemSize = itemSize;
            this.ContainedFilesCount = containedFilesCount;
            this.ModificationTime_sec = (long)modificationTimeSec;
            this.ModificationTime_nsec = (long)modificationTimeNSec;
            this.ChangeTime_sec = (long)changeTimeSec;
            this.ChangeTime_nsec = (long)changeTimeNSec;
            this.CreationTime_sec = (long)creationTimeSec;
            this.CreationTime_nsec = (long)creationTimeNSec;
            this.UserName = theUserName;
            this.GroupName = theGroupName;
            this.Deleted = theDeleted;
            this.Mac_st_dev = (int)mac_st_dev;
            this.Mac_st_ino = mac_st_ino;
            // The narrowing casts keep only the low 16 bits. For example, a stored 0x00012000
            // would become 0x2000.
            this.Mac_st_mode = (ushort)mac_st_mode;
            this.Mac_st_nlink = (ushort)mac_st_nlink;
            this.Mac_st_uid = (ushort)mac_st_uid;
            this.Mac_st_gid = (ushort)mac_st_gid;
            this.Mac_st_rdev = (int)mac_st_rdev;
            this.Mac_st_flags = mac_st_flags;
            this.WinAttrs = winAttrs;

            this.ReparseTag = reparseTag;
            this.ReparsePointIsDirectory = reparsePointIsDirectory;

            this.AddedTime_sec = (long)addedTimeSec;
            this.AddedTime_nsec = (long)addedTimeNSec;
            this.DocumentID = documentID;
            this.HasDocumentID = hasDocumentID;
            this.IsSparse = isSparse;
            this.SparseLogicalSize = sparseLogicalSize;
            this.Holes = holes;
            return this;
        }

        /// <summary>
        /// Compares every property. Blob and hole lists are compared with SequenceEqual, so their
        /// order matters. A node whose DataBlobLocs or XAttrsBlobLocs is null compares unequal to
        /// any node. A null Holes list counts as an empty one.
        /// </summary>
        public override bool Equals(object obj) {
            Node node = obj as Node;
            if (node == null) {
                return false;
            }
            if (this.IsTree != node.IsTree) {
                return false;
            }
            if (!Objects.AreEqual(this.TreeBlobLoc, node.TreeBlobLoc)) {
                return false;
            }
            if (!this.ComputerOSType.Equals(node.ComputerOSType)) {
                return false;
            }
            if ((this.DataBlobLocs == null) || (node.DataBlobLocs == null)) {
                return false;
            }
            if ((this.DataBlobLocs != null) && (!System.Linq.Enumerable.SequenceEqual<BlobLoc>(this.DataBlobLocs, node.DataBlobLocs))) {
                return false;
            }
            if (!Objects.AreEqual(this.AclBlobLoc, node.AclBlobLoc)) {
                return false;
            }
            if ((this.XAttrsBlobLocs == null) || (node.XAttrsBlobLocs == null)) {
                return false;
            }
            if ((this.XAttrsBlobLocs != null) && (!System.Linq.Enumerable.SequenceEqual<BlobLoc>(this.XAttrsBlobLocs, node.XAttrsBlobLocs))) {
                return false;
            }
            // Any difference in a scalar, string or flag property makes the nodes unequal.
            if (((((((this.ItemSize != node.ItemSize) || (this.ContainedFilesCount != node.ContainedFilesCount)) ||
                            ((this.ModificationTime_sec != node.ModificationTime_sec) || (this.ModificationTime_nsec != node.ModificationTime_nsec))) ||
                        (((this.ChangeTime_sec != node.ChangeTime_sec) || (this.ChangeTime_nsec != node.ChangeTime_nsec)) ||
                            ((this.CreationTime_sec != node.CreationTime_sec) || (this.CreationTime_nsec != node.CreationTime_nsec)))) ||
                    (((!Objects.AreEqual(this.UserName, node.UserName) || !Objects.AreEqual(this.GroupName, node.GroupName)) || (this.Deleted != node.Deleted)) ||
                        ((this.Mac_st_dev != node.Mac_st_dev) || (this.Mac_st_ino != node.Mac_st_ino)))) || ((((this.Mac_st_mode != node.Mac_st_mode) || (this.Mac_st_nlink != node.Mac_st_nlink)) ||
                        ((this.Mac_st_uid != node.Mac_st_uid) || (this.Mac_st_gid != node.Mac_st_gid))) || ((this.Mac_st_rdev != node.Mac_st_rdev) || (this.Mac_st_flags != node.Mac_st_flags)))) || ((this.WinAttrs != node.WinAttrs) ||
                (((this.ReparseTag != node.ReparseTag) || (this.ReparsePointIsDirectory != node.ReparsePointIsDirectory)) ||
                    ((this.AddedTime_sec != node.AddedTime_sec) || (this.AddedTime_nsec != node.AddedTime_nsec))) || (((this.DocumentID != node.DocumentID) || (this.HasDocumentID != node.HasDocumentID)) ||
                        (this.IsSparse != node.IsSparse)))
                        || (this.SparseLogicalSize != node.SparseLogicalSize)) {
                return false;
            }
            List<Hole> holes = this.Holes ?? new List<Hole>();
            List<Hole> holes2 = node.Holes ?? new List<Hole>();
            return System.Linq.Enumerable.SequenceEqual<Hole>(holes, holes2);
        }

        /// <summary>
        /// Non-tree nodes start at 17 and fold in each data location's hash as hash*31+h, with
        /// overflow wrapping. For example, one location with hash h gives 527+h, and an empty list
        /// gives 17. Tree nodes use their tree location's hash. Equals compares both of these
        /// properties, so equal nodes get equal hashes.
        /// </summary>
        public override int GetHashCode() {
            if (!this.IsTree) {
                int hash = 17;
                foreach (BlobLoc loc in this.DataBlobLocs) {
                    hash = unchecked(hash * 31 + loc.GetHashCode());
                }
                return hash;
            }
            return this.TreeBlobLoc.GetHashCode();
        }

        /// <summary>
        /// A region of a sparse item given by a 64-bit offset and length. Two holes are equal when
        /// both values match.
        /// </summary>
        public class Hole {
            public ulong Offset { get; set; }

            public ulong Length { get; set; }

            /// <summary>
            /// Leaves Offset and Length at 0.
            /// </summary>
            public Hole() {
            }

            public Hole(ulong offset, ulong length) {
                this.Offset = offset;
                this.Length = length;
            }

            public override bool Equals(object obj) {
                Node.Hole hole = obj as Node.Hole;
                if (hole == null) {
                    return false;
                }
                return ((this.Offset == hole.Offset) && (this.Length == hole.Length));
            }

            public override int GetHashCode() {
                // XOR makes the hash symmetric: Hole(3,5) and Hole(5,3) hash alike, and any hole
                // whose offset equals its length hashes to 0.
                return (this.Offset.GetHashCode() ^ this.Length.GetHashCode());
            }
        }
    }
}
