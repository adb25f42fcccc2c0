/*
 * Turns a failed Dropbox HTTP response into an FError. A JSON body is parsed for a summary and a
 * mapped code. A text/plain body becomes the message, with the HTTP status as the code. Any other
 * or missing content type gets a generic "HTTP error" message with the status as the code.
 */
using System;
using System.Text;
using log4net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Web;

namespace Selrinor
{
    public class DropboxErrorResult
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private FError myError;

        public DropboxErrorResult(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode)
        {
            // DropboxError returns null when the content type is neither JSON nor plain text,
            // which leads to the fallback below.
            myError = DropboxError (theAction, theData, theContentType, theHTTPStatusCode);
            if (myError == null) {
                myError = new FError (Dropbox.GetErrorDomain (), theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode);
            }
        }
        public FError Error {
            get {
                return myError;
            }
        }

        private FError DropboxError (string theAction, byte[] theData, string theContentType, int theHTTPStatusCode)
        {
            if (theContentType != null && theContentType.StartsWith("application/json")) {
                string dropboxResponse = Encoding.UTF8.GetString(theData);
                log.Debug ("dropbox HTTP response code " + theHTTPStatusCode);
                log.Debug ("dropbox response json: "+ dropboxResponse);
                string errorDesc = "HTTP error " + theHTTPStatusCode;
                int errorCode = theHTTPStatusCode;
                try {
                    JToken root =  JToken.Parse (dropboxResponse);
                    // The description is set in steps: "HTTP error N" before parsing, then the raw
                    // body once it parses, then error_summary if that lookup succeeds. If the
                    // lookup fails, the outer catch keeps the raw body and the HTTP status as the
                    // code, because the mapping below is never reached.
                    errorDesc = dropboxResponse;
                    errorDesc = root ["error_summary"].Value<string> ();
                    if (theHTTPStatusCode == (int)HttpStatusCode.Forbidden) {
                        errorCode = -12;
                    } else if (theHTTPStatusCode == (int)HttpStatusCode.NotFound) {
                        errorCode = -2;
                    } else if (theHTTPStatusCode == (int)HttpStatusCode.Unauthorized) {
                        errorCode = -26;
                    }
                    // do override statuscode from error-tag if path not found
                    try {
                        // A 409 keeps its status code unless error.path..tag is "not_found", in
                        // which case it becomes -2 like a 404. A body without those keys raises a
                        // NullReferenceException here, which is only logged.
                        if (theHTTPStatusCode == 409 && root["error"]["path"][".tag"].Value<string> ().Equals ("not_found")) {
                            errorCode = -2;
                        }
                    } catch (NullReferenceException e) {
                        log.Debug ("nullreference for json[error][path][.tag] " + e.ToString ());
                    }
                } catch (Exception e) {
                		log.Info ("failed to parse json dropbox error " + dropboxResponse + ": " + e.ToString ());
                }
                return new FError (Dropbox.GetErrorDomain (), errorCode, errorDesc);
            } else if (theContentType != null && theContentType.StartsWith("text/plain")) {
                string dropboxResponse = Encoding.UTF8.GetString (theData);
                log.Debug ("dropbox response: " + dropboxResponse);
                return new FError (Dropbox.GetErrorDomain (), theHTTPStatusCode, dropboxResponse);
            }
            return null;
        }   
    }
}
