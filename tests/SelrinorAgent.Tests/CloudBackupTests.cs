using System;
using System.IO;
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

            Assert.True(backup.Target.SetSecret(theWrongSecret, ref error), "" + error);
            Assert.Contains(theRefusal, backup.RunBackup());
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
}
