/*
 * Runs a browser-based Google OAuth sign-in and hands the resulting refresh token to a completion
 * handler. The constructor builds the authorization URL with the agent's local port as the
 * redirect address. It then starts a thread that polls the agent for an authorization code every
 * 500 ms and creates the dialog. When a code arrives, the UI thread exchanges it for tokens, stops
 * the poller, closes the form and calls the handler with OK and the refresh token; Cancel does the
 * same shutdown with Cancel and null. ShowModalWindowWithCompletionHandler must set the handler
 * before either outcome happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using Newtonsoft.Json.Linq;
using Extensions = Newtonsoft.Json.Linq.Extensions;
using System.Windows.Forms;

namespace Selrinor {
	public class AuthorizeGoogleWindowController {
		private Form _parentForm;
		private string _clientId;
		private string _clientSecret;
		private string _scope;
		private AuthorizeGoogleForm _form;
		private Action<ModalResponse, string> _handler;
		private string _refreshToken;
		private string _accessToken;
		private Thread _thread;
		/// <summary>
		/// The poller's only stop signal, checked once per loop before sleeping.
		/// </summary>
		private bool _stopRequested = false;

		public string URL { get; private set; }
		private string _googleCode = "";

		public AuthorizeGoogleWindowController (Form theParentForm, string theClientId, string theClientSecret, string theScope) {
			_parentForm = theParentForm;
			_clientId = theClientId;
			_clientSecret = theClientSecret;
			_scope = theScope;
			Uri.EscapeUriString (_clientId);
			string escapedScope = Uri.EscapeUriString (_scope);
			string escapedRedirectURI = Uri.EscapeUriString ("http://localhost:" + ArqAgentAPI.Shared.AgentRequestPort);
			URL = "https://accounts.google.com/o/oauth2/v2/auth?approval_prompt=force&access_type=offline&response_type=code&client_id=" + _clientId + "&scope=" +  escapedScope + "&redirect_uri=" + escapedRedirectURI;
			_thread = new Thread (delegate () {
				while (true) {
					if (_stopRequested) {
						break;
					}
					Thread.Sleep (500);
					FError error = null;
					string oauthCode = ArqAgentAPI.Shared.GoogleOAuthCode (ref error);
					if (oauthCode == null) {
						// ERROR_NOT_FOUND means no code has arrived yet, so polling continues. Any
						// other error is shown and the thread ends without calling the handler.
						if (error.Code == FError.ERROR_NOT_FOUND) {
							continue;
                        }
						_form.BeginInvoke (new Action (delegate () {
							new AlertWindowController ("Error", error.Description).ShowModalDialog (MainForm.Shared, null);
						}));
						return;
                    }
					_form.BeginInvoke (new Action (delegate () {
						_googleCode = oauthCode;
						// Get refresh token in main thread so that we can report errors too.
						if (!GetRefreshToken (ref error)) {
							new AlertWindowController ("Error", error.Description).ShowModalDialog (MainForm.Shared, null);
							return;
                        }
						// The flag is set before Join so the poller exits at its next check; only
						// then is the form closed and the handler called.
						_stopRequested = true;
						_thread.Join ();
						_form.Visible = false;
						_form.Close ();
						_handler (ModalResponse.OK, _refreshToken);
                    }));
                }
			});
			_thread.Start ();

			_form = new AuthorizeGoogleForm (this);
		}
		
		public string GetErrorDomain () {
			return "AuthorizeGoogleWindowControllerErrorDomain";
		}

		public void CopyURLToClipboard () {
			Clipboard.SetText (URL);
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, string> theHandler) {
			_handler = theHandler;
			_form.ShowDialog (_parentForm);
		}

		public void OpenWebBrowser () {
			try {
				System.Diagnostics.Process.Start (URL);
			} catch (Exception e) {			
				new AlertWindowController ("Error opening web browser", e.Message).ShowModalDialog (_form, delegate { });
            }
        }
		
		public void Cancel () {
			// Uses the same shutdown order as the success path: flag, join, hide and close, then
			// the handler.
			_stopRequested = true;
			_thread.Join ();
			_form.Visible = false;
			_form.Close ();
			_handler (ModalResponse.Cancel, null);
        }
		
		
		/// <summary>
		/// Exchanges the authorization code by posting it form-encoded, with the client id, client
		/// secret and redirect URI. A non-2xx status yields an FError whose code is the HTTP
		/// status. A 2xx body containing "error" yields its error_description. On success both
		/// tokens are stored.
		/// </summary>
		private bool GetRefreshToken(ref FError error) {
			Dictionary<String, String> pd = new Dictionary<String, String> {
				{ "client_id", _clientId },
				{ "client_secret", _clientSecret },
				{ "code", _googleCode },
				{ "grant_type", "authorization_code" },
				{ "redirect_uri", "http://localhost:" + ArqAgentAPI.Shared.AgentRequestPort }
			};
			string s = Strings.WWWFormURLEncodedString (pd);
			byte[] postData = null;
			try {
				postData = Encoding.UTF8.GetBytes (s);
			} catch (Exception e) {
				error = new FError (GetErrorDomain (), -1, e.Message);
				return false;
            }
			HTTPConnection conn = new HTTPConnection (new Uri ("https://accounts.google.com/o/oauth2/token"), "POST");
			conn.SetRequestHeader ("Content-Type", "application/x-www-form-urlencoded");
			using (MemoryStream postDataStream = new MemoryStream (postData)) {
				using (MemoryStream stream = new MemoryStream ()) {
					if (!conn.ExecuteRequest (postDataStream, 0, postDataStream.Length, stream, null, ref error)) {
						return false;
                    }
					if (conn.ResponseCode < 200 || conn.ResponseCode > 299) {
                        try {
							Encoding.UTF8.GetString (stream.ToArray ());
						} catch (Exception) {
						}
						error = new FError (GetErrorDomain (), conn.ResponseCode, "HTTP error " + conn.ResponseCode);
						return false;
					}
					JObject ret = JSONSerialization.JObjectWithData (stream.ToArray (), ref error);
					if (ret == null) {
						return false;
                    }
					try {
						if (ret.ContainsKey ("error")) {
							error = new FError (GetErrorDomain (), -1, Extensions.Value<String> (ret["error_description"]));
							return false;
                        }
						_refreshToken = Extensions.Value<String> (ret["refresh_token"]);
						_accessToken = Extensions.Value<String> (ret["access_token"]);
					} catch (Exception e) {
						error = new FError (GetErrorDomain (), -1, e.Message);
						return false;
					}
					return true;
				}
			}
		}
	}
}
