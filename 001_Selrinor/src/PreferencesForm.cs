/*
 * Builds the settings window and keeps it in two-way step with a PreferencesWindowController. Two
 * refresh delegates reread every shown value from the controller: one for the general settings and
 * one for the license. The matching delegate re-runs whenever one of the controller's change
 * events fires. In the other direction, each editable control writes its new value to a controller
 * property and each button calls a controller method, so the form keeps no state beyond its
 * controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Settings window. Each control mirrors one controller property; changes go back through the
	/// property setters, which send them to the agent.
	/// </summary>
	public class PreferencesForm : ArqForm
	{
		public PreferencesForm(PreferencesWindowController theWC) {
			InitializeComponent();

			// The items must exist before the first refresh sets SelectedIndex. The controller's
			// log level index is a position in this list, 0 for Info and 1 for Debug, and any
			// value other than -1, 0 or 1 makes the ComboBox throw.
			this.logLevelComboBox.Items.AddRange(new object[] { "Info", "Debug" });
			// Rereads the whole general group, so any one settings event refreshes all of it. When
			// SettingsEditable is false, the three agent settings are shown but locked, while the
			// remember-password box stays enabled.
			Action showSettings = delegate () {
				this.versionValueLabel.Text = theWC.ArqVersion;
				this.logLevelComboBox.SelectedIndex = theWC.SelectedLogLevelIndex;
				this.autoUpdateCheckBox.Checked = theWC.AutoUpdate;
				this.notifyAfterExpirationCheckBox.Checked = theWC.NotifyAfterExpiration;
				this.rememberAppPasswordCheckBox.Checked = theWC.RememberAppPassword;
				this.logLevelComboBox.Enabled = theWC.SettingsEditable;
				this.autoUpdateCheckBox.Enabled = theWC.SettingsEditable;
				this.notifyAfterExpirationCheckBox.Enabled = theWC.SettingsEditable;
			};
			// The free-updates label and button share one visibility flag, and Buy Now is shown
			// only for a trial license.
			Action showLicense = delegate () {
				this.licenseTypeValueLabel.Text = theWC.LicenseType;
				this.emailAddressValueLabel.Text = theWC.EmailAddress;
				this.licenseCodeValueLabel.Text = theWC.LicenseCode;
				this.computerIdentifierValueLabel.Text = theWC.ComputerIdentifier;
				this.freeUpdatesLabel.Text = theWC.FreeUpdatesExpirationMessage;
				// A null button label from the controller falls back to the default text.
				this.freeUpdatesButton.Text = theWC.FreeUpdatesButtonLabel ?? "Learn More";
				this.freeUpdatesLabel.Visible = !theWC.HideFreeUpdatesFields;
				this.freeUpdatesButton.Visible = !theWC.HideFreeUpdatesFields;
				this.buyNowButton.Visible = theWC.IsTrial;
			};
			// The first fill runs before the control handlers below are attached, so loading the
			// current values does not send them back through the controller's setters.
			showSettings();
			showLicense();
			EventHandler settingsChanged = delegate (object a, EventArgs b) { showSettings(); };
			EventHandler licenseChanged = delegate (object a, EventArgs b) { showLicense(); };
			theWC.ArqVersionDidChange += settingsChanged;
			theWC.SelectedLogLevelIndexDidChange += settingsChanged;
			theWC.AutoUpdateDidChange += settingsChanged;
			theWC.NotifyAfterExpirationDidChange += settingsChanged;
			theWC.RememberAppPasswordDidChange += settingsChanged;
			theWC.SettingsEditableDidChange += settingsChanged;
			theWC.LicenseTypeDidChange += licenseChanged;
			theWC.EmailAddressDidChange += licenseChanged;
			theWC.LicenseCodeDidChange += licenseChanged;
			theWC.ComputerIdentifierDidChange += licenseChanged;
			theWC.IsTrialDidChange += licenseChanged;
			theWC.FreeUpdatesExpirationMessageDidChange += licenseChanged;
			theWC.FreeUpdatesButtonLabelDidChange += licenseChanged;
			theWC.HideFreeUpdatesFieldsDidChange += licenseChanged;

			this.logLevelComboBox.SelectedIndexChanged += delegate (object a, EventArgs b) { theWC.SelectedLogLevelIndex = this.logLevelComboBox.SelectedIndex; };
			this.autoUpdateCheckBox.CheckedChanged += delegate (object a, EventArgs b) { theWC.AutoUpdate = this.autoUpdateCheckBox.Checked; };
			this.notifyAfterExpirationCheckBox.CheckedChanged += delegate (object a, EventArgs b) { theWC.NotifyAfterExpiration = this.notifyAfterExpirationCheckBox.Checked; };
			this.rememberAppPasswordCheckBox.CheckedChanged += delegate (object a, EventArgs b) { theWC.RememberAppPassword = this.rememberAppPasswordCheckBox.Checked; };
			this.checkForUpdateButton.Click += delegate (object a, EventArgs b) { theWC.CheckForUpdate(); };
			this.setAppPasswordButton.Click += delegate (object a, EventArgs b) { theWC.SetAppPassword(); };
			this.clearAppPasswordButton.Click += delegate (object a, EventArgs b) { theWC.ClearAppPassword(); };
			this.freeUpdatesButton.Click += delegate (object a, EventArgs b) { theWC.LearnMore(); };
			this.buyNowButton.Click += delegate (object a, EventArgs b) { theWC.BuyNow(); };
			this.refreshLicenseButton.Click += delegate (object a, EventArgs b) { theWC.RefreshLicense(); };
			this.deactivateLicenseButton.Click += delegate (object a, EventArgs b) { theWC.DeactivateLicense(); };
			this.closeButton.Click += delegate (object a, EventArgs b) { theWC.Close(); };
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// ControlBox is off, so the window has no title-bar close box. Closing goes through the
		/// Close button, which is also the CancelButton, so pressing Escape clicks it and reaches
		/// the controller's Close.
		/// </summary>
		private void InitializeComponent() {
			this.versionLabel = new Label { Text = "Version:", Location = new Point(12, 15), AutoSize = true };
			this.versionValueLabel = new Label { Location = new Point(160, 15), Size = new Size(320, 17) };
			this.logLevelLabel = new Label { Text = "Agent log level:", Location = new Point(12, 42), AutoSize = true };
			this.logLevelComboBox = new ComboBox { Location = new Point(160, 39), Size = new Size(120, 23), DropDownStyle = ComboBoxStyle.DropDownList, TabIndex = 0 };
			this.autoUpdateCheckBox = new CheckBox { Text = "Update automatically", Location = new Point(160, 68), AutoSize = true, TabIndex = 1 };
			this.notifyAfterExpirationCheckBox = new CheckBox { Text = "Notify of updates after my updates end", Location = new Point(160, 92), AutoSize = true, TabIndex = 2 };
			this.checkForUpdateButton = new Button { Text = "Check for Update", Location = new Point(160, 118), Size = new Size(160, 23), TabIndex = 3 };
			this.rememberAppPasswordCheckBox = new CheckBox { Text = "Remember app password", Location = new Point(160, 156), AutoSize = true, TabIndex = 4 };
			this.setAppPasswordButton = new Button { Text = "Set App Password...", Location = new Point(160, 182), Size = new Size(160, 23), TabIndex = 5 };
			this.clearAppPasswordButton = new Button { Text = "Clear App Password", Location = new Point(326, 182), Size = new Size(160, 23), TabIndex = 6 };
			this.licenseTypeLabel = new Label { Text = "License:", Location = new Point(12, 222), AutoSize = true };
			this.licenseTypeValueLabel = new Label { Location = new Point(160, 222), Size = new Size(320, 17) };
			this.emailAddressLabel = new Label { Text = "Email address:", Location = new Point(12, 244), AutoSize = true };
			this.emailAddressValueLabel = new Label { Location = new Point(160, 244), Size = new Size(320, 17) };
			this.licenseCodeLabel = new Label { Text = "License code:", Location = new Point(12, 266), AutoSize = true };
			this.licenseCodeValueLabel = new Label { Location = new Point(160, 266), Size = new Size(320, 17) };
			this.computerIdentifierLabel = new Label { Text = "Computer identifier:", Location = new Point(12, 288), AutoSize = true };
			this.computerIdentifierValueLabel = new Label { Location = new Point(160, 288), Size = new Size(320, 17) };
			this.freeUpdatesLabel = new Label { Location = new Point(160, 312), Size = new Size(320, 17) };
			this.freeUpdatesButton = new Button { Location = new Point(160, 334), Size = new Size(100, 23), TabIndex = 7 };
			this.buyNowButton = new Button { Text = "Buy Now", Location = new Point(266, 334), Size = new Size(80, 23), TabIndex = 8 };
			this.refreshLicenseButton = new Button { Text = "Refresh License", Location = new Point(160, 364), Size = new Size(160, 23), TabIndex = 9 };
			this.deactivateLicenseButton = new Button { Text = "Deactivate License", Location = new Point(326, 364), Size = new Size(160, 23), TabIndex = 10 };
			this.closeButton = new Button { Text = "Close", Location = new Point(411, 404), Size = new Size(75, 23), TabIndex = 11 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.versionLabel, this.versionValueLabel, this.logLevelLabel, this.logLevelComboBox, this.autoUpdateCheckBox, this.notifyAfterExpirationCheckBox, this.checkForUpdateButton, this.rememberAppPasswordCheckBox, this.setAppPasswordButton, this.clearAppPasswordButton, this.licenseTypeLabel, this.licenseTypeValueLabel, this.emailAddressLabel, this.emailAddressValueLabel, this.licenseCodeLabel, this.licenseCodeValueLabel, this.computerIdentifierLabel, this.computerIdentifierValueLabel, this.freeUpdatesLabel, this.freeUpdatesButton, this.buyNowButton, this.refreshLicenseButton, this.deactivateLicenseButton, this.closeButton });
			this.CancelButton = this.closeButton;
			this.ClientSize = new Size(500, 439);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "PreferencesForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Settings";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label versionLabel;
		private Label versionValueLabel;
		private Label logLevelLabel;
		private ComboBox logLevelComboBox;
		private CheckBox autoUpdateCheckBox;
		private CheckBox notifyAfterExpirationCheckBox;
		private Button checkForUpdateButton;
		private CheckBox rememberAppPasswordCheckBox;
		private Button setAppPasswordButton;
		private Button clearAppPasswordButton;
		private Label licenseTypeLabel;
		private Label licenseTypeValueLabel;
		private Label emailAddressLabel;
		private Label emailAddressValueLabel;
		private Label licenseCodeLabel;
		private Label licenseCodeValueLabel;
		private Label computerIdentifierLabel;
		private Label computerIdentifierValueLabel;
		private Label freeUpdatesLabel;
		private Button freeUpdatesButton;
		private Button buyNowButton;
		private Button refreshLicenseButton;
		private Button deactivateLicenseButton;
		private Button closeButton;
	}
}
