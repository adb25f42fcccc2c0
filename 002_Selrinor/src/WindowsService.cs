/*
 * Runs the agent as a Windows service and registers it for installation. When the service starts
 * it creates an AgentAppController and starts it up. When it stops it only logs. The installer
 * class registers the same service name to start automatically under LocalSystem.
 */
using log4net;
using System.Reflection;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace Selrinor {
	class WindowsService : ServiceBase {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		AgentAppController agentAppController;

		/// <summary>
		/// ServiceName here must equal the installer's ServiceName, or the installed service will
		/// not match this class. AutoLog writes start and stop entries to the Application event
		/// log.
		/// </summary>
		public WindowsService () {
			this.ServiceName = "ArqAgent";
			this.EventLog.Log = "Application";
			this.AutoLog = true;
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			this.CanPauseAndContinue = false;
			this.CanShutdown = false;
			this.CanStop = true;
		}
		
		protected override void OnStart(string[] args) {
			base.OnStart(args);
			agentAppController = new AgentAppController();
			agentAppController.StartUp();
		}
		
		protected override void OnStop() {
			log.Info("Arq Agent service stopping");
			base.OnStop();
		}
	}

	[RunInstaller(true)]
	public class WindowsServiceInstaller : Installer {
		public WindowsServiceInstaller() {
			System.ServiceProcess.ServiceProcessInstaller processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			System.ServiceProcess.ServiceInstaller serviceInstaller = new System.ServiceProcess.ServiceInstaller();

			//set the privileges
			processInstaller.Account = ServiceAccount.LocalSystem;
			// No credentials are given because the service runs under the LocalSystem account.
			processInstaller.Username = null;
			processInstaller.Password = null;

			serviceInstaller.DisplayName = "Arq Agent";
			serviceInstaller.StartType = ServiceStartMode.Automatic;

			serviceInstaller.ServiceName = "ArqAgent";

			//Add Installers to Collection
			Installers.Add(processInstaller);
			Installers.Add(serviceInstaller);
		}
	}

}
