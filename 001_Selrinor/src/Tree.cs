/*
 * Holds a versioned map from child names to Node objects, built from a dictionary, a JSON token or
 * a binary stream and written back to either form. The binary layout is a uint32 version and a
 * uint64 child count, then each child's name string followed by that child's node. Node.New is
 * given the tree's version to parse each node. Size and file counts are sums over the children,
 * and equality compares the version plus the children regardless of their order.
 */
using log4net;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Selrinor {
    public class Tree {
        /// <summary>
        /// Stamped by the dictionary-only constructor; trees read from a stream or JSON keep their
        /// stored version instead.
        /// </summary>
        public const int CURRENT_TREE_VERSION = 4;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private uint _version;
        private Dictionary<string, Node> _childNodesByName;

        public Tree(Dictionary<string, Node> theNodesByName) {
            _version = CURRENT_TREE_VERSION;
            // The dictionary is kept by reference, so any later changes the caller makes to it
            // show up in this tree.
            _childNodesByName = theNodesByName;
        }

        /// <summary>
        /// Keeps a version other than the current one, and WriteToStream writes that version
        /// unchanged.
        /// </summary>
        public Tree(uint theVersion, Dictionary<string, Node> theNodesByName) {
            _version = theVersion;
            _childNodesByName = theNodesByName;
        }

        /// <summary>
        /// Expects a version number and a childNodesByName object. A child value that is not an
        /// object reaches Node as null.
        /// </summary>
        public Tree(JToken theJSON) {
            _version = theJSON["version"].Value<uint>();
            _childNodesByName = new Dictionary<string, Node>();
            JObject childNodesByNameJSON = theJSON["childNodesByName"].Value<JObject>();
            foreach (string name in childNodesByNameJSON.Properties().Select(p => p.Name).ToList()) {
                Node childNode = new Node(childNodesByNameJSON[name] as JObject);
                _childNodesByName.Add(name, childNode);
            }
        }

        /// <summary>
        /// Returns null on any read failure, with error as the reader left it, and the partly read
        /// tree is discarded.
        /// </summary>
        public static Tree New(Stream theStream, ref FError error) {
            return new Tree().Init(theStream, ref error);
        }

        /// <summary>
        /// Children are written in the dictionary's enumeration order, which is not sorted, so
        /// equal trees may produce different bytes. Exceptions become an FError with code -1. On
        /// either kind of failure, any bytes already written stay in the stream.
        /// </summary>
        public bool WriteToStream(MemoryStream stream, ref FError error) {
            try {
                IntegerIO.WriteUInt32(_version, stream);
                IntegerIO.WriteUInt64((UInt64)_childNodesByName.Count, stream);
                foreach (string name in _childNodesByName.Keys) {
                    StringIO.Write(name, stream);
                    if (!_childNodesByName[name].WriteToStream(stream, ref error)) {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e) {
                log.Debug(e);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same keys the JSON constructor reads, with the version written as a number.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret.Add("version", _version);
            Dictionary<string, object> nodesByName = new Dictionary<string, object>();
            foreach (string name in _childNodesByName.Keys) {
                nodesByName.Add(name, _childNodesByName[name].ToJSON());
            }
            ret.Add("childNodesByName", nodesByName);
            return ret;
        }

        /// <summary>
        /// Returns a fresh copy on each call, so callers can sort or change it without touching the
        /// tree.
        /// </summary>
        public List<string> ChildNodeNames => new List<string>(_childNodesByName.Keys);

        /// <summary>
        /// Returns null for a name that is not present, rather than throwing.
        /// </summary>
        public Node ChildNodeWithName(string theName) {
            if (!_childNodesByName.ContainsKey(theName)) {
                return null;
            }
            return _childNodesByName[theName];
        }

        public UInt32 Version => _version;

        /// <summary>
        /// Sum of each child's ItemSize, and 0 for an empty tree; ContainedFilesCount below sums
        /// the same way.
        /// </summary>
        public UInt64 ItemSize {
            get {
                UInt64 size = 0;
                foreach (Node node in _childNodesByName.Values) {
                    size += node.ItemSize;
                }
                return size;
            }
        }

        public UInt64 ContainedFilesCount {
            get {
                UInt64 cnt = 0;
                foreach (Node node in _childNodesByName.Values) {
                    cnt += node.ContainedFilesCount;
                }
                return cnt;
            }
        }
        /// <summary>
        /// Both name lists are sorted before comparing, so insertion order doesn't matter: {b, a}
        /// and {a, b} match when each same-named pair of nodes is Equal. Identical children under
        /// versions 3 and 4 do not match.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == this) {
                return true;
            }
            if (obj == null || !(obj is Tree)) {
                return false;
            }
            Tree that = obj as Tree;
            if (that.Version != _version) {
                return false;
            }
            List<string> myChildNodeNames = new List<string>(_childNodesByName.Keys);
            myChildNodeNames.Sort();
            List<string> thatChildNodeNames = new List<string>(that.ChildNodeNames);
            thatChildNodeNames.Sort();
            if (!myChildNodeNames.SequenceEqual(thatChildNodeNames)) {
                return false;
            }
            foreach (string name in myChildNodeNames) {
                Node myChild = _childNodesByName[name];
                Node thatChild = that.ChildNodeWithName(name);
                if (!myChild.Equals(thatChild)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Uses only the version and the child count, so two trees that are Equals hash the same.
        /// </summary>
        public override int GetHashCode() {
            return (int)_version + _childNodesByName.Count;
        }

        /// <summary>
        /// Used only by New; the fields stay unset until Init fills them.
        /// </summary>
        private Tree() {}

        /// <summary>
        /// Reads in the same order that WriteToStream writes, and each child's Node is parsed with
        /// the version just read. A duplicate child name makes Dictionary.Add throw
        /// ArgumentException, which is not caught here.
        /// </summary>
        private Tree Init(Stream stream, ref FError error) {
            if (!IntegerIO.ReadUInt32(ref _version, stream, ref error)) {
                return null;
            }
            ulong theChildNodeCount = 0;
            if (!IntegerIO.ReadUInt64(ref theChildNodeCount, stream, ref error)) {
                return null;
            }
            _childNodesByName = new Dictionary<string, Node>();
            for (ulong i = 0; i < theChildNodeCount; i++) {
                string childNodeName = null;
                if (!StringIO.Read(ref childNodeName, stream, ref error)) {
                    return null;
                }

                Node childNode = Node.New(stream, _version, ref error);
                if (childNode == null) {
                    return null;
                }
                _childNodesByName.Add(childNodeName, childNode);
            }
            return this;
        }

        /// <summary>
        /// Domain string for the FError that WriteToStream creates when an exception occurs.
        /// </summary>
        private string GetErrorDomain() {
            return "TreeErrorDomain";
        }
    }
}
