using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

// Jobs of the app that went wrong against the agent stand-in, run as a user runs them: the app
// started against the stand-in and driven through its windows.
[Collection("ArqAgentAPI")]
public class AppStandInMendTests : IDisposable
{
    private readonly AgentStandInProcess _agent = new AgentStandInProcess();
    private readonly AppUnderTest _app;

    public AppStandInMendTests()
    {
        try {
            _app = new AppUnderTest(_agent.Dir);
        } catch {
            _agent.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _app.Dispose();
        _agent.Dispose();
    }

    // A removed backup plan, then its removed storage location, leave the sidebar at once.
    [Fact]
    public void RemovesAPlanAndAStorageLocation()
    {
        _agent.SavePlan(_agent.AddStorageLocation(), _agent.Folder("source"));
        _app.UI.Select("Backup", "Docs");
        _app.UI.Click("MainForm", "removeBackupPlanButton");
        _app.UI.Click("AlertForm", "Remove");
        _app.UI.WaitUntilGone("Backup", "Docs");
        _app.UI.Select("Storage Locations", "Target");
        _app.UI.Click("MainForm", "removeStorageLocationButton");
        _app.UI.Click("AlertForm", "Remove");
        _app.UI.WaitUntilGone("Storage Locations", "Target");
    }

    // A file restored to its original location, replacing the file there: it keeps its contents.
    [Fact]
    public void RestoresAFileOverItself()
    {
        string source = _agent.Folder("source");
        _agent.BackUp(_agent.SavePlan(_agent.AddStorageLocation(), source));
        _app.UI.Select("Storage Locations", "Target", "Docs", "source", "");
        _app.UI.SelectRecordItem("source", "sub", "b.txt");
        _app.UI.Click("MainForm", "backupRecordRestoreButton");
        _app.UI.Check("Restore", "Its original location");
        _app.UI.Check("Restore", "Replace existing files");
        _app.UI.Click("Restore", "Restore");
        _agent.WaitForActivity("restore");
        Assert.Equal("world", File.ReadAllText(Path.Combine(source, "sub", "b.txt")));
    }

    // Send Agent Log to Support: the app says it was sent, and the stand-in holds the log it sent.
    [Fact]
    public void SendsTheAgentLog()
    {
        _app.UI.Call("SendAgentLogToSupport");
        _app.UI.Click("Send Agent Log to Support", "OK"); // the "only when directed" message box
        _app.UI.Type("Send Agent Log to Support", "", "me@example.com"); // its one text box, still empty
        _app.UI.Click("Send Agent Log to Support", "Send");
        Assert.Contains("Your agent log was sent to support.", _app.UI.Texts("AlertForm"));
        string[] sent = Directory.GetFiles(Path.Combine(_agent.Dir, "AgentStandIn", "sent"));
        Assert.StartsWith("Reply to: me@example.com", File.ReadAllText(sent.Single()));
    }
}

// Cloud sign-in in the app, against the sign-in stand-in of stubs/CloudStandIn: the app is started
// with the proxy and CA that CloudStandInProcess sets up for this process.
[Collection("ArqAgentAPI")]
public class AppCloudSignInTests : IDisposable
{
    private readonly CloudStandInProcess _cloud = new CloudStandInProcess();
    private readonly AgentStandInProcess _agent = new AgentStandInProcess();
    private readonly AppUnderTest _app;

    public AppCloudSignInTests()
    {
        try {
            _app = new AppUnderTest(_agent.Dir);
        } catch {
            _agent.Dispose();
            _cloud.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _app.Dispose();
        _agent.Dispose();
        _cloud.Dispose();
    }

    // Add Storage Location... > Google Drive: the sign-in URL copied into a browser (here this
    // test's request), Google's redirect lands on the agent's request port, the app swaps the code
    // for a refresh token and adds the location with it.
    [Fact]
    public void AddsAGoogleDriveStorageLocation()
    {
        _app.UI.Click("MainForm", "restoreOnlyModeNewStorageLocationButton");
        _app.UI.Check("AddStorageLocationForm", "Google Drive");
        _app.UI.Click("AddStorageLocationForm", "Continue");
        _app.UI.Click("Authorize Arq at Google", "copyURLButton");
        using (WebResponse page = WebRequest.Create(_app.UI.ClipboardText()).GetResponse()) {
        }
        _app.UI.Select("Storage Locations", "My Drive");
        string token = File.ReadAllLines(Path.Combine(_cloud.Dir, "oauth", "refresh_tokens")).Single();
        Assert.Contains(token, File.ReadAllText(Path.Combine(_agent.Dir, "AgentStandIn", "state.json")));
    }
}

// This run's folder, as CloudStandInProcess (linked from the agent tests) names it: the cloud
// stand-ins' folders, and the config folder (XDG_CONFIG_HOME) whose Mono trust store gets their CA.
public static class AgentTestLibrary
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "selrinor-app-tests-" + Guid.NewGuid().ToString("N"));

    static AgentTestLibrary()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }
}
