/*
 * Runs a modal dialog through which the user authorizes this program with Dropbox using the OAuth
 * 2 authorization-code flow, and turns the pasted code into an access token. OpenWebBrowser sends
 * the user to the authorize page, and the code they paste is set on OAuthCode, which recomputes
 * OKEnabled and raises OKEnabledChanged for the form. OK exchanges the code through a form-encoded
 * POST to the token endpoint. The completion handler receives the token, or null on Cancel.
 * ShowModalWindowWithCompletionHandler must store that handler before OK or Cancel can run.
 */
using log4net;
using log4net.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Selrinor {
    public class AuthorizeDropboxController {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Form _parentForm = null;
        private AuthorizeDropboxForm _form;
        private Action<String> _handler = null;
        private bool _okEnabled = false;
        /// <summary>
        /// Starts as an empty string, so the first Equals in the setter has an instance to call on
        /// and OK starts disabled.
        /// </summary>
        private String _oauthCode = "";

        /// <summary>
        /// The empty delegate lets the OKEnabled setter raise the event without a null check when
        /// no form has subscribed.
        /// </summary>
        public event EventHandler OKEnabledChanged = delegate { };

        public AuthorizeDropboxController(Form theParentForm) {
            _parentForm = theParentForm;
            _form = new AuthorizeDropboxForm(this);
        }

        public string GetErrorDomain() {
            return "AuthorizeDropboxControllerErrorDomain";
        }

        public String OAuthCode {
            get { return _oauthCode; }
            set {
                // Assigning the current value does nothing. A real change recomputes OKEnabled, so
                // "" to "abc" enables OK and "abc" back to "" disables it.
                if (!_oauthCode.Equals(value)) {
                    _oauthCode = value;
                    ResetOKEnabled();
                }
            }
        }

        public bool OKEnabled {
            get { return _okEnabled; }
            set {
                // The event fires only on an actual transition, not on every assignment.
                if (_okEnabled != value) {
                    _okEnabled = value;
                    OKEnabledChanged(this, new EventArgs());
                }
            }
        }

        public void ShowModalWindowWithCompletionHandler(Action<String> handler) {
            _handler = handler;
            // ShowDialog blocks until OK or Cancel closes the form; the stored handler is what
            // those methods call.
            _form.ShowDialog(_parentForm);
        }

        public void OpenWebBrowser() {
            try {
                String clientId = Uri.EscapeUriString(Strings.ArqDecodedString(DropboxConstants.ClientId));
                String redirectUrl = Uri.EscapeUriString("https://store.vendor.example/oauth");
                // This redirect_uri must match the one sent in the token request, which OAuth
                // requires when exchanging the code.
                Process.Start("https://www.dropbox.com/oauth2/authorize?response_type=code&client_id=" + clientId + "&redirect_uri=" + redirectUrl);
            } catch (Exception e) {
                // Failures to launch a browser are shown to the user rather than thrown.
                MessageBox.Show(_form, e.Message);
            }
        }

        public void OK() {
            FError error = null;
            String token = GetAccessToken(ref error);
            // On failure the form stays open, so the user can correct the pasted code and press OK
            // again. The handler runs once, when the form closes.
            if (token == null) {
                MessageBox.Show(error.Description, "Error");
                return;
            }
            _form.Visible = false;
            _form.Close();
            _handler(token);
        }

        public void Cancel() {
            _form.Visible = false;
            _form.Close();
            // A null token is how the handler learns the user cancelled.
            _handler(null);
        }

        // For Controller Use Only

        private void ResetOKEnabled() {
            // Any non-empty text enables OK, including whitespace alone.
            OKEnabled = _oauthCode.Length > 0;
        }

        // https://developers.dropbox.com/oauth-guide

        private String GetAccessToken(ref FError error) {
            String urlParameters = Strings.WWWFormURLEncodedString(new Dictionary<String, String>() {
                { "client_id", Strings.ArqDecodedString(DropboxConstants.ClientId) },
                { "client_secret", Strings.ArqDecodedString(EncodedSecrets.DropboxClientSecret) },
                { "code", _oauthCode },
                { "grant_type", "authorization_code" },
                { "redirect_uri", "https://store.vendor.example/oauth" }
            });
            Byte[] postBody = null;
            try {
                postBody = Encoding.UTF8.GetBytes(urlParameters);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }

            HTTPConnection conn = new HTTPConnection(new Uri("https://api.dropbox.com/oauth2/token"), "POST");
            conn.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

            using (MemoryStream request = new MemoryStream(postBody)) {
                using (MemoryStream response = new MemoryStream()) {
                    // On a transport failure ExecuteRequest returns false and fills in the error
                    // itself.
                    if (!conn.ExecuteRequest(request, 0, request.Length, response, null, ref error)) {
                        return null;
                    }

                    // For a non-2xx status, the body is only logged at debug level. The error code
                    // is the status itself, so 400 gives "HTTP error 400".
                    if (conn.ResponseCode < 200 || conn.ResponseCode > 299) {
                        try {
                            String msg = Encoding.UTF8.GetString(response.ToArray());
                            log.Debug("response body: " + msg);
                        } catch (Exception) {
                        }
                        error = new FError(GetErrorDomain(), conn.ResponseCode, "HTTP error " + conn.ResponseCode);
                        return null;
                    }

                    JObject reply = null;
                    try {
                        reply = JObject.Parse(Encoding.UTF8.GetString(response.ToArray()));

                        // A 2xx reply can still carry an "error" key, and that is treated as
                        // failure using the server's description.
                        if (reply.ContainsKey("error")) {
                            error = new FError(GetErrorDomain(), -1, reply["error_description"].Value<String>());
                            return null;
                        }

                        String accessToken = reply["access_token"].Value<String>();
                        if (accessToken == null) {
                            error = new FError(GetErrorDomain(), -1, "access_token not found in response");
                        }
                        return accessToken;
                    } catch (Exception e) {
                        error = new FError(GetErrorDomain(), -1, e.Message);
                        return null;
                    }
                }
            }
        }
    }
}
