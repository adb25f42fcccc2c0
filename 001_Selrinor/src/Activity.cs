/*
 * Builds an Activity from a JSON object: a record of one backup or restore run with its progress
 * counters, timestamps, abort state and error state. Required fields such as the times, uuid,
 * type, counters, aborted and errorCount are cast directly. Optional keys are checked for presence
 * or read through JObjects helpers, which can leave the property null. Restore fields and
 * PauseReason are read the same way for every activity, so which ones get set depends only on the
 * JSON.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Selrinor {

    #region Activity

    public class Activity {
        public long DbId { get; set; }
        public System.DateTime CreatedDateUtc { get; set; }
        public System.DateTime UpdatedDateUtc { get; set; }
        public string UUID { get; set; }
        public string ActivityType { get; set; }
        public string SubType { get; set; }
        public string Message { get; set; }
        public long CountOfBytes { get; set; }
        public long CountOfFiles { get; set; }
        /// <summary>
        /// These two are null when the JSON omits them, while CountOfBytes and CountOfFiles are
        /// always read.
        /// </summary>
        public long? TotalBytes { get; set; }
        public long? TotalFiles { get; set; }
        public long CountOfBytesUploaded { get; set; }
        public long CountOfFilesUploaded { get; set; }
        public string CurrentFile { get; set; }
        public System.DateTime? FinishedDateUtc { get; set; }
        public string SnapshotPath { get; set; }
        public bool Aborted { get; set; }
        public string AbortReason { get; set; }
        public string BackupSetUUID { get; set; }
        public long? BackupPlanDbId { get; set; }
        public string ActivityLogPath { get; set; }
        public long ErrorCount { get; set; }
        public ActivityErrorSeverity MaxErrorSeverity { get; set; }

        public System.DateTime? RestoreFromDateUtc { get; set; }
        public List<string> SelectedKeys { get; set; }
        public string RestoreOption { get; set; }
        public string RestoreDestination { get; set; }

        public string PauseReason { get; set; }

        /// <summary>
        /// Direct casts such as (long)theJSON["countOfBytes"] throw when the key is absent, so
        /// those keys are required. Any such failure propagates out of the constructor, and no
        /// Activity is produced.
        /// </summary>
        public Activity(JObject theJSON) {
            this.CreatedDateUtc = Dates.UtcDateWithTimeIntervalSince1970((long)theJSON["createdTime"]);
            this.UpdatedDateUtc = Dates.UtcDateWithTimeIntervalSince1970((long)theJSON["updatedTime"]);
            this.UUID = theJSON["uuid"].Value<string>();
            this.ActivityType = theJSON["type"].Value<string>();
            this.SubType = theJSON["subType"].Value<string>();
            this.Message = JObjects.StringValue(theJSON, "message");
            this.CountOfBytes = (long)theJSON["countOfBytes"];
            this.CountOfFiles = (long)theJSON["countOfFiles"];
            if (theJSON["totalBytes"] != null) {
                this.TotalBytes = (long)theJSON["totalBytes"];
            }
            if (theJSON["totalFiles"] != null) {
                this.TotalFiles = (long)theJSON["totalFiles"];
            }
            this.CountOfBytesUploaded = (long)theJSON["countOfBytesUploaded"];
            this.CountOfFilesUploaded = (long)theJSON["countOfFilesUploaded"];
            if (theJSON["currentFile"] != null) {
                this.CurrentFile = (string)theJSON["currentFile"];
            }
            this.FinishedDateUtc = JObjects.DateValue(theJSON, "finishedTime");
            if (theJSON["snapshotPath"] != null) {
                this.SnapshotPath = (string)theJSON["snapshotPath"];
            }
            this.Aborted = (bool)theJSON["aborted"];
            if (theJSON["abortReason"] != null) {
                this.AbortReason = (string)theJSON["abortReason"];
            }
            this.BackupPlanDbId = JObjects.LongValueOrNull(theJSON, "backupPlanDbId");
            this.BackupSetUUID = JObjects.StringValue(theJSON, "backupSetUUID");
            this.ActivityLogPath = JObjects.StringValue(theJSON, "activityLogPath");
            this.ErrorCount = (long)theJSON["errorCount"];
            // The JSON stores severity as an integer that is cast to the enum, so 2 becomes
            // (ActivityErrorSeverity)2. A missing key gives Unspecified.
            this.MaxErrorSeverity = theJSON["maxErrorSeverity"] != null ? (ActivityErrorSeverity)(int)theJSON["maxErrorSeverity"] : ActivityErrorSeverity.Unspecified;

            // Restore-specific stuff.
            this.RestoreFromDateUtc = JObjects.DateValue(theJSON, "restoreFromDate");
            if (theJSON["selectedKeys"] != null) {
                // Copies the JSON array into a new list. An absent key leaves SelectedKeys null,
                // not empty.
                this.SelectedKeys = new List<string>(theJSON["selectedKeys"].ToObject<string[]>());
            }
            this.RestoreOption = JObjects.StringValue(theJSON, "restoreOption");
            this.RestoreDestination = JObjects.StringValue(theJSON, "restoreDestination");

            // Backup-specific stuff.
            this.PauseReason = JObjects.StringValue(theJSON, "pauseReason");
        }
    }

    #endregion
}
