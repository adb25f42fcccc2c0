extern alias v5;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Agent5 = v5::Selrinor;

// The app's version-5 jobs on a backup that this repository's earlier agent (002) made: its
// library and keychain sit in a temp folder (XDG_CONFIG_HOME/APPDATA, as with -debug), which the
// agent stand-in reads as its --v5-dir.
[Collection("ArqAgentAPI")]
public class AppArq5Tests : IDisposable
{
    /// <summary>
    /// One folder per test instance; it holds source, earlier (the backup destination), restored
    /// and config.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "selrinor-arq5-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read when the instance is built, before BackUpWithTheEarlierAgent changes them; putting back
    /// a null removes the variable again.
    /// </summary>
    private readonly string _xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), _appData = Environment.GetEnvironmentVariable("APPDATA");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdgConfigHome);
        Environment.SetEnvironmentVariable("APPDATA", _appData);
        // The folder exists only if the test got as far as creating its subfolders.
        if (Directory.Exists(_dir)) {
            Directory.Delete(_dir, true);
        }
    }

    // The earlier agent backs up a folder with a nested folder (behind its licence check, through
    // its own trial); the app imports its settings from the File menu (the location and the plan
    // appear), opens that backup set (a wrong encryption password is asked again), browses its
    // backup and restores a folder below its top, holding a file and an empty file, with the same
    // bytes.
    [Fact]
    public void ImportsEarlierSettingsAndRestoresFromTheirBackup()
    {
        string source = Path.Combine(_dir, "source"), dest = Path.Combine(_dir, "earlier"), restored = Path.Combine(_dir, "restored");
        // A fixed seed gives the same 70000 bytes on every run.
        byte[] nested = new byte[70000];
        new Random(5).NextBytes(nested);
        Directory.CreateDirectory(Path.Combine(source, "nested"));
        Directory.CreateDirectory(dest);
        Directory.CreateDirectory(restored);
        File.WriteAllText(Path.Combine(source, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(source, "nested", "b.bin"), nested);
        // A zero-length file checks that an empty file is restored too.
        File.WriteAllBytes(Path.Combine(source, "nested", "empty.dat"), new byte[0]);
        BackUpWithTheEarlierAgent(source, dest);

        using (AgentStandInProcess agent = new AgentStandInProcess(Path.Combine(_dir, "config")))
        using (AppUnderTest app = new AppUnderTest(agent.Dir)) {
            app.UI.ClickMenuItem("importArq5SettingsToolStripMenuItem");
            app.UI.Click("Arq 5 Settings", "OK");
            app.UI.Select("Storage Locations", "earlier");
            Assert.Equal("earlier", app.UI.Text("MainForm", "storageLocationNameLabel", "earlier"));
            app.UI.Select("Backup", "earlier");
            Assert.Equal("1 item", app.UI.Text("MainForm", "selectedItemsLabel", "item"));

            app.UI.Select("Storage Locations", "earlier", ": " + Environment.UserName);
            // A wrong password is typed first, so the dialog must come back and accept the one set
            // by SetEncryptionPasswordForComputerUUID.
            app.UI.Type("Encryption Password", "", "not the one");
            app.UI.Click("Encryption Password", "OK");
            app.UI.Type("Encryption Password", "", "correct horse");
            app.UI.Click("Encryption Password", "OK");
            app.UI.Select("Storage Locations", "earlier", ": " + Environment.UserName, "source", "");
            app.UI.SelectTreeListItem("arq5CommitTreeListView", "source", "nested");
            app.UI.Click("MainForm", "arq5CommitRestoreButton");
            app.UI.Click("Restore", "Choose Folder...");
            app.UI.ChooseFolder(restored);
            app.UI.Click("Restore", "Restore");
            // Restoring the selected nested folder into the chosen folder should give
            // restored/nested with both files.
            string folder = Path.Combine(restored, "nested"), file = Path.Combine(folder, "b.bin"), empty = Path.Combine(folder, "empty.dat");
            // The restore finishes in the background, so this polls up to 100 times, 100 ms apart
            // (about 10 seconds). It waits until both files exist and b.bin is at its full length,
            // so a half-written file is not compared.
            for (int i = 0; i < 100 && !(File.Exists(empty) && File.Exists(file) && new FileInfo(file).Length == nested.Length); i++) {
                Thread.Sleep(100);
            }
            // Comparing the sorted full list also fails if any extra file was restored.
            Assert.Equal(new[] { file, empty }, Directory.GetFiles(folder).OrderBy(f => f));
            Assert.Equal(nested, File.ReadAllBytes(file));
            Assert.Equal(0, new FileInfo(empty).Length);
        }
    }

    private void BackUpWithTheEarlierAgent(string theSource, string theDest)
    {
        // Both variables point at _dir/config, as the earlier agent runs here in the test process.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_dir, "config"));
        Agent5.UserLibrary.UsePerUserFolder = true;
        Agent5.FError error = null;
        Agent5.Target target = new Agent5.Target(Guid.NewGuid().ToString().ToUpper(), new Uri("file://" + theDest), new Agent5.TargetSchedule(Agent5.TargetScheduleType.Manual, 1, 0, 0, 24, 24, false, 0, 0), 4);
        string computerUUID = Guid.NewGuid().ToString().ToUpper();
        // && means SaveTarget only runs once SetSecret has succeeded; "" + error puts the error's
        // text in the failure message.
        Assert.True(target.SetSecret("folder", ref error) && Agent5.TargetFactory.SharedTargetFactory.SaveTarget(target, ref error), "" + error);
        Assert.True(Agent5.AppConfig.Shared.SetComputerUUIDForTargetUUID(computerUUID, target.UUID, ref error), "" + error);
        // "correct horse" is the password the UI types to unlock the set.
        Assert.True(target.SetEncryptionPasswordForComputerUUID("correct horse", computerUUID, ref error), "" + error);
        Assert.NotNull(Agent5.BucketFactory.SharedFactory.CreateBucket(target, computerUUID, theSource, new HashSet<string>(), Agent5.Bucket.StorageType.S3, ref error));
        // The earlier agent's backup sits behind its licence check, so a trial is started first.
        Assert.True(Agent5.AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
        Scanner scanner = new Scanner();
        // Commit's result alone is not checked: per-file errors come in through
        // FileScannerErrorWasAdded, so the collected list must also be empty.
        Assert.True(new Agent5.Committer(new Agent5.BackupParamSet(target, computerUUID), scanner).Commit(ref error), "" + error);
        Assert.True(scanner.Errors.Count == 0, string.Join("\n", scanner.Errors));
    }

    private class Scanner : Agent5.FileScannerDelegate
    {
        public List<string> Errors = new List<string>();

        /// <summary>
        /// Always retrying means a transient error does not stop the backup.
        /// </summary>
        public bool TargetConnectionShouldRetryOnTransientError(ref Agent5.FError error) { return true; }
        public void RepoHeadBlobKeyDidChange(Agent5.Repo theRepo, Agent5.BlobKey theFromBlobKey, Agent5.BlobKey theToBlobKey, bool rewrite) { }
        public void RepoHeadBlobKeyWasDeleted(Agent5.Repo theRepo) { }
        public bool DataTransferDidUploadBytes(ulong theCount, ref Agent5.HTTPThrottle theHTTPThrottle, ref Agent5.FError error) { return true; }
        public bool DataTransferDidDownloadBytes(ulong theCount, ref Agent5.HTTPThrottle theHTTPThrottle, ref Agent5.FError error) { return true; }
        public void DataTransferDidFail() { }
        public Agent5.HTTPThrottle DataTransferDelegateHTTPThrottle() { return null; }
        public bool FileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref Agent5.HTTPThrottle theHTTPThrottle, ref Agent5.FError error) { return true; }
        /// <summary>
        /// Adds under a lock on the list and returns true, so scanning goes on past a failed file.
        /// </summary>
        public bool FileScannerErrorWasAdded(Agent5.FError theError, string thePath, ref Agent5.FError error) { lock (Errors) { Errors.Add(thePath + ": " + theError); } return true; }
        /// <summary>
        /// Never asks for a pause and allows 100 CPU usage, so the backup runs straight through.
        /// </summary>
        public bool FileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref Agent5.FError error) { isPauseRequested = false; theCpuUsage = 100; return true; }
        public void FileScannerWillStartBackingUpBucket(string theBucketUUID, string theTargetUUID) { }
        public void FileScannerDidFinishBackingUpBucket(Agent5.Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount) { }
        public void FileScannerDelegateAddToLog(string str) { }
        public bool FileScannerShouldContinue() { return true; }
        public int FileScannerDelegateErrorCount() { return Errors.Count; }
    }
}
