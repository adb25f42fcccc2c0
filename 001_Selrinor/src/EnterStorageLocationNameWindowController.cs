/*
 * Shows a one-field FieldsForm filled in with the current name and reports the trimmed result to
 * the handler given to ShowModalWindowWithCompletionHandler, as (OK, name) or (Cancel, null). That
 * method stores the handler before ShowDialog, so it is in place before either button can be
 * clicked.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Renames a storage location; the caller sends the new name to the agent.
	/// </summary>
	public class EnterStorageLocationNameWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _nameTextBox;
		private Action<ModalResponse, string> _handler;

		public EnterStorageLocationNameWindowController(Form theParentForm, string theName) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Rename Storage Location", null, "OK", "Cancel");
			_nameTextBox = _form.AddTextBox("Name:", theName, false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, string> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			// Trimming makes a name of only spaces count as empty: "  " becomes "" and is refused,
			// and the form stays open.
			string name = _nameTextBox.Text.Trim();
			if (name.Length == 0) {
				new AlertWindowController("Missing name", "Please enter a name for the storage location.").ShowModalDialog(_form, null);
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
