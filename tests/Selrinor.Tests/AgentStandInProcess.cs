using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Selrinor;

// Runs stubs/AgentStandIn (the stand-in for the agent the app talks to) for one test, on the
// app's ports on localhost, with a folder of its own; it is stopped when the test ends.
public sealed class AgentStandInProcess : IDisposable
{
    public string Dir { get; }
    private readonly Process _process;

    public AgentStandInProcess()
    {
        Dir = Path.Combine(Path.GetTempPath(), "agentstandin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        // The stand-in takes the ports from the same arqconfig.json the app's ArqAgentAPI read.
        string appConfig = Path.Combine(Strings.TryGetWindowsPath(ArqConstants.Shared.ApplicationSupportDir), "arqconfig.json");
        if (File.Exists(appConfig)) {
            File.Copy(appConfig, Path.Combine(Dir, "arqconfig.json"));
        }
        // <root>/tests/Selrinor.Tests/bin/<configuration>/net48/ -> <root>/stubs/AgentStandIn/bin/<configuration>/net48/
        DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string exe = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "AgentStandIn", "bin", output.Parent.Name, output.Name, "AgentStandIn.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        ProcessStartInfo info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--dir \"" + Dir + "\"") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        _process = Process.Start(info);
        _process.OutputDataReceived += delegate { };
        _process.ErrorDataReceived += delegate { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        FError error = null;
        for (int i = 0; i < 100 && !_process.HasExited && !ArqAgentAPI.Shared.LogIn(ref error); i++) {
            Thread.Sleep(100);
        }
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
