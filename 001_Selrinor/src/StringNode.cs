/*
 * Wraps a string, which may be null, as a plist node; equality goes through Objects.AreEqual, and
 * a null value hashes to 0.
 */
namespace Selrinor
{
    public class StringNode : PListNode
    {
        private string value;

        public StringNode(string theValue)
        {
            value = theValue;
        }

        public string StringValue() { return value; }
        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_STRING;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is StringNode)) return false;
            return Objects.AreEqual((obj as StringNode).value, value);
        }

        public override int GetHashCode()
        {
            return value == null ? 0 : value.GetHashCode();
        }

    }
}
