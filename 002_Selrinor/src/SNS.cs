/*
 * Wraps the two Amazon SNS Query API actions used for job notices: creating a topic and
 * subscribing a queue to it. Each method builds an action dictionary and hands it to Execute,
 * which sends it to the region's SNS endpoint with the API version and the credentials. The reply
 * body is then parsed by a matching response class. Failure shows as a null result with error set,
 * either by the request or here when the expected ARN is missing from the reply.
 */
using System;
using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// The Amazon SNS calls a Glacier restore needs: a topic for job notices and its subscription
    /// by an SQS queue.
    /// </summary>
    public class SNS {
        private const string API_VERSION = "2010-03-31";

        private string accessKey;
        private string secretKey;
        private Uri endpoint;

        public static string GetErrorDomain() {
            return "SNSErrorDomain";
        }

        public SNS(string theAccessKey, string theSecretKey, AWSRegion theAWSRegion, bool theUseSSL) {
            accessKey = theAccessKey;
            secretKey = theSecretKey;
            endpoint = theAWSRegion.GetSNSEndpointWithSSL(theUseSSL);
        }

        /// <summary>
        /// Returns the topic's ARN; creating a topic that exists returns the existing one.
        /// </summary>
        public string CreateTopic(string theName, ref FError error) {
            AWSQueryResponse response = Execute(new Dictionary<string, string>() { { "Action", "CreateTopic" }, { "Name", theName } }, ref error);
            // A null response is passed straight back, leaving error as the request left it.
            if (response == null) {
                return null;
            }
            // A parsed reply with no TopicArn becomes an SNS-domain error with code -1. The null
            // is still returned, so callers should test the result rather than error.
            string topicArn = new CreateTopicResponse(response.Body).TopicArn;
            if (topicArn == null) {
                error = new FError(GetErrorDomain(), -1, "no TopicArn in CreateTopic response");
            }
            return topicArn;
        }

        public string SubscribeQueueToTopic(string theQueueArn, string theTopicArn, ref FError error) {
            // The queue ARN goes in Endpoint with Protocol sqs, which makes SNS deliver the
            // topic's messages into that queue.
            AWSQueryResponse response = Execute(new Dictionary<string, string>() {
                { "Action", "Subscribe" },
                { "TopicArn", theTopicArn },
                { "Protocol", "sqs" },
                { "Endpoint", theQueueArn }
            }, ref error);
            if (response == null) {
                return null;
            }
            string subscriptionArn = new SubscribeResponse(response.Body).SubscriptionArn;
            if (subscriptionArn == null) {
                error = new FError(GetErrorDomain(), -1, "no SubscriptionArn in Subscribe response");
            }
            return subscriptionArn;
        }

        private AWSQueryResponse Execute(Dictionary<string, string> theParams, ref FError error) {
            return new AWSQueryRequest(endpoint, theParams, API_VERSION, accessKey, secretKey, GetErrorDomain()).Execute(ref error);
        }
    }
}
