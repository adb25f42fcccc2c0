using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks for a backup set's encryption password after the agent refused the one it had. The
	/// caller retries its request with EncryptionPassword, and the agent decides whether it is
	/// right.
	/// </summary>
	public class EnterEncryptionPasswordWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _passwordTextBox;
		private Action<ModalResponse> _handler;

		public string EncryptionPassword { get; private set; }

		public EnterEncryptionPasswordWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Encryption Password", "This backup set is encrypted. Enter its encryption password:", "OK", "Cancel");
			_passwordTextBox = _form.AddTextBox("Encryption password:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			if (_passwordTextBox.Text.Length == 0) {
				new AlertWindowController("Missing password", "Please enter the encryption password.").ShowModalDialog(_form, null);
				return;
			}
			EncryptionPassword = _passwordTextBox.Text;
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel);
		}
	}
}
