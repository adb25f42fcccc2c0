// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: backup plans and the backup job. A backup walks each folder of the
// plan, counts its files and bytes, stores one tree per folder it found and leaves a backup
// record per plan folder in the storage location; the file contents stay where they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Agent
	{
		private void RegisterBackupHandlers()
		{
			Register("PUT", "/api/v1/backups", r => SavePlan(r.Params));
			Register("DELETE", "/api/v1/backups/*", r => {
				StoredPlan plan = Plan(long.Parse(r.Args[0]));
				lock (_lock) {
					StoredActivity running = RunningBackup(plan.Id);
					if (running != null) {
						running.AbortRequested = true;
					}
					_state.BackupPlans.Remove(plan);
					plan.JSON["active"] = false;
				}
				Save();
				Push("arqServerBackupPlanWasModified", new JObject { ["backupPlan"] = Copy(plan.JSON) });
				return null;
			});
			Register("POST", "/api/v1/backups/start", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "backupPlanId"));
				string subType = JObjects.BoolValue(r.Params, "validate") ? "validate" : JObjects.BoolValue(r.Params, "applyRetentionRulesOnly") ? "retention"
					: JObjects.BoolValue(r.Params, "cleanupOnly") ? "cleanup" : "backup";
				StartBackup(plan, subType);
				return null;
			});
			Register("POST", "/api/v1/backups/stop", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "backupPlanId"));
				lock (_lock) {
					StoredActivity running = RunningBackup(plan.Id);
					if (running == null) {
						throw AgentError.NotFound("running backup");
					}
					running.AbortRequested = true;
				}
				return null;
			});
			// The stand-in keeps no cache for a plan; there is nothing to clear.
			Register("POST", "/api/v1/backups/clearCache", r => {
				Plan(JObjects.LongValue(r.Params, "backupPlanId"));
				return null;
			});
			Register("POST", "/api/v1/backups/setEncryptionPassword", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "backupPlanId"));
				lock (_lock) {
					plan.EncryptionPassword = Required(r, "encryptionPassword");
					plan.JSON["isEncrypted"] = true;
				}
				WriteBackupSet(plan);
				Save();
				Push("arqServerBackupPlanWasModified", new JObject { ["backupPlan"] = Copy(plan.JSON) });
				return null;
			});
			// Debug tools: thin the records as if some days had passed; fill a plan with a record per
			// day for the last 30 days (copies of each folder's latest record).
			Register("POST", "/api/v1/backups/thinBackupRecords", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "backupPlanId"));
				StoredLocation sl = Location(JObjects.LongValue(plan.JSON, "storageLocationId"));
				long days = JObjects.LongValue(r.Params, "days");
				StoredActivity a = NewActivity("backup", "retention", "Thinning backup records as of " + days + " days from now", plan.Id, plan.UUID);
				Run(a, "Finished", delegate { ApplyRetention(a, plan, sl, DateTime.Now.AddDays(days)); });
				return null;
			});
			Register("POST", "/api/v1/backups/createTestBackupRecords", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "backupPlanId"));
				StoredLocation sl = Location(JObjects.LongValue(plan.JSON, "storageLocationId"));
				foreach (JObject folder in BackupStore.Folders(sl.Root, plan.UUID)) {
					JObject latest = BackupStore.Records(sl.Root, plan.UUID, folder.Value<string>("uuid")).FirstOrDefault();
					for (int day = 1; latest != null && day <= 30; day++) {
						JObject record = (JObject)latest.DeepClone();
						long created = (long)latest.Value<double>("creationDate") - day * 86400;
						record["creationDate"] = created;
						record["relativePath"] = BackupStore.RecordRelativePath(plan.UUID, folder.Value<string>("uuid"), created);
						BackupStore.WriteRecord(sl.Root, record);
						Push("arqServerBackupRecordWasCreated", new JObject { ["storageLocationDbId"] = sl.Id, ["json"] = record });
					}
				}
				return null;
			});
			Register("POST", "/api/v1/nextBackupTimeForBackupPlan", r => {
				JObject ret = new JObject();
				long? id = JObjects.LongValueOrNull(r.Params, "id");
				StoredPlan plan;
				lock (_lock) {
					plan = id == null ? null : _state.BackupPlans.FirstOrDefault(p => p.Id == id.Value);
					if (plan != null && plan.JSON["lastBackedUp"] != null) {
						ret["lastBackupTime"] = plan.JSON["lastBackedUp"];
					}
				}
				DateTime? next = NextBackupTime(r.Params["scheduleJSON"] as JObject, DateTime.Now);
				if (next != null) {
					ret["nextBackupTime"] = next.Value.ToUniversalTime().TimeIntervalSince1970();
				}
				return ret;
			});
			Register("POST", "/api/v1/storedSizeForBackupPlan", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "planDbId"));
				StoredLocation sl = Location(JObjects.LongValue(plan.JSON, "storageLocationId"));
				// What the latest record of each folder holds.
				List<JObject> latest = BackupStore.Folders(sl.Root, plan.UUID).Select(f => BackupStore.Records(sl.Root, plan.UUID, f.Value<string>("uuid")).FirstOrDefault()).Where(rec => rec != null).ToList();
				return new JObject { ["hasBeenRun"] = latest.Count > 0, ["totalStoredBytes"] = latest.Sum(rec => JObjects.LongValue(rec["node"], "itemSize")) };
			});
			Register("GET", "/api/v1/smtpPassword", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "planDbId"));
				if (plan.SMTPPassword == null) {
					throw AgentError.NotFound("SMTP password");
				}
				return new JObject { ["smtpPassword"] = plan.SMTPPassword };
			});
			RegisterRecordHandlers();
		}

		private StoredPlan Plan(long theId)
		{
			lock (_lock) {
				StoredPlan ret = _state.BackupPlans.FirstOrDefault(p => p.Id == theId);
				if (ret == null) {
					throw AgentError.NotFound("backup plan " + theId);
				}
				return ret;
			}
		}

		private JObject SavePlan(JObject theParams)
		{
			JObject json = (JObject)theParams.DeepClone();
			string password = JObjects.StringValue(json, "encryptionPassword");
			string smtpPassword = JObjects.StringValue(json, "reportAuthenticationPassword");
			string storageClass = JObjects.StringValue(json, "blobStorageClass");
			json.Remove("encryptionPassword");
			json.Remove("reportAuthenticationPassword");
			json.Remove("blobStorageClass");
			Location(JObjects.LongValue(json, "storageLocationId"));
			long? id = JObjects.LongValueOrNull(json, "id");
			StoredPlan plan;
			lock (_lock) {
				if (id != null) {
					plan = Plan(id.Value);
					// A plan keeps the encryption it was created with.
					json["isEncrypted"] = plan.JSON["isEncrypted"];
					foreach (string key in new[] { "lastBackedUp", "backupSetIsInitialized", "hasBeenRun" }) {
						if (plan.JSON[key] != null) {
							json[key] = plan.JSON[key];
						}
					}
					plan.JSON = json;
				} else {
					json["id"] = NewId();
					json["isEncrypted"] = password != null;
					plan = new StoredPlan { JSON = json, EncryptionPassword = password };
					_state.BackupPlans.Add(plan);
				}
				if (smtpPassword != null) {
					plan.SMTPPassword = smtpPassword;
				}
				if (json["creationTime"] == null) {
					json["creationTime"] = Now();
				}
				json["updateTime"] = Now();
				foreach (JProperty folder in (json["backupFolderPlansByUUID"] as JObject ?? new JObject()).Properties()) {
					if (JObjects.StringValue(folder.Value, "blobStorageClass") == null) {
						folder.Value["blobStorageClass"] = storageClass ?? "STANDARD";
					}
				}
			}
			WriteBackupSet(plan);
			Save();
			Push(id == null ? "arqServerBackupPlanWasAdded" : "arqServerBackupPlanWasModified", new JObject { ["backupPlan"] = Copy(json) });
			return Copy(json);
		}

		// The backup set of a plan in its storage location, which outlives the plan (it can be
		// adopted again).
		private void WriteBackupSet(StoredPlan thePlan)
		{
			JObject json;
			string password;
			lock (_lock) {
				json = (JObject)thePlan.JSON.DeepClone();
				password = thePlan.EncryptionPassword;
			}
			StoredLocation sl = Location(JObjects.LongValue(json, "storageLocationId"));
			BackupStore.WriteSet(sl.Root, thePlan.UUID, new JObject {
				["backupName"] = json["name"], ["computerName"] = Environment.MachineName, ["userName"] = Environment.UserName,
				["isEncrypted"] = JObjects.BoolValue(json, "isEncrypted"), ["backupSetVersion"] = "7",
				["encryptionCheck"] = password == null ? null : EncryptionCheck(password, thePlan.UUID), ["backupPlanJSON"] = json
			});
			// An all-drives folder gets one backup folder per volume when it is backed up.
			foreach (JProperty folder in (json["backupFolderPlansByUUID"] as JObject ?? new JObject()).Properties().Where(f => !JObjects.BoolValue(f.Value, "allDrives"))) {
				BackupStore.WriteFolder(sl.Root, thePlan.UUID, new JObject {
					["uuid"] = folder.Name, ["name"] = JObjects.StringValue(folder.Value, "name") ?? JObjects.StringValue(folder.Value, "localPath"),
					["localPath"] = folder.Value["localPath"], ["storageClass"] = folder.Value["blobStorageClass"], ["migratedFromArq60"] = false, ["migratedFromArq5"] = false
				});
			}
		}

		// A keyed hash of the set's UUID under the encryption password, to tell a wrong password.
		private static string EncryptionCheck(string thePassword, string thePlanUUID)
		{
			FError error = null;
			return APIAuthenticator.NewWithAppPassword(thePassword, ref error).Base64HMACForDateString(thePlanUUID, null);
		}

		private StoredActivity RunningBackup(long thePlanId)
		{
			lock (_lock) {
				return _state.Activities.FirstOrDefault(a => !a.IsFinished && JObjects.StringValue(a.JSON, "type") == "backup" && JObjects.LongValue(a.JSON, "backupPlanDbId") == thePlanId);
			}
		}

		private void StartBackup(StoredPlan thePlan, string theSubType)
		{
			StoredLocation sl = Location(JObjects.LongValue(thePlan.JSON, "storageLocationId"));
			StoredActivity a;
			lock (_lock) {
				if (RunningBackup(thePlan.Id) != null) {
					throw new AgentError(-1, "A backup of this plan is already running.");
				}
				a = NewActivity("backup", theSubType, "Backing up " + JObjects.StringValue(thePlan.JSON, "name"), thePlan.Id, thePlan.UUID);
			}
			Run(a, "Finished", delegate {
				if (theSubType == "backup" || theSubType == "validate") {
					BackUp(a, thePlan, sl);
				}
				if (a.AbortRequested) {
					return;
				}
				if (theSubType == "backup" || theSubType == "validate" || theSubType == "retention") {
					ApplyRetention(a, thePlan, sl, DateTime.Now);
				}
				if (theSubType == "validate") {
					Validate(a, thePlan.UUID, sl);
				}
				if (theSubType == "cleanup") {
					RemoveUnreferencedTrees(a, thePlan.UUID, sl);
				}
			});
		}

		private void BackUp(StoredActivity a, StoredPlan thePlan, StoredLocation sl)
		{
			JObject plan;
			lock (_lock) {
				plan = (JObject)thePlan.JSON.DeepClone();
			}
			foreach (JProperty folder in (plan["backupFolderPlansByUUID"] as JObject ?? new JObject()).Properties()) {
				JObject bfp = (JObject)folder.Value;
				if (JObjects.BoolValue(bfp, "skipDuringBackup")) {
					continue;
				}
				if (!JObjects.BoolValue(bfp, "allDrives")) {
					BackUpFolder(a, thePlan.UUID, plan, sl, folder.Name, bfp, JObjects.StringValue(bfp, "localPath") ?? JoinPath(JObjects.StringValue(bfp, "localMountPoint"), JObjects.StringValue(bfp, "relativePath")));
					continue;
				}
				// All drives: a backup folder of its own for each volume that is not excluded.
				HashSet<string> excluded = new HashSet<string>((bfp["excludedDrives"] as JArray ?? new JArray()).Select(d => JObjects.StringValue(d, "diskIdentifier")));
				foreach (JObject volume in Volumes().Where(v => !excluded.Contains(v.Value<string>("diskIdentifier")))) {
					string folderUUID;
					using (MD5 md5 = MD5.Create()) {
						folderUUID = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(folder.Name + volume.Value<string>("diskIdentifier")))).ToString().ToUpperInvariant();
					}
					BackupStore.WriteFolder(sl.Root, thePlan.UUID, new JObject {
						["uuid"] = folderUUID, ["name"] = volume["name"], ["localPath"] = volume["mountPoint"], ["storageClass"] = bfp["blobStorageClass"], ["migratedFromArq60"] = false, ["migratedFromArq5"] = false
					});
					BackUpFolder(a, thePlan.UUID, plan, sl, folderUUID, bfp, volume.Value<string>("mountPoint"));
				}
			}
			lock (_lock) {
				thePlan.JSON["lastBackedUp"] = Now();
				thePlan.JSON["backupSetIsInitialized"] = true;
				thePlan.JSON["hasBeenRun"] = true;
			}
			Save();
			Push("arqServerBackupPlanWasModified", new JObject { ["backupPlan"] = Copy(thePlan.JSON) });
		}

		// Walks one folder and leaves its backup record (none when the job is stopped).
		private void BackUpFolder(StoredActivity a, string thePlanUUID, JObject plan, StoredLocation sl, string theFolderUUID, JObject bfp, string localPath)
		{
			if (a.AbortRequested) {
				return;
			}
			if (localPath == null || !Directory.Exists(NativePath(localPath))) {
				if (!JObjects.BoolValue(bfp, "skipIfNotMounted")) {
					AddError(a, (localPath ?? "folder") + " not found", localPath, "/", theFolderUUID);
				}
				return;
			}
			Log(a, "Backing up " + localPath);
			List<JObject> records = BackupStore.Records(sl.Root, thePlanUUID, theFolderUUID);
			JObject previous = records.FirstOrDefault();
			Walk walk = new Walk { Activity = a, Root = sl.Root, PlanUUID = thePlanUUID, FolderUUID = theFolderUUID, LocalPath = localPath,
				Excludes = Excludes(bfp), Ignored = new HashSet<string>(JObjects.StringListValue(bfp, "ignoredRelativePaths").Select(p => "/" + p.Trim('/'))),
				ListFiles = JObjects.BoolValue(plan, "includeFileListInActivityLog"), Skipped = new HashSet<string>(OtherMountPoints(NativePath(localPath))) { sl.Root, _dataDir } };
			JObject node = WalkFolder(walk, NativePath(localPath), "", previous?["node"] as JObject);
			if (a.AbortRequested) {
				return;
			}
			long created = Math.Max(Now(), previous == null ? 0 : (long)previous.Value<double>("creationDate") + 1);
			JObject record = new JObject {
				["version"] = 101, ["arqVersion"] = AppVersion(), ["backupFolderUUID"] = theFolderUUID, ["backupPlanUUID"] = thePlanUUID,
				["creationDate"] = created, ["isComplete"] = true, ["backupPlanJSON"] = plan,
				["backupRecordErrors"] = new JArray(ErrorsFor(a, theFolderUUID)), ["localPath"] = localPath, ["localMountPoint"] = bfp["localMountPoint"],
				["diskIdentifier"] = bfp["diskIdentifier"], ["volumeName"] = bfp["localMountPoint"], ["storageClass"] = JObjects.StringValue(bfp, "blobStorageClass") ?? "STANDARD",
				["copiedFromSnapshot"] = false, ["copiedFromCommit"] = false, ["node"] = node, ["nodeTreeVersion"] = 4, ["archived"] = false,
				["relativePath"] = BackupStore.RecordRelativePath(thePlanUUID, theFolderUUID, created)
			};
			BackupStore.WriteRecord(sl.Root, record);
			Log(a, "Created backup record " + record.Value<string>("relativePath"));
			Push("arqServerBackupRecordWasCreated", new JObject { ["storageLocationDbId"] = sl.Id, ["json"] = record });
		}

		private class Walk
		{
			public StoredActivity Activity;
			public string Root, PlanUUID, FolderUUID, LocalPath;
			public Func<string, string, bool> Excludes;
			public HashSet<string> Ignored;
			public HashSet<string> Skipped;   // the storage location, the stand-in's data, other file systems
			public bool ListFiles;
		}

		// A walk stays on its own file system (Unix hosts list their mounts in /proc/mounts).
		private static IEnumerable<string> OtherMountPoints(string theRoot)
		{
			if (!File.Exists("/proc/mounts")) {
				return new string[0];
			}
			return File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')).Where(f => f.Length > 1).Select(f => f[1].Replace("\\040", " ")).Where(m => m != theRoot);
		}

		// The plan's own exclude rules (BackupPlan.ExcludeExpression) and regex excludes on the path.
		private static Func<string, string, bool> Excludes(JObject theFolderPlan)
		{
			List<BackupPlan.ExcludeExpression> wildcards = JObjects.StringListValue(theFolderPlan, "wildcardExcludes").Select(w => new BackupPlan.ExcludeExpression(w)).ToList();
			List<Regex> regexes = JObjects.StringListValue(theFolderPlan, "regexExcludes").Select(x => new Regex(x)).ToList();
			return (path, name) => wildcards.Any(w => w.Matches(path, name)) || regexes.Any(x => x.IsMatch(path));
		}

		// Returns the folder's node, its tree stored; counts each file as it goes and calls it
		// uploaded when it is new or changed since the previous record.
		private JObject WalkFolder(Walk w, string theDir, string theRelativePath, JObject thePreviousNode)
		{
			JObject previousTree = thePreviousNode != null && JObjects.BoolValue(thePreviousNode, "isTree")
				? BackupStore.GetTree(w.Root, w.PlanUUID, thePreviousNode["treeBlobLoc"].Value<string>("blobIdentifier")) : null;
			JObject children = new JObject();
			long size = 0, count = 0;
			FileSystemInfo[] infos = new FileSystemInfo[0];
			try {
				infos = new DirectoryInfo(theDir).GetFileSystemInfos();
			} catch (Exception e) {
				AddError(w.Activity, e.Message, w.LocalPath + theRelativePath, theRelativePath, w.FolderUUID);
			}
			foreach (FileSystemInfo info in infos.OrderBy(i => i.Name, StringComparer.Ordinal)) {
				if (w.Activity.AbortRequested) {
					break;
				}
				string relativePath = theRelativePath + "/" + info.Name;
				string path = w.LocalPath.TrimEnd('/') + relativePath;
				if (w.Ignored.Contains(relativePath) || w.Excludes(path, info.Name)) {
					continue;
				}
				if (w.Skipped.Contains(info.FullName)) {
					continue;
				}
				JObject previous = previousTree?["childNodesByName"]?[info.Name] as JObject;
				JObject node;
				try {
					if (info is DirectoryInfo && (info.Attributes & FileAttributes.ReparsePoint) == 0) {
						node = WalkFolder(w, info.FullName, relativePath, previous);
					} else {
						long length = info is FileInfo ? ((FileInfo)info).Length : 0;
						node = NodeFor(info, length, 1);
						bool changed = previous == null || JObjects.LongValue(previous, "itemSize") != length
							|| JObjects.LongValue(previous, "modificationTime_sec") != node.Value<long>("modificationTime_sec")
							|| JObjects.LongValue(previous, "modificationTime_nsec") != node.Value<long>("modificationTime_nsec");
						Progress(w.Activity, path, length, changed);
						if (w.ListFiles) {
							Log(w.Activity, (changed ? "uploaded " : "unchanged ") + path);
						}
					}
				} catch (Exception e) {
					AddError(w.Activity, path + ": " + e.Message, path, relativePath, w.FolderUUID);
					continue;
				}
				children[info.Name] = node;
				size += node.Value<long>("itemSize");
				count += node.Value<long>("containedFilesCount");
			}
			JObject tree = new JObject { ["version"] = 4, ["childNodesByName"] = children };
			return BackupStore.PutTree(w.Root, w.PlanUUID, tree, NodeFor(new DirectoryInfo(theDir), size, count));
		}

		// A Node as Node.cs reads it (times as seconds and nanoseconds since 1970).
		private static JObject NodeFor(FileSystemInfo theInfo, long theSize, long theCount)
		{
			Func<DateTime, long> secs = t => (long)Math.Floor(t.TimeIntervalSince1970());
			Func<DateTime, long> nsecs = t => (t.Ticks % TimeSpan.TicksPerSecond) * 100;
			DateTime modified = theInfo.LastWriteTimeUtc, created = theInfo.CreationTimeUtc;
			return new JObject {
				["isTree"] = false, ["dataBlobLocs"] = new JArray(), ["xattrsBlobLocs"] = new JArray(), ["itemSize"] = theSize, ["containedFilesCount"] = theCount,
				["modificationTime_sec"] = secs(modified), ["modificationTime_nsec"] = nsecs(modified), ["changeTime_sec"] = secs(modified), ["changeTime_nsec"] = nsecs(modified),
				["creationTime_sec"] = secs(created), ["creationTime_nsec"] = nsecs(created), ["userName"] = Environment.UserName, ["deleted"] = false,
				["winAttrs"] = (int)theInfo.Attributes
			};
		}

		// Keeps every record of the last retainHours hours, then the newest record of each day for
		// retainDays days, of each week for retainWeeks weeks and of each month for retainMonths
		// months (and always the newest of all).
		private void ApplyRetention(StoredActivity a, StoredPlan thePlan, StoredLocation sl, DateTime theNow)
		{
			JObject plan;
			lock (_lock) {
				plan = (JObject)thePlan.JSON.DeepClone();
			}
			if (JObjects.BoolValue(plan, "retainAll")) {
				return;
			}
			foreach (JObject folder in BackupStore.Folders(sl.Root, thePlan.UUID)) {
				HashSet<string> periods = new HashSet<string>();
				List<JObject> records = BackupStore.Records(sl.Root, thePlan.UUID, folder.Value<string>("uuid"));
				for (int i = 0; i < records.Count; i++) {
					DateTime t = Dates.UtcDateWithTimeIntervalSince1970(records[i].Value<double>("creationDate")).ToLocalTime();
					double hours = (theNow - t).TotalHours;
					bool keep = i == 0;
					keep |= hours < JObjects.IntValue(plan, "retainHours");
					keep |= hours < JObjects.IntValue(plan, "retainDays") * 24 && periods.Add("d" + t.ToString("yyyyMMdd"));
					keep |= hours < JObjects.IntValue(plan, "retainWeeks") * 24 * 7 && periods.Add("w" + t.AddDays(-(int)t.DayOfWeek).ToString("yyyyMMdd"));
					keep |= hours < JObjects.IntValue(plan, "retainMonths") * 24 * 31 && periods.Add("m" + t.ToString("yyyyMM"));
					if (!keep) {
						Log(a, "Removing backup record " + records[i].Value<string>("relativePath") + " (retention)");
						DeleteRecord(sl, records[i]);
					}
				}
			}
		}

		private void DeleteRecord(StoredLocation sl, JObject theRecord)
		{
			BackupStore.DeleteRecord(sl.Root, theRecord.Value<string>("relativePath"));
			Push("arqServerBackupRecordWasDeleted", new JObject {
				["storageLocationDbId"] = sl.Id, ["backupSetUUID"] = theRecord["backupPlanUUID"], ["backupFolderUUID"] = theRecord["backupFolderUUID"], ["creationDate"] = theRecord["creationDate"]
			});
		}

		private HashSet<string> ReferencedTrees(string thePlanUUID, StoredLocation sl)
		{
			HashSet<string> ids = new HashSet<string>();
			foreach (JObject folder in BackupStore.Folders(sl.Root, thePlanUUID)) {
				foreach (JObject record in BackupStore.Records(sl.Root, thePlanUUID, folder.Value<string>("uuid"))) {
					BackupStore.CollectTreeIds(sl.Root, thePlanUUID, record["node"] as JObject, ids);
				}
			}
			return ids;
		}

		// Every tree a record uses must be there and hash to its name.
		private void Validate(StoredActivity a, string thePlanUUID, StoredLocation sl)
		{
			HashSet<string> ids = ReferencedTrees(thePlanUUID, sl);
			using (SHA1 hasher = SHA1.Create()) {
				foreach (string id in ids) {
					string path = Path.Combine(sl.Root, thePlanUUID, "trees", id);
					if (!File.Exists(path) || Strings.HexStringWithBytes(hasher.ComputeHash(File.ReadAllBytes(path))) != id) {
						AddError(a, "tree " + id + " is missing or damaged", null, null, null);
					}
				}
			}
			Log(a, "Validated " + ids.Count + " trees");
		}

		private void RemoveUnreferencedTrees(StoredActivity a, string thePlanUUID, StoredLocation sl)
		{
			HashSet<string> ids = ReferencedTrees(thePlanUUID, sl);
			string dir = Path.Combine(sl.Root, thePlanUUID, "trees");
			int removed = 0;
			foreach (string path in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0]) {
				if (!ids.Contains(Path.GetFileName(path))) {
					File.Delete(path);
					removed++;
				}
			}
			Log(a, "Removed " + removed + " unreferenced trees");
		}

		// Hourly, Daily and Weekly schedules as the plan editor writes them; Manual has no next time.
		private static DateTime? NextBackupTime(JObject theSchedule, DateTime theAfter)
		{
			string type = JObjects.StringValue(theSchedule, "type");
			List<string> days = JObjects.StringListValue(theSchedule, "daysOfWeek");
			Func<DateTime, string> day = t => t.DayOfWeek.ToString().Substring(0, 3);
			if (type == "Hourly") {
				int every = Math.Max(1, JObjects.IntValue(theSchedule, "everyHours"));
				DateTime t = theAfter.Date.AddHours(theAfter.Hour).AddMinutes(JObjects.IntValue(theSchedule, "minutesAfterHour"));
				for (int i = 0; i < 24 * 8; i++, t = t.AddHours(1)) {
					if (t > theAfter && t.Hour % every == 0 && (days.Count == 0 || days.Contains(day(t)))) {
						return t;
					}
				}
			} else if (type == "Daily" || type == "Weekly") {
				if (type == "Weekly") {
					days = new List<string> { JObjects.StringValue(theSchedule, "dayOfWeek") ?? "Mon" };
				}
				TimeSpan time;
				DateTime t = theAfter.Date + (TimeSpan.TryParse(JObjects.StringValue(theSchedule, "timeOfDay"), out time) ? time : TimeSpan.Zero);
				for (int i = 0; i < 8; i++, t = t.AddDays(1)) {
					if (t > theAfter && days.Contains(day(t))) {
						return t;
					}
				}
			}
			return null;
		}

		// Starts each active plan whose next scheduled time since its last backup has come.
		private void StartScheduledBackups()
		{
			List<StoredPlan> plans;
			lock (_lock) {
				plans = _state.BackupPlans.Where(p => JObjects.BoolValue(p.JSON, "active")).ToList();
			}
			foreach (StoredPlan plan in plans) {
				double since = JObjects.DoubleValueOrNull(plan.JSON, "lastBackedUp") ?? JObjects.DoubleValue(plan.JSON, "creationTime");
				lock (_lock) {
					// A run that failed counts too, so a failing plan waits for its next time.
					foreach (StoredActivity a in _state.Activities.Where(a => JObjects.StringValue(a.JSON, "type") == "backup" && JObjects.LongValue(a.JSON, "backupPlanDbId") == plan.Id)) {
						since = Math.Max(since, JObjects.DoubleValue(a.JSON, "createdTime"));
					}
				}
				DateTime? next = NextBackupTime(plan.JSON["scheduleJSON"] as JObject, Dates.UtcDateWithTimeIntervalSince1970(since).ToLocalTime());
				if (next != null && next.Value <= DateTime.Now && RunningBackup(plan.Id) == null) {
					try {
						StartBackup(plan, "backup");
					} catch (Exception e) {
						log.Error("scheduled backup of " + plan.UUID + " failed to start: " + e.Message);
					}
				}
			}
		}
	}
}
