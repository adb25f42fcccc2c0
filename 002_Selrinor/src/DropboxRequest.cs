/*
 * Sends one authenticated request to the Dropbox API and retries failed attempts. Callers
 * construct it with a method, URL and bearer token, optionally add headers and a byte range, then
 * call Execute. Execute calls ExecuteOnce repeatedly until it succeeds or a rule stops it.
 * ExecuteOnce builds a fresh HTTPConnection each time and turns any non-2xx status into an FError
 * through DropboxErrorResult.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Selrinor {
    public class DropboxRequest {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // From http://www.dropbox.com/developers/dropbox/docs#exp-backoff :
        // Apps should wait a random number of seconds between 0 and initial_retry, then between 0 and initial_retry*factor, and so on, 
        private const double INITIAL_RETRY_SLEEP = 1.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
        private const double MAX_RETRY_SLEEP = 16;
        /// <summary>
        /// Execute gives up once the failure count exceeds this, so a request is attempted at most
        /// seven times.
        /// </summary>
        private const int MAX_RETRIES = 6;

        private string method;
        private Uri uri;
        private string accessToken;
        private int responseCode;
        private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
        /// <summary>
        /// -1 means no Range header is sent; AddRange replaces it with a real start.
        /// </summary>
        private long rangeFrom = -1;
        private long rangeTo;

        public DropboxRequest(string theMethod, Uri theURI, string theAccessToken) {
            method = theMethod;
            uri = theURI;
            accessToken = theAccessToken;
        }
        /// <summary>
        /// Headers are stored in a Dictionary, so setting the same name twice throws
        /// ArgumentException.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue) {
            extraRequestHeaders.Add(theName, theValue);
        }
        public void AddRange(long from, long to) {
            rangeFrom = from;
            rangeTo = to;
        }

        /// <summary>
        /// Returns true on a 2xx response, with theResponseBody holding the body; otherwise returns
        /// false with error from the last attempt. A -2 (not found) error stops at once. Transient
        /// errors are retried only when theTCD agrees. 429 and 500 responses, and errors with code
        /// -35 in any domain, skip that check and are retried up to the limit.
        /// </summary>
        public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody,
            DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            bool ret = false;
            double retrySleep = INITIAL_RETRY_SLEEP;
            int tryCount = 0;
            while (true) {
                bool doRetry = false;
                bool doSleep = false;
                // ExecuteOnce rejects a non-empty response stream, so the stream is emptied before
                // each attempt.
                theResponseBody.SetLength(0);
                if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
                    ret = true;
                    break;
                }
                if (error.IsErrorWithDomainAndCode(Dropbox.GetErrorDomain(), -2)) {
                    // 404 error.
                    break;
                }
                if (error.IsTransientError()) {
                    doRetry = true;
                    doSleep = true;
                }
                bool isRateLimitError = error.IsErrorWithDomainAndCode(Dropbox.GetErrorDomain(), 429) || error.IsErrorWithDomainAndCode(Dropbox.GetErrorDomain(), 500);
                bool isConflictError = (error.Code == -35);
                
                if (!isRateLimitError && !isConflictError) {
                    if (!doRetry || theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError(ref error)) {
                        log.Error("request failed and no retry requested: " + method + " " + uri + ": " + error);
                        break;
                    }
                }
                tryCount++;
                if (tryCount > MAX_RETRIES) {
                    log.Error("retried " + tryCount + " times; giving up: " + method + " " + uri + ": " + error);
                    break;
                }
                // Only transient errors sleep, so a 429 or 500 that is not also transient is
                // retried at once. The wait is random between zero and retrySleep seconds, and
                // retrySleep goes 1, 2, 4, 8, 16, then stays at 16.
                if (doSleep) {
                    double sleepSeconds = (new Random()).NextDouble() * retrySleep;
                    log.Info("sleeping " + sleepSeconds + " seconds before retrying");
                    Thread.Sleep((int)(sleepSeconds * 1000));

                    retrySleep *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (retrySleep > MAX_RETRY_SLEEP) {
                        retrySleep = MAX_RETRY_SLEEP;
                    }
                }
                log.Info("retrying " + method + " " + uri + " (got error " + error.ToString() + ")");
            }
            return ret;
        }
        /// <summary>
        /// Status of the last attempt that received an HTTP response; 0 if none did.
        /// </summary>
        public int getResponseCode() {
            return responseCode;
        }

        private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length,
                                 MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {

            if (theResponseBody.Length > 0 || theResponseBody.Position > 0) {
                error = new FError(Dropbox.GetErrorDomain(), -1, "DropboxRequest response stream length must be 0");
                return false;
            }

            HTTPConnection connection = new HTTPConnection(uri, method);

            DateTime date = DateTime.UtcNow;
            connection.SetRequestDateUtc(date);

            // Content-Length comes from the length argument rather than from the stream.
            if (theRequestBody != null) {
                connection.SetRequestHeader("Content-Length", length.ToString());
            }

            foreach(string name in extraRequestHeaders.Keys) {
                connection.SetRequestHeader(name, extraRequestHeaders[name]);
            }

            connection.SetRequestHeader("Authorization", "Bearer " + accessToken);

            if (rangeFrom >= 0) {
                connection.AddRange(rangeFrom, rangeTo);
            }

            log.Debug(method + " " + uri.ToString());
            if (!connection.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
                return false;
            }
            responseCode = connection.ResponseCode;
            if (responseCode >= 200 && responseCode <= 299) {
                log.Debug("HTTP " + responseCode + "; returning response length=" + theResponseBody.Length);
                return true;
            }

            // DropboxErrorResult builds the error from the response body, its Content-Type and the
            // status code.
            DropboxErrorResult dropboxError = new DropboxErrorResult(method + " " + uri, theResponseBody.ToArray(), connection.GetResponseHeaderForKey("Content-Type"), responseCode);

            error = dropboxError.Error;
            return false;
        }
    }
}
