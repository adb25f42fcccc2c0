/*
 * Runs an OAuth2 authorization-code sign-in in an embedded browser dialog and exchanges the
 * returned code for tokens. The constructor prepares the browser, builds the authorization URL and
 * assigns WebDocumentUri, which OAuth2Form turns into navigation, then blocks in ShowDialog until
 * the form closes. A code or error arrives either in a navigated URL's query (ProcessUri) or in a
 * page title (HandleWebDocumentTitle). HandleCode posts the code to TokenUri, stores tokens and
 * email address in the shared OAuth2Authentication, closes the form and reports the outcome
 * through the delegate.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.InteropServices; // for InternetSetOption
using System.Text;
using System.Reflection; // for log4net
using System.Text.RegularExpressions; // for Regex

namespace Selrinor {
	public class OAuth2Controller {

		/// <summary>
		/// Each event starts with an empty handler, so raising it never needs a null check.
		/// </summary>
		public event EventHandler WebDocumentTitleChanged = (a, b) => { };
		public event EventHandler WebDocumentUriChanged = (a, b) => { };
		public event EventHandler AuthenticationDidComplete = (a, b) => { };

		OAuth2Authentication authentication;
		Uri authorizationUri;
		OAuth2ControllerDelegate oauth2ControllerDelegate;

		OAuth2Form oauth2Form;
		Uri webDocumentUri;
		string webDocumentTitle;

		[DllImport("wininet.dll", SetLastError = true)]
		private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

		public OAuth2Controller(System.Windows.Forms.Form theParentForm, OAuth2Authentication theAuthentication, Uri theAuthorizationUri, OAuth2ControllerDelegate theDelegate) {
			authentication = theAuthentication;
			authorizationUri = theAuthorizationUri;
			oauth2ControllerDelegate = theDelegate;

			// Cookie persistence is suppressed process-wide through WinINet before the form opens,
			// and a failure is only logged; the finally block frees the unmanaged buffer even if
			// the call throws.
			int option = 3;// INTERNET_SUPPRESS_COOKIE_PERSIST = 3;
			IntPtr optionPtr = IntPtr.Zero;
			try {
				optionPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(sizeof(int));
				System.Runtime.InteropServices.Marshal.WriteInt32(optionPtr, option);
				if (!InternetSetOption(IntPtr.Zero, 81 /* INTERNET_OPTION_SUPPRESS_BEHAVIOR */, optionPtr, sizeof(int))) {
					log.Debug("failed to set INTERNET_OPTION_SUPPRESS_BEHAVIOR option on the WebBrowser");
				}
			}
			finally {
				if (optionPtr != IntPtr.Zero) {
					Marshal.FreeCoTaskMem(optionPtr);
				}
			}

			WebBrowserHelper.ClearCache();

			oauth2Form = new OAuth2Form(this);

			// Subscribed before the first navigation, so every completed page's title is parsed.
			WebDocumentTitleChanged += (a, b) => {
				HandleWebDocumentTitle();
			};

			// Appends client_id, redirect_uri and response_type=code as a query string with each
			// value percent-escaped; scope is added only when Scope is not null.
			string uriString = theAuthorizationUri + "?client_id=" + System.Uri.EscapeDataString(authentication.ClientId) + "&redirect_uri=" + System.Uri.EscapeDataString(authentication.RedirectUri.ToString()) + "&response_type=code";
			if (authentication.Scope != null) {
				uriString = uriString + "&scope=" + System.Uri.EscapeDataString(authentication.Scope);
			}
			Uri thisWebDocumentUri = new Uri(uriString);
			if (!thisWebDocumentUri.ToString().Equals(uriString)) {
				log.Debug("uri strings don't match");
			}
			// Assigning the property raises WebDocumentUriChanged, which the form subscribed to in
			// its constructor, so navigation starts before ShowDialog.
			WebDocumentUri = thisWebDocumentUri;

			oauth2Form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			// ShowDialog is modal, so the constructor returns only after the form is closed,
			// normally by HandleCode or HandleError.
			oauth2Form.ShowDialog(theParentForm);
		}

		public string GetErrorDomain() {
			return "OAuth2ControllerErrorDomain";
		}

		public string WebDocumentTitle {
			get {
				return webDocumentTitle;
			}
			set {
				webDocumentTitle = value;
				WebDocumentTitleChanged(this, new EventArgs());
			}
		}
		public Uri WebDocumentUri {
			get {
				return webDocumentUri;
			}
			set {
				webDocumentUri = value;
				WebDocumentUriChanged(this, new EventArgs());
			}
		}

		/// <summary>
		/// Strips the leading "?" and calls HandleCode for every "code=" component with its value
		/// unescaped; URLs without one are ignored.
		/// </summary>
		public void ProcessUri(Uri theUri) {
			log.Debug("theURI = " + theUri);
			// see https://developers.google.com/accounts/docs/OAuth2InstalledApp
			string theQueryString = theUri.Query;
			if (theQueryString.StartsWith("?")) {
				theQueryString = theQueryString.Substring(1);
			}
			log.Debug("query = " + theQueryString);
			// Now look for code=
			string[] components = theQueryString.Split('&');
			foreach (string component in components) {
				if (component.StartsWith("code=")) {
					string theCode = System.Uri.UnescapeDataString(component.Substring(5));
					HandleCode(theCode);
				}
			}
		}

		private void HandleWebDocumentTitle() {
			log.Debug("document title=" + WebDocumentTitle);
			// Expects the title to end with a space, a word, "=" and a value: "Success code=abc"
			// yields "code" and "abc"; other keys and non-matching titles are ignored.
			Match m = Regex.Match(WebDocumentTitle, " (\\w+)=(.+)$");
			if (m.Success) {
				String part1 = m.Groups[1].Value;
				String part2 = m.Groups[2].Value;
				if (part1.Equals("code")) {
					HandleCode(part2);
				} else if (part1.Equals("error")) {
					HandleError(part2);
				}
			}
		}

		/// <summary>
		/// Exchanges the code for tokens in a form-encoded POST that repeats the client id, secret,
		/// redirect URI and optional scope.
		/// </summary>
		private void HandleCode(String theCode) {
			// see https://developers.google.com/accounts/docs/OAuth2InstalledApp
			HTTPConnection theConn = new HTTPConnection(authentication.TokenUri, "POST");
			theConn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
			string formBody = "client_id=" + System.Web.HttpUtility.UrlEncode(authentication.ClientId) + "&client_secret=" + System.Web.HttpUtility.UrlEncode(authentication.ClientSecret) + "&code=" + System.Web.HttpUtility.UrlEncode(theCode) + "&grant_type=authorization_code&redirect_uri=" + System.Web.HttpUtility.UrlEncode(authentication.RedirectUri.ToString());
			if (authentication.Scope != null) {
				formBody = formBody + "&scope=" + System.Web.HttpUtility.UrlEncode(authentication.Scope);
			}
			byte[] stringBytes = Encoding.UTF8.GetBytes(formBody);
			FError theError = null;
			byte[] responseData = null;
			using (MemoryStream requestStream = new MemoryStream(stringBytes)) {
				using (MemoryStream responseStream = new MemoryStream()) {

					if (!theConn.ExecuteRequest(requestStream, 0, requestStream.Length, responseStream, null, ref theError)) {
						log.Error("HandleCode request failed: " + theError);
					} else {
						responseData = responseStream.ToArray();
					}

					// The completion event fires and the form closes before the delegate is told,
					// whether or not the request succeeded.
					AuthenticationDidComplete(this, new EventArgs());
					oauth2Form.Visible = false;
					oauth2Form.Close();

					if (responseData == null) {
						oauth2ControllerDelegate.OAuth2ControllerDidFail(theError);
					} else {
						bool wasJSON = theConn.GetResponseHeaderForKey("Content-Type") != null && theConn.GetResponseHeaderForKey("Content-Type").StartsWith("application/json");

						// Any status outside 200 to 299 fails; a JSON body's error_description
						// replaces the generic "HTTP error N" message when it parses, otherwise
						// the generic message stays.
						if (theConn.ResponseCode < 200 || theConn.ResponseCode > 299) {
							string errorMessage = "HTTP error " + theConn.ResponseCode;
							if (wasJSON) {
								try {
									string resultString = Encoding.UTF8.GetString(responseData);
									log.Error("POST " + authentication.TokenUri + " error: " + resultString);
									JToken resultJSON = JToken.Parse(resultString);
									errorMessage = authentication.TokenUri + ": " + (resultJSON["error_description"]).Value<string>();
								} catch (Exception e) {
									log.Error("failed to parse response JSON: " + e.Message);
								}
							}
							oauth2ControllerDelegate.OAuth2ControllerDidFail(new FError(GetErrorDomain(), theConn.ResponseCode, errorMessage));
						} else {
							try {
								string resultString = Encoding.UTF8.GetString(responseData);
								log.Debug("POST " + authentication.TokenUri + " succeeded");
								JToken resultJSON = JToken.Parse(resultString);
								// A missing key gives a null token rather than an exception.
								string theRefreshToken = resultJSON.Value<string>("refresh_token");
								authentication.RefreshToken = theRefreshToken;
								string theAccessToken = resultJSON.Value<string>("access_token");
								authentication.AccessToken = theAccessToken;
								string theFullIdToken = resultJSON.Value<string>("id_token");
								if (theFullIdToken != null) {
									// The id token's middle segment is base64url: '-' and '_' are
									// mapped back and '=' padding added, so 10 characters get "=="
									// to reach 12. A decoding failure is only logged, EmailAddress
									// is not assigned and sign-in still succeeds.
									string[] idTokenComponents = theFullIdToken.Split('.');
									if (idTokenComponents.Length == 3) {
										string theIdTokenPart2 = idTokenComponents[1];
										if (theIdTokenPart2.Length > 0) {
											log.Debug("part2 length=" + theIdTokenPart2.Length);
											theIdTokenPart2 = theIdTokenPart2.Replace('-', '+').Replace('_', '/');
											while (theIdTokenPart2.Length % 4 != 0) {
												theIdTokenPart2 += "=";
											}
											try {
												byte[] bytes2 = System.Convert.FromBase64String(theIdTokenPart2);
												if (bytes2.Length > 0) {
													JToken theIdTokenPayload = JToken.Parse(System.Text.Encoding.UTF8.GetString(bytes2));
													string anEmailAddress = theIdTokenPayload.Value<string>("email");
													authentication.EmailAddress = anEmailAddress;
												}
											} catch (Exception e) {
												log.Error("failed to convert base64 string " + theIdTokenPart2 + ": " + e.ToString());
											}
										}
									}
								}
								oauth2ControllerDelegate.OAuth2ControllerDidSucceed();
							} catch (Exception e) {
								oauth2ControllerDelegate.OAuth2ControllerDidFail(new FError(GetErrorDomain(), theConn.ResponseCode, "Error parsing get-token result: " + e.Message));
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reports a denied or failed authorization with code -1 after the same form cleanup as
		/// HandleCode.
		/// </summary>
		private void HandleError(String theErrorMessage) {
			AuthenticationDidComplete(this, new EventArgs());
			oauth2Form.Visible = false;
			oauth2Form.Close();
			oauth2ControllerDelegate.OAuth2ControllerDidFail(new FError(GetErrorDomain(), -1, "Authentication Error: " + theErrorMessage));
		}

		// Log4Net logging
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
