/*
 * Binds the add-share dialog to its controller. The boxes are filled once from the controller, and
 * afterwards each keystroke is copied back into it. The controller's OKEnabledChanged event
 * switches both the OK and Test Connection buttons, and the three buttons only call into the
 * controller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Add-share dialog. Every field is copied into the controller as it is typed; the controller
	/// decides when OK is enabled, tests the connection and saves.
	/// </summary>
	public class AddNetworkVolumeForm : ArqForm
	{
		public AddNetworkVolumeForm(AddNetworkVolumeWindowController theWC) {
			InitializeComponent();

			// Copied in once; the controller is never read back, so later changes to it do not
			// reach these boxes.
			this.uncPathTextBox.Text = theWC.UNCPath;
			this.domainTextBox.Text = theWC.Domain;
			this.usernameTextBox.Text = theWC.Username;
			this.passwordTextBox.Text = theWC.Password;
			this.uncPathTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.UNCPath = this.uncPathTextBox.Text; };
			this.domainTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Domain = this.domainTextBox.Text; };
			this.usernameTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Username = this.usernameTextBox.Text; };
			this.passwordTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.Password = this.passwordTextBox.Text; };

			// Test Connection is enabled exactly when OK is, both here and on every
			// OKEnabledChanged.
			this.okButton.Enabled = theWC.OKEnabled;
			this.testButton.Enabled = theWC.OKEnabled;
			theWC.OKEnabledChanged += delegate (object a, EventArgs b) {
				this.okButton.Enabled = theWC.OKEnabled;
				this.testButton.Enabled = theWC.OKEnabled;
			};
			this.testButton.Click += delegate (object a, EventArgs b) { theWC.TestConnection(); };
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.OK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.Cancel(); };
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Enter clicks OK and Escape clicks Cancel. The dialog has no title-bar close box, so the
		/// buttons and these keys are the way out.
		/// </summary>
		private void InitializeComponent() {
			this.uncPathLabel = new Label { Text = "UNC path:", Location = new Point(12, 15), AutoSize = true };
			this.uncPathTextBox = new TextBox { Location = new Point(110, 12), Size = new Size(300, 23), TabIndex = 0 };
			this.hintLabel = new Label { Text = @"e.g. \\server\share", Location = new Point(110, 38), AutoSize = true };
			this.domainLabel = new Label { Text = "Domain:", Location = new Point(12, 63), AutoSize = true };
			this.domainTextBox = new TextBox { Location = new Point(110, 60), Size = new Size(300, 23), TabIndex = 1 };
			this.usernameLabel = new Label { Text = "Username:", Location = new Point(12, 92), AutoSize = true };
			this.usernameTextBox = new TextBox { Location = new Point(110, 89), Size = new Size(300, 23), TabIndex = 2 };
			this.passwordLabel = new Label { Text = "Password:", Location = new Point(12, 121), AutoSize = true };
			this.passwordTextBox = new TextBox { Location = new Point(110, 118), Size = new Size(300, 23), UseSystemPasswordChar = true, TabIndex = 3 };
			this.testButton = new Button { Text = "Test Connection", Location = new Point(12, 156), Size = new Size(120, 23), TabIndex = 4 };
			this.okButton = new Button { Text = "OK", Location = new Point(254, 156), Size = new Size(75, 23), TabIndex = 5 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(335, 156), Size = new Size(75, 23), TabIndex = 6 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.uncPathLabel, this.uncPathTextBox, this.hintLabel, this.domainLabel, this.domainTextBox, this.usernameLabel, this.usernameTextBox, this.passwordLabel, this.passwordTextBox, this.testButton, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(422, 191);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "AddNetworkVolumeForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Add Network Volume";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label uncPathLabel;
		private TextBox uncPathTextBox;
		private Label hintLabel;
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
