/*
 * Walks an SQS ReceiveMessage XML reply once with a forward-only reader. It keeps the text of the
 * element being read in a builder, along with the last Body and ReceiptHandle seen. Each closing
 * Message element turns those into an SQSMessage, which is appended to the list that Messages
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor {
    /// <summary>
    /// Parses an SQS ReceiveMessage reply: each Message element gives one SQSMessage from its Body
    /// and ReceiptHandle. A malformed reply throws from the constructor.
    /// </summary>
    public class ReceiveMessageResponse {
        private List<SQSMessage> messages = new List<SQSMessage>();

        public ReceiveMessageResponse(Uri theQueueUri, byte[] theResponseBody) {
            XmlTextReader reader = new XmlTextReader(new StringReader(Encoding.UTF8.GetString(theResponseBody, 0, theResponseBody.Length)));
            // DTDs are refused and no resolver is set, so the reply cannot make the reader load
            // external entities.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            StringBuilder currentStringBuilder = null;
            string body = null;
            string receiptHandle = null;
            while (reader.Read()) {
                switch (reader.NodeType) {
                    case XmlNodeType.Element:
                        // A new element discards any text gathered so far, so only text directly
                        // before a closing tag is kept.
                        currentStringBuilder = null;
                        if (reader.Name.Equals("Message")) {
                            // Fields are reset for each message, so one lacking Body or
                            // ReceiptHandle gets null rather than the previous message's value.
                            body = null;
                            receiptHandle = null;
                        }
                        break;
                    case XmlNodeType.Text:
                        if (currentStringBuilder == null) {
                            currentStringBuilder = new StringBuilder();
                        }
                        currentStringBuilder.Append(reader.Value);
                        break;
                    case XmlNodeType.EndElement:
                        if (reader.Name.Equals("Body") && currentStringBuilder != null) {
                            body = currentStringBuilder.ToString();
                        } else if (reader.Name.Equals("ReceiptHandle") && currentStringBuilder != null) {
                            receiptHandle = currentStringBuilder.ToString();
                        } else if (reader.Name.Equals("Message")) {
                            messages.Add(new SQSMessage(theQueueUri, body, receiptHandle));
                        }
                        currentStringBuilder = null;
                        break;
                }
            }
        }

        public List<SQSMessage> Messages {
            get { return messages; }
        }
    }
}
