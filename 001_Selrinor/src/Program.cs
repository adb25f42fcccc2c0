using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace Selrinor
{
    static class Program
    {
        public static string Name
        {
            get
            {
                return "Arq";
            }
        }

        /// <summary>
        /// For verifying certain C# methods are only run on the main thread
        /// </summary>
        public static void CheckForMainThread()
        {
            // http://stackoverflow.com/questions/5373936/how-can-i-determine-whether-a-thread-is-the-main-thread
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA &&
                !Thread.CurrentThread.IsBackground &&
                !Thread.CurrentThread.IsThreadPoolThread &&
                Thread.CurrentThread.IsAlive)
            {
                // Make sure this is the main thread by checking the stack trace for the entry point:
                MethodInfo main = Assembly.GetEntryAssembly().EntryPoint;
                StackTrace stackTrace = new StackTrace();
                StackFrame[] frames = stackTrace.GetFrames();
                // Walks from the outermost frame inward, looking for the entry assembly's Main
                // anywhere on the stack.
                for (int i = frames.Length - 1; i >= 0; --i)
                {
                    // http://stackoverflow.com/questions/171970/how-can-i-find-the-method-that-called-the-current-method
                    MethodBase method = frames[i].GetMethod();
                    if (main == method)
                    {
                        return;
                    }
                }
            }
            // Reached by any non-STA, background, pool or dead thread, or when no frame is Main.
            throw new Exception("Not on main thread");
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            FError error = null;
            if (!HSLog.Init (ArqConstants.Shared.ApplicationSupportDir, ref error))
            {
                MessageBox.Show ("Failed to initialize logging:" + error.Description);
            }

            // Launched before the main form, so the monitor starts even if the UI later fails.
            LaunchArqMonitor ();

            // Create form to force the context to exist
            using (MainForm form = new MainForm())
            {
                // Run the application
                Application.Run(form);
            }
        }

        private static void LaunchArqMonitor()
        {
            try
            {
                // There's only one Arq per user.
                string username = Environment.UserName;
                bool alreadyRunning = false;
                // Looks for processes named "ArqMonitor", whatever their owner,
                // so any match counts as running.
                Process[] processes = Process.GetProcessesByName("ArqMonitor");
                for (int i = 0; i < processes.Length; i++)
                {
                    Process process = processes [i];
                    // Enough to say an ArqMonitor is already running for us.
                    alreadyRunning = true;
                    break;
                }
                if (!alreadyRunning)
                {
                    // http://msdn.microsoft.com/en-us/library/system.diagnostics.process.start.aspx
                    FError error = null;
                    // Two levels up from this assembly's path, then ArqMonitorExe\ArqMonitor.exe;
                    // the result is converted to a Windows path before launch.
                    string arqMonitorPath = Strings.GetWindowsPath (Strings.GetStringByAppendingPathComponent(Strings.GetStringByAppendingPathComponent(Strings.GetStringByDeletingLastPathComponent(Strings.GetStringByDeletingLastPathComponent(Strings.GetUnixPathForWindowsPath(Assembly.GetExecutingAssembly().Location, ref error))), "ArqMonitorExe"), "ArqMonitor.exe"), ref error);
                    log.Debug("launching " + arqMonitorPath);
                    Process.Start (arqMonitorPath);
                }
            }
            catch (Exception e)
            {
                // Any failure is only logged, so the app keeps starting without the monitor.
                log.Debug (e.ToString ());
                log.Error ("failed to launch ArqMonitor: " + e.Message);
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
