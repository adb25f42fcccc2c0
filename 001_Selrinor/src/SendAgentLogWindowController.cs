/*
 * Collects an address and asks the agent to mail its log, closing the form only when the agent
 * accepts the request.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Has the agent email its log to support, with the user's address for the reply.
	/// </summary>
	public class SendAgentLogWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _emailAddressTextBox;

		public SendAgentLogWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Send Agent Log to Support", "Support will reply to this email address:", "Send", "Cancel");
			_emailAddressTextBox = _form.AddTextBox("Your email address:", "", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { Send(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { _form.Dismiss(); };
		}

		public void ShowModalWindow() {
			_form.ShowDialog(_parentForm);
		}

		public void Send() {
			// Surrounding spaces are trimmed, so an address of only spaces counts as missing and
			// keeps the form open.
			string emailAddress = _emailAddressTextBox.Text.Trim();
			if (emailAddress.Length == 0) {
				new AlertWindowController("Missing email address", "Please enter your email address.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			// On failure the form stays open with the address kept, so the user can send again.
			if (!ArqAgentAPI.Shared.SendLog(emailAddress, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			// The confirmation is shown over the parent window because this form is already
			// dismissed.
			new AlertWindowController("Agent log sent", "Your agent log was sent to support.").ShowModalDialog(_parentForm, null);
		}
	}
}
