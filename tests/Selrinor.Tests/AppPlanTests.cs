using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Selrinor;
using Xunit;

// Settings and a backup plan's editor, actions and activities, driven through the app's windows
// as AppJobTests does. Jobs that restore-only mode leaves off are started on the controller,
// behind the licence check.
[Collection("ArqAgentAPI")]
public class AppPlanTests : System.IDisposable
{
    private readonly AgentStandInProcess _agent = new AgentStandInProcess();
    private AppUnderTest _app;

    public AppPlanTests()
    {
        try {
            _app = new AppUnderTest(_agent.Dir);
        } catch {
            _agent.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _app?.Dispose();
        _agent.Dispose();
    }

    // Settings: an app password typed twice differently gets its alert; once set, the restarted
    // app asks for it (again after a wrong one). Log level and automatic updates are shown as set.
    [Fact]
    public void SetsAnAppPasswordAndKeepsSettingsAcrossARestart()
    {
        _app.UI.Call("ShowPreferences");
        _app.UI.Pick("Settings", "logLevelComboBox", "Debug");
        _app.UI.Check("Settings", "autoUpdateCheckBox");
        _app.UI.Click("Settings", "setAppPasswordButton");
        _app.UI.Type("Set App Password", "", "secret"); // the last empty box: Confirm
        _app.UI.Text("Set App Password", "secret", "secret"); // typed before the next empty box is looked for
        _app.UI.Type("Set App Password", "", "other");
        _app.UI.Click("Set App Password", "Set Password");
        Assert.Contains("Passwords don't match", _app.UI.Texts("AlertForm"));
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Type("Set App Password", "other", "secret");
        _app.UI.Click("Set App Password", "Set Password");
        _app.UI.Click("Settings", "closeButton");

        _app.Dispose();
        _app = null;
        _app = new AppUnderTest(_agent.Dir, "wrong", "secret");
        _app.UI.Call("ShowPreferences");
        Assert.Equal("Debug", _app.UI.Text("Settings", "logLevelComboBox", "Debug"));
        Assert.True(_app.UI.IsChecked("Settings", "autoUpdateCheckBox"));
    }

    // Edit Backup Plan: an invalid time of day and mismatched encryption passwords get their
    // alerts; a test email arrives at the plan's SMTP server; schedule, retention, an exclusion
    // and the email settings are shown again when the plan is reopened.
    [Fact]
    public void EditsABackupPlanAndShowsItAgain()
    {
        string source = _agent.Folder("source");
        _agent.SavePlan(_agent.AddStorageLocation(), source, "Docs", "secret");
        string mail = Path.Combine(_agent.Dir, "mail"); // aiosmtpd makes the Maildir
        int port = CloudStandInProcess.FreePort();
        Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox \"" + mail + "\"") { UseShellExecute = false });
        try {
            const string W = "EditBackupPlanForm";
            _app.UI.Select("Backup", "Docs");
            _app.UI.Call("EditBackupPlan");
            _app.UI.Type(W, "backupPlanNameTextBox", "Papers");
            _app.UI.Pick(W, "tabControl", "Retention");
            _app.UI.Check(W, "thinCheckBox");
            _app.UI.Pick(W, "thinDaysUpDown", "14");

            _app.UI.Pick(W, "tabControl", "Files");
            _app.UI.Pick(W, "backupFoldersListBox", source);
            _app.UI.Click(W, "editFolderButton");
            _app.UI.Type("EditBackupFolderPlanForm", "wildcardExcludesTextBox", "*.tmp");
            _app.UI.Click("EditBackupFolderPlanForm", "okButton");

            _app.UI.Pick(W, "tabControl", "Options");
            _app.UI.Click(W, "changeEncryptionPasswordButton");
            _app.UI.Type("Change Encryption Password", "", "new one"); // the last empty box: Confirm
            _app.UI.Text("Change Encryption Password", "new one", "new one"); // typed before the next empty box is looked for
            _app.UI.Type("Change Encryption Password", "", "new two");
            _app.UI.Click("Change Encryption Password", "Change Password");
            Assert.Contains("Entered encryption passwords do not match.", _app.UI.Texts("AlertForm"));
            _app.UI.Click("AlertForm", "OK");
            _app.UI.Type("Change Encryption Password", "new two", "new one");
            _app.UI.Click("Change Encryption Password", "Change Password");
            Assert.Contains("The encryption password for this backup set was successfully changed.", _app.UI.Texts("AlertForm"));
            _app.UI.Click("AlertForm", "OK");

            _app.UI.Pick(W, "tabControl", "Email Report");
            _app.UI.Pick(W, "reportOptionComboBox", "Always");
            _app.UI.Type(W, "reportFromTextBox", "app@localhost");
            _app.UI.Type(W, "reportToTextBox", "me@localhost");
            _app.UI.Type(W, "reportSubjectTextBox", "Backup report");
            _app.UI.Type(W, "reportHostnameTextBox", "127.0.0.1");
            _app.UI.Pick(W, "reportPortUpDown", port.ToString());
            _app.UI.Click(W, "testEmailButton");
            Assert.Contains("Test email was sent.", _app.UI.Texts("AlertForm"));
            _app.UI.Click("AlertForm", "OK");
            Assert.Contains("To: me@localhost", File.ReadAllText(Directory.GetFiles(Path.Combine(mail, "new")).Single()));

            // Last, as OK goes back to the Schedule tab after its alert.
            _app.UI.Pick(W, "tabControl", "Schedule");
            _app.UI.Pick(W, "scheduleTypeComboBox", "Weekly");
            _app.UI.Pick(W, "dayOfWeekComboBox", "Friday");
            _app.UI.Type(W, "weeklyTimeTextBox", "25:00");
            _app.UI.Click(W, "okButton");
            Assert.Contains("Invalid weekly time of day", _app.UI.Texts("AlertForm"));
            _app.UI.Click("AlertForm", "OK");
            _app.UI.Type(W, "weeklyTimeTextBox", "09:30");
            _app.UI.Click(W, "okButton");

            _app.UI.Select("Backup", "Papers");
            _app.UI.Call("EditBackupPlan");
            _app.UI.Text(W, "scheduleTypeComboBox", "Weekly");
            _app.UI.Text(W, "dayOfWeekComboBox", "Friday");
            _app.UI.Text(W, "weeklyTimeTextBox", "09:30");
            Assert.True(_app.UI.IsChecked(W, "thinCheckBox"));
            _app.UI.Text(W, "thinDaysUpDown", "14");
            _app.UI.Text(W, "reportOptionComboBox", "Always");
            _app.UI.Text(W, "reportHostnameTextBox", "127.0.0.1");
            _app.UI.Text(W, "reportPortUpDown", port.ToString());
            _app.UI.Text(W, "encryptionLabel", "Encryption: on");
            _app.UI.Pick(W, "backupFoldersListBox", source);
            _app.UI.Click(W, "editFolderButton");
            _app.UI.Text("EditBackupFolderPlanForm", "wildcardExcludesTextBox", "*.tmp");
        } finally {
            smtp.Kill();
            smtp.WaitForExit(5000);
        }
    }

    // Back Up and Validate, Apply Retention Settings, Remove Unreferenced Data: each finishes its
    // activity. During a backup Clear Cache gets its alert and Stop ends it; then Clear Cache runs.
    [Fact]
    public void RunsThePlanActions()
    {
        string source = _agent.Folder("source");
        _agent.SavePlan(_agent.AddStorageLocation(), source, "Docs", null);
        foreach (string[] action in new[] { new[] { "BackUpAndValidateNow", "Validate" }, new[] { "ApplyRetentionSettings", "Retention" }, new[] { "RemoveUnreferencedData", "Cleanup" } }) {
            _app.UI.Select("Backup", "Docs");
            _app.UI.Call(action[0]);
            _app.UI.Click("AlertForm", "Continue");
            _app.UI.Select("Activity", action[1]);
            Assert.StartsWith("finished successfully", _app.UI.Text("MainForm", "activityHeaderLabel", "finished"));
        }

        for (int i = 0; i < 10000; i++) {
            File.WriteAllText(Path.Combine(source, "f" + i), "");
        }
        _app.UI.Select("Backup", "Docs");
        _app.UI.Click("MainForm", "startStopButton");
        _app.UI.Text("MainForm", "backupPlanStatusLabel", "Backing up");
        _app.UI.Call("ClearBackupPlanCache");
        _app.UI.Click("Backup plan in progress", "OK");
        _app.UI.Click("MainForm", "startStopButton");
        _app.UI.Select("Activity", "Backup");
        Assert.StartsWith("aborted: stopped by the user", _app.UI.Text("MainForm", "activityHeaderLabel", "aborted"));
        _app.UI.Select("Backup", "Docs");
        _app.UI.Call("ClearBackupPlanCache");
        _app.UI.Click("AlertForm", "Continue");
    }

    // A backup of a folder that is gone: its activity shows the error in its log and list, and
    // Exclude... on the error adds an exclusion for that path to the plan.
    [Fact]
    public void ShowsAnActivitysErrorsAndExcludesOne()
    {
        string gone = _agent.Folder("gone");
        _agent.SavePlan(_agent.AddStorageLocation(), gone, "Docs", null);
        Directory.Delete(gone);
        _app.UI.Select("Backup", "Docs");
        _app.UI.Click("MainForm", "startStopButton");
        _app.UI.Select("Activity", "Backup");
        _app.UI.Text("MainForm", "activityLogTextBox", "Error: " + gone + " not found");
        Assert.Equal("1", _app.UI.Text("MainForm", "activityErrorsLabel", "1"));
        _app.UI.Click("MainForm", "activityErrorsIgnoreButton");
        _app.UI.Click("Exclude Paths", "Exclude");
        for (int i = 0; i < 100; i++) {
            FError error = null;
            if (ArqAgentAPI.Shared.CombinedInfo(ref error)["allBackupsResult"].ToString().Contains("\"*" + gone + "\"")) {
                return;
            }
            Thread.Sleep(100);
        }
        Assert.True(false, "no exclusion was added");
    }
}
