/*
 * Works out when a target's next scheduled backup is due from its last finish time and its
 * schedule. Manual schedules never come due, daily ones come due at a fixed local hour, and all
 * other types come due at a fixed minute inside repeating blocks of a set number of hours. The
 * static helper builds a one-shot calculator and returns its answer.
 */
using System;
using log4net;
using System.Diagnostics;
using System.Reflection;

namespace Selrinor {
    public class NextBackupTimeCalculator {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static DateTime GetNextBackupDateUtc(DateTime theLastBackupFinishDateUtc, TargetSchedule theTargetSchedule) {
            NextBackupTimeCalculator calc = new NextBackupTimeCalculator(theLastBackupFinishDateUtc, theTargetSchedule);
            return calc.GetNextBackupDateUtc();
        }

        private DateTime lastBackupFinishDateUtc;
        private TargetScheduleType scheduleType;
        private int backupHour;
        private int minutesAfterHour;
        private int numberOfHours;
        
        public NextBackupTimeCalculator(DateTime theLastBackupFinishDateUtc, TargetSchedule theTargetSchedule) {
            this.lastBackupFinishDateUtc = theLastBackupFinishDateUtc;
            this.scheduleType = theTargetSchedule.Type;
            this.backupHour = theTargetSchedule.BackupHour;
            this.minutesAfterHour = theTargetSchedule.MinutesAfterHour;
            // Minutes are clamped into 0–59: 75 becomes 59 and -5 becomes 0, so the offset never
            // reaches the next hour.
            if (this.minutesAfterHour < 0) {
                this.minutesAfterHour = 0;
            }
            if (this.minutesAfterHour > 59) {
                this.minutesAfterHour = 59;
            }
            this.numberOfHours = theTargetSchedule.NumberOfHours;
        }
        
        public DateTime GetNextBackupDateUtc() {
            // MaxValue in UTC stands for "no scheduled backup" and is also what the manual case
            // returns.
            DateTime nextBackupDateUtc = DateTime.MaxValue.ToUniversalTime();

            if (this.scheduleType == TargetScheduleType.Manual) {
                nextBackupDateUtc = DateTime.MaxValue.ToUniversalTime();
            }
            else if (this.scheduleType == TargetScheduleType.Daily) {
                DateTime today = DateTime.Now;
                // The daily time is today's local date at backupHour with zero minutes, converted
                // to UTC. minutesAfterHour is not applied in this branch.
                DateTime todaysBackupTimeLocal = new DateTime(today.Year, today.Month, today.Day, this.backupHour, 0, 0, 0);
                DateTime todaysBackupTimeUtc = todaysBackupTimeLocal.ToUniversalTime();
                log.Debug("configured backup time for today: " + todaysBackupTimeUtc + " UTC (" + todaysBackupTimeLocal + " local)");
                // Example: with backupHour 2 and a last finish yesterday evening, the result is
                // today 02:00 local, which may already be past. A finish after today's 02:00
                // pushes the result to the same time 24 hours later.
                if (this.lastBackupFinishDateUtc.CompareTo(todaysBackupTimeUtc) < 0) {
                    // Last backup was before today's backup time, so next backup is today at theBackupHour.
                    nextBackupDateUtc = todaysBackupTimeUtc;
                    log.Debug("last backup finish date is earlier than today's configured backup time, so next backup is today's configured backup time " + nextBackupDateUtc + " UTC");
                }
                else {
                    nextBackupDateUtc = todaysBackupTimeUtc.AddHours(24.0);
                    log.Debug("last backup finish date is later than today's configured backup time, so next backup is tomorrow's configured backup time " + nextBackupDateUtc + " UTC");
                }
            }
            else {
                // Whole seconds since the Dates reference date, in UTC. Interval blocks are
                // therefore aligned to that reference, not to local midnight.
                long now = (long)Math.Floor(Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow));
                long numberOfHoursSeconds = this.numberOfHours * 60 * 60;
                // Example with numberOfHours 4: the block is 14400 s. A now of 100000 leaves
                // remainder 13600, so the block starts at 86400, and minutesAfterHour 15 makes
                // this block's time 87300, which can still lie ahead of now.
                long nowModHours = now % numberOfHoursSeconds;
                DateTime currentBackupTimeUtc = Dates.UtcDateWithTimeIntervalSinceReferenceDate(now - nowModHours + (this.minutesAfterHour * 60));

                log.Debug("configured hourly backup time: " + currentBackupTimeUtc);
                if (this.lastBackupFinishDateUtc.CompareTo(currentBackupTimeUtc) < 0) {
                    nextBackupDateUtc = currentBackupTimeUtc;
                    log.Debug("last backup finish date is earlier than " + currentBackupTimeUtc + " UTC, so next backup is this interval's backup time " + nextBackupDateUtc + " UTC");
                }
                else {
                    // If the last backup finished at or after this block's time, the next one
                    // falls at the same offset in the following block, numberOfHoursSeconds later.
                    nextBackupDateUtc = currentBackupTimeUtc.AddSeconds(numberOfHoursSeconds);
                    log.Debug("last backup finish date is later than " + currentBackupTimeUtc + " UTC, so next backup is next interval's backup time " + nextBackupDateUtc + " UTC");
                }
            }
            
            return nextBackupDateUtc;
        }
    }
}
