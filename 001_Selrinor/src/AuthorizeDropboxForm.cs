/*
 * Binds the Dropbox sign-in dialog to an AuthorizeDropboxController. The code box writes its
 * trimmed text back on every edit, OK follows the controller's OKEnabled through its change event,
 * and each button forwards to the matching controller method.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Dropbox sign-in: opens Dropbox in the browser, then takes the code Dropbox shows.
	/// </summary>
	public class AuthorizeDropboxForm : ArqForm
	{
		public AuthorizeDropboxForm(AuthorizeDropboxController theWC) {
			// Must run before the bindings below, which use the controls it creates.
			InitializeComponent();

			this.codeTextBox.Text = theWC.OAuthCode;
			// Only the controller's copy is trimmed, so stray spaces from a paste do not reach it;
			// the box keeps what was typed.
			this.codeTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.OAuthCode = this.codeTextBox.Text.Trim(); };
			this.okButton.Enabled = theWC.OKEnabled;
			theWC.OKEnabledChanged += delegate (object a, EventArgs b) { this.okButton.Enabled = theWC.OKEnabled; };
			this.openBrowserButton.Click += delegate (object a, EventArgs b) { theWC.OpenWebBrowser(); };
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.OK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.Cancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.messageLabel = new Label { Text = "Click the button to sign in to Dropbox in your web browser. Then copy the code Dropbox shows and paste it below.", Location = new Point(12, 12), Size = new Size(420, 34) };
			this.openBrowserButton = new Button { Text = "Open Dropbox in Browser", Location = new Point(12, 52), Size = new Size(180, 23), TabIndex = 0 };
			this.codeLabel = new Label { Text = "Code:", Location = new Point(12, 89), AutoSize = true };
			this.codeTextBox = new TextBox { Location = new Point(80, 86), Size = new Size(352, 23), TabIndex = 1 };
			this.okButton = new Button { Text = "OK", Location = new Point(276, 122), Size = new Size(75, 23), TabIndex = 2 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(357, 122), Size = new Size(75, 23), TabIndex = 3 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.messageLabel, this.openBrowserButton, this.codeLabel, this.codeTextBox, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(444, 157);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "AuthorizeDropboxForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Dropbox";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label messageLabel;
		private Button openBrowserButton;
		private Label codeLabel;
		private TextBox codeTextBox;
		private Button okButton;
		private Button cancelButton;
	}
}
