/*
 * Parses XML property-list bytes into a DictNode tree in one forward pass over an XmlTextReader.
 * The objects list is a stack of containers still open, keys is a stack of dict keys waiting for
 * their values, and currentString collects the text of the element being read. Each finished value
 * is attached to the innermost open container, and the container whose closing tag empties the
 * stack is returned as the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Selrinor
{
    public class XMLPlistReader
    {
        private byte[] data;
        private List<string> elementNames = new List<string>();
        private List<object> objects = new List<object>();
        /// <summary>
        /// Reset at each start tag and appended to by each text piece, so it holds the text of the
        /// element that just closed.
        /// </summary>
        private string currentString = "";
        private List<string> keys = new List<string>();
        
        public XMLPlistReader(byte[] theData)
        {
            data = theData;
        }
        
        public DictNode Read(ref FError error)
        {
            DictNode ret = null;

            try {
                // The bytes are decoded as UTF-8 up front, and the reader works on the resulting
                // text.
                using (XmlTextReader r = new XmlTextReader(new StringReader(UTF8Encoding.UTF8.GetString(data, 0, data.Length))))
                {
                    r.XmlResolver = null;
                    while (ret == null && r.Read())
                    {
                        PListNode pln = null;
                        XmlNodeType nt = r.NodeType;
                        switch (nt)
                        {
                            case XmlNodeType.Element:
                                currentString = "";
                                if (r.Name.Equals("dict"))
                                {
                                    // An empty dict or array has no end tag event, so it becomes a
                                    // finished value right away; a non-empty one is pushed and
                                    // waits for its end tag.
                                    if (r.IsEmptyElement)
                                    {
                                        // An empty <dict/> with nothing open is the whole result,
                                        // so it is returned at once.
                                        if (objects.Count == 0) return new DictNode();
                                        pln = new DictNode();
                                    }
                                    else objects.Add(new DictNode());
                                }
                                else if (r.Name.Equals("array"))
                                {
                                    if (r.IsEmptyElement) pln = new ArrayNode();
                                    else objects.Add(new ArrayNode());
                                }
                                else if (r.Name.Equals("string") && r.IsEmptyElement)
                                {
                                    // <string/> produces no text or end tag event, so the empty
                                    // string value is made here; <true/> and <false/> are handled
                                    // the same way.
                                    pln = new StringNode("");
                                }
                                else if (r.Name.Equals("true"))
                                {
                                    pln = new BooleanNode(true);
                                }
                                else if (r.Name.Equals("false"))
                                {
                                    pln = new BooleanNode(false);
                                }
                                break;
                            case XmlNodeType.Text:
                                // The XML reader has already decoded the text's entities.
                                currentString += r.Value;
                                break;
                            case XmlNodeType.EndElement:
                                // A key is pushed rather than attached; the next finished value in
                                // this dict pops it.
                                if (r.Name.Equals("key"))
                                {
                                    keys.Add(currentString);
                                }
                                else
                                {
                                    if (r.Name.Equals("string"))
                                    {
                                        pln = new StringNode(currentString);
                                    }
                                    else if (r.Name.Equals("integer"))
                                    {
                                        pln = new IntegerNode(Convert.ToInt64(currentString));
                                    }
                                    else if (r.Name.Equals("real"))
                                    {
                                        // Reals written earlier in a culture with a decimal comma read the same.
                                        pln = new RealNode(Convert.ToDouble(currentString.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));
                                    }
                                    else if (r.Name.Equals("dict"))
                                    {
                                        pln = (DictNode)objects.Last();
                                        objects.RemoveAt(objects.Count - 1);
                                    }
                                    else if (r.Name.Equals("array"))
                                    {
                                        pln = (ArrayNode)objects.Last();
                                        objects.RemoveAt(objects.Count - 1);
                                    }
                                    // An empty stack after an end tag means the outermost
                                    // container just closed; for
                                    // <dict><key>a</key><integer>5</integer></dict> the integer is
                                    // attached under key a, then </dict> pops the dict and returns
                                    // it.
                                    if (objects.Count == 0) {
                                        return (DictNode)pln;
                                    }
                                }
                                break;
                        }

                        if (pln != null)
                        {
                            // Because keys form a stack, a nested dict's own keys are pushed and
                            // popped inside it, so the key pushed before it opened is still on top
                            // when it closes.
                            object lastObject = objects.Last();
                            if (lastObject is DictNode)
                            {
                                string key = keys.Last();
                                keys.RemoveAt(keys.Count - 1);
                                ((DictNode)lastObject).Put(key, pln);
                            }
                            else if (lastObject is ArrayNode)
                            {
                                ((ArrayNode)lastObject).Add(pln);
                            }
                            else
                            {
                                error = new FError("XMLPlistReaderErrorDomain", -1, "unexpected lastObject " + lastObject);
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed cast or an unparsable number, becomes error -1
                // and a null result.
                error = new FError("DictNodeErrorDomain", -1, e.Message);
                return null;
            }
            // Reached only when the input ends before the outermost container closes; null is
            // returned with error left as it was.
            return ret;
        }
    }
}
