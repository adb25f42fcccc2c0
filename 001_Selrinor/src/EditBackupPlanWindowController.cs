/*
 * Backs the backup-plan editing dialog with one observable property per setting, and each setter
 * raises its own Changed event only when the value really differs.
 * ShowModalWindowWithCompletionHandler may first fetch an updated plan from the agent on a worker
 * thread. Initialize then copies the working BackupPlan into the properties, creates the
 * EditBackupPlanForm and the dialog is shown. Schedule setters call LoadBackupTimes, which asks
 * the agent for the last and next run times of a scratch copy of the plan. OK validates the
 * properties, writes them back into the working plan, saves it on a worker thread, then closes the
 * form and calls the completion handler.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace Selrinor
{
    public class EditBackupPlanWindowController {
        /// <summary>
        /// Every event starts with an empty delegate, so the setters below can raise it without a
        /// null check even when nothing has subscribed.
        /// </summary>
        public event EventHandler SelectedTabPageIndexChanged = (a, b) => { };
        public event EventHandler AllDrivesChanged = (a, b) => { };
        public event EventHandler BackupPlanNameChanged = (a, b) => { };
        public event EventHandler AllDrivesLabelChanged = (a, b) => { };
        public event EventHandler SelectedAllDrivesStorageClassIndexChanged = (a, b) => { };
        public event EventHandler BackupFolderPlansChanged = (a, b) => { };
        public event EventHandler SelectedBackupFolderPlanIndexChanged = (a, b) => { };
        public event EventHandler EditFolderEnabledChanged = (a, b) => { };
        public event EventHandler ScheduleTypeChanged = (a, b) => { };
        public event EventHandler NumberOfHoursChanged = (a, b) => { };
        public event EventHandler MinutesAfterHourChanged = (a, b) => { };
        public event EventHandler HourlyMonChanged = (a, b) => { };
        public event EventHandler HourlyTueChanged = (a, b) => { };
        public event EventHandler HourlyWedChanged = (a, b) => { };
        public event EventHandler HourlyThuChanged = (a, b) => { };
        public event EventHandler HourlyFriChanged = (a, b) => { };
        public event EventHandler HourlySatChanged = (a, b) => { };
        public event EventHandler HourlySunChanged = (a, b) => { };
        public event EventHandler DailyMonChanged = (a, b) => { };
        public event EventHandler DailyTueChanged = (a, b) => { };
        public event EventHandler DailyWedChanged = (a, b) => { };
        public event EventHandler DailyThuChanged = (a, b) => { };
        public event EventHandler DailyFriChanged = (a, b) => { };
        public event EventHandler DailySatChanged = (a, b) => { };
        public event EventHandler DailySunChanged = (a, b) => { };
        public event EventHandler DailyTimeChanged = (a, b) => { };
        public event EventHandler WeeksChanged = (a, b) => { };
        public event EventHandler DayOfWeekSelectedIndexChanged = (a, b) => { };
        public event EventHandler WeeklyTimeChanged = (a, b) => { };
        public event EventHandler StartWhenVolumeIsConnectedChanged = (a, b) => { };
        public event EventHandler LastBackupTimeChanged = (a, b) => { };
        public event EventHandler NextBackupTimeChanged = (a, b) => { };
        public event EventHandler PauseDuringWindowChanged = (a, b) => { };
        public event EventHandler PauseFromChanged = (a, b) => { };
        public event EventHandler PauseToChanged = (a, b) => { };
        public event EventHandler BackUpAndValidateChanged = (a, b) => { };
        public event EventHandler ThrottleEnabledChanged = (a, b) => { };
        public event EventHandler ThrottleKBPSChanged = (a, b) => { };
        public event EventHandler ThrottleAlwaysChanged = (a, b) => { };
        public event EventHandler ThrottleFromChanged = (a, b) => { };
        public event EventHandler ThrottleToChanged = (a, b) => { };
        public event EventHandler ThrottleMonChanged = (a, b) => { };
        public event EventHandler ThrottleTueChanged = (a, b) => { };
        public event EventHandler ThrottleWedChanged = (a, b) => { };
        public event EventHandler ThrottleThuChanged = (a, b) => { };
        public event EventHandler ThrottleFriChanged = (a, b) => { };
        public event EventHandler ThrottleSatChanged = (a, b) => { };
        public event EventHandler ThrottleSunChanged = (a, b) => { };
        public event EventHandler IncludeNetworkInterfacesChanged = (a, b) => { };
        public event EventHandler NetworkInterfacesChanged = (a, b) => { };
        public event EventHandler SelectedNetworkInterfaceIndexChanged = (a, b) => { };
        public event EventHandler SelectedWiFiNetworkIndexChanged = (a, b) => { };
        public event EventHandler IncludeWiFiNetworksChanged = (a, b) => { };
        public event EventHandler WiFiNetworkNamesChanged = (a, b) => { };
        public event EventHandler ThinChanged = (a, b) => { };
        public event EventHandler ThinHoursChanged = (a, b) => { };
        public event EventHandler ThinDaysChanged = (a, b) => { };
        public event EventHandler ThinWeeksChanged = (a, b) => { };
        public event EventHandler ThinMonthsChanged = (a, b) => { };
        public event EventHandler BudgetEnabledChanged = (a, b) => { };
        public event EventHandler UseBudgetGBChanged = (a, b) => { };
        public event EventHandler BudgetGBChanged = (a, b) => { };
        public event EventHandler BudgetDollarsEnabledChanged = (a, b) => { };
        public event EventHandler BudgetDollarsChanged = (a, b) => { };
        public event EventHandler SelectedReportOptionChanged = (a, b) => { };
        public event EventHandler ArqPremiumServerEnabledChanged = (a, b) => { };
        public event EventHandler UseCustomSMTPServerChanged = (a, b) => { };
        public event EventHandler ReportFromChanged = (a, b) => { };
        public event EventHandler ReportToChanged = (a, b) => { };
        public event EventHandler ReportSubjectChanged = (a, b) => { };
        public event EventHandler ReportHostnameChanged = (a, b) => { };
        public event EventHandler ReportPortChanged = (a, b) => { };
        public event EventHandler SelectedConnectionSecurityChanged = (a, b) => { };
        public event EventHandler SelectedReportAuthenticationTypeChanged = (a, b) => { };
        public event EventHandler ReportUsernameChanged = (a, b) => { };
        public event EventHandler ReportPasswordChanged = (a, b) => { };
        public event EventHandler UseAPFSChanged = (a, b) => { };
        public event EventHandler KeepDeletedFilesChanged = (a, b) => { };
        public event EventHandler WakeAtBackupTimeChanged = (a, b) => { };
        public event EventHandler PreventSleepDuringBackupChanged = (a, b) => { };
        public event EventHandler DoNotBackUpOnBatteryChanged = (a, b) => { };
        public event EventHandler IncludeFileListInActivityLogChanged = (a, b) => { };
        public event EventHandler AlertIfNoBackupsChanged = (a, b) => { };
        public event EventHandler AlertDaysChanged = (a, b) => { };
        public event EventHandler ShowNotificationsChanged = (a, b) => { };
        public event EventHandler SelectedNotificationIndexChanged = (a, b) => { };
        public event EventHandler ThreadsChanged = (a, b) => { };
        public event EventHandler CPUUsageChanged = (a, b) => { };
        public event EventHandler SelectedDatalessFilesIndexChanged = (a, b) => { };
        public event EventHandler MinFreeSpaceForMaterializeGBChanged = (a, b) => { };
        public event EventHandler PreflightChanged = (a, b) => { };
        public event EventHandler PreflightScriptChanged = (a, b) => { };
        public event EventHandler PreflightScriptArgsChanged = (a, b) => { };
        public event EventHandler PostflightChanged = (a, b) => { };
        public event EventHandler PostflightScriptChanged = (a, b) => { };
        public event EventHandler PostflightScriptArgsChanged = (a, b) => { };
        public event EventHandler ObjectLockAvailableChanged = (a, b) => { };
        public event EventHandler ObjectLockEnabledChanged = (a, b) => { };
        public event EventHandler ObjectLockDaysChanged = (a, b) => { };
        public event EventHandler ObjectLockRefreshDaysChanged = (a, b) => { };
        public event EventHandler OKEnabledChanged = (a, b) => { };

        /// <summary>
        /// Created only at the end of Initialize, so it is null until
        /// ShowModalWindowWithCompletionHandler has run Initialize. Dialogs opened by the members
        /// below are owned by it.
        /// </summary>
        private EditBackupPlanForm _form;
        /// <summary>
        /// Owner of the edit dialog and of the loading window on the NeedsArq5Buckets path, where
        /// its BeginInvoke brings the worker thread's result back to the UI thread.
        /// </summary>
        private Form _parentForm;
        /// <summary>
        /// Working plan that Initialize reads from and OK writes into; the caller's own BackupPlan
        /// object is never assigned here. On the NeedsArq5Buckets path it is replaced by the plan
        /// the agent returns.
        /// </summary>
        private BackupPlan _backupPlan;
        /// <summary>
        /// Handed unchanged to SaveBackupPlan in OK; nothing else in this class reads it.
        /// </summary>
        private string _encryptionPassword;
        private JObject _arqLicenseJSON;
        /// <summary>
        /// Completion handler stored by ShowModalWindowWithCompletionHandler. It gets OK after a
        /// successful save, and Cancel from Cancel or from a failed agent load on the
        /// NeedsArq5Buckets path.
        /// </summary>
        private Action<ModalResponse> _handler;
        public StorageLocation StorageLocation { get; private set; }
        /// <summary>
        /// Folder selections used when not backing up all drives. BackupFolderPlans, RemoveFolder,
        /// EditFolder and ExportToFile all read it through SortedBackupFolderPlans, so positions
        /// coming from the form refer to that sorted order.
        /// </summary>
        private SortedBackupFolderPlanArray _sortedBFPArray = new SortedBackupFolderPlanArray();
        /// <summary>
        /// Held apart from the folder list so that both survive while the user toggles AllDrives;
        /// OK decides which of the two is saved.
        /// </summary>
        private BackupFolderPlan _allDrivesFolderPlan;
        /// <summary>
        /// Volume descriptions that EditFolder searches by diskIdentifier to hand the matching
        /// volume to the folder editor.
        /// </summary>
        private JArray _volumesJSON;

        private int _selectedTabPageIndex;
        /// <summary>
        /// OK sets this to jump to the page holding a failing setting: 1 for schedule errors, 2 for
        /// the network and WiFi prompts, 4 for email report errors.
        /// </summary>
        public int SelectedTabPageIndex {
            get {
                return _selectedTabPageIndex;
            }
            set {
                if (_selectedTabPageIndex != value) {
                    _selectedTabPageIndex = value;
                    SelectedTabPageIndexChanged(this, new EventArgs());
                }
            }
        }

        private bool _allDrives;
        /// <summary>
        /// ResetOKEnabled runs before AllDrivesChanged fires, so handlers of this event already see
        /// the updated OKEnabled.
        /// </summary>
        public bool AllDrives {
            get {
                return _allDrives;
            }
            set {
                if (_allDrives != value) {
                    _allDrives = value;
                    ResetOKEnabled();
                    AllDrivesChanged(this, new EventArgs());
                }
            }
        }

        private string _backupPlanName = "";
        /// <summary>
        /// String setters compare with string.Equals, which is ordinal and case-sensitive, so
        /// changing only letter case still counts as a change and raises the event. An empty name
        /// is stored but refused by OK.
        /// </summary>
        public string BackupPlanName {
            get {
                return _backupPlanName;
            }
            set {
                if (!_backupPlanName.Equals(value)) {
                    _backupPlanName = value;
                    BackupPlanNameChanged(this, new EventArgs());
                }
            }
        }

        private string _allDrivesLabel = "";
        /// <summary>
        /// Text built from the all-drives plan's exclusion count by Initialize and
        /// EditAllDrivesExclusionRules.
        /// </summary>
        public string AllDrivesLabel {
            get {
                return _allDrivesLabel;
            }
            set {
                if (!_allDrivesLabel.Equals(value)) {
                    _allDrivesLabel = value;
                    AllDrivesLabelChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedAllDrivesStorageClassIndex;
        /// <summary>
        /// Index into the storage classes: 0 STANDARD, 1 STANDARD_IA, 2 ONEZONE_IA, 3 GLACIER, 4
        /// GLACIER_IR, 5 DEEP_ARCHIVE. Initialize maps the all-drives plan's class to it and OK
        /// maps it back; an index outside 0..5 leaves the class as it was.
        /// </summary>
        public int SelectedAllDrivesStorageClassIndex {
            get {
                return _selectedAllDrivesStorageClassIndex;
            }
            set {
                if (_selectedAllDrivesStorageClassIndex != value) {
                    _selectedAllDrivesStorageClassIndex = value;
                    SelectedAllDrivesStorageClassIndexChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Recomputed on each read from SortedBackupFolderPlans. Changes to the list are signalled
        /// by BackupFolderPlansChanged, raised by the methods that edit it, not by this getter.
        /// </summary>
        public List<BackupFolderPlan> BackupFolderPlans {
            get {
                return _sortedBFPArray.SortedBackupFolderPlans();
            }
        }

        private int _selectedBackupFolderPlanIndex;
        /// <summary>
        /// Position in the sorted folder list, read by RemoveFolder and EditFolder; a negative
        /// value makes both of them do nothing.
        /// </summary>
        public int SelectedBackupFolderPlanIndex {
            get {
                return _selectedBackupFolderPlanIndex;
            }
            set {
                if (_selectedBackupFolderPlanIndex != value) {
                    _selectedBackupFolderPlanIndex = value;
                    SelectedBackupFolderPlanIndexChanged(this, new EventArgs());
                }
            }
        }

        private bool _editFolderEnabled;
        public bool EditFolderEnabled {
            get {
                return _editFolderEnabled;
            }
            set {
                if (_editFolderEnabled != value) {
                    _editFolderEnabled = value;
                    EditFolderEnabledChanged(this, new EventArgs());
                }
            }
        }

        private string _scheduleType = "Hourly";
        /// <summary>
        /// Values handled are Hourly, Daily, Weekly and Manual; ScheduleJSONFromIvars saves any
        /// other string as Manual. Like each schedule setter below, it calls LoadBackupTimes after
        /// raising its event, which makes a synchronous agent call on the caller's thread for every
        /// change.
        /// </summary>
        public string ScheduleType {
            get {
                return _scheduleType;
            }
            set {
                if (!_scheduleType.Equals(value)) {
                    _scheduleType = value;
                    ScheduleTypeChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private int _numberOfHours = 1;
        /// <summary>
        /// ScheduleJSONFromIvars refuses 0 and otherwise writes the value as everyHours.
        /// </summary>
        public int NumberOfHours {
            get {
                return _numberOfHours;
            }
            set {
                if (_numberOfHours != value) {
                    _numberOfHours = value;
                    NumberOfHoursChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private int _minutesAfterHour;
        /// <summary>
        /// Must lie between 0 and 59 when saved. Outside that range the schedule is refused, and
        /// the preview shows -- instead of times.
        /// </summary>
        public int MinutesAfterHour {
            get {
                return _minutesAfterHour;
            }
            set {
                if (_minutesAfterHour != value) {
                    _minutesAfterHour = value;
                    MinutesAfterHourChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlyMon = true;
        /// <summary>
        /// The seven Hourly day flags become the daysOfWeek list of an hourly schedule, and at
        /// least one must be true or the schedule is refused. They default to true, and Initialize
        /// overwrites them only when loading an hourly plan.
        /// </summary>
        public bool HourlyMon {
            get {
                return _hourlyMon;
            }
            set {
                if (_hourlyMon != value) {
                    _hourlyMon = value;
                    HourlyMonChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlyTue = true;
        public bool HourlyTue {
            get {
                return _hourlyTue;
            }
            set {
                if (_hourlyTue != value) {
                    _hourlyTue = value;
                    HourlyTueChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlyWed = true;
        public bool HourlyWed {
            get {
                return _hourlyWed;
            }
            set {
                if (_hourlyWed != value) {
                    _hourlyWed = value;
                    HourlyWedChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlyThu = true;
        public bool HourlyThu {
            get {
                return _hourlyThu;
            }
            set {
                if (_hourlyThu != value) {
                    _hourlyThu = value;
                    HourlyThuChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlyFri = true;
        public bool HourlyFri {
            get {
                return _hourlyFri;
            }
            set {
                if (_hourlyFri != value) {
                    _hourlyFri = value;
                    HourlyFriChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlySat = true;
        public bool HourlySat {
            get {
                return _hourlySat;
            }
            set {
                if (_hourlySat != value) {
                    _hourlySat = value;
                    HourlySatChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _hourlySun = true;
        public bool HourlySun {
            get {
                return _hourlySun;
            }
            set {
                if (_hourlySun != value) {
                    _hourlySun = value;
                    HourlySunChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailyMon = true;
        /// <summary>
        /// The seven Daily day flags play the same role for a daily schedule, with the same
        /// at-least-one rule; Initialize sets them only when loading a daily plan.
        /// </summary>
        public bool DailyMon {
            get {
                return _dailyMon;
            }
            set {
                if (_dailyMon != value) {
                    _dailyMon = value;
                    DailyMonChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailyTue = true;
        public bool DailyTue {
            get {
                return _dailyTue;
            }
            set {
                if (_dailyTue != value) {
                    _dailyTue = value;
                    DailyTueChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailyWed = true;
        public bool DailyWed {
            get {
                return _dailyWed;
            }
            set {
                if (_dailyWed != value) {
                    _dailyWed = value;
                    DailyWedChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailyThu = true;
        public bool DailyThu {
            get {
                return _dailyThu;
            }
            set {
                if (_dailyThu != value) {
                    _dailyThu = value;
                    DailyThuChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailyFri = true;
        public bool DailyFri {
            get {
                return _dailyFri;
            }
            set {
                if (_dailyFri != value) {
                    _dailyFri = value;
                    DailyFriChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailySat = true;
        public bool DailySat {
            get {
                return _dailySat;
            }
            set {
                if (_dailySat != value) {
                    _dailySat = value;
                    DailySatChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _dailySun = true;
        public bool DailySun {
            get {
                return _dailySun;
            }
            set {
                if (_dailySun != value) {
                    _dailySun = value;
                    DailySunChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private string _dailyTime = "00:00";
        /// <summary>
        /// Text in HH:mm form. Saving needs two digits, a colon and two digits, with hour 0-23 and
        /// minute 0-59: '24:00' matches the pattern but is refused, and '9:00' fails the pattern.
        /// </summary>
        public string DailyTime {
            get {
                return _dailyTime;
            }
            set {
                if (!_dailyTime.Equals(value)) {
                    _dailyTime = value;
                    DailyTimeChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private int _weeks = 1;
        /// <summary>
        /// Must be above 0 when saved; written as everyWeeks.
        /// </summary>
        public int Weeks {
            get {
                return _weeks;
            }
            set {
                if (_weeks != value) {
                    _weeks = value;
                    WeeksChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private int _dayOfWeekSelectedIndex;
        /// <summary>
        /// 0 is Mon through 6 is Sun. ScheduleJSONFromIvars indexes a seven-name array with it, so
        /// it has to stay within 0..6 for a weekly schedule.
        /// </summary>
        public int DayOfWeekSelectedIndex {
            get {
                return _dayOfWeekSelectedIndex;
            }
            set {
                if (_dayOfWeekSelectedIndex != value) {
                    _dayOfWeekSelectedIndex = value;
                    DayOfWeekSelectedIndexChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private string _weeklyTime = "00:00";
        /// <summary>
        /// Same HH:mm rules as DailyTime, applied to the weekly schedule's timeOfDay.
        /// </summary>
        public string WeeklyTime {
            get {
                return _weeklyTime;
            }
            set {
                if (!_weeklyTime.Equals(value)) {
                    _weeklyTime = value;
                    WeeklyTimeChanged(this, new EventArgs());
                    LoadBackupTimes();
                }
            }
        }

        private bool _startWhenVolumeIsConnected;
        /// <summary>
        /// Saved with every schedule type, Manual included; its setter does not refresh the backup
        /// times.
        /// </summary>
        public bool StartWhenVolumeIsConnected {
            get {
                return _startWhenVolumeIsConnected;
            }
            set {
                if (_startWhenVolumeIsConnected != value) {
                    _startWhenVolumeIsConnected = value;
                    StartWhenVolumeIsConnectedChanged(this, new EventArgs());
                }
            }
        }

        private string _lastBackupTime = "";
        /// <summary>
        /// Unlike the other setters this one raises its event on every assignment, so each
        /// LoadBackupTimes run notifies listeners even when the text is unchanged. Holds a
        /// formatted local time or --.
        /// </summary>
        public string LastBackupTime {
            get {
                return _lastBackupTime;
            }
            set {
                _lastBackupTime = value;
                LastBackupTimeChanged(this, new EventArgs());
            }
        }

        private string _nextBackupTime = "";
        /// <summary>
        /// Same always-notify setter as LastBackupTime.
        /// </summary>
        public string NextBackupTime {
            get {
                return _nextBackupTime;
            }
            set {
                _nextBackupTime = value;
                NextBackupTimeChanged(this, new EventArgs());
            }
        }

        private bool _pauseDuringWindow;
        public bool PauseDuringWindow {
            get {
                return _pauseDuringWindow;
            }
            set {
                if (_pauseDuringWindow != value) {
                    _pauseDuringWindow = value;
                    PauseDuringWindowChanged(this, new EventArgs());
                }
            }
        }

        private string _pauseFrom = "18:00";
        /// <summary>
        /// May be empty; a non-empty value must match two digits, colon, two digits, with no hour
        /// or minute range check. Initialize replaces the 18:00 field default with the plan's
        /// value, or 09:00 when the key is missing.
        /// </summary>
        public string PauseFrom {
            get {
                return _pauseFrom;
            }
            set {
                if (!_pauseFrom.Equals(value)) {
                    _pauseFrom = value;
                    PauseFromChanged(this, new EventArgs());
                }
            }
        }

        private string _pauseTo = "18:00";
        /// <summary>
        /// Same rules as PauseFrom; Initialize falls back to 17:00 when the key is missing.
        /// </summary>
        public string PauseTo {
            get {
                return _pauseTo;
            }
            set {
                if (!_pauseTo.Equals(value)) {
                    _pauseTo = value;
                    PauseToChanged(this, new EventArgs());
                }
            }
        }

        private bool _backUpAndValidate;
        /// <summary>
        /// For a plan without the backUpAndValidate key, Initialize turns this on only when the
        /// storage provider type is PCLOUD.
        /// </summary>
        public bool BackUpAndValidate {
            get {
                return _backUpAndValidate;
            }
            set {
                if (_backUpAndValidate != value) {
                    _backUpAndValidate = value;
                    BackUpAndValidateChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleEnabled;
        public bool ThrottleEnabled {
            get {
                return _throttleEnabled;
            }
            set {
                if (_throttleEnabled != value) {
                    _throttleEnabled = value;
                    ThrottleEnabledChanged(this, new EventArgs());
                }
            }
        }

        private int _throttleKBPS = 100;
        /// <summary>
        /// Written as maxKBPS. The default of 100 stays when the plan's limit is disabled, because
        /// Initialize loads throttle fields only for an enabled limit; an enabled plan with no
        /// maxKBPS key loads as 1.
        /// </summary>
        public int ThrottleKBPS {
            get {
                return _throttleKBPS;
            }
            set {
                if (_throttleKBPS != value) {
                    _throttleKBPS = value;
                    ThrottleKBPSChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleAlways;
        /// <summary>
        /// True when the stored scheduleType is Always. When false and ThrottleEnabled is true, OK
        /// requires valid ThrottleFrom and ThrottleTo values and at least one throttle day.
        /// </summary>
        public bool ThrottleAlways {
            get {
                return _throttleAlways;
            }
            set {
                if (_throttleAlways != value) {
                    _throttleAlways = value;
                    ThrottleAlwaysChanged(this, new EventArgs());
                }
            }
        }

        private string _throttleFrom = "18:00";
        /// <summary>
        /// Checked against the HH:mm pattern only for an enabled, scheduled limit, but saved as
        /// startTimeOfDay either way; ThrottleTo is handled the same way as endTimeOfDay.
        /// </summary>
        public string ThrottleFrom {
            get {
                return _throttleFrom;
            }
            set {
                if (!_throttleFrom.Equals(value)) {
                    _throttleFrom = value;
                    ThrottleFromChanged(this, new EventArgs());
                }
            }
        }

        private string _throttleTo = "18:00";
        public string ThrottleTo {
            get {
                return _throttleTo;
            }
            set {
                if (!_throttleTo.Equals(value)) {
                    _throttleTo = value;
                    ThrottleToChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleMon = true;
        /// <summary>
        /// The seven throttle day flags become the daysOfWeek list of the transfer-rate settings.
        /// Unlike the schedule day flags, their setters do not refresh the backup times.
        /// </summary>
        public bool ThrottleMon {
            get {
                return _throttleMon;
            }
            set {
                if (_throttleMon != value) {
                    _throttleMon = value;
                    ThrottleMonChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleTue = true;
        public bool ThrottleTue {
            get {
                return _throttleTue;
            }
            set {
                if (_throttleTue != value) {
                    _throttleTue = value;
                    ThrottleTueChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleWed = true;
        public bool ThrottleWed {
            get {
                return _throttleWed;
            }
            set {
                if (_throttleWed != value) {
                    _throttleWed = value;
                    ThrottleWedChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleThu = true;
        public bool ThrottleThu {
            get {
                return _throttleThu;
            }
            set {
                if (_throttleThu != value) {
                    _throttleThu = value;
                    ThrottleThuChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleFri = true;
        public bool ThrottleFri {
            get {
                return _throttleFri;
            }
            set {
                if (_throttleFri != value) {
                    _throttleFri = value;
                    ThrottleFriChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleSat = true;
        public bool ThrottleSat {
            get {
                return _throttleSat;
            }
            set {
                if (_throttleSat != value) {
                    _throttleSat = value;
                    ThrottleSatChanged(this, new EventArgs());
                }
            }
        }

        private bool _throttleSun = true;
        public bool ThrottleSun {
            get {
                return _throttleSun;
            }
            set {
                if (_throttleSun != value) {
                    _throttleSun = value;
                    ThrottleSunChanged(this, new EventArgs());
                }
            }
        }

        private bool _includeNetworkInterfaces = true;
        /// <summary>
        /// Paired with NetworkInterfaces: if this is true and the list is empty, OK asks for
        /// confirmation before saving. The list itself is saved as ExcludedNetworkInterfaces.
        /// </summary>
        public bool IncludeNetworkInterfaces {
            get {
                return _includeNetworkInterfaces;
            }
            set {
                if (_includeNetworkInterfaces != value) {
                    _includeNetworkInterfaces = value;
                    IncludeNetworkInterfacesChanged(this, new EventArgs());
                }
            }
        }

        private List<ArqNetworkInterface> _networkInterfaces = new List<ArqNetworkInterface>();
        /// <summary>
        /// The setter compares element by element with SequenceEqual and fires only when the
        /// contents differ. Callers therefore build a new list and assign it; changing the list
        /// returned by the getter and assigning it back would compare the list with itself and
        /// raise nothing.
        /// </summary>
        public List<ArqNetworkInterface> NetworkInterfaces {
            get {
                return _networkInterfaces;
            }
            set {
                if (!_networkInterfaces.SequenceEqual(value)) {
                    _networkInterfaces = value;
                    NetworkInterfacesChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedNetworkInterfaceIndex = -1;
        /// <summary>
        /// -1 means no row is selected; RemoveNetworkInterface sets it back to -1 after each
        /// removal.
        /// </summary>
        public int SelectedNetworkInterfaceIndex {
            get {
                return _selectedNetworkInterfaceIndex;
            }
            set {
                if (_selectedNetworkInterfaceIndex != value) {
                    _selectedNetworkInterfaceIndex = value;
                    SelectedNetworkInterfaceIndexChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedWiFiNetworkIndex = -1;
        /// <summary>
        /// -1 means no WiFi name is selected; RemoveWiFiNetwork sets it back to -1 after each
        /// removal.
        /// </summary>
        public int SelectedWiFiNetworkIndex {
            get {
                return _selectedWiFiNetworkIndex;
            }
            set {
                if (_selectedWiFiNetworkIndex != value) {
                    _selectedWiFiNetworkIndex = value;
                    SelectedWiFiNetworkIndexChanged(this, new EventArgs());
                }
            }
        }

        private bool _includeWiFiNetworks = true;
        public bool IncludeWiFiNetworks {
            get {
                return _includeWiFiNetworks;
            }
            set {
                if (_includeWiFiNetworks != value) {
                    _includeWiFiNetworks = value;
                    IncludeWiFiNetworksChanged(this, new EventArgs());
                }
            }
        }

        private List<string> _wiFiNetworkNames = new List<string>();
        /// <summary>
        /// Same copy-then-assign rule as NetworkInterfaces; saved as ExcludedWiFiNetworkNames, and
        /// an empty list with IncludeWiFiNetworks set triggers a confirmation in OK.
        /// </summary>
        public List<string> WiFiNetworkNames {
            get {
                return _wiFiNetworkNames;
            }
            set {
                if (!_wiFiNetworkNames.SequenceEqual(value)) {
                    _wiFiNetworkNames = value;
                    WiFiNetworkNamesChanged(this, new EventArgs());
                }
            }
        }

        private bool _thin = true;
        /// <summary>
        /// Inverse of the plan's RetainAll; the four retention counts below are saved whether or
        /// not thinning is on.
        /// </summary>
        public bool Thin {
            get {
                return _thin;
            }
            set {
                if (_thin != value) {
                    _thin = value;
                    ThinChanged(this, new EventArgs());
                }
            }
        }

        private int _thinHours = 1;
        public int ThinHours {
            get {
                return _thinHours;
            }
            set {
                if (_thinHours != value) {
                    _thinHours = value;
                    ThinHoursChanged(this, new EventArgs());
                }
            }
        }

        private int _thinDays = 1;
        public int ThinDays {
            get {
                return _thinDays;
            }
            set {
                if (_thinDays != value) {
                    _thinDays = value;
                    ThinDaysChanged(this, new EventArgs());
                }
            }
        }

        private int _thinWeeks = 1;
        public int ThinWeeks {
            get {
                return _thinWeeks;
            }
            set {
                if (_thinWeeks != value) {
                    _thinWeeks = value;
                    ThinWeeksChanged(this, new EventArgs());
                }
            }
        }

        private int _thinMonths = 1;
        public int ThinMonths {
            get {
                return _thinMonths;
            }
            set {
                if (_thinMonths != value) {
                    _thinMonths = value;
                    ThinMonthsChanged(this, new EventArgs());
                }
            }
        }

        private bool _budgetEnabled = true;
        /// <summary>
        /// On when the plan holds either a GB or a dollar budget. OK clears both budgets and then
        /// stores only the one that UseBudgetGB selects.
        /// </summary>
        public bool BudgetEnabled {
            get {
                return _budgetEnabled;
            }
            set {
                if (_budgetEnabled != value) {
                    _budgetEnabled = value;
                    BudgetEnabledChanged(this, new EventArgs());
                }
            }
        }

        private bool _useBudgetGB = true;
        /// <summary>
        /// Initialize sets this only when a budget exists: true for any storage other than S3, and
        /// on S3 true only if a GB budget is stored. Example: an S3 plan with only BudgetDollars
        /// loads as false.
        /// </summary>
        public bool UseBudgetGB {
            get {
                return _useBudgetGB;
            }
            set {
                if (_useBudgetGB != value) {
                    _useBudgetGB = value;
                    UseBudgetGBChanged(this, new EventArgs());
                }
            }
        }

        private double _budgetGB;
        /// <summary>
        /// Shows 0 when the plan has no GB budget; saved only while BudgetEnabled and UseBudgetGB
        /// are both true.
        /// </summary>
        public double BudgetGB {
            get {
                return _budgetGB;
            }
            set {
                if (_budgetGB != value) {
                    _budgetGB = value;
                    BudgetGBChanged(this, new EventArgs());
                }
            }
        }

        private bool _budgetDollarsEnabled;
        /// <summary>
        /// Set to IsAWS by Initialize, so it is true only for S3 storage.
        /// </summary>
        public bool BudgetDollarsEnabled {
            get {
                return _budgetDollarsEnabled;
            }
            set {
                if (_budgetDollarsEnabled != value) {
                    _budgetDollarsEnabled = value;
                    BudgetDollarsEnabledChanged(this, new EventArgs());
                }
            }
        }

        private double _budgetDollars;
        /// <summary>
        /// Shows 0 when the plan has no dollar budget; saved only when BudgetEnabled is true and
        /// UseBudgetGB is false.
        /// </summary>
        public double BudgetDollars {
            get {
                return _budgetDollars;
            }
            set {
                if (_budgetDollars != value) {
                    _budgetDollars = value;
                    BudgetDollarsChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedReportOption;
        /// <summary>
        /// 0 never, 1 always, 2 only when errors occur. These map to the email settings' when value
        /// in both directions; any stored when other than the latter two loads as 0.
        /// </summary>
        public int SelectedReportOption {
            get {
                return _selectedReportOption;
            }
            set {
                if (_selectedReportOption != value) {
                    _selectedReportOption = value;
                    SelectedReportOptionChanged(this, new EventArgs());
                }
            }
        }

        private bool _arqPremiumServerEnabled;
        /// <summary>
        /// Set by Initialize only when the plan has email settings, true when the storage provider
        /// type is ARQ_PREMIUM.
        /// </summary>
        public bool ArqPremiumServerEnabled {
            get {
                return _arqPremiumServerEnabled;
            }
            set {
                if (_arqPremiumServerEnabled != value) {
                    _arqPremiumServerEnabled = value;
                    ArqPremiumServerEnabledChanged(this, new EventArgs());
                }
            }
        }

        private bool _useCustomSMTPServer;
        /// <summary>
        /// Decides the type written by EmailSettingsFromIvars: custom when true, otherwise the
        /// ARQ_PREMIUM value. OK checks the from, to and hostname fields only for the custom type.
        /// </summary>
        public bool UseCustomSMTPServer {
            get {
                return _useCustomSMTPServer;
            }
            set {
                if (_useCustomSMTPServer != value) {
                    _useCustomSMTPServer = value;
                    UseCustomSMTPServerChanged(this, new EventArgs());
                }
            }
        }

        private string _reportFrom = "";
        public string ReportFrom {
            get {
                return _reportFrom;
            }
            set {
                if (!_reportFrom.Equals(value)) {
                    _reportFrom = value;
                    ReportFromChanged(this, new EventArgs());
                }
            }
        }

        private string _reportTo = "";
        public string ReportTo {
            get {
                return _reportTo;
            }
            set {
                if (!_reportTo.Equals(value)) {
                    _reportTo = value;
                    ReportToChanged(this, new EventArgs());
                }
            }
        }

        private string _reportSubject = "";
        public string ReportSubject {
            get {
                return _reportSubject;
            }
            set {
                if (!_reportSubject.Equals(value)) {
                    _reportSubject = value;
                    ReportSubjectChanged(this, new EventArgs());
                }
            }
        }

        private string _reportHostname = "";
        public string ReportHostname {
            get {
                return _reportHostname;
            }
            set {
                if (!_reportHostname.Equals(value)) {
                    _reportHostname = value;
                    ReportHostnameChanged(this, new EventArgs());
                }
            }
        }

        private int _reportPort = 25;
        /// <summary>
        /// Defaults to 25 and is written into the email settings whether or not a custom server is
        /// used.
        /// </summary>
        public int ReportPort {
            get {
                return _reportPort;
            }
            set {
                if (_reportPort != value) {
                    _reportPort = value;
                    ReportPortChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedConnectionSecurity;
        /// <summary>
        /// 0 none, 1 starttls, 2 tls; EmailSettingsFromIvars writes the matching string and
        /// Initialize maps it back.
        /// </summary>
        public int SelectedConnectionSecurity {
            get {
                return _selectedConnectionSecurity;
            }
            set {
                if (_selectedConnectionSecurity != value) {
                    _selectedConnectionSecurity = value;
                    SelectedConnectionSecurityChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedReportAuthenticationType;
        /// <summary>
        /// 1 means sasllogin and any other value none. With sasllogin and a custom server, OK
        /// requires ReportUsername to be filled in.
        /// </summary>
        public int SelectedReportAuthenticationType {
            get {
                return _selectedReportAuthenticationType;
            }
            set {
                if (_selectedReportAuthenticationType != value) {
                    _selectedReportAuthenticationType = value;
                    SelectedReportAuthenticationTypeChanged(this, new EventArgs());
                }
            }
        }

        private string _reportUsername = "";
        public string ReportUsername {
            get {
                return _reportUsername;
            }
            set {
                if (!_reportUsername.Equals(value)) {
                    _reportUsername = value;
                    ReportUsernameChanged(this, new EventArgs());
                }
            }
        }

        private string _reportPassword = "";
        /// <summary>
        /// Filled from the constructor's SMTP password argument, not from the plan. It is passed to
        /// SaveBackupPlan on its own and placed in the email settings only when non-empty.
        /// </summary>
        public string ReportPassword {
            get {
                return _reportPassword;
            }
            set {
                if (!_reportPassword.Equals(value)) {
                    _reportPassword = value;
                    ReportPasswordChanged(this, new EventArgs());
                }
            }
        }

        private bool _useAPFS;
        /// <summary>
        /// The flags from here down to IncludeFileListInActivityLog are copied straight across
        /// between plan and properties by Initialize and OK, with no checks.
        /// </summary>
        public bool UseAPFS {
            get {
                return _useAPFS;
            }
            set {
                if (_useAPFS != value) {
                    _useAPFS = value;
                    UseAPFSChanged(this, new EventArgs());
                }
            }
        }

        private bool _keepDeletedFiles;
        public bool KeepDeletedFiles {
            get {
                return _keepDeletedFiles;
            }
            set {
                if (_keepDeletedFiles != value) {
                    _keepDeletedFiles = value;
                    KeepDeletedFilesChanged(this, new EventArgs());
                }
            }
        }

        private bool _wakeAtBackupTime;
        public bool WakeAtBackupTime {
            get {
                return _wakeAtBackupTime;
            }
            set {
                if (_wakeAtBackupTime != value) {
                    _wakeAtBackupTime = value;
                    WakeAtBackupTimeChanged(this, new EventArgs());
                }
            }
        }

        private bool _preventSleepDuringBackup;
        public bool PreventSleepDuringBackup {
            get {
                return _preventSleepDuringBackup;
            }
            set {
                if (_preventSleepDuringBackup != value) {
                    _preventSleepDuringBackup = value;
                    PreventSleepDuringBackupChanged(this, new EventArgs());
                }
            }
        }

        private bool _doNotBackUpOnBattery;
        public bool DoNotBackUpOnBattery {
            get {
                return _doNotBackUpOnBattery;
            }
            set {
                if (_doNotBackUpOnBattery != value) {
                    _doNotBackUpOnBattery = value;
                    DoNotBackUpOnBatteryChanged(this, new EventArgs());
                }
            }
        }

        private bool _includeFileListInActivityLog;
        public bool IncludeFileListInActivityLog {
            get {
                return _includeFileListInActivityLog;
            }
            set {
                if (_includeFileListInActivityLog != value) {
                    _includeFileListInActivityLog = value;
                    IncludeFileListInActivityLogChanged(this, new EventArgs());
                }
            }
        }

        private bool _alertIfNoBackups;
        /// <summary>
        /// True when the plan has NoBackupsAlertDays; OK saves AlertDays when true and null
        /// otherwise.
        /// </summary>
        public bool AlertIfNoBackups {
            get {
                return _alertIfNoBackups;
            }
            set {
                if (_alertIfNoBackups != value) {
                    _alertIfNoBackups = value;
                    AlertIfNoBackupsChanged(this, new EventArgs());
                }
            }
        }

        private int _alertDays = 1;
        /// <summary>
        /// Keeps its default of 1 when the plan has no alert days, so enabling the alert later
        /// starts from 1.
        /// </summary>
        public int AlertDays {
            get {
                return _alertDays;
            }
            set {
                if (_alertDays != value) {
                    _alertDays = value;
                    AlertDaysChanged(this, new EventArgs());
                }
            }
        }

        private bool _showNotifications;
        /// <summary>
        /// With SelectedNotificationIndex this encodes the plan's two notify flags: index 0 saves
        /// NotifyOnSuccess, index 1 saves NotifyOnError. A plan with both flags set loads as index
        /// 0 and so saves with only NotifyOnSuccess.
        /// </summary>
        public bool ShowNotifications {
            get {
                return _showNotifications;
            }
            set {
                if (_showNotifications != value) {
                    _showNotifications = value;
                    ShowNotificationsChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedNotificationIndex;
        public int SelectedNotificationIndex {
            get {
                return _selectedNotificationIndex;
            }
            set {
                if (_selectedNotificationIndex != value) {
                    _selectedNotificationIndex = value;
                    SelectedNotificationIndexChanged(this, new EventArgs());
                }
            }
        }

        private int _threads = 2;
        /// <summary>
        /// Copied from the plan's ThreadCount by Initialize and written back unchanged by OK; 2
        /// only until Initialize runs.
        /// </summary>
        public int Threads {
            get {
                return _threads;
            }
            set {
                if (_threads != value) {
                    _threads = value;
                    ThreadsChanged(this, new EventArgs());
                }
            }
        }

        private long _cpuUsage;
        public long CPUUsage {
            get {
                return _cpuUsage;
            }
            set {
                if (_cpuUsage != value) {
                    _cpuUsage = value;
                    CPUUsageChanged(this, new EventArgs());
                }
            }
        }

        private int _selectedDatalessFilesIndex;
        /// <summary>
        /// The integer value of BackupPlan.DatalessFilesPolicy, cast in both directions, so the
        /// form's choices must follow that enum's order.
        /// </summary>
        public int SelectedDatalessFilesIndex {
            get {
                return _selectedDatalessFilesIndex;
            }
            set {
                if (_selectedDatalessFilesIndex != value) {
                    _selectedDatalessFilesIndex = value;
                    SelectedDatalessFilesIndexChanged(this, new EventArgs());
                }
            }
        }

        private long? _minFreeSpaceForMaterializeGB;
        /// <summary>
        /// Nullable comparison treats null and null as equal and null against a number as
        /// different, so only real changes raise the event.
        /// </summary>
        public long? MinFreeSpaceForMaterializeGB {
            get {
                return _minFreeSpaceForMaterializeGB;
            }
            set {
                if (_minFreeSpaceForMaterializeGB != value) {
                    _minFreeSpaceForMaterializeGB = value;
                    MinFreeSpaceForMaterializeGBChanged(this, new EventArgs());
                }
            }
        }

        private bool _preflight;
        /// <summary>
        /// True when the plan has a preflight script; OK saves the script and its arguments only
        /// while this is true, and null for both otherwise.
        /// </summary>
        public bool Preflight {
            get {
                return _preflight;
            }
            set {
                if (_preflight != value) {
                    _preflight = value;
                    PreflightChanged(this, new EventArgs());
                }
            }
        }

        private string _preflightScript = "";
        public string PreflightScript {
            get {
                return _preflightScript;
            }
            set {
                if (!_preflightScript.Equals(value)) {
                    _preflightScript = value;
                    PreflightScriptChanged(this, new EventArgs());
                }
            }
        }

        private string _preflightScriptArgs = "";
        public string PreflightScriptArgs {
            get {
                return _preflightScriptArgs;
            }
            set {
                if (!_preflightScriptArgs.Equals(value)) {
                    _preflightScriptArgs = value;
                    PreflightScriptArgsChanged(this, new EventArgs());
                }
            }
        }

        private bool _postflight;
        /// <summary>
        /// Same rule as Preflight, applied to the postflight script and its arguments.
        /// </summary>
        public bool Postflight {
            get {
                return _postflight;
            }
            set {
                if (_postflight != value) {
                    _postflight = value;
                    PostflightChanged(this, new EventArgs());
                }
            }
        }

        private string _postflightScript = "";
        public string PostflightScript {
            get {
                return _postflightScript;
            }
            set {
                if (!_postflightScript.Equals(value)) {
                    _postflightScript = value;
                    PostflightScriptChanged(this, new EventArgs());
                }
            }
        }

        private string _postflightScriptArgs = "";
        public string PostflightScriptArgs {
            get {
                return _postflightScriptArgs;
            }
            set {
                if (!_postflightScriptArgs.Equals(value)) {
                    _postflightScriptArgs = value;
                    PostflightScriptArgsChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Read from the plan in Initialize and never written back by OK.
        /// </summary>
        public bool Encrypt { get; private set; }

        private bool _objectLockAvailable;
        /// <summary>
        /// Taken from the plan by Initialize; OK does not write it back.
        /// </summary>
        public bool ObjectLockAvailable {
            get {
                return _objectLockAvailable;
            }
            set {
                if (_objectLockAvailable != value) {
                    _objectLockAvailable = value;
                    ObjectLockAvailableChanged(this, new EventArgs());
                }
            }
        }

        private bool _objectLockEnabled;
        /// <summary>
        /// True when the plan has ObjectLockDays; while it is on, OK requires ObjectLockDays and
        /// ObjectLockRefreshDays to be above 0.
        /// </summary>
        public bool ObjectLockEnabled {
            get {
                return _objectLockEnabled;
            }
            set {
                if (_objectLockEnabled != value) {
                    _objectLockEnabled = value;
                    ObjectLockEnabledChanged(this, new EventArgs());
                }
            }
        }

        private int _objectLockDays;
        /// <summary>
        /// Initialize first sets 30 and overwrites it with the plan's value when there is one, so a
        /// plan without a lock still shows 30 if the lock is turned on.
        /// </summary>
        public int ObjectLockDays {
            get {
                return _objectLockDays;
            }
            set {
                if (_objectLockDays != value) {
                    _objectLockDays = value;
                    ObjectLockDaysChanged(this, new EventArgs());
                }
            }
        }

        private int _objectLockRefreshDays;
        /// <summary>
        /// Saved as ObjectLockUpdateIntervalDays even when the lock is off, but checked for being
        /// above 0 only when it is on.
        /// </summary>
        public int ObjectLockRefreshDays {
            get {
                return _objectLockRefreshDays;
            }
            set {
                if (_objectLockRefreshDays != value) {
                    _objectLockRefreshDays = value;
                    ObjectLockRefreshDaysChanged(this, new EventArgs());
                }
            }
        }

        private bool _okEnabled;
        /// <summary>
        /// Kept in step by ResetOKEnabled: true when AllDrives is set or at least one folder plan
        /// exists.
        /// </summary>
        public bool OKEnabled {
            get {
                return _okEnabled;
            }
            set {
                if (_okEnabled != value) {
                    _okEnabled = value;
                    OKEnabledChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// True only for S3 storage; it gates the storage-class dialog in AddFolder and the dollar
        /// budget.
        /// </summary>
        public bool IsAWS { get; private set; }

        /// <summary>
        /// Stores the collaborators only; the properties are filled later by Initialize. The plan
        /// is rebuilt from its JSON into a new BackupPlan, so OK writes into that object rather
        /// than into theBackupPlan. A null theSMTPPassword leaves ReportPassword empty.
        /// </summary>
        public EditBackupPlanWindowController(Form theParentForm, BackupPlan theBackupPlan, StorageLocation theStorageLocation, string theEncryptionPassword, string theSMTPPassword, JObject theArqLicenseJSON, JArray theVolumesJSON) {
            _parentForm = theParentForm;
            _backupPlan = new BackupPlan(JSONSerialization.JObjectWithDictionary(theBackupPlan.ToJSON()));
            BackupPlanName = _backupPlan.Name;
            StorageLocation = theStorageLocation;
            _encryptionPassword = theEncryptionPassword;
            if (theSMTPPassword != null) {
                ReportPassword = theSMTPPassword;
            }
            _arqLicenseJSON = theArqLicenseJSON;
            _volumesJSON = theVolumesJSON;
            IsAWS = theStorageLocation.ProviderType.Equals(ProviderType.S3);
            

            if (theSMTPPassword != null) {
                ReportPassword = theSMTPPassword;
            }
        }


        /// <summary>
        /// Copies the working plan into the properties and then builds the form. It may run after
        /// the agent has supplied a new plan, so it empties the folder array first. Setters raise
        /// their events along the way and schedule setters call LoadBackupTimes; the form is
        /// created last, after every value is in place.
        /// </summary>
        private void Initialize() {
            _sortedBFPArray.RemoveAllObjects();
            // A plan whose only folder plan has AllDrives set is loaded in all-drives mode, the
            // shape OK produces. Otherwise a default all-drives plan is kept ready in case the
            // user switches mode.
            if (_backupPlan.BackupFolderPlansByUUID.Count == 1 && _backupPlan.BackupFolderPlansByUUID.Values.First().AllDrives) {
                _allDrivesFolderPlan = _backupPlan.BackupFolderPlansByUUID.Values.First();
                AllDrives = true;
                AllDrivesLabel = "Back up all drives";
            }
            else {
                _allDrivesFolderPlan = BackupFolderPlan.NewWithDefaults();
                _sortedBFPArray.SetBackupFolderPlans(_backupPlan.BackupFolderPlansByUUID);
            }

            int exclusionCount = _allDrivesFolderPlan.WildcardExcludeRules.Count + _allDrivesFolderPlan.RegexExcludeRules.Count + _allDrivesFolderPlan.ExcludedDrives.Count;
            // Example: 2 wildcard rules, 1 regex rule and no excluded drives give 'Back up all
            // drives (3 exclusions)'; a count of exactly 1 drops the s.
            AllDrivesLabel = "Back up all drives (" + exclusionCount + " exclusion" + (exclusionCount == 1 ? "" : "s") + ")";

            // An unrecognised class name leaves the index where it was, which is 0 on a first
            // load.
            if (_allDrivesFolderPlan.BlobStorageClass.Equals("STANDARD")) {
                SelectedAllDrivesStorageClassIndex = 0;
            }
            else if (_allDrivesFolderPlan.BlobStorageClass.Equals("STANDARD_IA")) {
                SelectedAllDrivesStorageClassIndex = 1;
            }
            else if (_allDrivesFolderPlan.BlobStorageClass.Equals("ONEZONE_IA")) {
                SelectedAllDrivesStorageClassIndex = 2;
            }
            else if (_allDrivesFolderPlan.BlobStorageClass.Equals("GLACIER")) {
                SelectedAllDrivesStorageClassIndex = 3;
            }
            else if (_allDrivesFolderPlan.BlobStorageClass.Equals("GLACIER_IR")) {
                SelectedAllDrivesStorageClassIndex = 4;
            }
            else if (_allDrivesFolderPlan.BlobStorageClass.Equals("DEEP_ARCHIVE")) {
                SelectedAllDrivesStorageClassIndex = 5;
            }

            // Day names are used only when stored as a List<string>; otherwise the list stays
            // empty and each day flag of the loaded schedule type becomes false.
            ScheduleType = _backupPlan.ScheduleJSON.GetStringValue("type", "Hourly");
            List<string> daysOfWeek = new List<string>();
            if (_backupPlan.ScheduleJSON.ContainsKey("daysOfWeek") && _backupPlan.ScheduleJSON["daysOfWeek"] is List<string>) {
                daysOfWeek = _backupPlan.ScheduleJSON["daysOfWeek"] as List<string>;
            }
            // Only the fields of the stored schedule type are loaded; the other types keep their
            // property defaults, and switching type in the dialog starts from those.
            if (ScheduleType.Equals("Hourly")) {
                NumberOfHours = _backupPlan.ScheduleJSON.GetIntValue("everyHours", 1);
                MinutesAfterHour = _backupPlan.ScheduleJSON.GetIntValue("minutesAfterHour", 0);
                HourlyMon = daysOfWeek.Contains("Mon");
                HourlyTue = daysOfWeek.Contains("Tue");
                HourlyWed = daysOfWeek.Contains("Wed");
                HourlyThu = daysOfWeek.Contains("Thu");
                HourlyFri = daysOfWeek.Contains("Fri");
                HourlySat = daysOfWeek.Contains("Sat");
                HourlySun = daysOfWeek.Contains("Sun");
            }
            else if (ScheduleType.Equals("Daily")) {
                DailyTime = _backupPlan.ScheduleJSON.GetStringValue("timeOfDay", "00:00");
                DailyMon = daysOfWeek.Contains("Mon");
                DailyTue = daysOfWeek.Contains("Tue");
                DailyWed = daysOfWeek.Contains("Wed");
                DailyThu = daysOfWeek.Contains("Thu");
                DailyFri = daysOfWeek.Contains("Fri");
                DailySat = daysOfWeek.Contains("Sat");
                DailySun = daysOfWeek.Contains("Sun");
            }
            else if (ScheduleType.Equals("Weekly")) {
                Weeks = _backupPlan.ScheduleJSON.GetIntValue("everyWeeks", 1);
                // An unrecognised day name leaves DayOfWeekSelectedIndex unchanged.
                string dayOfWeek = _backupPlan.ScheduleJSON.GetStringValue("dayOfWeek", "Mon");
                if (dayOfWeek.Equals("Mon")) {
                    DayOfWeekSelectedIndex = 0;
                }
                else if (dayOfWeek.Equals("Tue")) {
                    DayOfWeekSelectedIndex = 1;
                }
                else if (dayOfWeek.Equals("Wed")) {
                    DayOfWeekSelectedIndex = 2;
                }
                else if (dayOfWeek.Equals("Thu")) {
                    DayOfWeekSelectedIndex = 3;
                }
                else if (dayOfWeek.Equals("Fri")) {
                    DayOfWeekSelectedIndex = 4;
                }
                else if (dayOfWeek.Equals("Sat")) {
                    DayOfWeekSelectedIndex = 5;
                }
                else if (dayOfWeek.Equals("Sun")) {
                    DayOfWeekSelectedIndex = 6;
                }
                WeeklyTime = _backupPlan.ScheduleJSON.GetStringValue("timeOfDay", "00:00");
            }
            else if (ScheduleType.Equals("Manual")) {
                // nothing to do
            }

            StartWhenVolumeIsConnected = _backupPlan.ScheduleJSON.GetBoolValue("startWhenVolumeIsConnected", false);
            PauseDuringWindow = _backupPlan.ScheduleJSON.GetBoolValue("pauseDuringWindow", false);
            PauseFrom = _backupPlan.ScheduleJSON.GetStringValue("pauseFrom", "09:00");
            PauseTo = _backupPlan.ScheduleJSON.GetStringValue("pauseTo", "17:00");
            BackUpAndValidate = _backupPlan.ScheduleJSON.GetBoolValue("backUpAndValidate", StorageLocation.ProviderType.Equals(ProviderType.PCLOUD));

            ThrottleEnabled = _backupPlan.TransferRateJSON.GetBoolValue("enabled", false);
            // Throttle details are loaded only for an enabled limit; a disabled one keeps the
            // property defaults, which OK then writes into the transfer-rate settings.
            if (ThrottleEnabled) {
                ThrottleKBPS = _backupPlan.TransferRateJSON.GetIntValue("maxKBPS", 1);
                string scheduleType = _backupPlan.TransferRateJSON.GetStringValue("scheduleType", "Always");
                ThrottleAlways = scheduleType.Equals("Always");
                ThrottleFrom = _backupPlan.TransferRateJSON.GetStringValue("startTimeOfDay", "08:00");
                ThrottleTo = _backupPlan.TransferRateJSON.GetStringValue("endTimeOfDay", "17:00");
                List<string> throttlesDaysOfWeek = new List<string>();
                if (_backupPlan.TransferRateJSON.ContainsKey("daysOfWeek")) {
                    throttlesDaysOfWeek = _backupPlan.TransferRateJSON["daysOfWeek"] as List<string>;
                }
                ThrottleMon = throttlesDaysOfWeek.Contains("Mon");
                ThrottleTue = throttlesDaysOfWeek.Contains("Tue");
                ThrottleWed = throttlesDaysOfWeek.Contains("Wed");
                ThrottleThu = throttlesDaysOfWeek.Contains("Thu");
                ThrottleFri = throttlesDaysOfWeek.Contains("Fri");
                ThrottleSat = throttlesDaysOfWeek.Contains("Sat");
                ThrottleSun = throttlesDaysOfWeek.Contains("Sun");
            }

            IncludeNetworkInterfaces = _backupPlan.IncludeNetworkInterfaces;
            // The list fields are assigned directly, bypassing the setters, so no
            // NetworkInterfacesChanged or WiFiNetworkNamesChanged event fires while loading. The
            // contents are copied into new lists rather than sharing the plan's own lists.
            _networkInterfaces = new List<ArqNetworkInterface>();
            if (_backupPlan.ExcludedNetworkInterfaces != null) {
                _networkInterfaces.AddRange(_backupPlan.ExcludedNetworkInterfaces);
            }
            IncludeWiFiNetworks = _backupPlan.IncludeWiFiNetworks;
            _wiFiNetworkNames = new List<string>();
            if (_backupPlan.ExcludedWiFiNetworkNames != null) {
                _wiFiNetworkNames.AddRange(_backupPlan.ExcludedWiFiNetworkNames);
            }

            Thin = !_backupPlan.RetainAll;
            ThinHours = _backupPlan.RetainHours;
            ThinDays = _backupPlan.RetainDays;
            ThinWeeks = _backupPlan.RetainWeeks;
            ThinMonths = _backupPlan.RetainMonths;
            // Example: a non-S3 plan with BudgetGB 100 loads as enabled with UseBudgetGB true; an
            // S3 plan holding only BudgetDollars 20 loads as enabled with UseBudgetGB false.
            BudgetEnabled = _backupPlan.BudgetGB.HasValue || _backupPlan.BudgetDollars.HasValue;
            if (BudgetEnabled) {
                UseBudgetGB = !IsAWS || _backupPlan.BudgetGB.HasValue;
            }
            BudgetGB = _backupPlan.BudgetGB.HasValue ? _backupPlan.BudgetGB.Value : 0;
            BudgetDollarsEnabled = IsAWS;
            BudgetDollars = _backupPlan.BudgetDollars.HasValue ? _backupPlan.BudgetDollars.Value : 0;

            Dictionary<string, object> emailJSON = _backupPlan.EmailReportJSON;
            string when = "never";
            // Without email settings, every report property keeps its default and
            // SelectedReportOption stays 0.
            if (emailJSON != null) {
                when = emailJSON.GetStringValue("when", "never");
                if (when.Equals("always")) {
                    SelectedReportOption = 1;
                }
                else if (when.Equals("only when errors occur")) {
                    SelectedReportOption = 2;
                }
                else {
                    SelectedReportOption = 0;
                }
                ArqPremiumServerEnabled = StorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM);
                string type = emailJSON.GetStringValue("type", "custom");
                // A custom server is chosen unless the storage is ARQ_PREMIUM and the stored type
                // is also ARQ_PREMIUM.
                UseCustomSMTPServer = !ArqPremiumServerEnabled || !type.Equals(ProviderType.ARQ_PREMIUM);
                ReportFrom = emailJSON.GetStringValue("fromAddress", "");
                ReportTo = emailJSON.GetStringValue("toAddress", "");
                ReportSubject = emailJSON.GetStringValue("subject", "");
                ReportHostname = emailJSON.GetStringValue("hostname", "");
                ReportPort = emailJSON.GetIntValue("port", 25);
                // The connectionSecurity string wins when present. Settings that only carry the
                // startTLS flag map true to 1 and false to 0.
                string connectionSecurity = emailJSON.GetStringValue("connectionSecurity", null);
                if (connectionSecurity != null) {
                    if (connectionSecurity.Equals("starttls")) {
                        SelectedConnectionSecurity = 1;
                    }
                    else if (connectionSecurity.Equals("tls")) {
                        SelectedConnectionSecurity = 2;
                    }
                    else {
                        SelectedConnectionSecurity = 0;
                    }
                }
                else {
                    if (emailJSON.GetBoolValue("startTLS", false)) {
                        SelectedConnectionSecurity = 1;
                    }
                    else {
                        SelectedConnectionSecurity = 0;
                    }
                }
                // Only sasllogin changes the authentication index; any other value leaves it where
                // it was.
                string authenticationType = emailJSON.GetStringValue("authenticationType", "none");
                if (authenticationType.Equals("sasllogin")) {
                    SelectedReportAuthenticationType = 1;
                }
                ReportUsername = emailJSON.GetStringValue("username", "");
            }

            UseAPFS = _backupPlan.UseAPFSSnapshots;
            KeepDeletedFiles = _backupPlan.KeepDeletedFiles;
            WakeAtBackupTime = _backupPlan.WakeForBackup;
            PreventSleepDuringBackup = _backupPlan.PreventSleep;
            DoNotBackUpOnBattery = _backupPlan.PauseOnBattery;
            IncludeFileListInActivityLog = _backupPlan.IncludeFileListInActivityLog;
            AlertIfNoBackups = _backupPlan.NoBackupsAlertDays.HasValue;
            if (AlertIfNoBackups) {
                AlertDays = _backupPlan.NoBackupsAlertDays.Value;
            }
            ShowNotifications = _backupPlan.NotifyOnError || _backupPlan.NotifyOnSuccess;
            SelectedNotificationIndex = _backupPlan.NotifyOnSuccess ? 0 : 1;
            Threads = _backupPlan.ThreadCount;
            CPUUsage = _backupPlan.CpuUsage;
            SelectedDatalessFilesIndex = (int)_backupPlan.DatalessFilesOption;
            MinFreeSpaceForMaterializeGB = _backupPlan.MinFreeSpaceForMaterializeGB;
            Preflight = _backupPlan.PreflightScript != null;
            if (Preflight) {
                if (_backupPlan.PreflightScript != null) {
                    PreflightScript = _backupPlan.PreflightScript;
                }
                else {
                    PreflightScript = "";
                }
                if (_backupPlan.PreflightScriptArgs != null) {
                    PreflightScriptArgs = _backupPlan.PreflightScriptArgs;
                }
                else {
                    PreflightScriptArgs = "";
                }
            }
            Postflight = _backupPlan.PostflightScript != null;
            if (Postflight) {
                if (_backupPlan.PostflightScript != null) {
                    PostflightScript = _backupPlan.PostflightScript;
                }
                else {
                    PostflightScript = "";
                }
                if (_backupPlan.PostflightScriptArgs != null) {
                    PostflightScriptArgs = _backupPlan.PostflightScriptArgs;
                }
                else {
                    PostflightScriptArgs = "";
                }
            }
            // Encrypt has a private setter, so this assignment is the only place its value comes
            // from.
            Encrypt = _backupPlan.IsEncrypted;

            ObjectLockAvailable = _backupPlan.ObjectLockAvailable;
            ObjectLockEnabled = _backupPlan.ObjectLockDays.HasValue;
            ObjectLockDays = 30;
            if (_backupPlan.ObjectLockDays.HasValue) {
                ObjectLockDays = (int)_backupPlan.ObjectLockDays.Value;
            }
            ObjectLockRefreshDays = (int)_backupPlan.ObjectLockUpdateIntervalDays;

            // Filling the folder array did not pass through ResetOKEnabled, so OKEnabled is
            // recomputed here.
            ResetOKEnabled();

            // Called once more so the times are shown even if no schedule setter saw a change
            // while loading.
            LoadBackupTimes();
            // The form is created last, so it is built against fully loaded values; none of the
            // events raised above could reach handlers it attaches.
            _form = new EditBackupPlanForm(this);
        }

        /// <summary>
        /// Keeps the handler, then either loads at once or first asks the agent, on a worker
        /// thread, for the plan with buckets added. On that path the loading window's
        /// ShowModalDialog blocks this call while the worker runs. The result is marshalled back
        /// with _parentForm.BeginInvoke, where the loading window is hidden and either the error is
        /// shown and Cancel reported, or the returned plan is loaded and the dialog shown.
        /// </summary>
        public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> handler) {
            _handler = handler;
            if (_backupPlan.NeedsArq5Buckets) {
                LoadingWindowController lwc = new LoadingWindowController(_parentForm, "Loading Arq 5 settings");
                new Thread(() => {
                    FError myError = null;
                    // Reading PlanDbId.Value throws InvalidOperationException if the plan has no
                    // stored id.
                    BackupPlan updated = ArqAgentAPI.Shared.BackupPlanWithArq5BucketsAdded(_backupPlan.PlanDbId.Value, ref myError);
                    _parentForm.BeginInvoke(new Action(() => {
                        // Runs on the UI thread and first hides the loading window that is
                        // blocking the outer call.
                        lwc.HideModalDialog();
                        if (updated == null) {
                            MessageBox.Show(myError.Description, "Error");
                            // Initialize has not created _form on this path, so only the
                            // handler is told.
                            _handler(ModalResponse.Cancel);
                        } else {
                            // The agent's plan replaces the working copy, so Initialize loads from
                            // it rather than from the plan given to the constructor.
                            _backupPlan = updated;
                            Initialize();
                            _form.ShowDialog(_parentForm);
                        }
                    }));
                }).Start();
                // The worker is started before this call, so it may finish early; its BeginInvoke
                // callback still waits for the UI message loop that this modal window keeps
                // running.
                lwc.ShowModalDialog();
            }
            else {
                // No agent call is needed on this path: load and show directly. ShowDialog blocks
                // until the form closes.
                Initialize();
                _form.ShowDialog(_parentForm);
            }
        }

        /// <summary>
        /// Opens the exclusion editor for the all-drives plan. On OK the edited plan replaces the
        /// held one and the label is rebuilt with the same count rule as Initialize.
        /// </summary>
        public void EditAllDrivesExclusionRules() {
            EditAllDrivesWindowController wc = new EditAllDrivesWindowController(_form, _allDrivesFolderPlan);
            wc.ShowModalWindowWithCompletionHandler((response) => {
                if (response == ModalResponse.OK) {
                    _allDrivesFolderPlan = wc.AllDrivesFolderPlan;
                    int exclusionCount = _allDrivesFolderPlan.WildcardExcludeRules.Count + _allDrivesFolderPlan.RegexExcludeRules.Count + _allDrivesFolderPlan.ExcludedDrives.Count;
                    AllDrivesLabel = "Back up all drives (" + exclusionCount + " exclusion" + (exclusionCount == 1 ? "" : "s") + ")";
                }
            });
        }

        /// <summary>
        /// Lets the user pick a JSON file, converts its Windows path to the Unix-style path the
        /// file manager takes, and replaces the folder list with the file's contents. On failure
        /// the error set by the failing step is shown; on success OKEnabled is refreshed, since the
        /// list may have become empty or non-empty.
        /// </summary>
        public void Import() {
            OpenFileDialog openPanel = new OpenFileDialog();
            openPanel.Title = "Select Arq File Selections JSON file";
            openPanel.DefaultExt = "json";
            if (openPanel.ShowDialog(_form) == DialogResult.OK) {
                string path = openPanel.FileName;
                FError error = null;
                string unixPath = Strings.GetUnixPathForWindowsPath(path, ref error);
                // Short-circuit: if the path conversion fails, ImportFromFile is skipped and the
                // conversion's error is the one shown.
                if (unixPath == null || !ImportFromFile(unixPath, ref error)) {
                    new AlertWindowController("Error", error.Description).ShowModalDialog(_form, null);
                } else {
                    ResetOKEnabled();
                }
            }
        }

        /// <summary>
        /// Writes the current folder list to a file the user names, in the same key-per-plan shape
        /// that ImportFromFile reads; the all-drives plan is not part of it.
        /// </summary>
        public void Export() {
            SaveFileDialog savePanel = new SaveFileDialog();
            savePanel.Title = "Export File Selections JSON";
            savePanel.DefaultExt = "json";
            if (savePanel.ShowDialog(_form) == DialogResult.OK) {
                string path = savePanel.FileName;
                FError error = null;
                string unixPath = Strings.GetUnixPathForWindowsPath(path, ref error);
                if (unixPath == null || !ExportToFile(unixPath, ref error)) {
                    new AlertWindowController("Error", error.Description).ShowModalDialog(_form, null);
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory, decodes it as UTF-8 and expects a JSON object with one
        /// folder plan per property, as ExportToFile writes it. The parsed set replaces the current
        /// list in one step, so a failure before SetBackupFolderPlans leaves the old list in place.
        /// Returns false with error filled; exceptions become an FError with code -1 and the
        /// exception message.
        /// </summary>
        bool ImportFromFile(string thePath, ref FError error) {
            using (MemoryStream stream = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(thePath, stream, ref error)) {
                    return false;
                }
                byte[] data = stream.ToArray();

                try {
                    JObject jsonFromFile = JSONSerialization.JObjectWithString(Encoding.UTF8.GetString(data), ref error);
                    if (jsonFromFile == null) {
                        return false;
                    }

                    Dictionary<string, BackupFolderPlan> theBFPs = new Dictionary<string, BackupFolderPlan>();
                    foreach (var item in jsonFromFile) {
                        string key = item.Key;
                        // Each property value is cast to JObject, and its key is kept exactly as
                        // it appears in the file.
                        BackupFolderPlan value = new BackupFolderPlan(item.Value as JObject);
                        // For any storage other than S3, imported plans are forced to STANDARD
                        // whatever class the file names.
                        if (!StorageLocation.ProviderType.Equals(ProviderType.S3)) {
                            value.BlobStorageClass = "STANDARD";
                        }
                        theBFPs[key] = value;
                    }
                    // Replaces the previous selections entirely rather than merging, then tells
                    // listeners the list has changed.
                    _sortedBFPArray.SetBackupFolderPlans(theBFPs);
                    BackupFolderPlansChanged(this, new EventArgs());
                }
                catch (Exception ex) {
                    error = new FError("EditBackupPlanWindowControllerErrorDomain", -1, ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Serializes each folder plan's JSON under its BackupFolderUUID and writes the result
        /// atomically, passing the file's directory and full path to the file manager. Returns
        /// false with error set if serializing or writing fails.
        /// </summary>
        bool ExportToFile(string thePath, ref FError error) {
            Dictionary<string, object> backupFolderPlansByUUID = new Dictionary<string, object>();
            foreach (BackupFolderPlan bfp in _sortedBFPArray.SortedBackupFolderPlans()) {
                backupFolderPlansByUUID[bfp.BackupFolderUUID] = bfp.ToJSON();
            }

            byte[] outData = JSONSerialization.DataWithObject(backupFolderPlansByUUID, ref error);
            if (outData == null) {
                return false;
            }

            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(thePath), outData, "file selections json", thePath, ref error)) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Asks for a folder, then builds a new folder plan with a random UUID, empty rule lists,
        /// STANDARD storage class and the selected node's path, mount point, disk identifier and
        /// relative path. Its name is the last component of the selected path.
        /// </summary>
        public void AddFolder() {
            SelectFolderWindowController wc = new SelectFolderWindowController(_form, true, "Add");
            wc.ShowModalDialogWithCompletionHandler((response) => {
                if (response == ModalResponse.OK) {
                    FolderNode node = wc.SelectedFolderNode;
                    string selectedPath = node.Path;
                    var bfp = new BackupFolderPlan();
                    bfp.BackupFolderUUID = Strings.StringWithRandomUUID();
                    bfp.Name = Strings.GetLastPathComponent(selectedPath);
                    bfp.IgnoredRelativePaths = new List<string>();
                    bfp.WildcardExcludeRules = new List<string>();
                    bfp.RegexExcludeRules = new List<string>();
                    bfp.ExcludedDrives = new List<Dictionary<string, object>>();
                    bfp.UseDiskIdentifier = false;
                    bfp.BlobStorageClass = "STANDARD";
                    bfp.LocalPath = selectedPath;
                    bfp.LocalMountPoint = node.MountPoint;
                    // The mount point is checked before anything is stored, so a refused folder
                    // leaves the list unchanged and the alert is the only result.
                    if (bfp.LocalMountPoint == null) {
                        new AlertWindowController("Error", "Missing mount point for folder").ShowModalDialog(_form, null);
                        return;
                    }
                    bfp.DiskIdentifier = node.DiskIdentifier;
                    bfp.RelativePath = node.RelativePath;

                    // On S3 the plan is added only if the storage-class dialog ends with OK. The
                    // event and the OK refresh below run after that call returns, so they reflect
                    // the new plan only if its completion handler has run by then.
                    if (IsAWS) {
                        ChooseStorageClassWindowController cscwc = new ChooseStorageClassWindowController(_form, bfp);
                        cscwc.ShowModalWindowWithCompletionHandler((response2) => {
                            if (response2 == ModalResponse.OK) {
                                _sortedBFPArray.UpdateBackupFolderPlan(bfp);
                            }
                        });
                    }
                    else {
                        _sortedBFPArray.UpdateBackupFolderPlan(bfp);
                    }
                    BackupFolderPlansChanged(this, new EventArgs());
                    ResetOKEnabled();
                }
            });
        }

        /// <summary>
        /// Removes the plan at the selected position of the sorted list, then signals the change
        /// and refreshes OKEnabled; the selection index itself is not changed here.
        /// </summary>
        public void RemoveFolder() {
            if (SelectedBackupFolderPlanIndex >= 0) {
                // The index points into SortedBackupFolderPlans, the same ordering
                // BackupFolderPlans exposes to the form.
                _sortedBFPArray.RemoveBackupFolderPlan(_sortedBFPArray.SortedBackupFolderPlans()[SelectedBackupFolderPlanIndex]);
                BackupFolderPlansChanged(this, new EventArgs());
                ResetOKEnabled();
            }
        }

        /// <summary>
        /// Finds the volume whose diskIdentifier equals the plan's, or passes null when none
        /// matches, and opens the folder editor. On OK the editor's returned plan is stored through
        /// UpdateBackupFolderPlan, the same call AddFolder uses for new plans.
        /// </summary>
        public void EditFolder() {
            if (SelectedBackupFolderPlanIndex >= 0) {
                BackupFolderPlan bfp = _sortedBFPArray.SortedBackupFolderPlans()[SelectedBackupFolderPlanIndex];
                JObject volume = null;
                foreach (JToken volumeToken in _volumesJSON) {
                    JObject theVolume = volumeToken as JObject;
                    // The first volume with a matching diskIdentifier wins and the search stops
                    // there.
                    if (JObjects.StringValue(theVolume, "diskIdentifier").Equals(bfp.DiskIdentifier)) {
                        volume = theVolume;
                        break;
                    }
                }
                EditBackupFolderPlanWindowController wc = new EditBackupFolderPlanWindowController(_form, bfp, volume);
                wc.ShowModalWindowWithCompletionHandler((response, updatedBFP) => {
                    if (response == ModalResponse.OK) {
                        _sortedBFPArray.UpdateBackupFolderPlan(updatedBFP);
                        BackupFolderPlansChanged(this, new EventArgs());
                        ResetOKEnabled();
                    }
                });
            }
        }

        /// <summary>
        /// Asks the agent synchronously for the current interfaces and offers only those with a BSD
        /// name not already listed. Example: the agent reports en0, en1 and one with no BSD name
        /// while en0 is listed, so only en1 is offered. An empty offer list shows an alert instead
        /// of the dialog.
        /// </summary>
        public void AddNetworkInterface() {
            FError error = null;
            var networkInterfacesJSON = ArqAgentAPI.Shared.NetworkInterfaces(ref error);
            if (networkInterfacesJSON == null) {
                ShowAlert("Error", error.Description);
                return;
            }
            var networkInterfaces = new List<ArqNetworkInterface>();
            foreach (var nic in networkInterfacesJSON) {
                var anic = new ArqNetworkInterface(nic as JObject);
                networkInterfaces.Add(anic);
            }

            var bsdNames = new List<string>();
            foreach (var nic in NetworkInterfaces) {
                bsdNames.Add(nic.BSDName);
            }
            var filteredNetworkInterfaces = new List<ArqNetworkInterface>();
            foreach (var nic in networkInterfaces) {
                var bsdName = nic.BSDName;
                if (bsdName != null && !bsdNames.Contains(bsdName)) {
                    filteredNetworkInterfaces.Add(nic);
                }
            }

            if (filteredNetworkInterfaces.Count == 0) {
                ShowAlert("Error", "No unselected network interfaces found");
                return;
            }

            var wc = new SelectNetworkInterfaceWindowController(_form, filteredNetworkInterfaces, IncludeNetworkInterfaces);
            wc.ShowModalWindowWithCompletionHandler((response, intf) => {
                if (response == ModalResponse.OK) {
                    // The list is copied before adding; assigning a new list is what lets the
                    // SequenceEqual check in the setter see a change.
                    var list = new List<ArqNetworkInterface>(NetworkInterfaces);
                    list.Add(intf);
                    NetworkInterfaces = list;
                }
            });
        }

        /// <summary>
        /// Copies the list, removes the selected row and assigns the copy, then clears the
        /// selection so the old index cannot point past the shorter list.
        /// </summary>
        public void RemoveNetworkInterface() {
            if (SelectedNetworkInterfaceIndex >= 0) {
                List<ArqNetworkInterface> list = new List<ArqNetworkInterface>(NetworkInterfaces);
                list.RemoveAt(SelectedNetworkInterfaceIndex);
                NetworkInterfaces = list;
                SelectedNetworkInterfaceIndex = -1;
            }
        }

        /// <summary>
        /// Opens the name entry dialog with the current mode and names. On OK the returned name is
        /// appended to a copy of the list and assigned, so the setter fires.
        /// </summary>
        public void AddWiFiNetwork() {
            EnterWiFiNameWindowController wc = new EnterWiFiNameWindowController(_form, IncludeWiFiNetworks, WiFiNetworkNames);
            wc.ShowModalWindowWithCompletionHandler((response, ssid) => {
                if (response == ModalResponse.OK) {
                    List<string> list = new List<string>(WiFiNetworkNames);
                    list.Add(ssid);
                    WiFiNetworkNames = list;
                }
            });
        }

        /// <summary>
        /// Same copy, remove and clear-selection steps as RemoveNetworkInterface, applied to the
        /// WiFi names.
        /// </summary>
        public void RemoveWiFiNetwork() {
            if (SelectedWiFiNetworkIndex >= 0) {
                List<string> list = new List<string>(WiFiNetworkNames);
                list.RemoveAt(SelectedWiFiNetworkIndex);
                WiFiNetworkNames = list;
                SelectedWiFiNetworkIndex = -1;
            }
        }

        /// <summary>
        /// Sends a test message through the agent using the unsaved report properties. The request
        /// runs on a worker thread while the loading window blocks this call, and the result
        /// returns to the UI thread through MainForm.Shared.BeginInvoke.
        /// </summary>
        public void TestEmailSettings() {
            LoadingWindowController loadingWC = new LoadingWindowController(_form, "Sending test email message");
            new Thread(() => {
                FError myError = null;
                Dictionary<string, object> settings = EmailSettingsFromIvars();
                settings.SetIfNotNil("password", ReportPassword);
                bool ret = ArqAgentAPI.Shared.TestEmailSettings(settings, ref myError);
                MainForm.Shared.BeginInvoke(new Action(() => {
                    loadingWC.HideModalDialog();
                    if (ret) {
                        new AlertWindowController("Success", "Test email was sent.").ShowModalDialog(_form, null);
                    }
                    else {
                        // A failure whose user info carries a ConnectionLog entry opens the SMTP
                        // error window; any other failure shows a plain alert with the
                        // description.
                        if (myError.UserInfo.ContainsKey("ConnectionLog")) {
                            SMTPErrorWindowController wc = new SMTPErrorWindowController(_form, myError);
                            wc.ShowModalWindow();
                        }
                        else {
                            new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
                        }
                    }
                }));
            }).Start();
            loadingWC.ShowModalDialog();
        }

        /// <summary>
        /// Works on the saved plan through its database id, independent of the dialog's unsaved
        /// edits; a plan without an id has not been saved yet and is refused with an alert.
        /// </summary>
        public void ChangeEncryptionPassword() {
            if (!_backupPlan.PlanDbId.HasValue) {
                new AlertWindowController("Backup plan not created yet", "Please save the backup plan before changing the encryption password.").ShowModalDialog(_form, null);
                return;
            }
            ChangeEncryptionPasswordWindowController wc = new ChangeEncryptionPasswordWindowController(_form, _backupPlan.PlanDbId.Value);
            wc.ShowModalWindowWithCompletionHandler((response) => {
                if (response == ModalResponse.OK) {
                    new AlertWindowController("Success", "The encryption password for this backup set was successfully changed.").ShowModalDialog(_form, null);
                }
            });
        }

        /// <summary>
        /// Validates in a fixed order and returns at the first problem, usually after an alert and
        /// a switch to the relevant tab page. Settings are copied into the working plan as they
        /// pass, so an early return leaves earlier parts already written; every later OK rewrites
        /// them from the properties. Only when every check passes is the plan saved on a worker
        /// thread while the loading window blocks this call.
        /// </summary>
        public void OK() {
            // Same condition as ResetOKEnabled, checked again here because OK is public and can be
            // called whatever the button state.
            if (!AllDrives && _sortedBFPArray.SortedBackupFolderPlans().Count == 0) {
                new AlertWindowController("No files selected", "Please configure files to back up.").ShowModalDialog(_form, null);
                return;
            }

            if (BackupPlanName.Length == 0) {
                new AlertWindowController("No name for backup plan", "Please choose a name for the backup plan.").ShowModalDialog(_form, null);
                return;
            }

            // In all-drives mode the chosen storage-class index goes back into the all-drives
            // plan, and the folder array is reduced to that single plan. That is the shape
            // Initialize recognises as all-drives mode on the next load.
            if (AllDrives) {

                if (SelectedAllDrivesStorageClassIndex == 0) {
                    _allDrivesFolderPlan.BlobStorageClass = "STANDARD";
                }
                else if (SelectedAllDrivesStorageClassIndex == 1) {
                    _allDrivesFolderPlan.BlobStorageClass = "STANDARD_IA";
                }
                else if (SelectedAllDrivesStorageClassIndex == 2) {
                    _allDrivesFolderPlan.BlobStorageClass = "ONEZONE_IA";
                }
                else if (SelectedAllDrivesStorageClassIndex == 3) {
                    _allDrivesFolderPlan.BlobStorageClass = "GLACIER";
                }
                else if (SelectedAllDrivesStorageClassIndex == 4) {
                    _allDrivesFolderPlan.BlobStorageClass = "GLACIER_IR";
                }
                else if (SelectedAllDrivesStorageClassIndex == 5) {
                    _allDrivesFolderPlan.BlobStorageClass = "DEEP_ARCHIVE";
                }
                _sortedBFPArray.RemoveAllObjects();
                _sortedBFPArray.UpdateBackupFolderPlan(_allDrivesFolderPlan);
            }

            _backupPlan.Name = BackupPlanName;
            // Taken from the folder array after the all-drives step, so in all-drives mode it
            // holds only the all-drives plan.
            _backupPlan.BackupFolderPlansByUUID = _sortedBFPArray.BackupFolderPlansByUUID();

            // Passing true makes ScheduleJSONFromIvars show its own alert; a null result then only
            // needs the switch to tab page 1.
            Dictionary<string, object> newScheduleJSON = ScheduleJSONFromIvars(true);
            if (newScheduleJSON == null) {
                SelectedTabPageIndex = 1;
                return;
            }

            _backupPlan.ScheduleJSON = newScheduleJSON;

            // Throttle times are checked only for an enabled limit with a schedule; with Always or
            // a disabled limit they are saved unchecked.
            if (ThrottleEnabled && !ThrottleAlways) {
                Match match = Regex.Match(ThrottleFrom, "^\\d\\d:\\d\\d$");
                if (!match.Success) {
                    ShowAlert("Invalid transfer rate limit start time", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                    return;
                }
                match = Regex.Match(ThrottleTo, "^\\d\\d:\\d\\d$");
                if (!match.Success) {
                    ShowAlert("Invalid transfer rate limit end time", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                    return;
                }
            }

            List<string> throttleDaysOfWeek = new List<string>();
            if (ThrottleMon) {
                throttleDaysOfWeek.Add("Mon");
            }
            if (ThrottleTue) {
                throttleDaysOfWeek.Add("Tue");
            }
            if (ThrottleWed) {
                throttleDaysOfWeek.Add("Wed");
            }
            if (ThrottleThu) {
                throttleDaysOfWeek.Add("Thu");
            }
            if (ThrottleFri) {
                throttleDaysOfWeek.Add("Fri");
            }
            if (ThrottleSat) {
                throttleDaysOfWeek.Add("Sat");
            }
            if (ThrottleSun) {
                throttleDaysOfWeek.Add("Sun");
            }
            // At least one day is required only for an enabled, scheduled limit.
            if (ThrottleEnabled && !ThrottleAlways && throttleDaysOfWeek.Count == 0) {
                ShowAlert("No days chosen for transfer rate limit", "Please choose at least 1 day of the week to enable transfer rate limiting");
                return;
            }
            // The whole transfer-rate block is rebuilt and saved even when the limit is disabled,
            // so the plan keeps its days, times and rate.
            Dictionary<string, object> transferRateJSON = new Dictionary<string, object>();
            transferRateJSON["enabled"] = ThrottleEnabled;
            transferRateJSON["scheduleType"] = ThrottleAlways ? "Always": "Scheduled";
            transferRateJSON["startTimeOfDay"] = ThrottleFrom;
            transferRateJSON["endTimeOfDay"] = ThrottleTo;
            transferRateJSON["daysOfWeek"] = throttleDaysOfWeek;
            transferRateJSON["maxKBPS"] = ThrottleKBPS;
            _backupPlan.TransferRateJSON = transferRateJSON;

            if (IncludeNetworkInterfaces && NetworkInterfaces.Count == 0) {
                ModalResponse networkResponse = ModalResponse.Cancel;
                // networkResponse is read right after ShowModalDialog returns, so saving goes on
                // only if the callback has already set it to OK by then; any other outcome leaves
                // Cancel and returns to tab page 2.
                new AlertWindowController("No network interfaces selected", "You've configured the backup plan so it can't use any network interface. Do you want to save anyway?", "Save Anyway", "Cancel").ShowModalDialog(_form, (r) => {
                    networkResponse = r;
                });
                if (networkResponse != ModalResponse.OK) {
                    SelectedTabPageIndex = 2;
                    return;
                }
            }

            // Same confirmation as above for an empty WiFi list, also returning to tab page 2.
            if (IncludeWiFiNetworks && WiFiNetworkNames.Count == 0) {
                ModalResponse wifiResponse = ModalResponse.Cancel;
                new AlertWindowController("No WiFi networks selected", "You've configured the backup plan so it can't use any WiFi network. Do you want to save anyway?", "Save Anyway", "Cancel").ShowModalDialog(_form, (r) => {
                    wifiResponse = r;
                });
                if (wifiResponse != ModalResponse.OK) {
                    SelectedTabPageIndex = 2;
                    return;
                }
            }

            // Network and WiFi choices are written into the plan only after both confirmations
            // have passed.
            _backupPlan.IncludeNetworkInterfaces = IncludeNetworkInterfaces;
            _backupPlan.ExcludedNetworkInterfaces = NetworkInterfaces;
            _backupPlan.IncludeWiFiNetworks = IncludeWiFiNetworks;
            _backupPlan.ExcludedWiFiNetworkNames = WiFiNetworkNames;

            _backupPlan.RetainAll = !Thin;
            _backupPlan.RetainHours = ThinHours;
            _backupPlan.RetainDays = ThinDays;
            _backupPlan.RetainWeeks = ThinWeeks;
            _backupPlan.RetainMonths = ThinMonths;
            // Both budgets are cleared first so that at most one of them is saved.
            _backupPlan.BudgetGB = null;
            _backupPlan.BudgetDollars = null;
            if (BudgetEnabled) {
                if (UseBudgetGB) {
                    _backupPlan.BudgetGB = BudgetGB;
                }
                else {
                    _backupPlan.BudgetDollars = BudgetDollars;
                }
            }

            // The report settings are stored before they are checked, and the checks read them
            // back from that dictionary with defaults.
            _backupPlan.EmailReportJSON = EmailSettingsFromIvars();

            // Nothing is required when reports are set to never. Otherwise a subject is needed;
            // for a custom server also from, to and hostname, plus a username when authentication
            // is not none.
            if (!_backupPlan.EmailReportJSON.GetStringValue("when", "never").Equals("never")) {
                if (_backupPlan.EmailReportJSON.GetStringValue("subject", "").Length == 0) {
                    ShowAlert("Missing email subject", "Please enter a subject");
                    SelectedTabPageIndex = 4;
                    return;
                }
                if (_backupPlan.EmailReportJSON.GetStringValue("type", "").Equals("custom")) {
                    if ((_backupPlan.EmailReportJSON.GetStringValue("fromAddress", "").Length == 0) || (_backupPlan.EmailReportJSON.GetStringValue("toAddress", "").Length == 0) || (_backupPlan.EmailReportJSON.GetStringValue("hostname", "")).Length == 0) {
                        ShowAlert("Missing SMTP settings", "Please fill in the missing SMTP settings.");
                        SelectedTabPageIndex = 4;
                        return;
                    }
                    if (!_backupPlan.EmailReportJSON.GetStringValue("authenticationType", "none").Equals("none") && _backupPlan.EmailReportJSON.GetStringValue("username", "").Length == 0) {
                        ShowAlert("Missing SMTP authentication settings", "Please fill in the missing SMTP authentication settings.");
                        SelectedTabPageIndex = 4;
                        return;
                    }
                }
            }

            _backupPlan.UseAPFSSnapshots = UseAPFS;
            _backupPlan.KeepDeletedFiles = KeepDeletedFiles;
            _backupPlan.WakeForBackup = WakeAtBackupTime;
            _backupPlan.PreventSleep = PreventSleepDuringBackup;
            _backupPlan.PauseOnBattery = DoNotBackUpOnBattery;
            _backupPlan.IncludeFileListInActivityLog = IncludeFileListInActivityLog;
            if (AlertIfNoBackups) {
                _backupPlan.NoBackupsAlertDays = AlertDays;
            }
            else {
                _backupPlan.NoBackupsAlertDays = null;
            }
            // Example: ShowNotifications true with index 1 saves NotifyOnError true and
            // NotifyOnSuccess false; ShowNotifications false clears both.
            _backupPlan.NotifyOnError = ShowNotifications && SelectedNotificationIndex == 1;
            _backupPlan.NotifyOnSuccess = ShowNotifications && SelectedNotificationIndex == 0;
            _backupPlan.ThreadCount = Threads;
            _backupPlan.CpuUsage = CPUUsage;
            // Casts back to the enum that Initialize cast from.
            _backupPlan.DatalessFilesOption = (BackupPlan.DatalessFilesPolicy)SelectedDatalessFilesIndex;
            _backupPlan.MinFreeSpaceForMaterializeGB = MinFreeSpaceForMaterializeGB;
            _backupPlan.PreflightScript = Preflight ? PreflightScript : null;
            _backupPlan.PreflightScriptArgs = Preflight ? PreflightScriptArgs : null;
            _backupPlan.PostflightScript = Postflight ? PostflightScript : null;
            _backupPlan.PostflightScriptArgs = Postflight ? PostflightScriptArgs : null;

            // Both lock values must be above 0 only while the lock is enabled; a disabled lock
            // saves null days.
            if (ObjectLockEnabled) {
                if (ObjectLockDays <= 0) {
                    new AlertWindowController("Invalid immutability days value", "Please enter a positive integer for immutable days.").ShowModalDialog(_form, null);
                    return;
                }
                if (ObjectLockRefreshDays <= 0) {
                    new AlertWindowController("Invalid immutability refresh days value", "Please enter a positive integer for immutability refresh days.").ShowModalDialog(_form, null);
                    return;
                }
                _backupPlan.ObjectLockDays = ObjectLockDays;
            } else {
                _backupPlan.ObjectLockDays = null;
            }
            _backupPlan.ObjectLockUpdateIntervalDays = ObjectLockRefreshDays;

            // The save runs on a worker thread while this modal loading window blocks. On failure
            // the error is shown and the edit dialog stays open for another try; on success the
            // form is hidden and closed and the handler gets OK.
            LoadingWindowController wc = new LoadingWindowController(_form, "Saving backup plan");
            new Thread(() => {
                FError myError = null;
                // ReportPassword travels beside the plan in this call, not inside it.
                BackupPlan ret = ArqAgentAPI.Shared.SaveBackupPlan(_backupPlan, _encryptionPassword, ReportPassword, ref myError);
                MainForm.Shared.BeginInvoke(new Action(() => {
                    wc.HideModalDialog();
                    if (ret == null) {
                        new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
                    }
                    else {
                        _form.Visible = false;
                        _form.Close();
                        _handler(ModalResponse.OK);
                    }
                }));
            }).Start();
            wc.ShowModalDialog();
        }

        /// <summary>
        /// Discards the edits: the working plan is never saved, and the handler gets Cancel after
        /// the form is hidden and closed.
        /// </summary>
        public void Cancel() {
            _form.Visible = false;
            _form.Close();
            _handler(ModalResponse.Cancel);
        }

        /// <summary>
        /// Called after each change to AllDrives or the folder list; the OKEnabled setter raises
        /// its event only when the result flips.
        /// </summary>
        void ResetOKEnabled() {
            OKEnabled = AllDrives || _sortedBFPArray.SortedBackupFolderPlans().Count > 0;
        }

        /// <summary>
        /// Builds the schedule dictionary from the properties, or returns null at the first invalid
        /// value, alerting only when showAlertOnError is true. LoadBackupTimes passes false so that
        /// previews stay silent and can run before the form exists; OK passes true. Keys shared by
        /// all types are added after the type-specific part.
        /// </summary>
        Dictionary<string, object> ScheduleJSONFromIvars(bool showAlertOnError) {
            Dictionary<string, object> retval = new Dictionary<string, object>();

            if (ScheduleType.Equals("Hourly")) {
                retval["type"] = "Hourly";
                // Only 0 is refused here; any other value is written as everyHours.
                if (NumberOfHours == 0) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid number of hours", "Please enter a positive integer");
                    }
                    return null;
                }
                retval["everyHours"] = NumberOfHours;
                if ((MinutesAfterHour < 0) || (MinutesAfterHour > 59)) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid minutes after hour", "Please enter a value between 0 and 59");
                    }
                    return null;
                }
                retval["minutesAfterHour"] = MinutesAfterHour;

                List<string> daysOfWeek = new List<string>();
                if (HourlyMon) {
                    daysOfWeek.Add("Mon");
                }
                if (HourlyTue) {
                    daysOfWeek.Add("Tue");
                }
                if (HourlyWed) {
                    daysOfWeek.Add("Wed");
                }
                if (HourlyThu) {
                    daysOfWeek.Add("Thu");
                }
                if (HourlyFri) {
                    daysOfWeek.Add("Fri");
                }
                if (HourlySat) {
                    daysOfWeek.Add("Sat");
                }
                if (HourlySun) {
                    daysOfWeek.Add("Sun");
                }
                if (daysOfWeek.Count == 0) {
                    if (showAlertOnError) {
                        ShowAlert("No days chosen for hourly schedule", "Please choose at least 1 day of the week to enable backups");
                    }
                    return null;
                }
                retval["daysOfWeek"] = daysOfWeek;
            }
            else if (ScheduleType.Equals("Daily")) {
                retval["type"] = "Daily";

                Match match = Regex.Match(DailyTime, "^\\d\\d:\\d\\d$");
                if (!match.Success) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid daily time of day", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                    }
                    return null;
                }
                // The pattern guarantees exactly two digits on each side of the colon, so these
                // substrings are the hour and the minute. Example: '07:45' gives 7 and 45, while
                // '24:00' passes the pattern but fails hour > 23.
                int hour = int.Parse(DailyTime.Substring(0, 2));
                int minute = int.Parse(DailyTime.Substring(3));
                if ((hour < 0) || (hour > 23) || (minute < 0) || (minute > 59)) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid daily time of day", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                    }
                    return null;
                }
                retval["timeOfDay"] = DailyTime;
                
                List<string> daysOfWeek = new List<string>();
                if (DailyMon) {
                    daysOfWeek.Add("Mon");
                }
                if (DailyTue) {
                    daysOfWeek.Add("Tue");
                }
                if (DailyWed) {
                    daysOfWeek.Add("Wed");
                }
                if (DailyThu) {
                    daysOfWeek.Add("Thu");
                }
                if (DailyFri) {
                    daysOfWeek.Add("Fri");
                }
                if (DailySat) {
                    daysOfWeek.Add("Sat");
                }
                if (DailySun) {
                    daysOfWeek.Add("Sun");
                }
                if (daysOfWeek.Count == 0) {
                    if (showAlertOnError) {
                        ShowAlert("No days chosen for daily schedule", "Please choose at least 1 day of the week to enable backups");
                    }
                    return null;
                }
                retval["daysOfWeek"] = daysOfWeek;
            }
            else if (ScheduleType.Equals("Weekly")) {
                retval["type"] = "Weekly";
                // Index 0 is Mon and 6 is Sun, the same order Initialize uses when loading
                // dayOfWeek.
                string[] daysOfWeek = {
                    "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"
                };
                retval["dayOfWeek"] = daysOfWeek[DayOfWeekSelectedIndex];

                Match match = Regex.Match(WeeklyTime, "^\\d\\d:\\d\\d$");
                if (!match.Success) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid weekly time of day", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                    }
                    return null;
                }
                retval["timeOfDay"] = WeeklyTime;

                if (Weeks <= 0) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid number of weeks", "Please enter a positive integer");
                    }
                    return null;
                }
                retval["everyWeeks"] = Weeks;

                // Second check of the same pattern; its else branch adds the hour 0-23 and minute
                // 0-59 range check.
                match = Regex.Match(WeeklyTime, "^\\d\\d:\\d\\d$");
                if (!match.Success) {
                    if (showAlertOnError) {
                        ShowAlert("Invalid weekly time of day", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                    }
                    return null;
                }
                else {
                    int hour = int.Parse(WeeklyTime.Substring(0, 2));
                    int minute = int.Parse(WeeklyTime.Substring(3));
                    if ((hour < 0) || (hour > 23) || (minute < 0) || (minute > 59)) {
                        if (showAlertOnError) {
                            ShowAlert("Invalid weekly time of day", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                        }
                        return null;
                    }
                }
            }
            else {
                // Any type string other than Hourly, Daily or Weekly is saved as Manual.
                retval["type"] = "Manual";
            }

            retval["startWhenVolumeIsConnected"] = StartWhenVolumeIsConnected;

            // An empty pause time is allowed and skips the pattern check; pause times get no hour
            // or minute range check.
            if (PauseFrom.Length > 0 && !Regex.Match(PauseFrom, "^\\d\\d:\\d\\d$").Success) {
                if (showAlertOnError) {
                    ShowAlert("Invalid pause window start time", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                }
                return null;
            }
            if (PauseTo.Length > 0 && !Regex.Match(PauseTo, "^\\d\\d:\\d\\d$").Success) {
                if (showAlertOnError) {
                    ShowAlert("Invalid pause window end time", "Please enter a 2-digit hour and 2-digit minute like '09:00'");
                }
                return null;
            }

            retval["pauseDuringWindow"] = PauseDuringWindow;
            retval.SetIfNotNil("pauseFrom", PauseFrom);
            retval.SetIfNotNil("pauseTo", PauseTo);

            retval["backUpAndValidate"] = BackUpAndValidate;

            return retval;
        }

        /// <summary>
        /// Builds the email report dictionary from the properties, mapping the three index
        /// properties back to strings: report option to when, connection security to none, starttls
        /// or tls, and authentication to sasllogin or none. Both OK and TestEmailSettings use it.
        /// </summary>
        Dictionary<string, object> EmailSettingsFromIvars() {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            string when = "never";
            if (SelectedReportOption == 1) {
                when = "always";
            }
            else if (SelectedReportOption == 2) {
                when = "only when errors occur";
            }
            retval["when"] = when;
            retval.SetIfNotNil("subject", ReportSubject);
            retval.SetIfNotNil("fromAddress", ReportFrom);
            retval.SetIfNotNil("toAddress", ReportTo);
            // ProviderType.ARQ_PREMIUM doubles as the email type string, matching how Initialize
            // compares the stored type.
            string providerType = UseCustomSMTPServer ? "custom" : ProviderType.ARQ_PREMIUM;
            retval["type"] = providerType;
            retval.SetIfNotNil("hostname", ReportHostname);
            retval["port"] = ReportPort;
            retval.SetIfNotNil("username", ReportUsername);
            string connectionSecurity = "none";
            if (SelectedConnectionSecurity == 1) {
                connectionSecurity = "starttls";
            }
            else if (SelectedConnectionSecurity == 2) {
                connectionSecurity = "tls";
            }
            retval["connectionSecurity"] = connectionSecurity;
            retval["authenticationType"] = (SelectedReportAuthenticationType == 1) ? "sasllogin" : "none";
            // The password is added only when non-empty, so an empty field adds no password key.
            if (ReportPassword != null && ReportPassword.Length > 0) {
                retval["password"] = ReportPassword;
            }
            return retval;
        }

        /// <summary>
        /// Shows a modal alert owned by _form, so it can only be used after Initialize has created
        /// the form.
        /// </summary>
        void ShowAlert(string theMessageText, string theInformativeText) {
            AlertWindowController wc = new AlertWindowController(theMessageText, theInformativeText);
            wc.ShowModalDialog(_form, null);
        }

        /// <summary>
        /// Refreshes LastBackupTime and NextBackupTime for the schedule as currently edited. It
        /// validates silently, copies the working plan through a JSON round trip and puts the new
        /// schedule on the copy, so the working plan's own schedule stays untouched until OK. The
        /// agent call runs on the calling thread.
        /// </summary>
        void LoadBackupTimes() {
            Dictionary<string, object> newScheduleJSON = ScheduleJSONFromIvars(false);
            if (newScheduleJSON == null) {
                // -- marks an invalid schedule, the same text used when the agent call fails or a
                // time is missing.
                LastBackupTime = "--";
                NextBackupTime = "--";
                return;
            }
            
            BackupPlan bp = new BackupPlan(Newtonsoft.Json.Linq.JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(_backupPlan.ToJSON())));
            bp.ScheduleJSON = newScheduleJSON;

            FError error = null;
            JObject backupTimesJSON = ArqAgentAPI.Shared.BackupTimesForBackupPlan(bp, ref error);
            if (backupTimesJSON == null) {
                LastBackupTime = "--";
                NextBackupTime = "--";
                return;
            }

            DateTime? lastBackupTime = backupTimesJSON.DateValue("lastBackupTime");
            if (lastBackupTime.HasValue) {
                // ToLocalTime converts the agent's time to local time, and format g gives the
                // current culture's short date followed by its short time.
                LastBackupTime = lastBackupTime.Value.ToLocalTime().ToString("g");
            }
            else {
                LastBackupTime = "--";
            }

            DateTime? nextBackupTime = backupTimesJSON.DateValue("nextBackupTime");
            if (nextBackupTime.HasValue) {
                NextBackupTime = nextBackupTime.Value.ToLocalTime().ToString("g");
            }
            else {
                NextBackupTime = "--";
            }
        }
    }
}
