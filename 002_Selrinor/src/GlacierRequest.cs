/*
 * Sends one signed request to the Amazon Glacier API and retries failures that its error rules
 * allow. Execute loops over ExecuteOnce, which builds a fresh HTTPConnection with date, version
 * and authorization headers and maps the response status to a GlacierResponse or an FError.
 * NewGlacierError turns a failure body's JSON into an error whose UserInfo carries AmazonCode and
 * AmazonMessage. Execute reads those keys back to decide whether to retry and whether to wait
 * first. The wait grows by a fixed factor up to a cap and carries across all attempts of one
 * Execute call.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// https://s3.amazonaws.com/glacier-documentation/latest/amazon-glacier-dg.pdf
    /// </summary>
    public class GlacierRequest {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Delays in milliseconds used between attempts: 500, 750, 1125, 1687.5, 2531.25, 3796.875,
        /// then 5000 for every later wait; Thread.Sleep gets the truncated integer.
        /// </summary>
        private const double INITIAL_RETRY_SLEEP = 500; //ms
        private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
        private const double MAX_RETRY_SLEEP = 5000; //ms
        
        private string method;
        private Uri uri;
        private AWSRegion awsRegion;
        private GlacierAuthorizationProvider gap;
        private Dictionary<string, string> extraHeaders = new Dictionary<string, string>();

        public GlacierRequest(string theMethod, Uri theUri, AWSRegion theAWSRegion, GlacierAuthorizationProvider theGAP) {
            method = theMethod;
            uri = theUri;
            awsRegion = theAWSRegion;
            gap = theGAP;
        }
        
        /// <summary>
        /// Headers go into a Dictionary, so adding the same name twice throws ArgumentException;
        /// they are sent on every attempt.
        /// </summary>
        public void SetHeader(string name, string value) {
            extraHeaders.Add(name, value);
        }
        
        /// <summary>
        /// Returns the response of the first 2xx attempt, or null with error set to the last
        /// attempt's error. The loop stops on not found (-2), when theTCD is null or declines to
        /// retry, or when the error matches none of the retry rules below. The loop itself counts
        /// no attempts.
        /// </summary>
        public GlacierResponse Execute(MemoryStream theRequestBody,
                                       long offset, long length,
                                       MemoryStream theResponseBody,
                                       TargetConnectionDelegate theTCD,
                                       ref FError error) {
            GlacierResponse ret = null;
            FError myError = null;
            double retrySleep = INITIAL_RETRY_SLEEP;
            while (true) {
                bool doRetry = false;
                bool doSleep = false;
                myError = null;
                // ExecuteOnce refuses a non-empty response stream, so the stream is emptied before
                // every attempt.
                theResponseBody.SetLength(0);
                ret = ExecuteOnce(theRequestBody, offset, length, theResponseBody, theTCD, ref myError);
                if(ret != null || myError.IsErrorWithDomainAndCode(GlacierService.GetErrorDomain(), -2)) {
                    break;
                }
                
                // Every retry, even of errors the rules below always retry, first needs theTCD's
                // approval, so a null theTCD means no retries.
                bool doRetryOnTransientError = theTCD != null && theTCD.TargetConnectionShouldRetryOnTransientError(ref myError);
                
                if (!doRetryOnTransientError) {
                    break;
                }
                // -51002 errors come from NewGlacierError, so their AmazonCode and AmazonMessage
                // come from the response JSON. Request timeouts (RequestTimeoutException or HTTP
                // 408) are retried at once. Signature mismatches, ThrottlingException and HTTP
                // 500, 503 and 505 wait first. Anything else ends the loop.
                if (myError.IsErrorWithDomainAndCode(GlacierService.GetErrorDomain(), -51002)) {
                    int httpStatusCode = myError.UserInfo.GetInt("HTTPStatusCode");
                    string amazonCode = myError.UserInfo.GetString("AmazonCode");
                    string amazonMessage = myError.UserInfo.GetString("AmazonMessage");
                    if (doRetryOnTransientError && amazonCode != null && amazonCode.Equals("RequestTimeoutException")) {
                        doRetry = true;
                    } else if ((doRetryOnTransientError) && (httpStatusCode == 408)) {
                        // 408 == request timeout; safe to retry.
                        doRetry = true;
                    } else if (doRetryOnTransientError && amazonMessage != null && amazonMessage.StartsWith("The request signature we calculated does not match the signature you provided.")) {
                        // From reading community.aws.amazon.com, this error can sometimes occur for no apparent reason.
                        // So, retry it.
                        doRetry = true;
                        doSleep = true;
                    } else if ((doRetryOnTransientError) && (amazonCode != null && amazonCode.Equals("ThrottlingException"))) {
                        // Rate limit probably.
                        doRetry = true;
                        doSleep = true;
                    } else if (httpStatusCode == 500) {
                        // Internal server error.
                        doRetry = true;
                        doSleep = true;
                    } else if (doRetryOnTransientError && httpStatusCode == 503) {
                        // Service unavailable -- timeout.
                        doRetry = true;
                        doSleep = true;
                    } else if (doRetryOnTransientError && httpStatusCode == 505) {
                        // HTTP version not supported...????
                        doRetry = true;
                        doSleep = true;
                    } else {
                        log.Error(method + " " + uri + ": " + myError);
                        break;
                    }
                } else {
                    // A reset connection is always retried.
                    if (myError.IsConnectionResetError()) {
                        // Connection resets retry without waiting, other transient errors retry
                        // after the wait, and any other error ends the loop.
                        doRetry = true;
                    } else if (doRetryOnTransientError && myError.IsTransientError()) {
                        doRetry = true;
                        doSleep = true;
                    } else {
                        log.Error(method + " " + uri + ": " + myError);
                        break;
                    }
                }
                // The delay grows only after a wait, so immediate retries leave it unchanged.
                if (doSleep) {
                    log.Info("sleeping " + retrySleep + " ms before retrying");
                    Thread.Sleep((int)retrySleep);
                    retrySleep = retrySleep * RETRY_SLEEP_GROWTH_FACTOR;
                    if (retrySleep > MAX_RETRY_SLEEP) {
                        retrySleep = MAX_RETRY_SLEEP;
                    }
                }
                if (doRetry) {
                    log.Info("retrying " + method + " " + uri + " (got error " + myError + ")");
                }
            }
            // error is written only on failure, so the caller's value is untouched when a response
            // is returned.
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Makes one attempt and returns a GlacierResponse for any 2xx status. Otherwise it returns
        /// null with error set: -2 for 404, -17 for 405, -51002 with the parsed body for other
        /// statuses, or whatever ExecuteRequest reported if no response arrived.
        /// </summary>
        private GlacierResponse ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody,
                                            TargetConnectionDelegate theTCD, ref FError error) {
            if (theResponseBody.Length > 0 || theResponseBody.Position > 0) {
                error = new FError(GlacierService.GetErrorDomain(), -1, "GlacierRequest response stream length must be 0");
                return null;
            }

            HTTPConnection connection = new HTTPConnection(uri, method);
            DateTime date = DateTime.UtcNow;
            // One timestamp feeds both the connection date and x-amz-date (in ISO 8601 basic
            // form), so the two always agree.
            connection.Date = date;
            connection.SetRequestHostHeader();
            connection.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(date));
            connection.SetRequestHeader("x-amz-glacier-version", "2012-06-01");
            foreach(string name in extraHeaders.Keys) {
                connection.SetRequestHeader(name, extraHeaders[name]);
            }
            // Authorization is computed last, from the region, the connection with all its other
            // headers already set, and the body.
            connection.SetRequestHeader("Authorization", gap.GetAuthorization(awsRegion, connection, theRequestBody));
            
            log.Debug(method + " " + uri);
            if (!connection.ExecuteRequest(theRequestBody, offset, length, theResponseBody, null, ref error)) {
                return null;
            }

            int code = connection.ResponseCode;

            //      Successful Operations:
            // 200 OK
            // 201 Created
            // 202 Accepted
            // 204 No Content
            if (code >= 200 && code <= 299) {
                log.Debug("HTTP " + code + "; returning response length=" + theResponseBody.Length);
                return new GlacierResponse(code, connection.ResponseHeaders);
            }

            if (code == 404) {
                error = new FError(GlacierService.GetErrorDomain(), -2, uri.ToString() + " not found");
                log.Debug("returning not-found error");
                return null;
            }
            
            // Special error case: it would be nice to know about this in TargetUI.
            if (code == 405) {
                log.Error(uri.ToString() + " 405 error");
                error = new FError(GlacierService.GetErrorDomain(), -17, uri.ToString() + " 405 error");
                return null;
            }
            
            error = NewGlacierError(code, theResponseBody.ToArray());
            log.Debug(method + " " + connection + " error: " + error);
            return null;
        }
        
        /// <summary>
        /// Builds a -51002 error. The body is decoded as UTF-8; if it parses as JSON, its message
        /// replaces the raw text, and its message and code are stored under AmazonMessage and
        /// AmazonCode. If parsing throws, the raw body stays the message and only keys stored
        /// before the throw remain.
        /// </summary>
        private FError NewGlacierError(int code, byte[] responseData) {
            UserInfo userInfo = new UserInfo();
            string glacierMessage = null;
            try {
                glacierMessage = System.Text.Encoding.UTF8.GetString(responseData);
            } catch (Exception e) {
                log.Debug("decoding exception in NewGlacierError: " + e.Message + "; " + e.StackTrace);
                log.Debug("failed to parse Glacier response data as UTF8 string: " + e.Message);
            }

            if (glacierMessage != null) {
                try {
                    Newtonsoft.Json.Linq.JToken jsonObject = Newtonsoft.Json.Linq.JToken.Parse(glacierMessage);
                    string message = jsonObject["message"].Value<string>();
                    if (message != null) {
                        glacierMessage = message;
                        userInfo.Put("AmazonMessage", message);
                    }
                    string amazonCode = jsonObject["code"].Value<string>();
                    if (amazonCode != null) {
                        userInfo.Put("AmazonCode", amazonCode);
                        // This code gets a fixed explanatory message in place of the service's own
                        // text; AmazonMessage still holds the original.
                        if (amazonCode.Equals("SubscriptionRequiredException")) {
                            glacierMessage = "Your AWS account is not signed up for all services. Please visit http://aws.amazon.com and sign up for S3, Glacier, SNS and SQS.";
                        }
                    }
                } catch (Exception e) {
                    log.Debug("exception in NewGlacierError: " + e.Message + "; " + e.StackTrace);
                    log.Debug("JSON exception parsing Glacier error: " + e.Message);
                }
            }

            return new FError(GlacierService.GetErrorDomain(), -51002, glacierMessage, userInfo);
        }
    }
}
