/*
 * Sends one authenticated call to the Google Cloud Storage JSON API and retries it on failure.
 * Execute loops over ExecuteOnce, which attaches a bearer token looked up in the shared
 * GoogleCloudStorageFactory by refresh token. ExecuteOnce then sends the request and maps the HTTP
 * status to success, a not-found error (-2) or a parsed service error. On a 401, Execute fetches a
 * new token with RequestAccessToken, stores it in that factory and tries again; other errors are
 * retried by kind and by count. SetRequestHeader and AddRange take effect only if called before
 * Execute.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;

namespace Selrinor
{
	public class GCSRequest
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Bit in the private flags of the Uri's parser that LeaveDotsAndSlashesEscaped clears.
		/// </summary>
		private const int UnEscapeDotsAndSlashes = 0x2000000;
		private const double INITIAL_RETRY_SLEEP = 1;
		private const double RETRY_SLEEP_GROWTH_FACTOR = 2;
		private const double MAX_RETRY_SLEEP = 16;
		/// <summary>
		/// Counts only failures in the Google Cloud Storage error domain or with code -35. The
		/// seventh such failure ends Execute, allowing at most six retries of that kind.
		/// </summary>
		private const int MAX_RETRIES = 6;
		
		private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
		private string emailAddress;
		private string method;
		private Uri uri;
		private string refreshToken;
		/// <summary>
		/// -1 means no Range header is sent; AddRange sets both bounds.
		/// </summary>
		private long rangeFrom = -1;
		private long rangeTo;
		private int httpResponseCode; // gets set after call to Execute()
		
		
		/// <summary>
		/// Uses reflection on the Uri's private m_Syntax parser and that parser's m_Flags to clear
		/// UnEscapeDotsAndSlashes, so %2F inside object names built by GoogleCloudStorage is not
		/// turned back into a path separator. Throws ArgumentNullException for a null uri and
		/// MissingFieldException when the runtime's Uri or UriParser lacks those private fields.
		/// </summary>
		public static void LeaveDotsAndSlashesEscaped(Uri uri) {
			if (uri == null) {
				throw new ArgumentNullException("uri");
			}
			FieldInfo fieldInfo = uri.GetType().GetField("m_Syntax", BindingFlags.Instance | BindingFlags.NonPublic);
			if (fieldInfo == null) {
				throw new MissingFieldException("'m_Syntax' field not found");
			}
			object uriParser = fieldInfo.GetValue(uri);
			FieldInfo fieldInfo2 = typeof(UriParser).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);
			if (fieldInfo2 == null) {
				throw new MissingFieldException("'m_Flags' field not found");
			}
			object uriSyntaxFlags = fieldInfo2.GetValue(uriParser);

			// Clear the flag that we don't want
			uriSyntaxFlags = ((int) uriSyntaxFlags) & ~UnEscapeDotsAndSlashes;
			fieldInfo2.SetValue(uriParser, uriSyntaxFlags);
		} 
		
		public GCSRequest(string theEmailAddress, string theMethod, string thePath, string theQueryString, string theRefreshToken) {
			emailAddress = theEmailAddress;
			method = theMethod;
			// A null query string adds no '?'; a non-null one, even an empty one, appends '?'
			// followed by the string.
			if (theQueryString != null) {
				if (theQueryString.StartsWith("?")) {
					throw new Exception("query string may not start with ?");
				}
				thePath = thePath + "?" + theQueryString;
			}
			string theURI = "https://www.googleapis.com" + thePath;
			
			uri = new Uri(theURI);
			// Applied to every request so that escaped slashes in object paths survive.
			LeaveDotsAndSlashesEscaped(uri);
			
			refreshToken = theRefreshToken;
		}
		
		public void SetRequestHeader(string theName, string theValue) {
			// Headers are stored and copied onto each attempt's connection; adding the same name
			// twice throws.
			extraRequestHeaders.Add(theName, theValue);
		}
		
		/// <summary>
		/// Callers pass inclusive bounds, e.g. GoogleCloudStorage turns offset 100 and length 50
		/// into (100, 149).
		/// </summary>
		public void AddRange(long from, long to) {
			rangeFrom = from;
			rangeTo = to;
		}
		
		public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			bool ret = false;
			double retrySleepSeconds = INITIAL_RETRY_SLEEP;
			int retryCount = 0;
			while (true) {
				bool retry = false;
				bool doSleep = false;
				
				// Reset the response body.
				theResponseBody.SetLength(0);
				
				// Execute the request.
				if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
					ret = true;
					break;
				}
				
				// -2 is ExecuteOnce's mapping of 404; a missing object is never retried.
				if (error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), -2)) {
					break;
				}
								
				// Transient errors are retried after a short sleep, subject to the checks below.
				if (error.IsTransientError()) {
					retry = true;
					doSleep = true;
				}
				
				bool didNewAccessToken = false;
				// A rejected token is replaced and the request retried at once without sleeping.
				// If the refresh fails, error holds the refresh failure and the loop ends.
				if (error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 401)) {
					// Invalid access token; get a new one.
					string newAccessToken = RequestAccessToken(ref error);
					if (newAccessToken == null) {
						log.Error("failed to get new access token: " + error.ToString());
						break;
					}
					GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory.GoogleCloudStorageDidChangeAccessTokenForRefreshToken(newAccessToken, refreshToken);
					retry = true;
					didNewAccessToken = true;
				}

				// Service 500 and 429 errors and -35 (short body) skip the bail-out below, so they
				// are retried even when not flagged transient, until the retry limit is reached.
				bool isRetryableGoogleError = error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 500)
					|| error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), 429);
				bool isUnexpectedS3EOF = error.Code == -35;
				
				// bail now if the error isn't retryable
				if (!isRetryableGoogleError && !isUnexpectedS3EOF && !didNewAccessToken) {
					// Remaining errors stop here unless they are transient and a
					// TargetConnectionDelegate is supplied and agrees to retry.
					if (!retry || theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError(ref error)) {
						log.Error("request failed and no retry requested: " + method + " " + uri + ": " + error);
						break;
					} // else retry
				}
				
				// give up after MAX_RETRIES Google Cloud Storage or short-body (-35) errors
				if (error.Domain.Equals(GoogleCloudStorage.GetErrorDomain()) || isUnexpectedS3EOF) {
					// Only errors in this domain or -35 count, e.g. after seven counted failures
					// retryCount is 7 and the next check stops the loop.
					retryCount++;
				}
				if (retryCount > MAX_RETRIES) {
					log.Error("retried " + retryCount + " times; giving up: " + method + " " + uri + ": " + error);
					break;
				}
				
				// Sleeps a random interval below one second before the next attempt.
				if (doSleep) {
					double exactlyOneSecond = new Random().NextDouble();
					log.Debug("sleeping " + (int) exactlyOneSecond + " seconds before retrying");
					Thread.Sleep((int)(exactlyOneSecond * 1000));
					retrySleepSeconds *= RETRY_SLEEP_GROWTH_FACTOR;
					if (retrySleepSeconds > MAX_RETRY_SLEEP) {
						retrySleepSeconds = MAX_RETRY_SLEEP;
					} 
				}
				
				log.Info("retrying " + method + " " + uri + " (got error " + error + ")");
			} // end while yes retry...
			return ret;
		}
		
		/// <summary>
		/// Status of the last attempt that received an HTTP response, or 0 if none did.
		/// </summary>
		public int getResponseCode() {
			return httpResponseCode;
		}
		
		// Does not retry even on transient error. Checks error; caller gets a new access token and re-calls if error.Code == 401.
		private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
			// Execute clears the stream before each call; any other caller must pass an empty
			// stream at position 0.
			if (theResponseBody.Length > 0 || theResponseBody.Position > 0) {
				error = new FError(GoogleCloudStorage.GetErrorDomain(), -1, "GCSRequest response stream length must be 0");
				return false;
			}
			
			HTTPConnection conn = new HTTPConnection(uri, method);
			DateTime utcNow = DateTime.UtcNow;
			conn.SetRequestDateUtc(utcNow);
			
			foreach (string headerName in extraRequestHeaders.Keys) {
				conn.SetRequestHeader(headerName, extraRequestHeaders[headerName]);
			}
			// Tokens are looked up in the shared factory by refresh token, and a 401 in Execute
			// stores a replacement there for later requests.
			string accessToken = GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory.GetGoogleCloudStorageAccessTokenForRefreshToken(refreshToken);
			
			// Get a new access token. Important: set error and return false!
			if (accessToken == null) {
				accessToken = RequestAccessToken(ref error);
				if (accessToken == null) {
					return false;
				}
				GoogleCloudStorageFactory.SharedGoogleCloudStorageFactory.GoogleCloudStorageDidChangeAccessTokenForRefreshToken(accessToken, refreshToken);
			}
			conn.SetRequestHeader("Authorization", "Bearer " + accessToken);
			
			// rangeFrom stays -1 unless AddRange was called, so by default the whole resource is
			// requested.
			if (rangeFrom >= 0) {
				conn.AddRange(rangeFrom, rangeTo);
			}
				
			log.Debug(method + " " + uri.ToString());
			if (!conn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
				return false;
			}
			
			httpResponseCode = conn.ResponseCode;
			// Any 2xx status counts as success; the body is left in theResponseBody for the caller
			// to parse.
			if (httpResponseCode >= 200 && httpResponseCode <= 299) {
				log.Debug("HTTP " + httpResponseCode + "; returning response length=" + theResponseBody.Length);
				return true;
				
			} else if (httpResponseCode == 404) {
				// 404 becomes code -2, which Execute and GoogleCloudStorage treat as not found and
				// never retry.
				error = new FError(GoogleCloudStorage.GetErrorDomain(), -2, Uris.GetPath(uri) + " not found");
				return false; 
			}
			// GCSErrorResult turns any other status, together with the body and content type, into
			// an FError; Execute inspects that error's domain and code to decide on retries.
			GCSErrorResult errorResult = new GCSErrorResult("" + method + " " + uri, theResponseBody.ToArray(), conn.GetResponseHeaderForKey("Content-Type"), httpResponseCode);
			error = errorResult.Error;
			return false;
		}
		
		
		/// <summary>
		/// Exchanges the refresh token for a new access token through an OAuth 2.0 refresh_token
		/// grant posted as a form. On failure it returns null with error set. The code is -26 when
		/// the service answers invalid_grant, and the HTTP status for any other non-200 reply.
		/// </summary>
		private string RequestAccessToken(ref FError error) {
			log.Debug("requesting access token");
			string postBodyString = Strings.WWWFormURLEncodedString(new Dictionary<string,string>() { 
				{ "client_id", Strings.ArqDecodedString(GoogleConstants.ClientId) }, 
				{"client_secret", Strings.ArqDecodedString(EncodedSecrets.GoogleClientSecret) },
				{"refresh_token", refreshToken },
				{"grant_type", "refresh_token" } 
			});
			using (MemoryStream postBody = new MemoryStream(Encoding.UTF8.GetBytes(postBodyString))) {
				HTTPConnection conn = new HTTPConnection(new Uri("https://accounts.google.com/o/oauth2/token"), "POST");;
				DateTime utcNow = DateTime.UtcNow;
				conn.SetRequestHostHeader();
				conn.SetRequestDateUtc(utcNow);
				conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
				using (MemoryStream responseBody = new MemoryStream()) {
					if (!conn.ExecuteRequest(postBody, 0, postBody.Length, responseBody, null, ref error)) {
						return null;
					}
					
					if (conn.ResponseCode != 200) {
						// Only JSON error bodies are inspected; a parse failure is logged and
						// falls through to the generic status error.
						if (conn.GetResponseHeaderForKey("Content-Type") != null && conn.GetResponseHeaderForKey("Content-Type").StartsWith("application/json")) {
							try {
								JToken tree = JToken.Parse(Encoding.UTF8.GetString(responseBody.ToArray()));
								string googleError = tree.Value<string>("error");
								if (googleError != null && googleError.Equals("invalid_grant")) {
									String description = "Arq Access to this Google Cloud Storage account was revoked";
									if (emailAddress != null) {
										description = "Arq access to Google Cloud Storage account '" + emailAddress + "' was revoked";
									}
									error = new FError(GoogleCloudStorage.GetErrorDomain(), -26, description);
									return null;
								}
							} catch (Exception ex) {
								log.Debug("exception in GCSRequest.RequestAccessToken: " + ex.Message + "; " + ex.StackTrace);
								log.Info("exception parsing json error response: " + ex);
							}
						}
						
						error = new FError(GoogleCloudStorage.GetErrorDomain(), conn.ResponseCode, "Google Cloud Storage refresh_token HTTP error " + conn.ResponseCode);
						return null;
					}
					
					// A 200 reply must contain access_token; expires_in is only logged, so an
					// expired token is detected later by a 401.
					JToken outerTree = JToken.Parse(Encoding.UTF8.GetString(responseBody.ToArray()));
					string newAccessToken = outerTree["access_token"].Value<string>();
					log.Debug("accessToken expires in " + outerTree["expires_in"]);
					return newAccessToken;
				}
			}
		}
	
	}
}
