/*
 * Shows a small form that asks for a number of days, then asks the agent to thin the plan's backup
 * records by that many days. An invalid entry or an agent failure shows an alert and leaves the
 * form open; only success dismisses it.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Debug tool: has the agent thin a plan's backup records as if the given number of days had
	/// passed.
	/// </summary>
	public class ThinBackupRecordsWindowController
	{
		private BackupPlan _backupPlan;
		private FieldsForm _form;
		private TextBox _daysTextBox;

		public ThinBackupRecordsWindowController(BackupPlan theBackupPlan) {
			_backupPlan = theBackupPlan;
			_form = new FieldsForm("Thin Backup Records", "Thin the backup records of " + theBackupPlan.Name + ":", "Thin", "Close");
			_daysTextBox = _form.AddTextBox("Days:", "1", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { Thin(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { _form.Dismiss(); };
		}

		public void ShowWindow() {
			_form.Show();
		}

		public void Thin() {
			long days;
			// Leading and trailing whitespace is ignored. Non-numbers, zero and negatives are
			// refused before the agent is called.
			if (!long.TryParse(_daysTextBox.Text.Trim(), out days) || days <= 0) {
				new AlertWindowController("Invalid number of days", "Please enter a positive integer.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			// Reading PlanDbId.Value requires the plan to have a database id; a null id throws
			// here.
			if (!ArqAgentAPI.Shared.ThinBackupRecords(_backupPlan.PlanDbId.Value, days, ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
		}
	}
}
