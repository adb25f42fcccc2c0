using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

// Runs stubs/AgentStandIn (the stand-in for the agent the app talks to) for one test on free
// loopback ports, with a folder of its own, and points the app's ArqAgentAPI.Shared at it (app
// password "password"); the stand-in is stopped when the test ends. Dir is also the app's support
// folder (AppUnderTest). Tests using it belong to the "ArqAgentAPI" collection, as they share that
// client.
public sealed class AgentStandInProcess : IDisposable
{
    public string Dir { get; }
    private readonly Process _process;

    // theV5Dir: the application data folder of the earlier agent's library and keychain (--v5-dir).
    public AgentStandInProcess(string theV5Dir = null)
    {
        Dir = Path.Combine(Path.GetTempPath(), "agentstandin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        int requestPort = CloudStandInProcess.FreePort(), webSocketPort = CloudStandInProcess.FreePort();
        // The app's config there: the stand-in's ports, and the licence agreement accepted on an earlier run.
        File.WriteAllText(Path.Combine(Dir, "arqconfig.json"), "{\"agentRequestPort\":" + requestPort + ",\"webSocketPort\":" + webSocketPort + ",\"acceptedLicenseAgreementV5\":true}");

        // <root>/tests/Selrinor.Tests/bin/<configuration>/net48/ -> <root>/stubs/AgentStandIn/bin/<configuration>/net48/
        DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string exe = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "AgentStandIn", "bin", output.Parent.Name, output.Name, "AgentStandIn.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--dir \"" + Dir + "\"" + (theV5Dir == null ? "" : " --v5-dir \"" + theV5Dir + "\"")) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        });
        _process.OutputDataReceived += delegate { };
        _process.ErrorDataReceived += delegate { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        typeof(ArqAgentAPI).GetField("_agentRequestPort", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ArqAgentAPI.Shared, requestPort);
        ArqAgentAPI.Shared.SetPassword("password");
        FError error = null;
        for (int i = 0; i < 100 && !_process.HasExited && !ArqAgentAPI.Shared.LogIn(ref error); i++) {
            Thread.Sleep(100);
        }
    }

    // A folder in the stand-in's folder; "source" holds a.txt and sub/b.txt.
    public string Folder(string theName)
    {
        string path = Path.Combine(Dir, theName);
        Directory.CreateDirectory(path);
        if (theName == "source") {
            File.WriteAllText(Path.Combine(path, "a.txt"), "hello");
            Directory.CreateDirectory(Path.Combine(path, "sub"));
            File.WriteAllText(Path.Combine(path, "sub", "b.txt"), "world");
        }
        return path;
    }

    public StorageLocation AddStorageLocation()
    {
        FError error = null;
        StorageLocation sl = ArqAgentAPI.Shared.AddFolderStorageLocationWithPath(Folder("target"), "Target", ref error);
        Assert.NotNull(sl);
        return sl;
    }

    // A plan backing up theFolder, encrypted when thePassword is given.
    public BackupPlan SavePlan(StorageLocation theSL, string theFolder, string theName = "Docs", string thePassword = null)
    {
        FError error = null;
        BackupPlan plan = BackupPlan.NewWithDefaults();
        plan.Name = theName;
        plan.StorageLocationDbId = theSL.DbId;
        BackupFolderPlan folder = plan.BackupFolderPlansByUUID.Values.First();
        folder.AllDrives = false;
        folder.Name = Path.GetFileName(theFolder);
        folder.LocalPath = theFolder;
        BackupPlan saved = ArqAgentAPI.Shared.SaveBackupPlan(plan, thePassword, null, ref error);
        Assert.NotNull(saved);
        return saved;
    }

    public void BackUp(BackupPlan thePlan)
    {
        FError error = null;
        Assert.True(ArqAgentAPI.Shared.StartBackupPlanWithDbId(thePlan.PlanDbId.Value, false, false, false, ref error));
        WaitForActivity("backup", thePlan.PlanUUID);
    }

    // Waits until the latest activity is a finished one of theType (and of theSetUUID's set).
    public void WaitForActivity(string theType, string theSetUUID = null)
    {
        FError error = null;
        for (int i = 0; i < 200; i++) {
            JArray activities = ArqAgentAPI.Shared.AllActivitiesWithLimit(1, ref error);
            Activity latest = activities.Count > 0 ? new Activity(activities[0] as JObject) : null;
            if (latest != null && latest.ActivityType == theType && (theSetUUID == null || latest.BackupSetUUID == theSetUUID) && latest.FinishedDateUtc.HasValue) {
                return;
            }
            Thread.Sleep(100);
        }
        Assert.Fail("the " + theType + " did not finish");
    }

    public void Dispose()
    {
        if (!_process.HasExited) {
            _process.Kill();
            _process.WaitForExit(5000);
        }
        Directory.Delete(Dir, true);
    }
}
