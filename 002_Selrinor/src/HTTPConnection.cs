/*
 * Wraps a single HttpWebRequest so a caller can set headers, send a body held in a MemoryStream,
 * and collect the reply's status, headers and body, with failures returned as FErrors instead of
 * exceptions. ExecuteRequest calls DoExecuteRequest, which writes any body with
 * WriteRequestBodyToStream and then calls ReadResponse. A DataTransferDelegate, when given, is
 * told of every uploaded and downloaded chunk and can stop the transfer; on upload it also hands
 * back an HTTPThrottle that paces the writes. The constructor also sets process-wide
 * ServicePointManager options, so each new connection applies them to every request in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using log4net;


namespace Selrinor
{
	/// <summary>
	/// Holds the upload pacing settings that a DataTransferDelegate hands back.
	/// WriteRequestBodyToStream acts only on the Fixed type with a KBPS above 0, and it splits KBPS
	/// evenly over ThreadCount, treating any value below 1 as 1.
	/// </summary>
	public class HTTPThrottle
	{
		private HTTPThrottleType type;
		public HTTPThrottle( HTTPThrottleType theType, int theKBPS ) {
			type = theType;
			kbps = theKBPS;
		}
		
		public HTTPThrottleType Type {
			get {
				return type;
			}
		}
		
		private int kbps;
		public int KBPS {
			get {
				return kbps;
			}
		}
		
		private int threadCount = 1;
		public int ThreadCount {
			get {
				return threadCount;
			}
			set {
				threadCount = value;
			}
		}
	}


	public class HTTPConnection
	{
		private const int BUFSIZE = 256 * 1024;
		private const int CONNECTION_TIMEOUT_MILLIS = 20 * 60 * 1000;	// 20 minutes
		private const int READWRITE_TIMEOUT_MILLIS = 2 * 60 * 1000;	// 2 minutes
		
		private Uri uri;
		private string method;
		private HttpWebRequest webRequest;
		
		private int responseCode;
		private DateTime date;
		private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
		
		
		public HTTPConnection( Uri theURI, string theMethod ) {
			uri = theURI;
			method = theMethod;
			
			// We've seen other options already set in the ServicePointManager like ReceiveBufferSize and UseNagleAlgorithm and Expect100Continue.
			// Is it possible to get in a state where we're also setting Expect100Continue to one value, but it's already set to another?
			// Does it need to be set, at all, since the client is .NET?
			// Will it hurt if it's not set since the client is .NET, but the server is Google?
			// Just trying to get a handle on configuration of ServicePointManager, which is the global for .NET apps.
			// Seeing weird behavior with 100Continue, which could just be from that change Google made recently (supporting it wrongly, causing problems).
			ServicePointManager.DefaultConnectionLimit = 100;
			// These are static settings, so they change the behavior of every HttpWebRequest in
			// the process, not just this one. Idle service points are released after 200 ms, and
			// only TLS 1.2 is offered.
			ServicePointManager.MaxServicePointIdleTime = 200;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.Expect100Continue = false;
			
			webRequest = (System.Net.HttpWebRequest)WebRequest.Create( theURI );
			webRequest.Host = theURI.Host;
			webRequest.Method = theMethod;
			// With KeepAlive false, HttpWebRequest sends Connection: close, so each request opens
			// a new connection.
			webRequest.KeepAlive = false;
						
			// Timeout limits GetRequestStream and GetResponse to 20 minutes, and ReadWriteTimeout
			// limits each read or write on those streams to 2 minutes.
			ConnectionTimeoutMillis = CONNECTION_TIMEOUT_MILLIS;
			ReadWriteTimeoutMillis = READWRITE_TIMEOUT_MILLIS;
		}
		public static string GetErrorDomain() {
			return "HTTPConnectionErrorDomain";
		}
		
		public int ConnectionTimeoutMillis {
			get {
				return webRequest.Timeout;
			}
			set {
				webRequest.Timeout = value;
			}
		}
		public int ReadWriteTimeoutMillis {
			get {
				return webRequest.ReadWriteTimeout;
			}
			set {
				webRequest.ReadWriteTimeout = value;
			}
		}
		
		public string Method {
			get {
				return method;
			}
		}
		public Uri URI {
			get {
				return uri;
			}
		}
		
		
		/// <summary>
		/// HttpWebRequest keeps Connection and Host as properties rather than in Headers, so they
		/// are added by hand, and the set removes duplicates.
		/// </summary>
		public string[] GetRequestHeaderKeys() {
			HashSet<string> keys = new HashSet<string>( webRequest.Headers.AllKeys );
			if ( webRequest.Connection != null ) {
				keys.Add( "Connection" );
			}
			keys.Add( "Host" );
			return keys.ToArray();
		}
		public string GetRequestHeader( string key ) {
			if ( key.Equals( "Connection" ) ) {
				if ( webRequest.KeepAlive ) {
					return "Keep-Alive";
				}
				if ( webRequest.Connection != null ) {
					return webRequest.Connection;
				}
				return null;
			}
			if ( key.Equals( "Host" ) ) {
				return webRequest.RequestUri.Host;
			}
			return webRequest.Headers[key];
		}
		/// <summary>
		/// If HttpWebRequest rejects the value, the error is logged and the request's Date is left
		/// unchanged.
		/// </summary>
		public void SetRequestDateUtc( DateTime theUtcDateTime ) {
			try {
				webRequest.Date = theUtcDateTime;
			} catch ( Exception e ) {
				log.Error( "error setting Date property of web request: " + e.ToString() );
			}
		}
		public void AddRange( long from, long to ) {
			webRequest.AddRange( from, to );
		}
		
		/// <summary>
		/// Headers.Add refuses Content-Type, Content-Length and User-Agent as restricted headers,
		/// so they go to the matching properties instead. Date is refused here in favour of
		/// SetRequestDateUtc, and a Content-Length that does not parse as a long makes Convert
		/// throw.
		/// </summary>
		public void SetRequestHeader( string theName, string theValue ) { 
			if ( theName.Equals( "Content-Type" ) ) {
				webRequest.ContentType = theValue;
			}
			else if ( theName.Equals( "Date" ) ) {
				throw new Exception( "use SetRequestDateUtc to set the date, not SetRequestHeader" );
			}
			else if ( theName.Equals( "Content-Length" ) ) {
				webRequest.ContentLength = Convert.ToInt64( theValue );
			}
			else if ( theName.Equals( "User-Agent" ) ) {
				webRequest.UserAgent = theValue;
			}
			else {
				webRequest.Headers.Add( theName, theValue );
			}
		}
		
		public void SetRequestHostHeader() {
		}

		/// <summary>
		/// verbatim e.g. GET, etc 
		/// </summary>
		public string RequestMethod {
			get {
				return webRequest.Method;
			}
		}
		public string RequestPathInfo {
			get {
				string uri = System.Text.RegularExpressions.Regex.Match( webRequest.RequestUri.ToString(), "^([^?]+)" ).Groups[1].Value;
				string path = webRequest.RequestUri.AbsolutePath;
				if ( uri.EndsWith( "/" ) && !path.EndsWith( "/" ) ) {
					path += "/";
				}				
				return Uri.EscapeDataString( path );
			}
		}
		public string RequestQueryString {
			get {
				return webRequest.RequestUri.Query;
			}
		}
		public DateTime Date {
			get {
				return date;
			}
			set {
				date = value;
			}
		}
		
		public int ResponseCode {
			get {
				return responseCode;
			}
		}
		public Dictionary<string, string> ResponseHeaders {
			get {
				Dictionary<string, string> ret = new Dictionary<string, string>();
				foreach ( string key in GetResponseHeaderKeys() ) {
					ret.Add( key, GetResponseHeaderForKey( key ) );
				}
				return ret;
			}
		}
		public string[] GetResponseHeaderKeys() {
			return responseHeaders.Keys.ToArray();
		}
		/// <summary>
		/// A key the reply lacks, or any key asked for before a response exists, gives null; the
		/// lookup is case-sensitive.
		/// </summary>
		public string GetResponseHeaderForKey( string theKey ) {
			try {
				return responseHeaders[theKey];
			} catch ( Exception ) {
				return null;
			}
		}
		
		/// <summary>
		/// Any exception that escapes DoExecuteRequest, for example from opening the request
		/// stream, becomes an FError with code -1 whose message starts with the URI.
		/// </summary>
		public bool ExecuteRequest( MemoryStream theRequestBody, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error ) {
			try {
				return DoExecuteRequest( theRequestBody, offset, length, theOutBuffer, theDTD, ref error );
			} catch ( Exception e1 ) {
				log.Debug( method + " " + uri.ToString() + " exception: " + e1.ToString() );
				error = new FError( GetErrorDomain(), -1, uri.ToString() + ": " + e1.Message );
				return false;
			}
		}
		
		
		private bool DoExecuteRequest( MemoryStream theRequestBody, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error ) {
			if ( !( theOutBuffer.Length == 0 && theOutBuffer.Position == 0  ) ) {
				error = new FError( GetErrorDomain(), -1, "HTTPConnection output buffer length must be zero" );
				return false;
			}
			
			if ( theRequestBody != null ) {
				log.Debug( "HTTPConnection: " + method + " " + uri + " (request body: " + length + " bytes)" );
				webRequest.ContentLength = length;
				using ( Stream stream = webRequest.GetRequestStream() ) {
					if ( !WriteRequestBodyToStream( theRequestBody, offset, length, stream, theDTD, ref error ) ) {
						return false;
					}
					stream.Flush();
				}
				if ( !ReadResponse( theOutBuffer, theDTD, ref error ) ) {
					return false;
				}
			}
			else {
				log.Debug( "HTTPConnection: " + method + " " + uri + " (no request body; ContentLength=" + webRequest.ContentLength + ")" );
				// A length left over from an earlier setting is reset to 0, so a body-less request
				// does not announce it (HttpWebRequest refuses -1).
				if ( webRequest.ContentLength != -1 ) {
					webRequest.ContentLength = 0;
					log.Debug( "reset ContentLength to " + webRequest.ContentLength );
				}
				if ( !ReadResponse( theOutBuffer, theDTD, ref error ) ) {
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Writes length bytes starting at offset. With theDTD, the copy runs in chunks of at most
		/// BUFSIZE; the delegate is told 0 first to obtain the throttle and then each chunk's size,
		/// and a false return stops the upload with the delegate's error. Without theDTD,
		/// Streams.CopyFromStreamToStream copies the slice in one call.
		/// </summary>
		private bool WriteRequestBodyToStream( Stream theRequestBody, long offset, long length, Stream stream, DataTransferDelegate theDTD, ref FError error ) {
			if ( theDTD != null ) {
				theRequestBody.Position = offset;
				double now = Dates.TimeIntervalSinceReferenceDate( DateTime.UtcNow );
				double lastTime = 0;
				int requestBytesWritten = 0;
				
				HTTPThrottle httpThrottle = null;
				if ( !theDTD.DataTransferDidUploadBytes( 0, ref httpThrottle, ref error ) ) {
					return false;
				}
				
				byte[] buffer = new byte[BUFSIZE];
				long transferred = 0;
				while ( transferred < length ) {
					long bytesToWrite = length - transferred;
					if ( bytesToWrite > BUFSIZE ) {
						bytesToWrite = BUFSIZE;
					}
					
					bool shouldFlushStream = false;
					if ( httpThrottle != null && httpThrottle.Type == HTTPThrottleType.Fixed && httpThrottle.KBPS > 0 ) {
						int threadCount = httpThrottle.ThreadCount;
						if ( threadCount < 1 ) {
							threadCount = 1;
						}
						// For example, a KBPS of 200 over 4 threads gives ourKBPS 50, so each
						// write is capped at 5,000 bytes, which is 100 ms worth at 50.
						double ourKBPS = httpThrottle.KBPS / (double)threadCount;
						// Send at most 100 milliseconds at a time;
						long maxThrottledBytes = (long)( ourKBPS * 100.0 );
						if ( bytesToWrite > maxThrottledBytes ) {
							bytesToWrite = maxThrottledBytes;
							shouldFlushStream = true;
						}
						// From the second chunk on, the thread sleeps for the time the previous
						// chunk should have taken at ourKBPS, less timeElapsed. At 5,000 bytes and
						// 50, that time is 0.1 s, so the sleep is up to 100 ms.
						if ( lastTime != 0 ) {
							double timeElapsed = now - lastTime;
							double requestExpectedTimeElapsed = ( requestBytesWritten / 1000.0 ) / ourKBPS;
							if ( requestExpectedTimeElapsed > timeElapsed ) {
								int millisecondsToSleep = (int)( ( requestExpectedTimeElapsed - timeElapsed ) * 1000.0 );
								if ( millisecondsToSleep > 0 ) {
									Thread.Sleep( millisecondsToSleep );
									shouldFlushStream = true;
								}
							}
						}
					}
					lastTime = now;
					requestBytesWritten = (int)bytesToWrite;
					int read = theRequestBody.Read( buffer, 0, (int)bytesToWrite );
					if ( read <= 0 ) {
						error = new FError( GetErrorDomain(), -1, "unexpected EOF reading HTTP request body" );
						return false;
					}
					if ( read != bytesToWrite ) {
						log.Debug( "tried to read " + bytesToWrite + " bytes from request body; got " + read );
					}
					stream.Write( buffer, 0, read );
					log.Debug( "wrote " + read + " request bytes" + ( shouldFlushStream ? " (throttled)" : "" ) );
					transferred += read;
					// Flushing after a capped or delayed chunk sends it before the next wait.
					if ( shouldFlushStream ) {
						stream.Flush();
					}
					
					if ( !theDTD.DataTransferDidUploadBytes( (ulong)read, ref httpThrottle, ref error ) ) {
						return false;
					}
				}
				log.Debug( "wrote " + transferred + " (" + length + ") total request bytes" );
			}
			else {
				if ( !Streams.CopyFromStreamToStream( theRequestBody, offset, length, stream, ref error ) ) {
					return false;
				}
			}
			
			stream.Flush();
			return true;
		}
		
		/// <summary>
		/// A WebException that carries a response, as for a 4xx or 5xx status, is read like any
		/// other reply, so the caller gets the status, headers and body. Only a WebException
		/// without a response, such as a timeout or a refused connection, is an error here.
		/// </summary>
		private bool ReadResponse( MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error ) {
			HttpWebResponse webResponse = null;
			try {
				webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();
			}
			catch ( WebException we ) {
				webResponse = (System.Net.HttpWebResponse)we.Response;
				if ( webResponse == null ) {
					error = new FError( GetErrorDomain(), -1, uri.ToString() + ": " + we.Message );
					return false;
				}
			}
			
			bool ret = true;
			using ( webResponse ) {
				responseCode = (int)webResponse.StatusCode;
				foreach ( string key in webResponse.Headers.Keys ) {
					responseHeaders.Add( key, webResponse.Headers[key] );
				}
				log.Debug( "webResponse.ContentLength = " + webResponse.ContentLength );
				
				// ContentLength is -1 when the reply states no length, and the loop then reads
				// until the stream ends.
				long totalToTransfer = webResponse.ContentLength;
				long totalTransferred = 0;
				byte[] buffer = new byte[ BUFSIZE ];
				using ( Stream webResponseStream = webResponse.GetResponseStream() ) {
					while ( totalTransferred < totalToTransfer || totalToTransfer < 0 ) {
						int read = webResponseStream.Read( buffer, 0, BUFSIZE );
						if ( read == 0 ) {
							break;
						}
						totalTransferred += read;
						theOutBuffer.Write( buffer, 0, read );
						// A fresh null throttle is passed for each chunk, so downloads are
						// reported but not paced here.
						HTTPThrottle httpThrottle = null;
						if ( theDTD != null && !theDTD.DataTransferDidDownloadBytes( (ulong)read, ref httpThrottle, ref error ) ) {
							ret = false;
							break;
						}
					}
				}
				// A reply longer than announced is only logged, while a shorter one turns a
				// successful read into the -35 error. A stop from the delegate keeps the
				// delegate's own error instead.
				if ( totalToTransfer >= 0 ) {
					if ( totalTransferred > totalToTransfer ) {
						log.Warn( "got more bytes than expected from " + uri + ": expected " + totalToTransfer + ", got " + totalTransferred );
					}
					else if ( ret && totalTransferred < totalToTransfer ) {
						log.Error( "Incomplete HTTP response: expected " + totalToTransfer + " bytes; received " + totalTransferred + " bytes" );
						// Code -35 marks a short body. GoogleDriveRequest retries it at once,
						// counting it against MAX_RETRIES.
						error = new FError( GetErrorDomain(), -35, "expected " + totalToTransfer + " bytes but received " + totalTransferred + " bytes" );
						ret = false;
					}
				}
			}
			return ret;
		}		
		
		static readonly log4net.ILog log = log4net.LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
	}
}
