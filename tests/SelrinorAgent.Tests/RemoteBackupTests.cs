using System;
using System.IO;
using System.Linq;
using System.Text;
using Selrinor;
using Xunit;

// Backups by the agent's scheduler to servers the tests start on 127.0.0.1 (LocalServers.cs),
// restored by the agent's restorer.
public class RemoteBackupTests : IDisposable
{
    public void Dispose()
    {
        AgentTestLibrary.RemoveDirs();
    }

    static string NewSourceFolder()
    {
        string source = AgentTestLibrary.NewDir("source");
        Directory.CreateDirectory(Path.Combine(source, "nested"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(source, "empty.dat"), new byte[0]);
        byte[] data = new byte[100000];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(source, "nested", "b.bin"), data);
        return source;
    }

    // Restores the latest backup and compares it with theSource, file by file.
    static void AssertRestoresAs(ScheduledBackup theBackup, string theSource)
    {
        string restored = Path.Combine(AgentTestLibrary.NewDir("restore"), "restored");
        Assert.Empty(theBackup.Restore(restored));
        string[] files = Directory.GetFiles(theSource, "*", SearchOption.AllDirectories).Select(f => f.Substring(theSource.Length)).OrderBy(f => f).ToArray();
        Assert.Equal(files, Directory.GetFiles(restored, "*", SearchOption.AllDirectories).Select(f => f.Substring(restored.Length)).OrderBy(f => f).ToArray());
        foreach (string file in files) {
            Assert.Equal(File.ReadAllBytes(theSource + file), File.ReadAllBytes(restored + file));
        }
    }

    // A backup started by the scheduler (behind the licence check, on the trial), a second one
    // after a change, each restored with identical bytes.
    static void BackUpTwiceAndRestore(ScheduledBackup theBackup, string theSource)
    {
        FError error = null;
        Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
        string log = theBackup.RunBackup();
        Assert.DoesNotContain("error", log);
        AssertRestoresAs(theBackup, theSource);
        File.WriteAllText(Path.Combine(theSource, "nested", "c.txt"), "added after the first backup\n");
        File.WriteAllText(Path.Combine(theSource, "a.txt"), "first file, changed\n");
        log = theBackup.RunBackup();
        Assert.DoesNotContain("error", log);
        AssertRestoresAs(theBackup, theSource);
    }

    // SFTP to Debian's sshd with an RSA key (the target's secret is the key file's path); with a
    // wrong secret the agent reports the error and backs up nothing.
    [Fact]
    public void SftpWithAnRsaKeyBacksUpAndRestores()
    {
        using (LocalServer sshd = LocalServer.StartSshd()) {
            string source = NewSourceFolder();
            using (ScheduledBackup backup = new ScheduledBackup(new Uri("sftp://" + Environment.UserName + "@127.0.0.1:" + sshd.Port + sshd.Dir + "/backups"), sshd.KeyPath, source)) {
                BackUpTwiceAndRestore(backup, source);

                FError error = null;
                Assert.True(backup.Target.SetSecret("not the password", ref error), "" + error);
                string before = File.ReadAllText(Path.Combine(source, "a.txt"));
                File.WriteAllText(Path.Combine(source, "a.txt"), "changed with the wrong secret\n");
                Assert.Contains("Error: failed to connect to 127.0.0.1: No suitable authentication method", backup.RunBackup());
                Assert.True(backup.Target.SetSecret(sshd.KeyPath, ref error), "" + error);
                File.WriteAllText(Path.Combine(source, "a.txt"), before);
                AssertRestoresAs(backup, source);
            }
        }
    }

    // An S3-compatible server (npm's s3rver) with signature version 4: the target's URL is
    // http://ACCESSKEY@host:port/bucket/prefix, its secret the secret key.
    [Fact]
    public void S3CompatibleWithSignatureV4BacksUpAndRestores()
    {
        using (LocalServer s3rver = LocalServer.StartS3rver("backups")) {
            string source = NewSourceFolder();
            using (ScheduledBackup backup = new ScheduledBackup(new Uri("http://S3RVER@127.0.0.1:" + s3rver.Port + "/backups/selrinor"), "S3RVER", source)) {
                Assert.Equal(4, backup.Target.AWSRequestSignatureVersion);
                BackUpTwiceAndRestore(backup, source);
            }
        }
    }
}
