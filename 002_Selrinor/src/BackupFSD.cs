/*
 * Acts as the callback sink for one backup session: the file scanner, target connection, repo and
 * data transfer layers report status, errors and byte counts here, and most calls are passed on to
 * the worker thread or the app controller. The constructor prunes older session logs, opens a new
 * per-session log file and writes a start line, and Dispose writes the matching end line with the
 * error count. Incoming errors are sorted by code and domain; some of them ask the worker thread
 * to stop, and most are added to a list under a lock. Once a stop or restart is pending,
 * FileScannerErrorWasAdded, TargetConnectionShouldRetryOnTransientError and
 * FileScannerShouldContinue return false, so callers unwind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class BackupFSD : FileScannerDelegate, TargetConnectionDelegate, RepoDelegate, DataTransferDelegate, IDisposable {
        /// <summary>
        /// Byte cap used by DeleteExcessSessionLogs. It is compared with the total of the logs
        /// already kept before the current file is added, so the kept set can exceed it by one
        /// file.
        /// </summary>
        private const int MAX_SESSION_LOGS_BYTES = 100000000;
        /// <summary>
        /// Index cap used by DeleteExcessSessionLogs: indices 0 through 500 are kept, so up to 501
        /// numbered logs remain.
        /// </summary>
        private const int MAX_SESSION_LOGS_FILES = 500;

        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private AgentAppController agentAppController;
        private AgentWorkerThread agentWorkerThread;
        private List<FError> errors = new List<FError>();
        private Target target;
        private string computerUUID;
        private string sessionName;
        private string logPath;
        private Writer logWriter;
        /// <summary>
        /// Set by the first abort-requested error, so the Restarting or Aborted line appears only
        /// once per session.
        /// </summary>
        private bool loggedAbortRequestedError;
        /// <summary>
        /// Seconds since the reference date at which the network was last found allowed or
        /// unavailable. A value of 0 means FileScannerShouldContinue has not run yet, and its first
        /// call seeds it.
        /// </summary>
        private double lastShouldContinueTime = 0;

        /// <summary>
        /// Builds the session log path, prunes old logs, opens the writer and writes the start
        /// line. The target's display name is read here, so the target must be non-null.
        /// </summary>
        public BackupFSD(AgentAppController theAgentAppController, AgentWorkerThread theAWT, Target theTarget, String theComputerUUID, string theSessionName) {
            this.agentAppController = theAgentAppController;
            this.agentWorkerThread = theAWT;
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            this.sessionName = theSessionName;

            FError error = null;
            // The log file is named by whole seconds since the reference date. Pruning later
            // parses each name back into a number and skips names that are not numbers.
            this.logPath = UserLibrary.GetArqUserLibraryPath() + "/session_logs/" + (long)Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            // Pruning runs only if the directory exists, and the writer is created only if pruning
            // succeeds. On either failure logWriter stays null, and session lines go only to
            // log4net.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.logPath, ref error)) {
                log.Error("failed to create directory for " + this.logPath + ": " + error);
            } else if (!this.DeleteExcessSessionLogs(Strings.GetStringByDeletingLastPathComponent(this.logPath), ref error)) {
                FError myError = null;
                // A pruning failure goes through the same classification as scanner errors, so it
                // can be counted and listed in Errors.
                this.FileScannerErrorWasAdded(error, null, ref myError);
            } else {
                this.logWriter = new Writer(this.logPath);
            }

            String version = AgentAppController.GetAppVersion();
            DateTime now = DateTime.UtcNow;
            // This runs after the writer step, so when the writer is null the start line reaches
            // only log4net.
            this.FileScannerDelegateAddToLog("FenneDor version " + version + " started " + this.sessionName + " session for " + this.target.EndpointDisplayName + "/" + this.computerUUID + " on " + now.ToLocalTime() + "\n");
        }

        public string GetErrorDomain() {
            return "BackupFSDErrorDomain";
        }

        /// <summary>
        /// Returns the list object itself, which AddError appends to under a lock.
        /// </summary>
        public List<FError> Errors {
            get {
                return this.errors;
            }
        }

        public string LogPath {
            get {
                return this.logPath;
            }
        }

        #region IFileScannerDelegate

        public bool FileScannerStatusDidChange(String theStatusMessage, String theCurrentDirectory, ulong theScanned, Boolean isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error) {
            return this.agentWorkerThread.AWTFileScannerStatusDidChange(theStatusMessage, theCurrentDirectory, theScanned, isScanComplete, theUploaded, theTotalToUpload, ref theHTTPThrottle, ref error);
        }

        /// <summary>
        /// Classifies a reported error, then tells the caller whether to keep going. After
        /// handling, any pending stop or restart makes it return false with an abort-requested
        /// error in this class's domain, even when this call's own error was harmless.
        /// </summary>
        public bool FileScannerErrorWasAdded(FError theError, String thePath, ref FError error) {
            // Abort errors are not recorded; only the first one logs whether the session is
            // restarting or was aborted.
            if (theError.Code == FError.ERROR_ABORT_REQUESTED) {
                if (!this.loggedAbortRequestedError) {
                    if (this.agentWorkerThread.AWTRestartRequested()) {
                        FileScannerDelegateAddToLog("\nRestarting.\n");
                    } else {
                        FileScannerDelegateAddToLog("\nAborted.\n\n");
                    }
                    this.loggedAbortRequestedError = true;
                }
            } else if (theError.Code == -41) {
                // Codes -41 and -39 stop the session. The first one is recorded, and any later one
                // that arrives after a stop has been requested is dropped.
                if (!this.agentWorkerThread.AWTStopRequested()) {
                    this.agentWorkerThread.AWTRequestStop();
                    this.AddError(theError);
                }
            } else if (theError.Code == -39) {
                if (!this.agentWorkerThread.AWTStopRequested()) {
                    this.agentWorkerThread.AWTRequestStop();
                    this.AddError(theError);

                    // For -39 the description is also written to the session log directly.
                    FileScannerDelegateAddToLog("Error: " + theError.Description + "\n");
                }
            } else if (theError.Code == -51002 && theError.UserInfo.ContainsKey("AmazonCode") && theError.UserInfo.GetString("AmazonCode").Equals("PoorAccountStanding")) {
                if (!this.agentWorkerThread.AWTStopRequested()) {
                    this.agentWorkerThread.AWTRequestStop();
                    this.AddError(theError);

                    if (theError.UserInfo.ContainsKey("AmazonMessage")) {
                        FileScannerDelegateAddToLog("\n" + theError.UserInfo.GetString("AmazonMessage") + "\n");
                    }
                }
            } else if (theError.Domain.Equals(SqliteConstants.ErrorDomain)) {
                this.AddError(theError);

                if (!this.agentWorkerThread.AWTStopRequested()) {
                    this.agentWorkerThread.AWTRequestStop();
                    FileScannerDelegateAddToLog("\nPlease pick 'Preferences' from Selrinor's menu, click on your destination, and click the Clear Cache button. If this doesn't resolve the problem, please email support@vendor.example for assistance.\n\n");
                }
            } else {
                // Every other error is recorded, and the session goes on unless a stop was already
                // pending.
                this.AddError(theError);
            }

            if (this.agentWorkerThread.AWTRestartRequested() || this.agentWorkerThread.AWTStopRequested()) {
                error = new FError(this.GetErrorDomain(), FError.ERROR_ABORT_REQUESTED, "abort requested");
                return false;
            }
            return true;
        }

        public bool FileScannerPauseWasRequested(ref Boolean isPauseRequested, ref String thePauseReason, ref int theCpuUsage, ref FError error) {
            return this.agentWorkerThread.AWTFileScannerPauseWasRequested(ref isPauseRequested, ref thePauseReason, ref theCpuUsage, ref error);
        }

        public void FileScannerWillStartBackingUpBucket(String theBucketUUID, String theTargetUUID) {
            this.agentWorkerThread.AWTFileScannerWillStartBucket(theBucketUUID, theTargetUUID);
        }

        public void FileScannerDidFinishBackingUpBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount) {
            this.agentWorkerThread.AWTFileScannerDidFinishBucket(theBucket, theStartDateUtc, theEndDateUtc, theScanned, theUploaded, theCreatedNewCommit, theErrorCount);
        }

        /// <summary>
        /// Each line goes to log4net at Info level and, when a session log file is open, to that
        /// file too; a write failure is logged and otherwise ignored.
        /// </summary>
        public void FileScannerDelegateAddToLog(String str) {
            log.Info(str);
            if (this.logWriter != null) {
                FError error = null;
                if (!this.logWriter.Print(str, ref error)) {
                    log.Error("failed to write to log: " + error);
                }
            }
        }

        /// <summary>
        /// Returns false once a restart or stop is pending. Otherwise it tolerates a disallowed
        /// network for up to 10 seconds: the timestamp moves forward on each call made while the
        /// network is allowed or no network is available. Example: with the last good check at
        /// t=100, a disallowed check at t=105 continues, and one at t=111 sees 11 &gt; 10 and
        /// stops.
        /// </summary>
        public bool FileScannerShouldContinue() {
            if (this.agentWorkerThread.AWTRestartRequested()) {
                return false;
            }
            if (this.agentWorkerThread.AWTStopRequested()) {
                return false;
            }

            if (this.lastShouldContinueTime == 0) {
                this.lastShouldContinueTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            }

            if (NetworkInterface.GetIsNetworkAvailable()) {
                // Only abort if we've not been on an allowed network for more than 10 seconds.
                FError error = null;
                if (!this.IsOnAllowedNetwork(ref error)) {
                    log.Debug("not on allowed network: " + error.Description);
                    double now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
                    if (now - lastShouldContinueTime > 10) {
                        log.Debug("not on allowed network and time is up");
                        FError myError = null;
                        // The network error (code -1 in this class's domain) is recorded through
                        // the normal path before the stop is requested.
                        FileScannerErrorWasAdded(error, null, ref myError);
                        this.agentWorkerThread.AWTRequestStop();
                        return false;
                    }
                } else {
                    this.lastShouldContinueTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
                }
            } else {
                this.lastShouldContinueTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            }

            return true;
        }

        public int FileScannerDelegateErrorCount() {
            return this.errors.Count;
        }

        #endregion

        #region TargetConnectionDelegate

        /// <summary>
        /// Transient errors are retried unless a stop or restart is pending; in that case the abort
        /// error tells the connection to give up.
        /// </summary>
        public bool TargetConnectionShouldRetryOnTransientError(ref FError error) {
            if (this.agentWorkerThread.AWTRestartRequested() || this.agentWorkerThread.AWTStopRequested()) {
                error = new FError(this.GetErrorDomain(), FError.ERROR_ABORT_REQUESTED, "abort requested");
                return false;
            }
            return true;
        }

        #endregion

        #region IRepoDelegate

        /// <summary>
        /// Repo head changes are passed straight to the app controller.
        /// </summary>
        public void RepoHeadBlobKeyDidChange(Repo theRepo, BlobKey theFromBlobKey, BlobKey theToBlobKey, bool rewrite) {
            this.agentAppController.RepoHeadBlobKeyDidChange(theRepo, theFromBlobKey, theToBlobKey, rewrite);
        }

        public void RepoHeadBlobKeyWasDeleted(Repo theRepo) {
            this.agentAppController.RepoHeadBlobKeyWasDeleted(theRepo);
        }

        #endregion

        #region DataTransferDelegate

        /// <summary>
        /// The byte count is ignored. Both directions only let the worker thread adjust the
        /// throttle and return its pass or fail result.
        /// </summary>
        public bool DataTransferDidUploadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error) {
            return this.agentWorkerThread.AWTDataDidTransfer(ref theHTTPThrottle, ref error);
        }

        public bool DataTransferDidDownloadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error) {
            return this.agentWorkerThread.AWTDataDidTransfer(ref theHTTPThrottle, ref error);
        }

        public void DataTransferDidFail() { }

        /// <summary>
        /// Reuses the transfer callback only to fetch the current throttle. Its result and error
        /// are discarded, and the returned throttle is null if the worker thread left it unset.
        /// </summary>
        public HTTPThrottle DataTransferDelegateHTTPThrottle() {
            HTTPThrottle throttle = null;
            FError error = null;
            this.agentWorkerThread.AWTDataDidTransfer(ref throttle, ref error);
            return throttle;
        }

        #endregion

        /// <summary>
        /// Local targets always pass. Otherwise two settings are checked in order: the selected
        /// network interfaces, then the selected wireless networks. A config read failure is logged
        /// and leaves its flag false, so that check is skipped. A failure returns false with a code
        /// -1 error that carries a user-facing message.
        /// </summary>
        public bool IsOnAllowedNetwork(ref FError error) {
            if (this.target.TargetType.Equals(TargetType.Local)) {
                return true;
            }

            FError theError = null;
            Boolean useSpecificNetInterfaces = false;
            if (!AppConfig.Shared.GetUseSpecificNetworkInterfaces(ref useSpecificNetInterfaces, ref theError)) {
                log.Error("error reading app config: " + theError.Description);
            }

            if (useSpecificNetInterfaces) {
                if (!ArqNetInterface.IsCurrentNetInterfaceSelected()) {
                    String msg = "None of the allowed network interfaces are available. See the Network settings in Selrinor's preferences.";
                    // The message names the primary interface when one can be found; otherwise it
                    // keeps the generic text.
                    var netInterfaceSet = NetInterfaceSet.NewNetInterfaceSet(ref theError);
                    if (netInterfaceSet != null) {
                        NetInterface primaryNetInterface = netInterfaceSet.GetPrimaryInterface();
                        if (primaryNetInterface != null) {
                            msg = "Selrinor is not configured to use network interface '" + primaryNetInterface.Name + "'. See the Network settings in Selrinor's preferences.";
                        }
                    }
                    error = new FError(this.GetErrorDomain(), -1, msg);
                    return false;
                }
            }

            Boolean useSpecificWirelessNetworks = false;
            if (!AppConfig.Shared.GetUseSpecificWirelessNetworks(ref useSpecificWirelessNetworks, ref theError)) {
                log.Error("error reading app config: " + theError.Description);
            }
            // This block only logs diagnostics; the decision is made below.
            if (useSpecificWirelessNetworks) {
                log.Debug("use specific wireless networks");

                var theNetInterfaceSet = NetInterfaceSet.NewNetInterfaceSet(ref theError);
                if (theNetInterfaceSet == null) {
                    log.Error("error getting NetInterfaceSet: " + theError.Description);
                } else {
                    var theNetInterface = theNetInterfaceSet.GetPrimaryInterface();
                    log.Debug("primary interface: " + (theNetInterface != null ? theNetInterface.ToString() : "null"));
                }
                log.Debug("is current wireless network selected? " + (WirelessNetwork.IsCurrentWirelessNetworkSelected() ? "yes" : "no"));
            }

            // This check fails only when wifi is active on an unselected network; when wifi is not
            // active it passes even with the wireless restriction on.
            if (useSpecificWirelessNetworks && NetInterfaceSet.IsWifiActive() && !WirelessNetwork.IsCurrentWirelessNetworkSelected()) {
                error = new FError(this.GetErrorDomain(), -1, "The current wifi network is not enabled for backups. See the Network settings in Selrinor's preferences.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records an error under the errors lock. The item path from user info is converted to a
        /// Windows path for display, falling back to the raw path when the conversion yields null.
        /// The session log line is written only while no stop or restart is pending, but the
        /// worker's error count is incremented and log4net gets the error each time.
        /// </summary>
        private void AddError(FError theError) {
            log.Debug("AddError: " + theError.ToString());
            lock (this.errors) {
                this.errors.Add(theError);

                string itemPath = theError.UserInfo.GetString("SelrinorItemPath");
                FError status = null;
                string itemPathCanonical = null;
                if (itemPath != null) {
                    itemPathCanonical = Strings.GetWindowsPath(itemPath, ref status);
                }
                if (itemPathCanonical == null) {
                    itemPathCanonical = itemPath;
                }

                if (!this.agentWorkerThread.AWTRestartRequested() && !this.agentWorkerThread.AWTStopRequested()) {
                    StringBuilder msg = new StringBuilder();
                    msg.Append("Error: ");
                    if (itemPath != null) {
                        msg.Append(itemPathCanonical);
                        msg.Append(": ");
                    }
                    msg.Append(theError.Description);
                    log.Error(msg.ToString());
                    msg.Append("\n");
                    this.FileScannerDelegateAddToLog(msg.ToString());
                }
                this.agentWorkerThread.AWTIncrementErrorCount();

                if (itemPathCanonical != null) {
                    log.Error(itemPathCanonical + ": " + theError.Description);
                } else {
                    log.Error(theError.Description);
                }
            }
        }

        /// <summary>
        /// Deletes older numbered session logs, keeping the newest ones within the two caps. Names
        /// are sorted numerically, newest first. Example: sizes of 60 MB, 50 MB and 10 MB, newest
        /// first, keep the first two (running totals 0, then 60 MB) and delete the third (running
        /// total 110 MB). A failed stat or removal stops the pass and returns false.
        /// </summary>
        private bool DeleteExcessSessionLogs(String logsDir, ref FError error) {
            var filenames = FileManager.SharedFileManager.GetContentsOfDirectory(logsDir, ref error);
            if (filenames == null) {
                return false;
            }

            // Sort by filename.
            filenames.Sort((string a, string b) => { return b.CompareTo(a); });

            var mtimes = new List<Int64>();
            foreach (String filename in filenames) {
                // Names that are not numbers are skipped and left in place.
                long mtime;
                if (Int64.TryParse(filename, out mtime)) {
                    mtimes.Add(mtime);
                }
            }

            // Sort descending by mtime
            mtimes.Sort((long a, long b) => { return b.CompareTo(a); });

            ulong totalSize = 0;
            for (int i = 0; i < mtimes.Count; i++) {
                String path = Strings.GetStringByAppendingPathComponent(logsDir, mtimes[i].ToString());

                if (totalSize > MAX_SESSION_LOGS_BYTES || i > MAX_SESSION_LOGS_FILES) {
                    log.Debug("deleting session log " + path);
                    if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error)) {
                        return false;
                    }
                } else {
                    log.Debug("keeping session log " + path);

                    Stat logStat = FileManager.SharedFileManager.GetStat(path, ref error);
                    if (logStat == null) {
                        return false;
                    }
                    totalSize += logStat.Length;
                }
            }
            return true;
        }

        #region Dispose

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The end line is written only on explicit disposal. With one error it reads "(1 error)",
        /// and with three it reads "(3 errors)".
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (this.errors.Count == 0) {
                    this.FileScannerDelegateAddToLog("Selrinor ended " + this.sessionName + " session for " + this.target.EndpointDisplayName + "/" + this.computerUUID + " ended on " + DateTime.UtcNow.ToLocalTime() + "\n");
                } else {
                    this.FileScannerDelegateAddToLog("Selrinor ended " + this.sessionName + " session for " + this.target.EndpointDisplayName + "/" + this.computerUUID + " (" + this.errors.Count + " error" + (this.errors.Count == 1 ? "" : "s") + ")" + " ended on " + DateTime.UtcNow.ToLocalTime() + "\n");
                }
            }
        }
        #endregion
    }

}
