/*
 * Binds the first Wasabi page to its controller. The key fields are seeded once from the
 * controller and then copied back to it on every change. The Continue button's enabled state
 * follows the controller's WasabiContinueEnabled through its change event. Continue and Cancel
 * call WasabiOK and WasabiCancel, which decide what happens next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// First Wasabi page: the access key pair. Continue follows the controller's
	/// WasabiContinueEnabled.
	/// </summary>
	public class AddWasabiStorageLocationForm : ArqForm
	{
		public AddWasabiStorageLocationForm(AddWasabiStorageLocationWindowController theWC) {
			InitializeComponent();

			this.accessKeyIdTextBox.Text = theWC.WasabiAccessKeyId;
			this.secretAccessKeyTextBox.Text = theWC.WasabiSecretAccessKey;
			this.accessKeyIdTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.WasabiAccessKeyId = this.accessKeyIdTextBox.Text; };
			this.secretAccessKeyTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.WasabiSecretAccessKey = this.secretAccessKeyTextBox.Text; };
			// Set once here for the starting state, then kept in step by the controller's change
			// event.
			this.okButton.Enabled = theWC.WasabiContinueEnabled;
			theWC.WasabiContinueEnabledChanged += delegate (object a, EventArgs b) { this.okButton.Enabled = theWC.WasabiContinueEnabled; };
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.WasabiOK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.WasabiCancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.accessKeyIdLabel = new Label { Text = "Access Key ID:", Location = new Point(12, 15), AutoSize = true };
			this.accessKeyIdTextBox = new TextBox { Location = new Point(130, 12), Size = new Size(300, 23), TabIndex = 0 };
			this.secretAccessKeyLabel = new Label { Text = "Secret Access Key:", Location = new Point(12, 44), AutoSize = true };
			this.secretAccessKeyTextBox = new TextBox { Location = new Point(130, 41), Size = new Size(300, 23), UseSystemPasswordChar = true, TabIndex = 1 };
			this.okButton = new Button { Text = "Continue", Location = new Point(274, 80), Size = new Size(75, 23), TabIndex = 2 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(355, 80), Size = new Size(75, 23), TabIndex = 3 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.accessKeyIdLabel, this.accessKeyIdTextBox, this.secretAccessKeyLabel, this.secretAccessKeyTextBox, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(442, 115);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "AddWasabiStorageLocationForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Wasabi";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label accessKeyIdLabel;
		private TextBox accessKeyIdTextBox;
		private Label secretAccessKeyLabel;
		private TextBox secretAccessKeyTextBox;
		private Button okButton;
		private Button cancelButton;
	}
}
