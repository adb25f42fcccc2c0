using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Selrinor;
using Xunit;

// Backups to the drive services (Google Drive, Dropbox, OneDrive/SharePoint, Amazon Drive) through
// the cloud stand-in: a target configured by files, backed up by the agent's scheduler behind the
// licence check (the code's own trial), restored by the agent's restorer with identical bytes.
public class CloudDriveBackupTests : IDisposable
{
    const string RefreshToken = "refresh-agent-target";
    const string DropboxToken = "dropbox-agent-target";

    public void Dispose()
    {
        AgentTestLibrary.RemoveDirs();
    }

    static CloudStandInProcess StartCloud()
    {
        return new CloudStandInProcess("--refresh-token", RefreshToken, "--access-token", DropboxToken);
    }

    // A source folder with a file larger than one upload chunk (OneDrive's 640 KiB).
    static string WriteSource(Dictionary<string, byte[]> theFiles)
    {
        string source = AgentTestLibrary.NewDir("source");
        theFiles["a.txt"] = Encoding.UTF8.GetBytes("first file\n");
        theFiles["big.bin"] = new byte[1500000];
        new Random(5).NextBytes(theFiles["big.bin"]);
        theFiles["nested/b.txt"] = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("nested file line\n", 300)));
        foreach (var f in theFiles) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, f.Key)));
            File.WriteAllBytes(Path.Combine(source, f.Key), f.Value);
        }
        return source;
    }

    // Runs the due backup with the trial on; restores it and compares the bytes. With
    // theChangedSource, a file there is changed and it all runs again (the second backup
    // overwrites stored files, which the id-addressed services do by a call of their own).
    static void BackUpAndRestore(ScheduledBackup theBackup, Dictionary<string, byte[]> theFiles, string theChangedSource = null)
    {
        if (theChangedSource != null) {
            BackUpAndRestore(theBackup, theFiles);
            theFiles["a.txt"] = Encoding.UTF8.GetBytes("changed file\n");
            File.WriteAllBytes(Path.Combine(theChangedSource, "a.txt"), theFiles["a.txt"]);
        }
        FError error = null;
        Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
        string log = theBackup.RunBackup();
        Assert.True(log.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0, log + "\n" + theBackup.Output);
        string restored = AgentTestLibrary.NewDir("restore") + "/restored";
        List<string> errors = theBackup.Restore(restored);
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        foreach (var f in theFiles) {
            Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(restored, f.Key)));
        }
    }

    // Stores a file under the target's computer folder with the agent's own target connection.
    static void Store(ScheduledBackup theBackup, string thePath, string theText)
    {
        FError error = null;
        string path = Uris.GetPath(theBackup.Target.Endpoint) + "/" + theBackup.ComputerUUID + "/" + thePath;
        using (MemoryStream data = new MemoryStream(Encoding.UTF8.GetBytes(theText))) {
            Assert.True(TargetConnection.NewTargetConnection(theBackup.Target, ref error).WriteDataToFile(data, 0, data.Length, path, null, null, ref error), "" + error);
        }
    }

    [Fact]
    public void GoogleDriveBackupRestores()
    {
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        string source = WriteSource(files);
        using (CloudStandInProcess cloud = StartCloud())
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("googledrive://user%40example.com@www.googleapis.com/Selrinor+Backup+Data"), RefreshToken, source)) {
            BackUpAndRestore(backup, files, source);
        }
    }

    // The migration at the backup's start moves a legacy object (objects/<40 characters>) into
    // its two-character folder and marks the objects version.
    [Fact]
    public void DropboxBackupMigratesAndRestores()
    {
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        string source = WriteSource(files);
        using (CloudStandInProcess cloud = StartCloud())
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("dropbox://user%40example.com@dropbox.com/Selrinor%20Backup%20Data"), DropboxToken, source)) {
            string computerDir = Path.Combine(cloud.Dir, "dropbox", "files", "Selrinor Backup Data", backup.ComputerUUID);
            string legacyName = "ab" + new string('7', 38);
            Store(backup, "objects/" + legacyName, "legacy object");

            BackUpAndRestore(backup, files);
            Assert.Equal("legacy object", File.ReadAllText(Path.Combine(computerDir, "objects", "ab", new string('7', 38))));
            Assert.False(File.Exists(Path.Combine(computerDir, "objects", legacyName)));
            Assert.Contains("\"objects_version\":3", File.ReadAllText(Path.Combine(computerDir, "objectsversion.json")));
        }
    }

    // OneDrive's migration brings an earlier objects version up to date; SharePoint differs only
    // by its drive path. A refresh token the sign-in refuses is reported by the backup.
    [Fact]
    public void OneDriveAndSharePointBackupsRestore()
    {
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        string source = WriteSource(files);
        using (CloudStandInProcess cloud = StartCloud()) {
            using (ScheduledBackup backup = new ScheduledBackup(new Uri("onedrive://user%40example.com@graph.microsoft.com/Selrinor+Backup+Data"), RefreshToken, source)) {
                string versionFile = Path.Combine(cloud.Dir, "msgraph", "onedrive", "Selrinor Backup Data", backup.ComputerUUID, "objectsversion.json");
                Store(backup, "objectsversion.json", "{\"objects_version\":3}");
                BackUpAndRestore(backup, files);
                Assert.Contains("\"objects_version\":4", File.ReadAllText(versionFile));

                FError error = null;
                Assert.True(backup.Target.SetSecret("refresh-revoked", ref error), "" + error);
                Assert.Contains("revoked", backup.RunBackup());
            }
            using (ScheduledBackup backup = new ScheduledBackup(new Uri("sharepoint://user%40example.com@graph.microsoft.com/Selrinor+Backup+Data"), RefreshToken, source)) {
                BackUpAndRestore(backup, files);
                Assert.True(Directory.Exists(Path.Combine(cloud.Dir, "msgraph", "sharepoint", "Selrinor Backup Data", backup.ComputerUUID)));
            }
        }
    }

    [Fact]
    public void AmazonDriveBackupRestores()
    {
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        string source = WriteSource(files);
        using (CloudStandInProcess cloud = StartCloud())
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("amazondrive://user%40example.com@drive.amazonaws.com/Selrinor%20Backup%20Data"), RefreshToken, source)) {
            BackUpAndRestore(backup, files, source);
        }
    }
}
