/*
 * Wraps a 64-bit integer as a property-list node, equal to another integer node only when the
 * values match.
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

        public long LongValue()
        {
            return value;
        }

        public int IntValue()
        {
            // The cast keeps only the low 32 bits, so 4294967297 gives 1.
            return (int)value;
        }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_INTEGER;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is IntegerNode)) {
                return false;
            }
            return (obj as IntegerNode).value == this.value;
        }

        public override int GetHashCode() 
        {
            int hash = 31;
            int ret = 1;
            // Only the low 32 bits feed the hash, so values that differ above them, like 1 and
            // 4294967297, share a hash.
            ret = hash * ret + (int)value;
            return ret;
        }
    }
}
