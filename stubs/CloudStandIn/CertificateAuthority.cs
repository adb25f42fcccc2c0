// The stand-in's own certificate authority, written for this project: made with openssl on first
// start (ca.crt, ca.key in the stand-in's folder) and issuing a certificate for each host asked for
// (certs/<host>.pfx, made once). Programs trust it when ca.crt is added to their trust store (Mono:
// `cert-sync --user ca.crt`).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Selrinor
{
	public class CertificateAuthority
	{
		private const string PFX_PASSWORD = "standin";
		private readonly string _dir;
		private readonly Dictionary<string, X509Certificate2> _certificates = new Dictionary<string, X509Certificate2>();

		public string CertificatePath { get { return Path.Combine(_dir, "ca.crt"); } }

		public CertificateAuthority(string theDir)
		{
			_dir = theDir;
			Directory.CreateDirectory(Path.Combine(_dir, "certs"));
			if (!File.Exists(CertificatePath)) {
				// A subject of its own, so trust stores that look CAs up by subject keep each stand-in's CA apart.
				OpenSSL("req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt.new -subj \"/CN=CloudStandIn CA " + Guid.NewGuid().ToString("N").Substring(0, 12) + "\""
					+ " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
				File.Move(Path.Combine(_dir, "ca.crt.new"), CertificatePath);
			}
		}

		public X509Certificate2 CertificateForHost(string theHost)
		{
			theHost = theHost.ToLowerInvariant();
			if (!Regex.IsMatch(theHost, "^[a-z0-9.-]+$")) {
				throw new ArgumentException("not a host name: " + theHost);
			}
			lock (_certificates) {
				X509Certificate2 certificate;
				if (_certificates.TryGetValue(theHost, out certificate)) {
					return certificate;
				}
				string pfx = Path.Combine(_dir, "certs", theHost + ".pfx");
				if (!File.Exists(pfx)) {
					string name = "certs/" + theHost;
					File.WriteAllText(Path.Combine(_dir, name + ".ext"), "subjectAltName=DNS:" + theHost + "\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n");
					OpenSSL("req -new -newkey rsa:2048 -nodes -keyout " + name + ".key -out " + name + ".csr -subj /CN=" + theHost);
					OpenSSL("x509 -req -in " + name + ".csr -CA ca.crt -CAkey ca.key -set_serial 0x" + Guid.NewGuid().ToString("N").Substring(0, 16) + " -days 825 -extfile " + name + ".ext -out " + name + ".crt");
					// Mono reads PKCS#12 with SHA1/3DES protection (not OpenSSL 3's default AES).
					OpenSSL("pkcs12 -export -in " + name + ".crt -inkey " + name + ".key -out " + name + ".pfx.new -passout pass:" + PFX_PASSWORD
						+ " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
					File.Move(Path.Combine(_dir, name + ".pfx.new"), pfx);
				}
				certificate = new X509Certificate2(pfx, PFX_PASSWORD, X509KeyStorageFlags.Exportable);
				_certificates[theHost] = certificate;
				return certificate;
			}
		}

		private void OpenSSL(string theArguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("openssl", theArguments) {
				WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			};
			using (Process process = Process.Start(info)) {
				process.StandardOutput.ReadToEndAsync();
				string errors = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0) {
					throw new Exception("openssl " + theArguments + " failed: " + errors);
				}
			}
		}
	}
}
