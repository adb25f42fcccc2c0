/*
 * Runs a create-backup-plan wizard as a chain of forms that all bind to this controller's
 * properties and events. The flow starts with picking a storage location, then goes to the
 * encryption form, then to the file-selections form. It ends either with a background save of the
 * BackupPlan built in _backupPlan, or with a hand-off to EditBackupPlanWindowController for custom
 * selections. A trial premium location first routes through account-password dialogs and a trial
 * conversion before the wizard may continue. Moving between steps works by hiding one form and
 * showing the next, and the cancel methods step back by swapping visibility. Every step reads the
 * same fields, above all the selected location index and the passwords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace Selrinor
{
    public class CreateBackupPlanWindowController
    {
        /// <summary>
        /// The file-selections step branches on this. CDrive replaces the plan's folder plans with
        /// user-data defaults, AllDrives keeps those from NewWithDefaults, and Custom opens the
        /// full plan editor.
        /// </summary>
        public enum FileSelectionType
        {
            AllDrives = 1,
            CDrive = 2,
            Custom = 3
        }

        private CreateBackupPlanForm _form;
        private Form _parentForm;
        private BackupPlan _backupPlan;
        private JObject _arqLicenseJSON;
        /// <summary>
        /// Only active, non-managed locations are kept in this list. Both the form's combo box and
        /// every index lookup use it.
        /// </summary>
        private List<StorageLocation> _storageLocations;
        private int _selectedStorageLocationIndex;
        /// <summary>
        /// This list and _arqPremiumRegionDescriptions line up by position.
        /// SelectedArqPremiumRegionIndex picks the description shown to the user and the name sent
        /// when a trial is converted.
        /// </summary>
        private List<string> _arqPremiumRegionNames;
        private List<string> _arqPremiumRegionDescriptions;
        private int _selectedArqPremiumRegionIndex;
        private bool _hideRegions = false;
        /// <summary>
        /// This is null while no account password has been obtained. The password dialogs set it,
        /// and it is cleared again whenever a dialog is cancelled or the conversion fails.
        /// </summary>
        private string _accountPassword;
        private CreateBackupPlanEncryptionForm _createBackupPlanEncryptionForm;
        private bool _encrypt;
        private CreateBackupPlanFileSelectionsForm _createBackupPlanFileSelectionsForm;
        private FileSelectionType _fileSelection;

        /// <summary>
        /// The setter raises StorageLocationsChanged on every assignment. Calling Add on the
        /// returned list raises nothing, which is why AddStorageLocation assigns a fresh list
        /// instead.
        /// </summary>
        public List<StorageLocation> StorageLocations
        {
            get
            {
                return _storageLocations;
            }
            set
            {
                _storageLocations = value;
                StorageLocationsChanged(this, new EventArgs());
            }
        }
        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check even
        /// when nothing has subscribed.
        /// </summary>
        public event EventHandler StorageLocationsChanged = delegate (object a, EventArgs b) { return; };

        /// <summary>
        /// Only a real change stores the value, notifies the form, and recomputes region visibility
        /// for the newly selected location.
        /// </summary>
        public int SelectedStorageLocationIndex
        {
            get
            {
                return _selectedStorageLocationIndex;
            }
            set
            {
                if (this._selectedStorageLocationIndex != value) {
                    _selectedStorageLocationIndex = value;
                    SelectedStorageLocationIndexChanged(this, new EventArgs());

                    this.ResetHideArqPremiumRegions();
                }
            }
        }
        public event EventHandler SelectedStorageLocationIndexChanged = delegate (object a, EventArgs b) { return; };

        /// <summary>
        /// This returns the live list, not a copy.
        /// </summary>
        public List<string> ArqPremiumRegionDescriptions
        {
            get
            {
                return _arqPremiumRegionDescriptions;
            }
        }

        /// <summary>
        /// There is no change event here, so a value set from code is not reflected back into the
        /// form's combo box.
        /// </summary>
        public int SelectedArqPremiumRegionIndex
        {
            get
            {
                return _selectedArqPremiumRegionIndex;
            }
            set
            {
                _selectedArqPremiumRegionIndex = value;
            }
        }

        /// <summary>
        /// HideRegionsChanged fires only when the value flips, which is what toggles the form's
        /// region label and combo box.
        /// </summary>
        public bool HideRegions
        {
            get
            {
                return _hideRegions;
            }
            set
            {
                if (_hideRegions != value)
                {
                    _hideRegions = value;
                    HideRegionsChanged(this, new EventArgs());
                }
            }
        }
        public event EventHandler HideRegionsChanged = delegate (object a, EventArgs b) { return; };

        public bool Encrypt
        {
            get
            {
                return _encrypt;
            }
            set
            {
                if (_encrypt != value)
                {
                    _encrypt = value;
                    EncryptChanged(this, new EventArgs());
                }
            }
        }
        public event EventHandler EncryptChanged = delegate (object a, EventArgs b) { return; };

        private string _password1 = "";
        /// <summary>
        /// Any non-empty value turns Encrypt on, but clearing the field never turns it off. Typing
        /// "a" sets Encrypt to true, and deleting back to "" leaves it true.
        /// </summary>
        public string Password1
        {
            get
            {
                return _password1;
            }
            set
            {
                if (!this._password1.Equals(value))
                {
                    _password1 = value;
                    if (_password1.Length > 0)
                    {
                        this.Encrypt = true;
                    }
                }
            }
        }

        private string _password2 = "";
        /// <summary>
        /// Follows the same rule as Password1: a non-empty value switches Encrypt on and an empty
        /// one leaves it unchanged. BackupPlanEncryptionOK compares the two fields.
        /// </summary>
        public string Password2
        {
            get
            {
                return _password2;
            }
            set
            {
                if (!this._password2.Equals(value))
                {
                    _password2 = value;
                    if (_password2.Length > 0)
                    {
                        this.Encrypt = true;
                    }
                }
            }
        }

        public string ConfirmHeaderLabel
        {
            get;set;
        }

        public string EncryptionConfirmLabel
        {
            get;
            set;
        }

        public FileSelectionType FileSelection
        {
            get
            {
                return _fileSelection;
            }
            set
            {
                if (_fileSelection != value)
                {
                    _fileSelection = value;
                    FileSelectionChanged(this, new EventArgs());
                }
            }
        }
        public event EventHandler FileSelectionChanged = delegate (object a, EventArgs b) { return; };

        /// <summary>
        /// The lists must be filled before the form is created, because the form's constructor
        /// reads StorageLocations and ArqPremiumRegionDescriptions straight away.
        /// </summary>
        public CreateBackupPlanWindowController(Form theParentForm, JObject theArqLicenseJSON, List<StorageLocation> theStorageLocations)
        {
            this._parentForm = theParentForm;
            this._arqLicenseJSON = theArqLicenseJSON;
            this._backupPlan = BackupPlan.NewWithDefaults();
            // At this point the form does not exist yet, so the event raised here reaches only the
            // default empty handler; the Add calls below raise nothing.
            this.StorageLocations = new List<StorageLocation>();
            foreach (StorageLocation sl in theStorageLocations)
            {
                if (sl.Active && !sl.Managed)
                {
                    this.StorageLocations.Add(sl);
                }
            }

            this._arqPremiumRegionNames = new List<string>() {
                "US-EAST1",
                "US-CENTRAL1",
                "US-WEST1",
                "EUROPE-NORTH1",
                "EUROPE-WEST1",
                "EUROPE-WEST4",
                "ASIA-SOUTHEAST1",
                "ASIA-EAST1"
            };
            this._arqPremiumRegionDescriptions = new List<string>() {
                "US (South Carolina)",
                "US (Iowa)",
                "US (Oregon)",
                "Finland",
                "Belgium",
                "Netherlands",
                "Singapore",
                "Taiwan",
            };
            this._form = new CreateBackupPlanForm(this);
            // The field already defaults to 0, so this assignment raises no event, which is why
            // region visibility is computed explicitly on the next line.
            this.SelectedStorageLocationIndex = 0;
            this.ResetHideArqPremiumRegions();
        }

        /// <summary>
        /// Opens the location form as a dialog owned by the parent form given to the constructor.
        /// </summary>
        public void ShowModalWindow()
        {
            this._form.ShowDialog(this._parentForm);
        }

        /// <summary>
        /// With no usable locations, the add-location dialog opens at once; cancelling it there
        /// closes the wizard, as AddStorageLocation shows.
        /// </summary>
        public void FormShown()
        {
            if (this.StorageLocations.Count == 0)
            {
                this.AddStorageLocation();
            }
        }

        /// <summary>
        /// On OK, the new location is appended to a copied list and the copy is assigned, which
        /// makes the form rebuild its combo box. The new entry is then selected: with two existing
        /// locations it lands at index 2. On cancel, the wizard closes only if there is still
        /// nothing to choose from.
        /// </summary>
        public void AddStorageLocation()
        {
            AddStorageLocationWindowController wc = new AddStorageLocationWindowController(this._form);
            wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse theResponse, StorageLocation theStorageLocation) {
                if (theResponse == ModalResponse.OK) {
                    List<StorageLocation> sls = new List<StorageLocation>(this.StorageLocations);
                    sls.Add(theStorageLocation);
                    this.StorageLocations = sls;
                    // The list is assigned first, so the combo box already holds the new item when
                    // the index event sets its SelectedIndex.
                    this.SelectedStorageLocationIndex = _storageLocations.Count - 1;
                } else {
                    if (this.StorageLocations.Count == 0) {
                        this.Cancel();
                    }
                }
            });
        }

        /// <summary>
        /// A premium location without a username is handled as a trial and passes through this
        /// method twice. The first pass collects an account password through dialogs, and their
        /// completion handlers call back in. The second pass, now with a password, converts the
        /// trial using the selected region name. Every other location skips straight to naming the
        /// plan and opening the encryption form.
        /// </summary>
        public void ChooseStorageLocationContinue()
        {
            FError myError = null;
            StorageLocation sl = this._storageLocations[this.SelectedStorageLocationIndex];

            // Is this Arq Premium or Arq Premium Trial?
            if (sl.ProviderType.Equals(ProviderType.ARQ_PREMIUM))
            {
                if (sl.Username == null || sl.Username.Length == 0)
                {
                    // Trial with no username or password yet.
                    if (this._accountPassword == null)
                    {
                        ConfirmArqPremiumWindowController wc = new ConfirmArqPremiumWindowController(_form);
                        wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
                            if (response == ModalResponse.OK) {
                                string emailAddress = JObjects.StringValue(this._arqLicenseJSON, "emailAddress");
                                bool twoFactorAuthenticationRequired;
                                // A null result means the request failed and myError describes
                                // why. twoFactorAuthenticationRequired is passed on to the
                                // password dialog.
                                bool? emailVerificationRequired = ArqAgentAPI.Shared.EmailVerificationRequiredForEmailAddress(emailAddress, out twoFactorAuthenticationRequired, ref myError);
                                if (emailVerificationRequired == null) {
                                    new AlertWindowController("Error", myError.Description).ShowModalDialog(this._form);
                                    this._accountPassword = null;
                                } else {
                                    if (emailVerificationRequired.Value) {
                                        EmailVerificationRequiredWindowController wc1 = new EmailVerificationRequiredWindowController(this._form, emailAddress);
                                        wc1.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response1) {
                                            if (response1 == ModalResponse.OK) {
                                                this._accountPassword = wc1.Password;
                                                // This re-entry now finds _accountPassword set and
                                                // falls through to the conversion branch.
                                                this.ChooseStorageLocationContinue();
                                            } else {
                                                this._accountPassword = null;
                                            }
                                        });
                                    } else {
                                        EnterArqPasswordWindowController wc1 = new EnterArqPasswordWindowController(this._form, emailAddress, twoFactorAuthenticationRequired);
                                        wc1.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response1) {
                                            if (response1 == ModalResponse.OK) {
                                                this._accountPassword = wc1.Password;
                                                this.ChooseStorageLocationContinue();
                                            } else {
                                                this._accountPassword = null;
                                            }
                                        });
                                    }
                                }
                            }
                        });
                        // The rest of the method runs only from the re-entrant call made after a
                        // password was entered.
                        return;
                    } else {
                        // Convert trial to full account.
                        string regionName = this._arqPremiumRegionNames[this.SelectedArqPremiumRegionIndex];
                        // On failure the password is cleared, so the next Continue click starts
                        // the password prompts again.
                        if (!ArqAgentAPI.Shared.ConvertToArqPremiumTrialWithPasswordAndRegionName(this._accountPassword, regionName, ref myError)) {
                            this._accountPassword = null;
                            new AlertWindowController("Error", myError.Description).ShowModalDialog(this._form);
                            return;
                        }
                    }
                }
            }

            string storageLocationName = sl.Name;
            string suffix = " free trial";
            // Strips the trailing " free trial" from the name: "Work free trial" becomes "Work",
            // giving "Back up to Work".
            if (storageLocationName.EndsWith(suffix)) {
                storageLocationName = storageLocationName.Substring(0, storageLocationName.Length - suffix.Length);
            }
            this._backupPlan.Name = "Back up to " + storageLocationName;
            this._backupPlan.StorageLocationDbId = sl.DbId.Value;

            this._form.Visible = false;
            // Encryption is switched on before the encryption form is built, so that form opens
            // with it enabled.
            this.Encrypt = true;

            this._createBackupPlanEncryptionForm = new CreateBackupPlanEncryptionForm(this);
            this._createBackupPlanEncryptionForm.ShowDialog(this._form);
        }

        public void Cancel()
        {
            this._form.Visible = false;
            this._form.Close();
        }

        /// <summary>
        /// When encrypting, the password must be non-empty and both entries must match, otherwise
        /// an alert is shown and the step stays open. Both paths then ask for confirmation and move
        /// on only on an OK response. For example, entries "abc" and "abd" raise the mismatch
        /// alert.
        /// </summary>
        public void BackupPlanEncryptionOK()
        {
            if (this.Encrypt) {
                if (this._password1.Length == 0) {
                    AlertWindowController wc = new AlertWindowController("Encryption password", "Please enter an encryption password.");
                    wc.ShowModalDialog(this._createBackupPlanEncryptionForm);
                    return;
                }
                if (!this._password1.Equals(this._password2)) {
                    AlertWindowController wc = new AlertWindowController("Encryption password", "Entered encryption passwords do not match.");
                    wc.ShowModalDialog(this._createBackupPlanEncryptionForm);
                    return;
                }

                AlertWindowController wc2 = new AlertWindowController("Save your encryption password",
                    "Save this password in a password manager or email it to yourself. If you lose this password, your backup data cannot be recovered.",
                    "I Saved It",
                    "Go Back"
                );
                wc2.SetSize(400, 200);
                wc2.ShowModalDialog(this._createBackupPlanEncryptionForm, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        this.BackupPlanEncryptionContinue();
                    }
                });
            } else {
                AlertWindowController wc = new AlertWindowController("Backup data will not be encrypted",
                    "Arq can encrypt your backups with a password only you know, to protect your data privacy. We strongly recommend choosing an encryption password for your backups.",
                    "Continue Without Encryption",
                    "Go Back"
                );
                wc.SetSize(400, 200);
                wc.ShowModalDialog(this._createBackupPlanEncryptionForm, delegate (ModalResponse response) {
                    if (response == ModalResponse.OK) {
                        this.BackupPlanEncryptionContinue();
                    }
                });
            }
        }

        /// <summary>
        /// The AllDrives default is set before the selections form is constructed, so that form
        /// starts with it selected. The form is owned by _parentForm because both earlier forms are
        /// now hidden.
        /// </summary>
        private void BackupPlanEncryptionContinue()
        {
            this._createBackupPlanEncryptionForm.Visible = false;
            // Default:
            this.FileSelection = CreateBackupPlanWindowController.FileSelectionType.AllDrives;
            this._createBackupPlanFileSelectionsForm = new CreateBackupPlanFileSelectionsForm(this);
            this._createBackupPlanFileSelectionsForm.ShowDialog(this._parentForm);
        }

        /// <summary>
        /// Steps back from encryption to location choice by swapping which form is visible.
        /// </summary>
        public void BackupPlanEncryptionCancel()
        {
            this._createBackupPlanEncryptionForm.Visible = false;
            this._form.Visible = true;
        }

        public void BackupPlanFileSelectionsOK()
        {
            FError myError = null;
            StorageLocation sl = this._storageLocations[this.SelectedStorageLocationIndex];
            // A failed query returns null, and it is treated as object lock being unavailable; the
            // error is not reported.
            bool? objectLockIsEnabledForStorageLocationId = ArqAgentAPI.Shared.ObjectLockEnabledForStorageLocationId(sl.DbId.Value, ref myError);
            if (objectLockIsEnabledForStorageLocationId == null) {
                objectLockIsEnabledForStorageLocationId = false;
            }
            this.DoBackupFileSelectionsOK(objectLockIsEnabledForStorageLocationId.Value);
        }

        /// <summary>
        /// Writes the location, encryption flag and object-lock flag into the plan, then branches
        /// on FileSelection. AllDrives and CDrive save directly, with an extra storage-class prompt
        /// for S3 hosts ending in ".amazonaws.com". Custom fetches the volumes and opens the full
        /// plan editor.
        /// </summary>
        private void DoBackupFileSelectionsOK(bool theObjectLockAvailable)
        {
            FError myError = null;

            StorageLocation sl = this._storageLocations[this.SelectedStorageLocationIndex];
            this._backupPlan.StorageLocationDbId = sl.DbId.Value;
            this._backupPlan.IsEncrypted = this.Encrypt;
            this._backupPlan.ObjectLockAvailable = theObjectLockAvailable;

            string storageLocationName = sl.Name;
            string suffix = " free trial";
            if (storageLocationName.EndsWith(suffix)) {
                storageLocationName = storageLocationName.Substring(0, storageLocationName.Length - suffix.Length);
            }

            if (this.FileSelection == CreateBackupPlanWindowController.FileSelectionType.CDrive)
            {
                // The folder plans from NewWithDefaults are dropped and replaced by a single
                // user-data plan, keyed by its own UUID.
                this._backupPlan.BackupFolderPlansByUUID.Clear();

                this._backupPlan.Name = "Back up user data to " + storageLocationName;
                BackupFolderPlan bfp = BackupFolderPlan.NewWithUserDataDefaults();
                this._backupPlan.BackupFolderPlansByUUID[bfp.BackupFolderUUID] = bfp;
            }
            if (this.FileSelection == CreateBackupPlanWindowController.FileSelectionType.AllDrives)
            {
                this._backupPlan.Name = "Back up all drives to " + storageLocationName;
            }
            if (this.FileSelection == CreateBackupPlanWindowController.FileSelectionType.AllDrives || this.FileSelection == CreateBackupPlanWindowController.FileSelectionType.CDrive)
            {
                // Is this Amazon S3?
                if (sl.ProviderType == ProviderType.S3 && sl.Hostname.EndsWith(".amazonaws.com")) {
                    CreateBackupPlanChooseStorageClassWindowController wc = new CreateBackupPlanChooseStorageClassWindowController(this._form);
                    wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response) {
                        if (response == ModalResponse.OK) {
                            string blobStorageClass = wc.SelectedStorageClass;
                            this._backupPlan.BackupFolderPlansByUUID.Values.First().BlobStorageClass = blobStorageClass;

                            this.SaveBackupPlan();
                        }
                    });
                } else {
                    this.SaveBackupPlan();
                }
            }
            else
            {
                // Custom backup plan.
                this._createBackupPlanFileSelectionsForm.Visible = false;
                this._backupPlan.BackupFolderPlansByUUID.Clear();
                JArray volumes = ArqAgentAPI.Shared.Volumes(ref myError);
                if (volumes == null) {
                    new AlertWindowController("Error", myError.Description).ShowModalDialog(this._parentForm);
                    return;
                }

                this._createBackupPlanEncryptionForm.Visible = false;
                this._backupPlan.Name = "Back up to " + storageLocationName;

                // The editor receives the first password only when encryption is on; otherwise it
                // receives null.
                string encryptionPassword = this._encrypt ? this._password1 : null;
                EditBackupPlanWindowController ewc = new EditBackupPlanWindowController(this._parentForm, this._backupPlan, sl, encryptionPassword, null, this._arqLicenseJSON, volumes);
                ewc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response1) {
                });
            }
        }

        /// <summary>
        /// The save request runs on a worker thread, and its result is marshalled back to the UI
        /// thread through _form.BeginInvoke. That callback is what hides the loading dialog and the
        /// selections form, and it shows an alert when the save returned null.
        /// </summary>
        private void SaveBackupPlan()
        {
            LoadingWindowController wc = new LoadingWindowController(this._createBackupPlanFileSelectionsForm, "Saving backup plan");
            Thread t = new Thread(delegate () {
                string encryptionPassword = this._encrypt ? this._password1 : null;
                FError myError = null;
                BackupPlan bp = ArqAgentAPI.Shared.SaveBackupPlan(this._backupPlan, encryptionPassword, null, ref myError);
                this._form.BeginInvoke(new Action(delegate () {
                    wc.HideModalDialog();
                    this._createBackupPlanFileSelectionsForm.Visible = false;
                    if (bp == null) {
                        new AlertWindowController("Error", myError.Description).ShowModalDialog(this._createBackupPlanFileSelectionsForm);
                    } else {
                        // Success. Done.
                    }
                }));
            });
            // The thread is started before the loading dialog is shown; the queued UI callback is
            // what closes that dialog again.
            t.Start();
            wc.ShowModalDialog();
        }

        /// <summary>
        /// Steps back from file selections to the encryption form.
        /// </summary>
        public void BackupPlanFileSelectionsCancel()
        {
            this._createBackupPlanFileSelectionsForm.Visible = false;
            this._createBackupPlanEncryptionForm.Visible = true;
        }

        /// <summary>
        /// Recomputes HideRegions for the currently selected location.
        /// </summary>
        private void ResetHideArqPremiumRegions()
        {
            // With no locations there is nothing to index, so the regions are hidden and the
            // lookup below is skipped.
            if (this._storageLocations.Count == 0) {
                this.HideRegions = true;
                return;
            }

            StorageLocation sl = this.StorageLocations[this.SelectedStorageLocationIndex];
            // Regions are shown only for a premium location with a null username (a trial not yet
            // converted).
            bool showRegions = sl.ProviderType.Equals(ProviderType.ARQ_PREMIUM) && sl.Username == null;
            this.HideRegions = !showRegions;
        }
    }
}
