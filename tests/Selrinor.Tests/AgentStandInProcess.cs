using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Selrinor;

// Runs stubs/AgentStandIn (the stand-in for the agent the app talks to) for one test on free
// loopback ports, with a folder of its own, and points the app's ArqAgentAPI.Shared at it (app
// password "password"); the stand-in is stopped when the test ends. Dir is also the app's support
// folder (AppUnderTest). Tests using it belong to the "ArqAgentAPI" collection, as they share that
// client.
public sealed class AgentStandInProcess : IDisposable
{
    public string Dir { get; }
    private readonly Process _process;

    // theV5Dir: the application data folder of the earlier agent's library and keychain (--v5-dir).
    public AgentStandInProcess(string theV5Dir = null)
    {
        Dir = Path.Combine(Path.GetTempPath(), "agentstandin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        int requestPort = FreePort(), webSocketPort = FreePort();
        // The app's config there: the stand-in's ports, and the licence agreement accepted on an earlier run.
        File.WriteAllText(Path.Combine(Dir, "arqconfig.json"), "{\"agentRequestPort\":" + requestPort + ",\"webSocketPort\":" + webSocketPort + ",\"acceptedLicenseAgreementV5\":true}");

        // <root>/tests/Selrinor.Tests/bin/<configuration>/net48/ -> <root>/stubs/AgentStandIn/bin/<configuration>/net48/
        DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string exe = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "AgentStandIn", "bin", output.Parent.Name, output.Name, "AgentStandIn.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--dir \"" + Dir + "\"" + (theV5Dir == null ? "" : " --v5-dir \"" + theV5Dir + "\"")) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        });
        _process.OutputDataReceived += delegate { };
        _process.ErrorDataReceived += delegate { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        typeof(ArqAgentAPI).GetField("_agentRequestPort", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ArqAgentAPI.Shared, requestPort);
        ArqAgentAPI.Shared.SetPassword("password");
        FError error = null;
        for (int i = 0; i < 100 && !_process.HasExited && !ArqAgentAPI.Shared.LogIn(ref error); i++) {
            Thread.Sleep(100);
        }
    }

    private static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!_process.HasExited) {
            _process.Kill();
            _process.WaitForExit(5000);
        }
        Directory.Delete(Dir, true);
    }
}
