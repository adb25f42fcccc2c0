/*
 * Serialises a DictNode tree into an XML property list in a MemoryStream. WritePlist builds an
 * XmlDocument with a plist root, WriteDict and WriteArray recurse through WritePlistNode, which
 * dispatches on node type, and XmlStreams.StreamOut saves the finished document into the stream.
 * Indentation is written as explicit text nodes of four spaces per nesting level, with a newline
 * after each element. Each writer owns one document, and a second WritePlist call would add a
 * second root, which XmlDocument rejects.
 */
using System.Xml.Schema;
using System.Globalization;
using System.IO;
using System.Xml;
using log4net;
using System.Reflection;

namespace Selrinor
{
    public class XMLPlistWriter
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string TAB = "    ";
        private MemoryStream ms;
        private XmlDocument doc;
        
        public XMLPlistWriter(MemoryStream theMS)
        {
            ms = theMS;
            doc = new XmlDocument();
        }
        
        public string GetErrorDomain()
        {
            return "XMLPlistWriterErrorDomain";
        }

        public bool WritePlist(DictNode thePlist, ref FError error)
        {
            XmlElement rootElem = doc.CreateElement("plist");
            doc.AppendChild(rootElem);
            AddText(rootElem, "\n");

            // Everything is built in memory first; nothing reaches ms until the final StreamOut,
            // so a failed nested write leaves the stream untouched.
            if (!WriteDict(thePlist, rootElem, "", ref error))
            {
                return false;
            }

            return XmlStreams.StreamOut(doc, ms, ref error);
        }

        private bool WritePlistNode(PListNode pln, XmlElement elem, string indent, ref FError error)
        {
            // Dispatches on GetNodeType and casts to the matching class, so the reported type must
            // match the node's actual class.
            PListNodeType nodeType = pln.GetNodeType();
            switch (nodeType)
            {
                case PListNodeType.PLN_ARRAY:
                    if (!WriteArray((ArrayNode)pln, elem, indent, ref error))
                    {
                        return false;
                    }
                    break;
                case PListNodeType.PLN_BOOLEAN:
                    WriteBoolean((BooleanNode)pln, elem, indent);
                    break;
                case PListNodeType.PLN_DICT:
                    if (!WriteDict((DictNode)pln, elem, indent, ref error))
                    {
                        return false;
                    }
                    break;
                case PListNodeType.PLN_INTEGER:
                    WriteLong((IntegerNode)pln, elem, indent);
                    break;
                case PListNodeType.PLN_REAL:
                    WriteReal((RealNode)pln, elem, indent);
                    break;
                case PListNodeType.PLN_STRING:
                    WriteString((StringNode)pln, elem, indent);
                    break;
                default:
                    error = new FError(GetErrorDomain(), -1, "unknown PListNodeType " + nodeType);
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

        private bool WriteArray(ArrayNode arrayNode, XmlElement elem, string indent, ref FError error)
        {
            XmlElement arrayElem = doc.CreateElement("array");
            // A container's first child is a newline, each child adds its own indent and newline,
            // and the closing indent puts the end tag under the start tag.
            AddText(arrayElem, "\n");
            for (int i = 0; i < arrayNode.Size; i++)
            {
                if (!WritePlistNode(arrayNode.GetPListNodeAtIndex(i), arrayElem, indent + TAB, ref error))
                {
                    return false;
                }
            }
            AddText(arrayElem, indent);
            // The parent gets the indent, then the element, then a newline; for a root dict
            // holding key a with integer 5 the text is <plist>, newline, <dict>, newline, four
            // spaces, <key>a</key>, newline, four spaces, <integer>5</integer>, newline, </dict>,
            // newline, </plist>.
            AddText(elem, indent);
            elem.AppendChild(arrayElem);
            AddNewline(elem);
            return true;
        }
        private void WriteBoolean(BooleanNode pln, XmlElement elem, string indent)
        {
            AddText(elem, indent);
            if (pln.BoolValue())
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
            XmlElement dictElem = doc.CreateElement("dict");
            AddNewline(dictElem);

            // Keys are written in the order recorded by Put.
            foreach (string key in dictNode.GetOrderedKeys())
            {
                PListNode plNode = dictNode.GetNodeForKey(key);
                // A null string value is skipped together with its key, so the output has no key
                // without a value.
                if (plNode.GetNodeType() == PListNodeType.PLN_STRING && ((StringNode)plNode).StringValue() == null)
                {
                    log.Debug("skipping key " + key + " because value is null");
                    continue;
                }

                // Nested content is indented one TAB deeper than its container: children of the
                // root dict get four spaces, and children of a dict inside it get eight.
                AddText(dictElem, indent + TAB);
                XmlElement keyElement = doc.CreateElement("key");
                // Text nodes are escaped when the document is saved, so keys containing < or &
                // still produce well-formed output.
                keyElement.AppendChild(doc.CreateTextNode(key));
                dictElem.AppendChild(keyElement);
                AddText(dictElem, "\n");

                if (!WritePlistNode(plNode, dictElem, indent + TAB, ref error))
                {
                    return false;
                }
            }
            AddText(dictElem, indent);
            AddText(elem, indent);
            elem.AppendChild(dictElem);
            AddNewline(elem);
            return true;
        }

        private void WriteLong(IntegerNode integerNode, XmlElement elem, string indent)
        {
            XmlElement intElement = doc.CreateElement("integer");
            intElement.AppendChild(doc.CreateTextNode(integerNode.LongValue().ToString()));
            AddText(elem, indent);
            elem.AppendChild(intElement);
            AddNewline(elem);
        }

        private void WriteReal(RealNode realNode, XmlElement elem, string indent)
        {
            XmlElement realElement = doc.CreateElement("real");
            // Written with the invariant culture in round-trip format, so the decimal separator
            // and the value do not depend on the machine.
            realElement.AppendChild(doc.CreateTextNode(realNode.DoubleValue().ToString("R", CultureInfo.InvariantCulture)));
            AddText(elem, indent);
            elem.AppendChild(realElement);
            AddNewline(elem);
        }

        private void WriteString(StringNode stringNode, XmlElement elem, string indent)
        {
            // Null values write nothing here as well, so a null string inside an array is dropped.
            if (stringNode.StringValue() != null)
            {
                XmlElement stringElement = doc.CreateElement("string");
                stringElement.AppendChild(doc.CreateTextNode(stringNode.StringValue()));
                AddText(elem, indent);
                elem.AppendChild(stringElement);
                AddNewline(elem);
            }
        }
    }
}
