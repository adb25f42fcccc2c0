/*
 * Reads one backup record error from the agent's JSON and writes it back out under the same keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// One error stored with a backup record, as the agent sends it in "backupRecordErrors".
	/// </summary>
	public class BackupRecordError
	{
		public BackupRecordError(JObject theJSON)
		{
			// A missing "severity" becomes 0, cast to ActivityErrorSeverity.
			Severity = (ActivityErrorSeverity)(theJSON["severity"] != null ? theJSON["severity"].Value<int>() : 0);
			ErrorMessage = JObjects.StringValue(theJSON, "errorMessage");
			LocalPath = JObjects.StringValue(theJSON, "localPath");
			PathIsDirectory = JObjects.BoolValue(theJSON, "pathIsDirectory");
		}

		public ActivityErrorSeverity Severity { get; set; }
		public string ErrorMessage { get; set; }
		public string LocalPath { get; set; }
		public bool PathIsDirectory { get; set; }

		public Dictionary<string, object> ToJSON()
		{
			Dictionary<string, object> ret = new Dictionary<string, object>();
			ret["severity"] = (int)Severity;
			// errorMessage and localPath are left out when null, while severity and
			// pathIsDirectory are always written.
			Dictionaries.SetIfNotNil(ret, "errorMessage", ErrorMessage);
			Dictionaries.SetIfNotNil(ret, "localPath", LocalPath);
			ret["pathIsDirectory"] = PathIsDirectory;
			return ret;
		}
	}
}
