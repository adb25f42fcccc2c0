/*
 * Validates one target's backup on a long-lived background thread, driven by requests from the
 * main thread. StartWorkOnTarget prepares the target, computer UUID and a fresh BackupFSD, records
 * setup errors into it and releases a semaphore. WorkerThreadMain wakes, loads throttle settings,
 * runs Validate, deletes cached packs and reports completion to the scheduler. While it runs, the
 * scanner and validator call the AWT and Validator methods to learn of stop and pause requests,
 * get throttle settings and push status. SendStatus notifies the controller, allowing non-urgent
 * updates only after more than a second since the last one.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Threading;
using log4net;

namespace Selrinor
{
    public class ValidationWorker : AgentWorkerThread, ValidatorDelegate, AppConfigListener
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by SendStatus and the pause check: a non-urgent status send or a schedule
        /// re-check happens only after more than this many seconds have passed.
        /// </summary>
        const double MAX_NOTIFICATION_INTERVAL_SECONDS = 1;

        /// <summary>
        /// Starts at zero with a maximum of one, so the worker blocks until the first request and
        /// at most one pending wakeup can be stored.
        /// </summary>
        Semaphore semaphore = new Semaphore(0, 1);
        AgentAppController agentAppController;
        BackupScheduler backupScheduler;
        Thread workerThread;

        // main thread
        bool validating;
        string statusMessage;
        Target nextTarget;
        string nextComputerUUID;
        /// <summary>
        /// Created per request in StartWorkOnTarget and then used, disposed and cleared by the
        /// worker thread; it collects the log text and errors for one run.
        /// </summary>
        BackupFSD backupFSD;

        // worker thread
        bool stopRequested;
        uint errorCount;
        string lastSessionLogPath;
        bool paused;
        string pauseReason;
        readonly object pauseLock = new object();
        /// <summary>
        /// Zero initially, so the first pause query after startup always evaluates the schedule.
        /// </summary>
        double lastPauseCheckTime;
        double lastNotificationDate;

        /// <summary>
        /// Guards throttleType and throttleKBPS, which the AppConfig callbacks and WorkerThreadMain
        /// write and the scanner callbacks read.
        /// </summary>
        private object appConfigValuesLock = new object();
        HTTPThrottleType throttleType;
        int throttleKBPS;

        public ValidationWorker(AgentAppController theAgentAppController, BackupScheduler theBackupScheduler)
        {
            agentAppController = theAgentAppController;
            backupScheduler = theBackupScheduler;
            // After registration the throttle callbacks at the end of the class can update
            // settings at any time, including during a run.
            AppConfig.Shared.AddListener(this);
        }

        public string GetErrorDomain()
        {
            return "ValidationWorkerErrorDomain";
        }

        // main thread only
        public bool Validating
        {
            get
            {
                return validating;
            }
            set
            {
                if (value != validating)
                {
                    validating = value;
                }
            }
        }

        public string LastSessionLogPath
        {
            get
            {
                return lastSessionLogPath;
            }
        }

        public uint ErrorCount
        {
            get
            {
                return errorCount;
            }
        }

        public string StatusMessage
        {
            get
            {
                return statusMessage;
            }
            set
            {
                string newMessage = value;
                // Once a stop is requested every new message is replaced with "Stopping", so later
                // progress text cannot overwrite it.
                if (stopRequested)
                {
                    newMessage = "Stopping";
                }
                // Only a real change sends an immediate notification; setting the same text again
                // sends nothing.
                if (!Objects.AreEqual(statusMessage, newMessage))
                {
                    statusMessage = newMessage;
                    SendStatus(true);
                }
            }
        }

        public bool Paused
        {
            get { return paused; }
            set
            {
                // Only a change is pushed. ResetPausedAndPauseReason writes the paused field
                // directly, so schedule-driven pauses do not pass through this setter.
                if (paused != value)
                {
                    paused = value;
                    SendStatus(true);
                }
            }
        }

        public string PauseReason
        {
            get { return pauseReason; }
            set { pauseReason = value; }
        }

        // main thread
        public void StartWorkerThread()
        {
            workerThread = new Thread(WorkerThreadMain);
            workerThread.IsBackground = true;
            workerThread.Name = "validation worker thread";
            workerThread.Start();
        }

        // main thread
        public void RequestStop()
        {
            stopRequested = true;

            // Going through the property makes the controller see "Stopping" right away.
            StatusMessage = "Stopping";
        }

        // main thread
        public void StartWorkOnTarget(Target theTarget)
        {
            // error1 carries the setup error into backupFSD; error2 receives any failure from
            // recording it.
            FError error1 = null;
            FError error2 = null;
            // When already validating, the running validation absorbs the request and the
            // semaphore is not released.
            if (validating)
            {
                log.Debug("already validating");
                return;
            }
            else
            {
                string computerUUID = null;
                if (theTarget != null)
                {
                    // If the lookup fails, computerUUID stays null and the request falls into the
                    // "No folders configured" branch below.
                    if (!AppConfig.Shared.GetComputerUUIDForTargetUUID(theTarget.UUID, ref computerUUID, ref error1))
                    {
                        log.Error("failed to get computer UUID for target: " + error1.Description);
                    }
                }
                nextTarget = theTarget;
                nextComputerUUID = computerUUID;
                // Per-run state is reset before the worker wakes, so a previous stop request or
                // error count does not carry over.
                stopRequested = false;
                errorCount = 0;
                backupFSD = new BackupFSD(agentAppController, this, nextTarget, nextComputerUUID, "validation");
                lastSessionLogPath = backupFSD.LogPath;
                // Setup errors are recorded in backupFSD, not returned; Validate then sees a
                // non-zero error count and skips validation, but the worker still runs so the log
                // and email are produced.
                if (nextTarget == null)
                {
                    error1 = new FError(GetErrorDomain(), -1, "No destination given for validation");
                    backupFSD.FileScannerErrorWasAdded(error1, null, ref error2);
                }
                else if (nextComputerUUID == null)
                {
                    error1 = new FError(GetErrorDomain(), -1, "No folders configured for validation");
                    backupFSD.FileScannerErrorWasAdded(error1, null, ref error2);
                }
                else
                {
                    // Cache clearing runs here on the calling thread, before the worker is woken.
                    backupFSD.FileScannerDelegateAddToLog("Clearing Arq's items cache\n");
                    if (!ClearCache(ref error1))
                    {
                        backupFSD.FileScannerErrorWasAdded(error1, null, ref error2);
                    }
                }
            }
            log.Debug("about to release semaphore");
            try
            {
                // If a wakeup is already pending, Release throws SemaphoreFullException; it is
                // ignored because the worker will still run once.
                semaphore.Release();
            }
            catch (SemaphoreFullException sfe)
            {
                log.Debug("ignoring exception: " + sfe.ToString());
            }
            log.Debug("released semaphore");
            validating = true;
        }

        // validation worker thread only
        public bool AWTFileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error)
        {
            if (stopRequested)
            {
                // Code -7 with a false return is how each AWT callback reports a stop, so the
                // scanner gets a failure at its next status, pause or transfer callback.
                error = new FError(GetErrorDomain(), -7, "abort requested");
                return false;
            }
            StatusMessage = theStatusMessage;

            // NOTE: don't try to display theCurrentDirectory in UI because it's too slow to calculate Windows paths (hits the network if it's on a network drive)

            lock (appConfigValuesLock)
            {
                // A new HTTPThrottle is built from the current settings on each call, so throttle
                // changes made during a run take effect at the next callback.
                theHTTPThrottle = new HTTPThrottle(throttleType, throttleKBPS);
            }
            return true;
        }

        public bool AWTFileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref FError error)
        {
            if (stopRequested)
            {
                error = new FError(GetErrorDomain(), -7, "abort requested");
                return false;
            }

            // Check the target's schedule to determine if validation should pause while in the time window
            if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) > lastPauseCheckTime + MAX_NOTIFICATION_INTERVAL_SECONDS)
            {
                // Example: last check at 100.0 and now 100.6 reuses the stored answer; at 101.2
                // the schedule is re-evaluated and 101.2 becomes the last check time.
                lastPauseCheckTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
                ResetPausedAndPauseReason();
            }
            isPauseRequested = Paused;
            thePauseReason = PauseReason;
            // CPU usage is always reported as 100 during validation.
            theCpuUsage = 100;
            return true;
        }

        public void AWTFileScannerWillStartBucket(string theBucketUUID, string theTargetUUID)
        {
        }

        public void AWTFileScannerDidFinishBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount)
        {
        }

        public bool AWTDataDidTransfer(ref HTTPThrottle theHTTPThrottle, ref FError error)
        {
            if (stopRequested)
            {
                error = new FError(GetErrorDomain(), -7, "abort requested");
                return false;
            }
            lock (appConfigValuesLock)
            {
                theHTTPThrottle = new HTTPThrottle(throttleType, throttleKBPS);
            }
            return true;
        }

        public void AWTIncrementErrorCount()
        {
            ++errorCount;
        }

        public bool AWTRestartRequested()
        {
            // Validation never asks the scanner to restart.
            return false;
        }

        public bool AWTStopRequested()
        {
            return stopRequested;
        }

        public void AWTRequestStop()
        {
            // Lets the scanner set the stop flag itself; the other callbacks then see it and fail.
            this.stopRequested = true;
        }

        public void ValidatorStatusDidChange(string theStatus)
        {
            this.StatusMessage = theStatus;
            // The setter already sends immediately on a change; this extra throttled call means an
            // unchanged message still reaches the controller, but only after more than a second
            // since the last send.
            this.SendStatus(false);
        }

        // validation worker thread only
        void WorkerThreadMain()
        {
            FError error = null;
            // The loop never exits; each pass handles one released request.
            for (; ; )
            {
                try
                {
                    log.Debug("waiting on semaphore");
                    semaphore.WaitOne();
                    log.Debug("semaphore was released");
                    lock (appConfigValuesLock)
                    {
                        // Throttle settings are read fresh at the start of each run, under the
                        // same lock the AppConfig callbacks use for later changes.
                        if (!AppConfig.Shared.GetSelectedThrottleType(ref throttleType, ref error))
                        {
                            log.Error("failed to read throttle type: " + error.Description);
                        }
                        if (!AppConfig.Shared.GetThrottleKBPS(ref throttleKBPS, ref error))
                        {
                            log.Error("failed to read throttle kbps: " + error.Description);
                        }
                    }
                    backupScheduler.SetLastValidateDateUtcForTarget(DateTime.UtcNow, nextTarget);
                    // The using block disposes the BackupFSD when the run ends, even on exception,
                    // and the field is then cleared.
                    using (backupFSD)
                    {
                        Validate();
                    }
                    backupFSD = null;
                }
                catch (Exception e)
                {
                    log.Error("ThreadMain caught exception: " + e);
                }
                // Placed after the try/catch, so cached packs are deleted whether validation
                // finished or threw.
                if (!DeleteCachedBlobsPacks(ref error))
                {
                    log.Error("error deleting cached blob packs: " + error.Description);
                }
                ValidationWorkerDidFinish();
                SendStatus(true);
                // Requests a one-time large object heap compaction on the next full collection,
                // which GC.Collect then forces.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();
            }
        }

        // validation worker thread only
        void ValidationWorkerDidFinish()
        {
            // Clearing Validating lets the next StartWorkOnTarget release the semaphore instead of
            // being absorbed by a finished run.
            Validating = false;
            backupFSD = null;
            backupScheduler.ValidationWorkerDidFinish();
        }

        bool ClearCache(ref FError error)
        {
            // Builds a Fark for the current target and computer; each step stops at the first
            // failure with error set.
            Fark fark = Fark.NewFark(nextTarget, nextComputerUUID, null, backupFSD, ref error);
            if (fark == null)
            {
                return false;
            }
            if (!fark.ClearItemsDBCache(ref error))
            {
                return false;
            }
            if (!fark.DeleteCachedPackFilesAndPackSetDatabases(ref error))
            {
                return false;
            }
            return true;
        }

        bool DeleteCachedBlobsPacks(ref FError error)
        {
            Fark fark = Fark.NewFark(nextTarget, nextComputerUUID, null, backupFSD, ref error);
            if (fark == null)
            {
                return false;
            }
            if (!fark.DeleteCachedBlobsPacks(ref error))
            {
                return false;
            }
            return true;
        }

        void Validate()
        {
            DateTime lastValidateDateUtc = DateTime.UtcNow;
            backupScheduler.SetLastValidateDateUtcForTarget(lastValidateDateUtc, nextTarget);
            FError fileScannerError = null;
            FError error = null;
            log.Info("starting validation of " + nextTarget);
            // Errors recorded during StartWorkOnTarget make the run skip validation entirely; the
            // email at the end is still sent.
            if (backupFSD.Errors.Count > 0)
            {
                backupFSD.FileScannerDelegateAddToLog("Errors occurred; aborting validation\n");
            }
            else
            {
                if (nextComputerUUID != null)
                {
                    this.StatusMessage = "Starting validation of " + nextTarget.EndpointDisplayName;
                    bool tried = false;
                    // Checks the allowed-network rule up to 30 times one second apart, so an
                    // unavailable network delays the run by about 30 seconds before the last error
                    // is recorded.
                    for (int i = 0; i < 30; i++)
                    {
                        tried = this.backupFSD.IsOnAllowedNetwork(ref fileScannerError);
                        if (tried)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    if (!tried)
                    {
                        backupFSD.FileScannerErrorWasAdded(fileScannerError, null, ref error);
                    }
                    else
                    {
                        Validator validator = new Validator(nextTarget, nextComputerUUID, backupFSD, this);
                        validator.Validate();
                    }
                }
                else
                {
                    fileScannerError = new FError(GetErrorDomain(), -1, "No folders configured; nothing to validate!");
                    backupFSD.FileScannerErrorWasAdded(fileScannerError, null, ref error);
                }
            }
            // send an email
            ArqMailer mailer = new ArqMailer(backupFSD.Errors.Count, nextTarget, new List<BucketBackupResult>(), backupFSD.LogPath);
            // Sent on every run, whether validation ran, aborted or failed, with an empty backup
            // result list and the current error count.
            mailer.SendEmail();
        }

        // main thread, worker thread
        void ResetPausedAndPauseReason()
        {
            lock (pauseLock)
            {
                this.pauseReason = null;
                string pauseReason;
                // Local time is compared against the schedule's hours.
                DateTime pauseTime = DateTime.Now;
                // Two window shapes: when from is less than to, e.g. 9 to 17, hours 9 through 16
                // pause; when from is greater the window wraps midnight, e.g. 22 to 6 pauses at 23
                // and at 3 but not at 10. Equal hours match neither branch and never pause.
                if (nextTarget != null && nextTarget.TargetSchedule.PauseDuringWindow && this.nextTarget.TargetSchedule.PauseFromHour < this.nextTarget.TargetSchedule.PauseToHour)
                {
                    if (pauseTime.Hour >= this.nextTarget.TargetSchedule.PauseFromHour && pauseTime.Hour < this.nextTarget.TargetSchedule.PauseToHour)
                    {
                        pauseReason = "Paused while the hour is between " + this.nextTarget.TargetSchedule.PauseFromHour + ":00 and " + this.nextTarget.TargetSchedule.PauseToHour + ":00";
                        this.pauseReason = pauseReason;
                        // The fields are set directly, so no status is sent here; the scanner
                        // learns of the change through AWTFileScannerPauseWasRequested.
                        this.paused = true;
                        return;
                    }
                }
                else if (nextTarget != null && nextTarget.TargetSchedule.PauseDuringWindow && this.nextTarget.TargetSchedule.PauseFromHour > this.nextTarget.TargetSchedule.PauseToHour)
                {
                    if (pauseTime.Hour >= this.nextTarget.TargetSchedule.PauseFromHour || pauseTime.Hour < this.nextTarget.TargetSchedule.PauseToHour)
                    {
                        pauseReason = "Paused while the hour is between " + this.nextTarget.TargetSchedule.PauseFromHour + ":00 and " + this.nextTarget.TargetSchedule.PauseToHour + ":00";
                        this.pauseReason = pauseReason;
                        this.paused = true;
                        return;
                    }
                }
                // Outside any window, or without a target or schedule window, the reason is empty
                // and the pause is lifted.
                this.pauseReason = "";
                this.paused = false;
            }
        }

        void SendStatus(bool immediate)
        {
            log.Debug("SendStatus(" + (immediate ? "true" : "false") + ")");
            // Example: with immediate false and the last send 0.4 seconds ago nothing is sent; at
            // 1.5 seconds the controller is notified and the time reset. Immediate sends also
            // reset it.
            bool send = immediate;
            double now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            if (!send)
            {
                if (now - lastNotificationDate > MAX_NOTIFICATION_INTERVAL_SECONDS)
                {
                    send = true;
                }
            }
            if (send)
            {
                agentAppController.ValidationWorkerStatusDidChange();
                lastNotificationDate = now;
            }
        }

        /// <summary>
        /// Written under the lock so a throttle built mid-run does not read the fields while they
        /// change.
        /// </summary>
        public void AppConfigSelectedThrottleTypeChanged(HTTPThrottleType theThrottleType)
        {
            lock (appConfigValuesLock)
            {
                throttleType = theThrottleType;
            }
        }
        public void AppConfigThrottleKBPSChanged(int theThrottleKBPS)
        {
            lock (appConfigValuesLock)
            {
                throttleKBPS = theThrottleKBPS;
            }
        }
        /// <summary>
        /// Validation ignores the remaining configuration changes.
        /// </summary>
        public void AppConfigCpuUsageChanged(int theCpuUsage)
        {
        }
        public void AppConfigEmailConfigChanged(EmailConfig theEmailConfig)
        {
        }
        public void AppConfigLogLevelChanged(int theLogLevel)
        {
        }
        public void AppConfigThinBackupsChanged(bool theThinBackups)
        {
        }
        public void AppConfigSaveUploadFileListsChanged(bool theSaveFileLists)
        {
        }
        public void AppConfigLicenseInfoChanged()
        {
        }

        public void AppConfigAutoUpdateChanged(bool autoUpdate) { }

        public void AppConfigUseSpecificNetworkInterfacesChanged(bool useSpecificNetworkInterfaces) { }

        public void AppConfigUseSpecificWirelessNetworksChanged(bool useSpecificWifiNetwork) { }
    }
}
