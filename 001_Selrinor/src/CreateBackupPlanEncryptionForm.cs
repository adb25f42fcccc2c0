/*
 * The wizard's encryption page, a fixed dialog that mirrors a CreateBackupPlanWindowController.
 * The constructor copies the controller's Encrypt and two password values into the controls, then
 * wires each control to write its edits back and wires the controller's EncryptChanged event to
 * refresh the radio buttons. Continue and Go Back only forward to BackupPlanEncryptionOK and
 * BackupPlanEncryptionCancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Wizard's second page: encrypt with a password or not. The controller checks the passwords
	/// when Continue is clicked.
	/// </summary>
	public class CreateBackupPlanEncryptionForm : ArqForm
	{
		public CreateBackupPlanEncryptionForm(CreateBackupPlanWindowController theWC) {
			InitializeComponent();

			// InitializeComponent must run first so the controls exist before they are filled and
			// wired.
			this.encryptRadioButton.Checked = theWC.Encrypt;
			this.dontEncryptRadioButton.Checked = !theWC.Encrypt;
			this.password1TextBox.Text = theWC.Password1;
			this.password2TextBox.Text = theWC.Password2;
			// Only the encrypt button writes Encrypt: the two radio buttons share a container, so
			// checking Don't encrypt unchecks this one and its handler sets Encrypt to false.
			this.encryptRadioButton.CheckedChanged += delegate (object a, EventArgs b) { theWC.Encrypt = this.encryptRadioButton.Checked; };
			this.password1TextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Password1 = this.password1TextBox.Text; };
			this.password2TextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Password2 = this.password2TextBox.Text; };
			// Typing a password switches Encrypt on in the controller; the radio buttons follow.
			theWC.EncryptChanged += delegate (object a, EventArgs b) {
				this.encryptRadioButton.Checked = theWC.Encrypt;
				this.dontEncryptRadioButton.Checked = !theWC.Encrypt;
			};
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.BackupPlanEncryptionOK(); };
			this.backButton.Click += delegate (object a, EventArgs b) { theWC.BackupPlanEncryptionCancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.encryptRadioButton = new RadioButton { Text = "Encrypt backups with this password:", Location = new Point(12, 12), AutoSize = true, TabIndex = 0 };
			this.password1Label = new Label { Text = "Password:", Location = new Point(32, 42), AutoSize = true };
			this.password1TextBox = new TextBox { Location = new Point(150, 39), Size = new Size(250, 23), UseSystemPasswordChar = true, TabIndex = 1 };
			this.password2Label = new Label { Text = "Confirm password:", Location = new Point(32, 71), AutoSize = true };
			this.password2TextBox = new TextBox { Location = new Point(150, 68), Size = new Size(250, 23), UseSystemPasswordChar = true, TabIndex = 2 };
			this.dontEncryptRadioButton = new RadioButton { Text = "Don't encrypt backups", Location = new Point(12, 102), AutoSize = true, TabIndex = 3 };
			this.backButton = new Button { Text = "Go Back", Location = new Point(244, 138), Size = new Size(75, 23), TabIndex = 5 };
			this.okButton = new Button { Text = "Continue", Location = new Point(325, 138), Size = new Size(75, 23), TabIndex = 4 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.encryptRadioButton, this.password1Label, this.password1TextBox, this.password2Label, this.password2TextBox, this.dontEncryptRadioButton, this.backButton, this.okButton });
			this.AcceptButton = this.okButton;
			this.ClientSize = new Size(412, 173);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "CreateBackupPlanEncryptionForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Encryption";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private RadioButton encryptRadioButton;
		private Label password1Label;
		private TextBox password1TextBox;
		private Label password2Label;
		private TextBox password2TextBox;
		private RadioButton dontEncryptRadioButton;
		private Button backButton;
		private Button okButton;
	}
}
