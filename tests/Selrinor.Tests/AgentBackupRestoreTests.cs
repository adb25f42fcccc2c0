using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

[Collection("ArqAgentAPI")]
public class AgentBackupRestoreTests : IDisposable
{
    private readonly AgentStandInProcess _agent = new AgentStandInProcess();

    public void Dispose()
    {
        _agent.Dispose();
    }

    // A plan saved through the app's agent client backs up its folder to a folder storage
    // location; the backup record's tree lists what it found and a file restored from it comes back.
    [Fact]
    public void BackedUpFileIsListedAndRestored()
    {
        FError error = null;
        ArqAgentAPI api = ArqAgentAPI.Shared;
        string source = Path.Combine(_agent.Dir, "src");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "world");

        StorageLocation sl = api.AddFolderStorageLocationWithPath(Unix(Path.Combine(_agent.Dir, "target")), "Target", ref error);
        Assert.NotNull(sl);
        BackupPlan plan = BackupPlan.NewWithDefaults();
        plan.StorageLocationDbId = sl.DbId;
        BackupFolderPlan folder = plan.BackupFolderPlansByUUID.Values.First();
        folder.AllDrives = false;
        folder.LocalPath = Unix(source);
        BackupPlan saved = api.SaveBackupPlan(plan, null, null, ref error);
        Assert.NotNull(saved);

        Assert.True(api.StartBackupPlanWithDbId(saved.PlanDbId.Value, false, false, false, ref error));
        Activity backup = Finished(api);
        Assert.Equal("backup", backup.ActivityType);
        Assert.Equal(1, backup.CountOfFiles);

        JObject records = api.BackupRecordsJSON(sl.DbId.Value, saved.PlanUUID, folder.BackupFolderUUID, null, null, 10, ref error);
        BackupRecord record = new BackupRecord(records["backupRecords"][0] as JObject);
        Tree root = api.Tree(record.Node.TreeBlobLoc, saved.PlanUUID, sl.DbId.Value, null, ref error);
        Assert.Equal(new List<string> { "sub" }, root.ChildNodeNames);

        string destination = Path.Combine(_agent.Dir, "restored", "b.txt");
        Dictionary<string, object> restoreParams = new Dictionary<string, object> {
            ["backupRecordRelativePath"] = record.RelativePath(), ["storageLocationId"] = sl.DbId.Value, ["planUUID"] = saved.PlanUUID,
            ["selectedRelativePath"] = "/sub/b.txt", ["overwriteExistingFiles"] = false,
            ["destinationParams"] = new Dictionary<string, object> { ["restoreOption"] = "other", ["path"] = Unix(destination) }
        };
        Assert.NotNull(api.Restore(restoreParams, ref error));
        Assert.Equal("restore", Finished(api).ActivityType);
        Assert.Equal("world", File.ReadAllText(destination));
    }

    private static Activity Finished(ArqAgentAPI theAPI)
    {
        FError error = null;
        for (int i = 0; i < 100; i++) {
            Activity latest = new Activity(theAPI.AllActivitiesWithLimit(1, ref error)[0] as JObject);
            if (latest.FinishedDateUtc.HasValue) {
                return latest;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("the job did not finish");
    }

    private static string Unix(string thePath)
    {
        FError error = null;
        return Strings.GetUnixPathForWindowsPath(thePath, ref error);
    }
}
