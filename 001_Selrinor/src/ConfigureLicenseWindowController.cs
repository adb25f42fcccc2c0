/*
 * Runs the license dialog. The constructor builds a FieldsForm with three radio choices and two
 * text boxes, ShowModalWindowWithCompletionHandler stores the handler and shows the form modally,
 * and Continue acts on whichever choice is checked. A license code or trial email is sent to the
 * agent through ArqAgentAPI.Shared, and a non-null answer replaces ArqLicenseJSON; restore-only
 * just sets RestoreOnlyMode. An empty field or a failed agent call shows an alert and leaves the
 * dialog open, so only a successful Continue dismisses the form and calls the handler, always with
 * OK. Quit exits the process instead, so the handler never receives a cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Shown at start-up while the computer has no license (or an expired trial). The user enters
	/// a license code or an email address for a trial, which are sent to the agent, or chooses
	/// restore-only mode. ArqLicenseJSON is only ever the agent's answer; Quit ends the app.
	/// </summary>
	public class ConfigureLicenseWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private List<StorageLocation> _storageLocations;
		private RadioButton _licenseCodeRadioButton;
		private TextBox _licenseCodeTextBox;
		private RadioButton _trialRadioButton;
		private TextBox _emailAddressTextBox;
		private RadioButton _restoreOnlyRadioButton;
		/// <summary>
		/// Set by ShowModalWindowWithCompletionHandler; Continue calls it on success, so the dialog
		/// must be shown through that method first.
		/// </summary>
		private Action<ModalResponse> _handler;

		/// <summary>
		/// Starts as the value passed in and is replaced only by a non-null agent answer;
		/// restore-only mode leaves it as it was.
		/// </summary>
		public JObject ArqLicenseJSON { get; private set; }
		public bool RestoreOnlyMode { get; private set; }

		public ConfigureLicenseWindowController(Form theParentForm, List<StorageLocation> theStorageLocations, JObject theArqLicenseJSON, bool theExpired) {
			_parentForm = theParentForm;
			_storageLocations = theStorageLocations;
			ArqLicenseJSON = theArqLicenseJSON;
			string message = theExpired ? "Your free trial has expired. Enter a license code to keep backing up." : "Welcome to " + Program.Name + ". How would you like to use it on this computer?";
			_form = new FieldsForm(Program.Name + " License", message, "Continue", "Quit");
			_licenseCodeRadioButton = _form.AddRadioButton("I have a license code:", true);
			_licenseCodeTextBox = _form.AddTextBox("License code:", "", false);
			_trialRadioButton = _form.AddRadioButton("Start a free trial", false);
			_emailAddressTextBox = _form.AddTextBox("Your email address:", "", false);
			// With an expired trial the trial choice and its email box are disabled, leaving a
			// license code or restore-only.
			_trialRadioButton.Enabled = !theExpired;
			_emailAddressTextBox.Enabled = !theExpired;
			_restoreOnlyRadioButton = _form.AddRadioButton("Only restore files from existing backups", false);
			// Typing in a box checks its radio button, so Continue acts on the field the user just
			// edited.
			_licenseCodeTextBox.TextChanged += delegate (object a, EventArgs b) { _licenseCodeRadioButton.Checked = true; };
			_emailAddressTextBox.TextChanged += delegate (object a, EventArgs b) { _trialRadioButton.Checked = true; };
			_form.okButton.Click += delegate (object a, EventArgs b) { Continue(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				// Ends the process right after dismissing, without calling the handler.
				Environment.Exit(0);
			};
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void Continue() {
			FError myError = null;
			if (_restoreOnlyRadioButton.Checked) {
				RestoreOnlyMode = true;
			} else if (_licenseCodeRadioButton.Checked) {
				// Trimmed so that a code of only spaces counts as missing.
				string licenseCode = _licenseCodeTextBox.Text.Trim();
				if (licenseCode.Length == 0) {
					new AlertWindowController("Missing license code", "Please enter your license code.").ShowModalDialog(_form, null);
					return;
				}
				// A null answer means failure; myError's Description is shown and the dialog stays
				// open for another try.
				JObject licenseJSON = ArqAgentAPI.Shared.ActivateSelrinor7LicenseCode(licenseCode, ref myError);
				if (licenseJSON == null) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
					return;
				}
				ArqLicenseJSON = licenseJSON;
			} else {
				string emailAddress = _emailAddressTextBox.Text.Trim();
				if (emailAddress.Length == 0) {
					new AlertWindowController("Missing email address", "Please enter your email address.").ShowModalDialog(_form, null);
					return;
				}
				JObject licenseJSON = ArqAgentAPI.Shared.StartSelrinor7TrialWithEmailAddress(emailAddress, ref myError);
				if (licenseJSON == null) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
					return;
				}
				ArqLicenseJSON = licenseJSON;
			}
			// Reached only after the chosen option succeeded.
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}
	}
}
