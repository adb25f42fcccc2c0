/*
 * Collects a license code in a FieldsForm, trims it and passes it to ArqAgentAPI.Shared for
 * activation. An empty code or a null result keeps the form open under an alert, while success
 * dismisses the form and shows a confirmation on the parent form. Cancel just dismisses, and
 * nothing is reported back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Sends the license code the user typed to the agent for activation and shows the agent's
	/// answer. The agent announces the new license over the socket.
	/// </summary>
	public class EnterLicenseCodeWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private List<StorageLocation> _storageLocations;
		private TextBox _licenseCodeTextBox;

		public EnterLicenseCodeWindowController(Form theParentForm, List<StorageLocation> theStorageLocations) {
			_parentForm = theParentForm;
			_storageLocations = theStorageLocations;
			_form = new FieldsForm("Enter License Code", "After purchasing, enter the license code you received:", "Activate", "Cancel");
			_licenseCodeTextBox = _form.AddTextBox("License code:", "", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { _form.Dismiss(); };
		}

		public void ShowModalWindow() {
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			string licenseCode = _licenseCodeTextBox.Text.Trim();
			if (licenseCode.Length == 0) {
				new AlertWindowController("Missing license code", "Please enter your license code.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			// A null result means activation failed, and myError then holds the message shown in
			// the alert below.
			JObject licenseJSON = ArqAgentAPI.Shared.ActivateSelrinor7LicenseCode(licenseCode, ref myError);
			if (licenseJSON == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			// The form is dismissed before the confirmation, so that alert is parented to
			// _parentForm instead of the closed form.
			_form.Dismiss();
			new AlertWindowController("License activated", "Thank you! This computer's license was activated.").ShowModalDialog(_parentForm, null);
		}
	}
}
