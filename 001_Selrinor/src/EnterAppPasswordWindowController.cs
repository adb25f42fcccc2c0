using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks for the app password after the agent refused the one the app had. The entered
	/// password becomes the agent API's key before the handler runs, so the next login uses it;
	/// the agent alone decides whether it is right. Quit ends the app.
	/// </summary>
	public class EnterAppPasswordWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _passwordTextBox;
		private Action<string> _handler;

		public EnterAppPasswordWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm(Program.Name + " App Password", "Enter the app password to use " + Program.Name + ":", "OK", "Quit");
			_passwordTextBox = _form.AddTextBox("App password:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Quit(); };
		}

		public void ShowModalDialogWithCompletionHandler(Action<string> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			if (_passwordTextBox.Text.Length == 0) {
				new AlertWindowController("Missing password", "Please enter the app password.").ShowModalDialog(_form, null);
				return;
			}
			string password = _passwordTextBox.Text;
			ArqAgentAPI.Shared.SetPassword(password);
			_form.Dismiss();
			_handler(password);
		}

		public void Quit() {
			_form.Dismiss();
			System.Environment.Exit(0);
		}
	}
}
