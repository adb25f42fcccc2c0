// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project. It serves the app's SelrinorAgentAPI requests and AgentSocket messages
// on the ports of the app's arqconfig.json and keeps its own state in <dir>/AgentStandIn.
//
//   AgentStandIn.exe [--dir DIR]
//
// DIR is the app's support folder (where arqconfig.json sits); by default the same one the app
// uses: "Arq7" under the user's application data folder, in the app's Unix-style form.
using System;
using System.IO;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			log4net.Config.BasicConfigurator.Configure();
			string dir = null;
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == "--dir" && i + 1 < args.Length) {
					dir = args[++i];
				} else {
					Console.Error.WriteLine("usage: AgentStandIn.exe [--dir DIR]");
					return 2;
				}
			}
			FError error = null;
			if (dir == null) {
				dir = Strings.GetUnixPathForWindowsPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Arq7"), ref error);
			}
			string nativeDir = Strings.GetWindowsPath(dir, ref error) ?? dir;

			// The ports the app reads from its arqconfig.json (ArqConfig's defaults when absent).
			int requestPort = 49050, webSocketPort = 49051;
			string configPath = Path.Combine(nativeDir, "arqconfig.json");
			if (File.Exists(configPath)) {
				JObject config = JSONSerialization.JObjectWithData(File.ReadAllBytes(configPath), ref error);
				if (config == null) {
					Console.Error.WriteLine(configPath + ": " + error.Description);
					return 1;
				}
				requestPort = config["agentRequestPort"] != null ? JObjects.IntValue(config, "agentRequestPort") : requestPort;
				webSocketPort = config["webSocketPort"] != null ? JObjects.IntValue(config, "webSocketPort") : webSocketPort;
			}

			Agent agent = new Agent(Path.Combine(nativeDir, "AgentStandIn"));
			agent.Start(requestPort, webSocketPort);
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) {
				e.Cancel = true;
				stop.Set();
			};
			stop.WaitOne();
			agent.Stop();
			return 0;
		}
	}
}
