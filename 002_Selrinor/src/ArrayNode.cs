/*
 * Holds an ordered list of property-list nodes for the array case, with value equality: two arrays
 * are equal when they hold equal elements in the same order, and the hash follows the same
 * elements in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
    public class ArrayNode : PListNode
    {
        private List<PListNode> list = new List<PListNode>();

        public void Add(PListNode node)
        {
            list.Add(node);
        }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_ARRAY;
        }

        public int Size
        {
            get { return list.Count; }
        }

        /// <summary>
        /// Indexes the list directly, so an index outside 0..Size-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public PListNode GetPListNodeAtIndex(int i)
        {
            return list[i];
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ArrayNode))
            {
                return false;
            } 
            // SequenceEqual compares element by element with each element's Equals, so order
            // matters and a null element matches only null.
            return (obj as ArrayNode).list.SequenceEqual(this.list);
        }

        /// <summary>
        /// This hash is combined from the hashes of the elements, in order, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (PListNode node in this.list)
                {
                    // With one element hashing to 5 the result is 17*31+5 = 532; unchecked lets
                    // long arrays wrap instead of throwing.
                    hash = hash * 31 + (node == null ? 0 : node.GetHashCode());
                }
                return hash;
            }
        }
    }
}
