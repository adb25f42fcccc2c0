/*
 * Sends one Microsoft Graph HTTP request and retries it. Execute loops over ExecuteOnce, which
 * takes the access token cached in MSGraphFactory for this refresh token, or redeems the refresh
 * token through RequestAccessToken when none is cached. It then sends the request with the extra
 * headers and the optional range. A 2xx status succeeds, 404 becomes code -2, and other statuses
 * become the error built by MSGraphErrorResult. From that error Execute decides whether to get a
 * new token, sleep and try again, or give up.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// One call to the Microsoft Graph API with a bearer token taken from the refresh token
	/// (cached in MSGraphFactory), a new token on 401 and bounded retries.
	/// </summary>
	public class MSGraphRequest
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private const string TOKEN_URI = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
		/// <summary>
		/// Back-off in seconds: the sleep ceiling starts at 1, doubles after each sleep and stops
		/// at 16, giving ceilings 1, 2, 4, 8, 16, 16 and so on.
		/// </summary>
		private const double INITIAL_RETRY_SLEEP = 1;
		private const double RETRY_SLEEP_GROWTH_FACTOR = 2;
		private const double MAX_RETRY_SLEEP = 16;
		/// <summary>
		/// Counts only Graph-domain failures, so the seventh such failure ends the loop.
		/// </summary>
		private const int MAX_RETRIES = 6;

		private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
		private string method;
		private Uri uri;
		private string refreshToken;
		/// <summary>
		/// -1 means no Range header is sent; AddRange sets both ends together.
		/// </summary>
		private long rangeFrom = -1;
		private long rangeTo;
		private int httpResponseCode;

		/// <summary>
		/// thePath may carry its own query (nextLink pages do); theQueryString is appended after a
		/// "?" otherwise.
		/// </summary>
		public MSGraphRequest(string theMethod, string theBaseURI, string thePath, string theQueryString, string theRefreshToken) {
			method = theMethod;
			// E.g. path "/me/drive" with query "top=10" becomes base + "/me/drive?top=10"; a query
			// that already starts with "?" is refused with an exception.
			if (theQueryString != null) {
				if (theQueryString.StartsWith("?")) {
					throw new Exception("query string may not start with ?");
				}
				thePath = thePath + "?" + theQueryString;
			}
			uri = new Uri(theBaseURI + thePath);
			refreshToken = theRefreshToken;
		}

		public void SetRequestHeader(string theName, string theValue) {
			// Dictionary.Add throws if the same header name is set twice; the stored headers are
			// sent again on every attempt.
			extraRequestHeaders.Add(theName, theValue);
		}

		public void AddRange(long from, long to) {
			rangeFrom = from;
			rangeTo = to;
		}

		/// <summary>
		/// Zero until a request gets an HTTP answer; after a transport failure it keeps the
		/// previous attempt's status.
		/// </summary>
		public int getResponseCode() {
			return httpResponseCode;
		}

		public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			bool ret = false;
			double retrySleepSeconds = INITIAL_RETRY_SLEEP;
			int retryCount = 0;
			while (true) {
				// Cleared before every attempt, because ExecuteOnce rejects a non-empty stream and
				// a failed attempt may have left part of a body; SetLength(0) also brings the
				// position back to 0.
				theResponseBody.SetLength(0);
				if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
					ret = true;
					break;
				}
				// Not found is an answer, not a failure to retry.
				if (error.IsErrorWithDomainAndCode(MSGraph.GetErrorDomain(), -2)) {
					break;
				}
				bool retry = error.IsTransientError();
				bool didNewAccessToken = false;
				// A 401 means the cached token was refused: a new one is redeemed and cached
				// before the retry, and failing to get one ends the loop.
				if (error.IsErrorWithDomainAndCode(MSGraph.GetErrorDomain(), 401)) {
					string newAccessToken = RequestAccessToken(ref error);
					if (newAccessToken == null) {
						log.Error("failed to get new access token: " + error);
						break;
					}
					MSGraphFactory.SharedMSGraphFactory.MSGraphDidChangeAccessTokenForRefreshToken(newAccessToken, refreshToken);
					didNewAccessToken = true;
				}
				bool isThrottled = error.IsErrorWithDomainAndCode(MSGraph.GetErrorDomain(), 429) || error.IsErrorWithDomainAndCode(MSGraph.GetErrorDomain(), 503);
				// Throttling (429 or 503) and a freshly redeemed token retry without asking. Any
				// other error must be transient and also needs the delegate's consent, so with no
				// delegate it ends the loop.
				if (!isThrottled && !didNewAccessToken) {
					if (!retry || theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError(ref error)) {
						log.Error("request failed and no retry requested: " + method + " " + uri + ": " + error);
						break;
					}
				}
				// Failures outside the Graph domain don't count here; they are bounded only by the
				// delegate's answers.
				if (error.Domain.Equals(MSGraph.GetErrorDomain())) {
					retryCount++;
				}
				if (retryCount > MAX_RETRIES) {
					log.Error("retried " + retryCount + " times; giving up: " + method + " " + uri + ": " + error);
					break;
				}
				// An error that loops without being transient, such as a refreshed token, is
				// retried at once, without sleeping or growing the ceiling.
				if (retry) {
					// The service's Retry-After (seconds) wins over the growing back-off.
					double sleepSeconds = new Random().NextDouble() * retrySleepSeconds;
					int retryAfter;
					if (error.UserInfo != null && error.UserInfo.ContainsKey("Retry-After") && int.TryParse(error.UserInfo.GetString("Retry-After"), out retryAfter)) {
						sleepSeconds = retryAfter;
					}
					log.Info("sleeping " + sleepSeconds + " seconds before retrying");
					Thread.Sleep((int)(sleepSeconds * 1000));
					retrySleepSeconds *= RETRY_SLEEP_GROWTH_FACTOR;
					if (retrySleepSeconds > MAX_RETRY_SLEEP) {
						retrySleepSeconds = MAX_RETRY_SLEEP;
					}
				}
				log.Info("retrying " + method + " " + uri + " (got error " + error + ")");
			}
			return ret;
		}

		private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error) {
			// The caller must pass an empty stream at position 0; the body is appended from there.
			if (theResponseBody.Length > 0 || theResponseBody.Position > 0) {
				error = new FError(MSGraph.GetErrorDomain(), -1, "MSGraphRequest response stream length must be 0");
				return false;
			}
			// The cache is shared and keyed by refresh token, so all requests for one account
			// reuse its token, and a newly redeemed token is stored back for them.
			string accessToken = MSGraphFactory.SharedMSGraphFactory.GetMSGraphAccessTokenForRefreshToken(refreshToken);
			if (accessToken == null) {
				accessToken = RequestAccessToken(ref error);
				if (accessToken == null) {
					return false;
				}
				MSGraphFactory.SharedMSGraphFactory.MSGraphDidChangeAccessTokenForRefreshToken(accessToken, refreshToken);
			}
			HTTPConnection conn = new HTTPConnection(uri, method);
			conn.SetRequestDateUtc(DateTime.UtcNow);
			foreach (string headerName in extraRequestHeaders.Keys) {
				conn.SetRequestHeader(headerName, extraRequestHeaders[headerName]);
			}
			conn.SetRequestHeader("Authorization", "Bearer " + accessToken);
			if (rangeFrom >= 0) {
				conn.AddRange(rangeFrom, rangeTo);
			}
			log.Debug(method + " " + uri);
			if (!conn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error)) {
				return false;
			}
			// Recorded only when the request got an HTTP answer, before its status is judged.
			httpResponseCode = conn.ResponseCode;
			if (httpResponseCode >= 200 && httpResponseCode <= 299) {
				log.Debug("HTTP " + httpResponseCode + "; returning response length=" + theResponseBody.Length);
				return true;
			}
			if (httpResponseCode == 404) {
				// -2 is the code Execute treats as a final answer rather than as a failure to
				// retry.
				error = new FError(MSGraph.GetErrorDomain(), -2, Uris.GetPath(uri) + " not found");
				return false;
			}
			// Other statuses pass the body, its content type and the status to MSGraphErrorResult;
			// Execute's tests for 401, 429, 503 and transient errors, and for Retry-After, read
			// the error built here.
			MSGraphErrorResult errorResult = new MSGraphErrorResult(method + " " + uri, conn, theResponseBody.ToArray(), conn.GetResponseHeaderForKey("Content-Type"), httpResponseCode);
			error = errorResult.Error;
			return false;
		}

		/// <summary>
		/// Redeems the refresh token at the Microsoft identity platform's token endpoint. Returns
		/// null and sets error on failure; invalid_grant (access revoked) becomes code -26.
		/// </summary>
		private string RequestAccessToken(ref FError error) {
			log.Debug("requesting access token");
			// Form-encoded body of the OAuth 2.0 refresh_token grant, with client id and secret
			// passed through Strings.ArqDecodedString.
			string postBodyString = Strings.WWWFormURLEncodedString(new Dictionary<string, string>() {
				{ "client_id", Strings.ArqDecodedString(MSGraphConstants.ClientId) },
				{ "client_secret", Strings.ArqDecodedString(EncodedSecrets.MSGraphClientSecret) },
				{ "refresh_token", refreshToken },
				{ "grant_type", "refresh_token" },
				{ "scope", MSGraphConstants.OAuthScope }
			});
			using (MemoryStream postBody = new MemoryStream(Encoding.UTF8.GetBytes(postBodyString))) {
				HTTPConnection conn = new HTTPConnection(new Uri(TOKEN_URI), "POST");
				conn.SetRequestHostHeader();
				conn.SetRequestDateUtc(DateTime.UtcNow);
				conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
				using (MemoryStream responseBody = new MemoryStream()) {
					if (!conn.ExecuteRequest(postBody, 0, postBody.Length, responseBody, null, ref error)) {
						return null;
					}
					string responseString = Encoding.UTF8.GetString(responseBody.ToArray());
					// A status other than 200 fails. A JSON body whose error is invalid_grant gets
					// the revoked code, a JSON body that can't be parsed is only logged, and every
					// other case reports the HTTP status as the code.
					if (conn.ResponseCode != 200) {
						string contentType = conn.GetResponseHeaderForKey("Content-Type");
						if (contentType != null && contentType.StartsWith("application/json")) {
							try {
								JToken tree = JToken.Parse(responseString);
								if ("invalid_grant".Equals(tree.Value<string>("error"))) {
									error = new FError(MSGraph.GetErrorDomain(), FError.ERROR_ACCESS_REVOKED, "Access to this Microsoft account was revoked");
									return null;
								}
							} catch (Exception e) {
								log.Info("exception parsing json error response: " + e);
							}
						}
						error = new FError(MSGraph.GetErrorDomain(), conn.ResponseCode, "Microsoft refresh_token HTTP error " + conn.ResponseCode);
						return null;
					}
					try {
						JToken outerTree = JToken.Parse(responseString);
						// The lifetime is only logged, so the cache keeps the token with no
						// expiry; a token that has run out shows up later as a 401, which Execute
						// answers by redeeming a new one.
						log.Debug("accessToken expires in " + outerTree["expires_in"]);
						// A missing access_token field throws here and ends in the parse-failure
						// branch below.
						return outerTree["access_token"].Value<string>();
					} catch (Exception e) {
						error = new FError(MSGraph.GetErrorDomain(), -1, "failed to parse access token response: " + e.Message);
						return null;
					}
				}
			}
		}
	}
}
