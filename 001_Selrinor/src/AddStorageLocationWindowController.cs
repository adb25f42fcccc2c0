/*
 * Shows the provider chooser. On OK it closes the chooser and opens the chosen provider's next
 * step. B2, Filebase and Wasabi get this controller's handler and report to it themselves.
 * Key-based providers go through ShowProviderForm, which retries in place on errors. Sign-in and
 * folder providers go through Finish, which shows the error and reports Cancel. _handler must be
 * set by ShowModalWindowWithCompletionHandler before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Picks a storage provider, then runs that provider's steps (keys, bucket, sign-in or
	/// folder) and has the agent add the storage location. The handler gets OK with the new
	/// location, or Cancel with null. A provider form stays open with the agent's error until the
	/// user corrects it or cancels.
	/// </summary>
	public class AddStorageLocationWindowController
	{
		public event EventHandler OKEnabledChanged = delegate { };

		/// <summary>
		/// The ref parameter lets a provider's lambda return null and hand back an error, which
		/// ShowProviderForm then shows.
		/// </summary>
		private delegate StorageLocation AddCall(ref FError error);

		private Form _parentForm;
		private AddStorageLocationForm _form;
		private Action<ModalResponse, StorageLocation> _handler;
		private string _selectedProviderType;
		private bool _okEnabled;

		public AddStorageLocationWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new AddStorageLocationForm(this);
		}

		/// <summary>
		/// Setting a provider also drives OKEnabled, so clearing it to null disables OK.
		/// </summary>
		public string SelectedProviderType {
			get { return _selectedProviderType; }
			set {
				_selectedProviderType = value;
				OKEnabled = value != null;
			}
		}

		/// <summary>
		/// The event fires only when the flag flips, not on every provider change that keeps it
		/// true.
		/// </summary>
		public bool OKEnabled {
			get { return _okEnabled; }
			set {
				if (_okEnabled != value) {
					_okEnabled = value;
					OKEnabledChanged(this, new EventArgs());
				}
			}
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, StorageLocation> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// The chooser is closed before dispatching, so each provider's dialog opens over the
		/// original parent and not over the chooser.
		/// </summary>
		public void OK() {
			_form.Visible = false;
			_form.Close();
			string type = _selectedProviderType;
			if (type == ProviderType.S3) {
				AddS3();
			} else if (type == ProviderType.B2) {
				new AddB2StorageLocationWindowController(_parentForm).ShowModalWindowWithCompletionHandler(_handler);
			} else if (type == ProviderType.FILEBASE) {
				new AddFilebaseStorageLocationWindowController(_parentForm).ShowModalWindowWithCompletionHandler(_handler);
			} else if (type == ProviderType.WASABI) {
				new AddWasabiStorageLocationWindowController(_parentForm).ShowModalWindowWithCompletionHandler(_handler);
			} else if (type == ProviderType.MEGAS4 || type == ProviderType.STORJ) {
				AddMegaS4OrStorj(type == ProviderType.STORJ);
			} else if (type == ProviderType.S3_COMPATIBLE) {
				AddS3Compatible();
			} else if (type == ProviderType.SFTP) {
				AddSFTP();
			} else if (type == ProviderType.PCLOUD) {
				AddPCloud();
			} else if (type == ProviderType.DROPBOX || type == ProviderType.ONE_DRIVE || type == ProviderType.SHARE_POINT) {
				AddOAuth(type);
			} else if (type == ProviderType.GOOGLE_DRIVE || type == ProviderType.GOOGLE_CLOUD_STORAGE) {
				AddGoogle(type == ProviderType.GOOGLE_CLOUD_STORAGE);
			} else if (type == ProviderType.FOLDER) {
				AddFolder();
			} else {
				_handler(ModalResponse.Cancel, null);
			}
		}

		public void Cancel() {
			_form.Visible = false;
			_form.Close();
			_handler(ModalResponse.Cancel, null);
		}

		/// <summary>
		/// The region combo is filled from AllRegions in order, so its selected index picks the
		/// matching region; it starts at the first entry. Only the key pair and bucket name are
		/// required.
		/// </summary>
		private void AddS3() {
			FieldsForm form = new FieldsForm("Amazon Web Services", null, "Add Storage Location", "Cancel");
			TextBox keyId = form.AddTextBox("Access Key ID:", "", false);
			TextBox secret = form.AddTextBox("Secret Access Key:", "", true);
			TextBox bucket = form.AddTextBox("Bucket name:", "", false);
			CheckBox create = form.AddCheckBox("Create this bucket", true);
			List<AWSRegion> regions = AWSRegion.AllRegions;
			ComboBox region = form.AddComboBox("Region for a new bucket:", regions.ConvertAll(r => r.DisplayName), 0);
			ShowProviderForm(form, new TextBox[] { keyId, secret, bucket }, (ref FError e) => ArqAgentAPI.Shared.AddS3StorageLocation(keyId.Text.Trim(), secret.Text.Trim(), bucket.Text.Trim(), create.Checked, regions[region.SelectedIndex].RegionName, ref e));
		}

		/// <summary>
		/// Storj and MEGA S4 share one form. Storj's endpoint is prefilled, and MEGA S4's starts
		/// empty but is still required.
		/// </summary>
		private void AddMegaS4OrStorj(bool theIsStorj) {
			FieldsForm form = new FieldsForm(theIsStorj ? "Storj" : "MEGA S4", null, "Add Storage Location", "Cancel");
			TextBox keyId = form.AddTextBox("Access Key ID:", "", false);
			TextBox secret = form.AddTextBox("Secret Access Key:", "", true);
			TextBox endpoint = form.AddTextBox("Endpoint:", theIsStorj ? "https://gateway.storjshare.io" : "", false);
			TextBox bucket = form.AddTextBox("Bucket name:", "", false);
			CheckBox create = form.AddCheckBox("Create this bucket", true);
			if (theIsStorj) {
				ShowProviderForm(form, new TextBox[] { keyId, secret, endpoint, bucket }, (ref FError e) => ArqAgentAPI.Shared.AddStorjStorageLocation(keyId.Text.Trim(), secret.Text.Trim(), endpoint.Text.Trim(), bucket.Text.Trim(), create.Checked, ref e));
			} else {
				// MEGA S4's agent call takes the endpoint after the create flag, whereas Storj's
				// takes it before the bucket name.
				ShowProviderForm(form, new TextBox[] { keyId, secret, endpoint, bucket }, (ref FError e) => ArqAgentAPI.Shared.AddMegaS4StorageLocation(keyId.Text.Trim(), secret.Text.Trim(), bucket.Text.Trim(), create.Checked, endpoint.Text.Trim(), ref e));
			}
		}

		private void AddS3Compatible() {
			FieldsForm form = new FieldsForm("S3-Compatible Server", null, "Add Storage Location", "Cancel");
			TextBox serverURL = form.AddTextBox("Server URL:", "https://", false);
			TextBox region = form.AddTextBox("Region (optional):", "", false);
			TextBox keyId = form.AddTextBox("Access Key ID:", "", false);
			TextBox secret = form.AddTextBox("Secret Access Key:", "", true);
			TextBox bucket = form.AddTextBox("Bucket name:", "", false);
			ShowProviderForm(form, new TextBox[] { serverURL, keyId, secret, bucket }, (ref FError e) => ArqAgentAPI.Shared.AddS3CompatibleStorageLocation(serverURL.Text.Trim(), region.Text.Trim().Length > 0 ? region.Text.Trim() : null, keyId.Text.Trim(), secret.Text.Trim(), bucket.Text.Trim(), ref e));
		}

		/// <summary>
		/// Host, port and username are required. The credential fields are optional here, since
		/// either a password or a key file may be given.
		/// </summary>
		private void AddSFTP() {
			FieldsForm form = new FieldsForm("SFTP", "Enter a password, or the path of a private key file.", "Add Storage Location", "Cancel");
			TextBox hostname = form.AddTextBox("Host name:", "", false);
			TextBox port = form.AddTextBox("Port:", "22", false);
			TextBox username = form.AddTextBox("Username:", "", false);
			TextBox password = form.AddTextBox("Password:", "", true);
			TextBox keyFile = form.AddTextBox("Private key file:", "", false);
			TextBox passphrase = form.AddTextBox("Key passphrase:", "", true);
			TextBox path = form.AddTextBox("Folder on server:", "", false);
			ShowProviderForm(form, new TextBox[] { hostname, port, username }, (ref FError e) => {
				int portNumber;
				// The port is checked inside the add call, so a bad value shows through the same
				// error alert and the form stays open. E.g. "0" or "70000" is rejected, and "22"
				// passes.
				if (!int.TryParse(port.Text.Trim(), out portNumber) || portNumber <= 0 || portNumber > 65535) {
					e = new FError("AddStorageLocationErrorDomain", -1, "Please enter a port number between 1 and 65535.");
					return null;
				}
				// An empty key file path means password authentication. A given key file means the
				// password is ignored and null is sent instead.
				bool usePassword = keyFile.Text.Trim().Length == 0;
				// The password and passphrase are sent untrimmed. An empty passphrase or folder is
				// sent as null.
				return ArqAgentAPI.Shared.AddSFTPStorageLocation(hostname.Text.Trim(), portNumber, username.Text.Trim(), usePassword,
					usePassword ? password.Text : null, usePassword ? null : keyFile.Text.Trim(), passphrase.Text.Length > 0 ? passphrase.Text : null,
					path.Text.Trim().Length > 0 ? path.Text.Trim() : null, ref e);
			});
		}

		/// <summary>
		/// The region combo's index picks the API host: index 0 takes the first entry and index 1
		/// the second, matching the two combo entries.
		/// </summary>
		private void AddPCloud() {
			string[] hostnames = { "api.pcloud.com", "eapi.pcloud.com" };
			FieldsForm form = new FieldsForm("pCloud", "Sign in to pCloud in your web browser, then paste the access token it shows.", "Add Storage Location", "Cancel");
			form.AddButton("Open pCloud in Browser", delegate (object a, EventArgs b) {
				try {
					Process.Start("https://my.pcloud.com/oauth2/authorize?response_type=token&client_id=" + Uri.EscapeDataString(PCloudConstants.ClientId) + "&redirect_uri=" + Uri.EscapeDataString("https://store.vendor.example/oauth"));
				} catch (Exception ex) {
					// A failure to start the browser is shown over the pCloud form, which stays
					// open for a pasted token.
					new AlertWindowController("Error", ex.Message).ShowModalDialog(form, null);
				}
			});
			TextBox token = form.AddTextBox("Access token:", "", false);
			ComboBox region = form.AddComboBox("Data region:", new string[] { "United States", "Europe" }, 0);
			ShowProviderForm(form, new TextBox[] { token }, (ref FError e) => ArqAgentAPI.Shared.AddPCloudStorageLocation(token.Text.Trim(), hostnames[region.SelectedIndex], ref e));
		}

		/// <summary>
		/// A cancelled sign-in reports Cancel. Otherwise a sign-in error, or the agent's error,
		/// goes to Finish. The access token is used for Dropbox, and the refresh token with the
		/// SharePoint flag for the other two types.
		/// </summary>
		private void AddOAuth(string theProviderType) {
			OAuthAuthenticateWindowController wc = theProviderType == ProviderType.DROPBOX ? OAuthAuthenticateWindowController.NewDropboxController(_parentForm) : OAuthAuthenticateWindowController.NewOneDriveController(_parentForm);
			wc.ShowModalWindowWithCompletionHandler(delegate (bool canceled, FError error, string accessToken, string refreshToken) {
				if (canceled) {
					_handler(ModalResponse.Cancel, null);
					return;
				}
				FError myError = error;
				StorageLocation sl = null;
				if (myError == null) {
					if (theProviderType == ProviderType.DROPBOX) {
						sl = ArqAgentAPI.Shared.AddDropboxStorageLocationWithSecret(accessToken, ref myError);
					} else {
						sl = ArqAgentAPI.Shared.AddMSGraphStorageLocationWithRefreshToken(refreshToken, theProviderType == ProviderType.SHARE_POINT, ref myError);
					}
				}
				Finish(sl, myError);
			});
		}

		/// <summary>
		/// Google Drive is added as soon as authorization succeeds. Cloud Storage first asks for a
		/// project, bucket, region and storage class on a provider form.
		/// </summary>
		private void AddGoogle(bool theIsGCS) {
			AuthorizeGoogleWindowController wc = theIsGCS
				? new AuthorizeGoogleWindowController(_parentForm, Strings.ArqDecodedString(GoogleConstants.GoogleCloudStorageClientId), Strings.ArqDecodedString(EncodedSecrets.GoogleCloudStorageClientSecret), GoogleConstants.GoogleCloudStorageOAuthScope)
				: new AuthorizeGoogleWindowController(_parentForm, Strings.ArqDecodedString(GoogleConstants.GoogleDriveClientId), Strings.ArqDecodedString(EncodedSecrets.GoogleDriveClientSecret), GoogleConstants.GoogleDriveOAuthScope);
			wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response, string refreshToken) {
				if (response != ModalResponse.OK) {
					_handler(ModalResponse.Cancel, null);
					return;
				}
				if (!theIsGCS) {
					FError myError = null;
					Finish(ArqAgentAPI.Shared.AddGoogleDriveStorageLocation(null, refreshToken, false, ref myError), myError);
					return;
				}
				// Index i of the storage class combo maps to storageClasses[i], e.g. "Coldline" at
				// index 2 sends "COLDLINE".
				string[] storageClasses = { "STANDARD", "NEARLINE", "COLDLINE", "ARCHIVE" };
				List<GCSRegion> regions = GCSRegion.AllRegions;
				FieldsForm form = new FieldsForm("Google Cloud Storage", null, "Add Storage Location", "Cancel");
				TextBox project = form.AddTextBox("Project number:", "", false);
				TextBox bucket = form.AddTextBox("Bucket name:", "", false);
				CheckBox create = form.AddCheckBox("Create this bucket", true);
				ComboBox region = form.AddComboBox("Region for a new bucket:", regions.ConvertAll(r => r.ToString()), 0);
				ComboBox storageClass = form.AddComboBox("Storage class:", new string[] { "Standard", "Nearline", "Coldline", "Archive" }, 0);
				ShowProviderForm(form, new TextBox[] { project, bucket }, (ref FError e) => ArqAgentAPI.Shared.AddGCSStorageLocation(null, refreshToken, project.Text.Trim(), bucket.Text.Trim(), create.Checked, regions[region.SelectedIndex].Name, storageClasses[storageClass.SelectedIndex], ref e));
			});
		}

		/// <summary>
		/// The folder's title names the location, or else the last component of its path. Disk
		/// identifier plus relative path are used only when both are present, otherwise the plain
		/// path.
		/// </summary>
		private void AddFolder() {
			SelectFolderWindowController wc = new SelectFolderWindowController(_parentForm, true, "Choose");
			wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
				if (response != ModalResponse.OK) {
					_handler(ModalResponse.Cancel, null);
					return;
				}
				FolderNode fn = wc.SelectedFolderNode;
				string name = fn.Title ?? Strings.GetLastPathComponent(fn.Path);
				FError myError = null;
				StorageLocation sl = fn.DiskIdentifier != null && fn.RelativePath != null
					? ArqAgentAPI.Shared.AddFolderStorageLocationWithDiskIdentifierAndRelativePath(fn.DiskIdentifier, fn.RelativePath, name, ref myError)
					: ArqAgentAPI.Shared.AddFolderStorageLocationWithPath(fn.Path, name, ref myError);
				Finish(sl, myError);
			});
		}

		/// <summary>
		/// Shows a provider's form; OK needs every required field filled and then the agent's
		/// answer. The form stays open on an error.
		/// </summary>
		private void ShowProviderForm(FieldsForm theForm, TextBox[] theRequiredFields, AddCall theAddCall) {
			// Each failure, a blank required field or a null from the add call, shows an alert and
			// returns while the form stays open. Only success dismisses it and reports OK.
			theForm.okButton.Click += delegate (object a, EventArgs b) {
				foreach (TextBox field in theRequiredFields) {
					if (field.Text.Trim().Length == 0) {
						new AlertWindowController("Missing information", "Please fill in all required fields.").ShowModalDialog(theForm, null);
						return;
					}
				}
				FError myError = null;
				StorageLocation sl = theAddCall(ref myError);
				if (sl == null) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(theForm, null);
					return;
				}
				theForm.Dismiss();
				_handler(ModalResponse.OK, sl);
			};
			theForm.cancelButton.Click += delegate (object a, EventArgs b) {
				theForm.Dismiss();
				_handler(ModalResponse.Cancel, null);
			};
			// ShowDialog blocks until the form is dismissed, so both click handlers must be
			// attached before this call.
			theForm.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Unlike ShowProviderForm there is no retry. The error is shown over the parent and the
		/// whole flow ends as Cancel.
		/// </summary>
		private void Finish(StorageLocation theSL, FError theError) {
			if (theSL == null) {
				new AlertWindowController("Error", theError.Description).ShowModalDialog(_parentForm, null);
				_handler(ModalResponse.Cancel, null);
				return;
			}
			_handler(ModalResponse.OK, theSL);
		}
	}
}
