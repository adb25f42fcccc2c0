/*
 * Asks twice for a new encryption password and checks that it is non-empty and that both entries
 * match. It then asks the agent to set it for the plan with _backupPlanDbId. The form closes and
 * the handler gets OK only after the agent accepts; any refusal leaves the form open with an
 * alert.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Sets a new encryption password for a saved plan's backup set through the agent. The
	/// dialog stays open with the agent's error if it refuses.
	/// </summary>
	public class ChangeEncryptionPasswordWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private long _backupPlanDbId;
		private TextBox _password1TextBox;
		private TextBox _password2TextBox;
		private Action<ModalResponse> _handler;

		public ChangeEncryptionPasswordWindowController(Form theParentForm, long theBackupPlanDbId) {
			_parentForm = theParentForm;
			_backupPlanDbId = theBackupPlanDbId;
			_form = new FieldsForm("Change Encryption Password", "If you lose this password, your backup data cannot be recovered.", "Change Password", "Cancel");
			_password1TextBox = _form.AddTextBox("New encryption password:", "", true);
			_password2TextBox = _form.AddTextBox("Confirm:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		/// <summary>
		/// OK and Cancel call _handler, which only this method sets, so the window must be shown
		/// through it before either runs.
		/// </summary>
		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			// Only an empty entry is refused; for example, a single space is accepted.
			if (_password1TextBox.Text.Length == 0) {
				new AlertWindowController("Encryption password", "Please enter an encryption password.").ShowModalDialog(_form, null);
				return;
			}
			// string.Equals compares ordinally, so case and every character must match.
			if (!_password1TextBox.Text.Equals(_password2TextBox.Text)) {
				new AlertWindowController("Encryption password", "Entered encryption passwords do not match.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			if (!ArqAgentAPI.Shared.ChangeEncryptionPassword(_backupPlanDbId, _password1TextBox.Text, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			// Dismissed first, so the handler runs with the dialog already closed.
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel);
		}
	}
}
