/*
 * Keeps a property-list dictionary as a hash map for lookup plus a separate list that records key
 * order, and Put updates both together. The typed Put helpers wrap plain values in node objects,
 * and the typed getters cast the stored value back. Parsing from XML goes through XMLPlistReader,
 * and serialising goes through XMLPlistWriter, which walks the keys in the recorded order.
 * Equality and the hash depend on that order as well as on the entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Selrinor
{
    public class DictNode : PListNode
    {
        /// <summary>
        /// Values are typed as object, but each value getter casts them to a node type, so anything
        /// stored must be a PListNode to be read back.
        /// </summary>
        private Dictionary<string, object> dict = new Dictionary<string, object>();
        /// <summary>
        /// Holds each key once, in the order of its last Put.
        /// </summary>
        private List<string> orderedKeys = new List<string>();

        public static DictNode DictNodeWithXMLData(byte[] theXMLData, ref FError error)
        {
            XMLPlistReader reader = new XMLPlistReader(theXMLData);
            return reader.Read(ref error);
        }

        /// <summary>
        /// Replacing an existing key moves it to the end: putting a, b, then a again leaves the
        /// order b, a.
        /// </summary>
        public void Put(string key, object value)
        {
            dict[key] = value;
            int i = orderedKeys.IndexOf(key);
            if (i >= 0)
            {
                orderedKeys.RemoveAt(i);
            }
            orderedKeys.Add(key);
        }

        public void PutString(string key, string value)
        {
            Put(key, new StringNode(value));
        }

        public void PutInt(string key, int value)
        {
            Put(key, new IntegerNode(value));
        }

        public void PutLong(string key, long value)
        {
            Put(key, new IntegerNode(value));
        }

        public void PutDouble(string key, double value)
        {
            Put(key, new RealNode(value));
        }

        public void PutBoolean(string key, bool value)
        {
            Put(key, new BooleanNode(value));
        }

        public bool ContainsKey(string theKey)
        {
            return dict.ContainsKey(theKey);
        }

        /// <summary>
        /// The list returned is the one this node keeps, not a copy.
        /// </summary>
        public List<string> GetOrderedKeys()
        {
            return orderedKeys;
        }

        public PListNode GetNodeForKey(string key)
        {
            // A missing key throws KeyNotFoundException and a value of another type throws
            // InvalidCastException; the typed getters below behave the same way.
            return (PListNode)dict[key];
        }

        public StringNode StringNodeForKey(string key)
        {
            return (StringNode)dict[key];
        }

        public DictNode DictNodeForKey(string key)
        {
            return (DictNode)dict[key];
        }

        public BooleanNode BooleanNodeForKey(string key)
        {
            return (BooleanNode)dict[key];
        }

        public RealNode RealNodeForKey(string key)
        {
            return (RealNode)dict[key];
        }
        
        public IntegerNode IntegerNodeForKey(string key)
        {
            return (IntegerNode)dict[key];
        }
        
        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_DICT;
        }

        public byte[] ToXMLData(ref FError error)
        {
            byte[] ret = null;
            using (MemoryStream ms = new MemoryStream())
            {
                XMLPlistWriter writer = new XMLPlistWriter(ms);
                // On a writer failure null is returned and error carries the writer's error.
                if (!writer.WritePlist(this, ref error))
                {
                    return null;
                }
                ret = ms.ToArray();
            }
            return ret;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is DictNode)) {
                return false;
            }
            DictNode other = obj as DictNode;
            // Key order is compared first, so dictionaries with the same entries inserted in a
            // different order are not equal.
            if (!other.orderedKeys.SequenceEqual(this.orderedKeys)) {
                return false;
            }
            // Except compares key and value pairs with their default equality, which uses each
            // value's Equals; with equal counts and no pair of the other node missing from this
            // one, the entries match.
            if (other.dict.Count != this.dict.Count
                || other.dict.Except(this.dict).Any()) {
                return false;
            }
            return true;
        }

        public override int GetHashCode() 
        {
            int hash = 31;
            int ret = 1;
            unchecked
            {
                foreach (string key in orderedKeys)
                {
                    object value = dict[key];
                    ret = hash * ret + key.GetHashCode();
                    ret = hash * ret + (value == null ? 0 : value.GetHashCode());
                }
            }
            return ret;
        }
    }
}
