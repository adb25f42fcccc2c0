/*
 * Shows one network share's path and lets the user change its domain, username and password. The
 * controller passed in holds all the state. The form reads the starting values from it and sends
 * every edit and button press back to it. The form never closes itself: with the close box hidden,
 * only the controller's OK or Cancel can end the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Edit-share dialog. The UNC path is shown but not editable; the credentials are copied into
	/// the controller as they are typed.
	/// </summary>
	public class EditNetworkVolumeForm : ArqForm
	{
		public EditNetworkVolumeForm(EditNetworkVolumeWindowController theWC) {
			InitializeComponent();

			// The boxes are filled before the TextChanged handlers are attached, so loading the
			// stored values does not write them straight back into the controller.
			this.uncPathValueLabel.Text = theWC.UNCPath;
			this.domainTextBox.Text = theWC.Domain;
			this.usernameTextBox.Text = theWC.Username;
			this.passwordTextBox.Text = theWC.Password;
			this.domainTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Domain = this.domainTextBox.Text; };
			this.usernameTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Username = this.usernameTextBox.Text; };
			this.passwordTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Password = this.passwordTextBox.Text; };
			// The form does no validation. Testing, accepting and cancelling are handled entirely
			// by the controller.
			this.testButton.Click += delegate (object a, EventArgs b) { theWC.TestConnection(); };
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.OK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.Cancel(); };
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// AcceptButton and CancelButton make Enter and Escape click OK and Cancel, so they also go
		/// through the controller. ControlBox is false, so the title bar has no close button.
		/// </summary>
		private void InitializeComponent() {
			this.uncPathLabel = new Label { Text = "UNC path:", Location = new Point(12, 15), AutoSize = true };
			this.uncPathValueLabel = new Label { Location = new Point(110, 15), Size = new Size(300, 17), AutoEllipsis = true };
			this.domainLabel = new Label { Text = "Domain:", Location = new Point(12, 44), AutoSize = true };
			this.domainTextBox = new TextBox { Location = new Point(110, 41), Size = new Size(300, 23), TabIndex = 0 };
			this.usernameLabel = new Label { Text = "Username:", Location = new Point(12, 73), AutoSize = true };
			this.usernameTextBox = new TextBox { Location = new Point(110, 70), Size = new Size(300, 23), TabIndex = 1 };
			this.passwordLabel = new Label { Text = "Password:", Location = new Point(12, 102), AutoSize = true };
			this.passwordTextBox = new TextBox { Location = new Point(110, 99), Size = new Size(300, 23), UseSystemPasswordChar = true, TabIndex = 2 };
			this.testButton = new Button { Text = "Test Connection", Location = new Point(12, 137), Size = new Size(120, 23), TabIndex = 3 };
			this.okButton = new Button { Text = "OK", Location = new Point(254, 137), Size = new Size(75, 23), TabIndex = 4 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(335, 137), Size = new Size(75, 23), TabIndex = 5 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.uncPathLabel, this.uncPathValueLabel, this.domainLabel, this.domainTextBox, this.usernameLabel, this.usernameTextBox, this.passwordLabel, this.passwordTextBox, this.testButton, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(422, 172);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "EditNetworkVolumeForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Edit Network Volume";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label uncPathLabel;
		private Label uncPathValueLabel;
		private Label domainLabel;
		private TextBox domainTextBox;
		private Label usernameLabel;
		private TextBox usernameTextBox;
		private Label passwordLabel;
		private TextBox passwordTextBox;
		private Button testButton;
		private Button okButton;
		private Button cancelButton;
	}
}
