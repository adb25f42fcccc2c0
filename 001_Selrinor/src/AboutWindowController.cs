/*
 * Shows the app's name and version in a modal FieldsForm over the parent form; its single OK
 * button only dismisses the form, and nothing is reported back.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	public class AboutWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;

		public AboutWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("About " + Program.Name, Program.Name + " version " + BackupApp.AppVersion, "OK", null);
			_form.okButton.Click += delegate (object a, EventArgs b) { _form.Dismiss(); };
		}

		public void ShowModalDialog() {
			_form.ShowDialog(_parentForm);
		}
	}
}
