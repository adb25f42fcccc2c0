/*
 * Prompts for one Wi-Fi network name, wording the message for an include list or an exclude list.
 * It reports (OK, name) or (Cancel, null) to the handler stored by
 * ShowModalWindowWithCompletionHandler. Empty and duplicate names raise an alert over the form and
 * leave it open for another try.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks for the name (SSID) of a Wi-Fi network to add to the plan's list. A name already in
	/// the list is refused.
	/// </summary>
	public class EnterWiFiNameWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _nameTextBox;
		private List<string> _existingNames;
		private Action<ModalResponse, string> _handler;

		public EnterWiFiNameWindowController(Form theParentForm, bool theIncludeWiFiNetworks, List<string> theExistingNames) {
			_parentForm = theParentForm;
			_existingNames = theExistingNames;
			string message = theIncludeWiFiNetworks ? "Back up only on this Wi-Fi network:" : "Don't back up on this Wi-Fi network:";
			_form = new FieldsForm("Wi-Fi Network", message, "Add", "Cancel");
			_nameTextBox = _form.AddTextBox("Network name:", "", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, string> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			string name = _nameTextBox.Text.Trim();
			if (name.Length == 0) {
				new AlertWindowController("Missing network name", "Please enter the name of a Wi-Fi network.").ShowModalDialog(_form, null);
				return;
			}
			// The check runs on the trimmed name with List.Contains, so it is exact and
			// case-sensitive: "Home" is refused when "Home" is listed, but "home" is accepted.
			if (_existingNames.Contains(name)) {
				new AlertWindowController("Duplicate network name", name + " is already in the list.").ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			_handler(ModalResponse.OK, name);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel, null);
		}
	}
}
