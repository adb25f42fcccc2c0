using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

// A server a test starts for itself: on 127.0.0.1 at a free port, with its files in a temp folder;
// Dispose stops it by its process id and removes the folder.
public class LocalServer : IDisposable
{
    public int Port;
    public string Dir;
    int pid;

    static string TestProjectDir([CallerFilePath] string thePath = "")
    {
        return Path.GetDirectoryName(thePath);
    }

    LocalServer(string theName)
    {
        Port = CloudStandInProcess.FreePort();
        Dir = Path.Combine(Path.GetTempPath(), theName + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
    }

    void Start(string theFileName, string theArguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo(theFileName, theArguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        Process process = Process.Start(psi);
        pid = process.Id;
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (int i = 0; i < 300; i++) {
            try {
                using (TcpClient client = new TcpClient()) {
                    client.Connect(IPAddress.Loopback, Port);
                    return;
                }
            } catch (SocketException) {
                if (process.HasExited) {
                    break;
                }
                Thread.Sleep(100);
            }
        }
        Dispose();
        throw new Exception(theFileName + " did not start listening on port " + Port);
    }

    // Debian's aiosmtpd (python3-aiosmtpd, for the system's python3), keeping each message it
    // receives in the maildir <Dir>/mail.
    public static LocalServer StartSmtp()
    {
        LocalServer server = new LocalServer("smtp");
        server.Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + server.Port + " -c aiosmtpd.handlers.Mailbox \"" + server.Dir + "/mail\"");
        return server;
    }

    // npm's s3rver (installed by `npm ci` in this project's folder) holding the given bucket; it
    // takes the access key ID "S3RVER" with the secret "S3RVER". theOptions go to s3rver as well.
    public static LocalServer StartS3rver(string theBucket, string theOptions = "")
    {
        LocalServer server = new LocalServer("s3rver");
        string script = Path.Combine(TestProjectDir(), "node_modules", "s3rver", "bin", "s3rver.js");
        server.Start("node", "\"" + script + "\" -d \"" + server.Dir + "\" -a 127.0.0.1 -p " + server.Port + " --configure-bucket " + theBucket + " " + theOptions);
        return server;
    }

    // Debian's OpenSSH sshd with its own config and host key in the temp folder, for this user
    // with the RSA key it makes there (KeyPath) and no password; SFTP is sshd's internal-sftp.
    public string KeyPath;

    public static LocalServer StartSshd()
    {
        LocalServer server = new LocalServer("sshd");
        server.KeyPath = Path.Combine(server.Dir, "id_rsa");
        foreach (string key in new[] { "ed25519 -f \"" + server.Dir + "/host_key\"", "rsa -b 3072 -f \"" + server.KeyPath + "\"" }) {
            Process.Start(new ProcessStartInfo("ssh-keygen", "-q -N \"\" -t " + key) { UseShellExecute = false }).WaitForExit();
        }
        File.WriteAllText(Path.Combine(server.Dir, "sshd_config"), string.Join("\n", "ListenAddress 127.0.0.1", "Port " + server.Port,
            "HostKey " + server.Dir + "/host_key", "PidFile none", "AuthorizedKeysFile " + server.KeyPath + ".pub", "StrictModes no",
            "UsePAM no", "PasswordAuthentication no", "KbdInteractiveAuthentication no", "Subsystem sftp internal-sftp") + "\n");
        // sshd wants its privilege separation folder, which the machine's sshd service would make.
        Directory.CreateDirectory("/run/sshd");
        server.Start("/usr/sbin/sshd", "-D -e -f \"" + server.Dir + "/sshd_config\"");
        return server;
    }

    public void Dispose()
    {
        try {
            Process process = Process.GetProcessById(pid);
            process.Kill();
            process.WaitForExit(5000);
        } catch (Exception) {
            // It had already stopped.
        }
        Directory.Delete(Dir, true);
    }
}
