/*
 * Sends one signed HTTP request to an S3 endpoint and retries it until it succeeds or the failure
 * is judged final. Callers call Init first, may then add headers and a byte range, and then call
 * Execute; afterwards GetResponseHeader and HTTPResponseCode describe the last response. Execute
 * loops over ExecuteOnce, which hashes the body, stamps the date, has the S3AuthorizationProvider
 * sign the connection, and maps the status code to an FError. Execute reads that error's domain,
 * code and UserInfo to decide whether to retry at once, sleep first with growing back-off, follow
 * a 307 redirect, or stop.
 */
namespace Selrinor
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;

    public class S3Request
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string method;
        private Uri uri;
        private S3AuthorizationProvider sap;
        private Dictionary<string, string> extraRequestHeaders;
        private Dictionary<string, string> responseHeaders;
        private int httpResponseCode;
        /// <summary>
        /// A value of -1 means no Range header; AddRange enables one by setting a start of zero or
        /// more.
        /// </summary>
        private long rangeFrom = -1L;
        private long rangeTo;
        /// <summary>
        /// Sleeps in milliseconds run 500, 750, 1125, 1687, 2531, 3796, then 5000 for every later
        /// sleeping retry.
        /// </summary>
        private const double INITIAL_RETRY_SLEEP_MILLIS = 500.0;
        private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
        private const double MAX_RETRY_SLEEP = 5000.0;

        public S3Request Init(string theMethod, Uri theEndpoint, string thePath, string theQueryString, S3AuthorizationProvider theSAP, ref FError error)
        {
            this.method = theMethod;
            this.sap = theSAP;
            this.extraRequestHeaders = new Dictionary<string, string>();
            this.responseHeaders = new Dictionary<string, string>();
            // The query string is appended after a "?" added here, so one that already starts with
            // "?" is rejected.
            if (theQueryString != null)
            {
                if (theQueryString.StartsWith("?"))
                {
                    error = new FError(S3Service.GetErrorDomain(), -1, "query string may not begin with a ?");
                    return null;
                }
                thePath = thePath + "?";
                thePath = thePath + theQueryString;
            }
            // Only the scheme, host and port of theEndpoint are kept and any path on it is
            // replaced, e.g. thePath "/photos/" with query "prefix=a" ends in "/photos/?prefix=a".
            string leftPart = theEndpoint.GetLeftPart(UriPartial.Authority);
            if (leftPart.EndsWith("/"))
            {
                leftPart = leftPart.Substring(0, leftPart.Length - 1);
            }
            leftPart = leftPart + thePath;
            this.uri = new Uri(leftPart);
            return this;
        }

        public void SetRequestHeader(string theName, string theValue)
        {
            // Needs Init to have created the dictionary first; adding the same name twice throws
            // ArgumentException.
            this.extraRequestHeaders.Add(theName, theValue);
        }

        public void AddRange(long from, long to)
        {
            this.rangeFrom = from;
            this.rangeTo = to;
        }

        /// <summary>
        /// Returns null for a header the last response lacked; names match with the dictionary's
        /// case-sensitive default comparer.
        /// </summary>
        public string GetResponseHeader(string key)
        {
            try
            {
                return this.responseHeaders[key];
            }
            catch (KeyNotFoundException)
            {
            }
            return null;
        }

        public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            // The sleep length carries across attempts and grows only after a sleeping retry.
            double millisecondsTimeout = INITIAL_RETRY_SLEEP_MILLIS;
            bool succeeded = false;
            while (true)
            {
                bool retry = false;
                bool sleepBeforeRetry = false;
                // ExecuteOnce rejects a non-empty response stream, so each attempt first discards
                // the previous attempt's partial body.
                theResponseBody.SetLength(0L);
                if (this.ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
                {
                    succeeded = true;
                    break;
                }
                log.Debug("GetDataOnce failed: " + error);
                // A 404, which ExecuteOnce reports as code -2, is final and never retried.
                if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -2))
                {
                    break;
                }
                bool isInternalError = false;
                bool isServiceUnavailable = false;
                if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -16))
                {
                    string location = error.UserInfo.GetString("location");
                    log.Debug(string.Concat(new object[] { "redirecting ", this.uri, " to ", location }));
                    // A redirect swaps the target URI for this attempt and later ones and retries
                    // without sleeping, subject to the theTCD check below.
                    this.uri = new Uri(location);
                    retry = true;
                }
                else if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -51002))
                {
                    int statusCode = error.UserInfo.GetInt("HTTPStatusCode");
                    string amazonCode = error.UserInfo.GetString("AmazonCode");
                    // RequestTimeout codes retry at once and 409 OperationAborted retries after a
                    // sleep, both only if theTCD agrees; 500 and 503 always retry after sleeping
                    // without asking theTCD.
                    if ((amazonCode != null) && (amazonCode.Equals("RequestTimeout") || amazonCode.Equals("RequestTimeoutException")))
                    {
                        retry = true;
                    }
                    else if (statusCode == 500)
                    {
                        retry = true;
                        sleepBeforeRetry = true;
                        isInternalError = true;
                    }
                    else if (statusCode == 503)
                    {
                        retry = true;
                        sleepBeforeRetry = true;
                        isServiceUnavailable = true;
                    }
                    else if ((statusCode == 409) && (amazonCode != null) && amazonCode.Equals("OperationAborted"))
                    {
                        retry = true;
                        sleepBeforeRetry = true;
                    }
                }
                else if (error.IsConnectionResetError())
                {
                    retry = true;
                }
                else if (error.IsTransientError())
                {
                    retry = true;
                    sleepBeforeRetry = true;
                }
                // Code -35 is matched in any domain.
                bool isAlwaysRetried = error.Code == -35;
                if (!isInternalError && !isServiceUnavailable && !isAlwaysRetried)
                {
                    // Other failures end the loop unless they were classed as retryable and a
                    // non-null theTCD agrees; error is passed to that call by ref.
                    if (!retry || (theTCD == null) || !theTCD.TargetConnectionShouldRetryOnTransientError(ref error))
                    {
                        log.Error(string.Concat(new object[] { this.method, " ", this.uri, ": ", error }));
                        break;
                    }
                }
                // Connection resets, timeouts and redirects skip this and retry at once; e.g. a
                // 503, two 500s and another 503 sleep 500, 750, 1125 and 1687 ms.
                if (sleepBeforeRetry)
                {
                    log.Info("sleeping " + millisecondsTimeout + " ms before retrying " + this.method + " " + this.uri);
                    Thread.Sleep((int) millisecondsTimeout);
                    millisecondsTimeout *= RETRY_SLEEP_GROWTH_FACTOR;
                    if (millisecondsTimeout > MAX_RETRY_SLEEP)
                    {
                        millisecondsTimeout = MAX_RETRY_SLEEP;
                    }
                }
                log.Info(string.Concat(new object[] { "retrying ", this.method, " ", this.uri, " (got error ", error, ")" }));
            }
            return succeeded;
        }

        private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error)
        {
            // Precondition: the response stream is empty and at position 0, which Execute ensures
            // by truncating it before each call.
            if ((theResponseBody.Length > 0L) || (theResponseBody.Position > 0L))
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "S3Request response stream length must be 0");
                return false;
            }
            HTTPConnection connection = new HTTPConnection(this.uri, this.method);
            DateTime now = DateTime.UtcNow;
            string payloadHash = null;
            if (theRequestBody != null)
            {
                connection.SetRequestHeader("Content-Length", length.ToString());
                // When offset and length cover the whole stream, it is hashed directly with its
                // position set to 0 before and after.
                if ((offset == 0L) && (length == theRequestBody.Length))
                {
                    theRequestBody.Position = 0L;
                    payloadHash = SHA256Hash.HashStream(theRequestBody);
                    theRequestBody.Position = 0L;
                }
                else
                {
                    try
                    {
                        // A sub-range is hashed through a view on the underlying buffer; GetBuffer
                        // throws UnauthorizedAccessException for a MemoryStream whose buffer is
                        // not publicly visible, and that becomes error -1.
                        ArraySegment<byte> segment = new ArraySegment<byte>(theRequestBody.GetBuffer(), (int) offset, (int) length);
                        using (MemoryStream stream = new MemoryStream(segment.Array, segment.Offset, segment.Count))
                        {
                            payloadHash = SHA256Hash.HashStream(stream);
                        }
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        error = new FError(S3Service.GetErrorDomain(), -1, "exception creating substream to calculate SHA256 hash: " + exception.Message);
                        return false;
                    }
                }
            }
            else
            {
                // With no body, the hash is that of zero bytes, so the signer always gets a
                // payload hash.
                payloadHash = SHA256Hash.HashData(new byte[0]);
            }
            // Version 4 sends x-amz-date and x-amz-content-sha256, while other versions set the
            // date through SetRequestDateUtc; the same now goes to the signer, so the header and
            // the signature share one timestamp.
            if (this.sap.GetSignatureVersion() == 4)
            {
                connection.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(now));
                connection.SetRequestHeader("x-amz-content-sha256", payloadHash);
            }
            else
            {
                connection.SetRequestDateUtc(now);
            }
            foreach (string str2 in this.extraRequestHeaders.Keys)
            {
                connection.SetRequestHeader(str2, this.extraRequestHeaders[str2]);
            }
            if (this.rangeFrom >= 0L)
            {
                connection.AddRange(this.rangeFrom, this.rangeTo);
            }
            // The extra headers and the range are already on the connection when the provider
            // signs it.
            if (!this.sap.SetAuthorizationOnHTTPConnection(connection, payloadHash, now, ref error))
            {
                return false;
            }
            log.Debug("S3Request: " + this.method + " " + this.uri);
            if (!connection.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
            {
                return false;
            }
            // Cleared first so a retried attempt does not mix in the previous response's headers;
            // Add would otherwise throw on a repeated key.
            this.responseHeaders.Clear();
            foreach (string headerKey in connection.GetResponseHeaderKeys())
            {
                this.responseHeaders.Add(headerKey, connection.GetResponseHeaderForKey(headerKey));
            }
            this.httpResponseCode = connection.ResponseCode;
            if ((this.httpResponseCode >= 200) && (this.httpResponseCode <= 299))
            {
                log.Debug(string.Concat(new object[] { "S3Request: HTTP ", this.httpResponseCode, "; returning response length=", theResponseBody.Length }));
                return true;
            }
            // A 404 keeps the parsed S3 description and UserInfo but uses code -2, which Execute
            // treats as final.
            if (this.httpResponseCode == 404)
            {
                log.Debug("http response body: " + Encoding.UTF8.GetString(theResponseBody.ToArray()));
                S3ErrorResult result = new S3ErrorResult(this.method + " " + this.uri.ToString(), theResponseBody.ToArray(), this.httpResponseCode);
                error = new FError(S3Service.GetErrorDomain(), -2, result.Error.Description, result.Error.UserInfo);
                return false;
            }
            if (this.httpResponseCode == 405)
            {
                log.Error(this.uri.ToString() + " 405 error");
                error = new FError(S3Service.GetErrorDomain(), -17, this.uri.ToString() + " 405 error");
                return false;
            }
            if (this.httpResponseCode == 307)
            {
                // A 307 without a Location header throws KeyNotFoundException here.
                string location = this.responseHeaders["Location"];
                error = new FError(S3Service.GetErrorDomain(), -16, "redirect");
                error.UserInfo.Put("location", location);
                return false;
            }
            // Every other status, including other 3xx codes, becomes a -51002 error from
            // S3ErrorResult, whose HTTPStatusCode and AmazonCode drive Execute's retry choice.
            S3ErrorResult errorResult = new S3ErrorResult(this.method + " " + this.uri.ToString(), theResponseBody.ToArray(), this.httpResponseCode);
            error = errorResult.Error;
            return false;
        }

        /// <summary>
        /// Zero until a response arrives; afterwards it holds the status of the latest attempt that
        /// got a response.
        /// </summary>
        public int HTTPResponseCode =>
            this.httpResponseCode;
    }
}
