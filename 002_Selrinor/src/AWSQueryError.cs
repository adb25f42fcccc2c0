/*
 * Turns an AWS query-API error response into an FError, all inside the constructor. The body is
 * read as UTF-8 XML and each element's text is stored in a flat map keyed by element name. Every
 * entry is copied into a UserInfo with an "Amazon" prefix. The message is then chosen, and the
 * result is kept for GetError.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using log4net;

namespace Selrinor {
	public class AWSQueryError {
	    static readonly ILog log = LogManager.GetLogger (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private FError myError;
		Dictionary<string,string> values = new Dictionary<string,string> ();
		
		public AWSQueryError (string theDomain, int theCode, byte[] theResponseBody) {
			string responseXml = Encoding.UTF8.GetString (theResponseBody, 0, theResponseBody.Length);
            log.Debug ("AWSQueryError: " + responseXml);

			XmlTextReader reader = new XmlTextReader (new StringReader (responseXml));
			// Stops the reader from resolving external resources such as DTDs while parsing.
			reader.XmlResolver = null;
			string currentElementValue = null;
			while (reader.Read ()) {
				switch (reader.NodeType) {
				case XmlNodeType.Element:
					// Each start tag clears the buffer, so only text after the latest opening tag
					// is collected.
					currentElementValue = null;
					break;
				case XmlNodeType.Text:
					if (currentElementValue == null) {
						currentElementValue = reader.Value;
					} else {
						currentElementValue += reader.Value;
					}
					break;
				case XmlNodeType.EndElement:
					if (currentElementValue != null) {
						// Add throws if the same element name is stored twice.
						values.Add (reader.Name, currentElementValue);
					}
					break;
				}
			}

			UserInfo userInfo = new UserInfo ();
			foreach (string key in values.Keys) {
				userInfo.Put ("Amazon" + key, values [key]);
			}

			string errorMessage = "unknown AWS error";
			if (values.ContainsKey ("Message")) {
				errorMessage = values ["Message"];
			}
			
			// This error code replaces the message from the XML with a fixed sign-up notice.
			if (values.ContainsKey ("Code")
			    && values ["Code"].Equals ("SubscriptionRequiredException")) {
				errorMessage = "Your AWS account is not signed up all services. Please visit http://aws.amazon.com and sign up for S3, Glacier, SNS and SQS.";
			}
			
			this.myError = new FError (theDomain, theCode, errorMessage, userInfo);
		}
		
		public FError GetError () {
			return this.myError;
		}
	}
}
