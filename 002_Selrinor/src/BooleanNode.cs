/*
 * Wraps a single bool as a property-list node, equal to another boolean node only when both hold
 * the same value.
 */
namespace Selrinor
{
    public class BooleanNode : PListNode
    {
        private bool value;

        public BooleanNode(bool theValue)
        {
            this.value = theValue;
        }

        public bool BoolValue()
        {
            return value;
        }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_BOOLEAN;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is BooleanNode)) {
                return false;
            }
            return (obj as BooleanNode).value == this.value;
        }

        public override int GetHashCode() 
        {
            int hash = 31;
            int ret = 1;
            // This gives 31*1+1231 = 1262 for true and 31*1+1237 = 1268 for false, so the two
            // values never share a hash.
            ret = hash * ret + (this.value ? 1231 : 1237);
            return ret;
        }
    }
}
