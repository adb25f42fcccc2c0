/*
 * Drives the main window of a desktop client for a local backup agent. It runs a resumable startup
 * sequence, keeps in-memory maps of backup plans, storage locations and latest backup activities,
 * and turns commands on the selected sidebar node into ArqAgentAPI.Shared calls, most of them
 * behind a confirmation dialog. Login runs on a worker thread and hands its result back to the UI
 * thread with BeginInvoke. A successful login connects the agent socket, rebuilds the sidebar from
 * one combined-info response and moves startup on. After that, AgentSocketListener callbacks patch
 * the maps and sidebar nodes, and property setters raise change events that bound views listen to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// This controller is the listener of the one AgentSocket it creates, so pushed agent events
    /// arrive here. SelectedOVN is set from the sidebar tree's AfterSelect, and most command
    /// methods act on it. When the selection is a different node type, those commands return
    /// without doing anything.
    /// </summary>
    public class MainWindowController : AgentSocketListener {
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// These are the steps of StartUp. The enum order is not the order they run in: StartUp
        /// checks LogIn, then LoadArq5Settings, CheckLicense, CheckArq7UpdatesEndDate and
        /// AcceptLicenseAgreement. A step that finishes without a dialog sets the next state, so
        /// the following block runs in the same call.
        /// </summary>
        private enum StartupState {
            LogIn,
            CheckLicense,
            CheckArq7UpdatesEndDate,
            AcceptLicenseAgreement,
            LoadArq5Settings,
            Done
        }

        /// <summary>
        /// This is the upper bound on login attempts in LoginMain. Each failed attempt is followed
        /// by a one-second pause, so a login that never succeeds gives up after about eight seconds
        /// plus the time the calls take.
        /// </summary>
        private const int MAX_TRIES = 8;
        /// <summary>
        /// This agent error code is treated as "nothing there" rather than as a failure. A missing
        /// config file, keychain item, license or SMTP password is tolerated when it carries this
        /// code.
        /// </summary>
        private const int ERROR_CODE_NOT_FOUND = -2;
        /// <summary>
        /// This agent error code means a wrong password. LoginMain stops retrying on it,
        /// LoginDidFinish then asks for the app password, and AdoptBackupSet asks for the backup
        /// set's encryption password.
        /// </summary>
        private const int ERROR_CODE_INVALID_PASSWORD = -46;
        private MainForm _mainForm;
        private StartupState _startupState;
        /// <summary>
        /// LoginMain records its last error here. LoginDidFinish reads it only when no combined
        /// info came back, so after a successful login a leftover value is never consulted.
        /// </summary>
        private FError _loginError;
        /// <summary>
        /// This is the modal progress form shown while LoginMain runs. LoginDidFinish closes it and
        /// sets the field back to null.
        /// </summary>
        private LoggingInForm _loggingInForm;
        private ActivitiesOVN _activitiesOVN;
        private JObject _appInfo;
        private ActiveBackupsOVN _activeBackupsOVN;
        private StorageLocationsOVN _storageLocationsOVN;
        private AgentSocket _agentSocket;
        /// <summary>
        /// ReconnectWebSocket hands this password to the agent socket. It starts as the remembered
        /// keychain value and is replaced by SetAppPassword or by the password typed after a failed
        /// login.
        /// </summary>
        private string _appPassword;
        private SearchResultsController _searchResultsController;
        /// <summary>
        /// ReconnectLater creates this one-shot timer. Holding it in a field keeps it referenced so
        /// it is not garbage-collected before it fires.
        /// </summary>
        private System.Threading.Timer retryTimer;
        /// <summary>
        /// This is the delay before ReconnectLater retries the socket. It is multiplied by 1000 to
        /// give the timer's due time in milliseconds, so 1 means a 1000 ms wait.
        /// </summary>
        private int retryIntervalSeconds = 1;
        /// <summary>
        /// This stays false until the socket first connects. The first AgentSocketDidConnect only
        /// sets it, because LoginDidFinish has just built the views. Every later connection is
        /// treated as a reconnect that reloads everything.
        /// </summary>
        private bool _reinitializationRequired;
        /// <summary>
        /// StorageLocationUpdatedAfterGrantAccess reads this to choose between running the OAuth
        /// storage location tests and just expanding the granted node. It is set through the public
        /// property.
        /// </summary>
        private bool _testedOAuthStorageLocations;
        private PreferencesWindowController _preferencesWindowController;
        private bool _importedArq5SettingsSuccessfully;
        private bool _dualStackCheckBoxVisible;
        private bool _dualStackChecked;
        
        public bool TestedOAuthStorageLocations { 
            get {
                return _testedOAuthStorageLocations;
            }
            set {
                _testedOAuthStorageLocations = value;
            }
        }

        /// <summary>
        /// The setter raises ImportedArq5SettingsSuccessfullyChanged only when the value actually
        /// changes. StartUp reassigns it from the config on every pass, and repeated equal values
        /// do not notify listeners again.
        /// </summary>
        public bool ImportedArq5SettingsSuccessfully {
            get {
                return _importedArq5SettingsSuccessfully;
            }
            set {
                if(_importedArq5SettingsSuccessfully != value) {
                    _importedArq5SettingsSuccessfully = value;
                    ImportedArq5SettingsSuccessfullyChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The checkbox is visible only for a selected storage location whose hostname AWSRegion
        /// recognises. The SelectedOVN setter recomputes this on every selection change.
        /// </summary>
        public bool DualStackCheckBoxVisible {
            get {
                return _dualStackCheckBoxVisible;
            }
            set {
                if (value != _dualStackCheckBoxVisible) {
                    _dualStackCheckBoxVisible = value;
                    DualStackCheckBoxVisibleChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The setter asks the agent to switch the selected storage location's hostname before it
        /// stores the value. If the agent refuses, the error is shown and DualStackCheckedChanged
        /// is still raised with the old value kept, so a bound checkbox can read the property and
        /// revert. SelectedStorageLocation() is used without a null check, so the setter expects a
        /// storage location node to be selected.
        /// </summary>
        public bool DualStackChecked {
            get {
                return _dualStackChecked;
            }
            set {
                if (value != _dualStackChecked) {
                    FError myError = null;
                    if (!ArqAgentAPI.Shared.SetDualStackHostnameForStorageLocationDbId(value, SelectedStorageLocation().DbId.Value, ref myError)) {
                        ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                        DualStackCheckedChanged(this, new EventArgs());
                        return;
                    }
                    _dualStackChecked = value;
                    DualStackCheckedChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check even
        /// before any view subscribes.
        /// </summary>
        public event EventHandler ImportedArq5SettingsSuccessfullyChanged = new EventHandler(delegate (object a, EventArgs b) { });
        public event EventHandler DualStackCheckBoxVisibleChanged = new EventHandler(delegate (object a, EventArgs b) { });        
        public event EventHandler DualStackCheckedChanged = new EventHandler(delegate (object a, EventArgs b) { });
        public event EventHandler SelectedOVNChanged = new EventHandler(delegate (object a, EventArgs b) { });
        public event EventHandler RestoreOnlyModeChanged = new EventHandler(delegate (object a, EventArgs b) { });
        private OutlineViewNode _selectedOVN;
        /// <summary>
        /// Assigning the current node again does nothing. On a change, the stored size of a
        /// selected backup plan is fetched before SelectedOVNChanged fires, so listeners redraw
        /// with fresh numbers. The last-backup time is loaded afterwards and reports through its
        /// own BackupPlanLastBackupChanged event.
        /// </summary>
        public OutlineViewNode SelectedOVN {
            get {
                return _selectedOVN;
            }
            set {
                if (value != _selectedOVN) {
                    _selectedOVN = value;

                    if (_selectedOVN != null && _selectedOVN is ActiveBackupOVN) {
                        this.LoadStoredSizeForBackupPlan((_selectedOVN as ActiveBackupOVN).BackupPlan);
                    }

                    SelectedOVNChanged(this, new EventArgs());

                    if (_selectedOVN != null && _selectedOVN is ActiveBackupOVN) {
                        ActiveBackupOVN aBovn = _selectedOVN as ActiveBackupOVN;
                        LoadLastBackupTimeForBackupPlan(aBovn.BackupPlan);
                    }

                    // The dual-stack checkbox applies only when a storage location is selected and
                    // its hostname maps to an AWS region. Any other selection, including none,
                    // hides it.
                    DualStackCheckBoxVisible = SelectedStorageLocation() != null && AWSRegion.GetAWSRegionWithHostname(SelectedStorageLocation().Hostname) != null;
                    // The checked state is written to the field, not the property, because the
                    // property setter would ask the agent to change the hostname; the event is
                    // raised by hand instead. A hostname containing ".dualstack." shows as
                    // checked, and any other hostname shows as unchecked.
                    _dualStackChecked = SelectedStorageLocation() != null && SelectedStorageLocation().Hostname != null && SelectedStorageLocation().Hostname.Contains(".dualstack."); 
                    DualStackCheckedChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Backup plans are keyed by PlanDbId. InitializeViewsFromCombinedInfo replaces the whole
        /// dictionary. Socket events and PerformIgnoreForActivityErrors overwrite single entries
        /// with the newest copy.
        /// </summary>
        public Dictionary<long, BackupPlan> BackupPlansByDbId { get; set; }
        private bool _restoreOnlyMode;
        public bool RestoreOnlyMode { 
            get {
                return _restoreOnlyMode;
            } 
            set {
                if (_restoreOnlyMode != value) {
                    _restoreOnlyMode = value;
                    RestoreOnlyModeChanged(this, new EventArgs());
                }
            }
        }
        /// <summary>
        /// This holds the most recent backup Activity for each plan. An entry with a null
        /// FinishedDateUtc means that plan is running; the command methods use this to refuse, and
        /// StartStopSelectedBackupPlan uses it to stop instead of start. The dictionary is cleared
        /// in place, not replaced, because the same instance is handed to the active-backups node.
        /// </summary>
        public Dictionary<long, Activity> LatestBackupActivityByPlanDbId { get; set; }
        /// <summary>
        /// Storage locations are keyed by DbId. Several methods index this dictionary directly with
        /// a plan's StorageLocationDbId, so they expect that plan's location to be present.
        /// </summary>
        public Dictionary<long, StorageLocation> StorageLocationsById { get; set; }

        private string _backupPlanLastBackup = "";
        public event EventHandler BackupPlanLastBackupChanged = new EventHandler(delegate (object a, EventArgs b) { });
        /// <summary>
        /// This is the text shown for the selected plan's last backup: a local short date and time,
        /// or "--" when unknown. It starts empty, and the event fires only when the text changes.
        /// </summary>
        public string BackupPlanLastBackup {
            get {
                return _backupPlanLastBackup;
            }
            set {
                if (!_backupPlanLastBackup.Equals(value)) {
                    _backupPlanLastBackup = value;
                    BackupPlanLastBackupChanged(this, new EventArgs());
                }
            }
        }

        public event EventHandler ArqLicenseJSONChanged = new EventHandler(delegate (object a, EventArgs b) { });

        private JObject _arqLicenseJSON;

        /// <summary>
        /// Unlike the other properties, this setter raises its event on every assignment, even when
        /// the same object or null is assigned again.
        /// </summary>
        public JObject ArqLicenseJSON {
            get {
                return _arqLicenseJSON;
            }
            set {
                _arqLicenseJSON = value;
                ArqLicenseJSONChanged(this, new EventArgs());
            }
        }

        public event EventHandler ShowResultsChanged = new EventHandler(delegate (object a, EventArgs b) { });
        private bool _showResults;

        /// <summary>
        /// Search sets ShowResults and Searching before the search starts, and CancelSearch clears
        /// both, so the results view appears before any results arrive.
        /// </summary>
        public bool ShowResults {
            get {
                return _showResults;
            }
            set {
                if (_showResults != value) {
                    _showResults = value;
                    ShowResultsChanged(this, new EventArgs());
                }
            }
        }

        public event EventHandler SearchingChanged = new EventHandler(delegate (object a, EventArgs b) { });
        private bool _searching;

        public bool Searching {
            get {
                return _searching;
            }
            set {
                if (_searching != value) {
                    _searching = value;
                    SearchingChanged(this, new EventArgs());
                }
            }
        }

        public event EventHandler BackupPlanWasModified = new EventHandler(delegate (object a, EventArgs b) { });
        public event EventHandler StorageLocationWasModified = new EventHandler(delegate (object a, EventArgs b) { });

        /// <summary>
        /// Collaborators are built before anything can call back. The remembered app password
        /// reaches ArqAgentAPI.Shared before the socket exists, and the socket's listener is set to
        /// this controller. StartUp runs last, in LogIn state, once every field it touches has been
        /// assigned.
        /// </summary>
        public MainWindowController(MainForm theMainForm, SearchResultsControl theSearchResultsControl) {
            _searchResultsController = new SearchResultsController(this, theSearchResultsControl);
            BackupPlansByDbId = new Dictionary<long, BackupPlan>();
            _mainForm = theMainForm;
            _activeBackupsOVN = new ActiveBackupsOVN(this, _mainForm.SourceTreeView);
            _storageLocationsOVN = new StorageLocationsOVN(this);
            _activitiesOVN = new ActivitiesOVN(this);
            StorageLocationsById = new Dictionary<long, StorageLocation>();
            LatestBackupActivityByPlanDbId = new Dictionary<long, Activity>();
            _appPassword = RememberedAppPassword();
            ArqAgentAPI.Shared.SetPassword(_appPassword);
            _agentSocket = new AgentSocket(_mainForm);
            _agentSocket.Listener = this;
            // Tree selection is the way the UI sets SelectedOVN. Selecting a node runs that setter
            // with all its side effects.
            _mainForm.SourceTreeView.AfterSelect += delegate (object a, TreeViewEventArgs b) {
                SourceTreeViewSelectionDidChange();
            };
            _preferencesWindowController = new PreferencesWindowController(_mainForm, this);
            _startupState = StartupState.LogIn;
            StartUp();
        }

        /// <summary>
        /// This only changes the password that the next ReconnectWebSocket will use. It neither
        /// reconnects nor passes the password to ArqAgentAPI.Shared.
        /// </summary>
        public void SetAppPassword(string theAppPassword) {
            _appPassword = theAppPassword;
        }

        /// <summary>
        /// Returns the app password saved in the keychain. It falls back to a fixed default string
        /// when the config cannot be loaded, when remembering is off, or when there is no keychain
        /// item. A missing item is silent; any other keychain error is logged and still falls back.
        /// The stored bytes are decoded as UTF-8, which matches how LoginMain writes them.
        /// </summary>
        private string RememberedAppPassword() {
            FError myError = null;
            ArqConfig arqConfig = ArqConfig.NewFromFile(ref myError);
            if (arqConfig == null) {
                return "password";
            }
            if (!arqConfig.RememberAppPassword) {
                return "password";
            }

            BaseKeychain keychain = new BaseKeychain();
            KeychainItem keychainItem = keychain.GetExistingItemWithLabelAndAccount(Program.Name + " App Password", Program.Name, ref myError);
            if (keychainItem == null) {
                if (myError.Code != ERROR_CODE_NOT_FOUND) {
                    log.Error("error reading app password from keychain: " + myError.Description);
                }
                return "password";
            }
            return Encoding.UTF8.GetString(keychainItem.PasswordData);
        }
        
        /// <summary>
        /// This is a resumable startup driver. It reloads the config on every call, then runs the
        /// block for the current _startupState. A block that needs the user shows a dialog and
        /// returns; the dialog's completion handler sets the next state and calls StartUp again.
        /// The method can therefore run many times before it reaches Done.
        /// </summary>
        public void StartUp() {
            FError error = null;

            ArqConfig arqConfig = ArqConfig.NewFromFile(ref error);
            if (arqConfig == null) {
                // A missing config file is normal on first run, so a default one is created and
                // saved. Any other load error, or a failed save, shows an alert and leaves startup
                // where it is.
                if (error.Code != ERROR_CODE_NOT_FOUND) {
                    new AlertWindowController("Error loading configuration file", error.Description).ShowModalDialog(_mainForm);
                    return;
                } else {
                    arqConfig = ArqConfig.NewWithDefaults();
                    if (!arqConfig.Save(ref error)) {
                        new AlertWindowController("Error", error.Description).ShowModalDialog(_mainForm);
                        return;
                    }
                }
            }

            ImportedArq5SettingsSuccessfully = arqConfig.ImportedArq5SettingsSuccessfully;

            /*
             * STARTUP_LOGIN
             */
            if (_startupState == StartupState.LogIn) {
                log.Debug("startup: logging in");

                // The progress form is shown through BeginInvoke before the worker starts, so its
                // show request is queued ahead of LoginDidFinish's. LoginDidFinish therefore finds
                // _loggingInForm already set when it comes to close it.
                _mainForm.BeginInvoke((Action)delegate {
                    _loggingInForm = new LoggingInForm();
                    _loggingInForm.ShowDialog(_mainForm);
                });

                // Login runs on its own thread because LoginMain blocks while it retries and
                // sleeps; it reports back through BeginInvoke. The LogIn block leaves the state
                // unchanged, so none of the later blocks run in this call.
                Thread thread = new Thread(delegate () {
                    LoginMain();
                });
                thread.Start();
            }

            /*
             * STARTUP_LOAD_ARQ5_SETTINGS
             */
            if (_startupState == StartupState.LoadArq5Settings) {
                // The settings import is tried only while no license is known, only if it has not
                // already been imported automatically, and only if the old application-support
                // folder exists. When it runs, ImportArq5Settings resumes startup at CheckLicense
                // after it finishes.
                if (this.ArqLicenseJSON == null) {
                    log.Debug("startup: load Arq 5 settings");
                    if (!arqConfig.AutoImportedArq5Settings && FileManager.SharedFileManager.ItemExistsAtPath(ArqConstants.Shared.Arq5ApplicationSupportDir)) {
                        this.ImportArq5Settings(true);
                        return;
                    }
                }
                _startupState = StartupState.CheckLicense;
            }

            /*
             * STARTUP_CHECK_LICENSE
             */
            if (_startupState == StartupState.CheckLicense) {
                log.Debug("startup: check license");
                bool expired = false;
                if (this.ArqLicenseJSON != null) {
                    // A license counts as expired only when isTrial is true and expirationTime is
                    // either missing or earlier than now, both measured in seconds since 1970. For
                    // example, isTrial true, expirationTime 1000 and now 2000 gives expired. A
                    // non-trial license is never expired here.
                    double timeIntervalNow = Dates.TimeIntervalSince1970(System.DateTime.UtcNow);
                    double? expirationTime = JObjects.DoubleValueOrNull(ArqLicenseJSON, "expirationTime");
                    expired = JObjects.BoolValue(ArqLicenseJSON, "isTrial") && (!expirationTime.HasValue || (expirationTime.Value < timeIntervalNow));
                }

                string licenseType = null;
                bool isLegacyLifetime = false;
                if (ArqLicenseJSON != null) {
                    licenseType = JObjects.StringValue(ArqLicenseJSON, "licenseType");
                    isLegacyLifetime = JObjects.BoolValue(ArqLicenseJSON, "isLegacyLifetime");
                }

                // The license window opens unless restore-only mode is on or the license is a
                // legacy lifetime one. Even then it opens only when licenseType is missing or is
                // an expired "arq6"; any other licenseType proceeds even if expired. After the
                // window closes, startup reruns from LoadArq5Settings, so the import and license
                // checks repeat with the new license.
                if (RestoreOnlyMode == false && isLegacyLifetime == false && (licenseType == null || (licenseType.Equals("arq6") && expired))) {
                    ConfigureLicenseWindowController wc = new ConfigureLicenseWindowController(_mainForm, new List<StorageLocation>(StorageLocationsById.Values), this.ArqLicenseJSON, expired);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {
                        if (wc.ArqLicenseJSON != null) {
                            ArqLicenseJSON = wc.ArqLicenseJSON;
                        }
                        // RestoreOnlyMode is copied whatever the response was. Once it is true,
                        // the next pass skips the license window.
                        RestoreOnlyMode = wc.RestoreOnlyMode;
                        _startupState = StartupState.LoadArq5Settings;
                        StartUp();
                    });
                    return;
                } else {
                    _startupState = StartupState.CheckArq7UpdatesEndDate;
                }
            }

            /*
             * STARTUP_CHECK_ARQ7_UPDATES_END_DATE
             */
            if (_startupState == StartupState.CheckArq7UpdatesEndDate) {
                // This step does no work here and just advances to the next one.
                _startupState = StartupState.AcceptLicenseAgreement;
            }

            /*
             * STARTUP_ACCEPT_LICENSE_AGREEMENT
             */
            if (_startupState == StartupState.AcceptLicenseAgreement) {
                // The agreement is shown until it has been accepted once, and cancelling exits the
                // process. If saving fails after acceptance, an alert is shown and the state is
                // not advanced, so any later StartUp asks again.
                if (!arqConfig.AcceptedLicenseAgreementV5) {
                    AcceptWindowController wc = new AcceptWindowController(_mainForm);
                    wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
                        if (response == ModalResponse.CANCEL) {
                            System.Environment.Exit(0);
                        }
                        arqConfig.AcceptedLicenseAgreementV5 = true;
                        if (!arqConfig.Save(ref error)) {
                            new AlertWindowController("Error saving configuration file", error.Description).ShowModalDialog(_mainForm);
                            return;
                        }
                        _startupState = StartupState.Done;
                        StartUp();
                    });
                    return;
                }
                _startupState = StartupState.Done;
            }
        }

        /// <summary>
        /// The old settings are loaded through the agent on a worker thread while a loading window
        /// is shown. The result is posted back with BeginInvoke, which hides the window and then
        /// handles the response on the UI thread. isAuto marks an import started by StartUp: it
        /// records AutoImportedArq5Settings and suppresses the success message.
        /// </summary>
        public void ImportArq5Settings(bool isAuto) {
            LoadingWindowController wc = new LoadingWindowController(MainForm.Shared, "Loading Arq 5 settings...");
            new Thread(delegate () {
                FError error = null;
                JObject response = ArqAgentAPI.Shared.LoadArq5Settings(ref error);
                MainForm.Shared.BeginInvoke((Action)delegate () {
                    wc.HideModalDialog();
                    if (response == null) {
                        new AlertWindowController("Error", error.Description).ShowModalDialog(MainForm.Shared);
                        return;
                    }

                    // A non-empty errors array aborts the import, and its strings are joined with
                    // CRLF into one alert, so ["a", "b"] shows a and b on two lines. An empty
                    // array counts as success.
                    if (response["errors"] != null) {
                        JArray errorsJSON = response["errors"] as JArray;
                        if (errorsJSON.Count > 0) {
                            string errorMessage = "";
                            foreach (JToken errorJSON in errorsJSON) {
                                string errorText = (string)errorJSON;
                                if (errorMessage.Length > 0) {
                                    errorMessage += "\r\n";
                                }
                                errorMessage += errorText;
                            }
                            new AlertWindowController("Error", errorMessage).ShowModalDialog(MainForm.Shared);
                            return;
                        }
                    }

                    // A license carried by the import replaces the current one before startup
                    // checks the license again.
                    if (response["arqLicense"] != null) {
                        ArqLicenseJSON = response["arqLicense"] as JObject;
                    }

                    // The config flags are written only after a successful import. If the config
                    // cannot be loaded or saved, this is only logged and the import still counts
                    // as done.
                    ArqConfig arqConfig = ArqConfig.NewFromFile(ref error);
                    if (arqConfig == null) {
                        log.Debug("error loading config file: " + error.Description);
                    } else {
                        if (isAuto) {
                            arqConfig.AutoImportedArq5Settings = true;
                        }
                        arqConfig.ImportedArq5SettingsSuccessfully = true;
                        if (!arqConfig.Save(ref error)) {
                            log.Debug("error saving config file: " + error.Description);
                        }
                    }

                    if (!isAuto) {
                        MessageBox.Show(MainForm.Shared, "Arq 5 settings were imported successfully.", "Arq 5 Settings");
                    }

                    // Both automatic and manual imports resume startup at CheckLicense, so a
                    // manual import also reruns the license and agreement checks.
                    _startupState = StartupState.CheckLicense;
                    StartUp();
                });

            }).Start();
            // The worker's posted callback runs on this same UI thread, so it cannot hide the
            // loading window before this call has shown it.
            wc.ShowModalDialog();
        }

        public void SendAgentLogToSupport() {
            // Any answer other than OK, including closing the box, cancels the send.
            if (MessageBox.Show(MainForm.Shared, "Please only send your agent log when directed to do so by Arq support.", "Send Agent Log to Support", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK) {
                return;
            }

            SendAgentLogWindowController wc = new SendAgentLogWindowController(MainForm.Shared);
            wc.ShowModalWindow();
        }

        public void ViewCacheStatistics() {
            // The license's emailAddress is passed when a license is loaded; otherwise the window
            // gets null.
            string emailAddress = _arqLicenseJSON != null ? JObjects.StringValue(_arqLicenseJSON, "emailAddress") : null;
            CacheUsageWindowController wc = new CacheUsageWindowController(MainForm.Shared, emailAddress);
            wc.ShowModalWindow();
        }

        /// <summary>
        /// There are two paths. A licenseType of "arqpremium" opens the convert-to-paid page in the
        /// default browser and shows a polling window. Any other license opens the purchase page
        /// and then the license code window, so the bought code can be entered.
        /// </summary>
        public void BuyNow() {
            string baseURL = "https://cloud.vendor.example";
            if (JObjects.StringValue(_arqLicenseJSON, "licenseType") != null && JObjects.StringValue(_arqLicenseJSON, "licenseType").Equals("arqpremium")) {
                Process.Start(baseURL + "/premiumaccount/showConvertToPaid");

                PollArqPremiumWindowController pwc = new PollArqPremiumWindowController(this);
                pwc.ShowModalDialog();

                return;
            }

            string url = baseURL + "/purchase/arq7";

            FError error = null;
            // Reading the old license is best effort. A failure is logged, and the purchase page
            // opens without a license key.
            JObject arq5License = ArqAgentAPI.Shared.Arq5License(ref error);
            if (arq5License == null) {
                log.Error("failed to read Arq 5 license info if any: " + error.Description);
            }
            // The key is escaped with Uri.EscapeDataString so that characters such as '+', '/' or
            // '=' stay part of a single query value.
            if (arq5License != null && JObjects.StringValue(arq5License, "licenseKey") != null) {
                url = url + "?arq5LicenseKey=" + Uri.EscapeDataString(JObjects.StringValue(arq5License, "licenseKey"));
            }

            Process.Start(url);
            EnterLicenseCode();
        }

        /// <summary>
        /// The window gets a snapshot list of every storage location in StorageLocationsById,
        /// whether active or not.
        /// </summary>
        public void EnterLicenseCode() {
            List<StorageLocation> storageLocations = new List<StorageLocation>(StorageLocationsById.Values);
            EnterLicenseCodeWindowController wc = new EnterLicenseCodeWindowController(MainForm.Shared, storageLocations);
            wc.ShowModalWindow();
        }

        /// <summary>
        /// Only active storage locations are offered, sorted by DbId in ascending order so the list
        /// order is stable: DbIds 7, 2 and 5 are listed as 2, 5, 7.
        /// </summary>
        public void NewBackupPlan() {
            List<StorageLocation> storageLocations = new List<StorageLocation>();
            foreach (StorageLocation storageLocation in StorageLocationsById.Values) {
                if (storageLocation.Active) {
                    storageLocations.Add(storageLocation);
                }
            }
            storageLocations.Sort((StorageLocation a, StorageLocation b) => a.DbId.Value.CompareTo(b.DbId.Value));

            CreateBackupPlanWindowController wc = new CreateBackupPlanWindowController(_mainForm, ArqLicenseJSON, storageLocations);
            wc.ShowModalWindow();
        }

        public void NewStorageLocation() {
            AddStorageLocationWindowController wc = new AddStorageLocationWindowController(_mainForm);
            // The completion handler does nothing, so this method leaves the controller's maps
            // untouched.
            wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse theResponse, StorageLocation theStorageLocation) {
            });
        }

        /// <summary>
        /// Refuses while the plan's latest backup activity has no finish time, then asks for
        /// confirmation and starts a plain backup with all three boolean flags false. The agent
        /// call runs inside the dialog callback, only after the user picks Continue.
        /// </summary>
        public void BackUpNow() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN bovn = this.SelectedOVN as ActiveBackupOVN;
                if (LatestBackupActivityByPlanDbId.ContainsKey(bovn.BackupPlan.PlanDbId.Value)) {
                    if (LatestBackupActivityByPlanDbId[bovn.BackupPlan.PlanDbId.Value].FinishedDateUtc == null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Backup plan in progress", "Already backing up.");
                        return;
                    }
                }

                AlertWindowController wc = new AlertWindowController("Back up now?", "Arq will start immediately.", "Continue", "Cancel");
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.StartBackupPlanWithDbId(bovn.BackupPlan.PlanDbId.Value, false, false, false, ref myError)) {
                            this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Uses the same guard and confirmation flow as BackUpNow, but sets the first boolean of
        /// StartBackupPlanWithDbId, which no other method here sets.
        /// </summary>
        public void BackUpAndValidateNow() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN bovn = this.SelectedOVN as ActiveBackupOVN;
                if (LatestBackupActivityByPlanDbId.ContainsKey(bovn.BackupPlan.PlanDbId.Value)) {
                    if (LatestBackupActivityByPlanDbId[bovn.BackupPlan.PlanDbId.Value].FinishedDateUtc == null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Backup plan in progress", "Please stop the backup activity before validating backup data.");
                        return;
                    }
                }

                AlertWindowController wc = new AlertWindowController("Back up and validate now?", "Arq will create a new backup record and also verify that the contents of already-uploaded objects for the backup record are correct. This process will include a significant mount of data transfer from your storage location and may increase costs.", "Continue", "Cancel");
                wc.SetSize(400, 180);
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.StartBackupPlanWithDbId(bovn.BackupPlan.PlanDbId.Value, true, false, false, ref myError)) {
                            this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Clearing a plan's cache is refused while its backup runs. The agent call happens only
        /// after Continue.
        /// </summary>
        public void ClearBackupPlanCache() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN bovn = this.SelectedOVN as ActiveBackupOVN;

                if (LatestBackupActivityByPlanDbId.ContainsKey(bovn.BackupPlan.PlanDbId.Value)) {
                    if (LatestBackupActivityByPlanDbId[bovn.BackupPlan.PlanDbId.Value].FinishedDateUtc == null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Backup plan in progress", "Please stop the backup activity before clearing the cache.");
                        return;
                    }
                }

                AlertWindowController wc = new AlertWindowController("Clear cache?", "Arq will delete its cached information about the backup set. At the next backup time Arq will retrieve object lists and backup record metadata from the storage location. This process will include a significant amount of data transfer from your storage location.", "Continue", "Cancel");
                wc.SetSize(400, 180);
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.ClearCacheForBackupPlanWithDbId(bovn.BackupPlan.PlanDbId.Value, ref myError)) {
                            this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Starts the plan with only the second boolean of StartBackupPlanWithDbId set, after the
        /// same running-backup guard and confirmation.
        /// </summary>
        public void ApplyRetentionSettings() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN bovn = this.SelectedOVN as ActiveBackupOVN;

                if (LatestBackupActivityByPlanDbId.ContainsKey(bovn.BackupPlan.PlanDbId.Value)) {
                    if (LatestBackupActivityByPlanDbId[bovn.BackupPlan.PlanDbId.Value].FinishedDateUtc == null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Backup plan in progress", "Please stop the backup activity before applying retention rules.");
                        return;
                    }
                }

                AlertWindowController wc = new AlertWindowController("Apply retention rules now?", "Arq will apply the settings in the Retention tab of your backup plan and then permanently delete all objects from the storage location that are no longer referenced by any backup record.", "Continue", "Cancel");
                wc.SetSize(300, 180);
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.StartBackupPlanWithDbId(bovn.BackupPlan.PlanDbId.Value, false, true, false, ref myError)) {
                            this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Starts the plan with only the third boolean set; ApplyRetentionSettings, by contrast,
        /// sets the second.
        /// </summary>
        public void RemoveUnreferencedData() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN bovn = this.SelectedOVN as ActiveBackupOVN;
                if (LatestBackupActivityByPlanDbId.ContainsKey(bovn.BackupPlan.PlanDbId.Value)) {
                    if (LatestBackupActivityByPlanDbId[bovn.BackupPlan.PlanDbId.Value].FinishedDateUtc == null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Backup plan in progress", "Please stop the backup activity before removing unreferenced data.");
                        return;
                    }
                }
                AlertWindowController wc = new AlertWindowController("Remove unreferenced data now?", "Arq will delete all objects from the storage location that are no longer referenced by any backup record.", "Continue", "Cancel");
                wc.SetSize(300, 180);
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.StartBackupPlanWithDbId(bovn.BackupPlan.PlanDbId.Value, false, false, true, ref myError)) {
                            this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                    }
                });
            }
        }

        public void AdoptSelectedBackupSet() {
            if (this.SelectedOVN != null && this.SelectedOVN is BackupSetOVN) {
                BackupSetOVN bsovn = this.SelectedOVN as BackupSetOVN;
                StorageLocation sl = bsovn.StorageLocation;
                string planUUID = bsovn.BackupSetUUID;
                // Adopting is refused when an active plan already uses the same backup set UUID on
                // the same storage location. Otherwise the first attempt goes out with no
                // encryption password.
                if (_activeBackupsOVN.BackupPlanWithUUID(planUUID, sl.DbId.Value) != null) {
                    new AlertWindowController("Already active", "Arq is already using this backup set").ShowModalDialog(MainForm.Shared);
                    return;
                }
                AlertWindowController wc = new AlertWindowController("Adopt this backup set?", "Arq will reuse the data and settings. To avoid corruption, please ensure no other computer is using this backup set.", "Adopt", "Cancel");
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        AdoptBackupSet(sl, planUUID, null);
                    }
                });
            }
        }

        /// <summary>
        /// Retries itself with the password typed into the encryption password window for as long
        /// as the agent answers ERROR_CODE_INVALID_PASSWORD and the user presses OK. Cancelling
        /// ends quietly, and any other error is shown once. Success needs no UI update here.
        /// </summary>
        private void AdoptBackupSet(StorageLocation theSL, string thePlanUUID, string theEncryptionPassword) {
            FError myError = null;
            if (!ArqAgentAPI.Shared.AdoptBackupSet(theSL.DbId.Value, thePlanUUID, theEncryptionPassword, ref myError)) {
                if (myError.Code == ERROR_CODE_INVALID_PASSWORD) {
                    EnterEncryptionPasswordWindowController wc = new EnterEncryptionPasswordWindowController(MainForm.Shared);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse theResponse) {
                        if (theResponse == ModalResponse.OK) {
                            AdoptBackupSet(theSL, thePlanUUID, wc.EncryptionPassword);
                        }
                    });
                    return;
                }
                new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
            }
        }

        /// <summary>
        /// Two guards run before the confirmation. Data on a managed storage location cannot be
        /// deleted here, and a set used by an active plan with the same PlanUUID and storage
        /// location DbId must be removed as a plan first. Inactive plans with the same UUID do not
        /// block deletion.
        /// </summary>
        public void DeleteSelectedBackupSet() {
            if (this.SelectedOVN != null && this.SelectedOVN is BackupSetOVN) {
                BackupSetOVN bsovn = this.SelectedOVN as BackupSetOVN;
                string backupSetUUID = bsovn.BackupSetUUID;
                long storageLocationDbId = bsovn.StorageLocation.DbId.Value;

                if (bsovn.StorageLocation.Managed) {
                    new AlertWindowController("Managed storage location", "This data belongs to a managed storage location and cannot be deleted here.").ShowModalDialog(MainForm.Shared);
                    return;
                }

                foreach (BackupPlan backupPlan in BackupPlansByDbId.Values) {
                    if (backupPlan.Active) {
                        if (backupPlan.PlanUUID.Equals(backupSetUUID)) {
                            if (backupPlan.StorageLocationDbId.Value == storageLocationDbId) {
                                new AlertWindowController("Backup set is in use", "Arq is currently using this backup set. Select it under 'Backup' and click the Remove button.").ShowModalDialog(MainForm.Shared);
                                return;
                            }
                        }
                    }
                }

                AlertWindowController wc = new AlertWindowController("Delete this backup set?", "The data will be permanently deleted from " + bsovn.StorageLocation.Name + ". This CANNOT BE UNDONE.\nPlease ensure no other computer is using this backup set.", "Delete", "Cancel");
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        // The agent returns the deletion as an Activity. It is added to the
                        // activities node, the set is removed from the storage location tree and
                        // the selection is cleared. The activity is then selected on a later
                        // message-loop pass through BeginInvoke, after this dialog callback has
                        // returned.
                        Activity activity = ArqAgentAPI.Shared.DeleteBackupSet(backupSetUUID, storageLocationDbId, ref myError);
                        if (activity == null) {
                            new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                            return;
                        }

                        _activitiesOVN.ActivityDidUpdate(activity);
                        _storageLocationsOVN.BackupSetWasDeleted(backupSetUUID, bsovn.StorageLocation);
                        this.SelectedOVN = null;
                        _mainForm.BeginInvoke((Action)delegate () {
                            this.SelectActivity(activity);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Unlike deletion, recovery has no managed or in-use guard. The recover activity is shown
        /// once it starts, and AgentSocketActivityDidUpdate refreshes the set when that activity
        /// finishes.
        /// </summary>
        public void RecoverSelectedBackupSet() {
            if (this.SelectedOVN != null && this.SelectedOVN is BackupSetOVN) {
                BackupSetOVN bsovn = this.SelectedOVN as BackupSetOVN;
                string backupSetUUID = bsovn.BackupSetUUID;
                long storageLocationDbId = bsovn.StorageLocation.DbId.Value;

                AlertWindowController wc = new AlertWindowController("Recover this backup set?", "Arq will scan this backup set and attempt to recover all objects that are recoverable.", "Recover", "Cancel");
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        Activity activity = ArqAgentAPI.Shared.RecoverDeletedBackupSet(backupSetUUID, storageLocationDbId, ref myError);
                        if (activity == null) {
                            new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                            return;
                        }

                        _activitiesOVN.ActivityDidUpdate(activity);
                        _mainForm.BeginInvoke((Action)delegate () {
                            this.SelectActivity(activity);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Two dialogs are chained: a confirmation, then a destination folder choice. The download
        /// activity starts only if both are answered with OK, and it is then selected like the
        /// other backup set activities.
        /// </summary>
        public void DownloadSelectedBackupSet() {
            if (this.SelectedOVN != null && this.SelectedOVN is BackupSetOVN) {
                BackupSetOVN bsovn = this.SelectedOVN as BackupSetOVN;
                string backupSetUUID = bsovn.BackupSetUUID;
                long storageLocationDbId = bsovn.StorageLocation.DbId.Value;

                AlertWindowController wc = new AlertWindowController("Download entire backup set?", "All of the data for this backup set will be downloaded to your computer.", "Continue", "Cancel");
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        SelectFolderWindowController sfwc = new SelectFolderWindowController(_mainForm, false, "OK");
                        sfwc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse sfwcResponse) {
                            if (sfwcResponse == ModalResponse.OK) {
                                FolderNode destFolderNode = sfwc.SelectedFolderNode;
                                FError myError = null;
                                Activity activity = ArqAgentAPI.Shared.DownloadBackupSet(storageLocationDbId, backupSetUUID, destFolderNode, ref myError);
                                if (activity == null) {
                                    new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                                    return;
                                }

                                _activitiesOVN.ActivityDidUpdate(activity);
                                _mainForm.BeginInvoke((Action)delegate () {
                                    this.SelectActivity(activity);
                                });
                            }
                        });
                    }
                });
            }
        }

        /// <summary>
        /// For ProviderType.ARQ_PREMIUM, one agent call returns the size and it is shown in an
        /// alert. Other providers open a window that computes the size. A failed call shows a size
        /// of 0 with no date, because the error is not reported.
        /// </summary>
        public void CalculateStoredSize() {
            if (SelectedOVN != null && SelectedOVN is BackupSetOVN) {
                BackupSetOVN bsovn = SelectedOVN as BackupSetOVN;
                if (bsovn.StorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                    FError myError = null;
                    JObject arqPremiumStoredSizeJSON = ArqAgentAPI.Shared.ArqPremiumStoredSize(bsovn.BackupSetUUID, ref myError);
                    long totalStoredSize = 0;
                    if (arqPremiumStoredSizeJSON != null) {
                        totalStoredSize = arqPremiumStoredSizeJSON.Value<long>("totalStoredSize");
                    }
                    JToken dateUpdatedJToken = arqPremiumStoredSizeJSON != null ? arqPremiumStoredSizeJSON["dateUpdated"] : null;
                    string text = "Total stored size: " + ByteSize.GetDescriptionForSize((ulong)totalStoredSize);
                    // The update time is added only when dateUpdated was parsed as a JSON date. It
                    // is converted to local time and printed with the short "g" date/time pattern.
                    if (dateUpdatedJToken != null && dateUpdatedJToken.Type == JTokenType.Date) {
                        text += "\nLast updated: " + ((DateTime)dateUpdatedJToken).ToLocalTime().ToString("g");
                    }

                    new AlertWindowController(bsovn.BackupName, text).ShowModalDialog(MainForm.Shared);
                    return;
                }

                CalculateBackupSetSizeWindowController wc = new CalculateBackupSetSizeWindowController(MainForm.Shared, bsovn.StorageLocation, bsovn.BackupSetUUID);
                wc.ShowModalWindow();
            }
        }

        public void ShowPreferences() {
            // The preferences window gets a fresh list of storage locations every time before it
            // is shown, so it sees locations added since it was last opened.
            _preferencesWindowController.SetStorageLocations(new List<StorageLocation>(StorageLocationsById.Values));
            _preferencesWindowController.ShowModalDialog();
        }

        public void ShowNetworkVolumes() {
            FError myError = null;
            JArray volumeListJSON = ArqAgentAPI.Shared.NetworkVolumes(ref myError);
            if (volumeListJSON == null) {
                new AlertWindowController("Error", myError.Description).ShowModalDialog(_mainForm);
                return;
            }
            List<Dictionary<string, object>> volumes = null;
            try {
                // Each JSON volume object becomes a string-keyed dictionary. If the data cannot be
                // converted, the converter's message is shown instead of opening the window.
                volumes = volumeListJSON.ToObject<List<Dictionary<string, object>>>();
            } catch (Exception ex) {
                new AlertWindowController("Error parsing network volume data", ex.Message).ShowModalDialog(_mainForm);
                return;
            }

            NetworkVolumesWindowController wc = new NetworkVolumesWindowController(_mainForm, volumes);
            wc.ShowModalDialog();
        }

        /// <summary>
        /// Managed plans are refused with a pointer to their console. The plan's SMTP password is
        /// optional: a not-found error is accepted and null is passed on, while any other error
        /// aborts. The volume list is required.
        /// </summary>
        public void EditBackupPlan() {
            BackupPlan backupPlan = SelectedBackupPlan();
            if (backupPlan != null) {
                if (backupPlan.Managed) {
                    new AlertWindowController("Managed backup plan", "Please edit this backup plan via the Arq Pro console.").ShowModalDialog(_mainForm);
                    return;
                }
                FError myError = null;
                string smtpPassword = ArqAgentAPI.Shared.SMTPPasswordForBackupPlanDbId(backupPlan.PlanDbId.Value, ref myError);
                if (smtpPassword == null && myError.Code != ERROR_CODE_NOT_FOUND) {
                    new AlertWindowController("Error", myError.Description).ShowModalDialog(_mainForm);
                    return;
                }
                JArray volumes = ArqAgentAPI.Shared.Volumes(ref myError);
                if (volumes == null) {
                    new AlertWindowController("Error", myError.Description).ShowModalDialog(_mainForm);
                    return;
                }
                // The storage location is looked up by the plan's StorageLocationDbId, so that
                // DbId must be present in StorageLocationsById.
                StorageLocation storageLocation = this.StorageLocationsById[backupPlan.StorageLocationDbId.Value];

                EditBackupPlanWindowController wc = new EditBackupPlanWindowController(_mainForm, backupPlan, storageLocation, null, smtpPassword, ArqLicenseJSON, volumes);
                wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                });
            }
        }

        /// <summary>
        /// Works as a toggle. A plan whose latest backup activity is unfinished is stopped. Any
        /// other plan, including one with no recorded activity, is started as a plain backup with
        /// no confirmation.
        /// </summary>
        public void StartStopSelectedBackupPlan() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                BackupPlan backupPlan = (this.SelectedOVN as ActiveBackupOVN).BackupPlan;
                bool start = true;
                if (LatestBackupActivityByPlanDbId.ContainsKey(backupPlan.PlanDbId.Value)) {
                    if (LatestBackupActivityByPlanDbId[backupPlan.PlanDbId.Value].FinishedDateUtc == null) {
                        start = false;
                    }
                }

                FError myError = null;
                if (start) {
                    if (!ArqAgentAPI.Shared.StartBackupPlanWithDbId(backupPlan.PlanDbId.Value, false, false, false, ref myError)) {
                        new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                        return;
                    }
                } else {
                    if (!ArqAgentAPI.Shared.StopBackupPlanWithDbId(backupPlan.PlanDbId.Value, ref myError)) {
                        new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Jumps to the plan's most recent backup activity in the activities node. If no activity
        /// is recorded, nothing happens.
        /// </summary>
        public void ShowLog() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                BackupPlan backupPlan = (this.SelectedOVN as ActiveBackupOVN).BackupPlan;
                if (LatestBackupActivityByPlanDbId.ContainsKey(backupPlan.PlanDbId.Value)) {
                    Activity latestActivity = LatestBackupActivityByPlanDbId[backupPlan.PlanDbId.Value];
                    _activitiesOVN.SelectActivityWithUUID(latestActivity.UUID);
                }
            }
        }

        /// <summary>
        /// Removes only the plan through the agent, then clears the selection. Managed plans are
        /// refused.
        /// </summary>
        public void DetachBackupPlan() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {

                ActiveBackupOVN aovn = this.SelectedOVN as ActiveBackupOVN;
                BackupPlan backupPlan = aovn.BackupPlan;

                if (backupPlan.Managed) {
                    new AlertWindowController("Managed backup plan", "Please edit this backup plan via the Arq Pro console.").ShowModalDialog(_mainForm);
                    return;
                }

                AlertWindowController wc = new AlertWindowController("Remove this backup plan?", "Arq will stop using this backup plan. It will not delete existing backup records.", "Remove", "Cancel");
                wc.ShowModalDialog(MainForm.Shared, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.DeleteBackupPlanWithDbId(backupPlan.PlanDbId.Value, ref myError)) {
                            new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                            return;
                        }

                        this.SelectedOVN = null;
                    }
                });
            }
        }

        public void CreateTestBackupRecords() {
            if (SelectedOVN != null && SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN aovn = SelectedOVN as ActiveBackupOVN;
                FError myError = null;
                // Runs without any confirmation; only errors are reported.
                if (!ArqAgentAPI.Shared.CreateTestBackupRecords(aovn.BackupPlan.PlanDbId.Value, ref myError)) {
                    new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                    return;
                }
            }
        }

        public void ThinBackupRecords() {
            if (SelectedOVN != null && SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN aovn = SelectedOVN as ActiveBackupOVN;
                // The thinning window is created from the selected plan alone, with no owner form
                // passed.
                ThinBackupRecordsWindowController wc = new ThinBackupRecordsWindowController(aovn.BackupPlan);
                wc.ShowWindow();
            }
        }

        public void RestoreFromSelectedBackupPlan() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActiveBackupOVN) {
                ActiveBackupOVN aovn = this.SelectedOVN as ActiveBackupOVN;
                // The find-backups window receives this controller, the selected plan node and the
                // storage locations node to search from.
                FindBackupsWindowController wc = new FindBackupsWindowController(this, MainForm.Shared, aovn, _storageLocationsOVN);
                wc.ShowModalWindow();
            }
        }

        public void AbortRestoreJob() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActivityOVN) {
                ActivityOVN aovn = this.SelectedOVN as ActivityOVN;
                FError myError = null;
                // Works only on a selected activity node; the agent aborts the job identified by
                // that activity's UUID.
                if (!ArqAgentAPI.Shared.AbortRestoreJob(aovn.Activity.UUID, ref myError)) {
                    new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared);
                    return;
                }
            }
        }

        /// <summary>
        /// Managed locations are refused. A rename failure is shown; on success this method changes
        /// nothing in the local copy.
        /// </summary>
        public void EditStorageLocationName() {
            StorageLocation sl = this.SelectedStorageLocation();
            if (sl != null) {
                if (sl.Managed) {
                    new AlertWindowController("Managed storage location", "Please edit this storage location via the Arq Pro console.").ShowModalDialog(_mainForm);
                    return;
                }

                EnterStorageLocationNameWindowController wc = new EnterStorageLocationNameWindowController(_mainForm, sl.Name);
                wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response, string updatedName) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.UpdateNameForStorageLocationDbId(updatedName, sl.DbId.Value, ref myError)) {
                            ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Picks the edit window by ProviderType. Each provider has its own if-check, and a
        /// location has a single ProviderType, so normally one window opens. Providers not listed,
        /// such as GOOGLE_DRIVE or DROPBOX, open nothing.
        /// </summary>
        public void EditStorageLocation() {
            StorageLocation sl = this.SelectedStorageLocation();
            if (sl != null) {
                if (sl.Managed) {
                    new AlertWindowController("Managed storage location", "Please edit this storage location via the Arq Pro console.").ShowModalDialog(_mainForm);
                    return;
                }
                if (sl.ProviderType.Equals(ProviderType.B2)) {
                    EditB2ParamsWindowController wc = new EditB2ParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.S3)) {
                    EditS3ParamsWindowController wc = new EditS3ParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.WASABI)) {
                    EditWasabiParamsWindowController wc = new EditWasabiParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.FILEBASE)) {
                    EditFilebaseParamsWindowController wc = new EditFilebaseParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.MEGAS4)) {
                    EditMegaS4ParamsWindowController wc = new EditMegaS4ParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.STORJ)) {
                    EditStorjParamsWindowController wc = new EditStorjParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.SFTP)) {
                    EditSFTPParamsWindowController wc = new EditSFTPParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
                if (sl.ProviderType.Equals(ProviderType.S3_COMPATIBLE)) {
                    EditS3CompatibleParamsWindowController wc = new EditS3CompatibleParamsWindowController(_mainForm, sl);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {

                    });
                }
            }
        }

        /// <summary>
        /// Removes only the location record, as the dialog says, and clears the selection after
        /// success. Managed locations are refused.
        /// </summary>
        public void RemoveStorageLocation() {
            StorageLocation sl = this.SelectedStorageLocation();
            if (sl != null) {
                if (sl.Managed) {
                    new AlertWindowController("Managed storage location", "Please remove this storage location via the Arq Pro console.").ShowModalDialog(_mainForm);
                    return;
                }

                AlertWindowController wc = new AlertWindowController("Remove this storage location?", "Data will not be deleted.", "Remove", "Cancel");
                wc.ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.DeleteStorageLocationWithDbId(sl.DbId.Value, ref myError)) {
                            new AlertWindowController("Error", myError.Description).ShowModalDialog(_mainForm);
                            return;
                        }
                        this.SelectedOVN = null;
                    }
                });
            }
        }

        /// <summary>
        /// Refused while any running backup belongs to a plan on this storage location. Each
        /// unfinished latest activity is traced through BackupPlansByDbId to its plan's
        /// StorageLocationDbId. Activities with no plan, or whose plan is unknown, are ignored. No
        /// confirmation is asked.
        /// </summary>
        public void ClearStorageLocationCache() {
            StorageLocation sl = this.SelectedStorageLocation();
            if (sl != null) {
                foreach (Activity activity in LatestBackupActivityByPlanDbId.Values) {
                    if (activity.FinishedDateUtc == null) {
                        if (activity.BackupPlanDbId != null) {
                            if (this.BackupPlansByDbId.ContainsKey(activity.BackupPlanDbId.Value)) {
                                if (this.BackupPlansByDbId[activity.BackupPlanDbId.Value].StorageLocationDbId.Value == sl.DbId.Value) {
                                    this.ShowErrorSheetWithMessageTextAndInformativeText("Backup plans are running", "Please stop all backup plans before clearing the cache.");
                                    return;
                                }
                            }
                        }
                    }
                }

                FError error = null;
                if (!ArqAgentAPI.Shared.ClearCacheForStorageLocationDbId(sl.DbId.Value, ref error)) {
                    this.ShowErrorSheetWithMessageTextAndInformativeText("Error", error.Description);
                    return;
                }
            }
        }

        /// <summary>
        /// Only GOOGLE_DRIVE locations offer this; for any other provider the method does nothing.
        /// </summary>
        public void UploadBackupSet() {
            StorageLocation sl = this.SelectedStorageLocation();
            if (sl != null) {
                if (sl.ProviderType.Equals(ProviderType.GOOGLE_DRIVE)) {
                    AlertWindowController wc = new AlertWindowController("Upload a backup set?", "Arq can't \"adopt\" a backup set you copied to Google Drive. But Arq can upload your Arq-created backup set to Google Drive and then can \"adopt\" that data.", "Select Backup Set Folder", "Cancel");
                    wc.ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                        if (response == ModalResponse.OK) {
                            SelectBackupSetToUpload();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Re-reads the selected storage location instead of taking it as a parameter, so it uses
        /// whatever node is selected when the dialog answers. The chosen folder's Path goes to the
        /// agent, which returns the upload activity.
        /// </summary>
        private void SelectBackupSetToUpload() {
            StorageLocation sl = this.SelectedStorageLocation();
            FError myError = null;

            SelectFolderWindowController wc = new SelectFolderWindowController(_mainForm, false, "Select Backup Set");
            wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
                if (response == ModalResponse.OK) {
                    FolderNode folderNode = wc.SelectedFolderNode;
                    Activity activity = ArqAgentAPI.Shared.UploadBackupSet(sl.DbId.Value, folderNode.Path, ref myError);
                    if (activity == null) {
                        new AlertWindowController("Error", myError.Description).ShowModalDialog(_mainForm);
                        return;
                    }

                    _activitiesOVN.ActivityDidUpdate(activity);
                    this.SelectedOVN = null;
                    _mainForm.BeginInvoke((Action)delegate () {
                        this.SelectActivity(activity);
                    });
                }
            });
        }
        
        /// <summary>
        /// Offers to delete just this record or this record and older ones; the older option is
        /// enabled only when the node has a previous record. The older-records path clears the
        /// selection and hands off to its own window. A single record is deleted directly with the
        /// node's encryption password.
        /// </summary>
        public void DeleteSelectedBackupRecord() {
            FError myError = null;
            if (this.SelectedOVN != null && this.SelectedOVN is BackupRecordOVN) {
                BackupRecordOVN brovn = this.SelectedOVN as BackupRecordOVN;
                if (brovn.StorageLocation.Managed) {
                    new AlertWindowController("Managed storage location", "This data belongs to a managed storage location and cannot be deleted here.").ShowModalDialog(MainForm.Shared);
                    return;
                }

                ChooseDeleteBackupRecordWindowController wc = new ChooseDeleteBackupRecordWindowController(MainForm.Shared, brovn.PreviousBackupRecord != null);
                wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        if (wc.DeleteOlder) {
                            this.SelectedOVN = null;
                            DeleteBackupRecordsWindowController dwc = new DeleteBackupRecordsWindowController(MainForm.Shared, brovn.BackupRecord.BackupPlanUUID, brovn.BackupRecord.BackupFolderUUID, brovn.EncryptionPassword, brovn.StorageLocation.DbId.Value, brovn.BackupRecord.CreationDateUtc);
                            dwc.ShowModalWindow();
                        } else {
                            if (!ArqAgentAPI.Shared.DeleteBackupRecord(brovn.BackupRecord.BackupPlanUUID, brovn.BackupRecord.BackupFolderUUID, brovn.EncryptionPassword, brovn.StorageLocation.DbId.Value, brovn.BackupRecord.CreationDateUtc, ref myError)) {
                                ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            }
                        }
                    }
                });
            }
        }

        public void SelectActivity(Activity theActivity) {
            // Ends any search first so the tree, not the results view, is showing. It then expands
            // the activities root before selecting the node by UUID.
            CancelSearch();
            _activitiesOVN.GetTreeNode().Expand();
            _activitiesOVN.SelectActivityWithUUID(theActivity.UUID);
        }

        /// <summary>
        /// Turns activity errors into wildcard exclude rules on the activity's backup plan, then
        /// saves the plan through the agent. Nothing happens for a null activity or an empty error
        /// list. An activity with no known plan shows an error.
        /// </summary>
        public void PerformIgnoreForActivityErrors(Activity theActivity, List<ActivityError> theErrors) {
            if (theActivity == null || theErrors == null || theErrors.Count == 0) {
                return;
            }

            // Need the backup plan from this activity
            if (!theActivity.BackupPlanDbId.HasValue) {
                ShowErrorSheetWithMessageTextAndInformativeText("Backup plan not found", "This activity is not linked to a backup plan.");
                return;
            }

            BackupPlan backupPlan = null;
            // A TryGetValue miss and a stored null are handled the same way.
            if (!BackupPlansByDbId.TryGetValue(theActivity.BackupPlanDbId.Value, out backupPlan) || backupPlan == null) {
                ShowErrorSheetWithMessageTextAndInformativeText("Backup plan not found", "Could not locate the backup plan for this activity.");
                return;
            }

            // If the plan has a folder plan covering all drives, every rule goes there. Otherwise
            // each error's own BackupFolderUUID picks the folder plan.
            BackupFolderPlan targetFolderPlan = null;
            foreach (BackupFolderPlan folderPlan in backupPlan.BackupFolderPlansByUUID.Values) {
                if (folderPlan.AllDrives) {
                    targetFolderPlan = folderPlan;
                    break;
                }
            }

            bool added = false;
            bool skippedFolder = false;

            foreach (ActivityError activityError in theErrors) {
                // Errors without a local path or a folder UUID are skipped silently.
                if (string.IsNullOrEmpty(activityError.LocalPath) || string.IsNullOrEmpty(activityError.BackupFolderUUID)) {
                    continue;
                }

                BackupFolderPlan folderPlan = targetFolderPlan;
                if (folderPlan == null) {
                    if (!backupPlan.BackupFolderPlansByUUID.TryGetValue(activityError.BackupFolderUUID, out folderPlan) || folderPlan == null) {
                        skippedFolder = true;
                        continue;
                    }
                }

                string rule = "*" + activityError.LocalPath;
                if (folderPlan.WildcardExcludeRules == null) {
                    folderPlan.WildcardExcludeRules = new List<String>();
                }

                if (!folderPlan.WildcardExcludeRules.Contains(rule)) {
                    folderPlan.WildcardExcludeRules.Add(rule);
                    added = true;
                }
            }

            // Nothing is saved unless at least one new rule was added. The missing-folder message
            // appears only in that case, so a mix of added rules and missing folders saves
            // silently.
            if (!added) {
                if (skippedFolder) {
                    ShowErrorSheetWithMessageTextAndInformativeText("Backup folder not found", "The backup folder for this error is no longer part of the plan.");
                }
                return;
            }

            FError saveError = null;
            // The whole plan is saved. On success the agent's returned copy replaces the cached
            // entry, so later edits start from the saved state.
            BackupPlan savedPlan = ArqAgentAPI.Shared.SaveBackupPlan(backupPlan, null, null, ref saveError);
            if (savedPlan == null) {
                ShowErrorSheetWithMessageTextAndInformativeText("Error updating backup plan", saveError.Description);
                return;
            }

            if (savedPlan.PlanDbId.HasValue) {
                BackupPlansByDbId[savedPlan.PlanDbId.Value] = savedPlan;
            }
        }

        public void Search(string theSearchText) {
            ShowResults = true;
            Searching = true;
            FError myError = null;
            // Errors are shown over TopMostForm() so the alert is not hidden behind a top-most
            // window.
            if (!_searchResultsController.Search(theSearchText, ref myError)) {
                new AlertWindowController("Error", myError.Description).ShowModalDialog(TopMostForm());
            }
        }

        /// <summary>
        /// Cancels on both the agent and the results controller and shows each failure separately.
        /// The flags are cleared first, so the view leaves results mode even if a cancel fails.
        /// </summary>
        public void CancelSearch() {
            Searching = false;
            ShowResults = false;
            FError myError = null;
            if (!ArqAgentAPI.Shared.CancelSearch(ref myError)) {
                new AlertWindowController("Error", myError.Description).ShowModalDialog(TopMostForm());
            }
            if (!_searchResultsController.CancelSearch(ref myError)) {
                new AlertWindowController("Error", myError.Description).ShowModalDialog(TopMostForm());
            }
        }

        /// <summary>
        /// Opens Explorer with the restored item selected. The destination is converted to a
        /// Windows path for display and for Explorer, while existence is checked with the original
        /// RestoreDestination. A conversion failure or a missing file is reported instead.
        /// </summary>
        public void ShowRestoredItem() {
            if (this.SelectedOVN != null && this.SelectedOVN is ActivityOVN) {
                ActivityOVN aovn = this.SelectedOVN as ActivityOVN;
                FError myError = null;
                string restoreDestWindowsPath = Strings.GetWindowsPath(aovn.Activity.RestoreDestination, ref myError);
                if (restoreDestWindowsPath == null) {
                    ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                    return;
                }

                if (!FileManager.SharedFileManager.ItemExistsAtPath(aovn.Activity.RestoreDestination)) {
                    ShowErrorSheetWithMessageTextAndInformativeText("File not found", restoreDestWindowsPath);
                    return;
                }

                try {
                    // Explorer's "/select," switch opens the parent folder with the item
                    // highlighted. A failure to launch is shown in a plain message box.
                    Process.Start("explorer.exe", "/select," + restoreDestWindowsPath);
                } catch (System.Exception exc) {
                    MessageBox.Show(exc.Message);
                }
            }
        }

        public void ShowErrorSheetWithMessageTextAndInformativeText(string theMessageText, string theInformativeText) {
            // The message box is owned by TopMostForm(); theMessageText is its caption and
            // theInformativeText its body.
            MessageBox.Show(TopMostForm(), theInformativeText, theMessageText);
        }


        public void SourceTreeViewSelectionDidChange() {
            // A node whose Tag is not an OutlineViewNode clears the selection. When no node is
            // selected, SelectedOVN is left as it was.
            TreeNode treeNode = _mainForm.SourceTreeView.SelectedNode;
            if (treeNode != null) {
                object tag = treeNode.Tag;
                SelectedOVN = tag as OutlineViewNode;
            }
        }

        /// <summary>
        /// For ProviderType.ARQ_PREMIUM a dedicated alert offers to re-add the computer. Any other
        /// provider gets an alert with theError's description and a Grant Access button. Both paths
        /// lead to GrantAccessToStorageLocation. theTreeNode may be null.
        /// </summary>
        public void AccessWasRevokedForStorageLocation(StorageLocation theSL, TreeNode theTreeNode, FError theError) {
            if (theSL.ProviderType != null && theSL.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                ComputerRemovedFromSubscriptionAlert.Shared.Show(_mainForm, delegate () {
                    this.GrantAccessToStorageLocation(theSL, theTreeNode);
                });
                return;
            }
            new AlertWindowController("Access revoked", theError.Description, "Grant Access", "Cancel").ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                if (response == ModalResponse.OK) {
                    this.GrantAccessToStorageLocation(theSL, theTreeNode);
                }
            });
        }

        /// <summary>
        /// Re-authorises a storage location according to its provider. The OAuth providers get a
        /// new token and store it with UpdateStorageLocation, resending the location's other fields
        /// unchanged. ARQ_PREMIUM instead reactivates the license code with the account password.
        /// Providers not listed are ignored, and every success ends in
        /// StorageLocationUpdatedAfterGrantAccess.
        /// </summary>
        private void GrantAccessToStorageLocation(StorageLocation theSL, TreeNode theTreeNode) {
            if (theSL.ProviderType.Equals(ProviderType.GOOGLE_DRIVE)) {
                // The client id and secret are kept encoded and are decoded with
                // Strings.ArqDecodedString just before the window opens.
                AuthorizeGoogleWindowController wc = new AuthorizeGoogleWindowController(_mainForm, Strings.ArqDecodedString(GoogleConstants.GoogleDriveClientId), Strings.ArqDecodedString(EncodedSecrets.GoogleDriveClientSecret), GoogleConstants.GoogleDriveOAuthScope);
                wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response, string theRefreshToken) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        // The refresh token goes in the second argument, the slot the Dropbox
                        // branch fills with its access token and the OneDrive branch with its
                        // refresh token. Username, hostname, port and path are resent unchanged.
                        if (!ArqAgentAPI.Shared.UpdateStorageLocation(theSL.Username, theRefreshToken, null, null, theSL.Hostname, theSL.Port, theSL.Path, theSL.DbId.Value, ref myError)) {
                            ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                        this.StorageLocationUpdatedAfterGrantAccess(theTreeNode);
                    }
                });
                return;
            }
            if (theSL.ProviderType.Equals(ProviderType.GOOGLE_CLOUD_STORAGE)) {
                AuthorizeGoogleWindowController wc = new AuthorizeGoogleWindowController(_mainForm, Strings.ArqDecodedString(GoogleConstants.GoogleCloudStorageClientId), Strings.ArqDecodedString(EncodedSecrets.GoogleCloudStorageClientSecret), GoogleConstants.GoogleCloudStorageOAuthScope);
                wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response, string theRefreshToken) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (!ArqAgentAPI.Shared.UpdateStorageLocation(theSL.Username, theRefreshToken, null, null, theSL.Hostname, theSL.Port, theSL.Path, theSL.DbId.Value, ref myError)) {
                            ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                            return;
                        }
                        this.StorageLocationUpdatedAfterGrantAccess(theTreeNode);
                    }
                });
                return;
            }
            if (theSL.ProviderType.Equals(ProviderType.DROPBOX)) {
                OAuthAuthenticateWindowController oawc = OAuthAuthenticateWindowController.NewDropboxController(_mainForm);
                // Cancelling ends quietly and an authentication error is shown. This branch stores
                // the access token returned by the window.
                oawc.ShowModalWindowWithCompletionHandler(delegate (bool canceled, FError error, string accessToken, string refreshToken) {
                    if (canceled) {
                        return;
                    }
                    if (error != null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("error", error.Description);
                        return;
                    }
                    FError myError = null;
                    if (!ArqAgentAPI.Shared.UpdateStorageLocation(theSL.Username, accessToken, null, null, theSL.Hostname, theSL.Port, theSL.Path, theSL.DbId.Value, ref myError)) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                        return;
                    }
                    this.StorageLocationUpdatedAfterGrantAccess(theTreeNode);
                });
                return;
            }
            // OneDrive and SharePoint share one authorisation window, and both store its refresh
            // token.
            if (theSL.ProviderType.Equals(ProviderType.ONE_DRIVE) || theSL.ProviderType.Equals(ProviderType.SHARE_POINT)) {
                OAuthAuthenticateWindowController oawc = OAuthAuthenticateWindowController.NewOneDriveController(_mainForm);
                oawc.ShowModalWindowWithCompletionHandler(delegate (bool canceled, FError error, string accessToken, string refreshToken) {
                    if (canceled) {
                        return;
                    }
                    if (error != null) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("error", error.Description);
                        return;
                    }
                    FError myError = null;
                    if (!ArqAgentAPI.Shared.UpdateStorageLocation(theSL.Username, refreshToken, null, null, theSL.Hostname, theSL.Port, theSL.Path, theSL.DbId.Value, ref myError)) {
                        this.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
                        return;
                    }
                    this.StorageLocationUpdatedAfterGrantAccess(theTreeNode);
                });
                return;
            }
            if (theSL.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                // Needs a license code from the current license, and emailAddress falls back to an
                // empty string. The agent first reports whether two-factor authentication is
                // required, which turns on the password window's extra field. The license code is
                // then activated with the entered password and code.
                if (_arqLicenseJSON == null || JObjects.StringValue(_arqLicenseJSON, "licenseCode") == null) {
                    ShowErrorSheetWithMessageTextAndInformativeText("Error", "No Arq Premium license found. Please enter your license code in Settings.");
                    return;
                }
                string licenseCode = JObjects.StringValue(_arqLicenseJSON, "licenseCode");
                string emailAddress = JObjects.StringValue(_arqLicenseJSON, "emailAddress") ?? "";

                FError error = null;
                bool twoFactorAuthenticationRequired;
                // A null return means the check itself failed. twoFactorAuthenticationRequired is used
                // only after a non-null return.
                if (ArqAgentAPI.Shared.EmailVerificationRequiredForEmailAddress(emailAddress, out twoFactorAuthenticationRequired, ref error) == null) {
                    ShowErrorSheetWithMessageTextAndInformativeText("Error", error.Description);
                    return;
                }

                EnterArqPasswordWindowController wc = new EnterArqPasswordWindowController(_mainForm, emailAddress, twoFactorAuthenticationRequired);
                wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        FError myError = null;
                        if (ArqAgentAPI.Shared.ActivateArqPremiumLicenseCode(licenseCode, wc.Password, wc.TwoFactorAuthenticationCode, ref myError) == null) {
                            ShowErrorSheetWithMessageTextAndInformativeText("Error re-adding computer", myError.Description);
                            return;
                        }
                        StorageLocationUpdatedAfterGrantAccess(theTreeNode);
                    }
                });
                return;
            }
        }

        private void StorageLocationUpdatedAfterGrantAccess(TreeNode theTreeNode) {
            // Before the first OAuth test run, granting access triggers the full test so that all
            // OAuth locations are checked. After that, only the given tree node is expanded, and a
            // null node does nothing.
            if (!_testedOAuthStorageLocations) {
                _storageLocationsOVN.TestOAuthStorageLocations();
            } else if (theTreeNode != null) {
                theTreeNode.Expand();
            }
        }

        /// <summary>
        /// Returns the first open form marked TopMost, in Application.OpenForms order, or the main
        /// form if there is none.
        /// </summary>
        private Form TopMostForm() {
            foreach (Form form in Application.OpenForms) {
                if (form.TopMost) {
                    return form;
                }
            }
            return _mainForm;
        }

        /// <summary>
        /// Reads the tree's current selection rather than SelectedOVN and returns the plan from
        /// BackupPlansByDbId, which may be a newer copy than the one the node holds. Returns null
        /// unless an active backup node is selected.
        /// </summary>
        private BackupPlan SelectedBackupPlan() {
            TreeNode treeNode = _mainForm.SourceTreeView.SelectedNode;
            if (treeNode != null) {
                object tag = treeNode.Tag;
                if (tag is ActiveBackupOVN) {
                    ActiveBackupOVN aovn = tag as ActiveBackupOVN;
                    return this.BackupPlansByDbId[aovn.BackupPlan.PlanDbId.Value];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the storage location of the selected storage location node, or null for any
        /// other selection or none. The dual-stack properties and the storage location commands
        /// rely on it.
        /// </summary>
        private StorageLocation SelectedStorageLocation() {
            TreeNode treeNode = _mainForm.SourceTreeView.SelectedNode;
            if (treeNode != null) {
                object tag = treeNode.Tag;
                if (tag is StorageLocationOVN) {
                    return (tag as StorageLocationOVN).StorageLocation;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on the worker thread started by StartUp. Each try must both log in and fetch
        /// combined info. After a login, the agent's current password is saved to the keychain so
        /// RememberedAppPassword can find it at the next launch; a save failure is only logged. The
        /// result, which is null on failure, is posted to LoginDidFinish on the UI thread.
        /// </summary>
        private void LoginMain() {
            FError err = null;
            JToken combinedInfo = null;
            for (int i = 0; i < MAX_TRIES; i++) {
                if (ArqAgentAPI.Shared.LogIn(ref err)) {
                    BaseKeychain keychain = new BaseKeychain();
                    if (keychain.CreateOrUpdateItem(Program.Name + " App Password", Program.Name, Encoding.UTF8.GetBytes(ArqAgentAPI.Shared.Password()), ref err) == null) {
                        log.Error("error saving keychain item: " + err.Description);
                    }
                    combinedInfo = ArqAgentAPI.Shared.CombinedInfo(ref err);
                    if (combinedInfo != null) {
                        break;
                    }
                }

                // This keeps the error from the failing LogIn or CombinedInfo call of this try.
                this._loginError = err;
                // Waiting cannot cure a wrong password or disabled remote access, so the loop
                // stops at once. Other errors get the one-second pause and another try, up to
                // MAX_TRIES.
                if (_loginError.Code == ERROR_CODE_INVALID_PASSWORD || _loginError.Code == FError.ERROR_REMOTE_ACCESS_DISABLED) {
                    break;
                }

                System.Threading.Thread.Sleep(1000);
            }
            _mainForm.BeginInvoke((Action)delegate () { LoginDidFinish(combinedInfo); });
        }

        /// <summary>
        /// Closes the progress form and offers a retry, which reruns StartUp in its current state,
        /// or quits the process.
        /// </summary>
        private void ArqProConnectDidFail(FError theError) {            
            _loggingInForm.Visible = false;
            _loggingInForm.Close();
            _loggingInForm = null;
            new AlertWindowController("Failed to connect to " + Program.Name + " Agent", theError.Description, "Try Again", "Quit").ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                if (response == ModalResponse.OK) {
                    StartUp();
                } else {
                    System.Environment.Exit(0);
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread after LoginMain, and closes the progress form first in every case.
        /// Without combined info it picks a recovery by _loginError.Code; most recoveries rerun
        /// StartUp, still in LogIn state, or exit. With combined info it sets the agent's log
        /// level, connects the socket, builds the sidebar and moves startup on to LoadArq5Settings.
        /// </summary>
        private void LoginDidFinish(JToken theCombinedInfo) {
            _loggingInForm.Visible = false;
            _loggingInForm.Close();
            _loggingInForm = null;

            if (theCombinedInfo == null) {
                // The typed password becomes _appPassword for the socket, and StartUp, still in
                // LogIn state, logs in again.
                if (_loginError.Code == ERROR_CODE_INVALID_PASSWORD) {
                    EnterAppPasswordWindowController wc = new EnterAppPasswordWindowController(_mainForm);
                    wc.ShowModalDialogWithCompletionHandler(delegate (string theEnteredPassword) {
                        // EnterAppPasswordWindowController.OK has already given the password to
                        // ArqAgentAPI.Shared, so the next LogIn uses it.
                        _appPassword = theEnteredPassword;
                        StartUp();
                    });
                } else if (_loginError.Code == FError.ERROR_REMOTE_ACCESS_DISABLED) {
                    // Choosing Try Again reruns StartUp in LogIn state, so a new login is
                    // attempted once an administrator has set a password.
                    AlertWindowController wc = new AlertWindowController("Ask an administrator to set an app password", "No app password is set, so only administrators can use " + Program.Name + " on this computer. Ask an administrator to open " + Program.Name + " and set an app password in Preferences, then try again.", "Try Again", "Quit");
                    wc.ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                        if (response == ModalResponse.CANCEL) {
                            System.Environment.Exit(0);
                        } else {
                            StartUp();
                        }
                    });
                } else if (_loginError.Code == FError.ERROR_BACKUP_LICENSE_MISMATCH) {
                    // A license mismatch is handed to LicenseUpdateAlert, and StartUp is not
                    // called again from here.
                    LicenseUpdateAlert.ShowIfErrorIsUpdateNotIncludedInLicense(_loginError, _mainForm, true);
                } else {
                    string theMessageText = "Error";

                    string informativeText = _loginError.Description;
                    // Connection failures get a fixed message instead of the agent's description.
                    if (_loginError.Code == FError.ERROR_AGENT_CONNECTION_ERROR) {
                        informativeText = "Failed to connect to Arq Agent";
                    }

                    AlertWindowController wc = new AlertWindowController(theMessageText, informativeText, "Try Again", "Quit");
                    wc.ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                        if (response == ModalResponse.CANCEL) {
                            System.Environment.Exit(0);
                        } else {
                            StartUp();
                        }
                    });
                }
                return;
            }

            log.Debug("got combined info");
            FError myError = null;
            // logLevel is read as an int and cast to HSLogLevel; a failure to apply it is only
            // logged.
            if (!HSLog.SetLogLevel((HSLogLevel)Newtonsoft.Json.Linq.Extensions.Value<int>(theCombinedInfo["logLevel"]), ref myError)) {
                log.Error("failed to set log level: " + myError.Description);
            }
            // Whenever the first AgentSocketDidConnect arrives, it only sets
            // _reinitializationRequired and redraws, leaving the views built on the next line in
            // place.
            ReconnectWebSocket();
            InitializeViewsFromCombinedInfo(theCombinedInfo);
            _startupState = StartupState.LoadArq5Settings;
            StartUp();
        }

        /// <summary>
        /// Must run on the main thread, which Program.CheckForMainThread verifies. It connects with
        /// whatever _appPassword holds at the time of the call.
        /// </summary>
        private void ReconnectWebSocket() {
            Program.CheckForMainThread();
            _agentSocket.ConnectWithPassword(_appPassword);
        }

        /// <summary>
        /// Rebuilds all sidebar state from one combined-info response with four sections: license,
        /// storage locations, latest backup activities and all backups. Each section holds either
        /// an error or data, and a failing section leaves its part empty without stopping the rest.
        /// Storage locations and activities are loaded before plans because the active-backups node
        /// is built from all three maps.
        /// </summary>
        private void InitializeViewsFromCombinedInfo(JToken theCombinedInfo) {
            // A visible search is cancelled before the tree is rebuilt.
            if (this.ShowResults) {
                CancelSearch();
            }

            List<FError> errors = new List<FError>();

            JObject arqLicenseResultJSON = theCombinedInfo["arqLicenseResult"] as JObject;
            if (arqLicenseResultJSON["error"] != null) {
                FError error = FError.NewFError(arqLicenseResultJSON["error"] as JObject);
                // A not-found license error is expected when no license is set and is not
                // collected. In any error case the license and the preferences window keep their
                // previous values.
                if (error.Code != ERROR_CODE_NOT_FOUND) {
                    errors.Add(error);
                }
            } else {
                this.ArqLicenseJSON = arqLicenseResultJSON["arqLicense"] as JObject;
                _preferencesWindowController.ArqLicenseDidChange(ArqLicenseJSON);
            }

            _appInfo = theCombinedInfo["appInfo"] as JObject;

            // StorageLocationsById gets a new dictionary here, so references taken before a
            // rebuild keep the old contents.
            StorageLocationsById = new Dictionary<long, StorageLocation>();
            JObject storageLocationsResult = theCombinedInfo["storageLocationsResult"] as JObject;
            if (storageLocationsResult["error"] != null) {
                errors.Add(FError.NewFError(storageLocationsResult["error"] as JObject));
            } else {
                JArray storageLocationsJSON = storageLocationsResult["storageLocations"] as JArray;
                StorageLocation arqPremiumStorageLocation = null;
                List<StorageLocation> storageLocations = new List<StorageLocation>();
                foreach (JToken slJToken in storageLocationsJSON) {
                    StorageLocation sl = new StorageLocation(slJToken as JObject);
                    StorageLocationsById[sl.DbId.Value] = sl;
                    storageLocations.Add(sl);
                    // If several locations are ARQ_PREMIUM, the last one listed is the one passed
                    // to the preferences window.
                    if (sl.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                        arqPremiumStorageLocation = sl;
                    }
                }
                _storageLocationsOVN.SetStorageLocations(storageLocations);
                _preferencesWindowController.ArqPremiumStorageLocationDidChange(arqPremiumStorageLocation);                
            }

            LatestBackupActivityByPlanDbId.Clear();
            JObject latestBackupActivitiesResultJSON = theCombinedInfo["latestBackupActivities"] as JObject;
            if (latestBackupActivitiesResultJSON["error"] != null) {
                errors.Add(FError.NewFError(latestBackupActivitiesResultJSON["error"] as JObject));
            } else {
                JArray latestActivitiesJSON = latestBackupActivitiesResultJSON["latestActivities"] as JArray;
                if (latestActivitiesJSON != null) {
                    foreach (JToken activityJSON in latestActivitiesJSON) {
                        Activity activity = new Activity(activityJSON as JObject);
                        // Activities without a plan DbId are dropped. A later activity for the
                        // same plan in the list overwrites an earlier one.
                        if (activity.BackupPlanDbId.HasValue) {
                            LatestBackupActivityByPlanDbId[activity.BackupPlanDbId.Value] = activity;
                        }
                    }
                }
            }

            // Plans go into a new dictionary and are passed to the active-backups node together
            // with the other two maps.
            this.BackupPlansByDbId = new Dictionary<long, BackupPlan>();
            JObject allBackupsResult = theCombinedInfo["allBackupsResult"] as JObject;
            if (allBackupsResult["error"] != null) {
                errors.Add(FError.NewFError(allBackupsResult["error"] as JObject));
            } else {
                JArray allBackupsJSON = allBackupsResult["allBackups"] as JArray;
                List<BackupPlan> backupPlans = new List<BackupPlan>();
                foreach (JToken backupPlanJSON in allBackupsJSON) {
                    BackupPlan bp = new BackupPlan(backupPlanJSON as JObject);
                    BackupPlansByDbId[bp.PlanDbId.Value] = bp;
                    backupPlans.Add(bp);
                }
                _activeBackupsOVN.Set(backupPlans, this.StorageLocationsById, this.LatestBackupActivityByPlanDbId);
            }

            // The tree is rebuilt with three roots in a fixed order: active backups, storage
            // locations, activities.
            _mainForm.SourceTreeView.Nodes.Clear();
            _mainForm.SourceTreeView.Nodes.Add(_activeBackupsOVN.GetTreeNode());
            _activeBackupsOVN.GetTreeNode().Expand();
            _mainForm.SourceTreeView.Nodes.Add(_storageLocationsOVN.GetTreeNode());
            _storageLocationsOVN.GetTreeNode().Expand();
            _mainForm.SourceTreeView.Nodes.Add(_activitiesOVN.GetTreeNode());
            _mainForm.SourceTreeView.SelectedNode = null;

            _activitiesOVN.GetTreeNode().Expand();

            // Selecting the first backup plan node raises AfterSelect, which sets SelectedOVN to
            // that plan. With no plans the selection stays empty.
            if (_activeBackupsOVN.GetTreeNode().Nodes.Count > 0) {
                _mainForm.SourceTreeView.SelectedNode = _activeBackupsOVN.GetTreeNode().Nodes[0];
            } else {
                _mainForm.SourceTreeView.SelectedNode = null;
            }

            // OAuth storage locations are tested again after every rebuild, and the stored-size
            // badge is recomputed from the new plans.
            _storageLocationsOVN.TestOAuthStorageLocations();
            UpdateArqPremiumSidebarBadge();
        }

        /// <summary>
        /// Recomputes the Total stored across all backup plans for the Arq Premium storage
        /// location and writes it into the sidebar badge for that storage location. Safe to
        /// call at any time; no-op if the sidebar is not yet populated with the Arq Premium
        /// OVN or the user has no Arq Premium storage location configured.
        /// </summary>
        public void UpdateArqPremiumSidebarBadge() {
            // Only the first ARQ_PREMIUM node among the storage locations node's children is used.
            // Plans on it without TotalStoredBytes are skipped: plans storing 100 and 250 bytes
            // plus one with no value give 350. The node then fetches its own figure in the
            // background.
            StorageLocation arqPremiumSL = null;
            StorageLocationOVN sidebarOVN = null;
            foreach (OutlineViewNode ovn in _storageLocationsOVN.Children) {
                if (ovn is StorageLocationOVN) {
                    StorageLocationOVN slovn = ovn as StorageLocationOVN;
                    if (slovn.StorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                        arqPremiumSL = slovn.StorageLocation;
                        sidebarOVN = slovn;
                        break;
                    }
                }
            }
            if (arqPremiumSL == null || sidebarOVN == null) {
                return;
            }

            ulong total = 0;
            foreach (BackupPlan plan in this.BackupPlansByDbId.Values) {
                if (plan.StorageLocationDbId == arqPremiumSL.DbId && plan.TotalStoredBytes.HasValue) {
                    total += (ulong) plan.TotalStoredBytes.Value;
                }
            }
            sidebarOVN.UpdateBadgeText(total);
            sidebarOVN.FetchStoredSizeInBackground();
        }

        /*
         * AgentSocketListener Methods
         */
        public void AgentSocketDidConnect(AgentSocket theAgentSocket) {
            // The first connection ever only sets the flag and redraws the sidebar. Every later
            // connection, including one after a fresh login, goes on to the full reload.
            log.Debug("web socket connected");
            if (!_reinitializationRequired) {
                _reinitializationRequired = true;
                MainForm.Shared.InvalidateSidebar();
                return;
            }

            // On a reconnect, every window except the main one is closed, because it may hold
            // objects from before the agent restarted. The loop iterates a copy of
            // Application.OpenForms, so closing forms does not disturb it.
            foreach (Form frm in Application.OpenForms.Cast<Form>().ToList()) {
                if (frm != _mainForm) {
                    frm.Visible = false;
                    frm.Close();
                }
            }

            // Views are rebuilt from fresh combined info. A remote-access-disabled error is
            // ignored so the method can wait for the next connection. Other errors are shown, and
            // the old views stay in place.
            FError err = null;
            JToken combinedInfo = ArqAgentAPI.Shared.CombinedInfo(ref err);
            if (combinedInfo == null) {
                if (err.Code == FError.ERROR_REMOTE_ACCESS_DISABLED) {
                    // Continue waiting for the websocket connection to be reestablished
                    return;
                }
                AlertWindowController wc = new AlertWindowController("Error", err.Description);
                wc.ShowModalDialog(_mainForm, delegate (ModalResponse response) {
                    // do nothing
                });
                return;
            }

            this.InitializeViewsFromCombinedInfo(combinedInfo);
            // After the rebuild, the activities node reloads its list from scratch.
            _activitiesOVN.Reload();
            MainForm.Shared.InvalidateSidebar();
        }

        /// <summary>
        /// Handled on the UI thread through Invoke. A close status of 1002 or 1008 sends startup
        /// back to LogIn and reruns it, which logs in again. Any other status only schedules a
        /// socket retry.
        /// </summary>
        public void AgentSocketDidDisconnect(AgentSocket theAgentSocket, int theCloseStatus) {
            log.Debug("agent socket did disconnect");
            MainForm.Shared.Invoke((Action)delegate () {
                if (theCloseStatus == 1002 || theCloseStatus == 1008) {
                    _startupState = StartupState.LogIn;
                    StartUp();
                    return;
                }
                ReconnectLater();
            });
        }

        public void AgentSocketConnectDidFail(AgentSocket theAgentSocket, FError theError) {
            MainForm.Shared.Invoke((Action)delegate () {
                // A failed connect attempt is retried after the same delay as a disconnect.
                ReconnectLater();
            });
        }

        /// <summary>
        /// Schedules one reconnect with a due time of retryIntervalSeconds * 1000 ms and a period
        /// of -1, which makes the System.Threading.Timer fire once. The callback runs on a
        /// thread-pool thread and uses Invoke to reach the UI thread, so ReconnectWebSocket's
        /// main-thread check holds. Each call replaces retryTimer, so repeated failures keep
        /// scheduling single attempts.
        /// </summary>
        private void ReconnectLater() {
            Program.CheckForMainThread();
            retryTimer = new System.Threading.Timer(delegate (object state) {
                MainForm.Shared.Invoke((Action)delegate () {
                    ReconnectWebSocket();
                });
            }, null, retryIntervalSeconds * 1000, -1);
        }

        /// <summary>
        /// Every activity update goes to the activities and storage location nodes. The method then
        /// does type-specific follow-up and redraws only the parts tied to the current selection,
        /// finishing with a sidebar redraw.
        /// </summary>
        public void AgentSocketActivityDidUpdate(AgentSocket theAgentSocket, Activity theActivity) {
            _activitiesOVN.ActivityDidUpdate(theActivity);
            _storageLocationsOVN.ActivityDidUpdate(theActivity);

            //Show recovered destination if activity type is recover
            if (theActivity.ActivityType.Equals("recover")) {
                // When a recover activity finishes, its backup set is marked recovered, and the
                // right-hand view is refreshed if that set is selected.
                if (theActivity.FinishedDateUtc != null) {
                    _storageLocationsOVN.BackupSetWasRecovered(theActivity.BackupSetUUID);
                    if (SelectedOVN != null && SelectedOVN is BackupSetOVN) {
                        if ((SelectedOVN as BackupSetOVN).BackupSetUUID.Equals(theActivity.BackupSetUUID)) {
                            _mainForm.ResetRightSideView();
                        }
                    }
                }
            }

            if (theActivity.ActivityType.Equals("backup")) {
                if (theActivity.BackupPlanDbId == null) {
                    log.Error("unexpected null Activity backupPlanDbId");
                } else {
                    // A backup activity becomes the plan's latest activity, which the
                    // running-backup guards in the command methods read.
                    LatestBackupActivityByPlanDbId[theActivity.BackupPlanDbId.Value] = theActivity;
                    _activeBackupsOVN.ActivityDidUpdate(theActivity);
                }
            }
            if (SelectedOVN != null) {
                if (SelectedOVN is ActiveBackupOVN) {
                    if (theActivity.BackupPlanDbId != null) {
                        ActiveBackupOVN aovn = SelectedOVN as ActiveBackupOVN;
                        if (aovn.BackupPlan.PlanDbId.Value == theActivity.BackupPlanDbId.Value) {
                            // The stored size is reloaded when the activity finishes or when the
                            // cached size is stale. Example: a size loaded at t=0 for plan 5 is
                            // not reloaded by an unfinished update at t=15 (15 < 20), is reloaded
                            // at t=25, and a finished update reloads at any time.
                            if (theActivity.FinishedDateUtc != null || this.StoredSizeIsStaleForBackupPlan(aovn.BackupPlan)) {
                                this.LoadStoredSizeForBackupPlan(aovn.BackupPlan);
                            }
                            _mainForm.ResetRightSideView();

                            if (theActivity.FinishedDateUtc != null) {
                                LoadLastBackupTimeForBackupPlan(aovn.BackupPlan);
                            }
                        }
                    }
                } else if (SelectedOVN is ActivityOVN) {
                    ActivityOVN aovn = SelectedOVN as ActivityOVN;
                    if (aovn.Activity.UUID.Equals(theActivity.UUID)) {
                        _mainForm.ResetRightSideView();
                    }
                }
            }

            MainForm.Shared.InvalidateSidebar();
        }

        /// <summary>
        /// Caches the plan and adds it to both trees with its storage location and any known latest
        /// activity. The plan's storage location must already be in StorageLocationsById.
        /// </summary>
        public void AgentSocketBackupPlanWasAdded(AgentSocket theAgentSocket, BackupPlan theBackupPlan) {
            BackupPlansByDbId[theBackupPlan.PlanDbId.Value] = theBackupPlan;
            StorageLocation sl = StorageLocationsById[theBackupPlan.StorageLocationDbId.Value];
            Activity activity = null;
            if (LatestBackupActivityByPlanDbId.ContainsKey(theBackupPlan.PlanDbId.Value)) {
                activity = LatestBackupActivityByPlanDbId[theBackupPlan.PlanDbId.Value];
            }
            _activeBackupsOVN.BackupPlanWasAdded(theBackupPlan, sl, activity);
            _storageLocationsOVN.BackupPlanWasAdded(theBackupPlan, sl, activity);

            MainForm.Shared.InvalidateSidebar();
        }
        /// <summary>
        /// Replaces the cached plan. The storage location is looked up only when the plan has a
        /// StorageLocationDbId; otherwise null is passed. BackupPlanWasModified then lets open
        /// views refresh.
        /// </summary>
        public void AgentSocketBackupPlanWasModified(AgentSocket theAgentSocket, BackupPlan theBackupPlan) {
            BackupPlansByDbId[theBackupPlan.PlanDbId.Value] = theBackupPlan;

            StorageLocation sl = null;
            if (theBackupPlan.StorageLocationDbId != null) {
                sl = StorageLocationsById[theBackupPlan.StorageLocationDbId.Value];
            }
            _activeBackupsOVN.BackupPlanWasModified(theBackupPlan, sl);
            _storageLocationsOVN.BackupPlanWasModified(theBackupPlan);
            BackupPlanWasModified(this, new EventArgs());

            MainForm.Shared.InvalidateSidebar();
        }

        public void AgentSocketStorageLocationWasAdded(AgentSocket theAgentSocket, StorageLocation theStorageLocation) {
            // Adds or replaces the location; a new ARQ_PREMIUM location is also passed to the
            // preferences window.
            StorageLocationsById[theStorageLocation.DbId.Value] = theStorageLocation;
            _storageLocationsOVN.StorageLocationWasAdded(theStorageLocation);
            if (theStorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                _preferencesWindowController.ArqPremiumStorageLocationDidChange(theStorageLocation);
            }

            MainForm.Shared.InvalidateSidebar();
        }

        public void AgentSocketStorageLocationWasModified(AgentSocket theAgentSocket, StorageLocation theStorageLocation) {
            StorageLocationsById[theStorageLocation.DbId.Value] = theStorageLocation;
            // The preferences window learns of an ARQ_PREMIUM change before the tree does and
            // before StorageLocationWasModified is raised.
            if (theStorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                _preferencesWindowController.ArqPremiumStorageLocationDidChange(theStorageLocation);
            }

            _storageLocationsOVN.StorageLocationWasModified(theStorageLocation);
            StorageLocationWasModified(this, new EventArgs());

            MainForm.Shared.InvalidateSidebar();
        }

        /// <summary>
        /// Stores the pushed license, which raises ArqLicenseJSONChanged even when it is null. A
        /// null license opens the license window on a later message-loop pass, and startup reruns
        /// from LoadArq5Settings when that window closes. The preferences window gets the pushed
        /// value right away, not the one chosen in the window.
        /// </summary>
        public void AgentSocketArqLicenseDidChange(AgentSocket theAgentSocket, JObject theArqLicenseJSON) {
            ArqLicenseJSON = theArqLicenseJSON;
            if(theArqLicenseJSON == null) {
                _mainForm.BeginInvoke((Action)delegate () {
                    ConfigureLicenseWindowController wc = new ConfigureLicenseWindowController(_mainForm, new List<StorageLocation>(StorageLocationsById.Values), theArqLicenseJSON, false);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {
                        if (wc.ArqLicenseJSON != null) {
                            ArqLicenseJSON = wc.ArqLicenseJSON;
                        }
                        RestoreOnlyMode = wc.RestoreOnlyMode;
                        _startupState = StartupState.LoadArq5Settings;
                        StartUp();
                    });
                });
            }
            _preferencesWindowController.ArqLicenseDidChange(theArqLicenseJSON);
            MainForm.Shared.InvalidateSidebar();
        }

        public void AgentSocketArqAgentConfigDidChange(AgentSocket theAgentSocket, JObject theArqAgentConfigJSON) {
            _preferencesWindowController.ArqAgentConfigDidChange(theArqAgentConfigJSON);
        }

        public void AgentSocketBackupPlanNoBackups(AgentSocket theAgentSocket, BackupPlan theBackupPlan, uint theDays) {
            // This method is not currently used on the Windows client
        }

        /// <summary>
        /// Applies a pushed log level the same way LoginDidFinish applies the initial one.
        /// </summary>
        public void AgentSocketLogLevelDidChange(int theLogLevel) {
            FError myError = null;
            if (!HSLog.SetLogLevel((HSLogLevel)theLogLevel, ref myError)) {
                log.Error("failed to set log level: " + myError.Description);
            }
        }

        /// <summary>
        /// The change is forwarded to the storage locations node and the sidebar is redrawn; folder
        /// deletion and record creation below follow the same pattern.
        /// </summary>
        public void AgentSocketBackupRecordWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID, DateTime theCreationDateUtc) {
            _storageLocationsOVN.BackupRecordWasDeleted(theSLDbId, theBackupSetUUID, theBackupFolderUUID, theCreationDateUtc);
            MainForm.Shared.InvalidateSidebar();
        }
        public void AgentSocketBackupFolderWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID) {
            _storageLocationsOVN.BackupFolderWasDeleted(theSLDbId, theBackupSetUUID, theBackupFolderUUID);
            MainForm.Shared.InvalidateSidebar();
        }
        public void AgentSocketBackupRecordWasCreated(AgentSocket theAgentSocket, long theSLDbId, JObject theJSON) {
            _storageLocationsOVN.BackupRecordWasCreated(theSLDbId, theJSON);
            MainForm.Shared.InvalidateSidebar();
        }

        public void AgentSocketArq7UpdateAvailable(AgentSocket theAgentSocket, JObject theUpdateJSON, bool theShowImmediate) {
            // This method is not currently used on the Windows client
        }
        public void AgentSocketSuppressAllUserNotificationsDidChange(bool theSuppressAllUserNotifications) {
            // This method is not currently used on the Windows client
        }
        public void AgentSocketCacheUsageReportSendDidFail(AgentSocket theAgentSocket, string theErrorMessage) {
            // This method is not currently used on the Windows client
        }

        public void AgentSocketComputerRemovedFromSubscription(AgentSocket theAgentSocket, long theStorageLocationDbId, string theStorageLocationName) {
            // Unknown DbIds are ignored. For a known location, null is passed for both the tree
            // node and the error.
            StorageLocation theSL = null;
            this.StorageLocationsById.TryGetValue(theStorageLocationDbId, out theSL);
            if (theSL == null) {
                return;
            }

            AccessWasRevokedForStorageLocation(theSL, null, null);
        }

        /*
         * Storage size and last backup time
         */
        private static readonly Double StoredSizeRefreshIntervalSeconds = 20;
        /// <summary>
        /// These hold the time and plan of the last stored-size request, read by
        /// StoredSizeIsStaleForBackupPlan. Both are set before the request is made, so a failed
        /// request also counts as a load.
        /// </summary>
        private DateTime? _lastStoredSizeLoadUtc;
        private long? _lastStoredSizeLoadPlanDbId;

        // The stored size is "stale" and should be reloaded if it was loaded for a different backup plan
        // or if at least <StoredSizeRefreshIntervalSeconds> have elapsed since it was loaded.
        private bool StoredSizeIsStaleForBackupPlan(BackupPlan theBackupPlan) {
            // The comparison is on nullable values, so a plan with a different DbId, or a first
            // call with nothing loaded yet, counts as stale.
            if (!_lastStoredSizeLoadUtc.HasValue || _lastStoredSizeLoadPlanDbId != theBackupPlan.PlanDbId) {
                return true;
            }
            // A size loaded 19.9 seconds ago is fresh; one loaded 20 seconds ago is stale.
            return (DateTime.UtcNow - _lastStoredSizeLoadUtc.Value).TotalSeconds >= MainWindowController.StoredSizeRefreshIntervalSeconds;
        }

        /// <summary>
        /// Writes HasBeenRun and TotalStoredBytes onto the plan object itself, so any node or badge
        /// reading that BackupPlan sees the new values. TotalStoredBytes may become null. A failure
        /// is logged and leaves the plan unchanged.
        /// </summary>
        private void LoadStoredSizeForBackupPlan(BackupPlan theBackupPlan) {
            _lastStoredSizeLoadUtc = DateTime.UtcNow;
            _lastStoredSizeLoadPlanDbId = theBackupPlan.PlanDbId;
            FError myError = null;
            JObject storedSizeJSON = ArqAgentAPI.Shared.StoredSizeForBackupPlan(theBackupPlan, ref myError);
            if (storedSizeJSON == null) {
                log.Error("error getting stored size for backup plan " + theBackupPlan.PlanUUID + ": " + myError.Description);
                return;
            }

            theBackupPlan.HasBeenRun = JObjects.BoolValue(storedSizeJSON, "hasBeenRun");
            theBackupPlan.TotalStoredBytes = JObjects.LongValueOrNull(storedSizeJSON, "totalStoredBytes");
        }

        /// <summary>
        /// Sets BackupPlanLastBackup to the last backup time in local time with the short "g"
        /// pattern. It sets "--" when the call fails or no time is recorded.
        /// </summary>
        private void LoadLastBackupTimeForBackupPlan(BackupPlan theBackupPlan) {
            FError myError = null;
            JObject backupTimesJSON = ArqAgentAPI.Shared.BackupTimesForBackupPlan(theBackupPlan, ref myError);
            if (backupTimesJSON == null) {
                log.Error("error getting next backup times: " + myError.Description);
                BackupPlanLastBackup = "--";
                return;
            }
            DateTime? lastBackupTimeUtc = JObjects.DateValue(backupTimesJSON, "lastBackupTime");
            if (lastBackupTimeUtc != null) {
                DateTime lastBackupTime = lastBackupTimeUtc.Value.ToLocalTime();
                BackupPlanLastBackup = lastBackupTime.ToString("g");
            } else {
                BackupPlanLastBackup = "--";
            }
        }
    }
}
