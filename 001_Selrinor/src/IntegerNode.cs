/*
 * Wraps a 64-bit integer as a plist node; equality compares the full long value.
 */
namespace Selrinor
{
    public class IntegerNode : PListNode
    {
        private long value;

        public IntegerNode(long l)
        {
            value = l;
        }

        public long LongValue() { return value; }
        /// <summary>
        /// The cast keeps only the low 32 bits in the default unchecked context; for example,
        /// 4294967297 gives 1.
        /// </summary>
        public int IntValue() { return (int)value; }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_INTEGER;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is IntegerNode)) return false;
            return (obj as IntegerNode).value == value;
        }

        public override int GetHashCode()
        {
            int result = 1;
            // Only the low 32 bits feed the hash, so equal values always hash alike, but values
            // differing only above bit 31 share a hash.
            result = 31 * result + (int)value;
            return result;
        }


    }
}
