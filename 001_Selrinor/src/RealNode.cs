/*
 * Wraps a double as a plist node; equality compares the values with ==, so 0.0 and -0.0 count as
 * equal.
 */
namespace Selrinor
{
    public class RealNode : PListNode
    {
        private double value;

        public RealNode(double theValue)
        {
            value = theValue;
        }

        public double DoubleValue() { return value; }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_REAL;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RealNode)) return false;
            return (obj as RealNode).value == value;
        }

        public override int GetHashCode()
        {
            int result = 1;
            // The hash uses the truncated integer part, so 2.3 and 2.9 both give 31 + 2 = 33;
            // equal values still hash alike.
            result = 31 * result + (int)value;
            return result;
        }
    }
}
