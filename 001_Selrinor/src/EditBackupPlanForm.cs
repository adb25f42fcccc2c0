/*
 * Builds a six-tab Windows Forms editor for one backup plan and links each control to a property
 * of an EditBackupPlanWindowController, which holds all the state. InitializeComponent creates the
 * controls and lays them out as pages of rows. The constructor then fills the fixed combo box
 * lists, calls one static Bind overload per property, and wires buttons to controller methods.
 * Each Bind overload first copies the property into the control, then hooks the control's change
 * event to the setter and registers a handler on the controller's Changed event that copies the
 * property back. List boxes are refilled whenever the controller's collection changes, and OK and
 * Cancel only call the controller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The backup plan editor. Every control mirrors one EditBackupPlanWindowController property:
	/// a change in the control is written to the property, and the property's Changed event
	/// writes it back to the control. The tab order (files, schedule, network, retention, email,
	/// options) is the one the controller uses when it selects a tab to show an error.
	/// </summary>
	public class EditBackupPlanForm : ArqForm
	{
		/// <summary>
		/// InitializeComponent must run first, because every later line reads a control field it
		/// creates. Combo box items are added before each combo box is bound, since the ComboBox
		/// binding treats an index at or beyond Items.Count as no selection; binding before the
		/// items exist would show nothing. The form subscribes to the controller's events here and
		/// never unsubscribes, so the controller holds this form through those handlers.
		/// </summary>
		public EditBackupPlanForm(EditBackupPlanWindowController theWC) {
			InitializeComponent();
			// The title is read once from the storage location name; no handler updates it later.
			this.Text = "Edit Backup Plan: " + theWC.StorageLocation.Name;

			// The selected tab is a controller property, so a tab chosen by the user is stored
			// there and a tab set by the controller is shown. This binding assigns the index
			// without the range check the combo box and list box bindings use.
			Bind(this.tabControl, () => theWC.SelectedTabPageIndex, v => theWC.SelectedTabPageIndex = v, h => theWC.SelectedTabPageIndexChanged += h);

			// Files
			Bind(this.backupPlanNameTextBox, () => theWC.BackupPlanName, v => theWC.BackupPlanName = v, h => theWC.BackupPlanNameChanged += h);
			// allDrivesRadioButton sits inside a Row panel, while selectedFoldersRadioButton sits
			// directly on the page, so Windows Forms does not treat them as one group. They stay
			// opposite only because both are bound to AllDrives, the second one negated.
			Bind(this.allDrivesRadioButton, () => theWC.AllDrives, v => theWC.AllDrives = v, h => theWC.AllDrivesChanged += h);
			// Trace: clicking "Back up these folders" runs set(true), which stores AllDrives =
			// !true = false. The AllDrivesChanged handler of the first binding then sees a checked
			// box against a false property and unchecks it.
			Bind(this.selectedFoldersRadioButton, () => !theWC.AllDrives, v => theWC.AllDrives = !v, h => theWC.AllDrivesChanged += h);
			// The same radio button is bound a second time, text only. The three-argument overload
			// puts AllDrivesLabel in its Text, so its caption comes from the controller rather
			// than the empty string given in InitializeComponent.
			Bind(this.allDrivesRadioButton, () => theWC.AllDrivesLabel, h => theWC.AllDrivesLabelChanged += h);
			// The controller stores only the selected index, so these six names must keep this
			// order. Inserting a name shifts the meaning of every stored index after it.
			this.allDrivesStorageClassComboBox.Items.AddRange(new object[] { "Standard", "Standard-IA", "One Zone-IA", "Glacier Flexible Retrieval", "Glacier Instant Retrieval", "Glacier Deep Archive" });
			// Visibility is read once from IsAWS and is not refreshed afterwards.
			this.allDrivesStorageClassComboBox.Visible = theWC.IsAWS;
			Bind(this.allDrivesStorageClassComboBox, () => theWC.SelectedAllDrivesStorageClassIndex, v => theWC.SelectedAllDrivesStorageClassIndex = v, h => theWC.SelectedAllDrivesStorageClassIndexChanged += h);
			// Shows the converted Windows path when TryGetWindowsPath returns one and the plan
			// name when it returns null. The selection is then reset to -1, because an old index
			// may point at a different folder once the list is rebuilt.
			Action reloadFolders = delegate () {
				this.backupFoldersListBox.Items.Clear();
				foreach (BackupFolderPlan bfp in theWC.BackupFolderPlans) {
					this.backupFoldersListBox.Items.Add(Strings.TryGetWindowsPath(bfp.LocalPath) ?? bfp.Name);
				}
				theWC.SelectedBackupFolderPlanIndex = -1;
			};
			// Runs before the list box is bound, so the binding's range check sees the real item
			// count when it applies the first selection.
			reloadFolders();
			theWC.BackupFolderPlansChanged += delegate (object a, EventArgs b) { reloadFolders(); };
			Bind(this.backupFoldersListBox, () => theWC.SelectedBackupFolderPlanIndex, v => theWC.SelectedBackupFolderPlanIndex = v, h => theWC.SelectedBackupFolderPlanIndexChanged += h);
			// Remove and Edit act on the selected folder, so they are enabled only while the index
			// is 0 or more. The -1 written by reloadFolders disables both.
			EnableWhenSelected(new Control[] { this.removeFolderButton, this.editFolderButton }, () => theWC.SelectedBackupFolderPlanIndex, h => theWC.SelectedBackupFolderPlanIndexChanged += h);
			this.editAllDrivesButton.Click += delegate (object a, EventArgs b) { theWC.EditAllDrivesExclusionRules(); };
			this.addFolderButton.Click += delegate (object a, EventArgs b) { theWC.AddFolder(); };
			this.removeFolderButton.Click += delegate (object a, EventArgs b) { theWC.RemoveFolder(); };
			this.editFolderButton.Click += delegate (object a, EventArgs b) { theWC.EditFolder(); };
			this.importButton.Click += delegate (object a, EventArgs b) { theWC.Import(); };
			this.exportButton.Click += delegate (object a, EventArgs b) { theWC.Export(); };

			// Schedule
			string[] scheduleTypes = { "Hourly", "Daily", "Weekly", "Manual" };
			// The combo box and the controller share this array: the getter maps the ScheduleType
			// string to its position with Array.IndexOf, and the setter maps a position back to
			// the string.
			this.scheduleTypeComboBox.Items.AddRange(scheduleTypes);
			// An unknown ScheduleType makes IndexOf return -1, which shows no selection. If the
			// control later reports -1, Math.Max turns it into 0, so the controller receives
			// "Hourly" instead of an index outside the array.
			Bind(this.scheduleTypeComboBox, () => Array.IndexOf(scheduleTypes, theWC.ScheduleType), v => theWC.ScheduleType = scheduleTypes[Math.Max(v, 0)], h => theWC.ScheduleTypeChanged += h);
			// At most one of the three panels is visible. For "Manual" or any other value all
			// three are hidden, leaving only the rows below them.
			Action showScheduleRows = delegate () {
				this.hourlyPanel.Visible = theWC.ScheduleType.Equals("Hourly");
				this.dailyPanel.Visible = theWC.ScheduleType.Equals("Daily");
				this.weeklyPanel.Visible = theWC.ScheduleType.Equals("Weekly");
			};
			showScheduleRows();
			// A separate handler on the same event, so panel visibility follows ScheduleType
			// whether the change came from the combo box or from the controller.
			theWC.ScheduleTypeChanged += delegate (object a, EventArgs b) { showScheduleRows(); };
			Bind(this.numberOfHoursUpDown, () => theWC.NumberOfHours, v => theWC.NumberOfHours = v, h => theWC.NumberOfHoursChanged += h);
			Bind(this.minutesAfterHourUpDown, () => theWC.MinutesAfterHour, v => theWC.MinutesAfterHour = v, h => theWC.MinutesAfterHourChanged += h);
			// Days() builds its boxes Monday first, so index 0 is Mon and 6 is Sun. These seven
			// bindings, and the daily and throttle rows below, rely on that order.
			Bind(this.hourlyDayCheckBoxes[0], () => theWC.HourlyMon, v => theWC.HourlyMon = v, h => theWC.HourlyMonChanged += h);
			Bind(this.hourlyDayCheckBoxes[1], () => theWC.HourlyTue, v => theWC.HourlyTue = v, h => theWC.HourlyTueChanged += h);
			Bind(this.hourlyDayCheckBoxes[2], () => theWC.HourlyWed, v => theWC.HourlyWed = v, h => theWC.HourlyWedChanged += h);
			Bind(this.hourlyDayCheckBoxes[3], () => theWC.HourlyThu, v => theWC.HourlyThu = v, h => theWC.HourlyThuChanged += h);
			Bind(this.hourlyDayCheckBoxes[4], () => theWC.HourlyFri, v => theWC.HourlyFri = v, h => theWC.HourlyFriChanged += h);
			Bind(this.hourlyDayCheckBoxes[5], () => theWC.HourlySat, v => theWC.HourlySat = v, h => theWC.HourlySatChanged += h);
			Bind(this.hourlyDayCheckBoxes[6], () => theWC.HourlySun, v => theWC.HourlySun = v, h => theWC.HourlySunChanged += h);
			// The time text is passed to the controller unparsed on every keystroke; the form does
			// no HH:MM checking.
			Bind(this.dailyTimeTextBox, () => theWC.DailyTime, v => theWC.DailyTime = v, h => theWC.DailyTimeChanged += h);
			Bind(this.dailyDayCheckBoxes[0], () => theWC.DailyMon, v => theWC.DailyMon = v, h => theWC.DailyMonChanged += h);
			Bind(this.dailyDayCheckBoxes[1], () => theWC.DailyTue, v => theWC.DailyTue = v, h => theWC.DailyTueChanged += h);
			Bind(this.dailyDayCheckBoxes[2], () => theWC.DailyWed, v => theWC.DailyWed = v, h => theWC.DailyWedChanged += h);
			Bind(this.dailyDayCheckBoxes[3], () => theWC.DailyThu, v => theWC.DailyThu = v, h => theWC.DailyThuChanged += h);
			Bind(this.dailyDayCheckBoxes[4], () => theWC.DailyFri, v => theWC.DailyFri = v, h => theWC.DailyFriChanged += h);
			Bind(this.dailyDayCheckBoxes[5], () => theWC.DailySat, v => theWC.DailySat = v, h => theWC.DailySatChanged += h);
			Bind(this.dailyDayCheckBoxes[6], () => theWC.DailySun, v => theWC.DailySun = v, h => theWC.DailySunChanged += h);
			Bind(this.weeksUpDown, () => theWC.Weeks, v => theWC.Weeks = v, h => theWC.WeeksChanged += h);
			// The controller stores the index, so 0 is Monday and 6 is Sunday, matching the Days()
			// order.
			this.dayOfWeekComboBox.Items.AddRange(new object[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" });
			Bind(this.dayOfWeekComboBox, () => theWC.DayOfWeekSelectedIndex, v => theWC.DayOfWeekSelectedIndex = v, h => theWC.DayOfWeekSelectedIndexChanged += h);
			Bind(this.weeklyTimeTextBox, () => theWC.WeeklyTime, v => theWC.WeeklyTime = v, h => theWC.WeeklyTimeChanged += h);
			Bind(this.startWhenVolumeIsConnectedCheckBox, () => theWC.StartWhenVolumeIsConnected, v => theWC.StartWhenVolumeIsConnected = v, h => theWC.StartWhenVolumeIsConnectedChanged += h);
			// One-way label: the text is rebuilt on each LastBackupTimeChanged. A null time gives
			// just the prefix, because string concatenation in C# treats null as empty.
			Bind(this.lastBackupTimeLabel, () => "Last backup: " + theWC.LastBackupTime, h => theWC.LastBackupTimeChanged += h);
			Bind(this.nextBackupTimeLabel, () => "Next backup: " + theWC.NextBackupTime, h => theWC.NextBackupTimeChanged += h);
			Bind(this.pauseDuringWindowCheckBox, () => theWC.PauseDuringWindow, v => theWC.PauseDuringWindow = v, h => theWC.PauseDuringWindowChanged += h);
			Bind(this.pauseFromTextBox, () => theWC.PauseFrom, v => theWC.PauseFrom = v, h => theWC.PauseFromChanged += h);
			Bind(this.pauseToTextBox, () => theWC.PauseTo, v => theWC.PauseTo = v, h => theWC.PauseToChanged += h);
			Bind(this.backUpAndValidateCheckBox, () => theWC.BackUpAndValidate, v => theWC.BackUpAndValidate = v, h => theWC.BackUpAndValidateChanged += h);

			// Network
			Bind(this.throttleEnabledCheckBox, () => theWC.ThrottleEnabled, v => theWC.ThrottleEnabled = v, h => theWC.ThrottleEnabledChanged += h);
			Bind(this.throttleKBPSUpDown, () => theWC.ThrottleKBPS, v => theWC.ThrottleKBPS = v, h => theWC.ThrottleKBPSChanged += h);
			// Both throttle radio buttons share one Row, so Windows Forms unchecks the other one
			// automatically. The binding ignores that unchecking event; only the newly checked
			// button calls its setter.
			Bind(this.throttleAlwaysRadioButton, () => theWC.ThrottleAlways, v => theWC.ThrottleAlways = v, h => theWC.ThrottleAlwaysChanged += h);
			// Trace: clicking "Only between" runs set(true), which stores ThrottleAlways = !true =
			// false.
			Bind(this.throttleScheduledRadioButton, () => !theWC.ThrottleAlways, v => theWC.ThrottleAlways = !v, h => theWC.ThrottleAlwaysChanged += h);
			Bind(this.throttleFromTextBox, () => theWC.ThrottleFrom, v => theWC.ThrottleFrom = v, h => theWC.ThrottleFromChanged += h);
			Bind(this.throttleToTextBox, () => theWC.ThrottleTo, v => theWC.ThrottleTo = v, h => theWC.ThrottleToChanged += h);
			Bind(this.throttleDayCheckBoxes[0], () => theWC.ThrottleMon, v => theWC.ThrottleMon = v, h => theWC.ThrottleMonChanged += h);
			Bind(this.throttleDayCheckBoxes[1], () => theWC.ThrottleTue, v => theWC.ThrottleTue = v, h => theWC.ThrottleTueChanged += h);
			Bind(this.throttleDayCheckBoxes[2], () => theWC.ThrottleWed, v => theWC.ThrottleWed = v, h => theWC.ThrottleWedChanged += h);
			Bind(this.throttleDayCheckBoxes[3], () => theWC.ThrottleThu, v => theWC.ThrottleThu = v, h => theWC.ThrottleThuChanged += h);
			Bind(this.throttleDayCheckBoxes[4], () => theWC.ThrottleFri, v => theWC.ThrottleFri = v, h => theWC.ThrottleFriChanged += h);
			Bind(this.throttleDayCheckBoxes[5], () => theWC.ThrottleSat, v => theWC.ThrottleSat = v, h => theWC.ThrottleSatChanged += h);
			Bind(this.throttleDayCheckBoxes[6], () => theWC.ThrottleSun, v => theWC.ThrottleSun = v, h => theWC.ThrottleSunChanged += h);
			string[] includeChoices = { "Don't use the interfaces listed below", "Use only the interfaces listed below" };
			this.includeNetworkInterfacesComboBox.Items.AddRange(includeChoices);
			// A bool shown as a two-item choice: false is index 0 and true is index 1. The setter
			// tests v == 1, so index 0 and a cleared selection (-1) both store false.
			Bind(this.includeNetworkInterfacesComboBox, () => theWC.IncludeNetworkInterfaces ? 1 : 0, v => theWC.IncludeNetworkInterfaces = v == 1, h => theWC.IncludeNetworkInterfacesChanged += h);
			Action reloadNetworkInterfaces = delegate () {
				this.networkInterfacesListBox.Items.Clear();
				foreach (ArqNetworkInterface nic in theWC.NetworkInterfaces) {
					// Falls back to BSDName when an interface has no DisplayName.
					this.networkInterfacesListBox.Items.Add(nic.DisplayName ?? nic.BSDName);
				}
			};
			reloadNetworkInterfaces();
			theWC.NetworkInterfacesChanged += delegate (object a, EventArgs b) { reloadNetworkInterfaces(); };
			Bind(this.networkInterfacesListBox, () => theWC.SelectedNetworkInterfaceIndex, v => theWC.SelectedNetworkInterfaceIndex = v, h => theWC.SelectedNetworkInterfaceIndexChanged += h);
			EnableWhenSelected(new Control[] { this.removeNetworkInterfaceButton }, () => theWC.SelectedNetworkInterfaceIndex, h => theWC.SelectedNetworkInterfaceIndexChanged += h);
			this.addNetworkInterfaceButton.Click += delegate (object a, EventArgs b) { theWC.AddNetworkInterface(); };
			this.removeNetworkInterfaceButton.Click += delegate (object a, EventArgs b) { theWC.RemoveNetworkInterface(); };
			this.includeWiFiNetworksComboBox.Items.AddRange(new object[] { "Don't use the Wi-Fi networks listed below", "Use only the Wi-Fi networks listed below" });
			// Same bool-to-index mapping as the network interface choice: 1 stores true, 0 or -1
			// stores false.
			Bind(this.includeWiFiNetworksComboBox, () => theWC.IncludeWiFiNetworks ? 1 : 0, v => theWC.IncludeWiFiNetworks = v == 1, h => theWC.IncludeWiFiNetworksChanged += h);
			Action reloadWiFiNetworks = delegate () {
				this.wiFiNetworksListBox.Items.Clear();
				foreach (string name in theWC.WiFiNetworkNames) {
					this.wiFiNetworksListBox.Items.Add(name);
				}
			};
			reloadWiFiNetworks();
			theWC.WiFiNetworkNamesChanged += delegate (object a, EventArgs b) { reloadWiFiNetworks(); };
			Bind(this.wiFiNetworksListBox, () => theWC.SelectedWiFiNetworkIndex, v => theWC.SelectedWiFiNetworkIndex = v, h => theWC.SelectedWiFiNetworkIndexChanged += h);
			EnableWhenSelected(new Control[] { this.removeWiFiNetworkButton }, () => theWC.SelectedWiFiNetworkIndex, h => theWC.SelectedWiFiNetworkIndexChanged += h);
			this.addWiFiNetworkButton.Click += delegate (object a, EventArgs b) { theWC.AddWiFiNetwork(); };
			this.removeWiFiNetworkButton.Click += delegate (object a, EventArgs b) { theWC.RemoveWiFiNetwork(); };

			// Retention
			Bind(this.thinCheckBox, () => theWC.Thin, v => theWC.Thin = v, h => theWC.ThinChanged += h);
			Bind(this.thinHoursUpDown, () => theWC.ThinHours, v => theWC.ThinHours = v, h => theWC.ThinHoursChanged += h);
			Bind(this.thinDaysUpDown, () => theWC.ThinDays, v => theWC.ThinDays = v, h => theWC.ThinDaysChanged += h);
			Bind(this.thinWeeksUpDown, () => theWC.ThinWeeks, v => theWC.ThinWeeks = v, h => theWC.ThinWeeksChanged += h);
			Bind(this.thinMonthsUpDown, () => theWC.ThinMonths, v => theWC.ThinMonths = v, h => theWC.ThinMonthsChanged += h);
			Bind(this.budgetEnabledCheckBox, () => theWC.BudgetEnabled, v => theWC.BudgetEnabled = v, h => theWC.BudgetEnabledChanged += h);
			// The GB and dollar radio buttons share the budget Row, so Windows Forms keeps only
			// one checked; together they drive the single UseBudgetGB flag.
			Bind(this.useBudgetGBRadioButton, () => theWC.UseBudgetGB, v => theWC.UseBudgetGB = v, h => theWC.UseBudgetGBChanged += h);
			Bind(this.useBudgetDollarsRadioButton, () => !theWC.UseBudgetGB, v => theWC.UseBudgetGB = !v, h => theWC.UseBudgetGBChanged += h);
			// BindDecimal is used because these up-downs show decimal places (1 for GB, 2 for
			// dollars); the int overload would truncate 12.5 to 12. The double value is cast to
			// decimal for the control and back to double for the controller.
			BindDecimal(this.budgetGBUpDown, () => (decimal)theWC.BudgetGB, v => theWC.BudgetGB = (double)v, h => theWC.BudgetGBChanged += h);
			BindDecimal(this.budgetDollarsUpDown, () => (decimal)theWC.BudgetDollars, v => theWC.BudgetDollars = (double)v, h => theWC.BudgetDollarsChanged += h);
			// The dollar radio button and its up-down are hidden together while
			// BudgetDollarsEnabled is false; the GB choice stays visible.
			Action showDollars = delegate () {
				this.useBudgetDollarsRadioButton.Visible = theWC.BudgetDollarsEnabled;
				this.budgetDollarsUpDown.Visible = theWC.BudgetDollarsEnabled;
			};
			showDollars();
			theWC.BudgetDollarsEnabledChanged += delegate (object a, EventArgs b) { showDollars(); };
			// The panel hides the object lock rows as a whole; the bindings inside it stay active
			// while it is hidden.
			Action showObjectLock = delegate () { this.objectLockPanel.Visible = theWC.ObjectLockAvailable; };
			showObjectLock();
			theWC.ObjectLockAvailableChanged += delegate (object a, EventArgs b) { showObjectLock(); };
			Bind(this.objectLockEnabledCheckBox, () => theWC.ObjectLockEnabled, v => theWC.ObjectLockEnabled = v, h => theWC.ObjectLockEnabledChanged += h);
			Bind(this.objectLockDaysUpDown, () => theWC.ObjectLockDays, v => theWC.ObjectLockDays = v, h => theWC.ObjectLockDaysChanged += h);
			Bind(this.objectLockRefreshDaysUpDown, () => theWC.ObjectLockRefreshDays, v => theWC.ObjectLockRefreshDays = v, h => theWC.ObjectLockRefreshDaysChanged += h);

			// Email
			this.reportOptionComboBox.Items.AddRange(new object[] { "Never", "Always", "Only when errors occur" });
			// The index refers to the three strings just above: 0 is Never, 1 Always, 2 Only when
			// errors occur.
			Bind(this.reportOptionComboBox, () => theWC.SelectedReportOption, v => theWC.SelectedReportOption = v, h => theWC.SelectedReportOptionChanged += h);
			// Only the checkbox is hidden when ArqPremiumServerEnabled is false; the server fields
			// below stay visible.
			Action showCustomSMTP = delegate () { this.useCustomSMTPServerCheckBox.Visible = theWC.ArqPremiumServerEnabled; };
			showCustomSMTP();
			theWC.ArqPremiumServerEnabledChanged += delegate (object a, EventArgs b) { showCustomSMTP(); };
			Bind(this.useCustomSMTPServerCheckBox, () => theWC.UseCustomSMTPServer, v => theWC.UseCustomSMTPServer = v, h => theWC.UseCustomSMTPServerChanged += h);
			Bind(this.reportFromTextBox, () => theWC.ReportFrom, v => theWC.ReportFrom = v, h => theWC.ReportFromChanged += h);
			Bind(this.reportToTextBox, () => theWC.ReportTo, v => theWC.ReportTo = v, h => theWC.ReportToChanged += h);
			Bind(this.reportSubjectTextBox, () => theWC.ReportSubject, v => theWC.ReportSubject = v, h => theWC.ReportSubjectChanged += h);
			Bind(this.reportHostnameTextBox, () => theWC.ReportHostname, v => theWC.ReportHostname = v, h => theWC.ReportHostnameChanged += h);
			// The up-down allows 0 to 65535, so a stored port outside that range is shown clamped.
			Bind(this.reportPortUpDown, () => theWC.ReportPort, v => theWC.ReportPort = v, h => theWC.ReportPortChanged += h);
			this.connectionSecurityComboBox.Items.AddRange(new object[] { "None", "STARTTLS", "TLS" });
			// Index 0 is None, 1 STARTTLS, 2 TLS, in the order added on the line above.
			Bind(this.connectionSecurityComboBox, () => theWC.SelectedConnectionSecurity, v => theWC.SelectedConnectionSecurity = v, h => theWC.SelectedConnectionSecurityChanged += h);
			this.authenticationTypeComboBox.Items.AddRange(new object[] { "None", "Login" });
			Bind(this.authenticationTypeComboBox, () => theWC.SelectedReportAuthenticationType, v => theWC.SelectedReportAuthenticationType = v, h => theWC.SelectedReportAuthenticationTypeChanged += h);
			Bind(this.reportUsernameTextBox, () => theWC.ReportUsername, v => theWC.ReportUsername = v, h => theWC.ReportUsernameChanged += h);
			// The box masks what is typed, but each keystroke still writes the full text to
			// ReportPassword like the other text boxes.
			Bind(this.reportPasswordTextBox, () => theWC.ReportPassword, v => theWC.ReportPassword = v, h => theWC.ReportPasswordChanged += h);
			this.testEmailButton.Click += delegate (object a, EventArgs b) { theWC.TestEmailSettings(); };

			// Options
			Bind(this.useAPFSCheckBox, () => theWC.UseAPFS, v => theWC.UseAPFS = v, h => theWC.UseAPFSChanged += h);
			Bind(this.keepDeletedFilesCheckBox, () => theWC.KeepDeletedFiles, v => theWC.KeepDeletedFiles = v, h => theWC.KeepDeletedFilesChanged += h);
			Bind(this.wakeAtBackupTimeCheckBox, () => theWC.WakeAtBackupTime, v => theWC.WakeAtBackupTime = v, h => theWC.WakeAtBackupTimeChanged += h);
			Bind(this.preventSleepCheckBox, () => theWC.PreventSleepDuringBackup, v => theWC.PreventSleepDuringBackup = v, h => theWC.PreventSleepDuringBackupChanged += h);
			Bind(this.doNotBackUpOnBatteryCheckBox, () => theWC.DoNotBackUpOnBattery, v => theWC.DoNotBackUpOnBattery = v, h => theWC.DoNotBackUpOnBatteryChanged += h);
			Bind(this.includeFileListCheckBox, () => theWC.IncludeFileListInActivityLog, v => theWC.IncludeFileListInActivityLog = v, h => theWC.IncludeFileListInActivityLogChanged += h);
			Bind(this.alertIfNoBackupsCheckBox, () => theWC.AlertIfNoBackups, v => theWC.AlertIfNoBackups = v, h => theWC.AlertIfNoBackupsChanged += h);
			Bind(this.alertDaysUpDown, () => theWC.AlertDays, v => theWC.AlertDays = v, h => theWC.AlertDaysChanged += h);
			Bind(this.showNotificationsCheckBox, () => theWC.ShowNotifications, v => theWC.ShowNotifications = v, h => theWC.ShowNotificationsChanged += h);
			this.notificationComboBox.Items.AddRange(new object[] { "when a backup succeeds", "when a backup has errors" });
			Bind(this.notificationComboBox, () => theWC.SelectedNotificationIndex, v => theWC.SelectedNotificationIndex = v, h => theWC.SelectedNotificationIndexChanged += h);
			Bind(this.threadsUpDown, () => theWC.Threads, v => theWC.Threads = v, h => theWC.ThreadsChanged += h);
			// The CPUUsage value converts implicitly to decimal for the control, and the setter
			// truncates with a (long) cast. The up-down has no decimal places and a range of 0 to
			// 100.
			BindDecimal(this.cpuUsageUpDown, () => theWC.CPUUsage, v => theWC.CPUUsage = (long)v, h => theWC.CPUUsageChanged += h);
			this.datalessFilesComboBox.Items.AddRange(new object[] { "Report an error", "Skip them", "Download them" });
			Bind(this.datalessFilesComboBox, () => theWC.SelectedDatalessFilesIndex, v => theWC.SelectedDatalessFilesIndex = v, h => theWC.SelectedDatalessFilesIndexChanged += h);
			// This property has no Changed event; an empty field means no minimum.
			this.minFreeSpaceTextBox.Text = theWC.MinFreeSpaceForMaterializeGB.HasValue ? theWC.MinFreeSpaceForMaterializeGB.Value.ToString() : "";
			// Every edit reparses the trimmed text: " 25 " stores 25, while an empty box or text
			// such as "25GB" that long.TryParse rejects stores null. A signed value such as "-3"
			// parses and is stored as it is.
			this.minFreeSpaceTextBox.TextChanged += delegate (object a, EventArgs b) {
				long gb;
				theWC.MinFreeSpaceForMaterializeGB = long.TryParse(this.minFreeSpaceTextBox.Text.Trim(), out gb) ? gb : (long?)null;
			};
			// The label and the button are set once from Encrypt; nothing here subscribes to a
			// later change.
			this.encryptionLabel.Text = "Encryption: " + (theWC.Encrypt ? "on" : "off");
			this.changeEncryptionPasswordButton.Visible = theWC.Encrypt;
			this.changeEncryptionPasswordButton.Click += delegate (object a, EventArgs b) { theWC.ChangeEncryptionPassword(); };
			Bind(this.preflightCheckBox, () => theWC.Preflight, v => theWC.Preflight = v, h => theWC.PreflightChanged += h);
			Bind(this.preflightScriptTextBox, () => theWC.PreflightScript, v => theWC.PreflightScript = v, h => theWC.PreflightScriptChanged += h);
			Bind(this.preflightScriptArgsTextBox, () => theWC.PreflightScriptArgs, v => theWC.PreflightScriptArgs = v, h => theWC.PreflightScriptArgsChanged += h);
			Bind(this.postflightCheckBox, () => theWC.Postflight, v => theWC.Postflight = v, h => theWC.PostflightChanged += h);
			Bind(this.postflightScriptTextBox, () => theWC.PostflightScript, v => theWC.PostflightScript = v, h => theWC.PostflightScriptChanged += h);
			Bind(this.postflightScriptArgsTextBox, () => theWC.PostflightScriptArgs, v => theWC.PostflightScriptArgs = v, h => theWC.PostflightScriptArgsChanged += h);

			// The button starts in the controller's state and then follows OKEnabledChanged.
			this.okButton.Enabled = theWC.OKEnabled;
			theWC.OKEnabledChanged += delegate (object a, EventArgs b) { this.okButton.Enabled = theWC.OKEnabled; };
			// The form sets no DialogResult and does not close itself here; both buttons only call
			// the controller.
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.OK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.Cancel(); };
		}

		// Two-way links between a control and a controller property. The controller raises its
		// Changed event only on a real change, and each control is written only when it differs,
		// so the echo stops after one round.

		static void Bind(CheckBox c, Func<bool> get, Action<bool> set, Action<EventHandler> changed) {
			// The value is copied before CheckedChanged is hooked, so construction never calls the
			// setter. Afterwards every toggle, whether by the user or by the Changed handler,
			// calls set; the handler writes only when the box differs from get(), which ends the
			// round trip.
			c.Checked = get();
			c.CheckedChanged += delegate (object a, EventArgs b) { set(c.Checked); };
			changed(delegate (object a, EventArgs b) { if (c.Checked != get()) { c.Checked = get(); } });
		}

		static void Bind(RadioButton c, Func<bool> get, Action<bool> set, Action<EventHandler> changed) {
			c.Checked = get();
			// A radio button is unchecked whenever its partner is checked, and that event must not
			// write false into a property the partner also drives. So only the checking event
			// calls set, always with true, and the getter and setter passed in carry any negation.
			c.CheckedChanged += delegate (object a, EventArgs b) { if (c.Checked) { set(true); } };
			changed(delegate (object a, EventArgs b) { if (c.Checked != get()) { c.Checked = get(); } });
		}

		static void Bind(TextBox c, Func<string> get, Action<string> set, Action<EventHandler> changed) {
			// A null property is shown as an empty box, and the handler below compares with the
			// same ?? "", so null and "" count as equal and nothing is written. After the user
			// edits the box, the controller receives "" rather than null.
			c.Text = get() ?? "";
			c.TextChanged += delegate (object a, EventArgs b) { set(c.Text); };
			changed(delegate (object a, EventArgs b) { if (c.Text != (get() ?? "")) { c.Text = get() ?? ""; } });
		}

		static void Bind(NumericUpDown c, Func<decimal> get, Action<int> set, Action<EventHandler> changed) {
			// Int properties reuse BindDecimal; (int)v truncates toward zero, so 7.9 would become
			// 7, though the up-downs bound this way show no decimal places.
			BindDecimal(c, get, (decimal v) => set((int)v), changed);
		}

		static void BindDecimal(NumericUpDown c, Func<decimal> get, Action<decimal> set, Action<EventHandler> changed) {
			// Clamps into the control's range, because NumericUpDown.Value throws
			// ArgumentOutOfRangeException outside Minimum..Maximum. With Num(59), a stored 75
			// shows 59 and a stored -5 shows 0.
			Action show = delegate () { c.Value = Math.Max(c.Minimum, Math.Min(c.Maximum, get())); };
			// This first show runs before ValueChanged is hooked, so a clamped start value stays
			// only in the control: the controller keeps 75 until the user edits the field or a
			// later Changed event runs show, whose new Value then reaches the setter.
			show();
			c.ValueChanged += delegate (object a, EventArgs b) { set(c.Value); };
			// Compares with the unclamped value: with 75 stored and 59 shown they differ, so show
			// runs, but it assigns the same 59 and the control raises no ValueChanged.
			changed(delegate (object a, EventArgs b) { if (c.Value != get()) { show(); } });
		}

		static void Bind(ComboBox c, Func<int> get, Action<int> set, Action<EventHandler> changed) {
			Action show = delegate () {
				// Out-of-range indexes become -1, meaning no selection: a stored 7 with six items
				// shows nothing. Assigning only when the index differs keeps SelectedIndexChanged
				// from firing for a value the control already has.
				int index = get() < c.Items.Count ? get() : -1;
				if (c.SelectedIndex != index) { c.SelectedIndex = index; }
			};
			show();
			c.SelectedIndexChanged += delegate (object a, EventArgs b) { set(c.SelectedIndex); };
			// No comparison is needed here because show already skips an unchanged index.
			changed(delegate (object a, EventArgs b) { show(); });
		}

		static void Bind(ListBox c, Func<int> get, Action<int> set, Action<EventHandler> changed) {
			Action show = delegate () {
				// Same rule as the combo box binding; list boxes are refilled before they are
				// bound, so the item count is current when this runs.
				int index = get() < c.Items.Count ? get() : -1;
				if (c.SelectedIndex != index) { c.SelectedIndex = index; }
			};
			show();
			c.SelectedIndexChanged += delegate (object a, EventArgs b) { set(c.SelectedIndex); };
			changed(delegate (object a, EventArgs b) { show(); });
		}

		static void Bind(TabControl c, Func<int> get, Action<int> set, Action<EventHandler> changed) {
			// The tab index is assigned as stored, with no range check against the number of
			// pages.
			c.SelectedIndex = get();
			c.SelectedIndexChanged += delegate (object a, EventArgs b) { set(c.SelectedIndex); };
			changed(delegate (object a, EventArgs b) { if (c.SelectedIndex != get()) { c.SelectedIndex = get(); } });
		}

		/// <summary>
		/// One-way binding: the control's Text is replaced on every Changed event, and nothing the
		/// user does is written back. Used for the backup time labels and the all-drives radio
		/// caption.
		/// </summary>
		static void Bind(Control c, Func<string> get, Action<EventHandler> changed) {
			c.Text = get();
			changed(delegate (object a, EventArgs b) { c.Text = get(); });
		}

		static void EnableWhenSelected(Control[] theControls, Func<int> get, Action<EventHandler> changed) {
			Action show = delegate () {
				// Every control in the array is enabled while the index is 0 or more and disabled
				// at -1.
				foreach (Control c in theControls) { c.Enabled = get() >= 0; }
			};
			show();
			changed(delegate (object a, EventArgs b) { show(); });
		}

		#region Windows Form Designer generated code

		// Each tab is a top-down flow of rows; each row is a left-to-right flow of controls.

		static FlowLayoutPanel Row(params Control[] theControls) {
			// AutoSize with WrapContents false keeps every control on one line and lets the row
			// grow to fit them. The zero margin stacks rows without gaps. The schedule and object
			// lock panels reuse this helper and switch FlowDirection to TopDown to stack two inner
			// rows.
			FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
			row.Controls.AddRange(theControls);
			return row;
		}

		static TabPage Page(string theTitle, params Control[] theRows) {
			// The flow fills the tab, stacks rows top to bottom without wrapping, and scrolls when
			// they are taller than the page.
			FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
			flow.Controls.AddRange(theRows);
			TabPage page = new TabPage(theTitle);
			page.Controls.Add(flow);
			return page;
		}

		static Label Lbl(string theText) { return new Label { Text = theText, AutoSize = true, Margin = new Padding(3, 6, 3, 3) }; }
		static CheckBox Check(string theText) { return new CheckBox { Text = theText, AutoSize = true }; }
		static RadioButton Radio(string theText) { return new RadioButton { Text = theText, AutoSize = true }; }
		static TextBox Field(int theWidth) { return new TextBox { Width = theWidth }; }
		/// <summary>
		/// Every up-down has a minimum of 0, so BindDecimal shows negative values as 0. Maximum is
		/// the only per-field limit; for example the hours field allows up to 24 * 365 = 8760.
		/// </summary>
		static NumericUpDown Num(int theMax) { return new NumericUpDown { Width = 80, Minimum = 0, Maximum = theMax }; }
		/// <summary>
		/// DropDownList prevents typing free text, so SelectedIndex is always one of the items or
		/// -1.
		/// </summary>
		static ComboBox Combo(int theWidth) { return new ComboBox { Width = theWidth, DropDownStyle = ComboBoxStyle.DropDownList }; }
		static Button Btn(string theText) { return new Button { Text = theText, AutoSize = true }; }
		static ListBox List() { return new ListBox { Width = 520, Height = 110 }; }
		/// <summary>
		/// Boxes are built Monday first, so index 0 is Mon and 6 is Sun, the order the
		/// constructor's day bindings use.
		/// </summary>
		static CheckBox[] Days() {
			string[] names = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
			CheckBox[] boxes = new CheckBox[names.Length];
			for (int i = 0; i < names.Length; i++) { boxes[i] = Check(names[i]); }
			return boxes;
		}

		/// <summary>
		/// tabControl is added to the form before buttonPanel, which puts it first in the z-order.
		/// Windows Forms docks from the back of the z-order, so the bottom panel takes its 40
		/// pixels first and the Fill tab control gets the rest. OK and Cancel are anchored
		/// bottom-right: at 684 pixels wide, Cancel ends at 597 + 75 = 672, leaving 12. ControlBox
		/// is false, so the title bar shows no close, minimize or maximize buttons.
		/// </summary>
		private void InitializeComponent() {
			this.backupPlanNameTextBox = Field(400);
			this.allDrivesRadioButton = Radio("");
			this.editAllDrivesButton = Btn("Edit Exclusions...");
			this.allDrivesStorageClassComboBox = Combo(200);
			this.selectedFoldersRadioButton = Radio("Back up these folders:");
			this.backupFoldersListBox = List();
			this.addFolderButton = Btn("+");
			this.removeFolderButton = Btn("-");
			this.editFolderButton = Btn("Edit...");
			this.importButton = Btn("Import...");
			this.exportButton = Btn("Export...");

			this.scheduleTypeComboBox = Combo(120);
			this.numberOfHoursUpDown = Num(24 * 365);
			this.minutesAfterHourUpDown = Num(59);
			this.hourlyDayCheckBoxes = Days();
			this.dailyTimeTextBox = Field(60);
			this.dailyDayCheckBoxes = Days();
			this.weeksUpDown = Num(52);
			this.dayOfWeekComboBox = Combo(120);
			this.weeklyTimeTextBox = Field(60);
			this.hourlyPanel = Row(Row(Lbl("Every"), this.numberOfHoursUpDown, Lbl("hours at"), this.minutesAfterHourUpDown, Lbl("minutes after the hour, on")), Row(this.hourlyDayCheckBoxes));
			this.hourlyPanel.FlowDirection = FlowDirection.TopDown;
			this.dailyPanel = Row(Row(Lbl("At"), this.dailyTimeTextBox, Lbl("(HH:MM), on")), Row(this.dailyDayCheckBoxes));
			this.dailyPanel.FlowDirection = FlowDirection.TopDown;
			this.weeklyPanel = Row(Lbl("Every"), this.weeksUpDown, Lbl("weeks on"), this.dayOfWeekComboBox, Lbl("at"), this.weeklyTimeTextBox, Lbl("(HH:MM)"));
			this.startWhenVolumeIsConnectedCheckBox = Check("Start when the backup drive is connected");
			this.lastBackupTimeLabel = Lbl("");
			this.nextBackupTimeLabel = Lbl("");
			this.pauseDuringWindowCheckBox = Check("Pause backups between");
			this.pauseFromTextBox = Field(60);
			this.pauseToTextBox = Field(60);
			this.backUpAndValidateCheckBox = Check("Validate the backup data after each backup");

			this.throttleEnabledCheckBox = Check("Limit transfer rate to");
			this.throttleKBPSUpDown = Num(100000000);
			this.throttleAlwaysRadioButton = Radio("Always");
			this.throttleScheduledRadioButton = Radio("Only between");
			this.throttleFromTextBox = Field(60);
			this.throttleToTextBox = Field(60);
			this.throttleDayCheckBoxes = Days();
			this.includeNetworkInterfacesComboBox = Combo(320);
			this.networkInterfacesListBox = List();
			this.addNetworkInterfaceButton = Btn("+");
			this.removeNetworkInterfaceButton = Btn("-");
			this.includeWiFiNetworksComboBox = Combo(320);
			this.wiFiNetworksListBox = List();
			this.addWiFiNetworkButton = Btn("+");
			this.removeWiFiNetworkButton = Btn("-");

			this.thinCheckBox = Check("Keep only:");
			this.thinHoursUpDown = Num(100000);
			this.thinDaysUpDown = Num(100000);
			this.thinWeeksUpDown = Num(100000);
			this.thinMonthsUpDown = Num(100000);
			this.budgetEnabledCheckBox = Check("Budget:");
			this.useBudgetGBRadioButton = Radio("GB");
			this.budgetGBUpDown = Num(100000000);
			this.useBudgetDollarsRadioButton = Radio("US dollars per month");
			this.budgetDollarsUpDown = Num(100000000);
			this.budgetGBUpDown.DecimalPlaces = 1;
			this.budgetDollarsUpDown.DecimalPlaces = 2;
			this.objectLockEnabledCheckBox = Check("Make backups immutable for");
			this.objectLockDaysUpDown = Num(36500);
			this.objectLockRefreshDaysUpDown = Num(36500);
			this.objectLockPanel = Row(Row(this.objectLockEnabledCheckBox, this.objectLockDaysUpDown, Lbl("days")), Row(Lbl("Refresh immutability every"), this.objectLockRefreshDaysUpDown, Lbl("days")));
			this.objectLockPanel.FlowDirection = FlowDirection.TopDown;

			this.reportOptionComboBox = Combo(200);
			this.useCustomSMTPServerCheckBox = Check("Use a custom SMTP server");
			this.reportFromTextBox = Field(300);
			this.reportToTextBox = Field(300);
			this.reportSubjectTextBox = Field(300);
			this.reportHostnameTextBox = Field(300);
			this.reportPortUpDown = Num(65535);
			this.connectionSecurityComboBox = Combo(120);
			this.authenticationTypeComboBox = Combo(120);
			this.reportUsernameTextBox = Field(300);
			this.reportPasswordTextBox = Field(300);
			this.reportPasswordTextBox.UseSystemPasswordChar = true;
			this.testEmailButton = Btn("Send Test Email");

			this.useAPFSCheckBox = Check("Use Volume Shadow Copy snapshots");
			this.keepDeletedFilesCheckBox = Check("Keep deleted files");
			this.wakeAtBackupTimeCheckBox = Check("Wake the computer at backup time");
			this.preventSleepCheckBox = Check("Prevent sleep during backup");
			this.doNotBackUpOnBatteryCheckBox = Check("Don't back up while on battery power");
			this.includeFileListCheckBox = Check("Include the list of backed-up files in the activity log");
			this.alertIfNoBackupsCheckBox = Check("Alert if no backups for");
			this.alertDaysUpDown = Num(3650);
			this.showNotificationsCheckBox = Check("Show a notification");
			this.notificationComboBox = Combo(200);
			this.threadsUpDown = Num(64);
			this.cpuUsageUpDown = Num(100);
			this.datalessFilesComboBox = Combo(200);
			this.minFreeSpaceTextBox = Field(80);
			this.encryptionLabel = Lbl("");
			this.changeEncryptionPasswordButton = Btn("Change Encryption Password...");
			this.preflightCheckBox = Check("Before backup, run:");
			this.preflightScriptTextBox = Field(300);
			this.preflightScriptArgsTextBox = Field(300);
			this.postflightCheckBox = Check("After backup, run:");
			this.postflightScriptTextBox = Field(300);
			this.postflightScriptArgsTextBox = Field(300);

			this.tabControl = new TabControl { Dock = DockStyle.Fill };
			this.tabControl.TabPages.AddRange(new TabPage[] {
				Page("Files",
					Row(Lbl("Name:"), this.backupPlanNameTextBox),
					Row(this.allDrivesRadioButton, this.editAllDrivesButton, this.allDrivesStorageClassComboBox),
					this.selectedFoldersRadioButton,
					this.backupFoldersListBox,
					Row(this.addFolderButton, this.removeFolderButton, this.editFolderButton, this.importButton, this.exportButton)),
				Page("Schedule",
					Row(Lbl("Back up:"), this.scheduleTypeComboBox),
					this.hourlyPanel, this.dailyPanel, this.weeklyPanel,
					this.startWhenVolumeIsConnectedCheckBox,
					this.lastBackupTimeLabel, this.nextBackupTimeLabel,
					Row(this.pauseDuringWindowCheckBox, this.pauseFromTextBox, Lbl("and"), this.pauseToTextBox, Lbl("(HH:MM)")),
					this.backUpAndValidateCheckBox),
				Page("Network",
					Row(this.throttleEnabledCheckBox, this.throttleKBPSUpDown, Lbl("KB/s")),
					Row(this.throttleAlwaysRadioButton, this.throttleScheduledRadioButton, this.throttleFromTextBox, Lbl("and"), this.throttleToTextBox, Lbl("on")),
					Row(this.throttleDayCheckBoxes),
					this.includeNetworkInterfacesComboBox, this.networkInterfacesListBox,
					Row(this.addNetworkInterfaceButton, this.removeNetworkInterfaceButton),
					this.includeWiFiNetworksComboBox, this.wiFiNetworksListBox,
					Row(this.addWiFiNetworkButton, this.removeWiFiNetworkButton)),
				Page("Retention",
					this.thinCheckBox,
					Row(this.thinHoursUpDown, Lbl("hourly backups")),
					Row(this.thinDaysUpDown, Lbl("daily backups")),
					Row(this.thinWeeksUpDown, Lbl("weekly backups")),
					Row(this.thinMonthsUpDown, Lbl("monthly backups")),
					Row(this.budgetEnabledCheckBox, this.useBudgetGBRadioButton, this.budgetGBUpDown, this.useBudgetDollarsRadioButton, this.budgetDollarsUpDown),
					this.objectLockPanel),
				Page("Email Report",
					Row(Lbl("Send email report:"), this.reportOptionComboBox),
					this.useCustomSMTPServerCheckBox,
					Row(Lbl("From:"), this.reportFromTextBox),
					Row(Lbl("To:"), this.reportToTextBox),
					Row(Lbl("Subject:"), this.reportSubjectTextBox),
					Row(Lbl("SMTP server:"), this.reportHostnameTextBox, Lbl("Port:"), this.reportPortUpDown),
					Row(Lbl("Security:"), this.connectionSecurityComboBox, Lbl("Authentication:"), this.authenticationTypeComboBox),
					Row(Lbl("Username:"), this.reportUsernameTextBox),
					Row(Lbl("Password:"), this.reportPasswordTextBox),
					this.testEmailButton),
				Page("Options",
					this.useAPFSCheckBox, this.keepDeletedFilesCheckBox, this.wakeAtBackupTimeCheckBox, this.preventSleepCheckBox, this.doNotBackUpOnBatteryCheckBox, this.includeFileListCheckBox,
					Row(this.alertIfNoBackupsCheckBox, this.alertDaysUpDown, Lbl("days")),
					Row(this.showNotificationsCheckBox, this.notificationComboBox),
					Row(Lbl("Threads:"), this.threadsUpDown, Lbl("CPU usage (%):"), this.cpuUsageUpDown),
					Row(Lbl("Files not stored locally:"), this.datalessFilesComboBox, Lbl("keeping at least"), this.minFreeSpaceTextBox, Lbl("GB free")),
					Row(this.encryptionLabel, this.changeEncryptionPasswordButton),
					Row(this.preflightCheckBox, this.preflightScriptTextBox),
					Row(Lbl("Arguments:"), this.preflightScriptArgsTextBox),
					Row(this.postflightCheckBox, this.postflightScriptTextBox),
					Row(Lbl("Arguments:"), this.postflightScriptArgsTextBox))
			});

			this.okButton = new Button { Text = "OK", Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(516, 8) };
			this.cancelButton = new Button { Text = "Cancel", Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(597, 8) };
			this.buttonPanel = new Panel { Dock = DockStyle.Bottom, Size = new Size(684, 40) };
			this.buttonPanel.Controls.AddRange(new Control[] { this.okButton, this.cancelButton });

			this.SuspendLayout();
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.buttonPanel);
			this.ClientSize = new Size(684, 560);
			this.ControlBox = false;
			this.Name = "EditBackupPlanForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private TabControl tabControl;
		private Panel buttonPanel;
		private Button okButton;
		private Button cancelButton;

		private TextBox backupPlanNameTextBox;
		private RadioButton allDrivesRadioButton;
		private Button editAllDrivesButton;
		private ComboBox allDrivesStorageClassComboBox;
		private RadioButton selectedFoldersRadioButton;
		private ListBox backupFoldersListBox;
		private Button addFolderButton;
		private Button removeFolderButton;
		private Button editFolderButton;
		private Button importButton;
		private Button exportButton;

		private ComboBox scheduleTypeComboBox;
		/// <summary>
		/// Shown only while ScheduleType is "Hourly"; the daily and weekly panels follow the same
		/// rule for their own values.
		/// </summary>
		private FlowLayoutPanel hourlyPanel;
		private NumericUpDown numberOfHoursUpDown;
		private NumericUpDown minutesAfterHourUpDown;
		/// <summary>
		/// Seven boxes, index 0 for Monday through 6 for Sunday, each bound to one day property.
		/// </summary>
		private CheckBox[] hourlyDayCheckBoxes;
		private FlowLayoutPanel dailyPanel;
		private TextBox dailyTimeTextBox;
		private CheckBox[] dailyDayCheckBoxes;
		private FlowLayoutPanel weeklyPanel;
		private NumericUpDown weeksUpDown;
		private ComboBox dayOfWeekComboBox;
		private TextBox weeklyTimeTextBox;
		private CheckBox startWhenVolumeIsConnectedCheckBox;
		private Label lastBackupTimeLabel;
		private Label nextBackupTimeLabel;
		private CheckBox pauseDuringWindowCheckBox;
		private TextBox pauseFromTextBox;
		private TextBox pauseToTextBox;
		private CheckBox backUpAndValidateCheckBox;

		private CheckBox throttleEnabledCheckBox;
		private NumericUpDown throttleKBPSUpDown;
		private RadioButton throttleAlwaysRadioButton;
		private RadioButton throttleScheduledRadioButton;
		private TextBox throttleFromTextBox;
		private TextBox throttleToTextBox;
		private CheckBox[] throttleDayCheckBoxes;
		private ComboBox includeNetworkInterfacesComboBox;
		private ListBox networkInterfacesListBox;
		private Button addNetworkInterfaceButton;
		private Button removeNetworkInterfaceButton;
		private ComboBox includeWiFiNetworksComboBox;
		private ListBox wiFiNetworksListBox;
		private Button addWiFiNetworkButton;
		private Button removeWiFiNetworkButton;

		private CheckBox thinCheckBox;
		private NumericUpDown thinHoursUpDown;
		private NumericUpDown thinDaysUpDown;
		private NumericUpDown thinWeeksUpDown;
		private NumericUpDown thinMonthsUpDown;
		private CheckBox budgetEnabledCheckBox;
		private RadioButton useBudgetGBRadioButton;
		private NumericUpDown budgetGBUpDown;
		private RadioButton useBudgetDollarsRadioButton;
		private NumericUpDown budgetDollarsUpDown;
		/// <summary>
		/// Holds both object lock rows, so one Visible change follows ObjectLockAvailable for all
		/// of them.
		/// </summary>
		private FlowLayoutPanel objectLockPanel;
		private CheckBox objectLockEnabledCheckBox;
		private NumericUpDown objectLockDaysUpDown;
		private NumericUpDown objectLockRefreshDaysUpDown;

		private ComboBox reportOptionComboBox;
		private CheckBox useCustomSMTPServerCheckBox;
		private TextBox reportFromTextBox;
		private TextBox reportToTextBox;
		private TextBox reportSubjectTextBox;
		private TextBox reportHostnameTextBox;
		private NumericUpDown reportPortUpDown;
		private ComboBox connectionSecurityComboBox;
		private ComboBox authenticationTypeComboBox;
		private TextBox reportUsernameTextBox;
		private TextBox reportPasswordTextBox;
		private Button testEmailButton;

		private CheckBox useAPFSCheckBox;
		private CheckBox keepDeletedFilesCheckBox;
		private CheckBox wakeAtBackupTimeCheckBox;
		private CheckBox preventSleepCheckBox;
		private CheckBox doNotBackUpOnBatteryCheckBox;
		private CheckBox includeFileListCheckBox;
		private CheckBox alertIfNoBackupsCheckBox;
		private NumericUpDown alertDaysUpDown;
		private CheckBox showNotificationsCheckBox;
		private ComboBox notificationComboBox;
		private NumericUpDown threadsUpDown;
		private NumericUpDown cpuUsageUpDown;
		private ComboBox datalessFilesComboBox;
		/// <summary>
		/// Not linked through Bind; the constructor parses its text into a nullable GB count, and
		/// an empty box stores null.
		/// </summary>
		private TextBox minFreeSpaceTextBox;
		/// <summary>
		/// Set once from Encrypt at construction and not updated afterwards.
		/// </summary>
		private Label encryptionLabel;
		private Button changeEncryptionPasswordButton;
		private CheckBox preflightCheckBox;
		private TextBox preflightScriptTextBox;
		private TextBox preflightScriptArgsTextBox;
		private CheckBox postflightCheckBox;
		private TextBox postflightScriptTextBox;
		private TextBox postflightScriptArgsTextBox;
	}
}
