/*
 * Drives the agent's scheduler through ScheduledBackup: each test makes folders with
 * AgentTestLibrary.NewDir, runs a backup and checks its log, what Restore brings back, or a side
 * effect such as a mail, a status push or a file a flight program wrote. Every test but the
 * licence one starts the trial with AppConfig.Shared.StartTrial before backing up; the licence
 * test clears it first with ForgetTrial. The email and network-interface settings live in the
 * shared app config, so the tests that change them put them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Selrinor;
using WebSocketSharp;
using Xunit;

public class AgentSchedulerTests : IDisposable
{
    public void Dispose()
    {
        // xUnit builds a fresh instance for each test and disposes it afterwards, so this runs
        // once per test.
        AgentTestLibrary.RemoveDirs();
    }

    // Forgets a started trial, as on a machine where none was ever started (the app config's own
    // classes write it).
    static void ForgetTrial()
    {
        FError error = null;
        // AppConfigData is a private nested type, so it is reached only through reflection.
        Type dataType = typeof(AppConfig).GetNestedType("AppConfigData", BindingFlags.NonPublic);
        object data = dataType.GetMethod("NewAppConfigData").Invoke(null, new object[] { error });
        // With Codet set to null and the data saved, the config holds no started trial; the assert
        // fails the test if Save returns false.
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
            // No trial has been started at this point, so the run is expected to stop at the
            // licence check.
            Assert.Contains("Not licensed", backup.RunBackup());
            // A file of the user's own among the session logs does not stop the backup.
            File.WriteAllText(Path.Combine(UserLibrary.GetArqUserLibraryPath(), "session_logs", "notes.txt"), "mine");

            FError error = null;
            // Formatting with "" + error gives an empty message when error is null and the error's
            // text otherwise.
            Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
            string log = backup.RunBackup();
            // The whole log is searched for the lowercase word, so any logged error fails the
            // test.
            Assert.DoesNotContain("error", log);
            // The restore goes to a subfolder that does not exist yet inside a fresh folder.
            string restored = AgentTestLibrary.NewDir("restore") + "/restored";
            Assert.Empty(backup.Restore(restored));
            Assert.Equal("scheduled", File.ReadAllText(Path.Combine(restored, "nested", "a.txt")));
        }
    }

    // After a backup the agent mails its report to the SMTP server of the app config's email
    // settings; with the port left out it sends nothing and logs why.
    [Fact]
    public void BackupReportIsMailedToTheConfiguredSMTPServer()
    {
        string source = AgentTestLibrary.NewDir("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "mailed");
        using (LocalServer smtp = LocalServer.StartSmtp())
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("file://" + AgentTestLibrary.NewDir("dest")), "folder", source)) {
            FError error = null;
            Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
            // SMTPPort is left unset, so the first backup has to log the missing port and send
            // nothing.
            EmailConfig email = new EmailConfig { SendEmail = true, FromAddress = "agent@example.com", ToAddress = "owner@example.com", Subject = "Nightly", SMTPHostname = "127.0.0.1" };
            Assert.True(AppConfig.Shared.SetEmailConfig(email, ref error), "" + error);
            try {
                backup.RunBackup();
                Assert.Contains("missing SMTP port", File.ReadAllText(Path.Combine(UserLibrary.GetArqUserLibraryPath(), "log", "SelrinorAgentLog.txt")));
                Assert.Empty(Directory.GetFiles(smtp.Dir + "/mail/new"));

                email.SMTPPort = smtp.Port;
                Assert.True(AppConfig.Shared.SetEmailConfig(email, ref error), "" + error);
                backup.RunBackup();
                // Single also checks that exactly one mail arrived after the port was set.
                string mail = File.ReadAllText(Directory.GetFiles(smtp.Dir + "/mail/new").Single());
                Assert.Contains("To: owner@example.com", mail);
                Assert.Contains("Subject: Nightly (0 errors)", mail);
                // The body starts after the first blank line. The substring keeps the leading
                // "\n\n", which Convert.FromBase64String skips as whitespace.
                string body = Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n"))));
                Assert.Contains("Backup session for " + source + " ended", body);
            } finally {
                // Resets to an empty EmailConfig so later tests in the same config send no mail.
                AppConfig.Shared.SetEmailConfig(new EmailConfig(), ref error);
            }
        }
    }

    // The target's pre-flight program runs with its arguments before the backup (the file it makes
    // is backed up), its post-flight program after it; a pre-flight program that is not there
    // stops the backup before any folder.
    [Fact]
    public void PreAndPostFlightProgramsRunAroundTheBackup()
    {
        string source = AgentTestLibrary.NewDir("source");
        string scripts = AgentTestLibrary.NewDir("scripts");
        File.WriteAllText(Path.Combine(scripts, "made.txt"), "by pre-flight");
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("file://" + AgentTestLibrary.NewDir("dest")), "folder", source)) {
            FError error = null;
            Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
            backup.Target.RunPreflightExe = true;
            backup.Target.PreflightExe = "/bin/no-such-program";
            // Each path is quoted so it stays one argument; once the program is /bin/cp, this
            // copies scripts/made.txt into the source.
            backup.Target.PreflightExeArgs = "\"" + scripts + "/made.txt\" \"" + source + "/made.txt\"";
            backup.Target.RunPostflightExe = true;
            backup.Target.PostflightExe = "/bin/cp";
            // Copies the backed-up file back out as after.txt, which shows the post-flight program
            // ran after it existed.
            backup.Target.PostflightExeArgs = "\"" + source + "/made.txt\" \"" + scripts + "/after.txt\"";
            // The target is saved so the scheduler sees the changed flight settings.
            Assert.True(TargetFactory.SharedTargetFactory.SaveTarget(backup.Target, ref error), "" + error);
            string log = backup.RunBackup();
            // The expected text must match the log exactly, including its double space.
            Assert.Contains("Failed to execute  /bin/no-such-program", log);
            // No backup session line means the missing program stopped the run before any folder.
            Assert.DoesNotContain("Backup session for", log);

            backup.Target.PreflightExe = "/bin/cp";
            Assert.True(TargetFactory.SharedTargetFactory.SaveTarget(backup.Target, ref error), "" + error);
            log = backup.RunBackup();
            // The two cp lines are told apart by their first argument: the pre-flight one starts
            // with the scripts folder, the post-flight one with the source.
            Assert.True(log.IndexOf("Successfully executed /bin/cp \"" + scripts) < log.IndexOf("Backup session for " + source + " ended"), log);
            Assert.True(log.IndexOf("Backup session for " + source + " ended") < log.IndexOf("Successfully executed /bin/cp \"" + source), log);
            Assert.Equal("by pre-flight", File.ReadAllText(Path.Combine(scripts, "after.txt")));
            string restored = AgentTestLibrary.NewDir("restore") + "/restored";
            Assert.Empty(backup.Restore(restored));
            // made.txt coming back from the restore shows the pre-flight copy happened before the
            // backup read the source.
            Assert.Equal("by pre-flight", File.ReadAllText(Path.Combine(restored, "made.txt")));
        }
    }

    // A client of the agent's WebSocket server is pushed the backup's status changes: the running
    // backup, then idle with the next backup's time once it has finished. A wrong service path
    // gets no connection.
    [Fact]
    public void WebSocketServerPushesTheBackupsStatusChanges()
    {
        string source = AgentTestLibrary.NewDir("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "pushed");
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("file://" + AgentTestLibrary.NewDir("dest")), "folder", source)) {
            FError error = null;
            Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
            // Kept to check that the last status reports a backup date later than the test's
            // start.
            DateTime start = DateTime.UtcNow;
            backup.MakeBackupDue();
            // The agent starts without the target, so the client is connected before it is saved.
            File.Delete(Path.Combine(UserLibrary.GetArqUserLibraryPath(), "config", "targets", backup.Target.UUID + ".target"));
            backup.StartAgent();
            List<BackupJobStatus> statuses = new List<BackupJobStatus>();
            using (WebSocket wrong = new WebSocket("ws://localhost:49031/Agent"))
            using (WebSocket client = new WebSocket("ws://localhost:49031/ArqAgent")) {
                // Each message starts with a name string; only BackupJobStatusDidChange messages
                // are parsed, and the list is locked because the handler runs off the test thread.
                client.OnMessage += (s, e) => {
                    MemoryStream ms = new MemoryStream(e.RawData);
                    string name = null;
                    FError readError = null;
                    if (StringIO.Read(ref name, ms, ref readError) && name == "BackupJobStatusDidChange") {
                        lock (statuses) {
                            statuses.Add(BackupJobStatus.NewBackupJobStatus(ms, ref readError));
                        }
                    }
                };
                // Up to 100 tries 100 ms apart, about 10 s, reconnecting each time because the
                // agent may not be listening yet.
                for (int i = 0; i < 100 && client.ReadyState != WebSocketState.Open; i++) {
                    Thread.Sleep(100);
                    client.Connect();
                }
                Assert.Equal(WebSocketState.Open, client.ReadyState);
                wrong.Connect();
                // The same port under another service path must not give an open connection.
                Assert.NotEqual(WebSocketState.Open, wrong.ReadyState);

                string logs = Path.Combine(UserLibrary.GetArqUserLibraryPath(), "session_logs");
                // The session logs that already exist are recorded so that waiting looks only for
                // one written by this backup.
                HashSet<string> before = new HashSet<string>(Directory.Exists(logs) ? Directory.GetFiles(logs) : new string[0]);
                Assert.True(TargetFactory.SharedTargetFactory.SaveTarget(backup.Target, ref error), "" + error);
                ScheduledBackup.WaitForSessionLog(logs, before, "ended backup session");
                // The idle status can arrive after the session log, so the test waits up to about
                // 10 s more for it.
                for (int i = 0; i < 100 && !statuses.Any(s => s.StatusMessage.StartsWith("Next backup:")); i++) {
                    Thread.Sleep(100);
                }
            }
            lock (statuses) {
                Assert.Contains(statuses, s => s.ActivityType == BackupWorkerActivityType.kBackupWorkerActivityBackup);
                BackupJobStatus last = statuses.Last();
                Assert.Equal(BackupWorkerActivityType.kBackupWorkerActivityIdle, last.ActivityType);
                Assert.StartsWith("Next backup:", last.StatusMessage);
                Assert.True(last.LastBackupDateUtc > start, "" + last);
                // ErrorCount is unsigned, hence 0u.
                Assert.Equal(0u, last.ErrorCount);
            }
        }
    }

    // With the network interfaces restricted to one that is not this machine's primary interface,
    // a backup to an SFTP server stops before it starts; restricted to the primary one, it runs.
    [Fact]
    public void NetworkInterfaceRestrictionStopsARemoteBackup()
    {
        string source = AgentTestLibrary.NewDir("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "remote");
        FError error = null;
        NetInterface primary = NetInterfaceSet.NewNetInterfaceSet(ref error).GetPrimaryInterface();
        // The test needs a primary interface to name in the expected message, so it fails here
        // without one.
        Assert.True(primary != null, "this machine has no primary network interface");
        using (LocalServer sshd = LocalServer.StartSshd())
        using (ScheduledBackup backup = new ScheduledBackup(new Uri("sftp://" + Environment.UserName + "@127.0.0.1:" + sshd.Port + sshd.Dir + "/backups"), sshd.KeyPath, source)) {
            Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
            // Only loopback is selected; the next line turns the restriction on.
            Assert.True(ArqNetInterface.SetSelectedNetInterfaces(new List<NetInterface> { new NetInterface("lo", "Loopback") }, ref error), "" + error);
            Assert.True(AppConfig.Shared.SetUseSpecificNetworkInterfaces(true, ref error), "" + error);
            try {
                string log = backup.RunBackup();
                // The refusal names the primary interface the backup would use.
                Assert.Contains("is not configured to use network interface '" + primary.Name + "'", log);
                Assert.DoesNotContain("Backup session for", log);

                Assert.True(ArqNetInterface.SetSelectedNetInterfaces(new List<NetInterface> { primary }, ref error), "" + error);
                log = backup.RunBackup();
                Assert.DoesNotContain("error", log);
                string restored = AgentTestLibrary.NewDir("restore") + "/restored";
                Assert.Empty(backup.Restore(restored));
                Assert.Equal("remote", File.ReadAllText(Path.Combine(restored, "a.txt")));
            } finally {
                // Turns the restriction off even when an assert fails, since the setting stays in
                // the shared config.
                AppConfig.Shared.SetUseSpecificNetworkInterfaces(false, ref error);
            }
        }
    }
}
