/*
 * Wraps a double as a property-list node, equal to another real node when the two values compare
 * equal with ==.
 */
namespace Selrinor
{
    public class RealNode : PListNode
    {
        private double value;

        public RealNode(double theValue)
        {
            this.value = theValue;
        }

        public double DoubleValue()
        {
            return value;
        }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_REAL;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RealNode)) {
                return false;
            }
            // With ==, NaN never equals itself and 0.0 equals -0.0.
            return (obj as RealNode).value == this.value;
        }

        public override int GetHashCode() 
        {
            int hash = 31;
            int ret = 1;
            // The cast truncates toward zero, so 2.2 and 2.7 both hash to 33.
            ret = hash * ret + (int)value;
            return ret;
        }
    }
}
