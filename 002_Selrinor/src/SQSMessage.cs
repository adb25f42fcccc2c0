/*
 * Holds one queue message as read-only data set once in the constructor: the URI of its queue, its
 * body text, and its receipt handle, each returned unchanged by a getter.
 */
using System;

namespace Selrinor
{
    public class SQSMessage {
        private Uri queueUri;
        private string body;
        private string receiptHandle;

        public SQSMessage(Uri theQueueUri, string theBody, string theReceiptHandle) {
            queueUri = theQueueUri;
            body = theBody;
            receiptHandle = theReceiptHandle;
        }

        public Uri QueueUri {
            get { return queueUri; }
        }
        public string Body {
            get { return body; }
        }
        public string ReceiptHandle {
            get { return receiptHandle; }
        }
    }
}
