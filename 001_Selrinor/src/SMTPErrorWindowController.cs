using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Shows a failed test email's error together with the SMTP conversation the agent logged.
	/// </summary>
	public class SMTPErrorWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;

		public SMTPErrorWindowController(Form theParentForm, FError theError) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Email Error", theError.Description, "OK", null);
			_form.AddLabel("SMTP connection log:");
			_form.AddTextArea(theError.UserInfo.GetString("ConnectionLog"), 220, true);
			_form.okButton.Click += delegate (object a, EventArgs b) { _form.Dismiss(); };
		}

		public void ShowModalWindow() {
			_form.ShowDialog(_parentForm);
		}
	}
}
