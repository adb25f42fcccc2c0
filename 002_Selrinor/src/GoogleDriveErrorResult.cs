/*
 * Turns a failed Google Drive HTTP reply into an FError. The constructor first tries
 * GoogleDriveError, which reads a JSON body for the message and code. If that gives null, because
 * the reply is not JSON or cannot be parsed, the constructor builds an error from the HTTP status
 * instead. The Error property exposes the result, which is never null after construction.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class GoogleDriveErrorResult
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private FError myError;

        public GoogleDriveErrorResult(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode)
        {
            this.myError = this.GoogleDriveError(theAction, theData, theContentType, theHTTPStatusCode);
            if (this.myError == null) {
                // Fallback example: action "list" with status 500 gives code 500 and the
                // description "list: HTTP error 500".
                this.myError = new FError(GoogleDrive.GetErrorDomain(), theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode);
            }
        }

        public FError Error {
            get {
                return this.myError;
            }
        }

        private FError GoogleDriveError(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode) {
            FError error = null;
            // Only JSON bodies are parsed; a JSON content type with a malformed body falls back
            // to the HTTP status like a non-JSON reply.
            if (theContentType != null && theContentType.StartsWith("application/json")) {
                string jsonResponse = Encoding.UTF8.GetString(theData);
                log.Debug("google drive response json: " + jsonResponse);
                JObject obj;
                try {
                    obj = JObject.Parse(jsonResponse);
                } catch (Exception e) {
                    log.Debug("could not read google drive error json", e);
                    return null;
                }
                // If the body has no "error" member, the whole JSON text becomes the description
                // and the code stays -1.
                string description = jsonResponse;
                int errorCode = -1;
                JToken errorToken = obj["error"];
                if (errorToken != null) {
                    // Handles both the object form {"error":{"message":…,"code":…}} and a plain
                    // value under "error", whose text is used as the description.
                    if (errorToken is JObject) {
                        JToken messageToken = errorToken["message"];
                        if (messageToken != null) {
                            description = messageToken.ToString();
                        }

                        JToken codeToken = errorToken["code"];
                        if (codeToken != null) {
                            // This cast is outside the try above, so a "code" value that cannot
                            // convert to int raises out of the constructor.
                            errorCode = (int)codeToken;
                        }
                    } else {
                        description = errorToken.ToString();
                    }
                }

                // A 403 or 404 status replaces any body code with the fixed values -12 and -2.
                // Every other status keeps the body code, or -1 when there is none.
                if (theHTTPStatusCode == (int)HttpStatusCode.Forbidden) {
                    errorCode = -12;
                } else if (theHTTPStatusCode == (int)HttpStatusCode.NotFound) {
                    errorCode = -2;
                }
                error = new FError(GoogleDrive.GetErrorDomain(), errorCode, description);
            }

            return error;
        }
    }
}
