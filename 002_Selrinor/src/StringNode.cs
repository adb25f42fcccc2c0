/*
 * Wraps a string as a property-list node, equal to another string node when Objects.AreEqual
 * accepts the two values.
 */
namespace Selrinor
{
    public class StringNode : PListNode
    {
        private string value;

        public StringNode(string theValue)
        {
            this.value = theValue;
        }

        public string StringValue()
        {
            return value;
        }

        public PListNodeType GetNodeType()
        {
            return PListNodeType.PLN_STRING;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is StringNode)) {
                return false;
            }
            return Objects.AreEqual((obj as StringNode).value, this.value);
        }

        public override int GetHashCode() 
        {
            // The hash is the string's own hash, so two nodes with the same text hash alike.
            return this.value.GetHashCode();
        }
    }
}
