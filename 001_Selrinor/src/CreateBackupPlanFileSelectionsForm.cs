/*
 * The wizard's file-selection page mirrors the controller's FileSelection in three radio buttons:
 * All drives for AllDrives, User data only for CDrive and Let me choose folders for Custom. The
 * form reads the value when built and again on every FileSelectionChanged event, and writes it
 * back whenever a button becomes checked. Continue and Go Back only call
 * BackupPlanFileSelectionsOK and BackupPlanFileSelectionsCancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Wizard's last page: what to back up. A custom choice goes on to the plan editor.
	/// </summary>
	public class CreateBackupPlanFileSelectionsForm : ArqForm
	{
		public CreateBackupPlanFileSelectionsForm(CreateBackupPlanWindowController theWC) {
			InitializeComponent();

			// Sets all three buttons from the one value, so exactly one is checked when
			// FileSelection is one of the three types.
			Action showSelection = delegate () {
				this.allDrivesRadioButton.Checked = theWC.FileSelection == CreateBackupPlanWindowController.FileSelectionType.AllDrives;
				this.cDriveRadioButton.Checked = theWC.FileSelection == CreateBackupPlanWindowController.FileSelectionType.CDrive;
				this.customRadioButton.Checked = theWC.FileSelection == CreateBackupPlanWindowController.FileSelectionType.Custom;
			};
			showSelection();
			// Redraws the buttons when the controller changes the selection itself.
			theWC.FileSelectionChanged += delegate (object a, EventArgs b) { showSelection(); };
			// Only the button being checked reports, so clearing the old one does not echo back.
			this.allDrivesRadioButton.CheckedChanged += delegate (object a, EventArgs b) {
				if (this.allDrivesRadioButton.Checked) { theWC.FileSelection = CreateBackupPlanWindowController.FileSelectionType.AllDrives; }
			};
			this.cDriveRadioButton.CheckedChanged += delegate (object a, EventArgs b) {
				if (this.cDriveRadioButton.Checked) { theWC.FileSelection = CreateBackupPlanWindowController.FileSelectionType.CDrive; }
			};
			this.customRadioButton.CheckedChanged += delegate (object a, EventArgs b) {
				if (this.customRadioButton.Checked) { theWC.FileSelection = CreateBackupPlanWindowController.FileSelectionType.Custom; }
			};
			// The controller decides what Continue leads to, for example the plan editor for
			// Custom.
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.BackupPlanFileSelectionsOK(); };
			this.backButton.Click += delegate (object a, EventArgs b) { theWC.BackupPlanFileSelectionsCancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.messageLabel = new Label { Text = "What should Arq back up?", Location = new Point(12, 12), AutoSize = true };
			this.allDrivesRadioButton = new RadioButton { Text = "All drives", Location = new Point(12, 38), AutoSize = true, TabIndex = 0 };
			this.cDriveRadioButton = new RadioButton { Text = "User data only", Location = new Point(12, 62), AutoSize = true, TabIndex = 1 };
			this.customRadioButton = new RadioButton { Text = "Let me choose folders", Location = new Point(12, 86), AutoSize = true, TabIndex = 2 };
			this.backButton = new Button { Text = "Go Back", Location = new Point(194, 122), Size = new Size(75, 23), TabIndex = 4 };
			this.okButton = new Button { Text = "Continue", Location = new Point(275, 122), Size = new Size(75, 23), TabIndex = 3 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.messageLabel, this.allDrivesRadioButton, this.cDriveRadioButton, this.customRadioButton, this.backButton, this.okButton });
			this.AcceptButton = this.okButton;
			this.ClientSize = new Size(362, 157);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "CreateBackupPlanFileSelectionsForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "File Selections";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label messageLabel;
		private RadioButton allDrivesRadioButton;
		private RadioButton cDriveRadioButton;
		private RadioButton customRadioButton;
		private Button backButton;
		private Button okButton;
	}
}
