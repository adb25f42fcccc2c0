/*
 * Runs a modal form for an account whose email address still needs verifying. On Continue it
 * checks that a code and a password were typed and that both password boxes match. It then sends
 * the email address, the code and the password to the agent. Only after the agent accepts does it
 * keep the password, dismiss the form and call the handler with OK. Otherwise an alert appears and
 * the form stays open.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// For an account whose email address is not verified yet: takes the verification code that
	/// was emailed and a new account password, and sets the password through the agent. The
	/// agent checks the code.
	/// </summary>
	public class EmailVerificationRequiredWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private string _emailAddress;
		private TextBox _codeTextBox;
		private TextBox _password1TextBox;
		private TextBox _password2TextBox;
		private Action<ModalResponse> _handler;

		/// <summary>
		/// This stays null until the agent accepts the password, so callers should read it only
		/// after an OK response.
		/// </summary>
		public string Password { get; private set; }

		public EmailVerificationRequiredWindowController(Form theParentForm, string theEmailAddress) {
			_parentForm = theParentForm;
			_emailAddress = theEmailAddress;
			_form = new FieldsForm("Verify Email Address", "A verification code was sent to " + theEmailAddress + ". Enter it and choose an account password.", "Continue", "Cancel");
			_codeTextBox = _form.AddTextBox("Verification code:", "", false);
			_password1TextBox = _form.AddTextBox("Account password:", "", true);
			_password2TextBox = _form.AddTextBox("Confirm:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			string code = _codeTextBox.Text.Trim();
			// The code is trimmed but the password is not, so a password made only of spaces
			// passes this check.
			if (code.Length == 0 || _password1TextBox.Text.Length == 0) {
				new AlertWindowController("Missing fields", "Please enter the verification code and a password.").ShowModalDialog(_form, null);
				return;
			}
			// The comparison is ordinal and case-sensitive, so "Abc" and "abc" do not match.
			if (!_password1TextBox.Text.Equals(_password2TextBox.Text)) {
				new AlertWindowController("Passwords don't match", "Please enter the same password twice.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			if (!ArqAgentAPI.Shared.SetAccountPassword(_emailAddress, code, _password1TextBox.Text, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			// The password is stored only after the agent call succeeds, so a refused attempt
			// leaves Password unchanged.
			Password = _password1TextBox.Text;
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel);
		}
	}
}
