using System;
using System.IO;
using System.Net;
using System.Linq;
using Selrinor;
using Xunit;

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
