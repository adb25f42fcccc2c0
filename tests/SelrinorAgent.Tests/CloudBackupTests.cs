using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Selrinor;
using Xunit;

// Backups to cloud storage whose hosts the agent names, run against stubs/CloudStandIn (reached
// through http_proxy and its CA, CloudStandInProcess): a target configured by files, backed up by
// the agent's scheduler behind the licence check (the code's own trial), restored by the agent's
// restore code with identical bytes; then a wrong secret, which the backup reports.
public class CloudBackupTests : IDisposable
{
    public void Dispose()
    {
        AgentTestLibrary.RemoveDirs();
    }

    static void BackUpRestoreAndRefuseAWrongSecret(Uri theEndpoint, string theSecret, string theWrongSecret, string theRefusal)
    {
        FError error = null;
        Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
        string source = AgentTestLibrary.NewDir("source");
        Directory.CreateDirectory(Path.Combine(source, "nested"));
        byte[] data = new byte[100000];
        new Random().NextBytes(data);
        File.WriteAllBytes(Path.Combine(source, "nested", "a.bin"), data);
        using (ScheduledBackup backup = new ScheduledBackup(theEndpoint, theSecret, source)) {
            string log = backup.RunBackup();
            Assert.DoesNotContain("error", log);
            string restored = AgentTestLibrary.NewDir("restore") + "/restored";
            Assert.Empty(backup.Restore(restored));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(restored, "nested", "a.bin")));

            if (theWrongSecret != null) {
                // A new file to upload, so the backup has to reach the service.
                new Random().NextBytes(data);
                File.WriteAllBytes(Path.Combine(source, "b.bin"), data);
                Assert.True(backup.Target.SetSecret(theWrongSecret, ref error), "" + error);
                Assert.Contains(theRefusal, backup.RunBackup());
            }
        }
    }

    [Fact]
    public void B2BackupRestoresAndAWrongKeyIsReported()
    {
        using (new CloudStandInProcess("--b2-key", "0012ab34cd56ef0000000001:K001secret", "--b2-bucket", "selrinor-backups")) {
            BackUpRestoreAndRefuseAWrongSecret(new Uri("b2://0012ab34cd56ef0000000001@api.backblazeb2.com/selrinor-backups"), "K001secret", "K001wrong",
                "The applicationKeyId and/or the applicationKey are wrong.");
        }
    }

    [Fact]
    public void GoogleCloudStorageBackupRestoresAndARevokedTokenIsReported()
    {
        using (new CloudStandInProcess("--refresh-token", "1//refresh-token-of-the-account", "--gcs-bucket", "123456789012/selrinor-backups")) {
            BackUpRestoreAndRefuseAWrongSecret(new Uri("googlecloudstorage://" + Uri.EscapeDataString("backup@example.com") + "@www.googleapis.com/123456789012/selrinor-backups"),
                "1//refresh-token-of-the-account", "1//another-token", "Google Cloud Storage account 'backup@example.com' was revoked");
        }
    }

    // Wasabi's hosts are handed on to s3rver (taking them as its service's hosts, path-style). No
    // wrong secret here: s3rver takes any signature of version 4, and refused the agent's version-2
    // signatures even with the right secret (the string to sign it computed for "GET /backups"
    // has no date line).
    [Fact]
    public void WasabiBackupRestores()
    {
        using (LocalServer s3rver = LocalServer.StartS3rver("backups", "--service-endpoint wasabisys.com"))
        using (new CloudStandInProcess("--forward", "*.wasabisys.com=" + s3rver.Port)) {
            BackUpRestoreAndRefuseAWrongSecret(new Uri("https://S3RVER@s3.wasabisys.com/backups/selrinor"), "S3RVER", null, null);
        }
    }

    // The agent's update check (AutoUpdater, on at start when auto-update is set) against the
    // update feed's stand-in: the same version is no update, a newer one is (its installer is for
    // Windows: the download that follows fails here, see the README).
    [Fact]
    public void UpdateCheckFindsANewerVersionOnly()
    {
        FError error = null;
        Assert.True(AppConfig.Shared.SetAutoUpdate(true, ref error), "" + error);
        string current = FileVersionInfo.GetVersionInfo(typeof(AgentAppController).Assembly.Location).FileVersion;
        string[] newer = current.Split('.');
        newer[newer.Length - 1] = "" + (int.Parse(newer[newer.Length - 1]) + 1);
        using (CloudStandInProcess cloud = new CloudStandInProcess("--appcast-version", current))
        using (ScheduledBackup agent = new ScheduledBackup(new Uri("file://" + AgentTestLibrary.NewDir("dest")), "folder", null)) {
            Assert.Contains("no update available", RunUpdateCheck(agent));
            File.WriteAllText(Path.Combine(cloud.Dir, "appcast", "version"), string.Join(".", newer));
            Assert.Contains("update available; applying update", RunUpdateCheck(agent));
        }
    }

    // Starts the agent and returns what its log gained once the update check has answered.
    static string RunUpdateCheck(ScheduledBackup theAgent)
    {
        string log = Path.Combine(UserLibrary.GetArqUserLibraryPath(), "log", "SelrinorAgentLog.txt");
        long start = File.Exists(log) ? new FileInfo(log).Length : 0;
        theAgent.StartAgent();
        try {
            string text = "";
            for (int i = 0; i < 600 && !text.Contains("update available") && !text.Contains("error checking for update"); i++) {
                Thread.Sleep(100);
                using (FileStream stream = new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    stream.Position = Math.Min(start, stream.Length);
                    text = new StreamReader(stream).ReadToEnd();
                }
            }
            return text;
        } finally {
            theAgent.StopAgent();
        }
    }
}
