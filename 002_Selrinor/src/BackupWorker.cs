/*
 * Runs backup, budget-enforcement and unreferenced-object cleanup jobs for one target at a time on
 * a single background thread. StartWorkOnTarget or StartCleanupOnTarget takes syncLock, records
 * the target, resolves its computer UUID, sets the job flags and releases the semaphore.
 * WorkerThreadMain then wakes, snapshots the throttle and CPU settings, and runs the job inside a
 * BackupFSD session whose errors are copied into BackupErrors. While a job runs, the scanner
 * callbacks report progress through the notifying properties, and they return false with an abort
 * error once a stop or restart is requested. After each job the thread sleeps five seconds, goes
 * idle, tells the scheduler, and re-queues the same target if a restart was requested; bucket
 * saves and deletions request that restart.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

using log4net;

namespace Selrinor
{
	/*
	 * Backs up in a loop.
	 */
	public class BackupWorker : AgentWorkerThread, BucketFactoryChangeListener, AppConfigListener
	{
		static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Minimum spacing in seconds between non-immediate status notifications, and between
		/// pause-window rechecks in AWTFileScannerPauseWasRequested.
		/// </summary>
		const double MAX_NOTIFICATION_INTERVAL_SECONDS = 1;

		/// <summary>
		/// Taken by both start methods and by the worker thread's reset to idle, so a start cannot
		/// interleave with the job flags being cleared.
		/// </summary>
		readonly Object syncLock = new Object ();
		AgentAppController agentAppController;
		BackupScheduler backupScheduler;
		ValidationWorker validationWorker;

		/// <summary>
		/// Set by the start methods and cleared by the worker thread after each job; while both are
		/// false the worker thread waits on the semaphore.
		/// </summary>
		bool timeToBackUp;
		bool timeToCleanUp;
		uint errorCount;
		string statusMessage;
		string currentDirectory;
		ulong scanned;
		bool scanComplete = false;
		ulong uploaded;
		ulong totalToUpload;

		/// <summary>
		/// The job's parameters stay set after the job ends, so BackupWorkerDidFinish can report on
		/// the same target and restart it.
		/// </summary>
		Target nextTarget;
		string nextComputerUUID;
		bool enforceBudget;

		bool stopRequested;
		Thread workerThread;
		/// <summary>
		/// Maximum count 1, so it holds at most one pending wake-up; a second Release before the
		/// worker waits throws SemaphoreFullException, which the start methods swallow because the
		/// flags already carry the request.
		/// </summary>
		Semaphore semaphore = new Semaphore(0, 1);

		bool restartRequested;
		/// <summary>
		/// Seconds since the Dates reference date of the last pause-window recheck; the starting
		/// value of 0 makes the first check run at once.
		/// </summary>
		double lastPauseCheckTime = 0.0f;
		bool paused;
		string pauseReason;
		readonly Object pauseLock = new Object();

		/// <summary>
		/// Same units as lastPauseCheckTime; the starting value of 0 lets the first non-immediate
		/// SendStatus go out.
		/// </summary>
		double lastNotificationDate = 0;
		int bucketCount;
		List<BucketBackupResult> bucketBackupResults;
		BackupFSD backupFSD;

		BackupWorkerActivityType activityType;
		string lastSessionLogPath;

		List<FError> backupErrors = new List<FError>();

		/// <summary>
		/// Guards throttleType, throttleKBPS and cpuUsage, which the config listeners and the
		/// worker thread write and the scanner callbacks read from other threads.
		/// </summary>
		object appConfigValuesLock = new object();
		HTTPThrottleType throttleType;
		int throttleKBPS;
		int cpuUsage;

		public static string GetSessionLogsDir() {
			string userLibPath = UserLibrary.GetArqUserLibraryPath();
			return userLibPath + "/session_logs";
		}

		/// <summary>
		/// Registers with both shared listener lists here, so bucket and config changes reach this
		/// instance even before the worker thread starts; BackupScheduler must be set before any
		/// start method runs, because both of them call it.
		/// </summary>
		public BackupWorker(AgentAppController theAgentAppController) {
			agentAppController = theAgentAppController;
			bucketBackupResults = new List<BucketBackupResult>();
			BucketFactory.SharedFactory.AddListener (this);
			AppConfig.Shared.AddListener(this);
		}

		public BackupScheduler BackupScheduler {
			set {
				backupScheduler = value;
			}
		}
		public ValidationWorker ValidationWorker {
			set {
				validationWorker = value;
			}
		}

		public string StatusMessage {
			get {
				return statusMessage;
			}
			// While a stop is requested, any message is replaced with "Stopping"; a changed
			// message notifies immediately, and an unchanged one sends nothing.
			set {
				string newStatusMessage = value;
				if (stopRequested) {
					newStatusMessage = "Stopping";
				}
				if (!Objects.AreEqual(statusMessage, newStatusMessage)) {
					statusMessage = newStatusMessage;
					SendStatus(true);
				}
			}
		}

		public string CurrentDirectory {
			get {
				return currentDirectory;
			}
			// Notifies even when the value is unchanged, but non-immediately, so SendStatus drops
			// the call unless a second has passed since the last notification.
			set {
				currentDirectory = value;
				SendStatus(false);
			}
		}

		public ulong Scanned {
			get {
				return scanned;
			}
			// The counter setters notify only on change and only non-immediately, which limits
			// progress updates to about one per second.
			set {
				if (scanned != value) {
					scanned = value;
					SendStatus(false);
				}
			}
		}

		public bool ScanIsComplete {
			get {
				return scanComplete;
			}
			set {
				if (scanComplete != value) {
					scanComplete = value;
					SendStatus(false);
				}
			}
		}

		public ulong Uploaded {
			get {
				return uploaded;
			}
			set {
				if (uploaded != value) {
					uploaded = value;
					SendStatus(false);
				}
			}
		}

		public ulong TotalToUpload {
			get {
				return totalToUpload;
			}
			set {
				if (totalToUpload != value) {
					totalToUpload = value;
					SendStatus(false);
				}
			}
		}

		public bool Paused {
			get {
				return paused;
			}
			// Notifies immediately on change; ResetPausedAndPauseReason writes the field directly,
			// so a pause it computes sends no notification.
			set {
				if (paused != value) {
					paused = value;
					SendStatus(true);
				}
			}
		}
		public string PauseReason {
			get {
				return pauseReason;
			}
			set {
				pauseReason = value;
			}
		}

		public BackupWorkerActivityType ActivityType {
			get {
				return activityType;
			}
		}
		public string LastSessionLogPath {
			get {
				return lastSessionLogPath;
			}
		}

		/// <summary>
		/// Returns the same list instance that each job clears and refills, so callers see its
		/// contents change over time.
		/// </summary>
		public List<FError> BackupErrors {
			get {
				return backupErrors;
			}
		}

		#region WorkerThread

		public string GetErrorDomain() {
			return "BackupWorkerErrorDomain";
		}

		/// <summary>
		/// Nothing consumes the semaphore until this thread runs; because it is a background
		/// thread, it does not keep the process alive on exit.
		/// </summary>
		public void StartWorkerThread() {
			workerThread = new Thread (new ThreadStart (this.WorkerThreadMain));
			workerThread.IsBackground = true;
			workerThread.Name = "backup worker thread";
			workerThread.Start ();
		}

		/// <summary>
		/// Starts a backup of the target, optionally followed by budget enforcement. It returns
		/// false with an error if a job is already running, unless it is a paused backup of the same
		/// target, or if the target has no computer UUID.
		/// </summary>
		public bool StartWorkOnTarget(Target theTarget, bool doEnforceBudget, ref FError error) {
			lock (syncLock) {
				// Recomputes the pause state from the current nextTarget's schedule before the
				// idle check, so Paused reflects the job that is already running.
				ResetPausedAndPauseReason();
				if (activityType != BackupWorkerActivityType.kBackupWorkerActivityIdle) {
					// If the running job is paused, clearing the resume date lifts the pause. A
					// request for the same target is then served by the resumed backup; any other
					// request is refused.
					if (Paused) {
						PauseConfig.SharedPauseConfig.SetResumeDate(DateTime.MinValue.ToUniversalTime());
						if (!timeToCleanUp && nextTarget != null && nextTarget.UUID == theTarget.UUID) {
							return true;
						}
					}
					if (timeToCleanUp) {
						error = new FError(GetErrorDomain(), -1, "Already removing unreferenced objects at " + nextTarget.ToString());
						return false;
					}
					error = new FError(GetErrorDomain(), -1, "Already backing up to " + nextTarget.ToString());
					return false;
				}

				if (log.IsDebugEnabled) log.Debug("startWorkOnTarget:" + theTarget + " enforceBudget:" + (doEnforceBudget ? "true" : "false"));
				backupErrors.Clear();
				nextTarget = theTarget;
				nextComputerUUID = null;
				// If the lookup fails, the method returns false and the worker stays idle, but
				// nextTarget has already been replaced.
				if (!AppConfig.Shared.GetComputerUUIDForTargetUUID(nextTarget.UUID, ref nextComputerUUID, ref error)) {
					return false;
				}
				enforceBudget = doEnforceBudget;
				timeToBackUp = true;
				timeToCleanUp = false;
				// These go through the properties, so each reset may send a status notification.
				Scanned = 0UL;
				ScanIsComplete = false;
				Uploaded = 0UL;
				TotalToUpload = 0UL;
				// Written to the field, so the starting message does not notify by itself.
				statusMessage = "Starting backup";
				activityType = BackupWorkerActivityType.kBackupWorkerActivityBackup;
				errorCount = 0;
				restartRequested = false;
				stopRequested = false;
				// The scheduler is told before the semaphore release, so it hears of the job
				// before the worker thread can wake.
				backupScheduler.BackupWorkerWillStart();
				if (log.IsDebugEnabled) log.Debug("about to release semaphore");
				try {
					semaphore.Release();
				} catch (SemaphoreFullException e) {
					if (log.IsDebugEnabled) log.Debug("ignoring exception: " + e.ToString());
				}
				if (log.IsDebugEnabled) log.Debug("released semaphore");
				// Cleared while the lock is still held; AWTFileScannerDidFinishBucket adds this
				// job's results as buckets finish.
				bucketBackupResults.Clear();
			}
			return true;
		}

		/// <summary>
		/// Follows the same start sequence as StartWorkOnTarget, but for unreferenced-object
		/// removal with budget enforcement off; unlike StartWorkOnTarget, it refuses while any job
		/// is running, even a paused backup of the same target.
		/// </summary>
		public bool StartCleanupOnTarget(Target theTarget, ref FError error) {
			lock (syncLock) {
				ResetPausedAndPauseReason();
				if (activityType != BackupWorkerActivityType.kBackupWorkerActivityIdle) {
					if (timeToCleanUp) {
						error = new FError(GetErrorDomain(), -1, "Already removing unreferenced objects at " + nextTarget.ToString());
						return false;
					}
					error = new FError(GetErrorDomain(), -1, "Already backing up to " + nextTarget.ToString());
					return false;
				}
				// Reached only when idle; clearing the resume date keeps a leftover pause from
				// holding up the cleanup.
				if (Paused) {
					PauseConfig.SharedPauseConfig.SetResumeDate(DateTime.MinValue.ToUniversalTime());
				}

				nextTarget = theTarget;
				nextComputerUUID = null;
				if (!AppConfig.Shared.GetComputerUUIDForTargetUUID(nextTarget.UUID, ref nextComputerUUID, ref error)) {
					return false;
				}
				enforceBudget = false;
				timeToBackUp = false;
				timeToCleanUp = true;
				Scanned = 0UL;
				ScanIsComplete = false;
				Uploaded = 0UL;
				TotalToUpload = 0UL;
				statusMessage = "Removing unreferenced objects at " + theTarget.EndpointDisplayName;
				activityType = BackupWorkerActivityType.kBackupWorkerActivityObjectCleanup;
				errorCount = 0;
				restartRequested = false;
				stopRequested = false;
				backupScheduler.BackupWorkerWillStart();
				if (log.IsDebugEnabled) log.Debug("about to release semaphore");
				try {
					semaphore.Release();
				} catch (SemaphoreFullException e) {
					if (log.IsDebugEnabled) log.Debug("ignoring exception: " + e.ToString());
				}
				if (log.IsDebugEnabled) log.Debug("released semaphore");
				bucketBackupResults.Clear();
			}
			return true;
		}
		/// <summary>
		/// Only sets a flag: the next scanner callback aborts the job, and BackupWorkerDidFinish
		/// starts it again with the same target and enforceBudget value.
		/// </summary>
		public void RequestRestart() {
			restartRequested = true;
		}
		/// <summary>
		/// Callbacks abort with ERROR_ABORT_REQUESTED once they see the flag; the flag is cleared
		/// only when the next job starts.
		/// </summary>
		public void RequestStop() {
			stopRequested = true;
			StatusMessage = "Stopping";
		}

		#endregion	// WorkerThread

		#region BucketFactoryChangeListener
		/// <summary>
		/// A saved or deleted bucket aborts the running job so that it reruns; when the worker is
		/// idle, the flag is cleared by the next start.
		/// </summary>
		public void BucketWasDeleted(Bucket theBucket) {
			RequestRestart();
		}
		public void BucketWasSaved(Bucket theBucket) {
			RequestRestart();
		}
		#endregion

		#region AWTFileScannerDelegate

		/// <summary>
		/// Returns false to make the scanner abort when a restart or stop is pending; otherwise it
		/// copies progress into the properties and hands back a throttle built from the current
		/// config values.
		/// </summary>
		public bool AWTFileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error) {
			if (restartRequested || stopRequested) {
				error = new FError(GetErrorDomain(), FError.ERROR_ABORT_REQUESTED, "abort requested");
				return false;
			}

			StatusMessage = theStatusMessage;
			CurrentDirectory = theCurrentDirectory;
			Scanned = theScanned;
			// Written to the field, so a change in scan completion alone sends no notification.
			scanComplete = isScanComplete;
			Uploaded = theUploaded;
			TotalToUpload = theTotalToUpload;
			lock (appConfigValuesLock) {
				theHTTPThrottle = new HTTPThrottle(throttleType, throttleKBPS);
			}

			return true;
		}

		public bool AWTFileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref FError error) {
			if (restartRequested || stopRequested) {
				error = new FError(GetErrorDomain(), FError.ERROR_ABORT_REQUESTED, "abort requested");
				return false;
			}

			// only set this once every second
			if (Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow) > lastPauseCheckTime + MAX_NOTIFICATION_INTERVAL_SECONDS) {
				lastPauseCheckTime = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
				ResetPausedAndPauseReason ();
			}

			isPauseRequested = Paused;
			thePauseReason = PauseReason;
			lock (appConfigValuesLock) {
				theCpuUsage = cpuUsage;
			}
			return true;

		}

		public void AWTFileScannerWillStartBucket(string theBucketUUID, string theTargetUUID) {
		}
		/// <summary>
		/// Adds one result per finished bucket; the list feeds the email sent after the job and is
		/// cleared by the next start.
		/// </summary>
		public void AWTFileScannerDidFinishBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount) {
			BucketBackupResult result = new BucketBackupResult(theBucket, theStartDateUtc, theEndDateUtc, theScanned, theUploaded, theErrorCount);
			bucketBackupResults.Add(result);
		}

		/// <summary>
		/// Runs the same abort check as the status callback, so transfers can stop mid-upload and
		/// pick up throttle changes between callbacks.
		/// </summary>
		public bool AWTDataDidTransfer(ref HTTPThrottle theHTTPThrottle, ref FError error) {
			if (restartRequested || stopRequested) {
				error = new FError(GetErrorDomain(), FError.ERROR_ABORT_REQUESTED, "abort requested");
				return false;
			}

			lock (appConfigValuesLock) {
				theHTTPThrottle = new HTTPThrottle(throttleType, throttleKBPS);
			}

			return true;
		}
		public void AWTIncrementErrorCount() {
			errorCount++;
		}
		public bool AWTRestartRequested() {
			return restartRequested;
		}
		public bool AWTStopRequested() {
			return stopRequested;
		}
		/// <summary>
		/// Unlike RequestStop, this leaves the status message unchanged.
		/// </summary>
		public void AWTRequestStop() {
			stopRequested = true;
		}
		#endregion

		#region private
		
		/// <summary>
		/// Immediate calls always notify; other calls notify only if more than one second has
		/// passed. For example, with the last notification at 50.0, a call at 50.4 is dropped and a
		/// call at 51.2 is sent. Every sent notification moves lastNotificationDate.
		/// </summary>
		void SendStatus(bool immediate) {
			if (log.IsDebugEnabled) log.Debug ("SendStatus(" + (immediate ? "true" : "false") + ")");
			bool immed = immediate;

			double now = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			if (!immed && now - lastNotificationDate > MAX_NOTIFICATION_INTERVAL_SECONDS) {
				immed = true;
			}

			if (immed) {
				agentAppController.BackupWorkerStatusDidChange();
				lastNotificationDate = now;
			}
		}


		/// <summary>
		/// Loops forever: it waits for a job and runs it, and then always performs the idle
		/// transition, even after an exception.
		/// </summary>
		void WorkerThreadMain() {
			while (true) {
				try {
					// The flags are checked before waiting. If a start set them before the thread
					// reached WaitOne, the wait is skipped, and a leftover semaphore count is
					// consumed by a later wait, which loops again while the flags are false.
					while (!timeToBackUp && !timeToCleanUp) {
						if (log.IsDebugEnabled) log.Debug ("waiting on semaphore");
						semaphore.WaitOne ();
						if (log.IsDebugEnabled) log.Debug ("semaphore was released");
					}
					// Cleared here so that a restart requested before the job began does not abort
					// it.
					restartRequested = false;
					backupErrors.Clear();

					// Get current config within throttle lock.
					lock (appConfigValuesLock) {
						// A failed read is logged, and the job goes on with whatever value the
						// field then holds.
						FError configError = null;
						if (!AppConfig.Shared.GetSelectedThrottleType(ref throttleType, ref configError)) {
							log.Error("failed to read throttle type: " + configError.Description);
						}
						if (!AppConfig.Shared.GetThrottleKBPS(ref throttleKBPS, ref configError)) {
							log.Error("failed to read throttle kbps: " + configError.Description);
						}
						if (!AppConfig.Shared.GetCpuUsage(ref cpuUsage, ref configError)) {
							log.Error("failed to read cpu usage: " + configError.Description);
						}
					}

					if (timeToCleanUp) {
						activityType = BackupWorkerActivityType.kBackupWorkerActivityObjectCleanup;

						// LogPath is captured before the using block, so LastSessionLogPath still
						// holds it after the session is disposed.
						backupFSD = new BackupFSD(agentAppController, this, nextTarget, nextComputerUUID, "object cleanup");
						lastSessionLogPath = backupFSD.LogPath;
						// Errors are copied from the session inside the block, before disposal;
						// the using statement disposes the session even if the job throws.
						using (BackupFSD bfsd = backupFSD) {
							RemoveUnreferencedObjects();
							backupErrors.Clear();
							backupErrors.AddRange(bfsd.Errors);
						}
						backupFSD = null;
					} else {
						// Recomputes the pause state for the new target before the backup starts.
						ResetPausedAndPauseReason ();
						activityType = BackupWorkerActivityType.kBackupWorkerActivityBackup;

						backupFSD = new BackupFSD(agentAppController, this, nextTarget, nextComputerUUID, "backup");

						lastSessionLogPath = backupFSD.LogPath;
						using (BackupFSD bfsd = backupFSD) {
							BackUp();
							backupErrors.Clear();
							backupErrors.AddRange(bfsd.Errors);
						}
						backupFSD = null;

						// Enforcement runs after the backup in its own session, so BackupErrors
						// ends up holding only the enforcement errors; the last enforce date is
						// recorded before enforcement runs, whatever its outcome.
						if (enforceBudget) {
							backupScheduler.SetLastEnforceDateUtcForTarget (DateTime.UtcNow, nextTarget);

							activityType = BackupWorkerActivityType.kBackupWorkerActivityBudgetEnforcement;

							backupFSD = new BackupFSD(agentAppController, this, nextTarget, nextComputerUUID, "budget enforcement");
							lastSessionLogPath = backupFSD.LogPath;
							using (BackupFSD bfsd = backupFSD) {
								EnforceBudget();
								backupErrors.Clear();
								backupErrors.AddRange(bfsd.Errors);
							}
							backupFSD = null;
						}
					}
				} catch (Exception e) {
					log.Error("ThreadMain caught exception: " + e);
				}
				// During this pause activityType is still non-idle, so start requests are refused,
				// except a request for the same target while paused.
				Thread.Sleep (5000);
				lock (syncLock) {
					timeToBackUp = false;
					timeToCleanUp = false;
					activityType = BackupWorkerActivityType.kBackupWorkerActivityIdle;
				}
				// Called after syncLock is released, so a restart started from
				// BackupWorkerDidFinish can take the lock.
				BackupWorkerDidFinish ();
				SendStatus (true);
				// Sets the large object heap to be compacted on the next collection, then forces
				// that collection.
				System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
				GC.Collect ();
			}
		}

		/// <summary>
		/// Restarts through StartWorkOnTarget with the same target and enforceBudget, so a
		/// restarted cleanup job runs as a backup.
		/// </summary>
		void BackupWorkerDidFinish() {
			ResetPausedAndPauseReason ();

			backupScheduler.BackupWorkerDidFinish (this, nextTarget);

			if (restartRequested) {
				FError error = null;
				if (!StartWorkOnTarget (nextTarget, enforceBudget, ref error)) {
					log.Error("failed to restart: " + error);
				}
			}
		}

		/// <summary>
		/// A failed commit is recorded as a session error rather than thrown; the email is skipped
		/// when a restart is pending, and the finish date is always recorded.
		/// </summary>
		void BackUp() {
			FError error = null;

			log.Info ("starting backup of " + nextTarget);

			ResetProgressAndTotal ();
			if (nextComputerUUID != null) {
				StatusMessage = "Starting backup to " + nextTarget.EndpointDisplayName;

				if (!this.Commit (ref error)) {
					if (error == null) {
						error = new FError(GetErrorDomain(), -1, "unknown backup error");
					}
					FError addError = null;
					backupFSD.FileScannerErrorWasAdded(error, null, ref addError);
				}
			} else {
				error = new FError(GetErrorDomain(), -1, "No folders configured; nothing to back up!");
				FError addError = null;
				backupFSD.FileScannerErrorWasAdded(error, null, ref addError);
			}

			if (!restartRequested) {
				ArqMailer arqMailer = new ArqMailer(backupFSD.Errors.Count, nextTarget, bucketBackupResults, backupFSD.LogPath);
				arqMailer.SendEmail ();
			}
			backupScheduler.SetLastBackupFinishDateUtcForTarget (DateTime.UtcNow, nextTarget);
		}

		/// <summary>
		/// Enforces the budget only if every bucket's head commit loads and is complete; the first
		/// failing bucket stops the check and adds one error.
		/// </summary>
		void EnforceBudget() {
			if (nextComputerUUID == null) {
				log.Info ("no computerUUID for " + nextTarget);
				return;
			}

			FError error = null;
			FError addError = null;

			BackupParamSet bps = GetBackupParamSet(ref error);
			if (bps == null) {
				backupFSD.FileScannerErrorWasAdded(error, null, ref addError);
				return;
			}

			List<Bucket> buckets = BucketFactory.SharedFactory.GetBuckets(nextTarget, bps.ComputerUUID, backupFSD, ref error);
			if (buckets == null) {
				backupFSD.FileScannerErrorWasAdded(error, null, ref addError);
				return;
			}
			bucketCount = buckets.Count;

			bool allRepoHeadsComplete = true;

			foreach (Bucket bu in buckets) {
				// Check to see if all heads are complete.
				// If they are not then don't do this budget enforcement just yet!
				using (Repo repo = Repo.NewRepo(bu, backupFSD, backupFSD, null, ref error)) {
					if (repo == null) {
						log.Error("failed to create Repo: " + error);
						backupFSD.FileScannerErrorWasAdded (error, null, ref addError);
						allRepoHeadsComplete = false;
						break;
					}
					BlobKey headBlobKey = repo.GetHeadBlobKey(ref error);
					if (headBlobKey == null) {
						log.Error("failed to load head BlobKey for " + bu.BucketName + ": " + error);
						backupFSD.FileScannerErrorWasAdded (error, null, ref addError);
						allRepoHeadsComplete = false;
						break;
					}
					Commit head = repo.GetCommit(headBlobKey, ref error);
					if (head == null) {
						log.Error("failed to load head for " + bu.BucketName + ": " + error);
						backupFSD.FileScannerErrorWasAdded (error, null, ref addError);
						allRepoHeadsComplete = false;
						break;
					}
					if (!head.IsComplete) {
						log.Error("commit for " + bu.BucketName + " is incomplete");
						error = new FError (GetErrorDomain(), -1, "latest backup record for " + bu.BucketName + " is incomplete");
						backupFSD.FileScannerErrorWasAdded (error, null, ref addError);
						allRepoHeadsComplete = false;
						break;
					}
				}
			}

			// Enforcement is also skipped when a restart or stop arrives during the head checks;
			// the session log then notes the skip.
			if (allRepoHeadsComplete && !restartRequested && !stopRequested) {
				ResetProgressAndTotal ();
				if (nextComputerUUID == null) {
					log.Warn ("no computerUUID for " + nextTarget);
				} else {
					log.Info ("starting budget enforcement of " + nextTarget);

					bool enforced = Enforce (ref error);
					log.Info ("finished enforcement of " + nextTarget);
					if (!enforced) {
						backupFSD.FileScannerErrorWasAdded (error, null, ref addError);
					}
				}
			} else {
				backupFSD.FileScannerDelegateAddToLog ("Skipping budget enforcement\n");
			}

			if (!restartRequested) {
				ArqMailer arqMailer = new ArqMailer(backupFSD.Errors.Count, nextTarget, bucketBackupResults, backupFSD.LogPath);
				arqMailer.SendEmail ();
			}
		}

		/// <summary>
		/// Fails early with a session error if the parameter set cannot be built; the overload that
		/// takes an error builds the set again before removing anything.
		/// </summary>
		void RemoveUnreferencedObjects() {
			if (nextComputerUUID == null) {
				log.Info ("no computerUUID for " + nextTarget);
				return;
			}

			FError error = null;
			FError addError = null;

			BackupParamSet bps = GetBackupParamSet(ref error);
			if (bps == null) {
				backupFSD.FileScannerErrorWasAdded(error, null, ref addError);
				return;
			}

			if (!RemoveUnreferencedObjects(ref error)) {
				backupFSD.FileScannerErrorWasAdded(error, null, ref addError);
			}
			if (!restartRequested) {
				ArqMailer arqMailer = new ArqMailer(backupFSD.Errors.Count, nextTarget, bucketBackupResults, backupFSD.LogPath);
				arqMailer.SendEmail ();
			}
		}
		/// <summary>
		/// Returns null, with the error from the first step that fails: secret, computer UUID,
		/// encryptor, encryption password, thin-backups setting, then save-upload-lists setting.
		/// The computer UUID is looked up again here instead of taking nextComputerUUID.
		/// </summary>
		BackupParamSet GetBackupParamSet(ref FError error) {
			if (nextTarget.GetSecret (ref error) == null) {
				return null;
			}
			string computerUUID = null;
			if (!AppConfig.Shared.GetComputerUUIDForTargetUUID(nextTarget.UUID, ref computerUUID, ref error)) {
				return null;
			}

			if (ObjectEncryptor.NewObjectEncryptor(nextTarget, computerUUID, backupFSD, ref error) == null) {
				return null;
			}
			if (log.IsDebugEnabled) log.Debug("newBackupParamset: nextTarget=" + nextTarget + " endpoint=" + nextTarget.Endpoint + " path=" + Uris.GetPath(nextTarget.Endpoint));
			if (nextTarget.GetEncryptionPasswordForComputerUUID(computerUUID, ref error) == null) {
				return null;
			}

			BackupParamSet result = new BackupParamSet(nextTarget, computerUUID);
			bool thinBackups = false;
			bool saveUploadItemsToLog = false;
			if (!AppConfig.Shared.GetThinBackups(ref thinBackups, ref error)) {
				return null;
			}
			result.ThinBackups = thinBackups;
			if (!AppConfig.Shared.GetSaveUploadFileLists(ref saveUploadItemsToLog, ref error)) {
				return null;
			}
			result.SaveUploadItemsToLog = saveUploadItemsToLog;
			return result;
		}

		/// <summary>
		/// Works in local-time hours. For example, with a window from 22 to 6, hours 23 and 3 are
		/// paused and hour 6 is not; equal from and to hours match neither case. When not paused,
		/// pauseReason ends as "".
		/// </summary>
		void ResetPausedAndPauseReason() {
			lock (pauseLock) {
				pauseReason = null;

				DateTime now = DateTime.Now;

				// normal case: e.g. from hour=2 until hour=6 (this day)
				if (nextTarget != null && nextTarget.TargetSchedule.PauseDuringWindow &&
				    nextTarget.TargetSchedule.PauseFromHour < nextTarget.TargetSchedule.PauseToHour &&
				    now.Hour >= nextTarget.TargetSchedule.PauseFromHour && now.Hour < nextTarget.TargetSchedule.PauseToHour) {
					pauseReason = "Paused while the hour is between "
						+ nextTarget.TargetSchedule.PauseFromHour + ":00"
						+ " and "
						+ nextTarget.TargetSchedule.PauseToHour + ":00";
					paused = true;
					return;
				}
			
				// wrapped case: e.g. from hour=16 until hour=6 (next day)
				if (nextTarget != null && nextTarget.TargetSchedule.PauseDuringWindow &&
				    nextTarget.TargetSchedule.PauseFromHour > nextTarget.TargetSchedule.PauseToHour &&
				    (now.Hour >= nextTarget.TargetSchedule.PauseFromHour || now.Hour < nextTarget.TargetSchedule.PauseToHour) ) {
					pauseReason = "Paused while the hour is between "
						+ nextTarget.TargetSchedule.PauseFromHour + ":00"
						+ " and "
						+ nextTarget.TargetSchedule.PauseToHour + ":00";
					paused = true;
					return;
				}

				pauseReason = "";
				paused = false;
			}
		}
		/// <summary>
		/// An unlicensed install with trial seconds remaining passes the license check. The network
		/// check retries up to 30 times one second apart, then fails with the error from the last
		/// try.
		/// </summary>
		bool Commit(ref FError error) {
			try {

				BackupParamSet bps = GetBackupParamSet(ref error);
				if (bps == null) {
					return false;
				}

				bool isLicensed = false;
				uint secondsRemaining = 0;
				bool isTrial = false;
				if (!AppConfig.Shared.IsLicensed(ref isLicensed, ref isTrial, ref secondsRemaining, ref error)) {
					return false;
				}
				if (!isLicensed && secondsRemaining == 0) {
					error = new FError(GetErrorDomain(), -5, "Not licensed");
					return false;
				}

				bool isOnAllowedNetwork = false;
				for (int i = 0; i < 30; i++) {
					isOnAllowedNetwork = backupFSD.IsOnAllowedNetwork(ref error);
					if (isOnAllowedNetwork) {
						break;
					}
					System.Threading.Thread.Sleep(1000);
				}
				if (!isOnAllowedNetwork) {
					return false;
				}

				Committer committer = new Committer(bps, backupFSD);
				return committer.Commit(ref error);
			} catch (Exception e) {
				if (log.IsDebugEnabled) log.Debug("exception in Commit: " + e.ToString());
				error = new FError(GetErrorDomain(), -1, e.Message);
				return false;
			}
		}
		/// <summary>
		/// Writes the fields directly, so the reset sends no notification.
		/// </summary>
		void ResetProgressAndTotal() {
			scanned = 0;
			scanComplete = false;
			uploaded = 0;
			totalToUpload = 0;
		}
		/// <summary>
		/// For a local target, the destination path must exist before a parameter set is built or
		/// enforcement runs; exceptions become an error return.
		/// </summary>
		bool Enforce(ref FError error) {
			try {
				if (nextTarget.TargetType == TargetType.Local) {
					if (!FileManager.SharedFileManager.ItemExistsAtPath(Uris.GetPath(nextTarget.Endpoint))) {
						error = new FError(GetErrorDomain(), -1, "Destination " + Uris.GetPath(nextTarget.Endpoint) + " does not exist");
						return false;
					}
				}

				BackupParamSet bps = GetBackupParamSet(ref error);
				if (bps == null) {
					return false;
				}
				Committer committer = new Committer(bps, backupFSD);
				return committer.Enforce(ref error);
			} catch (Exception e) {
				log.Error("enforce exception: " + e.Message);
				if (log.IsDebugEnabled) log.Debug("BackupWorker.Enforce exception: " + e.ToString());
				if (log.IsDebugEnabled) log.Debug("BackupWorker.Enforce exception stack trace: " + e.StackTrace);
				error = new FError(GetErrorDomain(), -1, e.Message);
				return false;
			}
		}
		/// <summary>
		/// Applies the same destination and parameter checks as Enforce, then runs the committer's
		/// removal; exceptions become an error return.
		/// </summary>
		bool RemoveUnreferencedObjects(ref FError error) {
			try {
				if (nextTarget.TargetType == TargetType.Local) {
					if (!FileManager.SharedFileManager.ItemExistsAtPath(Uris.GetPath(nextTarget.Endpoint))) {
						error = new FError(GetErrorDomain(), -1, "Destination " + Uris.GetPath(nextTarget.Endpoint) + " does not exist");
						return false;
					}
				}
				BackupParamSet bps = GetBackupParamSet(ref error);
				if (bps == null) {
					return false;
				}
				Committer committer = new Committer(bps, backupFSD);
				return committer.RemoveUnreferencedObjects(ref error);
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, e.Message);
				return false;
			}
		}

		#endregion	// private

		#region AppConfigListener implementation
		/// <summary>
		/// Updates are taken under the lock and apply from the next callback, because each callback
		/// builds a new throttle or reads cpuUsage afresh.
		/// </summary>
		public void AppConfigSelectedThrottleTypeChanged(HTTPThrottleType theThrottleType) {
			lock (appConfigValuesLock) {
				throttleType = theThrottleType;
			}
		}
		public void AppConfigThrottleKBPSChanged(int theThrottleKBPS) {
			lock (appConfigValuesLock) {
				throttleKBPS = theThrottleKBPS;
			}
		}
		public void AppConfigCpuUsageChanged(int theCpuUsage) {
			lock (appConfigValuesLock) {
				cpuUsage = theCpuUsage;
			}
		}
		public void AppConfigEmailConfigChanged(EmailConfig theEmailConfig) {
			// nothing to do
		}
		public void AppConfigLogLevelChanged(int theLogLevel) {
			// nothing to do
		}
		public void AppConfigThinBackupsChanged(bool theThinBackups) {
			// nothing to do
		}
		public void AppConfigSaveUploadFileListsChanged(bool theSaveFileLists) {
			// nothing to do
		}
		public void AppConfigLicenseInfoChanged ()
		{
			// nothing to do
		}
		public void AppConfigAutoUpdateChanged (bool autoUpdate)
		{
		}
		public void AppConfigUseSpecificNetworkInterfacesChanged(bool useSpecificNetworkInterfaces) {
			// nothing to do
		}
		public void AppConfigUseSpecificWirelessNetworksChanged(bool useSpecificWifiNetwork) {
			// nothing to do
		}
		#endregion
	}
}
