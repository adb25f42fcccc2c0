/*
 * Wraps the Amazon SQS Query API actions used for a notification queue: create it, look up its
 * ARN, allow one SNS topic to send to it, receive messages and delete them. CreateQueue is sent to
 * the region's SQS endpoint and returns the queue URL as a Uri. Every later call is sent to that
 * queue Uri instead, because SQS addresses queue actions by the queue's URL. Each method reports
 * failure as null or false with error set, and all requests go through one private Execute.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selrinor {
    /// <summary>
    /// The Amazon SQS calls a Glacier restore needs: a queue that receives the SNS job notices,
    /// read and emptied message by message.
    /// </summary>
    public class SQS {
        private const string API_VERSION = "2012-11-05";

        private string accessKey;
        private string secretKey;
        private Uri endpoint;

        public static string GetErrorDomain() {
            return "SQSErrorDomain";
        }

        public SQS(string theAccessKey, string theSecretKey, AWSRegion theAWSRegion, bool theUseSSL) {
            accessKey = theAccessKey;
            secretKey = theSecretKey;
            endpoint = theAWSRegion.GetSQSEndpointWithSSL(theUseSSL);
        }

        public Uri CreateQueue(string theName, ref FError error) {
            // Queue creation goes to the regional endpoint, since there is no queue URL yet.
            AWSQueryResponse response = Execute(endpoint, new Dictionary<string, string>() { { "Action", "CreateQueue" }, { "QueueName", theName } }, ref error);
            if (response == null) {
                return null;
            }
            string queueUrl = new CreateQueueResponse(response.Body).QueueUrl;
            // Returning here matters: new Uri(null) would throw ArgumentNullException rather than
            // report an FError.
            if (queueUrl == null) {
                error = new FError(GetErrorDomain(), -1, "no QueueUrl in CreateQueue response");
                return null;
            }
            return new Uri(queueUrl);
        }

        public string GetQueueArnForQueueUri(Uri theQueueUri, ref FError error) {
            // AttributeName.1 asks for just the QueueArn attribute. The queue is identified by the
            // URL the request is sent to.
            AWSQueryResponse response = Execute(theQueueUri, new Dictionary<string, string>() { { "Action", "GetQueueAttributes" }, { "AttributeName.1", "QueueArn" } }, ref error);
            if (response == null) {
                return null;
            }
            string queueArn = new GetQueueAttributesResponse(response.Body).QueueArn;
            if (queueArn == null) {
                error = new FError(GetErrorDomain(), -1, "no QueueArn in GetQueueAttributes response");
            }
            return queueArn;
        }

        /// <summary>
        /// Sets the queue policy so that only theSourceArn (an SNS topic) may send to it.
        /// </summary>
        public bool SetSendMessagePermissionToQueueForSource(Uri theQueueUri, string theQueueArn, string theSourceArn, ref FError error) {
            // The policy lets the SNS service call SendMessage on theQueueArn only when the
            // request's aws:SourceArn equals theSourceArn. A different topic, or any other sender,
            // is not covered by this statement.
            string policy = JsonConvert.SerializeObject(new Dictionary<string, object>() {
                { "Version", "2012-10-17" },
                { "Statement", new object[] { new Dictionary<string, object>() {
                    { "Sid", "AllowSendMessageFromSource" },
                    { "Effect", "Allow" },
                    { "Principal", new Dictionary<string, string>() { { "Service", "sns.amazonaws.com" } } },
                    { "Action", "SQS:SendMessage" },
                    { "Resource", theQueueArn },
                    { "Condition", new Dictionary<string, object>() { { "ArnEquals", new Dictionary<string, string>() { { "aws:SourceArn", theSourceArn } } } } }
                } } }
            });
            // Setting the Policy attribute replaces the queue's whole policy rather than adding a
            // statement. Only success is reported, and the reply body is not read.
            return Execute(theQueueUri, new Dictionary<string, string>() {
                { "Action", "SetQueueAttributes" },
                { "Attribute.Name", "Policy" },
                { "Attribute.Value", policy }
            }, ref error) != null;
        }

        /// <summary>
        /// Returns up to theMaxMessages messages (an empty list when the queue is empty), or null
        /// with error set; a reply that does not parse is an error with the parser's message.
        /// </summary>
        public ReceiveMessageResponse ReceiveMessages(Uri theQueueUri, int theMaxMessages, ref FError error) {
            // SQS accepts MaxNumberOfMessages from 1 to 10.
            AWSQueryResponse response = Execute(theQueueUri, new Dictionary<string, string>() {
                { "Action", "ReceiveMessage" },
                { "MaxNumberOfMessages", theMaxMessages.ToString() }
            }, ref error);
            if (response == null) {
                return null;
            }
            // The parse is wrapped so that a body ReceiveMessageResponse cannot read becomes an
            // SQS-domain FError carrying the exception's message, instead of an exception reaching
            // the caller.
            try {
                return new ReceiveMessageResponse(theQueueUri, response.Body);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// The receipt handle comes from a received message. Deleting by it removes the message, so
        /// SQS does not deliver it again once its visibility timeout ends.
        /// </summary>
        public bool DeleteMessage(Uri theQueueUri, string theReceiptHandle, ref FError error) {
            return Execute(theQueueUri, new Dictionary<string, string>() { { "Action", "DeleteMessage" }, { "ReceiptHandle", theReceiptHandle } }, ref error) != null;
        }

        /// <summary>
        /// The Uri is taken per call because CreateQueue addresses the region endpoint while every
        /// other action addresses the queue's own URL.
        /// </summary>
        private AWSQueryResponse Execute(Uri theUri, Dictionary<string, string> theParams, ref FError error) {
            return new AWSQueryRequest(theUri, theParams, API_VERSION, accessKey, secretKey, GetErrorDomain()).Execute(ref error);
        }
    }
}
