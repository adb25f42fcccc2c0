/*
 * Asks twice for a new app password and checks that it is non-empty and that both entries match.
 * On success it stores the password in Password1 and reports OK to the handler; Cancel reports
 * Cancel.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks for a new app password twice. The caller sends Password1 to the agent.
	/// </summary>
	public class ChooseAppPasswordWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _password1TextBox;
		private TextBox _password2TextBox;
		private Action<ModalResponse> _handler;

		/// <summary>
		/// Set only when OK passes both checks; after Cancel it keeps its earlier value (null on a
		/// fresh controller).
		/// </summary>
		public string Password1 { get; private set; }

		public ChooseAppPasswordWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Set App Password", "Anyone who opens " + Program.Name + " on this computer will need this password.", "Set Password", "Cancel");
			_password1TextBox = _form.AddTextBox("New app password:", "", true);
			_password2TextBox = _form.AddTextBox("Confirm:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		/// <summary>
		/// Sets the handler that OK and Cancel call, so the dialog must be shown through this
		/// method.
		/// </summary>
		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			if (_password1TextBox.Text.Length == 0) {
				new AlertWindowController("Missing password", "Please enter an app password.").ShowModalDialog(_form, null);
				return;
			}
			if (!_password1TextBox.Text.Equals(_password2TextBox.Text)) {
				new AlertWindowController("Passwords don't match", "Please enter the same password twice.").ShowModalDialog(_form, null);
				return;
			}
			// Stored before the dialog closes, so the handler can read it.
			Password1 = _password1TextBox.Text;
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel);
		}
	}
}
