/*
 * Decides when each backup target next runs and starts the work. It keeps its own target list in
 * step with TargetFactory callbacks, and a Lasts store of per-target finish, enforcement and
 * validation dates. ResetTimer recomputes the earliest next backup across targets and either
 * starts BackupWorker on it at once or arms a timer, capped at 300 seconds, that calls ResetTimer
 * again. The BackupWorker and ValidationWorker setters must be called before
 * ApplicationDidFinishLaunching or any Now method, since those paths call into them directly.
 * While a run is under way no timer is armed; the finish callbacks reset it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using log4net;

namespace Selrinor {
    public class BackupScheduler : TargetFactoryChangeListener {
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set to the most recently constructed instance.
        /// </summary>
        private static BackupScheduler theBackupScheduler = null;

        /// <summary>
        /// Longest timer interval, so schedules are re-read at least every five minutes even when
        /// the next backup is far off.
        /// </summary>
        private static int MAX_TIMER_SECONDS = 300;

        private AgentAppController agentAppController;
        private Lasts lasts;
        /// <summary>
        /// Latest backup finish across targets, exposed as LastBackupDateUtc. It holds the earliest
        /// date until ApplicationDidFinishLaunching or a recorded finish sets it.
        /// </summary>
        private DateTime lastBackupFinishDateUtc = DateTime.MinValue.ToUniversalTime();
        /// <summary>
        /// Earliest next backup across targets, set by each scheduling pass.
        /// </summary>
        private DateTime nextBackupStartDateUtc = DateTime.MaxValue.ToUniversalTime();
        private System.Timers.Timer timer;
        /// <summary>
        /// Serializes ResetTimer, which can be entered at the same time from timer threads and from
        /// worker and factory callbacks.
        /// </summary>
        private object timerLock = new object();
        private String statusMessage;
        private BackupWorker backupWorker;
        private ValidationWorker validationWorker;
        List<Target> sortedTargets = new List<Target>();

        public BackupScheduler(AgentAppController theAgentAppController) {
            theBackupScheduler = this;
            this.agentAppController = theAgentAppController;
            this.lasts = new Lasts();

            // Don't register thisself with TargetFactory as a change listener because it sends messages to BackupWorker
            // and BackupWorker sends messages to us.
            List<Target> allTargets = TargetFactory.SharedTargetFactory.GetSortedTargets();
            this.sortedTargets.AddRange(allTargets);
        }

        public string GetErrorDomain() {
            return "BackupSchedulerErrorDomain";
        }

        public BackupWorker BackupWorker {
            set {
                this.backupWorker = value;
            }
        }

        public ValidationWorker ValidationWorker {
            set {
                this.validationWorker = value;
            }
        }

        public String StatusMessage {
            get {
                return this.statusMessage;
            }
            set {
                if (this.statusMessage == null || !this.statusMessage.Equals(value)) {
                    this.statusMessage = value;
                }
            }
        }

        public DateTime LastBackupDateUtc {
            get {
                return this.lastBackupFinishDateUtc;
            }
        }

        public DateTime NextBackupDateUtc {
            get {
                return this.nextBackupStartDateUtc;
            }
        }

        /// <summary>
        /// Looks the target up by UUID in the local list; an unknown UUID is only logged. Any
        /// pending timer is dropped first, so the scheduled check does not fire while this run is
        /// under way.
        /// </summary>
        public void BackUpNow(String theTargetUUID, Boolean enforceBudget) {
            log.Debug("BackUpNow: " + theTargetUUID);
            Target target = null;
            foreach (Target theTarget in this.sortedTargets) {
                if (theTarget.UUID.Equals(theTargetUUID)) {
                    target = theTarget;
                    break;
                }
            }
            if (target == null) {
                log.Error("target " + theTargetUUID + " not found!");
                return;
            }

            if (this.timer != null) {
                this.timer.Stop();
                this.timer = null;
            }

            FError error = null;
            if (!backupWorker.StartWorkOnTarget(target, enforceBudget, ref error)) {
                log.Error("failed to start work: " + error);
            }

            // Next time the work is finished, or if the work is aborted due to a restart request or what-have-you, the state change listener will reset the timer.
        }

        /// <summary>
        /// Uses the same lookup as BackUpNow, but reports failures to the caller: an unknown
        /// target, or a worker that is not idle, returns false with a code -1 error.
        /// </summary>
        public bool ValidateNow(String theTargetUUID, ref FError error) {
            log.Debug("ValidateNow: " + theTargetUUID);
            Target target = null;
            foreach (Target theTarget in this.sortedTargets) {
                if (theTarget.UUID.Equals(theTargetUUID)) {
                    target = theTarget;
                    break;
                }
            }
            if (target == null) {
                log.Error("target " + theTargetUUID + " not found!");
                error = new FError(GetErrorDomain(), -1, "target " + theTargetUUID + " not found");
                return false;
            }

            if (!backupWorker.ActivityType.Equals(BackupWorkerActivityType.kBackupWorkerActivityIdle)) {
                string activityName = "other activity";
                // Activity types not listed here are described as "other activity".
                switch (backupWorker.ActivityType) {
                    case BackupWorkerActivityType.kBackupWorkerActivityBackup:
                        activityName = "backup";
                        break;
                    case BackupWorkerActivityType.kBackupWorkerActivityBudgetEnforcement:
                        activityName = "budget enforcement";
                        break;
                    case BackupWorkerActivityType.kBackupWorkerActivityObjectCleanup:
                        activityName = "object cleanup";
                        break;
                }
                error = new FError(GetErrorDomain(), -1, "Cannot start validation while " + activityName + " is in progress");
                return false;
            }

            if (this.timer != null) {
                this.timer.Stop();
                this.timer = null;
            }

            this.validationWorker.StartWorkOnTarget(target);

            // Next time the work is finished, or if the work is aborted due to a restart request or what-have-you, the state change listener will reset the timer.

            return true;
        }

        /// <summary>
        /// Starts unreferenced-object cleanup through BackupWorker; failures, including an unknown
        /// target, are only logged.
        /// </summary>
        public void RemoveUnreferencedObjectsNow(String theTargetUUID) {
            log.Debug("RemoveUnreferencedObjectsNow: " + theTargetUUID);
            Target target = null;
            foreach (Target theTarget in this.sortedTargets) {
                if (theTarget.UUID.Equals(theTargetUUID)) {
                    target = theTarget;
                    break;
                }
            }
            if (target == null) {
                log.Error("target " + theTargetUUID + " not found!");
                return;
            }

            if (this.timer != null) {
                this.timer.Stop();
                this.timer = null;
            }


            FError error = null;
            if (!backupWorker.StartCleanupOnTarget(target, ref error)) {
                log.Error("failed to start cleanup: " + error);
            }

            // Next time the work is finished, or if the work is aborted due to a restart request or what-have-you, the state change listener will reset the timer.
        }

        public void StopBackup() {
            log.Debug("stop backup");
        }

        /// <summary>
        /// Records the finish for the target and overwrites the overall last backup date with it,
        /// without comparing it to the current value.
        /// </summary>
        public void SetLastBackupFinishDateUtcForTarget(DateTime theDateUtc, Target theTarget) {
            this.lasts.SetLastBackupFinishDateUtcForTargetUUID(theTarget.UUID, theDateUtc);
            this.lastBackupFinishDateUtc = theDateUtc;
        }

        public void SetLastEnforceDateUtcForTarget(DateTime theDateUtc, Target theTarget) {
            this.lasts.SetLastEnforceDateUtcForTargetUUID(theTarget.UUID, theDateUtc);
        }

        public void SetLastValidateDateUtcForTarget(DateTime theDateUtc, Target theTarget) {
            this.lasts.SetLastValidateDateUtcForTargetUUID(theTarget.UUID, theDateUtc);
        }

        /// <summary>
        /// Seeds the overall last backup date with the latest stored finish across targets, then
        /// starts listening for target changes and runs the first schedule check, in that order.
        /// </summary>
        public void ApplicationDidFinishLaunching() {
            foreach (Target target in this.sortedTargets) {
                DateTime lastBackupFinishDateUtc = this.lasts.GetLastBackupFinishDateUtcForTargetUUID(target.UUID);
                if (this.lastBackupFinishDateUtc < lastBackupFinishDateUtc) {
                    this.lastBackupFinishDateUtc = lastBackupFinishDateUtc;
                }
            }

            TargetFactory.SharedTargetFactory.AddListener(this);

            this.ResetTimer(); // Initial reset.
        }

        /// <summary>
        /// Drops any pending timer and recomputes the schedule under timerLock. A
        /// NullReferenceException from the computation is logged and replaced by a 60-second timer
        /// that tries again.
        /// </summary>
        public void ResetTimer() {
            lock (this.timerLock) {
                log.Debug("entered ResetTimer()");

                if (this.timer != null) {
                    this.timer.Stop();
                    this.timer = null;
                }

                try {
                    this.DoResetTimer();
                } catch (NullReferenceException nrex) {
                    log.Error("NullReferenceException in DoResetTimer: " + nrex.ToString());
                    log.Info("resetting timer for 60 seconds from now");
                    this.timer = new System.Timers.Timer(60000);
                    timer.Elapsed += (object source, ElapsedEventArgs eea) => {
                        log.Debug("timer elapsed");
                        this.ResetTimer();
                    };
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Runs one scheduling pass. Targets with no stored dates get "now" as their last backup,
        /// cleanup and validation dates, so their first runs are measured from the first pass that
        /// sees them. The earliest next backup wins, and on a tie the earlier target in list order
        /// is kept because the comparison is strict. Next cleanup and validation dates are only
        /// logged here.
        /// </summary>
        private void DoResetTimer() {
            if (this.sortedTargets == null) {
                log.Warn("sortedTargets is null");
                this.StatusMessage = "No backup targets configured";
                return;
            }

            if (this.lasts == null) {
                log.Warn("lasts is null");
                this.StatusMessage = "Error setting next backup time";
                return;
            }

            if (this.sortedTargets.Count == 0) {
                this.StatusMessage = "No backup targets configured";
                return;
            }

            DateTime overallNextBackupDateUtc = DateTime.MaxValue.ToUniversalTime();
            Target overallNextBackupTarget = null;
            foreach (Target target in this.sortedTargets) {
                log.Debug(target.UUID + ": " + target.Endpoint);

                if (!lasts.ContainsLastBackupFinishDateForTargetUUID(target.UUID)) {
                    log.Debug("setting initial last backup finish date for " + target.UUID + " to now");
                    this.lasts.SetLastBackupFinishDateUtcForTargetUUID(target.UUID, DateTime.UtcNow);
                }
                DateTime nextBackupDateUtc = NextBackupTimeCalculator.GetNextBackupDateUtc(lasts.GetLastBackupFinishDateUtcForTargetUUID(target.UUID), target.TargetSchedule);
                log.Debug(target.UUID + ": next backup date=" + nextBackupDateUtc + " UTC");
                if (overallNextBackupDateUtc > nextBackupDateUtc) {
                    overallNextBackupDateUtc = nextBackupDateUtc;
                    overallNextBackupTarget = target;
                }

                if (!lasts.ContainsLastEnforceDateForTargetUUID(target.UUID)) {
                    log.Debug("setting initial last cleanup date for " + target.UUID + " to now");
                    this.lasts.SetLastEnforceDateUtcForTargetUUID(target.UUID, DateTime.UtcNow);
                }
                DateTime nextCleanupDateUtc = DateTime.MaxValue.ToUniversalTime();
                // Manual schedules never get a cleanup date. An interval that makes AddHours go
                // out of range also yields the maximum date.
                if (!target.TargetSchedule.Type.Equals(TargetScheduleType.Manual)) {
                    try {
                        nextCleanupDateUtc = lasts.GetLastEnforceDateUtcForTargetUUID(target.UUID).AddHours(target.TargetSchedule.BudgetEnforcementIntervalHours);
                    } catch (ArgumentOutOfRangeException) {
                        nextCleanupDateUtc = DateTime.MaxValue.ToUniversalTime();
                    }
                }
                log.Debug(target.UUID + ": next cleanup date=" + nextCleanupDateUtc + " UTC");

                if (!lasts.ContainsLastValidateDateForTargetUUID(target.UUID)) {
                    log.Debug("setting initial last validate date for " + target.UUID + " to now");
                    this.lasts.SetLastValidateDateUtcForTargetUUID(target.UUID, DateTime.UtcNow);
                }
                DateTime nextValidateDateUtc = DateTime.MaxValue.ToUniversalTime();
                try {
                    nextValidateDateUtc = lasts.GetLastValidateDateUtcForTargetUUID(target.UUID).AddHours(target.TargetSchedule.DataValidationIntervalHours);
                } catch (ArgumentOutOfRangeException) {
                    nextValidateDateUtc = DateTime.MaxValue.ToUniversalTime();
                }
                log.Debug(target.UUID + ": next validate date=" + nextValidateDateUtc + " UTC");
            }
            log.Debug("overall next backup @ " + overallNextBackupDateUtc + " UTC: " + (overallNextBackupTarget != null ? overallNextBackupTarget.Endpoint.ToString() : "null"));
            this.nextBackupStartDateUtc = overallNextBackupDateUtc;

            // A due backup starts now, and it enforces the budget too when the target's last
            // enforcement plus its interval is at or before now. Example: last enforcement at
            // 10:00 with a 24-hour interval, checked at 11:00 the next day, gives doEnforce true.
            if (overallNextBackupDateUtc < DateTime.UtcNow) {
                log.Debug("nextBackupDateUtc is earlier than now");
                if (overallNextBackupTarget == null) {
                    log.Error("nextBackupDateUtc = " + overallNextBackupDateUtc + " but nextBackupTarget is null!");
                    return;
                }

                DateTime theLastEnforceDateUtc = lasts.GetLastEnforceDateUtcForTargetUUID(overallNextBackupTarget.UUID);
                DateTime? calculatedNextEnforceDateUtc;
                try {
                    calculatedNextEnforceDateUtc = theLastEnforceDateUtc.AddHours(overallNextBackupTarget.TargetSchedule.BudgetEnforcementIntervalHours);
                } catch (ArgumentOutOfRangeException) {
                    calculatedNextEnforceDateUtc = DateTime.MaxValue.ToUniversalTime();
                }
                bool doEnforce = (calculatedNextEnforceDateUtc.Value.CompareTo(DateTime.UtcNow) <= 0);

                DateTime? calculatedNextValidateDateUtc;
                try {
                    calculatedNextValidateDateUtc = lasts.GetLastValidateDateUtcForTargetUUID(overallNextBackupTarget.UUID).AddHours(overallNextBackupTarget.TargetSchedule.DataValidationIntervalHours);
                } catch (ArgumentOutOfRangeException) {
                    calculatedNextValidateDateUtc = DateTime.MaxValue.ToUniversalTime();
                }

                log.Debug(overallNextBackupTarget.UUID + ": last enforce date=" + theLastEnforceDateUtc + " UTC");
                log.Debug(overallNextBackupTarget.UUID + ": next enforce date=" + calculatedNextEnforceDateUtc + " UTC");
                log.Debug(overallNextBackupTarget.UUID + ": cleanup ? " + (doEnforce ? "yes" : "no"));
                log.Debug(overallNextBackupTarget.UUID + ": next validate date=" + calculatedNextValidateDateUtc + " UTC");

                log.Info("starting backup of " + overallNextBackupTarget.Endpoint);
                this.StatusMessage = "Starting backup to " + overallNextBackupTarget.EndpointDisplayName;
                FError myError = null;
                if (!backupWorker.StartWorkOnTarget(overallNextBackupTarget, doEnforce, ref myError)) {
                    log.Error("failed to start work: " + myError.Description);
                    return;
                }
                // Don't schedule the next check.
                // Just do it in the state listener so the next check happens after we've finished this one.
                // Otherwise we may try to start this one again while its running.
                return;
            } else {
                log.Debug("nextBackupDateUtc is earlier than nextEnforceDateUtc");
            }

            // Do timer next.
            // Only if there's no work to do.
            log.Debug("no work to do; next backup date = " + overallNextBackupDateUtc + " UTC");
            this.StatusMessage = "Next backup: " + overallNextBackupDateUtc.ToLocalTime().ToString("g");
            agentAppController.BackupSchedulerStatusDidChange();
            // The timer length is the time until the next backup plus 5 seconds, truncated to
            // whole seconds and capped at 300. Example: a backup due in 2 minutes gives 125
            // seconds, and one due in 3 hours gives 300, after which the pass repeats. If no
            // target produced a date, the maximum date also leads to the 300-second cap.
            TimeSpan countdownTimeSpan = overallNextBackupDateUtc - DateTime.UtcNow;
            countdownTimeSpan = countdownTimeSpan.Add(TimeSpan.FromSeconds(5)); // Add 5 seconds otherwise we may start to try to start a backup before the nextBackupDateUtc has arrived!
            long timerSeconds = (Int64)(countdownTimeSpan.TotalMilliseconds / 1000);
            log.Debug("timerSeconds = " + timerSeconds);
            if (timerSeconds > MAX_TIMER_SECONDS) {
                timerSeconds = MAX_TIMER_SECONDS;
            }
            log.Debug("setting timer for " + timerSeconds + " seconds");
            this.timer = new System.Timers.Timer(timerSeconds * 1000);
            timer.Elapsed += (object source, ElapsedEventArgs eea) => {
                log.Debug("timer elapsed");
                this.ResetTimer();
            };
            timer.Start();
        }

        public void BackupWorkerWillStart() {
            agentAppController.BackupSchedulerStatusDidChange();
        }

        /// <summary>
        /// After a backup, starts validation instead of rescheduling when the target's last
        /// validation plus its interval is already past; lastValidateDateUtc holds that due date.
        /// ValidationWorkerDidFinish then resets the timer.
        /// </summary>
        public void BackupWorkerDidFinish(BackupWorker theBackupWorker, Target theTarget) {
            DateTime lastValidateDateUtc;
            try {
                lastValidateDateUtc = this.lasts.GetLastValidateDateUtcForTargetUUID(theTarget.UUID).AddHours(theTarget.TargetSchedule.DataValidationIntervalHours);
            } catch (ArgumentOutOfRangeException) {
                lastValidateDateUtc = DateTime.MaxValue.ToUniversalTime();
            }
            if (lastValidateDateUtc < DateTime.UtcNow) {
                this.validationWorker.StartWorkOnTarget(theTarget);
                return;
            }

            this.ResetTimer();
        }

        public void ValidationWorkerDidFinish() {
            this.ResetTimer();
        }

        #region TargetFactoryChangeListener
        /// <summary>
        /// Takes the factory's list as the new local list and reschedules.
        /// </summary>
        public void TargetFactoryTargetListWasRefreshed(List<Target> theSortedTargets) {
            this.sortedTargets = theSortedTargets;
            this.ResetTimer();
        }

        /// <summary>
        /// Inserts the new target before the first entry whose UUID compares lower, which keeps a
        /// descending list in order. Example: adding "b" to ["c","a"] gives ["c","b","a"], and a
        /// UUID lower than all others goes at the end.
        /// </summary>
        public void TargetFactoryTargetWasAdded(Target theTarget) {
            bool inserted = false;
            for (int i = 0; i < this.sortedTargets.Count; i++) {
                if (theTarget.UUID.CompareTo(this.sortedTargets[i].UUID) > 0) {
                    this.sortedTargets.Insert(i, theTarget);
                    inserted = true;
                    break;
                }
            }
            if (!inserted) {
                this.sortedTargets.Add(theTarget);
            }
            this.ResetTimer();
        }

        /// <summary>
        /// Replaces, in place, the entry whose UUID matches the new target. If none matches, the
        /// list is unchanged, but the schedule is still recomputed.
        /// </summary>
        public void TargetFactoryWasUpdatedFromTo(Target theFromTarget, Target theToTarget) {
            for (int i = 0; i < this.sortedTargets.Count; i++) {
                if (this.sortedTargets[i].UUID.Equals(theToTarget.UUID)) {
                    this.sortedTargets.RemoveAt(i);
                    this.sortedTargets.Insert(i, theToTarget);
                    break;
                }
            }
            this.ResetTimer();
        }

        /// <summary>
        /// Removes only the first entry with a matching UUID, then reschedules.
        /// </summary>
        public void TargetFactoryTargetWasDeleted(Target theTarget) {
            for (int i = 0; i < this.sortedTargets.Count; i++) {
                if (this.sortedTargets[i].UUID.Equals(theTarget.UUID)) {
                    this.sortedTargets.RemoveAt(i);
                    break;
                }
            }
            this.ResetTimer();
        }
        #endregion
    }
}
