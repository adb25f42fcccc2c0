/*
 * Parses an XML response body and keeps the text of its QueueUrl element, which the read-only
 * QueueUrl property exposes. The constructor does the whole parse in one pass, and
 * currentStringBuilder collects the text of the element being read.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;

namespace Selrinor
{
    public class CreateQueueResponse
    {
        private StringBuilder currentStringBuilder;
        private string queueUrl;

        public CreateQueueResponse(byte[] theResponseBody)
        {
            string xml = System.Text.Encoding.UTF8.GetString(theResponseBody, 0, theResponseBody.Length);
            XmlTextReader r = new XmlTextReader(new StringReader(xml));
            // A DTD in the body makes Read throw an XmlException, which propagates out of the
            // constructor.
            r.DtdProcessing = DtdProcessing.Prohibit;
            while (r.Read()) {
                switch (r.NodeType) {
                case XmlNodeType.Element:
                    // Opening any element drops the text collected so far, so only text inside the
                    // innermost element reaches its end tag.
                    currentStringBuilder = null;
                    break;
                case XmlNodeType.Text:
                    if (currentStringBuilder == null) {
                        currentStringBuilder = new StringBuilder();
                    }
                    HttpUtility.HtmlDecode(r.Value).Replace("&apos;", "'");
                    currentStringBuilder.Append(r.Value);
                    break;
                case XmlNodeType.EndElement:
                    if (currentStringBuilder != null) {
                        if (r.Name.Equals("QueueUrl")) {
                            // If QueueUrl appears more than once, the last one wins; if it never
                            // appears, the property stays null.
                            this.queueUrl = currentStringBuilder.ToString();
                        }
                    }
                    break;
                default:
                    break;
                }
            }
        }

        public string QueueUrl {
            get {
                return this.queueUrl;
            }
        }
    }
}
