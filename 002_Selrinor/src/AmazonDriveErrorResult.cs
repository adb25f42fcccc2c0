/*
 * Turns a failed Amazon Drive HTTP response into an FError in the AmazonDrive domain. When the
 * content type is JSON, it takes the message, maps some HTTP statuses to other codes, and copies
 * the response's code and info.nodeId into UserInfo, where AmazonDrive looks for duplicate names
 * and existing node ids. If parsing throws or the body is not JSON, the error falls back to the
 * plain HTTP status and a generic message.
 */
using System;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class AmazonDriveErrorResult {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        FError myError;

        /// <summary>
        /// Any exception from parsing is logged and swallowed, so this call never throws out of the
        /// constructor and Error is never null afterwards.
        /// </summary>
        public AmazonDriveErrorResult(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode) {
            try {
                myError = AmazonDriveError(theAction, theData, theContentType, theHTTPStatusCode);
            } catch (Exception ex) {
                log.Error("error parsing Amazon Drive error: " + ex);
            }
            
            // Sometimes the AmazonDrive error result is not parseable, in which
            // case we only have the HTTP error code.
            if (myError == null) {
                myError = new FError(AmazonDrive.GetErrorDomain(), theHTTPStatusCode, theAction + ": HTTP error " + theHTTPStatusCode);
            }
        }
        public FError Error {
            get { return myError; }
        }
        /// <summary>
        /// Returns null for a null or non-JSON content type, which sends the constructor to its
        /// fallback. Only the outer JToken.Parse can throw out of here, because each field read has
        /// its own catch.
        /// </summary>
        private FError AmazonDriveError(string theAction, byte[] theData, string theContentType, int theHTTPStatusCode) {
            if (theContentType != null) {
                if (theContentType.StartsWith("application/json") || theContentType.StartsWith("application/vnd.error+json")) {
                    string jsonString = Encoding.UTF8.GetString(theData);
                    log.Debug("amazon drive response json: " + jsonString);

                    JToken jo = JToken.Parse(jsonString);
                    // Default description used when the JSON has no readable message field.
                    string message = "HTTP error " + theHTTPStatusCode;

                    try {
                        if (jo["message"] != null) {
                            message = jo["message"].Value<string>();
                        }
                    } catch (Exception olex) {
                        log.Debug("exception reading message from error json: " + olex.Message);
                    }

                    int code = theHTTPStatusCode;
                    // 403 becomes -12 and 404 becomes -2; any other status keeps its value unless
                    // one of the 400 cases below applies.
                    if (theHTTPStatusCode == 403) {
                        code = -12;
                    } else if (theHTTPStatusCode == 404) {
                        code = -2;
                    } else if (theHTTPStatusCode == 400) {
                        // "Next token is expired" message means we need to paginate again.
                        if (message.Equals("Next token is expired")) {
                            code = -37;
                        } else {
                            log.Debug("parsing 400-error JSON message: " + message);
                            // A 400 message may itself be JSON. For example, a message whose
                            // statusCode is the string 404 is recoded to -2, while a message that
                            // is not JSON throws into the catch and keeps code 400.
                            try {
                                JToken innerJO = JToken.Parse(message);
                                if (innerJO["statusCode"].Value<string>().Equals("404")) {
                                    code = -2;
                                }
                            } catch (Exception ex) {
                                log.Debug("failed to parse 400 response JSON: " + ex.ToString());
                            }
                        }
                    }

                    // Both UserInfo entries are optional and filled independently, so a body that
                    // has code but no info still records code.
                    UserInfo ui = new UserInfo();
                    try {
                        if (jo["code"] != null) {
                            ui.Put("code", jo["code"].Value<string>());
                        }
                    } catch (Exception ciex) {
                        log.Debug("exception getting code from response json: " + ciex.Message);
                    }

                    try {
                        if (jo["info"] != null && jo["info"]["nodeId"] != null) {
                            ui.Put("nodeId", jo["info"]["nodeId"].Value<string>());
                        }
                    } catch (Exception ciex) {
                        log.Debug("exception getting nodeId from response json: " + ciex.Message);
                    }

                    return new FError(AmazonDrive.GetErrorDomain(), code, message, ui);
                }
            }

            return null;
        }

    }
}
