using System;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Turns a failed cloud-storage HTTP reply into an FError. If the body is not JSON, the error
    /// falls back to the HTTP status as its code.
    /// </summary>
    public class GCSErrorResult {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private FError myError;
        public GCSErrorResult(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode) {
            myError = GCSError(theAction, theData, theContentType, theHTTPStatusCode);
            if (myError == null) {
                myError = new FError(GoogleCloudStorage.GetErrorDomain(), theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode);
            }
        }

        public FError Error {
            get {
                return myError;
            }
        }

        /// <summary>
        /// Returns null unless the content type starts with application/json. If the JSON cannot be
        /// parsed or has no "error" object, it also returns null.
        /// </summary>
        private FError GCSError(String theAction, byte[] theData, String theContentType, int theHTTPStatusCode) {
            if (theContentType != null
                    && theContentType.StartsWith("application/json")) {
                // Try to parse google's JSON error.
                string json = Encoding.UTF8.GetString(theData);
                log.Debug("google cloud storage response json: " + json);

                string message;
                int code;
                try {
                    JToken errorToken = JObject.Parse(json)["error"];
                    if (errorToken == null) {
                        return null;
                    }
                    message = errorToken.Value<string>("message");
                    code = errorToken.Value<int>("code");
                } catch (Exception e) {
                    log.Debug("could not read google cloud storage error json", e);
                    return null;
                }

                // Translate code to ENOPERM or ENOENT where appropriate so FenneDor will recognize it.
                if (theHTTPStatusCode == 403) {
                    // Statuses 403 and 404 override the code from the body, so callers see a
                    // permission or not-found code whatever the JSON said.
                    code = -12;
                } else if (theHTTPStatusCode == 404) {
                    code = -2;
                }

                return new FError(GoogleCloudStorage.GetErrorDomain(), code, message);
            }
            return null;
        }
    }
}
