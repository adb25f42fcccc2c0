/*
 * Holds one backup plan's settings and converts them to and from JSON dictionaries. A plan is
 * built in one of two ways. NewWithDefaults gives every setting a starting value and adds one
 * default folder plan. FromJSON or the JObject constructor reads each key and supplies defaults
 * for a missing schedule, transfer-rate or email-report dictionary, a zero thread count and a
 * missing free-space minimum. ToJSON writes the same keys back, leaves out unset nullable values
 * and null scripts, and nests each BackupFolderPlan and ArqNetworkInterface through their own
 * ToJSON. The nested ExcludeExpression class tests a path or filename against one exclusion
 * pattern, either literal or with * and ? wildcards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;
using System.Security.AccessControl;

namespace Selrinor
{
	public class BackupPlan
	{
		static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Version stamped on plans made by NewWithDefaults; the JSON constructor copies whatever
        /// version is stored without comparing it to this value.
        /// </summary>
        public static readonly int CURRENT_BACKUP_PLAN_VERSION = 2;

        /// <summary>
        /// Works out once per pattern whether it has a slash, starts with one, or has wildcards, so
        /// Matches only has to pick a branch. Patterns with a slash are tested against the absolute
        /// path, all others against the filename alone.
        /// </summary>
        public class ExcludeExpression
        {
            private string _stringValue;
            private bool _startsWithSlash;
            private bool _containsSlash;
            private bool _containsWildCards;
            private string _regex;

            public ExcludeExpression(string theString)
            {
                // Lowercasing here and again in Matches makes every comparison case-insensitive,
                // so a pattern "Cache.TMP" matches a file named "cache.tmp".
                _stringValue = theString.ToLowerInvariant ();
                _startsWithSlash = _stringValue.StartsWith("/");
                _containsSlash = _stringValue.Contains("/");
                _containsWildCards = _stringValue.Contains("*") || _stringValue.Contains("?");
                if (_containsWildCards) {
                    // Only * and ? become wildcards; every other character is escaped first, so
                    // "*.tmp" becomes "^.*\.tmp$". The regex is anchored, so IsMatch needs the
                    // whole text to match: "*.tmp" does not match "a.tmp.bak".
                    _regex = "^" + Regex.Escape(_stringValue).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                }
            }

            public bool Matches(string theAbsolutePath, string theFilename)
            {
                theAbsolutePath = theAbsolutePath.ToLowerInvariant();
                theFilename = theFilename.ToLowerInvariant();

                if (_containsSlash) {
                    if (_containsWildCards) {
                        if (Regex.IsMatch (theAbsolutePath, _regex)) {
                            return true;
                        }
                    } else {
                        if (_startsWithSlash) {
                            if (theAbsolutePath.Equals (_stringValue)) {
                                return true;
                            }
                        } else {
                            if (theAbsolutePath.EndsWith (_stringValue)) {
                                return true;
                            }
                        }
                    }
                } else {
                    if (_containsWildCards) {
                        if (Regex.IsMatch (theFilename, _regex)) {
                            return true;
                        }
                    } else {
                        if (theFilename.Equals (_stringValue)) {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

		/// <summary>
		/// The explicit numbers are what ToJSON writes and the constructor casts back, so changing
		/// them changes how stored plans are read.
		/// </summary>
		public enum DatalessFilesPolicy
		{
			kDatalessFilesOptionError=0,
			kDatalessFilesOptionIgnore=1,
			kDatalessFilesOptionMaterialize=2
		}

		public enum FilesOption
		{
			/// <summary>
			/// Numbering starts at 1, so a zero value matches no member.
			/// </summary>
			kFilesOptionAllDrives=1,
			kFilesOptionSelectedFiles=2,
            kFilesOptionSMB=3
		}

		public enum PathState
		{
			kBackupPlanPathOff=0,
			kBackupPlanPathOn=1
		}

        public bool Active { get; set; }
        public bool Managed { get; set; }
        public string ProGroupUUID { get; set; }
        public int Version { get; set; }
        public long? PlanDbId { get; set; }

        public DateTime CreationDateUtc { get; set; }
        public DateTime UpdatedDateUtc { get; set; }
        public long? StorageLocationDbId { get; set; }
        public bool IsEncrypted { get; set; }
        /// <summary>
        /// Free-form settings dictionaries; after the JObject constructor or NewWithDefaults,
        /// ScheduleJSON and TransferRateJSON are never null.
        /// </summary>
        public Dictionary<string, object> ScheduleJSON { get; set; }
        public bool RetainAll { get; set; }
        public int RetainHours { get; set; }
        public int RetainDays { get; set; }
        public int RetainWeeks { get; set; }
        public int RetainMonths { get; set; }
        public bool UseAPFSSnapshots { get; set; }
        public bool KeepDeletedFiles { get; set; }
        public bool WakeForBackup { get; set; }
        public bool PreventSleep { get; set; }
        public bool NotifyOnError { get; set; }
        public bool NotifyOnSuccess { get; set; }
        public Dictionary<string, object> TransferRateJSON { get; set; }
		public bool IncludeNetworkInterfaces { get; set; }
        public List<ArqNetworkInterface> ExcludedNetworkInterfaces { get; set; }
        public bool IncludeWiFiNetworks { get; set; }
        public List<string> ExcludedWiFiNetworkNames { get; set; }
        public Dictionary<string, object> EmailReportJSON { get; set; }
        public int? NoBackupsAlertDays { get; set; }
        public string Name { get; set; }
        public string PlanUUID { get; set; }
        public int ThreadCount { get; set; }
		public BackupPlan.DatalessFilesPolicy DatalessFilesOption { get; set; }
        public long? MinFreeSpaceForMaterializeGB { get; set; }
        public bool PauseOnBattery { get; set; }
        public bool IncludeNewVolumes { get; set; }
        public bool UseBuzhash { get; set; }
        public double? BudgetGB { get; set; }
        public double? BudgetDollars { get; set; }
        public long CpuUsage { get; set; }
        public string PreflightScript { get; set; }
        public string PreflightScriptArgs { get; set; }
        public string PostflightScript { get; set; }
        public string PostflightScriptArgs { get; set; }
        public bool NeedsArq5Buckets { get; set; }
        public bool Arq5UseS3IA { get; set; }
        public bool IncludeFileListInActivityLog { get; set; }
        public bool ObjectLockAvailable { get; set; }

        public long? ObjectLockDays { get; set; }
        public long ObjectLockUpdateIntervalDays { get; set; }
        public bool BackupSetIsInitialized { get; set; }
        public bool CreatedAtProConsole { get; set; }
        public long? TotalStoredBytes { get; set; }
		public bool HasBeenRun { get; set; }

        /// <summary>
        /// NewWithDefaults keys each entry by the folder plan's BackupFolderUUID, while the
        /// constructor uses the JSON property names as they stand.
        /// </summary>
        public Dictionary<string, BackupFolderPlan> BackupFolderPlansByUUID { get; set; }
        public DateTime? LastBackedUpUtc { get; set; }

        private List<ExcludeExpression> _excludeExpressions = new List<ExcludeExpression>();

        private Dictionary<string, HashSet<string>> _slashedSelectedPathsByDiskIdentifier = new Dictionary<string, HashSet<string>>();

        public static string GetErrorDomain()
        {
            return "BackupPlanErrorDomain";
        }

        /// <summary>
        /// Serializes the dictionary to a JSON string and parses it back, so nested dictionaries
        /// and lists become JObject and JArray tokens the constructor can read. Any exception,
        /// whether from serializing or from the constructor, becomes an FError with code -1, and
        /// the method returns null.
        /// </summary>
        public static BackupPlan FromJSON(Dictionary<string, object> theJSON, ref FError error)
        {
            try
            {
                return new BackupPlan(JObject.Parse(JsonConvert.SerializeObject(theJSON)));
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        public BackupPlan(JObject theJSON)
        {
			this.Active = theJSON.BoolValue ("active");
			this.Managed = theJSON.BoolValue ("managed");
			this.ProGroupUUID = theJSON.StringValue ("proGroupUUID");
			this.Version = theJSON.IntValue ("version");
			this.PlanDbId = theJSON.LongValueOrNull ("id");
			// The explicit cast throws if DateValue yields no date; when called through FromJSON,
			// that exception is reported as an FError.
			this.CreationDateUtc = (DateTime)theJSON.DateValue ("creationTime");
			this.UpdatedDateUtc = (DateTime)theJSON.DateValue ("updateTime");
			this.StorageLocationDbId = theJSON.LongValueOrNull ("storageLocationId");
			this.IsEncrypted = theJSON.BoolValue ("isEncrypted");
			this.ScheduleJSON = theJSON.DictionaryValue ("scheduleJSON");
			if (this.ScheduleJSON == null)
			{
				this.ScheduleJSON = DefaultScheduleJSON();
			}
            // Nested arrays can still be JArray tokens here. Replacing one with a List<string>
            // gives the same value type that DefaultScheduleJSON stores, so ["Mon","Fri"] becomes
            // a two-item list.
            if (this.ScheduleJSON.ContainsKey("daysOfWeek") && this.ScheduleJSON["daysOfWeek"] is JArray)
            {
                this.ScheduleJSON["daysOfWeek"] = (this.ScheduleJSON["daysOfWeek"] as JArray).ToObject<List<string>>();
            }
			this.RetainAll = theJSON.BoolValue ("retainAll");
			this.RetainHours = theJSON.IntValue ("retainHours");
			this.RetainDays = theJSON.IntValue ("retainDays");
			this.RetainWeeks = theJSON.IntValue ("retainWeeks");
			this.RetainMonths = theJSON.IntValue ("retainMonths");
			this.UseAPFSSnapshots = theJSON.BoolValue ("useAPFSSnapshots");
			this.KeepDeletedFiles = theJSON.BoolValue ("keepDeletedFiles");
			this.WakeForBackup = theJSON.BoolValue ("wakeForBackup");
			this.PreventSleep = theJSON.BoolValue ("preventSleep");
			this.NotifyOnError = theJSON.BoolValue ("notifyOnError");
			this.NotifyOnSuccess = theJSON.BoolValue ("notifyOnSuccess");

			this.TransferRateJSON = theJSON.DictionaryValue ("transferRateJSON");
			if (this.TransferRateJSON == null) {
				this.TransferRateJSON = DefaultTransferRateJSON ();
			}
            // Same JArray-to-List<string> conversion as for the schedule, matching
            // DefaultTransferRateJSON's value type.
            if (this.TransferRateJSON.ContainsKey("daysOfWeek") && this.TransferRateJSON["daysOfWeek"] is JArray)
            {
                this.TransferRateJSON["daysOfWeek"] = (this.TransferRateJSON["daysOfWeek"] as JArray).ToObject<List<string>>();
			}

			this.IncludeNetworkInterfaces = theJSON.BoolValue ("includeNetworkInterfaces");
			// When the key is absent, ExcludedNetworkInterfaces becomes an empty list, so ToJSON
			// can enumerate it.
			if (theJSON ["excludedNetworkInterfaces"] != null) {
                List<ArqNetworkInterface> nis = new List<ArqNetworkInterface> ();
				// The cast to JArray throws if the value is not an array, and an element that is
				// not an object reaches ArqNetworkInterface as null because of the as cast.
				foreach (JToken jt in (JArray)theJSON ["excludedNetworkInterfaces"]) {
					ArqNetworkInterface ni = new ArqNetworkInterface (jt as JObject);
					nis.Add (ni);
				}
                this.ExcludedNetworkInterfaces = nis;
			} else {
				this.ExcludedNetworkInterfaces = new List<ArqNetworkInterface> ();
			}

			this.IncludeWiFiNetworks = theJSON.BoolValue ("includeWiFiNetworks");
			this.ExcludedWiFiNetworkNames = theJSON.StringListValue ("excludedWiFiNetworkNames");

			this.EmailReportJSON = theJSON.DictionaryValue ("emailReportJSON");
			// The default is chosen by testing the key in theJSON, not the result of
			// DictionaryValue, so it applies only when the key is absent.
			if (theJSON ["emailReportJSON"] == null) {
				this.EmailReportJSON = DefaultEmailReportJSON ();
			}
			this.NoBackupsAlertDays = theJSON.IntValueOrNull ("noBackupsAlertDays");
			this.Name = theJSON.StringValue ("name");
			this.PlanUUID = theJSON.StringValue ("planUUID");
			this.ThreadCount = theJSON.IntValue ("threadCount");
			// A stored value of 0 becomes 5 threads, while NewWithDefaults starts new plans at 2.
			if(this.ThreadCount == 0){
				this.ThreadCount = 5;
			}
			// Stored as the enum's integer value; ToJSON writes it back with the matching int
			// cast.
			this.DatalessFilesOption = (BackupPlan.DatalessFilesPolicy)theJSON.IntValue("datalessFilesOption");
            this.MinFreeSpaceForMaterializeGB = theJSON.LongValueOrNull("minFreeSpaceForMaterializeGB");
            // A missing value defaults to 10 GB, the same figure NewWithDefaults uses.
            if (!MinFreeSpaceForMaterializeGB.HasValue)
            {
                MinFreeSpaceForMaterializeGB = 10L;
            }
			this.PauseOnBattery = theJSON.BoolValue("pauseOnBattery");
			this.IncludeNewVolumes = theJSON.BoolValue("includeNewVolumes");
			this.UseBuzhash = theJSON.BoolValue ("useBuzhash");
			this.BudgetGB = theJSON.DoubleValueOrNull ("budgetGB");
			this.BudgetDollars = theJSON.DoubleValueOrNull ("budgetDollars");

			this.CpuUsage = theJSON.IntValue ("cpuUsage");
			this.PreflightScript = theJSON.StringValue ("preflightScript");
			this.PreflightScriptArgs = theJSON.StringValue ("preflightScriptArgs");
			this.PostflightScript = theJSON.StringValue ("postflightScript");
			this.PostflightScriptArgs = theJSON.StringValue ("postflightScriptArgs");

            this.NeedsArq5Buckets = theJSON.BoolValue("needsArq5Buckets");
            this.Arq5UseS3IA = theJSON.BoolValue("arq5UseS3IA");
            this.IncludeFileListInActivityLog = theJSON.BoolValue("includeFileListInActivityLog");
            this.ObjectLockAvailable = theJSON.BoolValue("objectLockAvailable");
            this.ObjectLockDays = theJSON.LongValueOrNull("objectLockDays");
            this.ObjectLockUpdateIntervalDays = theJSON.LongValue("objectLockUpdateIntervalDays");
            this.BackupSetIsInitialized = theJSON.BoolValue("backupSetIsInitialized");
            this.CreatedAtProConsole = theJSON.BoolValue("createdAtProConsole");
            this.LastBackedUpUtc = theJSON.DateValue("lastBackedUp");
            this.TotalStoredBytes = theJSON.LongValueOrNull("totalStoredBytes");
			this.HasBeenRun = theJSON.BoolValue("hasBeenRun");

            // Always created, even when the key is missing, so ToJSON can iterate it without a
            // null check.
            this.BackupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
			JObject bfpsJSON = theJSON ["backupFolderPlansByUUID"] as JObject;
			if (bfpsJSON != null) {
				foreach (JProperty prop in bfpsJSON.Properties ()) {
					string key = prop.Name;
					// An entry whose value is not an object reaches BackupFolderPlan as null
					// because of the as cast.
					BackupFolderPlan bfp = new BackupFolderPlan (prop.Value as JObject);
					this.BackupFolderPlansByUUID [key] = bfp;
				}
			}
        }

		/// <summary>
		/// Builds a plan with a fresh random PlanUUID, both timestamps equal, retention of 24
		/// hours, 30 days, 52 weeks and 60 months, and one default BackupFolderPlan. PlanDbId,
		/// StorageLocationDbId and the budgets stay null, so ToJSON omits them.
		/// </summary>
		public static BackupPlan NewWithDefaults()
		{
			BackupPlan ret = new BackupPlan ();
			ret.Active = true;
			ret.Version = BackupPlan.CURRENT_BACKUP_PLAN_VERSION;

            ret.CreationDateUtc = System.DateTime.UtcNow;
            // Copying CreationDateUtc instead of reading UtcNow a second time keeps the two
            // timestamps identical.
            ret.UpdatedDateUtc = ret.CreationDateUtc;
            ret.PlanUUID = Strings.StringWithRandomUUID ();
            ret.ScheduleJSON = DefaultScheduleJSON();
            ret.RetainAll = true;
            ret.RetainHours = 24;
            ret.RetainDays = 30;
            ret.RetainWeeks = 52;
            ret.RetainMonths = 60;
            ret.UseAPFSSnapshots = true;
            ret.KeepDeletedFiles = false;
            ret.WakeForBackup = false;
            ret.PreventSleep = false;
            ret.NotifyOnError = true;
            ret.NotifyOnSuccess = false;
            ret.TransferRateJSON = DefaultTransferRateJSON();
            ret.ExcludedNetworkInterfaces = new List<ArqNetworkInterface>();
            ret.ExcludedWiFiNetworkNames = new List<string>();
            ret.EmailReportJSON = DefaultEmailReportJSON();
            ret.NoBackupsAlertDays = 5;
            ret.Name = "Backup Plan";
            ret.ThreadCount = 2;
            ret.DatalessFilesOption = DatalessFilesPolicy.kDatalessFilesOptionError;
            ret.MinFreeSpaceForMaterializeGB = 10L;
            ret.PauseOnBattery = false;
            ret.IncludeNewVolumes = false;
            ret.UseBuzhash = false;
            ret.BudgetGB = null;
            ret.BudgetDollars = null;
            ret.CpuUsage = 25L;
            ret.ObjectLockUpdateIntervalDays = 30L;

            BackupFolderPlan bfp = BackupFolderPlan.NewWithDefaults();
            ret.BackupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
            ret.BackupFolderPlansByUUID.Add(bfp.BackupFolderUUID, bfp);

            return ret;
		}
		/// <summary>
		/// Produces keys matching those the constructor reads. proGroupUUID, id, storageLocationId,
		/// noBackupsAlertDays, minFreeSpaceForMaterializeGB, the budgets, the four script fields
		/// and objectLockDays are written only when set. The settings dictionaries and
		/// ExcludedWiFiNetworkNames are stored by reference, so editing them in the result also
		/// changes this plan.
		/// </summary>
		public Dictionary<string, object> ToJSON(){
			Dictionary<string,object> ret = new Dictionary<string,object>();
			// Add throws on a duplicate key, so each key is written once; the indexer writes used
			// for some keys would overwrite instead.
			ret.Add ("active", this.Active);
			ret ["managed"] = this.Managed;
			if (this.ProGroupUUID != null) {
				ret ["proGroupUUID"] = this.ProGroupUUID;
			}
			ret.Add("version", this.Version);
			Dictionaries.SetDate (ret, "creationTime", this.CreationDateUtc);
			Dictionaries.SetDate (ret, "updateTime", this.UpdatedDateUtc);
			if (this.PlanDbId.HasValue) {
				ret.Add ("id", this.PlanDbId.Value);
			}
			if (this.StorageLocationDbId.HasValue) {
				ret.Add ("storageLocationId", this.StorageLocationDbId.Value);
			}
			ret.Add ("isEncrypted", this.IsEncrypted);
			ret.Add("scheduleJSON", this.ScheduleJSON);
			ret.Add ("retainAll", this.RetainAll);
			ret.Add ("retainHours", this.RetainHours);
			ret.Add ("retainDays", this.RetainDays);
			ret.Add ("retainWeeks", this.RetainWeeks);
			ret.Add ("retainMonths", this.RetainMonths);
			ret.Add ("useAPFSSnapshots", this.UseAPFSSnapshots);
			ret.Add ("keepDeletedFiles", this.KeepDeletedFiles);
			ret.Add ("wakeForBackup", this.WakeForBackup);
			ret.Add ("preventSleep", this.PreventSleep);
			ret.Add ("notifyOnError", this.NotifyOnError);
			ret.Add ("notifyOnSuccess", this.NotifyOnSuccess);
			ret.Add ("transferRateJSON", this.TransferRateJSON);

			ret.Add ("includeNetworkInterfaces", this.IncludeNetworkInterfaces);
            List<Dictionary<string, object>> enis = new List<Dictionary<string, object>>();
			// Needs ExcludedNetworkInterfaces to be non-null. The JObject constructor and
			// NewWithDefaults both set it, but a plan made with the empty constructor must set it
			// first.
			foreach (ArqNetworkInterface eni in this.ExcludedNetworkInterfaces) {
				enis.Add (eni.ToJSON ());
			}
			ret.Add ("excludedNetworkInterfaces", enis);

			ret.Add ("includeWiFiNetworks", this.IncludeWiFiNetworks);
			ret.Add ("excludedWiFiNetworkNames", this.ExcludedWiFiNetworkNames);
			ret.Add ("emailReportJSON", this.EmailReportJSON);
			if (this.NoBackupsAlertDays.HasValue) {
				ret.Add ("noBackupsAlertDays", this.NoBackupsAlertDays.Value);
			}
			ret.Add ("name", this.Name);
			ret.Add ("planUUID", this.PlanUUID);
			ret.Add ("threadCount", this.ThreadCount);
			ret.Add ("datalessFilesOption", (int)DatalessFilesOption);
			if (this.MinFreeSpaceForMaterializeGB.HasValue) {
				ret.Add ("minFreeSpaceForMaterializeGB", this.MinFreeSpaceForMaterializeGB.Value);
			}
			ret.Add ("pauseOnBattery", this.PauseOnBattery);
			ret.Add ("includeNewVolumes", this.IncludeNewVolumes);
			ret.Add ("useBuzhash", this.UseBuzhash);
			if (this.BudgetGB.HasValue) {
				ret.Add ("budgetGB", this.BudgetGB.Value);
			}
			if (this.BudgetDollars.HasValue) {
				ret.Add ("budgetDollars", this.BudgetDollars.Value);
			}
			ret.Add ("cpuUsage", this.CpuUsage);
			if (this.PreflightScript != null) {
				ret.Add ("preflightScript", this.PreflightScript);
			}
			if (this.PreflightScriptArgs != null) {
				ret.Add ("preflightScriptArgs", this.PreflightScriptArgs);
			}
			if (this.PostflightScript != null) {
				ret.Add ("postflightScript", this.PostflightScript);
			}
			if (this.PostflightScriptArgs != null) {
				ret.Add ("postflightScriptArgs", this.PostflightScriptArgs);
			}
			ret ["needsArq5Buckets"] = this.NeedsArq5Buckets;
			ret ["arq5UseS3IA"] = this.Arq5UseS3IA;
			ret.Add ("includeFileListInActivityLog", this.IncludeFileListInActivityLog);
			ret.Add ("objectLockAvailable", this.ObjectLockAvailable);
			if (this.ObjectLockDays.HasValue) {
				ret ["objectLockDays"] = this.ObjectLockDays.Value;
			}
			ret ["objectLockUpdateIntervalDays"] = this.ObjectLockUpdateIntervalDays;
			ret ["backupSetIsInitialized"] = this.BackupSetIsInitialized;
			ret ["createdAtProConsole"] = this.CreatedAtProConsole;
			Dictionaries.SetDate (ret, "lastBackedUp", this.LastBackedUpUtc);
			Dictionary<string, object> bfpsJSON = new Dictionary<string, object>();
			// As with the interface list, BackupFolderPlansByUUID must be non-null; each folder
			// plan is written under its existing key.
			foreach (string key in this.BackupFolderPlansByUUID.Keys) {
				BackupFolderPlan bfp = this.BackupFolderPlansByUUID [key];
				bfpsJSON.Add (key, bfp.ToJSON ());
			}
			ret.Add ("backupFolderPlansByUUID", bfpsJSON);

			return ret;
		}

        /// <summary>
        /// Leaves every property at its type default; NewWithDefaults fills them in afterward.
        /// </summary>
        public BackupPlan()
        {
        }

        /// <summary>
        /// Builds a new dictionary on each call, so no two plans share a schedule instance that
        /// edits to one would change in the other.
        /// </summary>
        private static Dictionary<string, object> DefaultScheduleJSON()
        {
            return new Dictionary<string, object>() {
                { "type", "Hourly" },
                { "everyHours", 1},
                { "minutesAfterHour", 0},
                { "daysOfWeek", new List<string>() { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" } },
                { "everyWeeks", 1 },
                { "dayOfWeek", "Mon"},
                { "timeOfDay", "00:00"},
                { "monthlyIndex", "first"},
                { "dayOfMonth", "day"},
                { "startWhenVolumeIsConnected", false},
                { "backUpAndValidate", true}
            };
        }

        /// <summary>
        /// Rate limiting is off by default ("enabled" false), and the window fields only hold
        /// starting values for when it is turned on.
        /// </summary>
        private static Dictionary<string, object> DefaultTransferRateJSON()
        {
            return new Dictionary<string, object>()
            {
                { "enabled", false },
                { "maxKBPS", 100 },
                { "scheduleType", "Always" },
                { "startTimeOfDay", "08:00" },
                { "endTimeOfDay", "17:00" },
                { "daysOfWeek", new List<string>() { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" } }
            };
        }

        /// <summary>
        /// Like the other defaults, returns a new dictionary on each call.
        /// </summary>
        private static Dictionary<string, object> DefaultEmailReportJSON()
        {
            return new Dictionary<string, object>() {
                { "when", "never" },
                { "type", "arqpremium"},
                { "port", 587},
                { "connectionSecurity", "none" },
                { "authenticationType", "none" }
            };
        }

        /// <summary>
        /// Hashes by PlanUUID only, so PlanUUID must be set before a plan goes into a hash-based
        /// collection; a null PlanUUID makes this call throw.
        /// </summary>
        public override int GetHashCode()
        {
            return this.PlanUUID.GetHashCode();
        }
    }
}
