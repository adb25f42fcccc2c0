/*
 * These controllers edit the settings of a saved storage location. Each one builds a FieldsForm,
 * fills its boxes from a StorageLocation and shows it modally over the parent. On Save, a
 * controller checks the fields and sends the values to ArqAgentAPI.Shared, keyed by the location's
 * DbId. The form is dismissed and the handler called only after the agent accepts. A failed check
 * or an agent error shows an alert over the form and leaves it open.
 * ShowModalWindowWithCompletionHandler must be the way the form is opened, because the button
 * handlers call the stored handler.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Changes the access keys of a key-based storage location (B2, S3, Wasabi, Filebase, MEGA S4,
	/// Storj) through the agent. A blank secret leaves the stored one unchanged. The form stays
	/// open with the agent's error if it refuses.
	/// </summary>
	public class EditKeyParamsWindowController
	{
		/// <summary>
		/// These fields are protected so the label-only subclasses below share this state without
		/// adding any of their own.
		/// </summary>
		protected Form _parentForm;
		protected FieldsForm _form;
		protected StorageLocation _storageLocation;
		private TextBox _keyIdTextBox;
		private TextBox _secretTextBox;
		private Action<ModalResponse> _handler;

		/// <summary>
		/// The secret box always starts empty, so the stored secret is never shown. Only the key ID
		/// is filled in from the location's Username.
		/// </summary>
		public EditKeyParamsWindowController(Form theParentForm, StorageLocation theSL, string theKeyLabel, string theSecretLabel) {
			_parentForm = theParentForm;
			_storageLocation = theSL;
			_form = new FieldsForm(theSL.Name, "Leave the secret blank to keep the current one.", "Save", "Cancel");
			_keyIdTextBox = _form.AddTextBox(theKeyLabel, theSL.Username, false);
			_secretTextBox = _form.AddTextBox(theSecretLabel, "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.Cancel); };
		}

		/// <summary>
		/// The handler is stored before ShowDialog blocks, because the Save and Cancel clicks that
		/// run while the dialog is up call it.
		/// </summary>
		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			// The key ID is required; text that is only spaces counts as empty.
			if (_keyIdTextBox.Text.Trim().Length == 0) {
				new AlertWindowController("Missing key", "Please enter the key ID.").ShowModalDialog(_form, null);
				return;
			}
			// An empty or all-space secret becomes null; for example "  " is sent as null, while "
			// k " is sent as "k".
			string secret = _secretTextBox.Text.Trim().Length > 0 ? _secretTextBox.Text.Trim() : null;
			FError myError = null;
			// The arguments are in the same order as the SFTP call below. The five nulls fill the
			// slots for private key file, passphrase, host, port and folder. DbId.Value throws if
			// the location has no id, so only saved locations can be edited here.
			if (!ArqAgentAPI.Shared.UpdateStorageLocation(_keyIdTextBox.Text.Trim(), secret, null, null, null, null, null, _storageLocation.DbId.Value, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			Close(ModalResponse.OK);
		}

		/// <summary>
		/// The form is dismissed before the handler runs, so the handler sees the dialog already
		/// closed.
		/// </summary>
		protected void Close(ModalResponse theResponse) {
			_form.Dismiss();
			_handler(theResponse);
		}
	}

	/// <summary>
	/// Each subclass only supplies the two field labels; saving and validation all come from the
	/// base class.
	/// </summary>
	public class EditB2ParamsWindowController : EditKeyParamsWindowController
	{
		public EditB2ParamsWindowController(Form theParentForm, StorageLocation theSL) : base(theParentForm, theSL, "Key ID:", "Application Key:") {
		}
	}

	public class EditS3ParamsWindowController : EditKeyParamsWindowController
	{
		public EditS3ParamsWindowController(Form theParentForm, StorageLocation theSL) : base(theParentForm, theSL, "Access Key ID:", "Secret Access Key:") {
		}
	}

	public class EditWasabiParamsWindowController : EditKeyParamsWindowController
	{
		public EditWasabiParamsWindowController(Form theParentForm, StorageLocation theSL) : base(theParentForm, theSL, "Access Key ID:", "Secret Access Key:") {
		}
	}

	public class EditFilebaseParamsWindowController : EditKeyParamsWindowController
	{
		public EditFilebaseParamsWindowController(Form theParentForm, StorageLocation theSL) : base(theParentForm, theSL, "Access Key ID:", "Secret Access Key:") {
		}
	}

	public class EditMegaS4ParamsWindowController : EditKeyParamsWindowController
	{
		public EditMegaS4ParamsWindowController(Form theParentForm, StorageLocation theSL) : base(theParentForm, theSL, "Access Key ID:", "Secret Access Key:") {
		}
	}

	public class EditStorjParamsWindowController : EditKeyParamsWindowController
	{
		public EditStorjParamsWindowController(Form theParentForm, StorageLocation theSL) : base(theParentForm, theSL, "Access Key ID:", "Secret Access Key:") {
		}
	}

	/// <summary>
	/// Changes an SFTP location's server, login and folder. Blank password and passphrase keep
	/// the stored ones.
	/// </summary>
	public class EditSFTPParamsWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private StorageLocation _storageLocation;
		private TextBox _hostnameTextBox;
		private TextBox _portTextBox;
		private TextBox _usernameTextBox;
		private TextBox _passwordTextBox;
		private TextBox _privateKeyPathTextBox;
		private TextBox _passphraseTextBox;
		private TextBox _pathTextBox;
		private Action<ModalResponse> _handler;

		public EditSFTPParamsWindowController(Form theParentForm, StorageLocation theSL) {
			_parentForm = theParentForm;
			_storageLocation = theSL;
			_form = new FieldsForm(theSL.Name, "Leave the password and passphrase blank to keep the current ones.", "Save", "Cancel");
			_hostnameTextBox = _form.AddTextBox("Host name:", theSL.Hostname, false);
			// When the location has no stored port, the box shows 22.
			_portTextBox = _form.AddTextBox("Port:", theSL.Port.HasValue ? theSL.Port.Value.ToString() : "22", false);
			_usernameTextBox = _form.AddTextBox("Username:", theSL.Username, false);
			_passwordTextBox = _form.AddTextBox("Password:", "", true);
			_privateKeyPathTextBox = _form.AddTextBox("Private key file:", theSL.PrivateKeyPath, false);
			_passphraseTextBox = _form.AddTextBox("Key passphrase:", "", true);
			_pathTextBox = _form.AddTextBox("Folder on server:", theSL.Path, false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				_handler(ModalResponse.Cancel);
			};
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			long port;
			// The port must parse as a whole number from 1 to 65535. For example, "70000", "0" and
			// "abc" all fail and keep the form open.
			if (_hostnameTextBox.Text.Trim().Length == 0 || _usernameTextBox.Text.Trim().Length == 0 || !long.TryParse(_portTextBox.Text.Trim(), out port) || port <= 0 || port > 65535) {
				new AlertWindowController("Missing information", "Please enter a host name, a port between 1 and 65535 and a username.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			// The password and passphrase are not trimmed, so surrounding spaces are sent as
			// typed. The private key path and folder are trimmed first, so an all-space entry
			// becomes null.
			if (!ArqAgentAPI.Shared.UpdateStorageLocation(_usernameTextBox.Text.Trim(), BlankToNull(_passwordTextBox.Text), BlankToNull(_privateKeyPathTextBox.Text.Trim()), BlankToNull(_passphraseTextBox.Text),
					_hostnameTextBox.Text.Trim(), port, BlankToNull(_pathTextBox.Text.Trim()), _storageLocation.DbId.Value, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}

		/// <summary>
		/// Only the empty string becomes null. Trimming is left to the caller.
		/// </summary>
		private static string BlankToNull(string theText) {
			return theText.Length > 0 ? theText : null;
		}
	}

	/// <summary>
	/// Changes an S3-compatible location's server, region, keys and bucket through the agent.
	/// </summary>
	public class EditS3CompatibleParamsWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private StorageLocation _storageLocation;
		private TextBox _serverURLTextBox;
		private TextBox _regionTextBox;
		private TextBox _keyIdTextBox;
		private TextBox _secretTextBox;
		private TextBox _bucketTextBox;
		private Action<ModalResponse> _handler;

		public EditS3CompatibleParamsWindowController(Form theParentForm, StorageLocation theSL) {
			_parentForm = theParentForm;
			_storageLocation = theSL;
			string serverURL = theSL.Hostname == null ? "" : (theSL.UseSSL ? "https://" : "http://") + theSL.Hostname + (theSL.Port.HasValue ? ":" + theSL.Port.Value : "");
			// The bucket is taken as the first component of the stored path; a null path is
			// treated as empty, which leaves the bucket box blank.
			string[] pathComponents = Strings.GetPathComponents(theSL.Path ?? "");
			_form = new FieldsForm(theSL.Name, null, "Save", "Cancel");
			_serverURLTextBox = _form.AddTextBox("Server URL:", serverURL, false);
			_regionTextBox = _form.AddTextBox("Region (optional):", theSL.RegionName, false);
			_keyIdTextBox = _form.AddTextBox("Access Key ID:", theSL.Username, false);
			_secretTextBox = _form.AddTextBox("Secret Access Key:", "", true);
			_bucketTextBox = _form.AddTextBox("Bucket name:", pathComponents.Length > 0 ? pathComponents[0] : "", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				_handler(ModalResponse.Cancel);
			};
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			// Unlike the key-only and SFTP controllers, this one requires a non-blank secret, so
			// saving always re-sends the keys.
			if (_serverURLTextBox.Text.Trim().Length == 0 || _keyIdTextBox.Text.Trim().Length == 0 || _secretTextBox.Text.Trim().Length == 0 || _bucketTextBox.Text.Trim().Length == 0) {
				new AlertWindowController("Missing information", "Please fill in the server URL, keys and bucket name.").ShowModalDialog(_form, null);
				return;
			}
			// A blank region is sent as null.
			string region = _regionTextBox.Text.Trim().Length > 0 ? _regionTextBox.Text.Trim() : null;
			FError myError = null;
			// This agent call reports failure by returning null instead of false.
			if (ArqAgentAPI.Shared.UpdateS3CompatibleStorageLocation(_serverURLTextBox.Text.Trim(), region, _keyIdTextBox.Text.Trim(), _secretTextBox.Text.Trim(), _bucketTextBox.Text.Trim(), _storageLocation.DbId.Value, ref myError) == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}
	}
}
