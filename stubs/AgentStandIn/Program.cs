// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project. It serves the app's SelrinorAgentAPI requests and AgentSocket messages
// on the ports of the app's arqconfig.json and keeps its own state in <dir>/AgentStandIn.
//
//   AgentStandIn.exe [--dir DIR] [--v5-dir DIR]
//
// DIR is the app's support folder, where arqconfig.json sits: by default the app's own
// (ArqConstants.Shared.ApplicationSupportDir); --dir points at another one (e.g. for tests).
// --v5-dir is the application data folder in which the earlier agent (002, as with -debug) keeps
// its library "Arq" and keychain, instead of the user's own (e.g. for tests).
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			log4net.Config.BasicConfigurator.Configure();
			string dir = null, v5Dir = null;
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == "--dir" && i + 1 < args.Length) {
					dir = args[++i];
				} else if (args[i] == "--v5-dir" && i + 1 < args.Length) {
					v5Dir = args[++i];
				} else {
					Console.Error.WriteLine("usage: AgentStandIn.exe [--dir DIR] [--v5-dir DIR]");
					return 2;
				}
			}
			// The ports the app uses: those of its arqconfig.json, ArqConfig's defaults without one.
			FError error = null;
			int requestPort = ArqConfig.DefaultAgentRequestPort, webSocketPort = ArqConfig.DefaultWebSocketPort;
			if (dir == null) {
				dir = ArqConstants.Shared.ApplicationSupportDir;
				ArqConfig config = ArqConfig.NewFromFile(ref error);
				if (config != null) {
					requestPort = config.AgentRequestPort;
					webSocketPort = config.WebSocketPort;
				} else if (error.Code != FError.ERROR_NOT_FOUND) {
					Console.Error.WriteLine(error.Description);
					return 1;
				}
			} else if (File.Exists(Path.Combine(Strings.TryGetWindowsPath(dir), "arqconfig.json"))) {
				JObject config = JSONSerialization.JObjectWithData(File.ReadAllBytes(Path.Combine(Strings.TryGetWindowsPath(dir), "arqconfig.json")), ref error);
				if (config == null) {
					Console.Error.WriteLine(error.Description);
					return 1;
				}
				requestPort = config["agentRequestPort"] != null ? JObjects.IntValue(config, "agentRequestPort") : requestPort;
				webSocketPort = config["webSocketPort"] != null ? JObjects.IntValue(config, "webSocketPort") : webSocketPort;
			}

			Agent.UseArq5Library(v5Dir);
			Agent agent = new Agent(Path.Combine(Strings.TryGetWindowsPath(dir), "AgentStandIn"));
			try {
				agent.Start(requestPort, webSocketPort);
			} catch (Exception e) {
				Console.Error.WriteLine("cannot listen on ports " + requestPort + " and " + webSocketPort + ": " + e.Message);
				return 1;
			}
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
