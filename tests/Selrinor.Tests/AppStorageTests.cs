using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

// The app's storage location, backup set and backup record jobs, and its window, run as a user
// runs them: what a job needs is set up through the app's agent client, then the app is started
// against the agent stand-in and driven through its windows.
[Collection("ArqAgentAPI")]
public class AppStorageTests : IDisposable
{
    private readonly AgentStandInProcess _agent = new AgentStandInProcess();
    private AppUnderTest _app;
    private FError _error;

    public void Dispose()
    {
        _app?.Dispose();
        _agent.Dispose();
    }

    // Rename (an empty name gets its alert), an S3 location's new key, and remove (refused while
    // a plan uses the location).
    [Fact]
    public void RenamesEditsAndRemovesStorageLocations()
    {
        _agent.SavePlan(_agent.AddStorageLocation(), _agent.Folder("source"), "Docs", null);
        Assert.NotNull(ArqAgentAPI.Shared.AddS3StorageLocation("KEY1", "secret", "bucket", true, "us-east-1", ref _error));
        Start();
        _app.UI.Select("Storage Locations", "Target");
        _app.UI.Click("MainForm", "editStorageLocationNameButton");
        _app.UI.Type("Rename Storage Location", "Target", "");
        _app.UI.Click("Rename Storage Location", "OK");
        Assert.Contains("Missing name", _app.UI.Texts("AlertForm"));
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Type("Rename Storage Location", "", "Disk");
        _app.UI.Click("Rename Storage Location", "OK");
        _app.UI.Select("Storage Locations", "Disk");

        _app.UI.Select("Storage Locations", "bucket");
        _app.UI.Click("MainForm", "editStorageLocationButton");
        _app.UI.Type("bucket", "KEY1", "KEY2");
        _app.UI.Click("bucket", "Save");
        _app.UI.Text("MainForm", "storageLocationAccountLabel", "KEY2");

        _app.UI.Select("Storage Locations", "Disk");
        _app.UI.Click("MainForm", "removeStorageLocationButton");
        _app.UI.Click("AlertForm", "Remove");
        _app.UI.Text("AlertForm", "informativeLabel", "uses this storage location");
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Select("Storage Locations", "bucket");
        _app.UI.Click("MainForm", "removeStorageLocationButton");
        _app.UI.Click("AlertForm", "Remove");
        WaitUntil(() => ArqAgentAPI.Shared.CombinedInfo(ref _error)["storageLocationsResult"]["storageLocations"].Count() == 1);
    }

    // Sets whose plans are gone: an encrypted one adopted (a wrong encryption password is asked
    // again), another's stored size, uploaded to a Google Drive location, deleted and recovered,
    // and downloaded from Google Drive.
    [Fact]
    public void AdoptsSizesUploadsDeletesRecoversAndDownloadsBackupSets()
    {
        StorageLocation s3 = ArqAgentAPI.Shared.AddS3StorageLocation("KEY1", "secret", "bucket", true, "us-east-1", ref _error);
        BackupPlan docs = _agent.SavePlan(s3, _agent.Folder("source"), "Docs", null), secret = _agent.SavePlan(s3, _agent.Folder("source"), "Secret", "pass");
        foreach (BackupPlan plan in new[] { docs, secret }) {
            _agent.BackUp(plan);
            Assert.True(ArqAgentAPI.Shared.DeleteBackupPlanWithDbId(plan.PlanDbId.Value, ref _error));
        }
        Assert.NotNull(ArqAgentAPI.Shared.AddGoogleDriveStorageLocation("me@example.com", "token", true, ref _error));
        string set = Path.Combine(_agent.Dir, "AgentStandIn", "cloud", "s3.amazonaws.com", "KEY1", "bucket", docs.PlanUUID);
        int setFiles = Directory.GetFiles(set, "*", SearchOption.AllDirectories).Length;
        Start();

        _app.UI.Select("Storage Locations", "bucket", "Secret");
        _app.UI.Click("Encryption Password", "Cancel"); // asked to list the set's folders
        _app.UI.Click("MainForm", "adoptBackupSetButton");
        _app.UI.Click("AlertForm", "Adopt");
        _app.UI.Type("Encryption Password", "", "wrong");
        _app.UI.Click("Encryption Password", "OK");
        _app.UI.Type("Encryption Password", "", "pass");
        _app.UI.Click("Encryption Password", "OK");
        _app.UI.Select("Backup", "Secret");

        _app.UI.Select("Storage Locations", "bucket", "Docs");
        _app.UI.Click("MainForm", "calculateStoredSizeButton");
        Assert.EndsWith(" in " + setFiles + " files", TextIn("Stored Size", "Total stored size"));
        _app.UI.Click("Stored Size", "Close");

        _app.UI.Select("Storage Locations", "appDataFolder");
        _app.UI.Click("MainForm", "uploadBackupSetButton");
        _app.UI.Click("AlertForm", "Select Backup Set Folder");
        _app.UI.ChooseFolder(set);
        _agent.WaitForActivity("upload", docs.PlanUUID);

        _app.UI.Select("Storage Locations", "bucket", "Docs");
        _app.UI.Click("MainForm", "deleteBackupSetButton");
        _app.UI.Click("AlertForm", "Delete");
        _agent.WaitForActivity("delete", docs.PlanUUID);
        Start(); // the sidebar loads the sets again
        _app.UI.Select("Storage Locations", "bucket", "Docs (deleted - recoverable)");
        _app.UI.Click("MainForm", "recoverBackupSetButton");
        _app.UI.Click("AlertForm", "Recover");
        _app.UI.Select("Storage Locations", "bucket", "Docs");
        _agent.WaitForActivity("recover", docs.PlanUUID);
        Assert.Null(ArqAgentAPI.Shared.BackupSummariesByPlanUUIDForStorageLocationDbId(s3.DbId.Value, ref _error)[docs.PlanUUID]["isDeletedBackupSet"]);

        string downloaded = _agent.Folder("downloaded");
        _app.UI.Select("Storage Locations", "appDataFolder", "Docs");
        _app.UI.Click("MainForm", "downloadBackupSetButton");
        _app.UI.Click("AlertForm", "Continue");
        _app.UI.ChooseFolder(downloaded);
        _agent.WaitForActivity("download", docs.PlanUUID);
        Assert.Equal(setFiles, Directory.GetFiles(Path.Combine(downloaded, docs.PlanUUID), "*", SearchOption.AllDirectories).Length);
    }

