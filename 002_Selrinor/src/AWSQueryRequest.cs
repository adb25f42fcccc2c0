/*
 * Builds and sends a signed GET request to an AWS Query API. The constructor does all the signing
 * up front and stores the finished URI. Execute then sends that same URI on each attempt, so every
 * retry reuses the signature and timestamp made at construction. A 2xx reply becomes an
 * AWSQueryResponse; anything else ends as null with error set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using log4net;

namespace Selrinor {
    /// <summary>
    /// One GET to an AWS Query API (SNS, SQS) signed with Signature Version 2 (HmacSHA256): the
    /// parameters are sorted by name, percent-encoded as RFC 3986 asks, and signed with
    /// SignatureV2Provider. Throttling, 5xx and transient network errors are retried.
    /// </summary>
    public class AWSQueryRequest {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A failing request gets the first try plus up to six retries, seven attempts in all. The
        /// sleeps are 500, 750, 1125, 1687, 2531 and 3796 ms, so the 5000 ms cap is not reached.
        /// </summary>
        private const int MAX_RETRIES = 6;
        private const double INITIAL_RETRY_SLEEP = 500; //ms
        private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
        private const double MAX_RETRY_SLEEP = 5000; //ms

        private Uri uri;
        private string errorDomain;

        public AWSQueryRequest(Uri theEndpoint, Dictionary<string, string> theParams, string theAPIVersion, string theAccessKey, string theSecretKey, string theErrorDomain) {
            errorDomain = theErrorDomain;
            // Ordinal sorting gives the byte-order parameter order that the signature's canonical
            // query needs. The fixed keys below override any caller parameters with the same
            // names.
            SortedDictionary<string, string> parms = new SortedDictionary<string, string>(theParams, StringComparer.Ordinal);
            parms["AWSAccessKeyId"] = theAccessKey;
            parms["SignatureMethod"] = "HmacSHA256";
            parms["SignatureVersion"] = "2";
            // 'T' and 'Z' are copied literally, giving UTC time in ISO 8601 form. The invariant
            // culture keeps the digits and separators fixed.
            parms["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            parms["Version"] = theAPIVersion;
            StringBuilder query = new StringBuilder();
            foreach (KeyValuePair<string, string> p in parms) {
                if (query.Length > 0) {
                    query.Append("&");
                }
                query.Append(Encode(p.Key)).Append("=").Append(Encode(p.Value));
            }
            // This guards against an empty path, so the signed string always has a "/" before the
            // query.
            string path = theEndpoint.AbsolutePath.Length == 0 ? "/" : theEndpoint.AbsolutePath;
            string unsigned = theEndpoint.GetLeftPart(UriPartial.Authority) + path + "?" + query;
            // The signature covers the method and the full unsigned URI. It is appended
            // afterwards, so it is not part of what is signed.
            string signature = new SignatureV2Provider(theSecretKey).GetSignature("GET", new Uri(unsigned));
            // Encoding turns any '+', '/' or '=' in the signature into %XX.
            uri = new Uri(unsigned + "&Signature=" + Encode(signature));
        }

        public static string Encode(string theValue) {
            StringBuilder sb = new StringBuilder();
            // Encoding works on UTF-8 bytes, so "é" gives "%C3%A9" and a space gives "%20", never
            // "+". Only letters, digits and "-_.~" pass through; the hex digits are uppercase.
            foreach (byte b in Encoding.UTF8.GetBytes(theValue)) {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~') {
                    sb.Append(c);
                } else {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the 2xx response, or null with error set (an AWSQueryError for an error reply).
        /// </summary>
        public AWSQueryResponse Execute(ref FError error) {
            double retrySleep = INITIAL_RETRY_SLEEP;
            for (int tryCount = 0; ; tryCount++) {
                // Each attempt uses a fresh connection and a fresh response buffer.
                HTTPConnection conn = new HTTPConnection(uri, "GET");
                using (MemoryStream responseBody = new MemoryStream()) {
                    bool retry = false;
                    if (!conn.ExecuteRequest(null, 0, 0, responseBody, null, ref error)) {
                        // Only a transient transport error is retried; any other connection
                        // failure ends the loop.
                        retry = error.IsTransientError();
                    } else if (conn.ResponseCode >= 200 && conn.ResponseCode <= 299) {
                        return new AWSQueryResponse(conn.ResponseCode, conn.ResponseHeaders, responseBody.ToArray());
                    } else {
                        try {
                            // If the error body cannot be parsed, a generic error carrying the
                            // HTTP status replaces it.
                            error = new AWSQueryError(errorDomain, conn.ResponseCode, responseBody.ToArray()).GetError();
                        } catch (Exception e) {
                            error = new FError(errorDomain, conn.ResponseCode, "HTTP error " + conn.ResponseCode + ": " + e.Message);
                        }
                        string amazonCode = error.UserInfo.GetString("AmazonCode");
                        // A 5xx reply or a throttling code is retried. Any other non-2xx reply,
                        // such as a 403, fails at once.
                        retry = conn.ResponseCode >= 500 || (amazonCode != null && (amazonCode.Equals("Throttling") || amazonCode.Equals("RequestThrottled")));
                    }
                    if (!retry || tryCount >= MAX_RETRIES) {
                        log.Error("GET " + uri.GetLeftPart(UriPartial.Path) + ": " + error);
                        return null;
                    }
                    log.Info("retrying " + uri.GetLeftPart(UriPartial.Path) + " in " + retrySleep + " ms (got error " + error + ")");
                    Thread.Sleep((int)retrySleep);
                    // The sleep grows by half each time and is capped at MAX_RETRY_SLEEP.
                    retrySleep = Math.Min(retrySleep * RETRY_SLEEP_GROWTH_FACTOR, MAX_RETRY_SLEEP);
                }
            }
        }
    }
}
