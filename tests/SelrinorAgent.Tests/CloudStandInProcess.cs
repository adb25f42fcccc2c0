using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Runs stubs/CloudStandIn (the stand-in for the cloud hosts the agent names) for one test on a free
// loopback port with a folder of its own (--dir; options such as "--refresh-token", "T" are passed
// on). Its CA is added to Mono's user trust store under this run's XDG_CONFIG_HOME (AgentTestLibrary)
// with cert-sync --user, and this process's http_proxy / no_proxy point at it; the stand-in is
// stopped by process id when the test ends.
public sealed class CloudStandInProcess : IDisposable
{
    public string Dir { get; }
    public int Port { get; }
    private readonly Process _process;

    public CloudStandInProcess(params string[] theOptions)
    {
        Dir = Path.Combine(AgentTestLibrary.Root, "cloud-" + Guid.NewGuid().ToString("N"));
        Port = FreePort();
        // <root>/tests/SelrinorAgent.Tests/bin/<configuration>/net48/ -> <root>/stubs/CloudStandIn/bin/<configuration>/net48/
        DirectoryInfo output = new FileInfo(new Uri(typeof(CloudStandInProcess).Assembly.CodeBase).LocalPath).Directory; // not a shadow copy's
        string exe = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "CloudStandIn", "bin", output.Parent.Name, output.Name, "CloudStandIn.exe");
        string args = "\"" + exe + "\" --dir \"" + Dir + "\" --port " + Port;
        foreach (string option in theOptions) {
            args += " \"" + option + "\"";
        }
        ManualResetEvent listening = new ManualResetEvent(false);
        _process = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        _process.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.StartsWith("CloudStandIn listening")) listening.Set(); };
        string errors = "";
        _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) errors += e.Data + "\n"; };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (int i = 0; i < 600 && !_process.HasExited && !listening.WaitOne(100); i++) {
        }
        if (!listening.WaitOne(0)) {
            Dispose();
            throw new Exception("CloudStandIn did not start: " + errors);
        }

        ProcessStartInfo certSync = new ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(Dir, "ca.crt") + "\"") { UseShellExecute = false };
        certSync.EnvironmentVariables["XDG_CONFIG_HOME"] = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        using (Process process = Process.Start(certSync)) {
            process.WaitForExit();
        }
        SetProxy("http://127.0.0.1:" + Port);
    }

    // Mono reads http_proxy / no_proxy when the default proxy is first made; it is made again here,
    // as each stand-in has a port of its own.
    private static void SetProxy(string theProxy)
    {
        Environment.SetEnvironmentVariable("http_proxy", theProxy);
        Environment.SetEnvironmentVariable("no_proxy", theProxy == null ? null : "127.0.0.1,localhost");
        WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
    }

    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        SetProxy(null);
        if (!_process.HasExited) {
            _process.Kill();
            _process.WaitForExit(5000);
        }
        if (Directory.Exists(Dir)) {
            Directory.Delete(Dir, true);
        }
    }
}
