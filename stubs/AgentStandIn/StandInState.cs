// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: what it has been given, kept in one JSON file of its own.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class StandInState
	{
		public long NextId = 1;
		// Base64 of the app password's 64-byte derived key pair (null: "password", which the app
		// signs with while no app password is set; ClearAppPassword sets it back).
		public string DerivedAppPassword;
		public int LogLevel = (int)3; // INFO
		public bool AutoUpdate;
		public bool NotifyAfterExpiration;
		public List<StoredLocation> StorageLocations = new List<StoredLocation>();
		public List<StoredPlan> BackupPlans = new List<StoredPlan>();
		public List<StoredActivity> Activities = new List<StoredActivity>();
		public List<JObject> NetworkVolumes = new List<JObject>();
		// Secret of each cloud account the stand-in has been given, by "service/account".
		public Dictionary<string, string> CloudSecrets = new Dictionary<string, string>();
		// The last code the OAuth redirect brought to http://localhost:<port>/?code=...
		public string GoogleOAuthCode;
	}

	public class StoredLocation
	{
		public JObject JSON;          // the storage location as the app reads it
		public string Root;           // the folder that holds its backup sets
		public string Secret;
		public bool DualStackHostname;
		public string Arq5TargetUUID; // the earlier agent's target it was imported from
		[JsonIgnore] public long Id { get { return JSON.Value<long>("id"); } }
	}

	public class StoredPlan
	{
		public JObject JSON;          // the backup plan as the app sent it
		public string EncryptionPassword;
		public string SMTPPassword;
		[JsonIgnore] public long Id { get { return JSON.Value<long>("id"); } }
		[JsonIgnore] public string UUID { get { return JSON.Value<string>("planUUID"); } }
	}

	public class StoredActivity
	{
		public JObject JSON;          // the activity as the app reads it
		public List<JObject> Errors = new List<JObject>();
		[JsonIgnore] public volatile bool AbortRequested;
		[JsonIgnore] public System.DateTime LastPushUtc;
		[JsonIgnore] public string UUID { get { return JSON.Value<string>("uuid"); } }
		[JsonIgnore] public bool IsFinished { get { return JSON["finishedTime"] != null; } }
	}
}
