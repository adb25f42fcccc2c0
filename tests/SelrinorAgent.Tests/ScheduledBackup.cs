using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Selrinor;
using Xunit;

// One target configured by files in the test's user library (AgentTestLibrary), backed up by the
// agent as its users run it: `mono SelrinorAgent.exe -debug` (stdin kept open) on that library.
// The target file, its computer UUID, a bucket for the source folder and the keychain items are
// written by the agent's own classes; RunBackup marks the target's last backup two days ago in the
// scheduler's lastsV3.dat (and its last cleanup and validation now), starts the agent, whose
// scheduler finds the backup due and starts it itself, and returns the backup's session log once
// it has ended. The licence check stays in force: a test starts the trial the code's own way.
public sealed class ScheduledBackup : IDisposable
{
    public Target Target { get; }
    public string ComputerUUID { get; } = Guid.NewGuid().ToString().ToUpper();
    public Process Agent { get; private set; }
    public StringBuilder Output { get; } = new StringBuilder(); // what the agent printed

    public ScheduledBackup(Uri theEndpoint, string theSecret, string theSourceDir, string theEncryptionPassword = "correct horse", TargetSchedule theSchedule = null)
    {
        Target = new Target(Guid.NewGuid().ToString().ToUpper(), theEndpoint, theSchedule ?? new TargetSchedule(TargetScheduleType.Hourly, 1, 0, 0, 24, 24, false, 0, 0), 4);
        FError error = null;
        Assert.True(Target.SetSecret(theSecret, ref error), "" + error);
        Assert.True(TargetFactory.SharedTargetFactory.SaveTarget(Target, ref error), "" + error);
        Assert.True(AppConfig.Shared.SetComputerUUIDForTargetUUID(ComputerUUID, Target.UUID, ref error), "" + error);
        Assert.True(Target.SetEncryptionPasswordForComputerUUID(theEncryptionPassword, ComputerUUID, ref error), "" + error);
        if (theSourceDir != null) {
            Assert.True(BucketFactory.SharedFactory.CreateBucket(Target, ComputerUUID, theSourceDir, new HashSet<string>(), Bucket.StorageType.S3, ref error) != null, "" + error);
        }
    }

    // Starts the agent with the backup due; returns the session log of the backup it ran.
    public string RunBackup()
    {
        MakeBackupDue();
        string logs = Path.Combine(UserLibrary.GetArqUserLibraryPath(), "session_logs");
        HashSet<string> before = new HashSet<string>(Directory.Exists(logs) ? Directory.GetFiles(logs) : new string[0]);
        StartAgent();
        try {
            return WaitForSessionLog(logs, before, "ended backup session");
        } catch (TimeoutException e) {
            throw new TimeoutException(e.Message + "; the agent printed:\n" + Output, e);
        } finally {
            StopAgent();
        }
    }

    public void MakeBackupDue()
    {
        Lasts lasts = new Lasts();
        lasts.SetLastBackupFinishDateUtcForTargetUUID(Target.UUID, DateTime.UtcNow.AddDays(-2));
        lasts.SetLastEnforceDateUtcForTargetUUID(Target.UUID, DateTime.UtcNow);
        lasts.SetLastValidateDateUtcForTargetUUID(Target.UUID, DateTime.UtcNow);
    }

    public void StartAgent()
    {
        // <root>/tests/SelrinorAgent.Tests/bin/<configuration>/net48/ -> <root>/002_Selrinor/bin/<configuration>/net48/
        DirectoryInfo output = new FileInfo(typeof(ScheduledBackup).Assembly.Location).Directory;
        string exe = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "002_Selrinor", "bin", output.Parent.Name, output.Name, "SelrinorAgent.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "-debug") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        Agent = Process.Start(start);
        Agent.OutputDataReceived += (s, e) => { lock (Output) { Output.AppendLine(e.Data); } };
        Agent.ErrorDataReceived += (s, e) => { lock (Output) { Output.AppendLine(e.Data); } };
        Agent.BeginOutputReadLine();
        Agent.BeginErrorReadLine();
    }

    public void StopAgent()
    {
        if (Agent != null && !Agent.HasExited) {
            Agent.Kill();
            Agent.WaitForExit(10000);
        }
        Agent = null;
    }

    // Waits (3 minutes at most) for a session log that is not in theBefore to hold theEnd.
    public static string WaitForSessionLog(string theLogsDir, HashSet<string> theBefore, string theEnd)
    {
        for (int i = 0; i < 1800; i++) {
            foreach (string path in Directory.Exists(theLogsDir) ? Directory.GetFiles(theLogsDir).Where(p => !theBefore.Contains(p)) : new string[0]) {
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) {
                    string text = reader.ReadToEnd();
                    if (text.Contains(theEnd)) {
                        return text;
                    }
                }
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("no session log ended with '" + theEnd + "'");
    }

    // Restores the latest backup record of the target's bucket into theRestoreDir with the agent's
    // own restorer; returns the errors it reported.
    public List<string> Restore(string theRestoreDir)
    {
        FError error = null;
        BackupAndRestoreTests.RecordingDelegate rd = new BackupAndRestoreTests.RecordingDelegate();
        List<Bucket> buckets = BucketFactory.SharedFactory.GetBuckets(Target, ComputerUUID, null, ref error);
        Assert.True(buckets != null && buckets.Count == 1, "" + error);
        using (Repo repo = Repo.NewRepo(buckets[0], rd, null, null, ref error)) {
            Assert.True(repo != null, "" + error);
            BlobKey head = repo.GetHeadBlobKey(ref error);
            Assert.True(head != null, "" + error);
            Commit commit = repo.GetCommit(head, ref error);
            Assert.True(commit != null, "" + error);
            using (StandardRestorer restorer = new StandardRestorer(new RestorerParamSet(buckets[0], head, commit.TreeBlobKey, null, theRestoreDir, 0, GlacierRetrievalTier.Standard), rd)) {
                restorer.Restore();
            }
        }
        if (!rd.RestoreSucceeded) {
            rd.Errors.Add("restore did not succeed");
        }
        return rd.Errors;
    }

    public void Dispose()
    {
        StopAgent();
        FError error = null;
        TargetFactory.SharedTargetFactory.DeleteTarget(Target, ref error);
    }
}