    // A folder restored into another folder (Restore with no folder chosen gets its alert); one
    // backup record deleted, then another with all older ones.
    [Fact]
    public void RestoresAFolderAndDeletesBackupRecords()
    {
        StorageLocation sl = _agent.AddStorageLocation();
        BackupPlan plan = _agent.SavePlan(sl, _agent.Folder("source"), "Docs", null);
        _agent.BackUp(plan);
        Assert.True(ArqAgentAPI.Shared.CreateTestBackupRecords(plan.PlanDbId.Value, ref _error)); // one a day for 30 days before
        string restored = _agent.Folder("restored");
        Start();
        _app.UI.Select("Storage Locations", "Target", "Docs", "source", "");
        _app.UI.SelectRecordItem("source", "sub");
        _app.UI.Click("MainForm", "backupRecordRestoreButton");
        _app.UI.Check("Restore", "Another folder");
        _app.UI.Click("Restore", "Restore");
        Assert.Contains("No folder chosen", _app.UI.Texts("AlertForm"));
        _app.UI.Click("AlertForm", "OK");
        _app.UI.Click("Restore", "Choose Folder...");
        _app.UI.ChooseFolder(restored);
        _app.UI.Click("Restore", "Restore");
        string file = Path.Combine(restored, "sub", "b.txt");
        WaitUntil(() => File.Exists(file));
        Assert.Equal("world", File.ReadAllText(file));

        Func<JArray> records = () => (JArray)ArqAgentAPI.Shared.BackupRecordsJSON(sl.DbId.Value, plan.PlanUUID, plan.BackupFolderPlansByUUID.Keys.First(), null, null, 100, ref _error)["backupRecords"];
        Func<int, string> title = i => Dates.UtcDateWithTimeIntervalSince1970(records()[i].Value<double>("creationDate")).ToLocalTime().ToString("g");
        string twentyDaysOld = title(20), tenDaysOld = title(10);
        _app.UI.Select("Storage Locations", "Target", "Docs", "source", twentyDaysOld);
        _app.UI.Click("MainForm", "deleteBackupRecordButton");
        _app.UI.Click("Delete Backup Record", "Delete");
        _app.UI.Select("Storage Locations", "Target", "Docs", "source", tenDaysOld);
        _app.UI.Click("MainForm", "deleteBackupRecordButton");
        _app.UI.Check("Delete Backup Record", "Delete this backup record and all older ones");
        _app.UI.Click("Delete Backup Record", "Delete");
        Assert.Contains("20 backup records were deleted.", _app.UI.Texts("AlertForm"));
        Assert.Equal(10, records().Count);
    }

    // The main window moved and sized by its user comes back there after a restart.
    [Fact]
    public void RemembersTheWindowPositionAndSize()
    {
        Rectangle bounds = new Rectangle(40, 50, 700, 500);
        Start();
        Assert.Equal(bounds, _app.UI.Bounds(bounds));
        Start();
        Assert.Equal(bounds, _app.UI.Bounds(null));
    }

    // Starts the app on what the stand-in holds; again after its user closed it.
    private void Start()
    {
        if (_app != null) {
            _app.UI.Quit(true);
            _app.Dispose();
        }
        _app = new AppUnderTest(_agent.Dir);
    }

    // The text of theWindow's control that holds theText, once one does.
    private string TextIn(string theWindow, string theText)
    {
        string text = null;
        WaitUntil(() => (text = _app.UI.Texts(theWindow).FirstOrDefault(t => t.Contains(theText))) != null);
        return text;
    }

    private static void WaitUntil(Func<bool> theCondition)
    {
        for (int i = 0; i < 200 && !theCondition(); i++) {
            Thread.Sleep(100);
        }
        Assert.True(theCondition());
    }
}
