/*
 * Turns an S3 error response body and its HTTP status into an FError in the S3 error domain with
 * code -51002, which S3Request passes back to Execute for its retry decision. The constructor
 * streams the body through an XmlReader and collects the text of each element under its name
 * prefixed with "Amazon". It then copies all of these, plus HTTPStatusCode, into the error's
 * UserInfo. When there is no body or the XML cannot be parsed, a fallback builds the error from
 * the status code and the raw text instead, so Error is non-null whenever the constructor returns.
 */
namespace Selrinor
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Xml;

    public class S3ErrorResult
    {
        /// <summary>
        /// Text gathered since the most recent start tag; adjacent text nodes are concatenated into
        /// it.
        /// </summary>
        private string currentStringBuffer;
        private FError myError;
        /// <summary>
        /// Keys are element names prefixed with "Amazon", such as AmazonCode and AmazonMessage;
        /// S3Request reads AmazonCode when deciding on retries.
        /// </summary>
        private Dictionary<string, string> values = new Dictionary<string, string>();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public S3ErrorResult(string theAction, byte[] theData, int theHTTPStatusCode)
        {
            if (theData != null)
            {
                log.Debug("S3ErrorResult data: " + theData);
                try
                {
                    log.Debug("S3 error response: " + Encoding.UTF8.GetString(theData));
                }
                catch (Exception exception)
                {
                    log.Debug("S3ErrorResult exception parsing UTF-8 data: " + exception.ToString());
                    log.Debug("S3ErrorResult: theData = " + theData);
                }
                using (MemoryStream stream = new MemoryStream(theData))
                {
                    try
                    {
                        using (XmlReader reader = XmlReader.Create(new StreamReader(stream)))
                        {
                            while (reader.Read())
                            {
                                switch (reader.NodeType)
                                {
                                    case XmlNodeType.Element:
                                        this.currentStringBuffer = null;
                                        break;

                                    case XmlNodeType.Text:
                                        if (this.currentStringBuffer != null)
                                        {
                                            this.currentStringBuffer = this.currentStringBuffer + reader.Value;
                                        }
                                        else
                                        {
                                            this.currentStringBuffer = reader.Value;
                                        }
                                        break;

                                    case XmlNodeType.EndElement:
                                        if (this.currentStringBuffer != null)
                                        {
                                            // Dictionary.Add throws on a name already present, and
                                            // the catch below turns that into the fallback error.
                                            this.values.Add("Amazon" + reader.Name, this.currentStringBuffer);
                                        }
                                        break;
                                }
                            }
                        }
                        string message = null;
                        // Message preference is the Message element's text, then the status plus
                        // Code, then the bare status; e.g. a 503 with Code SlowDown and no Message
                        // gives "S3 error 503: SlowDown".
                        if (this.values.ContainsKey("AmazonMessage"))
                        {
                            message = this.values["AmazonMessage"];
                        }
                        else if (this.values.ContainsKey("AmazonCode"))
                        {
                            message = "S3 error " + theHTTPStatusCode + ": " + this.values["AmazonCode"];
                        }
                        else
                        {
                            message = "S3 error " + theHTTPStatusCode;
                        }
                        if (message == null)
                        {
                            message = "unknown error";
                        }
                        this.myError = new FError(S3Service.GetErrorDomain(), -51002, message);
                        // S3Request.Execute reads HTTPStatusCode back as an int and AmazonCode as
                        // a string when choosing whether to retry.
                        this.myError.UserInfo.Put("HTTPStatusCode", theHTTPStatusCode);
                        foreach (string key in this.values.Keys)
                        {
                            this.myError.UserInfo.Put(key, this.values[key]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse failure leaves myError null, which sends control into the
                        // fallback below.
                        log.Error("failed to parse amazon error response: " + ex);
                    }
                }
            }
            if (this.myError == null)
            {
                // A 500 without a usable body still carries status 500 and AmazonCode
                // InternalError, which Execute retries after sleeping.
                if (theHTTPStatusCode == 500)
                {
                    this.myError = new FError(S3Service.GetErrorDomain(), -51002, "S3 error 500");
                    this.myError.UserInfo.Put("HTTPStatusCode", 500);
                    this.myError.UserInfo.Put("AmazonCode", "InternalError");
                }
                else
                {
                    string message = null;
                    try
                    {
                        // Encoding.UTF8.GetString throws on a null body, so with no data the catch
                        // supplies the "missing or unreadable" message; e.g. a 403 for action "GET
                        // /b/k" with body "denied" reads "GET /b/k: 403 error 'denied'".
                        message = theAction + ": " + theHTTPStatusCode + " error '" + Encoding.UTF8.GetString(theData) + "'";
                    }
                    catch (Exception)
                    {
                        message = theAction + ": " + theHTTPStatusCode + " error (missing or unreadable error details)";
                    }
                    this.myError = new FError(S3Service.GetErrorDomain(), -51002, message);
                    this.myError.UserInfo.Put("HTTPStatusCode", theHTTPStatusCode);
                    this.myError.UserInfo.Put("AmazonCode", "InternalError");
                }
            }
        }

        public FError Error =>
            this.myError;
    }
}
