/*
 * Checks a remote appcast feed for a newer app version and, when auto-update is enabled, downloads
 * and runs an MSI installer. A timer fires once two seconds after construction. TimerDidFire then
 * reads the auto-update flag and runs CheckForUpdate, and either starts a background thread for
 * ApplyUpdateMain or schedules the next check one day later. ApplyUpdate waits until no process
 * with the watched name is running, downloads the installer for the found version, starts msiexec
 * quietly with a verbose log and exits the current process. The updateAvailable and version fields
 * carry the result of the check from CheckForUpdate to ApplyUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Xml;
using log4net;

namespace Selrinor
{
    public class AutoUpdater
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Delay in seconds before the first check; the timer takes its interval in milliseconds,
        /// hence the multiplication by 1000.
        /// </summary>
        private const int FIRST_CHECK_DELAY_SECONDS = 2;
        private const int ONE_DAY_SECONDS = 86400;
        /// <summary>
        /// Each timer is stopped and replaced after it fires once, so checks form a chain of
        /// one-shot timers rather than one repeating interval.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Result of the last CheckForUpdate. version stays set afterwards, because ApplyUpdate
        /// builds the download and log names from it.
        /// </summary>
        private bool updateAvailable = false;
        private string version = null;

        public AutoUpdater()
        {
            int checkFrequencySeconds = FIRST_CHECK_DELAY_SECONDS;
            timer = new System.Timers.Timer(checkFrequencySeconds * 1000);
            timer.Elapsed += (sender, args) =>
            {
                TimerDidFire();
            };
            timer.Start();
        }

        public string GetErrorDomain()
        {
            return "AutoUpdaterErrorDomain";
        }

        #region Internal
        private void TimerDidFire()
        {
            // Stopping and dropping the timer first keeps it from firing again while the check
            // runs. A new timer is created further down, or after a failed update.
            timer.Stop();
            timer = null;

            FError error = null;
            bool autoUpdate = false;
            if (!AppConfig.Shared.GetAutoUpdate(ref autoUpdate, ref error)) {
                log.Error("error checking autoupdate flag: " + error.Description);
            } else if (autoUpdate) {
                if (!CheckForUpdate(ref error)) {
                    log.Error("error checking for update: " + error.ToString());
                } else {
                    if (updateAvailable) {
                        log.Info("Arq update available; applying update");

                        // The update runs on a background thread because ApplyUpdate can wait
                        // indefinitely for the other process to exit. This path sets no next-check
                        // timer; ApplyUpdateMain only sets one if the update fails.
                        Thread updaterThread = new Thread(ApplyUpdateMain);
                        updaterThread.IsBackground = true;
                        updaterThread.Name = "AutoUpdater";
                        updaterThread.Start();
                        return;
                    }
                    log.Info("no update available");
                }
            } else {
                log.Info("auto-update not enabled in preferences");
            }

            // Schedules the next check one day later. This is reached when the flag is off, the
            // flag or the check failed, or no update was found.
            int checkFrequencySeconds = ONE_DAY_SECONDS;
            timer = new System.Timers.Timer(checkFrequencySeconds * 1000);
            timer.Elapsed += (sender, args) =>
            {
                TimerDidFire();
            };
            timer.Start();
            log.Debug("set next check for updates for 24 hours from now");
        }

        private bool CheckForUpdate(ref FError error)
        {
            updateAvailable = false;
            string currentVersion = AgentAppController.GetAppVersion();
            // Empty entries are dropped, so "5..2" splits into 5 and 2.
            string[] currentVersionComps = currentVersion.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

            try {
                byte[] appcastData = null;
                Uri uri = new Uri(AppcastUriBuilder.AppcastUriString);
                using (WebClient client = new WebClient()) {
                    appcastData = client.DownloadData(uri);
                }
                using (MemoryStream mem = new MemoryStream(appcastData)) {
                    string appcastXml = System.Text.Encoding.UTF8.GetString(appcastData);
                    log.Debug("arq5win.xml: " + appcastXml);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(mem);
                    // Only the first matching enclosure is used. If the feed has none, node is
                    // null, and the exception that follows is caught below and returned as an
                    // error.
                    XmlNode node = doc.SelectNodes("rss/channel/item/enclosure")[0];
                    version = node.Attributes["sparkle:version"].InnerText;
                    log.Debug("current version: " + currentVersion);
                    log.Debug("available update: " + version);
                    string[] versionComps = version.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // Compares numeric components from the left over the feed version's
                    // components. For example, feed 5.2.1 against current 5.1.9 finds 2 > 1 at
                    // index 1 and stops. Feed 5.1.3 against current 5.1.3 finds no difference and
                    // leaves updateAvailable false.
                    for (int i = 0; i < versionComps.Length; ++i) {
                        // A feed version with more components than the current one, and equal
                        // shared components, counts as newer: 5.1.0 is an update over 5.1. The
                        // reverse, current 5.1.0 against feed 5.1, is not an update.
                        if (currentVersionComps.Length <= i) {
                            log.Debug("update is available: components count " + currentVersionComps.Length + " <= index " + i);
                            updateAvailable = true;
                            break;
                        }
                        // int.Parse throws on a non-numeric component, and the catch below turns
                        // that into an FError.
                        int currentComp = int.Parse(currentVersionComps[i]);
                        int comp = int.Parse(versionComps[i]);
                        if (comp > currentComp) {
                            log.Debug("update is available: at index " + i + " " + comp + " is greater than " + currentComp);
                            updateAvailable = true;
                            break;
                        } else if (comp < currentComp) {
                            log.Debug("update not available: at index " + i + " " + comp + " is less than " + currentComp);
                            break;
                        }
                    }
                }
                return true;
            } catch (Exception ex) {
                log.Debug("CheckForUpdate: " + ex.ToString());
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
        }

        private void ApplyUpdateMain()
        {
            FError error = null;
            // On failure, a new daily timer restarts the check chain. On success, the process has
            // already exited inside ApplyUpdate.
            if (!ApplyUpdate(ref error)) {
                log.Error("failed to apply update: " + error.ToString());
                int checkFrequencySeconds = ONE_DAY_SECONDS;
                timer = new System.Timers.Timer(checkFrequencySeconds * 1000);
                timer.Elapsed += (sender, args) =>
                {
                    TimerDidFire();
                };
                timer.Start();
            }
        }

        private bool ApplyUpdate(ref FError error)
        {
            try {
                while (true) {
                    // Polls every 5 seconds; the loop only ends once no process with this name is
                    // found.
                    Process[] procs = Process.GetProcessesByName("Arq");
                    if (procs.Length == 0) {
                        break;
                    }
                    log.Debug("Arq.exe is running; wait before updating");
                    Thread.Sleep(5000);
                }

                log.Info("applying Arq update " + version);

                // The installer name embeds the version read from the feed, so CheckForUpdate must
                // have run before this.
                Uri uri = new Uri(@"https://downloads.example/download/backup/ArqSetup" + version + ".msi");
                // The installer is saved under a fixed name in the temp directory;
                // WebClient.DownloadFile overwrites any file already there.
                string tempPath = FileManager.SharedFileManager.GetTempDirectory() + "/ArqSetup.msi";
                if (!DownloadBinary(uri, tempPath, ref error)) {
                    return false;
                }
                string windowsTempPath = Strings.GetWindowsPath(tempPath, ref error);
                if (windowsTempPath == null) {
                    return false;
                }

                string logFilePath = Strings.GetWindowsPath(FileManager.SharedFileManager.GetTempDirectory() + "/msi_install." + version + ".log", ref error);
                if (logFilePath == null) {
                    return false;
                }

                // /i installs the package, /QN runs it without any user interface, and /L*V writes
                // a verbose log to the per-version log file. Both paths are quoted, so they may
                // contain spaces.
                string arg = @"/i """ + windowsTempPath + @""" /QN /L*V  """ + logFilePath + @"""";
                log.Debug("launching msiexec.exe " + arg);
                Process proc = new Process();
                proc.StartInfo.FileName = "msiexec.exe";
                proc.StartInfo.Arguments = arg;
                proc.StartInfo.UseShellExecute = true;
                proc.Start();
                // Exits with code 0 right after starting msiexec, without waiting for it to
                // finish. The return below only satisfies the method's bool signature.
                Environment.Exit(0);
                return true;
            } catch (Exception ex) {
                log.Debug("auto update error: " + ex.ToString());
                log.Error("auto update error: " + ex.Message);
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
        }

        private bool DownloadBinary(Uri theBinaryUri, string theDestination, ref FError error)
        {
            // Creates the destination folder first, then converts the path with GetWindowsPath
            // before handing it to WebClient.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(theDestination, ref error)) {
                return false;
            }
            string windowsDestination = Strings.GetWindowsPath(theDestination, ref error);
            if (windowsDestination == null) {
                return false;
            }

            try {
                using (WebClient client = new WebClient()) {
                    log.Debug("downloading " + theBinaryUri + " to " + windowsDestination);
                    client.DownloadFile(theBinaryUri, windowsDestination);
                }

                return true;
            } catch (Exception ex) {
                // The full exception text, not just its message, goes into the error description.
                error = new FError(GetErrorDomain(), -1, "failed to download " + theBinaryUri + ": " + ex.ToString());
                return false;
            }
        }
        #endregion
    }
}
