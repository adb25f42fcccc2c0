/*
 * Asks for the account password and, when the constructor is told two-factor is required, a
 * two-factor code. Continue checks that the fields are filled and asks the agent to verify the
 * entries for the email address. Only on success does it set Password and
 * TwoFactorAuthenticationCode, close the form and call the handler with OK.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks for the account password (and a two-factor code when the account needs one) and has
	/// the agent verify it before the caller uses it.
	/// </summary>
	public class EnterArqPasswordWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private string _emailAddress;
		private TextBox _passwordTextBox;
		/// <summary>
		/// This stays null when two-factor is not required. OK uses that null to leave the code
		/// out.
		/// </summary>
		private TextBox _twoFactorTextBox;
		private Action<ModalResponse> _handler;

		public string Password { get; private set; }
		public string TwoFactorAuthenticationCode { get; private set; }

		public EnterArqPasswordWindowController(Form theParentForm, string theEmailAddress, bool theTwoFactorAuthenticationRequired) {
			_parentForm = theParentForm;
			_emailAddress = theEmailAddress;
			_form = new FieldsForm("Account Password", "Enter the password for " + theEmailAddress + ":", "Continue", "Cancel");
			_passwordTextBox = _form.AddTextBox("Password:", "", true);
			if (theTwoFactorAuthenticationRequired) {
				_twoFactorTextBox = _form.AddTextBox("Two-factor code:", "", false);
			}
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			string password = _passwordTextBox.Text;
			// A missing box gives a null code, while an empty box gives "". Only "" fails the
			// check below.
			string code = _twoFactorTextBox != null ? _twoFactorTextBox.Text.Trim() : null;
			if (password.Length == 0 || (code != null && code.Length == 0)) {
				new AlertWindowController("Missing fields", "Please fill in all fields.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			// A null code is passed through to the agent when the account has no two-factor box.
			if (!ArqAgentAPI.Shared.VerifyAccountPasswordForEmailAddress(password, _emailAddress, code, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			// Both properties are set only after verification succeeds; the code is kept trimmed.
			Password = password;
			TwoFactorAuthenticationCode = code;
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel);
		}
	}
}
