using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Selrinor
{
public class B2ErrorResult
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

	private FError myError;

	public B2ErrorResult (HTTPConnection theConn, MemoryStream theResponseBody)
	{
		myError = GetError (theConn, theResponseBody);
		if (myError == null) {
			myError = new FError (B2.GetErrorDomain(), theConn.ResponseCode, "HTTP error " + theConn.ResponseCode);
		}
	}
	public FError Error {
		get {
			return myError;
		}
	}

	/// <summary>
	/// Returns null when the reply is not JSON or cannot be parsed, and the constructor then falls
	/// back to a plain HTTP error.
	/// </summary>
	private FError GetError (HTTPConnection theConn, MemoryStream theResponseBody)
	{
		/*
		 * https://www.backblaze.com/b2/docs/integration_checklist.html:
		 * "Your client must check the content_type of HTTP responses to determine whether there is an error. Errors will be returned as Content Type application/json. Successful responses will be some other content type. 421 is an exception to this."
		 */
		string contentTypeString = theConn.GetResponseHeaderForKey ("Content-Type");
		int httpResponse = theConn.ResponseCode;
		if (contentTypeString != null && contentTypeString.StartsWith ("application/json")) {
			
			// parse json error message
			/*
			 * https://www.backblaze.com/b2/b2_auth.html:
			{
			  "code": "duplicate_bucket_name",
			  "message": "Bucket with that name already exists",
			  "status": 400
			}
			 */
			UserInfo ui = new UserInfo();
			if (theConn.GetResponseHeaderForKey("Retry-After") != null) {
				// Convert.ToInt32 throws here on a non-numeric Retry-After, since this line sits
				// outside the try block.
				int retryAfter = Convert.ToInt32(theConn.GetResponseHeaderForKey("Retry-After"));
				ui.Put("b2RetryAfter", retryAfter);
			}


			string s = System.Text.Encoding.UTF8.GetString (theResponseBody.ToArray());
			log.Debug ("b2 response json: " + s);
			try {
				JToken jo = JToken.Parse (s);
				// A missing status, code or message field throws and is caught below, giving a
				// null result.
				int status = jo["status"].Value<int>();
				ui.Put("b2Status", status);
				string code = jo["code"].Value<string>();
				ui.Put("b2Code", code);
				string message = jo["message"].Value<string>();
				if (message.Length == 0) {
					message = code;
				}
				// Reached only when code is empty too; a null code makes the Length check above
				// throw instead.
				if (message.Length == 0) {
					message = "error " + httpResponse;
				}
				ui.Put("b2Message", message);
				
				if (status == 403) {
					// Backblaze sends 403 forbidden in authorize_account if bad keyId or key. Change to -12.
					status = -12;
				} else if (status == 404) {
					// Backblaze sends 404 not found in authorize_account errors. Change to -2;
					status = -2;
				}
				
				// Storage-cap errors are mapped last, so they get -39 whatever status came with
				// them.
				if (code != null && code.Equals("storage_cap_exceeded")) {
					status = -39;
				}

				return new FError(B2.GetErrorDomain(), status, message);
			} catch (Exception e) {
				log.InfoFormat ("failed to parse json dropbox error {0}: {1}", s, e);
			}
		}
		return null;
	}
}
}
