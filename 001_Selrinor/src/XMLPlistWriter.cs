/*
 * Builds an XmlDocument for a DictNode tree and saves it into the caller's MemoryStream.
 * WritePlist creates the root plist element and passes the dictionary to WriteDict, which recurses
 * through WritePlistNode into the typed writers. Each writer appends its element to the parent,
 * surrounded by indentation and newline text nodes, so the layout is built by hand rather than by
 * the XML serializer. The indent string grows by TAB at each nesting level. Each instance holds
 * one document and one target stream.
 */
using System.IO;
using System.Reflection;
using System.Xml;

namespace Selrinor
{
    public class XMLPlistWriter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One indentation step, added once per nesting level.
        /// </summary>
        const string TAB = ("    ");

        /// <summary>
        /// The target stream, written only in WritePlist's last step through XmlStreams.StreamOut.
        /// </summary>
        private MemoryStream ms;
        private XmlDocument doc;

        public XMLPlistWriter(MemoryStream theMS)
        {
            ms = theMS;
            doc = new XmlDocument();
        }

        public string GetErrorDomain() { return "XMLPlistWriterErrorDomain"; }

        public bool WritePlist(DictNode thePlist, ref FError error)
        {
            XmlElement plist = doc.CreateElement("plist");
            doc.AppendChild(plist);

            // Starts the root's content on a new line. The top dictionary gets an empty indent, so
            // its tags sit at column 0.
            AddText(plist, "\n");
            if (!WriteDict(thePlist, plist, "", ref error)) return false;
            // Serialization runs only after the whole tree is built, so a failure in any nested
            // write returns before ms is touched.
            return XmlStreams.StreamOut(doc, ms, ref error);
        }

        bool WritePlistNode(PListNode pln, XmlElement elem, string indent, ref FError error)
        {
            PListNodeType pltype = pln.GetNodeType();
            // Only the array and dict branches can fail, because they recurse; the leaf writers
            // just append elements.
            switch (pltype)
            {
                case PListNodeType.PLN_ARRAY:
                    if (!WriteArray((pln as ArrayNode), elem, indent, ref error)) return false;
                    break;
                case PListNodeType.PLN_BOOLEAN:
                    WriteBoolean((pln as BooleanNode), elem, indent);
                    break;
                case PListNodeType.PLN_DICT:
                    if (!WriteDict((pln as DictNode), elem, indent, ref error)) return false;
                    break;
                case PListNodeType.PLN_INTEGER:
                    WriteLong((pln as IntegerNode), elem, indent);
                    break;
                case PListNodeType.PLN_REAL:
                    WriteReal((pln as RealNode), elem, indent);
                    break;
                case PListNodeType.PLN_STRING:
                    WriteString((pln as StringNode), elem, indent);
                    break;
                default:
                    error = new FError(GetErrorDomain(), -1, "unknown PListNodeType " + pltype.ToString());
                    break;
            }
            return true;
        }

        private void AddText(XmlElement elem, string text)
        {
            elem.AppendChild(doc.CreateTextNode(text));
        }

        private void AddNewline(XmlElement elem)
        {
            AddText(elem, "\n");
        }

        /// <summary>
        /// Layout at indent "" for an array holding the integer 5: &lt;array&gt;, newline, four
        /// spaces, &lt;integer&gt;5&lt;/integer&gt;, newline, &lt;/array&gt;, then a newline in the
        /// parent.
        /// </summary>
        private bool WriteArray(ArrayNode arrayNode, XmlElement elem, string indent, ref FError error)
        {
            XmlElement array = doc.CreateElement("array");
            AddText(array, "\n");
            for (int i = 0; i < arrayNode.Size; ++i)
            {
                if (!WritePlistNode(arrayNode.GetPListNodeAtIndex(i), array, indent + TAB, ref error)) return false;
            }
            AddText(array, indent);
            // The parent's indent text goes in before the element itself, so the element lines up
            // with its siblings.
            AddText(elem, indent);
            elem.AppendChild(array);
            AddNewline(elem);
            return true;
        }

        private void WriteBoolean(BooleanNode pln, XmlElement elem, string indent)
        {
            AddText(elem, indent);
            // Booleans become empty true or false elements, not text content.
            if (pln.BoolValue() == true)
            {
                elem.AppendChild(doc.CreateElement("true"));
            }
            else
            {
                elem.AppendChild(doc.CreateElement("false"));
            }
            AddNewline(elem);
        }

        private bool WriteDict(DictNode dictNode, XmlElement elem, string indent, ref FError error)
        {
            XmlElement dict = doc.CreateElement("dict");
            AddNewline(dict);
            // Follows GetOrderedKeys, so keys appear in the dictionary's insertion order.
            foreach (string key in dictNode.GetOrderedKeys())
            {
                PListNode node = dictNode.GetNodeForKey(key);
                // A StringNode holding null is dropped together with its key, so a key element is
                // never written without a value.
                if (node.GetNodeType() == PListNodeType.PLN_STRING && (node as StringNode).StringValue() == null)
                {
                    log.Debug("skipping key " + key + " because value is null");
                    continue;
                }
                // Each key sits on its own line at indent+TAB, and its value follows on the next
                // line at the same indent.
                AddText(dict, indent + TAB);
                XmlElement keyElem = doc.CreateElement("key");
                keyElem.AppendChild(doc.CreateTextNode(key));
                dict.AppendChild(keyElem);
                AddText(dict, "\n");
                if (!WritePlistNode(node, dict, indent + TAB, ref error)) return false;
            }
            AddText(dict, indent);
            AddText(elem, indent);
            elem.AppendChild(dict);
            AddNewline(elem);
            return true;
        }

        private void WriteLong(IntegerNode integerNode, XmlElement elem, string indent)
        {
            XmlElement integer = doc.CreateElement("integer");
            // Written as the full 64-bit decimal value.
            integer.AppendChild(doc.CreateTextNode(integerNode.LongValue().ToString()));
            AddText(elem, indent);
            elem.AppendChild(integer);
            AddNewline(elem);
        }

        private void WriteReal(RealNode realNode, XmlElement elem, string indent)
        {
            XmlElement real = doc.CreateElement("real");
            // Uses the invariant culture's number format, so the decimal separator is always a
            // period.
            real.AppendChild(doc.CreateTextNode(realNode.DoubleValue().ToString(System.Globalization.CultureInfo.InvariantCulture)));
            AddText(elem, indent);
            elem.AppendChild(real);
            AddNewline(elem);
        }

        private void WriteString(StringNode stringNode, XmlElement elem, string indent)
        {
            // A null string produces nothing, not even indentation. WriteDict already skips null
            // dict values, so this case matters for array elements.
            if (stringNode.StringValue() != null)
            {
                XmlElement str = doc.CreateElement("string");
                str.AppendChild(doc.CreateTextNode(stringNode.StringValue()));
                AddText(elem, indent);
                elem.AppendChild(str);
                AddNewline(elem);
            }
        }
    }
}
