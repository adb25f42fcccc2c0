/*
 * Backs a preferences form with bindable properties, each raising a matching DidChange event, and
 * forwards user edits to the agent through ArqAgentAPI.Shared. ShowModalDialog loads the local
 * config and the agent's settings, may refresh or re-check the license, and then blocks in the
 * form's ShowDialog. Incoming license JSON and storage-location changes are cached and turned into
 * display fields by ResetLicenseFields. Slow agent calls for update checks and license refreshes
 * run on a worker thread while a loading dialog is shown, and their results are handed back to the
 * form's thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Owns its PreferencesForm and reports failures through modal AlertWindowController dialogs
	/// parented to that form, or to the parent form before it is shown.
	/// </summary>
	public class PreferencesWindowController
    {
        /// <summary>
        /// Index 0 maps to the INFO log level and any other index to DEBUG. Setting a different
        /// value stores it first and then asks the agent to apply it. If the agent call fails, an
        /// alert is shown and the change event is not raised.
        /// </summary>
        public int SelectedLogLevelIndex
        {
            get
            {
                return _selectedLogLevelIndex;
            }
            set
            {
                if (_selectedLogLevelIndex != value)
                {
                    this._selectedLogLevelIndex = value;

                    // Example: index 1 gives DEBUG, and so would 2 or -1, because only 0 selects
                    // INFO.
                    HSLogLevel logLevel = value == 0 ? HSLogLevel.INFO : HSLogLevel.DEBUG;
                    FError error = null;
                    if (!ArqAgentAPI.Shared.SetLogLevel((int) logLevel, ref error))
                    {
                        AlertWindowController awc = new AlertWindowController ("Error", error.Description);
					    awc.ShowModalDialog (_form, null);
                        return;
                    }

                    // Raised only after the agent accepted the new level, so listeners see
                    // agent-confirmed values here.
                    this.SelectedLogLevelIndexDidChange(this, new EventArgs());
                }
            }
        }
        public event EventHandler SelectedLogLevelIndexDidChange = delegate { };

        /// <summary>
        /// Same pattern as SelectedLogLevelIndex: an unchanged value does nothing, and a changed
        /// one is stored, sent to the agent, and announced only if the agent call succeeds.
        /// </summary>
        public bool AutoUpdate
        {
            get
            {
                return _autoUpdate;
            }
            set
            {
                if (_autoUpdate != value)
                {
                    this._autoUpdate = value;

                    FError error = null;
                    if (!ArqAgentAPI.Shared.SetAutoUpdate(_autoUpdate, ref error))
                    {
                        AlertWindowController awc = new AlertWindowController ("Error", error.Description);
					    awc.ShowModalDialog (_form, null);
                        return;
                    }

                    this.AutoUpdateDidChange(this, new EventArgs());
                }
            }
        }
        public event EventHandler AutoUpdateDidChange = delegate { };

        bool _settingsEditable = true;
        /// <summary>
        /// Purely local: no agent call is made. It is driven by the agent's settingsManagedByGroup
        /// flag, and the event fires only when the value actually flips.
        /// </summary>
        public bool SettingsEditable {
            get {
                return _settingsEditable;
            }
            set {
                if (_settingsEditable != value) {
                    _settingsEditable = value;
                    SettingsEditableDidChange (this, new EventArgs ());
                }
            }
        }
        public event EventHandler SettingsEditableDidChange = delegate { };

        /// <summary>
        /// Sent to the agent like AutoUpdate, and the event is skipped when the agent rejects the
        /// value.
        /// </summary>
        public bool NotifyAfterExpiration
        {
            get
            {
                return _notifyAfterExpiration;
            }
            set
            {
                if (_notifyAfterExpiration != value)
                {
                    this._notifyAfterExpiration = value;

                    FError error = null;
                    if (!ArqAgentAPI.Shared.SetNotifyAfterExpiration(_notifyAfterExpiration, ref error))
                    {
                        AlertWindowController awc = new AlertWindowController ("Error", error.Description);
					    awc.ShowModalDialog (_form, null);
                        return;
                    }
                    this.NotifyAfterExpirationDidChange(this, new EventArgs());
                }
            }
        }
        public event EventHandler NotifyAfterExpirationDidChange = delegate { };

        /// <summary>
        /// Written only by ResetLicenseFields. The setter raises its event on every assignment,
        /// even when the value is the same.
        /// </summary>
        public string EmailAddress
        {
            get
            {
                return _emailAddress;
            }
            private set
            {
                _emailAddress = value;
                this.EmailAddressDidChange(this, new EventArgs());
            }
        }
        public event EventHandler EmailAddressDidChange = delegate { };

        /// <summary>
        /// Like the other license display properties below, the setter has no equality check, so
        /// each ResetLicenseFields run raises every one of these events.
        /// </summary>
        public bool IsTrial
        {
            get
            {
                return _isTrial;
            }
            set
            {
                _isTrial = value;
                this.IsTrialDidChange(this, new EventArgs());
            }
        }
        public event EventHandler IsTrialDidChange = delegate { };

        public bool IsLegacyLifetime
        {
            get
            {
                return _isLegacyLifetime;
            }
            set
            {
                _isLegacyLifetime = value;
                this.IsLegacyLifetimeDidChange(this, new EventArgs());
            }
        }
        public event EventHandler IsLegacyLifetimeDidChange = delegate { };

        public string LicenseCode
        {
            get
            {
                return _licenseCode;
            }
            private set
            {
                _licenseCode = value;
                this.LicenseCodeDidChange(this, new EventArgs());
            }
        }
        public event EventHandler LicenseCodeDidChange = delegate { };

        public string ComputerIdentifier
        {
            get
            {
                return _computerIdentifier;
            }
            set
            {
                _computerIdentifier = value;
                this.ComputerIdentifierDidChange(this, new EventArgs());
            }
        }
        public event EventHandler ComputerIdentifierDidChange = delegate { };

        public string ArqVersion
        {
            get
            {
                return _arqVersion;
            }
            set
            {
                _arqVersion = value;
                this.ArqVersionDidChange(this, new EventArgs());
            }
        }
        public event EventHandler ArqVersionDidChange = delegate { };

        public string LicenseType
        {
            get
            {
                return _licenseType;
            }
            set
            {
                _licenseType = value;
                this.LicenseTypeDidChange(this, new EventArgs());
            }
        }
        public event EventHandler LicenseTypeDidChange = delegate { };

        public string FreeUpdatesButtonLabel
        {
            get
            {
                return _freeUpdatesButtonLabel;
            }
            set
            {
                _freeUpdatesButtonLabel = value;
                this.FreeUpdatesButtonLabelDidChange(this, new EventArgs());
            }
        }
        public event EventHandler FreeUpdatesButtonLabelDidChange = delegate { };

        /// <summary>
        /// True only when a storage location was supplied and it has a non-null Username. There is
        /// no change event, so readers must re-read it after other license events fire.
        /// </summary>
        public bool IsArqPremium
        {
            get;
            private set;
        }

        public bool HideFreeUpdatesFields
        {
            get
            {
                return _hideFreeUpdatesFields;
            }
            set
            {
                _hideFreeUpdatesFields = value;
                this.HideFreeUpdatesFieldsDidChange(this, new EventArgs());
            }
        }
        public event EventHandler HideFreeUpdatesFieldsDidChange = delegate { };

        public string FreeUpdatesExpirationMessage
        {
            get
            {
                return _freeUpdatesExpirationMessage;
            }
            set
            {
                _freeUpdatesExpirationMessage = value;
                this.FreeUpdatesExpirationMessageDidChange(this, new EventArgs());
            }
        }
        public event EventHandler FreeUpdatesExpirationMessageDidChange = delegate { };

        /// <summary>
        /// Builds the form right away and passes this controller to it, so the form can bind to the
        /// properties above before ShowModalDialog runs.
        /// </summary>
        public PreferencesWindowController(Form theParentForm, MainWindowController theMWC)
		{
			this._parentForm = theParentForm;
            this._mainWindowController = theMWC;

			_form = new PreferencesForm (this);
		}

        ~PreferencesWindowController()
        {
            log.Debug("dealloc");
        }

        /// <summary>
        /// Caches the location and recomputes every license-derived field, because IsArqPremium
        /// changes both the license type label and whether the free-updates fields are shown.
        /// </summary>
        public void ArqPremiumStorageLocationDidChange(StorageLocation theSL)
        {
            this._arqPremiumStorageLocation = theSL;
            ResetLicenseFields();
        }

        /// <summary>
        /// A null JSON is allowed and makes ResetLicenseFields report the computer as not licensed.
        /// </summary>
        public void ArqLicenseDidChange(JObject theLicenseJSON)
        {
            _licenseJSON = theLicenseJSON;
            ResetLicenseFields();
        }

        /// <summary>
        /// Shows the agent's values without sending them back: a message sent before a newer
        /// change arrives after it, and must not undo that change in the agent.
        /// </summary>
        public void ArqAgentConfigDidChange (JObject theArqAgentConfigJSON)
        {
            // Writes the backing fields and raises the events directly, bypassing the setters,
            // which would call the agent's Set methods.
            _autoUpdate = JObjects.BoolValue (theArqAgentConfigJSON, "autoUpdate");
            AutoUpdateDidChange (this, new EventArgs ());
            int logLevel = JObjects.IntValue (theArqAgentConfigJSON, "logLevel");
            // Only the exact DEBUG level maps to index 1. Any other number from the agent,
            // including a missing key read as 0, shows as index 0.
            _selectedLogLevelIndex = logLevel == (int)HSLogLevel.DEBUG ? 1 : 0;
            SelectedLogLevelIndexDidChange (this, new EventArgs ());
            bool settingsManagedByGroup = JObjects.BoolValue (theArqAgentConfigJSON, "settingsManagedByGroup");
            // Goes through the setter, which is harmless here because SettingsEditable never talks
            // to the agent.
            SettingsEditable = !settingsManagedByGroup;
        }
        /// <summary>
        /// Derives every license display property from _licenseJSON and _arqPremiumStorageLocation.
        /// It resets the free-updates message, visibility and legacy flag first, so a branch that
        /// returns early never leaves stale values from a previous license.
        /// </summary>
        private void ResetLicenseFields()
        {
            IsArqPremium = _arqPremiumStorageLocation != null && _arqPremiumStorageLocation.Username != null;

            // Reading isTrial is guarded because the license JSON may be null when the computer is
            // not licensed.
            IsTrial = _licenseJSON != null && JObjects.BoolValue(_licenseJSON, "isTrial");
            DateTime expirationDate = DateTime.MinValue;
            log.Debug("calculating expiration date");
            if (_licenseJSON != null)
            {
                // expirationTime is treated as seconds since the Unix epoch. It is only used for
                // the trial countdown below.
                expirationDate = Dates.UtcDateWithTimeIntervalSince1970(JObjects.DoubleValue(_licenseJSON, "expirationTime"));
            }
            // An explicit arq7UpdatesEndDate wins. Without it the end date is computed from
            // createdDate below, so after this block _freeUpdatesEndDate always has a value.
            this._freeUpdatesEndDate = _licenseJSON != null ? JObjects.DateValue(_licenseJSON, "arq7UpdatesEndDate") : null;
            if (!_freeUpdatesEndDate.HasValue)
            {
                // If createdDate is also missing, MinValue plus one year gives an end date long
                // past, so the license is treated as having its updates ended.
                DateTime? subscriptionDate = _licenseJSON != null ? JObjects.DateValue(_licenseJSON, "createdDate") : null;
                if (!subscriptionDate.HasValue)
                {
                    // Just to simplify code below.
                    subscriptionDate = DateTime.MinValue;
                }
                // Create the free updates end date.
                this._freeUpdatesEndDate = Dates.UtcDateWithTimeIntervalSince1970(Dates.TimeIntervalSince1970(subscriptionDate.Value) + (60 * 60 * 24 * 365));
            }
            // Any product code containing the substring "life" counts as lifetime. The legacy flag
            // is checked before it.
            string productCode = _licenseJSON != null ? JObjects.StringValue(_licenseJSON, "productCode") : null;
            bool isLifetime = productCode != null && productCode.Contains("life");

            // Defaults for the lifetime and unlicensed branches. Only a non-trial, non-premium,
            // non-Pro license turns the free-updates fields back on.
            FreeUpdatesExpirationMessage = "";
            HideFreeUpdatesFields = true;
            IsLegacyLifetime = false;
            // These three branches return early, so EmailAddress, LicenseCode and
            // ComputerIdentifier at the end are updated only for trial and subscription licenses
            // and otherwise keep their previous values.
            if (_licenseJSON == null)
            {
                LicenseType = "Not licensed";
                return;
            }
            else if (JObjects.BoolValue(_licenseJSON, "isLegacyLifetime")) {
                IsLegacyLifetime = true;
                LicenseType = "Arq Lifetime";
                return;
            }
            else if (isLifetime) {
                LicenseType = "Arq Lifetime";
                return;
            }
            else
            {
                // A non-null proComputerUUID overrides both the premium and the standard label.
                string thisLicenseType = IsArqPremium ? "Arq Premium" : "Arq 7";
                if (JObjects.StringValue (_licenseJSON, "proComputerUUID") != null)
                {
                    thisLicenseType = "Arq Pro";
                }
                if (IsTrial)
                {
                    DateTime now = DateTime.UtcNow;
                    // Both times are truncated to whole seconds before subtracting, and dividing
                    // by 86,400 truncates toward zero. Example: 200,000 seconds left gives 2 days.
                    // -100 seconds gives 0, which still shows "0 days remaining"; only -86,400 or
                    // less gives a negative count and the expired label.
                    long seconds = (long)Dates.TimeIntervalSince1970(expirationDate) - (long)Dates.TimeIntervalSince1970(now);
                    long daysRemaining = seconds / 86400;
                    if (daysRemaining < 0)
                    {
                        LicenseType = thisLicenseType + " trial expired";
                    }
                    else
                    {
                        // Example: 1 day reads "1 day remaining", and any other count gets a
                        // plural "s".
                        LicenseType = thisLicenseType + " trial (" + daysRemaining + " day" + (daysRemaining == 1 ? "" : "s") + " remaining)";
                    }
                }
                else
                {
                    LicenseType = thisLicenseType;
                    // Free-updates fields apply only to plain licenses: premium and Pro licenses
                    // keep them hidden.
                    if (!IsArqPremium && JObjects.StringValue(_licenseJSON, "proComputerUUID") == null)
                    {
                        HideFreeUpdatesFields = false;
                        // createdDate here only decides whether a dated message can be shown. The
                        // end date itself may still have come from arq7UpdatesEndDate.
                        DateTime? licenseSubscriptionDate = JObjects.DateValue(_licenseJSON, "createdDate");
                        // Compares the nullable end date, which always has a value at this point,
                        // with the current UTC time. An end date in the past switches the button
                        // to a renewal action.
                        if (_freeUpdatesEndDate < DateTime.UtcNow)
                        {
                            if (licenseSubscriptionDate.HasValue)
                            {
                                // Formatted with the long date pattern, while the future-date
                                // message below uses the short pattern.
                                FreeUpdatesExpirationMessage = "Your app updates ended " + _freeUpdatesEndDate.Value.ToString("D");
                            }
                            else
                            {
                                FreeUpdatesExpirationMessage = "Your app updates ended.";
                            }
                            FreeUpdatesButtonLabel = "Renew Now";
                        }
                        else
                        {
                            if (licenseSubscriptionDate != null)
                            {
                                FreeUpdatesExpirationMessage = "You're receiving app updates until " +  _freeUpdatesEndDate.Value.ToShortDateString();
                            }
                            else
                            {
                                // Reached when the end date was known but createdDate is missing.
                                FreeUpdatesExpirationMessage = "(Error calculating updates end date)";
                            }
                            FreeUpdatesButtonLabel = "Learn More";
                        }
                    }
                }
            }

            EmailAddress = _licenseJSON != null ? JObjects.StringValue(_licenseJSON, "emailAddress") : null;
            LicenseCode = _licenseJSON != null ? JObjects.StringValue(_licenseJSON, "licenseCode") : null;
            ComputerIdentifier = _licenseJSON != null ? JObjects.StringValue(_licenseJSON, "computerSerial") : null;
        }

        /// <summary>
        /// Stores the list only. Nothing else in this class reads it.
        /// </summary>
        public void SetStorageLocations(List<StorageLocation> theStorageLocations)
        {
            this._storageLocations = theStorageLocations;
        }

        /// <summary>
        /// Persisted in the local config file, not through the agent. A missing file (ENOENT)
        /// starts from defaults, and any other read error leaves config null, so the save is
        /// skipped and reported.
        /// </summary>
        public bool RememberAppPassword
        {
            get
            {
                return _rememberAppPassword;
            }
            set
            {
                if (_rememberAppPassword != value)
                {
                    FError error = null;
                    ArqConfig config = ArqConfig.NewFromFile (ref error);
                    // When the file read fails, error is set and its Code decides whether falling
                    // back to defaults is acceptable.
                    if (config == null && error.Code == SYSERR.ENOENT)
                    {
                        config = ArqConfig.NewWithDefaults ();
                    }
                    bool ok = false;
                    if (config != null)
                    {
                        config.RememberAppPassword = value;
                        ok = config.Save (ref error);
                    }
                    // The backing field changes only after a successful save, so a failure leaves
                    // the stored and displayed value as it was.
                    if (ok)
                    {
                        this._rememberAppPassword = value;
                        this.RememberAppPasswordDidChange(this, new EventArgs());
                    } else {
						new AlertWindowController ("Error", error.Description).ShowModalDialog (_form, null);
						// Raised even on failure so that bound controls re-read the property and
						// show the unchanged value again.
						RememberAppPasswordDidChange (this, new EventArgs ());
                    }
                }
            }
        }
        public event EventHandler RememberAppPasswordDidChange = delegate { };

        /// <summary>
        /// Reads the flag for display. A missing config file is silent and means false, while other
        /// read errors are logged and also give false.
        /// </summary>
        private void LoadRememberAppPassword()
        {
            FError error = null;
            ArqConfig config = ArqConfig.NewFromFile (ref error);
            if (config == null && error.Code != SYSERR.ENOENT) {
                log.Error ("error reading config file: " + error.Description);
            }
            _rememberAppPassword = config != null && config.RememberAppPassword;
            // Raised unconditionally because the field is written without going through the
            // setter.
            RememberAppPasswordDidChange (this, new EventArgs ());
        }

		/// <summary>
		/// Order matters: the config flag and the agent settings are loaded before the form opens.
		/// If the agent settings cannot be read, only an alert is shown and the form never appears.
		/// </summary>
		public void ShowModalDialog ()
		{
            LoadRememberAppPassword();
            FError error = null;
            // LoadSettings goes through the public setters, so any value that differs from the
            // cached fields is also sent back to the agent with its Set call.
            if (!LoadSettings(ref error))
            {
                AlertWindowController awc = new AlertWindowController ("Error", error.Description);
				awc.ShowModalDialog (_parentForm, null);
                return;

            }
            // A non-trial, non-legacy license without licenseKey3 is treated as incomplete and
            // replaced by a fresh copy from the agent before the form shows it.
            if (_licenseJSON != null
                && JObjects.StringValue(_licenseJSON, "licenseKey3") == null
                && !JObjects.BoolValue(_licenseJSON, "isTrial")
                && !JObjects.BoolValue(_licenseJSON, "isLegacyLifetime"))
            {
                // Bad Arq 5 license from before. Refresh it.
                // Needed because of the changes to allow switching before expiration and check expirationTime, arq5 eligibility.
                log.Debug("incomplete licenseJSON; refreshing the license");
                // On failure the error alert is parented to the parent form, because the
                // preferences form has not been shown yet, and the method returns without opening
                // it.
                this._licenseJSON = ArqAgentAPI.Shared.RefreshLicense(ref error);
                if (this._licenseJSON == null)
                {
                    AlertWindowController awc = new AlertWindowController ("Error", error.Description);
					awc.ShowModalDialog (_parentForm, null);
                    return;
                }
            }

            string licenseCode = _licenseJSON != null ? JObjects.StringValue(_licenseJSON, "licenseCode") : null;
            DateTime? licenseCreatedDate = _licenseJSON != null ? JObjects.DateValue(_licenseJSON, "licenseCreatedDate") : null;
            // The renewal check runs only for licenses whose code equals "arq7" and whose
            // licenseCreatedDate is less than a year in the past. A failure is reported but does
            // not stop the form from opening.
            if (licenseCode != null && licenseCode.Equals("arq7") && licenseCreatedDate != null)
            {
                // Check until license is valid for at least a year.
                if (licenseCreatedDate.Value.AddYears (1) > DateTime.UtcNow)
                {
                    if (!ArqAgentAPI.Shared.CheckForRenewedArq7License (ref error))
                    {
                        AlertWindowController awc = new AlertWindowController ("Error", error.Description);
					    awc.ShowModalDialog (_parentForm, null);
                    }
                }
            }
            // Blocks until the form closes, so every callback above runs before the user can
            // interact with it.
            _form.ShowDialog(_parentForm);
        }

        /// <summary>
        /// The password is applied only when the chooser returns OK, and it is read from Password1
        /// inside the completion handler.
        /// </summary>
        public void SetAppPassword()
        {
            ChooseAppPasswordWindowController wc = new ChooseAppPasswordWindowController(_form);
            wc.ShowModalDialogWithCompletionHandler((ModalResponse response) =>
            {
                if (response == ModalResponse.OK)
                {
                    SetAppPassword(wc.Password1);
                }
            });
        }

        /// <summary>
        /// Clearing means setting a fixed string through SetAppPassword. Non-administrators must
        /// confirm first, because the alert text says they could lose access.
        /// </summary>
        public void ClearAppPassword()
        {
            if (CurrentUserIsAdministrator())
            {
                SetAppPassword("password");
            }
            else
            {
                AlertWindowController awc = new AlertWindowController("Clear the app password?",
                    "Without an app password, only administrators can use " + Program.Name + " on this computer. You aren't an administrator, so you won't be able to use " + Program.Name + " again until an administrator sets an app password.",
                    "Clear", "Cancel");
                awc.ShowModalDialog(_form, (ModalResponse response) =>
                {
                    if (response == ModalResponse.OK)
                    {
                        SetAppPassword("password");
                    }
                });
            }
        }

        /// <summary>
        /// Looks for the built-in Administrators SID among the current Windows identity's claims.
        /// Any exception is logged and treated as "not an administrator".
        /// </summary>
        static bool CurrentUserIsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent ())
                {
                    // SID of the local Administrators group.
                    // see https://support.microsoft.com/en-us/help/243330/well-known-security-identifiers-in-windows-operating-systems
                    string adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
                    // Matches on the claim value alone, whatever the claim type.
                    return (from c in identity.Claims where c.Value.Equals(adminsSid) select c).Any();
                }
            }
            catch (Exception e)
            {
                log.Error("failed to check whether the current user is an administrator: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The agent call runs on a new thread. The loading dialog is shown after the thread
        /// starts, and the BeginInvoke callback hides it before showing any result.
        /// </summary>
        public void CheckForUpdate()
        {
            LoadingWindowController wc = new LoadingWindowController(_form, "Checking for Arq update...");
            new System.Threading.Thread(delegate()
            {
                FError myError = null;
                bool? updateAvailable = ArqAgentAPI.Shared.CheckForAppUpdate(ref myError);
                // BeginInvoke moves the result back to the form's thread, since
                // AlertWindowController dialogs must be created on that thread.
                this._form.BeginInvoke((Action)delegate()
                {
                    wc.HideModalDialog();
                    // A null result means the agent returned an error. The ARQ_UPDATE_AVAILABLE
                    // code is handled separately: its message is shown with a renewal button, and
                    // any other code gets a plain error alert.
                    if (!updateAvailable.HasValue) {
                        if (myError.Code == SYSERR.ARQ_UPDATE_AVAILABLE)
                        {
                            AlertWindowController awc = new AlertWindowController("A new version of Arq is available",
                                myError.Description, "Renew Now", "OK");
                            awc.ShowModalDialog(_form, (ModalResponse response) =>
                            {
                                if (response == ModalResponse.OK) {
                                    // Go to renewal page:
                                    string link = "https://licensing.example";
									link += "/renew";
                                    // The license code, when present in the error's UserInfo, is
                                    // URL-encoded into the renewal link's query string.
                                    string licenseCode = myError.UserInfo.GetString("licenseCode");
                                    if (licenseCode != null)
                                    {
										link = link + "?licenseCode=" + HttpUtility.UrlEncode(licenseCode);
                                    }
                                    System.Diagnostics.Process.Start(link);
								}
                            });
						} else {
                            AlertWindowController awc = new AlertWindowController("Error", myError.Description);
                            awc.ShowModalDialog(_form, null);
                        }
						return;
					}
					// Otherwise, we got an update and agent will be updating the app.
					if (!updateAvailable.Value)
					{
						// false means no update, so only the current BackupApp.AppVersion is
						// reported.
						new AlertWindowController ("Arq is up to date", "Arq version " + BackupApp.AppVersion ).ShowModalDialog (_form, null);
					} else {
						log.Info ("exiting Arq.exe because user is installing an update");
						// true means the agent is applying an update, so this process exits with
						// code 0 right away without closing its forms.
						Environment.Exit (0);
					}

                });
            }).Start();
            // Called after Start so the worker cannot finish before the dialog exists. The
            // HideModalDialog call in the callback ends it.
            wc.ShowModalDialog();
        }

        /// <summary>
        /// Opens the renewal page in the default browser, adding the URL-encoded licenseCode only
        /// when the cached license has one.
        /// </summary>
        public void LearnMore() {
            string link = "https://licensing.example";
            link += "/renew";
            if (_licenseJSON != null && JObjects.StringValue(_licenseJSON, "licenseCode") != null)
            {
                link = link + "?licenseCode=" + HttpUtility.UrlEncode(JObjects.StringValue(_licenseJSON, "licenseCode"));
            }
            Process.Start(link);
        }

        /// <summary>
        /// Brings the main form forward before handing the purchase flow to the main window
        /// controller.
        /// </summary>
        public void BuyNow()
        {
            MainForm.Shared.BringToFront();
            this._mainWindowController.BuyNow();
        }

        /// <summary>
        /// The agent is called only after the user confirms. On failure an error alert is shown and
        /// the preferences form stays open.
        /// </summary>
        public void DeactivateLicense()
        {
            AlertWindowController awc = new AlertWindowController("Deactivate this computer's Arq license?",
                "All backup activity will stop.", "Deactivate", "Cancel");
            awc.ShowModalDialog(_form, delegate(ModalResponse response)
                {
                    if (response == ModalResponse.OK)
                    {
                        FError error = null;
                        if (!ArqAgentAPI.Shared.DeactivateLicense(ref error))
                        {
                            AlertWindowController awc2 = new AlertWindowController ("Error", error.Description);
                            awc2.ShowModalDialog(_form, null);
                            return;
                        }
                        // Hidden before Close so the form disappears even while the confirmation
                        // callback is still unwinding.
                        this._form.Visible = false;
                        this._form.Close();
                    }
                });
        }

        /// <summary>
        /// Same worker-thread and loading-dialog pattern as CheckForUpdate, but the refreshed
        /// license replaces _licenseJSON on the worker thread before the callback reads it.
        /// </summary>
        public void RefreshLicense()
        {
            LoadingWindowController wc = new LoadingWindowController(_form, "Refreshing Arq license...");
            new System.Threading.Thread(delegate()
                {
                    // Let the busy window display for a while before refreshing--especially if the license is legit and no dialog will appear.
                    Thread.Sleep(5000);
                    FError myError = null;
                    // A failed refresh sets _licenseJSON to null, so the cached license is lost
                    // until the next successful refresh or ArqLicenseDidChange.
                    this._licenseJSON = ArqAgentAPI.Shared.RefreshLicense(ref myError);
                    this._form.BeginInvoke((Action)delegate() {
                        wc.HideModalDialog();
                        if (this._licenseJSON == null)
                        {
                            AlertWindowController awc = new AlertWindowController ("Error", myError.Description);
                            awc.ShowModalDialog(_form, null);
                            return;
                        }
                        // Runs only on success, so the display fields never see a null license
                        // from this path.
                        ResetLicenseFields();
                        // A non-null proComputerUUID means the refresh connected a Pro
                        // subscription, so a different confirmation message is shown.
                        if (JObjects.StringValue(_licenseJSON, "proComputerUUID") != null)
                        {
                            new AlertWindowController("Arq Pro activated", "Connected to Arq Pro subscription").ShowModalDialog(_form, null);
                            return;
                        }
                        new AlertWindowController ("Arq 7", "Arq license updated").ShowModalDialog (_form, null);
                    });
                }).Start();
            wc.ShowModalDialog();
        }

        /// <summary>
        /// Hides and closes the form, which returns control from the ShowDialog call in
        /// ShowModalDialog.
        /// </summary>
        public void Close()
        {
            _form.Visible = false;
            _form.Close();
        }

        /// <summary>
        /// Wraps the ref-error overload and turns any failure into an alert on the preferences
        /// form.
        /// </summary>
        private void SetAppPassword(string thePassword)
        {
            FError error = null;
            if (!SetAppPassword(thePassword, ref error))
            {
                AlertWindowController awc = new AlertWindowController ("Error", error.Description);
				awc.ShowModalDialog (_form, null);
                return;
            }
        }

        /// <summary>
        /// Steps run in order (agent, then BaseKeychain, then the main window controller) and each
        /// failure returns false before the later steps run. A keychain failure therefore leaves
        /// the agent already holding the new password.
        /// </summary>
        private bool SetAppPassword(string thePassword, ref FError error)
        {
            // Send it to the agent:
            if (!ArqAgentAPI.Shared.SetAppPassword(thePassword, ref error))
            {
                return false;
            }

            // Store it in the Keychain:
            BaseKeychain thisKeychain = new BaseKeychain ();
            // The password is stored as UTF-8 bytes. A null return from CreateOrUpdateItem signals
            // failure, with details in error.
            if (thisKeychain.CreateOrUpdateItem (Program.Name + " App Password", Program.Name, System.Text.Encoding.UTF8.GetBytes(thePassword), ref error) == null)
            {
                return false;
            }
            // Tell the app to load and use the new password:
            this._mainWindowController.SetAppPassword(thePassword);
            // Reached only after all three steps have succeeded.
            return true;
        }

        /// <summary>
        /// Returns false with the agent's error when settings cannot be read. Otherwise it copies
        /// the version, log level, auto-update, notify flag and group-management flag into the
        /// properties.
        /// </summary>
        private bool LoadSettings(ref FError error)
        {
            JObject json = ArqAgentAPI.Shared.Settings (ref error);
            if (json == null)
            {
                return false;
            }
            ArqVersion = JObjects.StringValue (json, "appVersion");
            int logLevel = JObjects.IntValue (json, "logLevel");
            // Uses the same DEBUG-to-index mapping as ArqAgentConfigDidChange, but through the
            // setter.
            SelectedLogLevelIndex = logLevel == (int)HSLogLevel.DEBUG ? 1 : 0;
            AutoUpdate = JObjects.BoolValue (json, "autoUpdate");
            NotifyAfterExpiration = JObjects.BoolValue (json, "notifyOfUpdatesAfterExpiration");
            bool settingsManagedByGroup = JObjects.BoolValue (json, "settingsManagedByGroup");
            SettingsEditable = !settingsManagedByGroup;
            return true;
        }

        /// <summary>
        /// One logger per class, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private int _selectedLogLevelIndex;
        private bool _autoUpdate;
        private bool _notifyAfterExpiration;
		private string _emailAddress;
		private bool _isTrial;
        private bool _isLegacyLifetime;
        private string _licenseCode;
        private string _computerIdentifier;
        private string _arqVersion;
        private string _licenseType;
        private string _freeUpdatesButtonLabel;
        private bool _hideFreeUpdatesFields;
        private string _freeUpdatesExpirationMessage;
        private Form _parentForm;
        private PreferencesForm _form;
        private MainWindowController _mainWindowController;
        private StorageLocation _arqPremiumStorageLocation;

        /// <summary>
        /// Null means no license. ResetLicenseFields, ShowModalDialog and LearnMore each check for
        /// it before reading keys.
        /// </summary>
        private JObject _licenseJSON;
        private List<StorageLocation> _storageLocations;
        /// <summary>
        /// Set on every ResetLicenseFields run, either from arq7UpdatesEndDate or as createdDate
        /// plus 365 days (31,536,000 seconds).
        /// </summary>
        private DateTime? _freeUpdatesEndDate;
        private bool _rememberAppPassword;
    }
}
