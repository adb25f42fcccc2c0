using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

// The app's jobs run as a user runs them: the app started against the agent stand-in, its windows
// and controllers driven through their buttons. What a job needs before it is set up through the
// app's agent client.
[Collection("ArqAgentAPI")]
public class AppJobTests : System.IDisposable
{
    private readonly AgentStandInProcess _agent = new AgentStandInProcess();
    private readonly AppUnderTest _app;

    public AppJobTests()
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
        _app.Dispose();
        _agent.Dispose();
    }

    // Add Storage Location... > attached disk or network share > a folder: the app adds it and
    // lists it in the sidebar.
    [Fact]
    public void AddsAFolderStorageLocation()
    {
        string target = _agent.Folder("target");
        _app.UI.Click("MainForm", "restoreOnlyModeNewStorageLocationButton");
        _app.UI.Check("AddStorageLocationForm", "Attached disk or network share");
        _app.UI.Click("AddStorageLocationForm", "Continue");
        _app.UI.ChooseFolder(target);
        _app.UI.Select("Storage Locations", "target");
        Assert.Equal("target", _app.UI.Text("MainForm", "storageLocationNameLabel", "target"));
    }

    // The new-plan wizard with folders of one's own: an empty name gets the app's alert; with a
    // name the plan is saved and shown.
    [Fact]
    public void SavesABackupPlanFromTheWizard()
    {
        string source = _agent.Folder("source");
        _agent.AddStorageLocation();
        _app.UI.Select("Storage Locations", "Target");
        // New Backup Plan is off in restore-only mode (the licence is refused): the wizard is
        // started on the controller, behind the licence check.
        _app.UI.Call("NewBackupPlan");
        _app.UI.Click("CreateBackupPlanForm", "Continue");
        _app.UI.Check("CreateBackupPlanEncryptionForm", "Don't encrypt backups");
        _app.UI.Click("CreateBackupPlanEncryptionForm", "Continue");
        _app.UI.Click("AlertForm", "Continue Without Encryption");
        _app.UI.Check("CreateBackupPlanFileSelectionsForm", "Let me choose folders");
        _app.UI.Click("CreateBackupPlanFileSelectionsForm", "Continue");
        _app.UI.Click("EditBackupPlanForm", "addFolderButton");
        _app.UI.ChooseFolder(source);
        _app.UI.Type("EditBackupPlanForm", "backupPlanNameTextBox", "");
        _app.UI.Click("EditBackupPlanForm", "OK");
        Assert.Contains("No name for backup plan", _app.UI.Texts("AlertForm"));
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Type("EditBackupPlanForm", "backupPlanNameTextBox", "Docs");
        _app.UI.Click("EditBackupPlanForm", "OK");
        _app.UI.Select("Backup", "Docs");
        Assert.Equal("1 item", _app.UI.Text("MainForm", "selectedItemsLabel", "item"));
    }

    // Back Up Now on a plan: the plan goes idle again and its activity shows what it backed up.
    [Fact]
    public void BacksUpAPlanAndShowsItsActivity()
    {
        _agent.SavePlan(_agent.AddStorageLocation(), _agent.Folder("source"));
        _app.UI.Select("Backup", "Docs");
        _app.UI.Click("MainForm", "startStopButton");
        _app.UI.Text("MainForm", "backupPlanStatusLabel", "Idle");
        _app.UI.Select("Activity", "");
        Assert.StartsWith("finished successfully", _app.UI.Text("MainForm", "activityHeaderLabel", "finished"));
        Assert.Equal("10 bytes, 2 files", _app.UI.Text("MainForm", "activityProcessedLabel", "files"));
    }

    // A file picked in a backup record, restored into another folder.
    [Fact]
    public void RestoresAFileFromABackupRecord()
    {
        _agent.BackUp(_agent.SavePlan(_agent.AddStorageLocation(), _agent.Folder("source")));
        string restored = _agent.Folder("restored");
        _app.UI.Select("Storage Locations", "Target", "Docs", "source", "");
        _app.UI.SelectRecordItem("source", "sub", "b.txt");
        _app.UI.Click("MainForm", "backupRecordRestoreButton");
        RestoreIntoAnotherFolder(restored);
        Assert.Equal("world", File.ReadAllText(Path.Combine(restored, "b.txt")));
    }

    // A file found by its name through the search box, restored into another folder.
    [Fact]
    public void SearchesForAFileAndRestoresIt()
    {
        _agent.BackUp(_agent.SavePlan(_agent.AddStorageLocation(), _agent.Folder("source")));
        string restored = _agent.Folder("restored");
        // The search box is off in restore-only mode: the search is started on the controller.
        _app.UI.Call("Search", "b.t");
        _app.UI.Text("MainForm", "statusLabel", "1 item found.");
        _app.UI.SelectListItem("MainForm", "resultsListView", "b.txt");
        _app.UI.Click("MainForm", "Restore...");
        RestoreIntoAnotherFolder(restored);
        Assert.Equal("world", File.ReadAllText(Path.Combine(restored, "b.txt")));
    }

    // A licence code entered in the app: the agent refuses it, the app shows why and stays in
    // restore-only mode.
    [Fact]
    public void EnteringALicenceCodeIsRefused()
    {
        _app.UI.Call("EnterLicenseCode");
        _app.UI.Type("Enter License Code", "", "ABCD-1234"); // its one text box, still empty
        _app.UI.Click("Enter License Code", "Activate");
        Assert.Contains(_app.UI.Texts("AlertForm"), t => t.Contains("no licence"));
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Click("Enter License Code", "Cancel");
        Assert.StartsWith("Need to restore files?", _app.UI.Text("MainForm", "restoreOnlyModeNothingSelectedLabel", "restore"));
    }

    // Network Volumes > Add...: a share (here a folder of this machine written as //host/share)
    // is tested, saved by the agent, and listed when the window is opened again.
    [Fact]
    public void AddsANetworkVolume()
    {
        string share = "/" + _agent.Folder("share");
        string listed = share.Replace('/', '\\');
        _app.UI.Call("ShowNetworkVolumes");
        _app.UI.Click("NetworkVolumesForm", "addButton");
        _app.UI.Type("AddNetworkVolumeForm", "uncPathTextBox", share);
        _app.UI.Click("AddNetworkVolumeForm", "testButton");
        Assert.Contains("Successfully connected to " + share, _app.UI.Texts("AlertForm"));
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Click("AddNetworkVolumeForm", "okButton");
        _app.UI.SelectListItem("NetworkVolumesForm", "listView", listed);
        _app.UI.Click("NetworkVolumesForm", "closeButton");
        _app.UI.Call("ShowNetworkVolumes");
        _app.UI.SelectListItem("NetworkVolumesForm", "listView", listed);
    }

    // A removed backup plan, then its removed storage location, leave the sidebar at once.
    [Fact]
    public void RemovesAPlanAndAStorageLocation()
    {
        _agent.SavePlan(_agent.AddStorageLocation(), _agent.Folder("source"));
        _app.UI.Select("Backup", "Docs");
        _app.UI.Click("MainForm", "removeBackupPlanButton");
        _app.UI.Click("AlertForm", "Remove");
        _app.UI.WaitUntilGone("Backup", "Docs");
        _app.UI.Select("Storage Locations", "Target");
        _app.UI.Click("MainForm", "removeStorageLocationButton");
        _app.UI.Click("AlertForm", "Remove");
        _app.UI.WaitUntilGone("Storage Locations", "Target");
    }

    // A file restored to its original location, replacing the file there: it keeps its contents.
    [Fact]
    public void RestoresAFileOverItself()
    {
        string source = _agent.Folder("source");
        _agent.BackUp(_agent.SavePlan(_agent.AddStorageLocation(), source));
        _app.UI.Select("Storage Locations", "Target", "Docs", "source", "");
        _app.UI.SelectRecordItem("source", "sub", "b.txt");
        _app.UI.Click("MainForm", "backupRecordRestoreButton");
        _app.UI.Check("Restore", "Its original location");
        _app.UI.Check("Restore", "Replace existing files");
        _app.UI.Click("Restore", "Restore");
        _agent.WaitForActivity("restore");
        Assert.Equal("world", File.ReadAllText(Path.Combine(source, "sub", "b.txt")));
    }

    // Send Agent Log to Support: the app says it was sent, and the stand-in holds the log it sent.
    [Fact]
    public void SendsTheAgentLog()
    {
        _app.UI.Call("SendAgentLogToSupport");
        _app.UI.Click("Send Agent Log to Support", "OK"); // the "only when directed" message box
        _app.UI.Type("Send Agent Log to Support", "", "me@example.com"); // its one text box, still empty
        _app.UI.Click("Send Agent Log to Support", "Send");
        Assert.Contains("Your agent log was sent to support.", _app.UI.Texts("AlertForm"));
        string[] sent = Directory.GetFiles(Path.Combine(_agent.Dir, "AgentStandIn", "sent"));
        Assert.StartsWith("Reply to: me@example.com", File.ReadAllText(sent.Single()));
    }

    // In the open Restore window: another folder, theFolder, chosen and restored into; waits for b.txt there.
    private void RestoreIntoAnotherFolder(string theFolder)
    {
        _app.UI.Click("Restore", "Choose Folder...");
        _app.UI.ChooseFolder(theFolder);
        _app.UI.Click("Restore", "Restore");
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(theFolder, "b.txt")); i++) {
            Thread.Sleep(100);
        }
    }
}
