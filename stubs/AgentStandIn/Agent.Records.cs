// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: activities, backup sets and records, trees, restores (which copy the
// chosen files from where the backup record found them) and the other backup-set jobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Agent
	{
		private const int MAX_ACTIVITIES = 500;

		private void RegisterRecordHandlers()
		{
			Register("GET", "/api/v1/activities/all", r => {
				long limit = JObjects.LongValue(r.Params, "limit");
				lock (_lock) {
					IEnumerable<JToken> all = _state.Activities.Select(a => a.JSON.DeepClone()).Reverse();
					return new JArray(limit > 0 ? all.Take((int)limit) : all);
				}
			});
			Register("GET", "/api/v1/activities/log/*", r => {
				StoredActivity a = Activity(r.Args[0]);
				return File.Exists(LogPath(a)) ? File.ReadAllText(LogPath(a)) : "";
			});
			Register("GET", "/api/v1/activities/errors/*", r => {
				StoredActivity a = Activity(r.Args[0]);
				lock (_lock) {
					return new JObject { ["activityErrors"] = new JArray(a.Errors.Select(e => e.DeepClone())) };
				}
			});
			Register("POST", "/api/v1/restore/abort", r => {
				StoredActivity a = Activity(Required(r, "activityUUID"));
				if (a.IsFinished) {
					throw AgentError.NotFound("running job " + a.UUID);
				}
				a.AbortRequested = true;
				return null;
			});

			Register("POST", "/api/v1/snapshotGroups", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string uuid = Required(r, "backupSetUUID");
				CheckEncryption(sl, uuid, JObjects.StringValue(r.Params, "encryptionPassword"));
				return new JObject { ["backupFolderInfos"] = new JArray(BackupStore.Folders(sl.Root, uuid)) };
			});
			Register("POST", "/api/v1/backupRecords", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string uuid = Required(r, "planUUID");
				CheckEncryption(sl, uuid, JObjects.StringValue(r.Params, "encryptionPassword"));
				double? start = JObjects.DoubleValueOrNull(r.Params, "startDate");
				int limit = JObjects.IntValue(r.Params, "limit") > 0 ? JObjects.IntValue(r.Params, "limit") : 100;
				List<JObject> records = BackupStore.Records(sl.Root, uuid, Required(r, "backupFolderUUID")).Where(rec => start == null || rec.Value<double>("creationDate") < start.Value).ToList();
				JObject ret = new JObject { ["backupRecords"] = new JArray(records.Take(limit)) };
				if (records.Count > limit) {
					ret["nextStartDate"] = records[limit - 1]["creationDate"];
				}
				return ret;
			});
			Register("DELETE", "/api/v1/backupRecords/*", r => {
				StoredLocation sl = Location(long.Parse(r.Args[0]));
				JObject record = BackupStore.ReadRecord(sl.Root, BackupStore.RecordRelativePath(r.Args[1], r.Args[2], long.Parse(r.Args[3])));
				if (record == null) {
					throw AgentError.NotFound("backup record");
				}
				DeleteRecord(sl, record);
				return null;
			});
			Register("POST", "/api/v1/tree", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string uuid = Required(r, "planUUID");
				CheckEncryption(sl, uuid, JObjects.StringValue(r.Params, "encryptionPassword"));
				JObject tree = BackupStore.GetTree(sl.Root, uuid, JObjects.StringValue(r.Params["blobLoc"], "blobIdentifier") ?? "");
				if (tree == null) {
					throw AgentError.NotFound("tree");
				}
				return tree;
			});
			Register("POST", "/api/v2/restore", r => Restore(r.Params));

			Register("POST", "/api/v1/other_backups/adopt", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string uuid = Required(r, "planUUID");
				string password = JObjects.StringValue(r.Params, "encryptionPassword");
				JObject plan;
				lock (_lock) {
					if (_state.BackupPlans.Any(p => p.UUID == uuid)) {
						throw new AgentError(FError.ERROR_ITEM_EXISTS, "This backup set already belongs to a backup plan.");
					}
					JObject set = CheckEncryption(sl, uuid, password);
					plan = set["backupPlanJSON"] as JObject;
					if (plan == null) {
						throw AgentError.NotFound("backup plan of backup set " + uuid);
					}
					plan["id"] = NewId();
					plan["storageLocationId"] = sl.Id;
					plan["updateTime"] = Now();
					_state.BackupPlans.Add(new StoredPlan { JSON = plan, EncryptionPassword = password });
				}
				Save();
				Push("arqServerBackupPlanWasAdded", new JObject { ["backupPlan"] = Copy(plan) });
				return null;
			});
			// Deleted sets of S3 and Google Cloud Storage locations stay recoverable (the
			// "recover" job); elsewhere the set's folder is removed.
			Register("DELETE", "/api/v1/other_backups/*", r => {
				StoredLocation sl = Location(long.Parse(r.Args[0]));
				string uuid = r.Args[1];
				JObject set = BackupStore.ReadSet(sl.Root, uuid);
				if (set == null) {
					throw AgentError.NotFound("backup set " + uuid);
				}
				string provider = JObjects.StringValue(sl.JSON, "providerType");
				StoredActivity a = NewActivity("delete", "", "Deleting backup set " + JObjects.StringValue(set, "backupName"), null, uuid);
				Run(a, "Deleted", delegate {
					if (provider == ProviderType.S3 || provider == ProviderType.GOOGLE_CLOUD_STORAGE) {
						set["isDeletedBackupSet"] = true;
						BackupStore.WriteSet(sl.Root, uuid, set);
					} else {
						Directory.Delete(Path.Combine(sl.Root, uuid), true);
					}
				});
				return Snapshot(a);
			});
			Register("POST", "/api/v1/other_backups/recover", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string uuid = Required(r, "backupSetUUID");
				JObject set = BackupStore.ReadSet(sl.Root, uuid);
				if (set == null || !JObjects.BoolValue(set, "isDeletedBackupSet")) {
					throw AgentError.NotFound("deleted backup set " + uuid);
				}
				StoredActivity a = NewActivity("recover", "", "Recovering backup set " + JObjects.StringValue(set, "backupName"), null, uuid);
				Run(a, "Recovered", delegate {
					set.Remove("isDeletedBackupSet");
					BackupStore.WriteSet(sl.Root, uuid, set);
				});
				return Snapshot(a);
			});
			Register("POST", "/api/v1/backupSets/download", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string uuid = Required(r, "backupSetUUID");
				if (BackupStore.ReadSet(sl.Root, uuid) == null) {
					throw AgentError.NotFound("backup set " + uuid);
				}
				string destination = JoinPath(JObjects.StringValue(r.Params["destinationParams"], "path"), uuid);
				StoredActivity a = NewActivity("download", "", "Downloading backup set to " + destination, null, uuid);
				Run(a, "Downloaded", delegate { CopyFolder(a, Path.Combine(sl.Root, uuid), NativePath(destination)); });
				return Snapshot(a);
			});
			Register("POST", "/api/v1/backupSets/upload", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string source = NativePath(Required(r, "localBackupSetPath"));
				if (!File.Exists(Path.Combine(source, "backupset.json"))) {
					throw AgentError.NotFound("backup set at " + source);
				}
				string uuid = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
				StoredActivity a = NewActivity("upload", "", "Uploading backup set " + uuid, null, uuid);
				Run(a, "Uploaded", delegate { CopyFolder(a, source, Path.Combine(sl.Root, uuid)); });
				return Snapshot(a);
			});

			RegisterSearchHandlers();
		}

		private StoredActivity Activity(string theUUID)
		{
			lock (_lock) {
				StoredActivity ret = _state.Activities.FirstOrDefault(a => a.UUID == theUUID);
				if (ret == null) {
					throw AgentError.NotFound("activity " + theUUID);
				}
				return ret;
			}
		}

		private IEnumerable<JObject> LatestBackupActivities()
		{
			return _state.Activities.Where(a => JObjects.StringValue(a.JSON, "type") == "backup").GroupBy(a => JObjects.LongValue(a.JSON, "backupPlanDbId")).Select(g => g.Last().JSON);
		}

		// The set, when the given password (or the one its plan here was saved with) opens it;
		// error -46 otherwise, as for a wrong encryption password.
		private JObject CheckEncryption(StoredLocation sl, string theUUID, string thePassword)
		{
			JObject set = BackupStore.ReadSet(sl.Root, theUUID);
			if (set == null) {
				throw AgentError.NotFound("backup set " + theUUID);
			}
			string check = JObjects.StringValue(set, "encryptionCheck");
			if (check == null) {
				return set;
			}
			if (thePassword == null) {
				lock (_lock) {
					thePassword = _state.BackupPlans.Where(p => p.UUID == theUUID).Select(p => p.EncryptionPassword).FirstOrDefault();
				}
			}
			if (thePassword == null) {
				throw new AgentError(FError.ERROR_INVALID_PASSWORD, "The backup set is encrypted; enter its encryption password.");
			}
			if (EncryptionCheck(thePassword, theUUID) != check) {
				throw new AgentError(FError.ERROR_INVALID_PASSWORD, "Wrong encryption password.");
			}
			return set;
		}

		private JObject Restore(JObject theParams)
		{
			StoredLocation sl = Location(JObjects.LongValue(theParams, "storageLocationId"));
			string uuid = JObjects.StringValue(theParams, "planUUID") ?? "";
			CheckEncryption(sl, uuid, JObjects.StringValue(theParams, "encryptionPassword"));
			JObject record = BackupStore.ReadRecord(sl.Root, JObjects.StringValue(theParams, "backupRecordRelativePath") ?? "");
			if (record == null) {
				throw AgentError.NotFound("backup record");
			}
			string selected = "/" + (JObjects.StringValue(theParams, "selectedRelativePath") ?? "").Trim('/');
			JObject node = record["node"] as JObject;
			foreach (string name in Strings.GetPathComponents(selected)) {
				JObject tree = JObjects.BoolValue(node, "isTree") ? BackupStore.GetTree(sl.Root, uuid, node["treeBlobLoc"].Value<string>("blobIdentifier")) : null;
				node = tree?["childNodesByName"]?[name] as JObject;
				if (node == null) {
					throw AgentError.NotFound(selected);
				}
			}
			string destination = JObjects.StringValue(theParams["destinationParams"], "path");
			if (destination == null) {
				throw new AgentError(-1, "missing destination path");
			}
			string source = JoinPath(JObjects.StringValue(record, "localPath"), selected);
			bool overwrite = JObjects.BoolValue(theParams, "overwriteExistingFiles");
			long? planDbId;
			lock (_lock) {
				planDbId = _state.BackupPlans.Where(p => p.UUID == uuid).Select(p => (long?)p.Id).FirstOrDefault();
			}
			StoredActivity a = NewActivity("restore", "", "Restoring " + source, planDbId, uuid, new JObject {
				["totalBytes"] = JObjects.LongValue(node, "itemSize"), ["totalFiles"] = JObjects.LongValue(node, "containedFilesCount"),
				["restoreFromDate"] = record["creationDate"], ["selectedKeys"] = new JArray(source),
				["restoreOption"] = JObjects.StringValue(theParams["destinationParams"], "restoreOption"), ["restoreDestination"] = destination
			});
			Log(a, "Restoring " + source + " from the backup record of " + Dates.UtcDateWithTimeIntervalSince1970(record.Value<double>("creationDate")).ToLocalTime() + " to " + destination);
			Run(a, "Restored", delegate { RestoreNode(a, sl.Root, uuid, node, NativePath(source), NativePath(destination), overwrite); });
			return Snapshot(a);
		}

		// The backup record says what was there; the file is copied from where it was found. A
		// file that changed since is still copied, with an error saying so.
		private void RestoreNode(StoredActivity a, string theRoot, string theUUID, JObject theNode, string theSource, string theDestination, bool theOverwrite)
		{
			if (a.AbortRequested) {
				return;
			}
			try {
				if (JObjects.BoolValue(theNode, "isTree")) {
					JObject tree = BackupStore.GetTree(theRoot, theUUID, theNode["treeBlobLoc"].Value<string>("blobIdentifier"));
					if (tree == null) {
						AddError(a, "the tree of " + theSource + " is missing", theSource, null, null);
						return;
					}
					Directory.CreateDirectory(theDestination);
					foreach (JProperty child in ((JObject)tree["childNodesByName"]).Properties()) {
						RestoreNode(a, theRoot, theUUID, (JObject)child.Value, Path.Combine(theSource, child.Name), Path.Combine(theDestination, child.Name), theOverwrite);
					}
					return;
				}
				FileInfo source = new FileInfo(theSource);
				if (!source.Exists) {
					AddError(a, theSource + " no longer exists", theSource, null, null);
					return;
				}
				if (File.Exists(theDestination) && !theOverwrite) {
					AddError(a, theDestination + " exists", theDestination, null, null);
					return;
				}
				JObject now = NodeFor(source, source.Length, 1);
				if (source.Length != JObjects.LongValue(theNode, "itemSize") || now.Value<long>("modificationTime_sec") != JObjects.LongValue(theNode, "modificationTime_sec")) {
					AddError(a, theSource + " changed after the backup; its current contents were restored", theSource, null, null);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(theDestination));
				// Restored to where it is: the file is already there (a copy onto itself would empty it).
				if (Path.GetFullPath(theSource) != Path.GetFullPath(theDestination)) {
					File.Copy(theSource, theDestination, true);
				}
				Progress(a, theDestination, source.Length, false);
			} catch (Exception e) {
				AddError(a, e.Message, theSource, null, null);
			}
		}

		private void CopyFolder(StoredActivity a, string theSource, string theDestination)
		{
			Directory.CreateDirectory(theDestination);
			foreach (string file in Directory.GetFiles(theSource)) {
				if (a.AbortRequested) {
					return;
				}
				string destination = Path.Combine(theDestination, Path.GetFileName(file));
				File.Copy(file, destination, true);
				Progress(a, destination, new FileInfo(file).Length, true);
			}
			foreach (string dir in Directory.GetDirectories(theSource)) {
				CopyFolder(a, dir, Path.Combine(theDestination, Path.GetFileName(dir)));
			}
		}

		// Jobs: each is an activity that a thread updates and the socket reports.

		// theFields: what the job adds to the activity, there from its first update on.
		private StoredActivity NewActivity(string theType, string theSubType, string theMessage, long? thePlanDbId, string theBackupSetUUID, JObject theFields = null)
		{
			long now = Now();
			JObject json = new JObject {
				["uuid"] = Strings.StringWithRandomUUID(), ["type"] = theType, ["subType"] = theSubType, ["createdTime"] = now, ["updatedTime"] = now,
				["message"] = theMessage, ["countOfBytes"] = 0L, ["countOfFiles"] = 0L, ["countOfBytesUploaded"] = 0L, ["countOfFilesUploaded"] = 0L,
				["aborted"] = false, ["errorCount"] = 0L, ["backupSetUUID"] = theBackupSetUUID
			};
			if (thePlanDbId != null) {
				json["backupPlanDbId"] = thePlanDbId.Value;
			}
			json.Merge(theFields);
			StoredActivity a = new StoredActivity { JSON = json };
			lock (_lock) {
				_state.Activities.Add(a);
				while (_state.Activities.Count > MAX_ACTIVITIES && _state.Activities[0].IsFinished) {
					File.Delete(LogPath(_state.Activities[0]));
					_state.Activities.RemoveAt(0);
				}
			}
			Log(a, theMessage);
			Save();
			Update(a, true);
			return a;
		}

		private void Run(StoredActivity a, string theDoneMessage, Action theWork)
		{
			new Thread(delegate () {
				try {
					theWork();
				} catch (Exception e) {
					log.Debug(e);
					AddError(a, e.Message, null, null, null);
				}
				string message;
				lock (_lock) {
					message = a.AbortRequested ? "Stopped" : theDoneMessage + (a.Errors.Count > 0 ? " with " + a.Errors.Count + " error(s)" : "");
					a.JSON["message"] = message;
					a.JSON["aborted"] = a.AbortRequested;
					if (a.AbortRequested) {
						a.JSON["abortReason"] = "stopped by the user";
					}
					a.JSON.Remove("currentFile");
					a.JSON["updatedTime"] = Now();
					a.JSON["finishedTime"] = Now();
				}
				Log(a, message + " (" + JObjects.LongValue(a.JSON, "countOfFiles") + " files, " + JObjects.LongValue(a.JSON, "countOfBytes") + " bytes)");
				Save();
				Update(a, true);
			}) { IsBackground = true }.Start();
		}

		private void Progress(StoredActivity a, string thePath, long theBytes, bool theUploaded)
		{
			lock (_lock) {
				a.JSON["countOfFiles"] = a.JSON.Value<long>("countOfFiles") + 1;
				a.JSON["countOfBytes"] = a.JSON.Value<long>("countOfBytes") + theBytes;
				if (theUploaded) {
					a.JSON["countOfFilesUploaded"] = a.JSON.Value<long>("countOfFilesUploaded") + 1;
					a.JSON["countOfBytesUploaded"] = a.JSON.Value<long>("countOfBytesUploaded") + theBytes;
				}
				a.JSON["currentFile"] = thePath;
				a.JSON["updatedTime"] = Now();
			}
			Update(a, false);
		}

		private void AddError(StoredActivity a, string theMessage, string theLocalPath, string theRelativePath, string theFolderUUID)
		{
			lock (_lock) {
				a.Errors.Add(new JObject {
					["errorMessage"] = theMessage, ["errorCode"] = -1, ["errorDomain"] = ERROR_DOMAIN, ["localPath"] = theLocalPath,
					["relativePath"] = theRelativePath, ["backupFolderUUID"] = theFolderUUID, ["createdTime"] = Now()
				});
				a.JSON["errorCount"] = a.Errors.Count;
			}
			Log(a, "Error: " + theMessage);
		}

		private List<JObject> ErrorsFor(StoredActivity a, string theFolderUUID)
		{
			lock (_lock) {
				return a.Errors.Where(e => JObjects.StringValue(e, "backupFolderUUID") == theFolderUUID).ToList();
			}
		}

		private JObject Snapshot(StoredActivity a)
		{
			lock (_lock) {
				return (JObject)a.JSON.DeepClone();
			}
		}

		// Pushes arqServerActivityDidUpdate, at most every half second while a job runs.
		private void Update(StoredActivity a, bool theForce)
		{
			DateTime now = DateTime.UtcNow;
			lock (_lock) {
				if (!theForce && (now - a.LastPushUtc).TotalMilliseconds < 500) {
					return;
				}
				a.LastPushUtc = now;
			}
			Push("arqServerActivityDidUpdate", new JObject { ["activity"] = Snapshot(a) });
		}

		private string LogPath(StoredActivity a)
		{
			return Path.Combine(_dataDir, "logs", a.UUID + ".log");
		}

		private void Log(StoredActivity a, string theLine)
		{
			lock (_lock) {
				File.AppendAllText(LogPath(a), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + theLine + "\n");
			}
		}
	}
}
