// A stand-in for the cloud services whose hosts are fixed in the programs' code, written for this
// project: an HTTP proxy on 127.0.0.1 that answers those hosts itself (see Cloud.cs).
//
//   CloudStandIn.exe [--dir DIR] [--port PORT] [--NAME VALUE]...
//
// DIR holds its CA (ca.crt, ca.key; made on first start), the hosts' certificates and each
// service's files (default: CloudStandIn under the user's application data folder). PORT 0 or
// none takes a free port; the port is printed on start. Other options go to the services, e.g.
// --refresh-token TOKEN (OAuth), --appcast-version VERSION (update feed), --forward HOST=PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Selrinor
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CloudStandIn");
			int port = 0;
			Dictionary<string, List<string>> options = new Dictionary<string, List<string>>();
			for (int i = 0; i < args.Length; i++) {
				if (!args[i].StartsWith("--") || i + 1 >= args.Length) {
					Console.Error.WriteLine("usage: CloudStandIn.exe [--dir DIR] [--port PORT] [--NAME VALUE]...");
					return 2;
				}
				string name = args[i].Substring(2), value = args[++i];
				if (name == "dir") {
					dir = value;
				} else if (name == "port") {
					port = int.Parse(value);
				} else {
					if (!options.ContainsKey(name)) {
						options[name] = new List<string>();
					}
					options[name].Add(value);
				}
			}

			Cloud cloud;
			try {
				cloud = new Cloud(Path.GetFullPath(dir), options);
				cloud.Start(port);
			} catch (Exception e) {
				Console.Error.WriteLine("CloudStandIn: " + e.Message);
				return 1;
			}
			Console.WriteLine("CloudStandIn listening on 127.0.0.1:" + cloud.Port + ", CA " + cloud.Authority.CertificatePath);
			Console.Out.Flush();
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) {
				e.Cancel = true;
				stop.Set();
			};
			stop.WaitOne();
			cloud.Stop();
			return 0;
		}
	}
}
