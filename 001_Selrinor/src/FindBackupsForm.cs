/*
 * Fills a drop-down with the window controller's backup folder names, selects its current index
 * and writes every change of selection straight back to SelectedBackupFolderIndex. OK and Cancel
 * only call the controller's OK and Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks which backup folder of the plan's backup set to show.
	/// </summary>
	public class FindBackupsForm : ArqForm
	{
		public FindBackupsForm(FindBackupsWindowController theWC) {
			InitializeComponent();

			foreach (string name in theWC.BackupFolderNames) {
				this.backupFoldersComboBox.Items.Add(name);
			}
			// Set before the change handler is attached, so the initial selection is not written
			// back to the controller.
			this.backupFoldersComboBox.SelectedIndex = theWC.SelectedBackupFolderIndex;
			this.backupFoldersComboBox.SelectedIndexChanged += delegate (object a, EventArgs b) {
				theWC.SelectedBackupFolderIndex = this.backupFoldersComboBox.SelectedIndex;
			};
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.OK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.Cancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.messageLabel = new Label { Text = "Show backups of which folder?", Location = new Point(12, 12), AutoSize = true };
			this.backupFoldersComboBox = new ComboBox { Location = new Point(12, 34), Size = new Size(400, 23), DropDownStyle = ComboBoxStyle.DropDownList, TabIndex = 0 };
			this.okButton = new Button { Text = "OK", Location = new Point(256, 70), Size = new Size(75, 23), TabIndex = 1 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(337, 70), Size = new Size(75, 23), TabIndex = 2 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.messageLabel, this.backupFoldersComboBox, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(424, 105);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "FindBackupsForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Find Backups";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label messageLabel;
		private ComboBox backupFoldersComboBox;
		private Button okButton;
		private Button cancelButton;
	}
}
