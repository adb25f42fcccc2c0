/*
 * Reads one binary tree record from a stream and can convert it to and from a compact browse JSON
 * form and a dictionary form. A record holds a directory's own metadata plus named child nodes and
 * named missing nodes. New creates an empty instance and hands the stream to Init, which checks
 * the 8-byte header and version, then reads fields in a fixed order; which fields are present
 * depends on the version. Any failed read stops parsing, leaves error set and returns null.
 * NewWithBrowseJSONData rebuilds only the child nodes from bytes made by BrowseJSONData, leaving
 * all other metadata at defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using log4net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BlobKeyCompressionType = Selrinor.BlobKey.BlobKeyCompressionType;

namespace Selrinor
{
    public class Arq5Tree
    {
		/// <summary>
		/// Newest header version Init accepts; trees built by the constructor or from browse JSON
		/// also carry this version.
		/// </summary>
		public const int CURRENT_TREE_VERSION = 22;

        /// <summary>
        /// Version parsed from the header by Init; it decides which optional fields were present on
        /// the stream and is passed on to every child node and blob key read.
        /// </summary>
        protected int _treeVersion;

        /// <summary>
        /// Null when the stream held no sha1 for the xattrs key; ToJSON then leaves this key out.
        /// </summary>
        protected BlobKey _xattrsBlobKey;
        /// <summary>
        /// Counted in AggregateUncompressedDataSize together with the children's sizes.
        /// </summary>
        protected ulong _xattrsSize;
        protected BlobKey _aclBlobKey;
        protected int _uid;
        protected int _gid;
        protected int _mode;
        protected long _mtime_sec;
        protected long _mtime_nsec;
        protected long _flags;
        protected int _finderFlags;
        protected int _extendedFinderFlags;
        protected int _st_dev;
        protected int _st_ino;
        protected int _st_nlink;
        protected int _st_rdev;
        protected long _ctime_sec;
        protected long _ctime_nsec;
        protected long _createTime_sec;
        protected long _createTime_nsec;
        protected long _st_blocks;
        protected uint _st_blksize;

        /// <summary>
        /// Entries from the record's missing-nodes section (version 18 and later), keyed by name;
        /// kept apart from _nodes and not counted in the aggregate size.
        /// </summary>
        protected Dictionary<string, Arq5Node> _missingNodes;
        /// <summary>
        /// Child entries keyed by name, filled either by Init or by NewWithBrowseJSONData.
        /// </summary>
        protected Dictionary<string, Arq5Node> _nodes;
        
		/// <summary>
		/// Returns null with error set if the stream is short, the header is not recognized or the
		/// version is rejected.
		/// </summary>
		public static Arq5Tree New(Stream theStream, 
			ref FError error)
		{
			return new Arq5Tree().Init(theStream, 
				ref error);
		}

		/// <summary>
		/// Starts with empty node maps and the current version, so an instance made here rather
		/// than by Init can still be serialized.
		/// </summary>
		public Arq5Tree() {
            _treeVersion = CURRENT_TREE_VERSION;
            _missingNodes = new Dictionary<string, Arq5Node>();
            _nodes = new Dictionary<string, Arq5Node>();
        }

		/// <summary>
		/// Domain string used in every FError this class creates.
		/// </summary>
		public string GetErrorDomain() {
			return "TreeErrorDomain";
		}

		// public properties

        public int TreeVersion {
            get {
                return _treeVersion;
            }
        }
        
        /// <summary>
        /// Sum of the xattrs size and each direct child's UncompressedDataSize; missing nodes are
        /// not counted. For example, an xattrs size of 100 and two children of 400 and 500 give
        /// 1000.
        /// </summary>
        public ulong AggregateUncompressedDataSize {
            get {
                ulong ret = _xattrsSize;
                foreach (Arq5Node node in _nodes.Values) {
                    ret += node.UncompressedDataSize;
                }
                return ret;
            }
        }
        
        public BlobKey XattrsBlobKey {
            get {
                return _xattrsBlobKey;
            }            
        }
        
        public ulong XattrsSize {
            get {
                return _xattrsSize;
            }
        }
        
        public BlobKey AclBlobKey {
            get {
                return _aclBlobKey;
            }
        }
        
        public int Uid {
            get {
                return _uid;
            }
        }

        public int Gid {
            get {
                return _gid;
            }
        }
        
        public int Mode {
            get {
                return _mode;
            }
        }
        
        public long Mtime_sec {
            get {
                return _mtime_sec;
            }
        }
        
        public long Mtime_nsec {
            get {
                return _mtime_nsec;
            }
        }
        
        public long Flags {
            get {
                return _flags;
            }
        }
        
        public int FinderFlags {
            get {
                return _finderFlags;
            }
        }
        
        public int ExtendedFinderFlags {
            get {
                return _extendedFinderFlags;
            }
        }

        public int St_dev {
            get {
                return _st_dev;
            }
        }

        public int St_ino {
            get {
                return _st_ino;
            }
        }

        public int St_nlink {
            get {
                return _st_nlink;
            }
        }

        public int St_rdev {
            get {
                return _st_rdev;
            }
        }

        public long Ctime_sec {
            get {
                return _ctime_sec;
            }
        }
        
        public long Ctime_nsec {
            get {
                return _ctime_nsec;
            }
        }

        public long CreateTime_sec {
            get {
                return _createTime_sec;
            }
        }
        
        public long CreateTime_nsec {
            get {
                return _createTime_nsec;
            }
        }

        public long St_blocks {
            get {
                return _st_blocks;
            }
        }
        
        public uint St_blksize {
            get {
                return _st_blksize;
            }
        }
        
        /// <summary>
        /// Builds a new list on each call, so callers can change it without touching the tree.
        /// </summary>
        public List<string> ChildNodeNames {
            get {
                return new List<string>(_nodes.Keys);
            }
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public Arq5Node GetChildNodeWithName(string theName)
        {
            if (_nodes.ContainsKey(theName)) {
                return _nodes[theName];
            }
            return null;
        }

        /// <summary>
        /// True if this tree has missing entries of its own or if any child that is a tree reports
        /// missing items; children that are not trees are not checked.
        /// </summary>
        public bool ContainsMissingItems
        {
            get {
                if (_missingNodes.Count > 0) {
                    return true;
                }
                foreach (Arq5Node node in _nodes.Values) {
                    if (node.IsTree && node.TreeContainsMissingItems) {
                        return true;
                    }
                }
                return false;
            }
        }
        
        public IEnumerable<string> MissingChildNodeNames {
            get {
                return _missingNodes.Keys;
            }
        }

        /// <summary>
        /// Unlike GetChildNodeWithName, an unknown name makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public Arq5Node GetMissingChildNodeWithName(string theName)
        {
            return _missingNodes[theName];
        }

        /// <summary>
        /// Packs seconds and nanoseconds into whole seconds and drops the fraction: 100 s and
        /// 600000000 ns give 100.6, cast to 100. The stat creation time is turned into seconds
        /// since 1970 and cast to long before the comparison, so only whole-second differences
        /// count.
        /// </summary>
        public bool CtimeMatchesStat(Stat info) {
            long packedCtime = (long)(Ctime_sec + Ctime_nsec / 1e+09);
            FError error = null;
            DateTime? statCtime = info.CreationTimeUtc;
            // A stat entry with no creation time counts as a mismatch.
            if (!statCtime.HasValue) {
                log.Error("error getting creation time of " + info.Name + ": " + error.Description);
                return false;
            }
            return (long)Dates.TimeIntervalSince1970(statCtime.Value) == packedCtime;
        }

		#region JSON deserialization

		/// <summary>
		/// Writes {"nodes": [...]} as UTF-8 without a byte order mark, and each child writes its
		/// own entry after its name. Only children are included, not the tree's metadata or missing
		/// nodes; this is the input NewWithBrowseJSONData expects.
		/// </summary>
		public byte[] BrowseJSONData()
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(ms, new UTF8Encoding(false)))
                using (JsonTextWriter jsonWriter = new JsonTextWriter(writer)) {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("nodes");
                    jsonWriter.WriteStartArray();
                    foreach (var kvp in _nodes) {
                        kvp.Value.WriteBrowseJSON(kvp.Key, jsonWriter);
                    }
                    jsonWriter.WriteEndArray();
                    jsonWriter.WriteEndObject();
                }
                // Runs after the writers are disposed, which flushes them, so the array holds the
                // whole document; ToArray still works on the closed MemoryStream.
                data = ms.ToArray();
            }
            return data;
        }

        /// <summary>
        /// Builds a tree holding only child nodes: metadata fields keep their zero defaults and the
        /// version stays at the current one. Returns null with error set if the top level has the
        /// wrong shape or if any exception occurs while parsing.
        /// </summary>
        public static Arq5Tree NewWithBrowseJSONData(byte[] theData,
                                            ref FError error)
        {
            Arq5Tree tree;
            try {
                tree = new Arq5Tree();
                using (JsonTextReader reader = new JsonTextReader(new StreamReader(new MemoryStream(theData, false), Encoding.UTF8))) {
                    // Keeps date-like strings as plain strings, so node entries receive them
                    // unchanged.
                    reader.DateParseHandling = DateParseHandling.None;
                    if (!reader.Read() || reader.TokenType != JsonToken.StartObject) {
                        error = new FError(tree.GetErrorDomain(), -1, "invalid Arq 5 browse JSON: expected an object");
                        return null;
                    }
                    // Walks the top-level properties; the value of any property other than nodes
                    // is skipped whole, nested content included.
                    while (reader.Read() && reader.TokenType == JsonToken.PropertyName) {
                        string propertyName = (string)reader.Value;
                        if (!reader.Read()) {
                            break;
                        }
                        if (propertyName != "nodes") {
                            reader.Skip();
                            continue;
                        }
                        if (reader.TokenType != JsonToken.StartArray) {
                            error = new FError(tree.GetErrorDomain(), -1, "invalid Arq 5 browse JSON: nodes is not an array");
                            return null;
                        }
                        // Each node entry is an array whose first element is the child name. The
                        // loop ends at the first token that is not an array start, normally the
                        // end of the nodes array. A repeated name replaces the earlier node.
                        while (reader.Read() && reader.TokenType == JsonToken.StartArray) {
                            JArray array = JArray.Load(reader);
                            tree._nodes[array[0].Value<string>()] = Arq5Node.NewWithBrowseJSON(array);
                        }
                    }
                }

            } catch (Exception e) {
                // Exceptions from malformed JSON or from node parsing are turned into an error
                // result here rather than passed to the caller.
                log.Error("error parsing Arq 5 browse JSON (" + theData.Length + " bytes): " + e.Message);
                error = new FError(new Arq5Tree().GetErrorDomain(), -1, "error parsing Arq 5 tree: " + e.Message);
                return null;
            }
            return tree;
        }

        #endregion

        #region serialization

        /// <summary>
        /// Key-value form of every field; blob keys are left out when null, while missingNodes and
        /// nodes are always present and are empty when there are none.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();

            ret.Add("treeVersion", _treeVersion);
            if (_xattrsBlobKey != null) {
                ret.Add("xattrsBlobKey", _xattrsBlobKey.ToJSON());
            }
            ret.Add("xattrsSize", _xattrsSize);
            if (_aclBlobKey != null) {
                ret.Add("aclBlobKey", _aclBlobKey.ToJSON());
            }
            ret.Add("uid", _uid);
            ret.Add("gid", _gid);
            ret.Add("mode", _mode);
            ret.Add("mtime_sec", _mtime_sec);
            ret.Add("mtime_nsec", _mtime_nsec);
            ret.Add("flags", _flags);
            ret.Add("finderFlags", _finderFlags);
            ret.Add("extendedFinderFlags", _extendedFinderFlags);
            ret.Add("st_dev", _st_dev);
            ret.Add("st_ino", _st_ino);
            ret.Add("st_nlink", _st_nlink);
            ret.Add("st_rdev", _st_rdev);
            ret.Add("ctime_sec", _ctime_sec);
            ret.Add("ctime_nsec", _ctime_nsec);
            ret.Add("createTime_sec", _createTime_sec);
            ret.Add("createTime_nsec", _createTime_nsec);
            ret.Add("st_blocks", _st_blocks);
            ret.Add("st_blksize", _st_blksize);

            var missing = new Dictionary<string, Dictionary<string, object>>();
            foreach (string name in _missingNodes.Keys) {
                missing.Add(name, _missingNodes[name].ToJSON());
            }
            ret.Add("missingNodes", missing);

            var nodes = new Dictionary<string, Dictionary<string, object>>();
            foreach (string name in _nodes.Keys) {
                nodes.Add(name, _nodes[name].ToJSON());
            }
            ret.Add("nodes", nodes);

            return ret;
        }

        #endregion
        
        /// <summary>
        /// Compares the version, the blob keys through Objects.AreEqual, every stat field and both
        /// node maps, entry by entry in enumeration order.
        /// </summary>
        public override bool Equals(object obj) {
            Arq5Tree other = obj as Arq5Tree;
            if (other == null) {
                return false;
            }
            return  _treeVersion == other._treeVersion &&
                    Objects.AreEqual(_xattrsBlobKey, other.XattrsBlobKey) &&
                    _xattrsSize == other._xattrsSize &&
                    Objects.AreEqual(_aclBlobKey, other.AclBlobKey) &&
                    _uid == other.Uid &&
                    _gid == other.Gid &&
                    _mode == other.Mode &&
                    _mtime_sec == other.Mtime_sec &&
                    _mtime_nsec == other.Mtime_nsec &&
                    _flags == other.Flags &&
                    _finderFlags == other.FinderFlags &&
                    _extendedFinderFlags == other.ExtendedFinderFlags &&
                    _st_dev == other.St_dev &&
                    _st_ino == other.St_ino &&
                    _st_nlink == other.St_nlink &&
                    _st_rdev == other.St_rdev &&
                    _ctime_sec == other.Ctime_sec &&
                    _ctime_nsec == other.Ctime_nsec &&
                    _createTime_sec == other.CreateTime_sec &&
                    _createTime_nsec == other.CreateTime_nsec &&
                    _missingNodes.SequenceEqual(other._missingNodes) &&
                    _st_blocks == other.St_blocks &&
                    _st_blksize == other.St_blksize &&
                    _nodes.SequenceEqual(other._nodes);
        }
        
        public override int GetHashCode() {
            return _treeVersion + _nodes.GetHashCode();
        }

        #region private

        /// <summary>
        /// Reads the record in the exact order of the binary layout. Each step returns null as soon
        /// as a read fails, leaving this instance partly filled; New then passes that null on.
        /// </summary>
        private Arq5Tree Init(Stream theStream, ref FError error) {
            // The header is exactly 8 bytes, such as TreeV022, which the regex below parses to
            // version 22; a stream shorter than 8 bytes fails here.
            byte[] headerBytes = Streams.ReadExactly(theStream, 8, ref error);
            if (headerBytes == null) {
                return null;
            }
            string headerString = Encoding.UTF8.GetString(headerBytes);
            Match match = Regex.Match(headerString, "^TreeV(\\d+)$");
            if (!match.Success) {
                error = new FError(GetErrorDomain(), FError.ERROR_INVALID_OBJECT_VERSION, "invalid Tree header: " + headerString);
                return null;
            }
            
            _treeVersion = int.Parse(match.Groups[1].Value);
            // Versions above 22, below 10, or equal to 13 are rejected, so only 10 to 22 except 13
            // get past these checks.
            if (_treeVersion > CURRENT_TREE_VERSION) {
                error = new FError(GetErrorDomain(), FError.ERROR_INVALID_OBJECT_VERSION, "invalid Tree version: " + _treeVersion);
                return null;
            }

            if (_treeVersion < 10) {
                error = new FError(GetErrorDomain(), FError.ERROR_INVALID_OBJECT_VERSION, "invalid Tree version: " + _treeVersion);
                return null;
            }

            if (_treeVersion == 13) {
                // We never saved trees as v13.
                error = new FError(GetErrorDomain(), FError.ERROR_INVALID_OBJECT_VERSION, "invalid Tree version: " + _treeVersion);
                return null;
            }
            
            // Get compression type.
            BlobKeyCompressionType xattrsCompressionType = BlobKeyCompressionType.BlobKeyCompressionNone;
            BlobKeyCompressionType aclCompressionType = BlobKeyCompressionType.BlobKeyCompressionNone;
            // Versions 12 to 18 store one boolean per key that selects Gzip or no compression.
            // Version 19 and later store a 32-bit value that is cast straight to the compression
            // enum. Earlier versions have no such field and use no compression.
            if (_treeVersion >= 12 && _treeVersion <= 18) {
                bool xattrsIsCompressed = false;
                bool aclIsCompressed = false;
                if (!BooleanIO.Read(ref xattrsIsCompressed, theStream, ref error)) {
                    return null;
                }
                if (!BooleanIO.Read(ref aclIsCompressed, theStream, ref error)) {
                    return null;
                }
                xattrsCompressionType = xattrsIsCompressed ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
                aclCompressionType = aclIsCompressed ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
            }
            if (_treeVersion >= 19) {
                uint xattrsIsCompressed = 0;
                uint aclIsCompressed = 0;
                if (!IntegerIO.ReadUInt32(ref xattrsIsCompressed, theStream, ref error) || !IntegerIO.ReadUInt32(ref aclIsCompressed, theStream, ref error)) {
                    return null;
                }
                xattrsCompressionType = (BlobKeyCompressionType)xattrsIsCompressed;
                aclCompressionType = (BlobKeyCompressionType)aclIsCompressed;
            }

            // The compression type is not stored with the key itself; it comes from the values
            // read above and is attached to the key here.
            if (!BlobKeyIO.Read(ref _xattrsBlobKey, theStream, _treeVersion, xattrsCompressionType, ref error)) {
                return null;
            }
            
            ulong xattrsSize = 0;
            if (!IntegerIO.ReadUInt64(ref xattrsSize, theStream, ref error)) {
                return null;
            }
            _xattrsSize = xattrsSize;
            
            if (!BlobKeyIO.Read(ref _aclBlobKey, theStream, _treeVersion, aclCompressionType, ref error)) {
                return null;
            }

            // Values stored as unsigned integers are cast to the signed types of the fields.
            uint uid = 0;
            if (!IntegerIO.ReadUInt32(ref uid, theStream, ref error)) {
                return null;
            }
            _uid = (int)uid;
            
            uint gid = 0;
            if (!IntegerIO.ReadUInt32(ref gid, theStream, ref error)) {
                return null;
            }
            _gid = (int)gid;

            uint mode = 0;
            if (!IntegerIO.ReadUInt32(ref mode, theStream, ref error)) {
                return null;
            }
            _mode = (int)mode;
            
            ulong mtime_sec = 0;
            if (!IntegerIO.ReadUInt64(ref mtime_sec, theStream, ref error)) {
                return null;
            }
            _mtime_sec = (long)mtime_sec;
            
            ulong mtime_nsec = 0;
            if (!IntegerIO.ReadUInt64(ref mtime_nsec, theStream, ref error)) {
                return null;
            }
            _mtime_nsec = (long)mtime_nsec;
            
            ulong flags = 0;
            if (!IntegerIO.ReadUInt64(ref flags, theStream, ref error)) {
                return null;
            }
            _flags = (long)flags;
            
            uint finderFlags = 0;
            if (!IntegerIO.ReadUInt32(ref finderFlags, theStream, ref error)) {
                return null;
            }
            _finderFlags = (int)finderFlags;
            
            uint extendedFinderFlags = 0;
            if (!IntegerIO.ReadUInt32(ref extendedFinderFlags, theStream, ref error)) {
                return null;
            }
            _extendedFinderFlags = (int)extendedFinderFlags;
            
            uint st_dev = 0;
            if (!IntegerIO.ReadUInt32(ref st_dev, theStream, ref error)) {
                return null;
            }
            _st_dev = (int)st_dev;
            
            uint st_ino = 0;
            if (!IntegerIO.ReadUInt32(ref st_ino, theStream, ref error)) {
                return null;
            }
            _st_ino = (int)st_ino;
            
            uint st_nlink = 0;
            if (!IntegerIO.ReadUInt32(ref st_nlink, theStream, ref error)) {
                return null;
            }
            _st_nlink = (int)st_nlink;
            
            uint st_rdev = 0;
            if (!IntegerIO.ReadUInt32(ref st_rdev, theStream, ref error)) {
                return null;
            }
            _st_rdev = (int)st_rdev;
            
            ulong ctime_sec = 0;
            if (!IntegerIO.ReadUInt64(ref ctime_sec, theStream, ref error)) {
                return null;
            }
            _ctime_sec = (long)ctime_sec;
            
            ulong ctime_nsec = 0;
            if (!IntegerIO.ReadUInt64(ref ctime_nsec, theStream, ref error)) {
                return null;
            }
            _ctime_nsec = (long)ctime_nsec;

            ulong st_blocks = 0;
            if (!IntegerIO.ReadUInt64(ref st_blocks, theStream, ref error)) {
                return null;
            }
            _st_blocks = (long)st_blocks;

            // Read straight into the field because the field is already unsigned.
            if (!IntegerIO.ReadUInt32(ref _st_blksize, theStream, ref error)) {
                return null;
            }
            
            // Versions 11 to 16 carry an extra 64-bit flags value; it is read only to keep the
            // stream position right and is then discarded.
            if (_treeVersion >= 11 && _treeVersion <= 16) {
                ulong st_flags = 0;
                if (!IntegerIO.ReadUInt64(ref st_flags, theStream, ref error)) {
                    return null;
                }
            }
            
            // Creation time fields exist from version 15 on; older trees leave both at zero.
            if (_treeVersion >= 15) {
                ulong createTicks = 0;
                if (!IntegerIO.ReadUInt64(ref createTicks, theStream, ref error)) {
                    return null;
                }
                _createTime_sec = (long)createTicks;

                ulong createTicksNano = 0;
                if (!IntegerIO.ReadUInt64(ref createTicksNano, theStream, ref error)) {
                    return null;
                }
                _createTime_nsec = (long)createTicksNano;
            }
            
            // From version 18, a missing-nodes section follows: a 32-bit count, then name and node
            // pairs, each node read with the tree's version.
            if (_treeVersion >= 18) {
                uint missingNodesCount = 0;
                if (!IntegerIO.ReadUInt32(ref missingNodesCount, theStream, ref error)) {
                    return null;
                }
                
                for (uint i = 0; i < missingNodesCount; i++) {
                    string childName = null;
                    if (!StringIO.Read(ref childName, theStream, ref error)) {
                        return null;
                    }
                    Arq5Node node = Arq5Node.New(theStream, _treeVersion, ref error);
                    if (node == null) {
                        return null;
                    }
                    // Dictionary.Add throws ArgumentException on a repeated name, and Init does
                    // not catch it.
                    _missingNodes.Add(childName, node);
                }
            }
            
            // The child section appears in every accepted version: a count, then name and node
            // pairs in order.
            uint childNodesCount = 0;
            if (!IntegerIO.ReadUInt32(ref childNodesCount, theStream, ref error)) {
                return null;
            }
            
            for (uint i = 0; i < childNodesCount; i++) {
                string childName = null;
                if (!StringIO.Read(ref childName, theStream, ref error)) {
                    return null;
                }
                Arq5Node node = Arq5Node.New(theStream, _treeVersion, ref error);
                if (node == null) {
                    return null;
                }
                _nodes.Add(childName, node);
            }
            return this;
        }

        #endregion

        /// <summary>
        /// Logger for parse and stat errors in this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
