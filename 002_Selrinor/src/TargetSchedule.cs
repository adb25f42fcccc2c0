/*
 * Holds a target's backup schedule settings, built either from explicit values or from a plist
 * dictionary, and written back to a plist by ToPlist. The values cannot be changed after
 * construction. In the plist constructor only the data validation interval is checked for
 * presence; if it is missing, the 60-day default is used.
 */
using System;

namespace Selrinor
{
    public class TargetSchedule
    {
        /// <summary>
        /// Written as dataVersion by ToPlist; the plist constructor does not read it.
        /// </summary>
        private const int TARGET_DATA_VERSION = 1;
        private TargetScheduleType type;
        private int numberOfHours;
        private int minutesAfterHour;
        private int backupHour;
        private int budgetEnforcementIntervalHours;
        /// <summary>
        /// This default matters only to the plist constructor; the explicit constructor always
        /// overwrites it.
        /// </summary>
        private int dataValidationIntervalHours = DEFAULT_VALIDATION_INTERVAL_HOURS;
        private bool pauseDuringWindow;
        private int pauseFromHour;
        private int pauseToHour;

        /// <summary>
        /// 24 × 30 = 720 hours, 30 days.
        /// </summary>
        public const int DEFAULT_BUDGET_ENFORCEMENT_INTERVAL_HOURS = 24 * 30;
        /// <summary>
        /// 24 × 60 = 1440 hours, 60 days.
        /// </summary>
        public const int DEFAULT_VALIDATION_INTERVAL_HOURS = 24 * 60;

        public TargetSchedule(TargetScheduleType theType, int theNumberOfHours, int theMinutesAfterHour, int theBackupHour,
            int theBudgetEnforcementIntervalHours, int theDataValidationIntervalHours, bool thePauseDuringWindow, int thePauseFromHour, int thePauseToHour)
        {
            type = theType;
            numberOfHours = theNumberOfHours;
            minutesAfterHour = theMinutesAfterHour;
            backupHour = theBackupHour;
            budgetEnforcementIntervalHours = theBudgetEnforcementIntervalHours;
            dataValidationIntervalHours = theDataValidationIntervalHours;
            pauseDuringWindow = thePauseDuringWindow;
            pauseFromHour = thePauseFromHour;
            pauseToHour = thePauseToHour;
        }
        /// <summary>
        /// Every key except dataValidationIntervalHours is read without a presence check.
        /// </summary>
        public TargetSchedule(DictNode thePlist)
        {
            // The stored integer is cast straight to the enum.
            type = (TargetScheduleType)thePlist.IntegerNodeForKey("type").IntValue();
            numberOfHours = thePlist.IntegerNodeForKey("numberOfHours").IntValue();
            minutesAfterHour = thePlist.IntegerNodeForKey("minutesAfterHour").IntValue();
            backupHour = thePlist.IntegerNodeForKey("backupHour").IntValue();
            budgetEnforcementIntervalHours = thePlist.IntegerNodeForKey("budgetEnforcementIntervalHours").IntValue();
            if (thePlist.ContainsKey("dataValidationIntervalHours"))
            {
                dataValidationIntervalHours = thePlist.IntegerNodeForKey("dataValidationIntervalHours").IntValue();
            }
            pauseDuringWindow = thePlist.BooleanNodeForKey("pauseDuringWindow").BoolValue();
            pauseFromHour = thePlist.IntegerNodeForKey("pauseFromHour").IntValue();
            pauseToHour = thePlist.IntegerNodeForKey("pauseToHour").IntValue();
        }

        public TargetScheduleType Type
        {
            get
            {
                return type;
            }
        }

        public int NumberOfHours
        {
            get
            {
                return numberOfHours;
            }
        }

        public int MinutesAfterHour
        {
            get
            {
                return minutesAfterHour;
            }
        }

        public int BackupHour
        {
            get
            {
                return backupHour;
            }
        }

        public int BudgetEnforcementIntervalHours
        {
            get
            {
                return budgetEnforcementIntervalHours;
            }
        }

        public int DataValidationIntervalHours
        {
            get
            {
                return dataValidationIntervalHours;
            }
        }

        public bool PauseDuringWindow
        {
            get
            {
                return pauseDuringWindow;
            }
        }

        public int PauseFromHour
        {
            get
            {
                return pauseFromHour;
            }
        }

        public int PauseToHour
        {
            get
            {
                return pauseToHour;
            }
        }
        
        /// <summary>
        /// Always writes dataValidationIntervalHours, so a plist read without that key gains 1440
        /// when written back.
        /// </summary>
        public DictNode ToPlist()
        {
            DictNode plist = new DictNode();
            plist.PutInt("dataVersion", TARGET_DATA_VERSION);
            plist.PutInt("type", (int)this.type);
            plist.PutInt("numberOfHours", this.numberOfHours);
            plist.PutInt("minutesAfterHour", this.minutesAfterHour);
            plist.PutInt("backupHour", this.backupHour);
            plist.PutInt("budgetEnforcementIntervalHours", this.budgetEnforcementIntervalHours);
            plist.PutInt("dataValidationIntervalHours", this.dataValidationIntervalHours);
            plist.PutBoolean("pauseDuringWindow", this.pauseDuringWindow);
            plist.PutInt("pauseFromHour", this.pauseFromHour);
            plist.PutInt("pauseToHour", this.pauseToHour);
            return plist;
        }
    }
}
