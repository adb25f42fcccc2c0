/*
 * Parses an XML response body and keeps the text of its SubscriptionArn element for the
 * SubscriptionArn property. The one-pass loop resets currentStringBuilder on each element start,
 * appends text nodes, and stores the text when a SubscriptionArn end tag arrives.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;

namespace Selrinor
{
    public class SubscribeResponse
    {
        private StringBuilder currentStringBuilder;
        private string subscriptionArn;

        public SubscribeResponse(byte[] theResponseBody)
        {
            string xml = System.Text.Encoding.UTF8.GetString(theResponseBody, 0, theResponseBody.Length);
            XmlTextReader r = new XmlTextReader(new StringReader(xml));
            r.DtdProcessing = DtdProcessing.Prohibit;
            while (r.Read()) {
                switch (r.NodeType) {
                case XmlNodeType.Element:
                    // Opening any element drops the collected text, so a parent's end tag never
                    // sees its children's text mixed with its own.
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
                        if (r.Name.Equals("SubscriptionArn")) {
                            // A later SubscriptionArn element overwrites an earlier one; without
                            // any, the property returns null.
                            this.subscriptionArn = currentStringBuilder.ToString();
                        }
                    }
                    break;
                default:
                    break;
                }
            }
        }

        public string SubscriptionArn {
            get {
                return this.subscriptionArn;
            }
        }
    }
}
