using System;
using System.IO;
using System.Reflection;
using Selrinor;
using Xunit;

public class AgentSchedulerTests : IDisposable
{
    public void Dispose()
    {
        AgentTestLibrary.RemoveDirs();
    }

    // Forgets a started trial, as on a machine where none was ever started (the app config's own
    // classes write it).
    static void ForgetTrial()
    {
        FError error = null;
        Type dataType = typeof(AppConfig).GetNestedType("AppConfigData", BindingFlags.NonPublic);
        object data = dataType.GetMethod("NewAppConfigData").Invoke(null, new object[] { error });
        dataType.GetProperty("Codet").SetValue(data, null);
        Assert.True((bool)dataType.GetMethod("Save").Invoke(data, new object[] { error }));
    }

    // The agent's scheduler starts a due backup by itself: without a licence or trial it stops at
    // the licence check; once the trial is on, the same backup runs and restores.
    [Fact]
    public void DueBackupRunsOnlyBehindTheLicenceCheck()
    {
        string source = AgentTestLibrary.NewDir("source");
        Directory.CreateDirectory(Path.Combine(source, "nested"));
        File.WriteAllText(Path.Combine(source, "nested", "a.txt"), "scheduled");
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("file://" + AgentTestLibrary.NewDir("dest")), "folder", source)) {
            ForgetTrial();
            Assert.Contains("Not licensed", backup.RunBackup());

            FError error = null;
            Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
            string log = backup.RunBackup();
            Assert.DoesNotContain("error", log);
            string restored = AgentTestLibrary.NewDir("restore") + "/restored";
            Assert.Empty(backup.Restore(restored));
            Assert.Equal("scheduled", File.ReadAllText(Path.Combine(restored, "nested", "a.txt")));
        }
    }
}
