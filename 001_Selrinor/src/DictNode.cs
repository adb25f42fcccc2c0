/*
 * Represents a plist dictionary. Values are stored in a string-keyed map, while a separate list
 * records key order, so GetOrderedKeys and the XML output follow the order of the latest Put for
 * each key. Put keeps the two collections in step. The typed Put helpers wrap primitives in node
 * objects, and the typed getters cast stored values back. Instances are built from XML bytes
 * through XMLPlistReader and written back to bytes through XMLPlistWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selrinor
{
  public class DictNode : PListNode
  {
    /// <summary>
    /// Values are typed object, but GetNodeForKey casts them to PListNode, so a stored value of any
    /// other type makes that call throw InvalidCastException.
    /// </summary>
    private Dictionary<string, object> dict = new Dictionary<string, object>();
    private List<string> orderedKeys = new List<string>();

    public static DictNode DictNodeWithXMLData(byte[] theXMLData, ref FError error)
    {
      XMLPlistReader xmlReader = new XMLPlistReader(theXMLData);
      return xmlReader.Read(ref error);
    }

    public void Put(string key, object value)
    {
      dict[key] = value;
      // Putting an existing key replaces its value and moves the key to the end; for example, keys
      // a,b,c followed by Put("a") leave the order b,c,a.
      int i = orderedKeys.IndexOf(key);
      if (i >= 0) orderedKeys.RemoveAt(i);
      orderedKeys.Add(key);
    }

    public void PutString(string key, string value) { Put(key, new StringNode(value)); }
    public void PutInt(string key, int value) { Put(key, new IntegerNode(value)); }
    public void PutLong(string key, long value) { Put(key, new IntegerNode(value)); }
    public void PutDouble(string key, double value) { Put(key, new RealNode(value)); }
    public void PutBoolean(string key, bool value) { Put(key, new BooleanNode(value)); }

    public bool ContainsKey(string theKey) { return dict.ContainsKey(theKey); }

    public List<string> GetOrderedKeys()
    {
      // Returns the live list, not a copy, so changes made by a caller alter this dictionary's key
      // order without touching dict.
      return orderedKeys;
    }

    /// <summary>
    /// A missing key throws KeyNotFoundException. The typed getters below also throw
    /// InvalidCastException when the stored node is of another kind.
    /// </summary>
    public PListNode GetNodeForKey(string key) { return (PListNode)dict[key]; }

    public StringNode StringNodeForKey(string key) { return (StringNode)dict[key]; }
    public DictNode DictNodeForKey(string key) { return (DictNode)dict[key]; }
    public BooleanNode BooleanNodeForKey(string key) { return (BooleanNode)dict[key]; }
    public RealNode RealNodeForKey(string key) { return (RealNode)dict[key]; }
    public IntegerNode IntegerNodeForKey(string key) { return (IntegerNode)dict[key]; }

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
        // On writer failure this returns null with error set by the writer; the using block still
        // disposes the stream.
        if (!writer.WritePlist(this, ref error)) return null;
        ret = ms.ToArray();
      }
      return ret;
    }
    public override bool Equals(object obj)
    {
      if (obj == null || !(obj is DictNode)) return false;
      DictNode theNode = (obj as DictNode);
      // Key order is part of equality, so the same pairs put in a different order are unequal.
      if (!theNode.orderedKeys.SequenceEqual(orderedKeys)) return false;
      foreach (string key in orderedKeys)
      {
        // Values are compared with their own Equals, recursing into nested nodes.
        if (!dict[key].Equals(theNode.dict[key])) return false;
      }
      return true;
    }

    public override int GetHashCode()
    {
      int result = 1;
      // Hashes the keys in order, so Equal dictionaries hash alike.
      foreach (string key in orderedKeys) result = 31 * result + key.GetHashCode();
      return result;
    }

  }
}
