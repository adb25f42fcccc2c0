/*
 * Drives the modal "add network volume" dialog. Every credential or path setter re-evaluates
 * OKEnabled, and OKEnabledChanged is raised only when that flag actually flips. TestConnection
 * runs the agent's connection test on a worker thread while a loading window is shown, then
 * marshals the result back to the form with BeginInvoke. OK normalises the path, rejects
 * duplicates of the paths passed in, saves through the agent, closes the form and calls the
 * completion handler. ShowModalDialogWithCompletionHandler must run before OK or Cancel, because
 * both invoke the handler it stores.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Text.RegularExpressions;

namespace Selrinor
{
    public class AddNetworkVolumeWindowController
    {
        /// <summary>
        /// The empty delegate means the event can be raised without a null check.
        /// </summary>
        public event EventHandler OKEnabledChanged = delegate { };
        private Form _parentForm;
        private AddNetworkVolumeForm _form;
        private Action<ModalResponse> _handler;
        private List<string> _existingUNCPaths;

        /// <summary>
        /// Every backing string starts as "" so the Equals calls in the setters have an instance to
        /// run on.
        /// </summary>
        private string _uncPath = "";
        public string UNCPath
        {
            get
            {
                return this._uncPath;
            }
            set
            {
                // Assigning an equal value does nothing, which avoids a redundant re-validation
                // and event.
                if (!_uncPath.Equals(value))
                {
                    _uncPath = value;
                    this.ResetOKEnabled();
                }
            }
        }

        private string _domain = "";
        public string Domain
        {
            get
            {
                return this._domain;
            }
            set
            {
                if (!_domain.Equals(value))
                {
                    _domain = value;
                    this.ResetOKEnabled();
                }
            }
        }

        private string _username = "";
        public string Username
        {
            get
            {
                return this._username;
            }
            set
            {
                if (!_username.Equals(value))
                {
                    _username = value;
                    this.ResetOKEnabled();
                }
            }
        }

        private string _password = "";
        public string Password
        {
            get
            {
                return this._password;
            }
            set
            {
                if (!_password.Equals(value))
                {
                    _password = value;
                    this.ResetOKEnabled();
                }
            }
        }

        private bool _okEnabled = false;
        public bool OKEnabled
        {
            get
            {
                return this._okEnabled;
            }
            set
            {
                if (_okEnabled != value)
                {
                    _okEnabled = value;
                    this.OKEnabledChanged(this, new EventArgs());
                }
            }
        }

        public AddNetworkVolumeWindowController(Form theParentForm, List<string> theExistingUNCPaths)
        {
            _parentForm = theParentForm;
            _existingUNCPaths = theExistingUNCPaths;
            _form = new AddNetworkVolumeForm(this);
        }

        public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> handler)
        {
            _handler = handler;
            _form.ShowDialog(_parentForm);
        }

        public void TestConnection()
        {
            LoadingWindowController wc = new LoadingWindowController(_form, "Connecting...");
            // The lambda reads the fields on the worker thread, so it sees whatever values they
            // hold when it runs.
            Thread thread = new Thread(() =>
            {
                // For example, "\\nas\backups" becomes "//nas/backups".
                string shareName = _uncPath.Replace('\\', '/');
                string usernameToPass = _username;
                if (usernameToPass != null && _domain != null && _domain.Length > 0)
                {
                    // Domain "CORP" with user "bob" yields "CORP\bob".
                    usernameToPass = _domain + @"\" + usernameToPass;
                }
                // Empty strings become null, so no credentials are passed rather than blank ones.
                if (usernameToPass != null && usernameToPass.Length == 0)
                {
                    usernameToPass = null;
                }

                string passwordToPass = _password;
                if (passwordToPass != null && passwordToPass.Length == 0)
                {
                    passwordToPass = null;
                }

                FError error = null;
                bool success = ArqAgentAPI.Shared.TestNetworkVolume(shareName, usernameToPass, passwordToPass, ref error);
                // The callback runs on the form's UI thread. It first hides the loading window,
                // then shows the success or error alert.
                _form.BeginInvoke((Action)delegate ()
                {
                    wc.HideModalDialog();
                    if (!success)
                    {
                        AlertWindowController awc = new AlertWindowController("Error", error.Description);
                        awc.ShowModalDialog(this._form, null);
                    }
                    else
                    {
                        AlertWindowController awc = new AlertWindowController("Success", String.Format("Successfully connected to {0}", this._uncPath));
                        awc.ShowModalDialog(this._form, null);
                    }
                });
            });
            thread.Start();
            // The worker is started before this call, so it is already running when the loading
            // window opens.
            wc.ShowModalDialog();
        }

        public void OK()
        {
            string shareNameToSave = _uncPath.Replace('\\', '/');
            // For example, "\\nas\backups\" becomes "//nas/backups/" and then "//nas/backups".
            // That form is compared exactly against the existing paths.
            shareNameToSave = Strings.GetStringByDeletingTrailingSlash(shareNameToSave);

            if (_existingUNCPaths.Contains(shareNameToSave))
            {
                AlertWindowController awc = new AlertWindowController("Duplicate Network Volume", String.Format("A network volume with path {0} already exists.", shareNameToSave));
                awc.ShowModalDialog(this._form, null);
                // On a duplicate, or on a failed save below, the dialog stays open and the handler
                // is not called.
                return;
            }

            string usernameToSave = _username;
            if (_domain.Length > 0)
            {
                usernameToSave = _domain + @"\" + usernameToSave;
            }
            if (usernameToSave != null && usernameToSave.Length == 0)
            {
                usernameToSave = null;
            }

            string passwordToSave = _password;
            if (passwordToSave != null && passwordToSave.Length == 0)
            {
                passwordToSave = null;
            }

            FError error = null;
            if (!ArqAgentAPI.Shared.SaveNetworkVolume(shareNameToSave, usernameToSave, passwordToSave, ref error))
            {
                AlertWindowController awc = new AlertWindowController("Error", error.Description);
                awc.ShowModalDialog(this._form, null);
                return;
            }

            // The form is hidden and closed before the handler runs, so the caller sees the dialog
            // gone when it processes OK.
            this._form.Visible = false;
            this._form.Close();
            this._handler(ModalResponse.OK);
        }

        public void Cancel()
        {
            _form.Visible = false;
            _form.Close();
            _handler(ModalResponse.Cancel);
        }

        private void ResetOKEnabled()
        {
            // Accepts either all-forward-slash or all-backslash form with a host and a share
            // segment. "//nas/share" passes, "//nas" lacks a share, and "\\nas/share" mixes
            // separators, so both fail and OK stays disabled.
            this.OKEnabled = _uncPath.Length > 0 && (Regex.IsMatch(_uncPath, @"^//([^/]+)/([^/]+)(.*)$") || Regex.IsMatch(_uncPath, @"^\\\\([^\\]+)\\([^\\]+)(.*)$"));
        }
    }
}
