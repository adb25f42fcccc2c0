/*
 * Holds one activity error record, either created empty or parsed from a JSON object where any
 * missing field gets a default. Display-ready text comes from two computed properties: a severity
 * label, and a message with its leading local-path prefix removed.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Selrinor
{
    public class ActivityError
    {
        public ActivityError()
		{
			// A fresh error counts as one occurrence, the same floor the JSON constructor
			// enforces.
			Severity = ActivityErrorSeverity.Unclassified;
			AggregatedCount = 1;
        }

		public ActivityError(JObject theJSON)
		{
			// A missing "severity" key is read as 0 and cast straight to the enum, so values with
			// no named member pass through unchanged.
			Severity = (ActivityErrorSeverity)(theJSON["severity"] != null ? theJSON["severity"].Value<int>() : 0);
			ErrorDomain = JObjects.StringValue(theJSON, "errorDomain");
			ErrorCode = theJSON["errorCode"] != null ? theJSON["errorCode"].Value<int>() : 0;
			ErrorMessage = JObjects.StringValue(theJSON, "errorMessage");
			LocalPath = JObjects.StringValue(theJSON, "localPath");
			RelativePath = JObjects.StringValue(theJSON, "relativePath");
			VolumeName = JObjects.StringValue(theJSON, "volumeName");
			DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
			BackupFolderUUID = JObjects.StringValue(theJSON, "backupFolderUUID");
			PathIsDirectory = theJSON["pathIsDirectory"] != null && theJSON["pathIsDirectory"].Value<bool>();
			// A missing count or an explicit 0 both end up as 1, so a parsed error always reports
			// at least one occurrence.
			AggregatedCount = theJSON["aggregatedCount"] != null ? theJSON["aggregatedCount"].Value<uint>() : 1;
			if (this.AggregatedCount == 0) {
				this.AggregatedCount = 1;
			}
			// Without "createdTime", CreatedDateUTC keeps the default DateTime value.
			if (theJSON["createdTime"] != null) {
				this.CreatedDateUTC = Dates.UtcDateWithTimeIntervalSince1970(theJSON["createdTime"].Value<double>());
			}
		}

        public ActivityErrorSeverity Severity
        { get; set; }

        public string SeverityLabel
        {
            get
            {
                switch (this.Severity)
                {
                    case ActivityErrorSeverity.High:
                        return "High";
                    case ActivityErrorSeverity.Moderate:
                        return "Moderate";
                    case ActivityErrorSeverity.Retried:
                        return "Retried";
                    case ActivityErrorSeverity.Filtered:
                        return "Filtered";
                    case ActivityErrorSeverity.Unclassified:
                        return "Unclassified";
                    // Any numeric severity with no named case, such as one read from JSON, is
                    // labelled like Unclassified.
                    default:
                        return "Unclassified";
                }
            }
        }

        public string ErrorDomain
        { get; set; }

        public int ErrorCode
        { get; set; }

        public string ErrorMessage
        { get; set; }

        public string LocalPath
		{ get; set; }

		public string LocalPathWindows
		{
			get
			{
				// Null or empty paths are returned as they are, without trying a conversion.
				if (string.IsNullOrEmpty(this.LocalPath))
				{
					return this.LocalPath;
				}
				return Strings.TryGetWindowsPath(this.LocalPath);
			}
		}

		// The ErrorMessage often has the path embedded, which is useless (and cryptic) to the user, since the path is already shown in a separate column.
		// So, strip the path off the error message.
		public string DisplayMessage
		{
			get
			{
				// A null message is returned before the path is looked up.
				if (null == this.ErrorMessage) {
					return this.ErrorMessage;
				}
				string windowsPath = this.LocalPathWindows;
				if (!string.IsNullOrEmpty(windowsPath))
				{
					string prefix = windowsPath + ": ";
					// Ordinal match on the converted path plus ": ". For example, path "C:\a.txt"
					// and message "C:\a.txt: Access denied" give "Access denied". Any other
					// message is returned whole.
					if (this.ErrorMessage.StartsWith(prefix, StringComparison.Ordinal))
					{
						return this.ErrorMessage.Substring(prefix.Length);
					}
				}
				return this.ErrorMessage;
			}
		}

        public string RelativePath
        { get; set; }

        public string VolumeName
        { get; set; }

        public string DiskIdentifier
        { get; set; }

        public string BackupFolderUUID
        { get; set; }

        public bool PathIsDirectory
        { get; set; }

		public uint AggregatedCount
		{ get; set; }

        public DateTime CreatedDateUTC
        { get; set; }
    }
}
