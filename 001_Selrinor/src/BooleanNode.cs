/*
 * Wraps one bool as a plist node, fixed at construction; Equals and GetHashCode depend only on
 * that value.
 */
namespace Selrinor
{
    public class BooleanNode : PListNode
    {
        private bool value;

        public BooleanNode(bool theValue)
        {
            value = theValue;
        }

        public bool BoolValue() { return value; }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_BOOLEAN;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is BooleanNode)) return false;
            return (obj as BooleanNode).value == value;
        }

        public override int GetHashCode()
        {
            int result = 1;
            // True gives 31 + 1231 = 1262 and false gives 31 + 1237 = 1268.
            result = 31 * result + (value ? 1231 : 1237);
            return result;
        }
    }
}
