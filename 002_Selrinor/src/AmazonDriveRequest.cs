/*
 * Sends one Amazon Drive HTTP request with a bearer access token and retries it when it fails.
 * Execute loops over ExecuteOnce, which takes the access token held in AmazonDriveFactory for the
 * refresh token, or redeems the refresh token through RequestAccessToken when none is held. It
 * then adds the extra headers and the range and counts only 2xx replies as success. On failure
 * Execute chooses from the error: a 401 reports a null token to the factory and fetches a new one,
 * and a 429 is retried without asking the delegate. Other transient errors are retried only when
 * the TargetConnectionDelegate agrees, with jittered sleeps between tries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// One call to the Amazon Drive API with a bearer token from Login with Amazon. Tokens are
    /// cached with their expiry in AmazonDriveFactory; a 401 gets a new one. Transient errors are
    /// retried, at most MAX_RETRIES times.
    /// </summary>
    public class AmazonDriveRequest {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOKEN_URI = "https://api.amazon.com/auth/o2/token";
        private const double INITIAL_RETRY_SLEEP = 1.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 2.0;
        private const double MAX_RETRY_SLEEP = 16;
        private const int MAX_RETRIES = 6;

        private string method;
        private Uri uri;
        private string refreshToken;
        private int responseCode;
        private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
        private long rangeFrom = -1;
        private long rangeTo;

        public AmazonDriveRequest(string theMethod, Uri theURI, string theRefreshToken) {
            method = theMethod;
            uri = theURI;
            refreshToken = theRefreshToken;
        }
        public void SetRequestHeader(string theName, string theValue) {
            extraRequestHeaders.Add(theName, theValue);
        }
        public void AddRange(long from, long to) {
            rangeFrom = from;
            rangeTo = to;
        }
        public int getResponseCode() {
            return responseCode;
        }

        public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody,
            DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            bool ret = false;
            double retrySleep = INITIAL_RETRY_SLEEP;
            int tryCount = 0;
            while (true) {
                // Emptied before every try because ExecuteOnce refuses a stream that already holds
                // data, and a failed try may have written an error body into it. SetLength(0) also
                // moves the position back to 0.
                theResponseBody.SetLength(0);
                if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
                    ret = true;
                    break;
                }
                // Error -2 in this domain ends the loop at once, with no retry and no delegate
                // call.
                if (error.IsErrorWithDomainAndCode(AmazonDrive.GetErrorDomain(), -2)) {
                    break;
                }
                bool doRetry = error.IsTransientError();
                bool didNewAccessToken = false;
                // After the null token expiring now is reported to the factory, the refresh token
                // is redeemed for a new one. If that fails, its error replaces the 401.
                if (error.IsErrorWithDomainAndCode(AmazonDrive.GetErrorDomain(), 401)) {
                    AmazonDriveFactory.SharedFactory.AmazonDriveDidChangeAccessTokenForRefreshToken(null, refreshToken, DateTime.UtcNow);
                    // RequestAccessToken stores the new token in the factory before the next try
                    // runs.
                    if (RequestAccessToken(ref error) == null) {
                        log.Error("failed to get new access token: " + error);
                        break;
                    }
                    didNewAccessToken = true;
                }
                bool isRateLimitError = error.IsErrorWithDomainAndCode(AmazonDrive.GetErrorDomain(), 429);
                // A 429 or a freshly renewed token skips the delegate, but both still count toward
                // MAX_RETRIES below.
                if (!isRateLimitError && !didNewAccessToken) {
                    if (!doRetry || theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError(ref error)) {
                        log.Error("request failed and no retry requested: " + method + " " + uri + ": " + error);
                        break;
                    }
                }
                tryCount++;
                // tryCount counts failures that reach this point: the seventh one gives up, so at
                // most seven tries run.
                if (tryCount > MAX_RETRIES) {
                    log.Error("retried " + tryCount + " times; giving up: " + method + " " + uri + ": " + error);
                    break;
                }
                // Only transient errors sleep. A non-transient error that got this far, such as a
                // 429 or a renewed token, retries at once.
                if (doRetry) {
                    // The sleep is a random fraction of retrySleep, which doubles after each
                    // sleeping retry up to the cap: upper limits of 1, 2, 4, 8, 16, 16 seconds.
                    double sleepSeconds = (new Random()).NextDouble() * retrySleep;
                    log.Info("sleeping " + sleepSeconds + " seconds before retrying");
                    Thread.Sleep((int)(sleepSeconds * 1000));
                    retrySleep *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (retrySleep > MAX_RETRY_SLEEP) {
                        retrySleep = MAX_RETRY_SLEEP;
                    }
                }
                log.Info("retrying " + method + " " + uri + " (got error " + error + ")");
            }
            return ret;
        }

        private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length,
                                 MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
            // Precondition: the response stream must be empty and at position 0, since the reply
            // is written into it and a 2xx result returns its whole content.
            if (theResponseBody.Length > 0 || theResponseBody.Position > 0) {
                error = new FError(AmazonDrive.GetErrorDomain(), -1, "AmazonDriveRequest response stream length must be 0");
                return false;
            }
            // The cached token is used when present. Otherwise one is fetched here, and a failure
            // returns the error set by RequestAccessToken.
            string accessToken = AmazonDriveFactory.SharedFactory.GetAmazonDriveAccessTokenForRefreshToken(refreshToken);
            if (accessToken == null) {
                accessToken = RequestAccessToken(ref error);
                if (accessToken == null) {
                    return false;
                }
            }
            HTTPConnection connection = new HTTPConnection(uri, method);
            connection.SetRequestDateUtc(DateTime.UtcNow);
            foreach (string name in extraRequestHeaders.Keys) {
                connection.SetRequestHeader(name, extraRequestHeaders[name]);
            }
            connection.SetRequestHeader("Authorization", "Bearer " + accessToken);
            // rangeFrom starts at -1, so no Range header is added until AddRange is called.
            if (rangeFrom >= 0) {
                connection.AddRange(rangeFrom, rangeTo);
            }
            log.Debug(method + " " + uri);
            if (!connection.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
                return false;
            }
            // Recorded only when the transport call succeeded; after a transport failure
            // getResponseCode still returns the earlier value.
            responseCode = connection.ResponseCode;
            if (responseCode >= 200 && responseCode <= 299) {
                log.Debug("HTTP " + responseCode + "; returning response length=" + theResponseBody.Length);
                return true;
            }
            // The status, body and Content-Type become an FError through AmazonDriveErrorResult;
            // Execute's checks for 401, 429 and -2 run against this error.
            AmazonDriveErrorResult errorResult = new AmazonDriveErrorResult(method + " " + uri, theResponseBody.ToArray(), connection.GetResponseHeaderForKey("Content-Type"), responseCode);
            error = errorResult.Error;
            return false;
        }

        /// <summary>
        /// Redeems the refresh token at Login with Amazon and caches the new token until its
        /// expiry. Returns null with error set on failure; invalid_grant becomes -26 (revoked).
        /// </summary>
        private string RequestAccessToken(ref FError error) {
            log.Debug("requesting access token");
            // Form body of the refresh_token grant. Client id and secret pass through
            // Strings.SelrinorDecodedString just before they are sent.
            string body = Strings.WWWFormURLEncodedString(new Dictionary<string, string>() {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
                { "client_id", Strings.SelrinorDecodedString(AmazonDriveConstants.ClientId) },
                { "client_secret", Strings.SelrinorDecodedString(EncodedSecrets.AmazonDriveClientSecret) }
            });
            using (MemoryStream requestBody = new MemoryStream(Encoding.UTF8.GetBytes(body))) {
                HTTPConnection conn = new HTTPConnection(new Uri(TOKEN_URI), "POST");
                conn.SetRequestDateUtc(DateTime.UtcNow);
                conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                using (MemoryStream responseBody = new MemoryStream()) {
                    if (!conn.ExecuteRequest(requestBody, 0, requestBody.Length, responseBody, null, ref error)) {
                        return null;
                    }
                    string responseString = Encoding.UTF8.GetString(responseBody.ToArray());
                    try {
                        JToken json = JToken.Parse(responseString);
                        // The body is parsed before the status check so that an error reply's
                        // "error" field can be read. A non-JSON error body lands in the catch and
                        // keeps the HTTP status as the code.
                        if (conn.ResponseCode != 200) {
                            if ("invalid_grant".Equals(json.Value<string>("error"))) {
                                error = new FError(AmazonDrive.GetErrorDomain(), FError.ERROR_ACCESS_REVOKED, "Access to this Amazon Drive account was revoked");
                            } else {
                                error = new FError(AmazonDrive.GetErrorDomain(), conn.ResponseCode, "Amazon Drive refresh_token HTTP error " + conn.ResponseCode);
                            }
                            return null;
                        }
                        string accessToken = json.Value<string>("access_token");
                        // expires_in counts seconds from now: a value of 3600 gives an expiry one
                        // hour after this line runs.
                        DateTime expiration = DateTime.UtcNow.AddSeconds(json.Value<int>("expires_in"));
                        AmazonDriveFactory.SharedFactory.AmazonDriveDidChangeAccessTokenForRefreshToken(accessToken, refreshToken, expiration);
                        return accessToken;
                    } catch (Exception e) {
                        log.Debug("exception parsing token response: " + e);
                        // A 200 reply that fails to parse gets code -1 instead of 200, so it is
                        // not mistaken for a success status.
                        error = new FError(AmazonDrive.GetErrorDomain(), conn.ResponseCode == 200 ? -1 : conn.ResponseCode, "failed to get Amazon Drive access token: HTTP " + conn.ResponseCode);
                        return null;
                    }
                }
            }
        }
    }
}
