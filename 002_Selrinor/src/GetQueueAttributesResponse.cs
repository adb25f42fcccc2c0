/*
 * Parses a UTF-8 XML response body once, in the constructor, and keeps only the value whose paired
 * Name element reads QueueArn, which the read-only property then exposes. A single forward pass
 * shares three pieces of state: whether the reader is inside an Attribute element, the most recent
 * attribute name, and a text buffer that each start element resets.
 */
using System;
using System.Xml;
using System.Web;
using System.IO;
using System.Text;

namespace Selrinor {
    public class GetQueueAttributesResponse {
        private StringBuilder currentStringBuilder;
        private string lastAttributeName;
        private bool inAttribute;
        private string queueArn;

        public GetQueueAttributesResponse(byte[] theResponseBody) {
            XmlTextReader reader = new XmlTextReader(new StringReader(Encoding.UTF8.GetString(theResponseBody, 0, theResponseBody.Length)));
            // Prohibiting DTDs and clearing the resolver stops the reader from processing document
            // type declarations or fetching external resources during the parse.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            while(reader.Read()) {
                switch(reader.NodeType) {
                    case XmlNodeType.Element:
                        // Resetting the buffer at every start element keeps one element's text
                        // from carrying over into the next element's captured value.
                        currentStringBuilder = null;
                        if(reader.Name.Equals("Attribute")) {
                            inAttribute = true;
                        }
                        break;
                    case XmlNodeType.Text:
                        if(currentStringBuilder == null) {
                            currentStringBuilder = new StringBuilder();
                        }
                        HttpUtility.HtmlDecode(reader.Value).Replace("&apos;", "'");
                        currentStringBuilder.Append(reader.Value);
                        break;
                    case XmlNodeType.EndElement:
                        if(currentStringBuilder != null) {
                            if(inAttribute) {
                                if(reader.Name.Equals("Name")) {
                                    lastAttributeName = currentStringBuilder.ToString();
                                } else if(reader.Name.Equals("Value")) {
                                    // Each Value is paired with the Name read before it, so Name
                                    // QueueArn followed by its Value sets queueArn. If no such
                                    // pair appears, QueueArn stays null.
                                    if(lastAttributeName != null && lastAttributeName.Equals("QueueArn")) {
                                        queueArn = currentStringBuilder.ToString();
                                    }
                                }
                            }
                        }
                        if(reader.Name.Equals("Attribute")) {
                            inAttribute = false;
                        }
                        break;
                }
            }
        }

        public string QueueArn {
            get { return queueArn; }
        }
    }
}
