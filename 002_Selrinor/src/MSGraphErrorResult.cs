/*
 * Turns a failed Microsoft Graph HTTP reply into an FError in MSGraph's error domain. A JSON error
 * body supplies the message, the Graph error code (kept in UserInfo as MSGraphCode) and any
 * Retry-After header. 403, 404 and quotaLimitReached map to -12, -2 and -39, and other statuses
 * keep their HTTP number. A body that is not JSON, or does not parse, yields a plain "HTTP error"
 * FError built in the constructor.
 */
using System;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Linq;

namespace Selrinor
{
	public class MSGraphErrorResult
	{
		private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
		private FError myError;

		/// <summary>
		/// MSGraphError returns null for bodies that are not JSON or do not parse; the fallback
		/// keeps the raw status, so a 500 HTML page gives code 500 and "PUT ...: HTTP error 500".
		/// </summary>
		public MSGraphErrorResult(string theAction, HTTPConnection theConnection, byte[] theData, string theContentType, int theHTTPStatusCode) {
			myError = MSGraphError(theAction, theConnection, theData, theContentType, theHTTPStatusCode);
			if (myError == null) {
				myError = new FError(MSGraph.GetErrorDomain(), theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode);
			}
		}

		public FError Error {
			get {
				return myError;
			}
		}

		private FError MSGraphError(string theAction, HTTPConnection theConnection, byte[] theData, string theContentType, int theHTTPStatusCode) {
			string errorMessage = "HTTP error " + theHTTPStatusCode;
			if (theContentType != null && theContentType.StartsWith ("application/json")) {
				string responseString = Encoding.UTF8.GetString(theData);
				log.Debug ("MSGraph response json: " + responseString);
				JObject responseObj;
				try {
					responseObj = JObject.Parse (responseString);
				} catch (Exception e) {
					log.Debug ("could not read MSGraph error json", e);
					return null;
				}
				int errorCode = theHTTPStatusCode;
				JToken error = responseObj ["error"];
				// Without an error object the message stays "HTTP error <status>".
				if (error != null && error is JObject) {
					JToken message = error ["message"];
					if (message != null) {
						errorMessage = message.ToString ();
					}
				}
				// quotaLimitReached is checked after this, so a 403 carrying that code ends as
				// -39.
				if (theHTTPStatusCode == (int)HttpStatusCode.Forbidden) {
					errorCode = -12;
				} else if (theHTTPStatusCode == (int)HttpStatusCode.NotFound) {
					errorCode = -2;
				}
				UserInfo userInfo = new UserInfo ();
				if (error != null && error ["code"] != null) {
					string code = (string)error ["code"];
					userInfo.Put("MSGraphCode", code);
					if (code != null && code.Equals("quotaLimitReached")) {
						errorCode = -39;
					}
				}
				// Retry-After is copied as text into UserInfo for callers to read.
				if (theConnection.GetResponseHeaderKeys().Contains("Retry-After")) {
					string retryAfter = theConnection.GetResponseHeaderForKey("Retry-After");
					userInfo.Put("Retry-After", retryAfter);
				}
				return new FError(MSGraph.GetErrorDomain(), errorCode, errorMessage, userInfo);
			}
			return null;
		}
	}
}
