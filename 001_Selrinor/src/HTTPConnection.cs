/*
 * Wraps one HttpWebRequest for a single HTTP exchange. The constructor fixes the URI and method;
 * callers then set headers, the date and ranges, and one ExecuteRequest call sends an optional
 * body slice from a MemoryStream. That call collects the status code, response headers and body.
 * Uploads can be paced by a fixed-rate HTTPThrottle from the DataTransferDelegate, which also
 * hears about each chunk and can abort. Server error statuses still count as a completed exchange;
 * only transport errors, exceptions and short bodies return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace Selrinor
{
    public class HTTPConnection
    {
        /// <summary>
        /// 262144 bytes, used both for each upload chunk and for each response read.
        /// </summary>
        private const int BUFSIZE = 256 * 1024;
        /// <summary>
        /// 20 minutes for HttpWebRequest.Timeout, which bounds GetRequestStream and GetResponse;
        /// the 2-minute read/write timeout below bounds each individual stream read or write.
        /// </summary>
        private const int CONNECTION_TIMEOUT_MILLIS = 1200000;
        private const int READWRITE_TIMEOUT_MILLIS = 120000;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Uri uri;
        private string method;

        private HttpWebRequest webRequest;

        private int responseCode;
        /// <summary>
        /// Filled by ReadResponse and read by the response accessors; it stays empty until a
        /// response arrives.
        /// </summary>
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
        /// <summary>
        /// Stored only for callers; nothing here copies it into the request, which gets its date
        /// through SetRequestDateUtc.
        /// </summary>
        private DateTime date;

        public HTTPConnection(Uri theURI, string theMethod)
        {
            uri = theURI;
            method = theMethod;

            // Set these for best S3 behavior. Really this only needs to be done once at startup,
            // but doing it per-request won't cause any harm.
            ServicePointManager.DefaultConnectionLimit = 100;
            // MaxServicePointIdleTime is in milliseconds, so idle connections close after 30
            // seconds; like the other two settings it is process-wide and affects every later
            // request.
            ServicePointManager.MaxServicePointIdleTime = 30000;
            // With Expect100Continue off, a request body is sent at once instead of first waiting
            // for a 100 Continue reply.
            ServicePointManager.Expect100Continue = false;

            webRequest = (HttpWebRequest)WebRequest.Create (theURI);

            // HttpWebRequest says you can't set the Host request header, yet S3 rejects the connection
            // if the host header doesn't match. (The S3 docs suggest you can set the Host header manually.)
            webRequest.Host = theURI.Host;

            webRequest.Method = theMethod;
            // Both timeout properties write straight into webRequest, so callers can still change
            // them before ExecuteRequest.
            this.ConnectionTimeoutMillis = CONNECTION_TIMEOUT_MILLIS;
            this.ReadWriteTimeoutMillis = READWRITE_TIMEOUT_MILLIS;
        }
        public static string GetErrorDomain()
        {
            return "HTTPConnectionErrorDomain";
        }
        public int ConnectionTimeoutMillis
        {
            get
            {
                return this.webRequest.Timeout;
            }
            set
            {
                this.webRequest.Timeout = value;
            }
        }
        public int ReadWriteTimeoutMillis
        {
            get
            {
                return this.webRequest.ReadWriteTimeout;
            }
            set
            {
                this.webRequest.ReadWriteTimeout = value;
            }
        }
        public string Method
        {
            get
            {
                return this.method;
            }
        }
        public Uri URI
        {
            get
            {
                return this.uri;
            }
        }
        /// <summary>
        /// HttpWebRequest keeps Host and Connection as properties rather than in Headers, so they
        /// are added by hand, and the HashSet drops any duplicate. Host is always listed;
        /// Connection only when its property is set.
        /// </summary>
        public string[] GetRequestHeaderKeys()
        {
            HashSet<string> allKeys = new HashSet<string>(this.webRequest.Headers.AllKeys);
            if (this.webRequest.Connection != null)
            {
                allKeys.Add("Connection");
            }

            allKeys.Add("Host");

            return allKeys.ToArray();
        }
        public string GetRequestHeader(string key)
        {
            // Keep-Alive is returned whenever KeepAlive is true, even if a Connection value was
            // also set; null means neither applies.
            if (key.Equals("Connection"))
            {
                if (this.webRequest.KeepAlive)
                {
                    return "Keep-Alive";
                }

                if (this.webRequest.Connection != null)
                {
                    return this.webRequest.Connection;
                }

                return null;
            }
            if (key.Equals("Host"))
            {
                return this.webRequest.RequestUri.Host;
            }

            return this.webRequest.Headers[key];
        }
        /// <summary>
        /// Date is a restricted header on HttpWebRequest and must be set through this property; a
        /// failure is only logged, never reported to the caller.
        /// </summary>
        public void SetRequestDateUtc(DateTime theUtcDateTime)
        {
            try
            {
                this.webRequest.Date = theUtcDateTime;    
            }
            catch (Exception ex)
            {
                log.Error("error setting Date property of web request: " + ex.ToString());
            }
        }
		public void AddRange(long from, long to)
		{
			// Adds a Range header from from through to, both ends inclusive as in HTTP byte
			// ranges.
			this.webRequest.AddRange(from, to);
		}
        /// <summary>
        /// Content-Type, Content-Length and User-Agent are restricted on HttpWebRequest and go
        /// through its properties, since Headers.Add throws for them. Date is refused outright so
        /// callers use SetRequestDateUtc. A non-numeric Content-Length throws from Convert.ToInt64,
        /// and DoExecuteRequest later overwrites ContentLength anyway.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue)
        {
            if (theName.Equals("Content-Type"))
            {
                this.webRequest.ContentType = theValue;
            }
            else if (theName.Equals("Date"))
            {
                throw new Exception("use SetRequestDateUtc to set the date, not SetRequestHeader");
            }
            else if (theName.Equals("Content-Length"))
            {
                this.webRequest.ContentLength = Convert.ToInt64(theValue);
            }
            else if (theName.Equals("User-Agent"))
            {
                this.webRequest.UserAgent = theValue;
            }
                
            else
            {
            	this.webRequest.Headers.Add(theName, theValue);
			}
        }
        public void SetRequestHostHeader()
        {
        }
        public void SetHTTPProtocol10()
        {
            this.webRequest.ProtocolVersion = HttpVersion.Version10;
        }
        public string RequestMethod
        {
            get
            {
                return this.webRequest.Method;
            }
        }
        public string RequestPathInfo
		{
			get
			{
				// this.webRequest.RequestUri.AbsolutePath automatically collapses multiple successive slashes.
				// We don't want it to and since we can't change .NET code, we simply check for a trailing
				// slash and add it back if one is found.
				string path_without_query = Regex.Match(webRequest.RequestUri.ToString(), "^([^?]+)").Groups[1].Value;

				string absolutePath = this.webRequest.RequestUri.AbsolutePath;
				// EscapeDataString also escapes each slash, so a path of "/a/b/" is returned as
				// "%2Fa%2Fb%2F".
				if (path_without_query.EndsWith("/") && !absolutePath.EndsWith("/"))
				{
					absolutePath += "/";
				}

				// Use Uri.EscapeDataString to escape the request URI path so that StringToSign
				// is less likely to get messed up.
				return Uri.EscapeDataString(absolutePath);
			}
        }

        public string RequestQueryString
        {
			get
			{
				// Query keeps its leading "?" and is empty when the URI has no query.
				return this.webRequest.RequestUri.Query;
			}
        }
        public DateTime Date
        {
            get
            {
                return date;
            }
            set
            {
                date = value;
            }
        }
        /// <summary>
        /// Zero until ReadResponse receives a response, including an error response carried by a
        /// WebException.
        /// </summary>
        public int ResponseCode
        {
            get
            {
                return responseCode;
            }
        }
        /// <summary>
        /// Builds a fresh copy on each call, so changes to the returned dictionary do not reach
        /// this connection.
        /// </summary>
        public Dictionary<string, string> ResponseHeaders
        {
            get
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                foreach (string key in GetResponseHeaderKeys())
                {
                    headers.Add(key, GetResponseHeaderForKey(key));
                }
                return headers;
            }
        }
        public string[] GetResponseHeaderKeys()
        {
            return responseHeaders.Keys.ToArray();
        }
        /// <summary>
        /// Lookup is case-sensitive, since responseHeaders uses the default string comparer, and a
        /// missing key gives null instead of an exception.
        /// </summary>
        public string GetResponseHeaderForKey(string theKey)
        {
            try
            {
                return responseHeaders[theKey];
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Any exception from the exchange becomes false plus an FError. A WebException with
        /// ConnectFailure status gets ERROR_CONNECTION, which separates an unreachable host from
        /// other failures; everything else gets -1.
        /// </summary>
        public bool ExecuteRequest(MemoryStream theRequestBody, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            try
            {
                return DoExecuteRequest(theRequestBody, offset, length, theOutBuffer, theDTD, ref error);
            }
            catch (Exception e)
            {
                log.Debug(method + " " + uri.ToString() + " exception: " + e.ToString());

                if ((e is WebException) && ((e as WebException).Status == WebExceptionStatus.ConnectFailure))
                {
                    error = new FError(GetErrorDomain(), FError.ERROR_CONNECTION, uri.ToString() + ": " + e.Message);
                }
                else
                {
                    error = new FError(GetErrorDomain(), -1, e.Message);
                }
                return false;
            }
        }
        private bool DoExecuteRequest(MemoryStream theRequestBody, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            // The output buffer is emptied first, so afterwards it holds only this response's
            // body.
            Streams.SetLengthAndPositionToZero(theOutBuffer);

            if (theRequestBody != null)
            {
                log.Debug("HTTPConnection: " + method + " " + (uri?.ToString()) + " (request body: " + length + " bytes)");

                // With write buffering off, HttpWebRequest streams the body as it is written and
                // needs the exact ContentLength in advance, here the size of the slice.
                webRequest.ContentLength = length;

                webRequest.AllowWriteStreamBuffering = false;

                using (Stream writeStream = webRequest.GetRequestStream())
                {
                    if (!WriteRequestBodyToStream(theRequestBody, offset, length, writeStream, theDTD, ref error))
                    {
                        return false;
                    }
                    writeStream.Flush();
                }

                if (!ReadResponse (theOutBuffer, theDTD, ref error))
				{
					return false;
				}
			}
			else
			{
                log.Debug("HTTPConnection: " + method + " " + (uri?.ToString()) + " (no request body; ContentLength=" + webRequest.ContentLength + ")");

                //Reset content length if it's set
                if (webRequest.ContentLength != -1)
                {
                    webRequest.ContentLength = -1;
                    log.Debug("reset ContentLength to " + webRequest.ContentLength);
                }

                if (!ReadResponse(theOutBuffer, theDTD, ref error))
				{
					return false;
				}
			}
            return true;
        }
        /// <summary>
        /// Without a delegate the slice from offset for length bytes is copied in one call. With a
        /// delegate the copy goes chunk by chunk, so each chunk can be paced and reported.
        /// </summary>
        private bool WriteRequestBodyToStream(Stream theRequestBody, long offset, long length, Stream stream, DataTransferDelegate theDTD, ref FError error)
        {
            if (theDTD == null)
            {
                if (!Streams.CopyFromStreamToStream(theRequestBody, "memory stream", offset, length, stream, "HTTP request body", ref error))
                {
                    return false;
                }
            }
            else
            {
                // In thory we could use Streams.writeStreamToStream and be done with it,
                // but since we want to be able to throttle we do some calculations first.

                theRequestBody.Position = offset;

                double now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
                double lastLoopStartTime = 0;
                int numBytesUploadedLastLoop = 0;

                HTTPThrottle throttle = null;
                if (theDTD != null)
                {
                    // The delegate supplies the throttle; when it gives null, chunks go out at
                    // full BUFSIZE with no pauses.
                    throttle = theDTD.DataTransferDelegateHTTPThrottle();
                    if (throttle != null)
                    {
                        // make a copy of it because we are going to tamper with it
                        throttle = new HTTPThrottle(throttle.Type, throttle.KBPS);
                    }
                }

                byte[] buf = new byte[BUFSIZE];
                long totalBytesRead = 0;
                while (totalBytesRead < length)
                {
                    now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
                    long bytesLeft = length - totalBytesRead;
                    long bytesToRead = bytesLeft;
                    if (bytesToRead > BUFSIZE)
                    {
                        bytesToRead = BUFSIZE;
                    }

                    bool throttled = false;
                    // Pacing applies only to a Fixed throttle with positive KBPS. The rate is
                    // split evenly over ThreadCount threads, at least 1, and each chunk is capped
                    // at 100 ms worth of bytes. Example: KBPS 800 with ThreadCount 4 gives 200 per
                    // thread, so chunks of 20000 bytes that need at least 0.1 s each.
                    if (throttle != null && throttle.Type == HTTPThrottleType.Fixed && throttle.KBPS > 0)
                    {
                        int numThreads = throttle.ThreadCount;
                        if (numThreads < 1)
                        {
                            numThreads = 1;
                        }
                        double kbpsPerThread = (double)throttle.KBPS / (double)numThreads;

                        long bytes_to_read_for_100_ms = (long)(kbpsPerThread * 100);
                        if (bytesToRead > bytes_to_read_for_100_ms)
                        {
                            bytesToRead = bytes_to_read_for_100_ms;
                            throttled = true;
                        }
                        // If the previous chunk started 0.04 s ago but needed 0.1 s at the
                        // per-thread rate, the loop sleeps the missing 60 ms before the next read.
                        // The first chunk never waits, since no earlier start time exists.
                        if (lastLoopStartTime != 0)
                        {
                            double time_elapsed = now - lastLoopStartTime;
                            double minimum_time_for_last_upload = numBytesUploadedLastLoop / (kbpsPerThread * 1000);
                            if (minimum_time_for_last_upload > time_elapsed)
                            {
                                int sleep_millis = (int)((minimum_time_for_last_upload - time_elapsed) * 1000);
                                if (sleep_millis > 0)
                                {
                                    log.Debug("sleeping " + Convert.ToString(sleep_millis) + " ms before sending " + Convert.ToString(bytesToRead) + " bytes");
                                    Thread.Sleep(sleep_millis);
                                    throttled = true;
                                }
                            }
                        }
                    }
                    // The start time and chunk size recorded here are what the next pass measures
                    // against.
                    lastLoopStartTime = now;
                    numBytesUploadedLastLoop = (int)bytesToRead;

                    int bytesRead = theRequestBody.Read(buf, 0, (int)bytesToRead);
                    // A body stream that ends before length bytes have been sent fails the request
                    // rather than sending a short body.
                    if (bytesRead <= 0)
                    {
                        error = new FError(GetErrorDomain(), -1, "unexpected EOF reading HTTP request body");
                        return false;
                    }

                    if (bytesRead != bytesToRead)
                    {
                        log.Debug("tried to read " + Convert.ToString(bytesToRead) + " bytes from request body; got " + Convert.ToString(bytesRead));
                    }

                    stream.Write(buf, 0, bytesRead);
                    if (throttled)
                    {
                        log.Debug("wrote " + Convert.ToString(bytesRead) + " request bytes (throttled)");
                    }
                    totalBytesRead += bytesRead;

                    // Flushing each paced chunk pushes it onto the connection right away, so the
                    // pauses shape what is actually sent.
                    if (throttled)
                    {
                        stream.Flush();
                    }

                    // Notify delegate of upload progress.
                    if (!theDTD.DataTransferDidUploadBytes((ulong)bytesRead, ref throttle, ref error))
                    {
                        return false;
                    }
                }
                log.Debug("wrote " + Convert.ToString(totalBytesRead) + " (" + Convert.ToString(length) + ") total request bytes");
            }
            stream.Flush();
            return true;
        }
        /// <summary>
        /// GetResponse throws a WebException for error statuses such as 404. When that exception
        /// carries a response, it is processed like a success, and the caller must inspect
        /// ResponseCode; only a missing response fails here.
        /// </summary>
        private bool ReadResponse(MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            HttpWebResponse webResponse = null;
            try
            {
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                webResponse = (HttpWebResponse)ex.Response;

                // If there is no response, report the error
                if (webResponse == null)
                {
                    error = new FError(GetErrorDomain(), ex.Status == WebExceptionStatus.ConnectFailure ? FError.ERROR_CONNECTION : -1, uri.ToString() + ": " + ex.Message);
                    return false;
                }
            }

            bool ret = true;
            // Using statement automatically disposes of web response.
            using (webResponse)
            {
                responseCode = (int)webResponse.StatusCode;
                log.Debug("webResponse.StatusCode = " + responseCode);

                // collect response headers
                foreach (string headerName in webResponse.Headers.Keys)
                {
                    responseHeaders.Add(headerName, webResponse.Headers[headerName]);
                }

                // HEAD responses carry no body, so processing stops after the status and headers.
                if (!(this.RequestMethod.Equals("HEAD")))
                {
                    log.Debug("webResponse.ContentLength = " + webResponse.ContentLength);

                    long numBytesExpected = webResponse.ContentLength;
                    long totalBytesRead = 0;
                    byte[] buf = new byte[BUFSIZE];
                    using (Stream readStream = webResponse.GetResponseStream())
                    {
                        // A ContentLength of -1 means the server gave no length, so the loop runs
                        // until the stream ends; otherwise it stops at the expected count or at an
                        // early end of stream.
                        while ((totalBytesRead < numBytesExpected) || numBytesExpected < 0)
                        {
                            int bytesRead = readStream.Read(buf, 0, buf.Length);
                            if (bytesRead == 0)
                            {
                                break;
                            }
                            totalBytesRead += bytesRead;
                            theOutBuffer.Write(buf, 0, bytesRead);
                        }
                    }

                    // Extra bytes only log a warning and stay in the buffer. Too few bytes return
                    // ERROR_INCOMPLETE_HTTP_RESPONSE, after the status code and headers have
                    // already been stored.
                    if (numBytesExpected >= 0)
                    {
                        if (totalBytesRead > numBytesExpected)
                        {
                            log.Warn("got more bytes than expected from " + (uri?.ToString()) + ": expected " + numBytesExpected + ", got " + totalBytesRead);
                        }
                        else if (totalBytesRead < numBytesExpected)
                        {
                            log.Error("Incomplete HTTP response: expected " + numBytesExpected + " bytes; received " + totalBytesRead + " bytes");
                            error = new FError(GetErrorDomain(), FError.ERROR_INCOMPLETE_HTTP_RESPONSE, "expected " + numBytesExpected + " bytes but received " + totalBytesRead + " bytes");
                            ret = false;
                        }
                    }
                }
            }

            return ret;
        }
    }
}
