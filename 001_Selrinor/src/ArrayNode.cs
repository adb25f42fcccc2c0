/*
 * Holds a plist array as an ordered list of child nodes. Elements are appended with Add and read
 * back by index. Equality compares the elements pairwise in order, using each element's own
 * Equals.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
  public class ArrayNode : PListNode
    {
        private List<PListNode> list = new List<PListNode>();

        /// <summary>
        /// Appends at the end and keeps insertion order; duplicates and null are accepted.
        /// </summary>
        public void Add(PListNode node) { list.Add(node); }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_ARRAY;
        }

        public override bool Equals(object obj)
        {
            // The type check comes first, so null or another node kind is simply unequal instead
            // of failing a cast.
            if (obj == null || !(obj is ArrayNode)) return false;
            return (obj as ArrayNode).list.SequenceEqual(list);
        }

        public override int GetHashCode()
        {
            // The hash combines the element hashes in order, so arrays that are Equal hash alike.
            return list.Aggregate(17, (h, n) => unchecked(h * 31 + (n == null ? 0 : n.GetHashCode())));
        }

        public int Size { get { return list.Count; } }

        public PListNode GetPListNodeAtIndex(int i)
        {
            // Throws ArgumentOutOfRangeException for i outside 0 to Size-1.
            return list[i];
        }




    }
}
