// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: the version-5 calls. The earlier agent is this repository's 002
// (SelrinorAgent): its settings are read, and its backups browsed and restored, through its own
// classes (TargetFactory, AppConfig, BucketFactory, Repo, CommitList, Tree, StandardRestorer), with
// its library and keychain in the application data folder of -debug (per user) or of --v5-dir.
extern alias v5;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Agent5 = v5::Selrinor;

namespace Selrinor
{
	public partial class Agent
	{
		// The earlier agent's per-user folders (its library "Arq" and its keychain), under
		// theAppDataDir when given, as its tests point them with XDG_CONFIG_HOME/APPDATA.
		public static void UseArq5Library(string theAppDataDir)
		{
			if (theAppDataDir != null) {
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", theAppDataDir);
				Environment.SetEnvironmentVariable("APPDATA", theAppDataDir);
			}
			Agent5.UserLibrary.UsePerUserFolder = true;
		}

		private void RegisterArq5Handlers()
		{
			Register("POST", "/api/v1/loadSelrinor5Settings", r => ImportArq5Settings());
			Register("POST", "/api/v1/backups/addSelrinor5Buckets", r => {
				StoredPlan plan = Plan(JObjects.LongValue(r.Params, "planDbId"));
				JObject json = Copy(plan.JSON);
				Agent5.Target target = Arq5Target(Location(JObjects.LongValue(json, "storageLocationId")));
				BackupPlan bp = new BackupPlan(json);
				AddArq5Buckets(bp, target, Arq5ComputerUUID(target));
				bp.NeedsArq5Buckets = false;
				return SavePlan(JObject.FromObject(bp.ToJSON()));
			});

			// The earlier agent's backups in a location imported from its target: one backup set
			// per computer, holding one folder (bucket) each.
			Func<Request, object> summaries = _handlers["GET /api/v1/backupSummariesByBackupSetUUID"];
			Register("GET", "/api/v1/backupSummariesByBackupSetUUID", r => {
				JObject ret = (JObject)summaries(r);
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				if (sl.Arq5TargetUUID == null) {
					return ret;
				}
				Agent5.Target target = Arq5Target(sl);
				Agent5.FError error = null;
				Agent5.TargetConnection conn = Agent5.TargetConnection.NewTargetConnection(target, ref error);
				List<string> computerUUIDs = conn?.GetComputerUUIDs(null, ref error);
				if (computerUUIDs == null) {
					throw Failed(error);
				}
				foreach (string computerUUID in computerUUIDs.Where(c => ret[c] == null)) {
					byte[] info = conn.GetComputerInfo(computerUUID, null, ref error);
					Agent5.UserAndComputer uac = info == null ? null : new Agent5.UserAndComputer().InitWithXMLData(info, ref error);
					ret[computerUUID] = new JObject {
						["computerName"] = uac?.ComputerName ?? computerUUID, ["userName"] = uac?.UserName ?? "", ["isEncrypted"] = true, ["backupSetVersion"] = "5"
					};
				}
				return ret;
			});
			Func<Request, object> snapshotGroups = _handlers["POST /api/v1/snapshotGroups"];
			Register("POST", "/api/v1/snapshotGroups", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string computerUUID = Required(r, "backupSetUUID");
				if (sl.Arq5TargetUUID == null || BackupStore.ReadSet(sl.Root, computerUUID) != null) {
					return snapshotGroups(r);
				}
				return new JObject { ["arq5Buckets"] = new JArray(Arq5Buckets(sl, computerUUID, JObjects.StringValue(r.Params, "encryptionPassword")).Select(b => new JObject {
					["BucketName"] = b.BucketName, ["BucketUUID"] = b.BucketUUID, ["LocalPath"] = b.LocalPath, ["LocalMountPoint"] = b.LocalMountPoint, ["ComputerUUID"] = b.ComputerUUID
				})) };
			});
			// Newest first, from startCommitSHA1 on; nextCommitSHA1 starts the next page.
			Register("POST", "/api/v1/selrinor5Commits", r => {
				List<JObject> commits = new List<JObject>();
				using (Agent5.Repo repo = Arq5Repo(r)) {
					Agent5.FError error = null;
					Agent5.BlobKey head = repo.GetHeadBlobKey(ref error);
					Agent5.CommitList list = head == null ? null : Agent5.CommitList.NewCommitList(head, repo, ref error);
					if (list == null) {
						throw Failed(error);
					}
					for (int i = 0; i < list.Count; i++) {
						Agent5.BlobKeyCommitPair pair = list.GetBlobKeyCommitPairAtIndex(i);
						Agent5.Commit c = pair.Commit;
						JObject json = new JObject {
							["sha1"] = pair.BlobKey.SHA1, ["author"] = c.Author, ["comment"] = c.Comment, ["treeBlobKey"] = JObject.FromObject(c.TreeBlobKey.ToJSON()),
							["location"] = c.Location, ["creationDate"] = Dates.TimeIntervalSince1970(c.CreationDateUtc),
							["commitFailedFiles"] = new JArray(c.CommitFailedFiles.Select(f => new JObject { ["path"] = f.Path, ["errorMessage"] = f.ErrorMessage })),
							["hasMissingNodes"] = c.HasMissingNodes, ["isComplete"] = c.IsComplete, ["bucketXML"] = Encoding.UTF8.GetString(c.BucketXMLData ?? new byte[0]), ["selrinorVersion"] = c.ArqVersion
						};
						if (c.ParentCommitBlobKey != null) {
							json["parentCommitBlobKey"] = JObject.FromObject(c.ParentCommitBlobKey.ToJSON());
						}
						commits.Add(json);
					}
				}
				string start = JObjects.StringValue(r.Params, "startCommitSHA1");
				int limit = Math.Max(1, JObjects.IntValue(r.Params, "limit"));
				List<JObject> page = commits.SkipWhile(c => start != null && c.Value<string>("sha1") != start).ToList();
				JObject ret = new JObject { ["commits"] = new JArray(page.Take(limit)) };
				if (page.Count > limit) {
					ret["nextCommitSHA1"] = page[limit]["sha1"];
				}
				return ret;
			});
			// A tree as the app's Arq5Tree reads browse JSON: [name, isTree, tree blob key, size,
			// mtime_sec, mtime_nsec, digest] per child.
			Register("POST", "/api/v1/selrinor5Tree", r => {
				using (Agent5.Repo repo = Arq5Repo(r)) {
					Agent5.Tree tree = Arq5Tree(repo, new Agent5.BlobKey(r.Params["blobKey"]));
					JArray nodes = new JArray();
					foreach (string name in tree.ChildNodeNames) {
						Agent5.Node n = tree.GetChildNodeWithName(name);
						string digest;
						using (SHA1 sha1 = SHA1.Create()) {
							digest = Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(string.Join(",", n.DataBlobKeys.Select(k => k.SHA1)) + ":" + n.UncompressedDataSize + ":" + n.Mtime_sec + ":" + n.Mtime_nsec + ":" + n.Mode)));
						}
						nodes.Add(new JArray(name, n.IsTree, n.IsTree ? JObject.FromObject(n.TreeBlobKey.ToJSON()) : null, n.UncompressedDataSize, n.Mtime_sec, n.Mtime_nsec, digest));
					}
					return new JObject { ["nodes"] = nodes };
				}
			});
			// Repo reads the pack indexes it needs itself; nothing is cached ahead.
			Register("POST", "/api/v1/cacheTreeIndexes", r => null);
			Register("POST", "/api/v1/treeIndexCachingStatus", r => new JObject { ["finished"] = true });
			Register("POST", "/api/v1/cancelTreeIndexCaching", r => null);
			Register("POST", "/api/v2/selrinor5Restore", r => Arq5Restore(r));
		}

		// Each target of the earlier agent becomes a storage location, and its buckets the folders
		// of a backup plan there (when they cannot be read now, the plan asks for them when it is
		// edited). A target imported before is left as it is.
		private JObject ImportArq5Settings()
		{
			JArray errors = new JArray();
			List<Agent5.Target> targets = Agent5.TargetFactory.SharedTargetFactory.GetSortedTargets().ToList();
			if (targets.Count == 0) {
				throw AgentError.NotFound("version 5 settings in " + Agent5.UserLibrary.GetArqUserLibraryPath());
			}
			foreach (Agent5.Target target in targets) {
				lock (_lock) {
					if (_state.StorageLocations.Any(l => l.Arq5TargetUUID == target.UUID)) {
						continue;
					}
				}
				try {
					Agent5.FError error = null;
					string computerUUID = Arq5ComputerUUID(target);
					string password = target.GetEncryptionPasswordForComputerUUID(computerUUID, ref error);
					JObject sl = Arq5Location(target);
					BackupPlan plan = BackupPlan.NewWithDefaults();
					plan.Name = target.EndpointDisplayName;
					plan.StorageLocationDbId = sl.Value<long>("id");
					plan.ScheduleJSON["type"] = target.TargetSchedule.Type.ToString();
					plan.ScheduleJSON["everyHours"] = target.TargetSchedule.NumberOfHours;
					plan.ScheduleJSON["minutesAfterHour"] = target.TargetSchedule.MinutesAfterHour;
					plan.ScheduleJSON["timeOfDay"] = target.TargetSchedule.BackupHour.ToString("00") + ":00";
					plan.BackupFolderPlansByUUID.Clear();
					try {
						AddArq5Buckets(plan, target, computerUUID);
					} catch (AgentError) {
						plan.NeedsArq5Buckets = true; // added when the plan is edited (addSelrinor5Buckets)
					}
					JObject json = JObject.FromObject(plan.ToJSON());
					json["encryptionPassword"] = password;
					SavePlan(json);
				} catch (AgentError e) {
					errors.Add(target.EndpointDisplayName + ": " + e.Message);
				}
			}
			return new JObject { ["errors"] = errors };
		}

		// A location of the target's kind: a folder target is the folder itself.
		private JObject Arq5Location(Agent5.Target theTarget)
		{
			Agent5.FError error = null;
			Uri endpoint = theTarget.Endpoint;
			JObject sl;
			if (theTarget.TargetType == Agent5.TargetType.Local) {
				sl = AddFolderLocation(Agent5.Uris.GetPath(endpoint), theTarget.EndpointDisplayName);
			} else {
				Dictionary<Agent5.TargetType, string> providers = new Dictionary<Agent5.TargetType, string> {
					[Agent5.TargetType.AWS] = ProviderType.S3, [Agent5.TargetType.SFTP] = ProviderType.SFTP, [Agent5.TargetType.GoogleCloudStorage] = ProviderType.GOOGLE_CLOUD_STORAGE,
					[Agent5.TargetType.S3Compatible] = ProviderType.S3_COMPATIBLE, [Agent5.TargetType.GoogleDrive] = ProviderType.GOOGLE_DRIVE, [Agent5.TargetType.Dropbox] = ProviderType.DROPBOX,
					[Agent5.TargetType.OneDrive] = ProviderType.ONE_DRIVE, [Agent5.TargetType.AmazonDrive] = "amazondrive", [Agent5.TargetType.B2] = ProviderType.B2,
					[Agent5.TargetType.Wasabi] = ProviderType.WASABI, [Agent5.TargetType.SharePoint] = ProviderType.SHARE_POINT
				};
				string path = Agent5.Uris.GetPath(endpoint);
				sl = AddLocation(new JObject {
					["name"] = theTarget.EndpointDisplayName, ["providerType"] = providers[theTarget.TargetType], ["hostname"] = endpoint.Host, ["port"] = endpoint.Port,
					["username"] = Uri.UnescapeDataString(endpoint.UserInfo), ["useSSL"] = endpoint.Scheme == "https", ["hasPassword"] = true, ["path"] = path
				}, System.IO.Path.Combine(_dataDir, "cloud", Escaped(endpoint.Host), Escaped(endpoint.UserInfo), Escaped(path.Trim('/'))), theTarget.GetSecret(ref error));
			}
			lock (_lock) {
				_state.StorageLocations.First(l => l.Id == sl.Value<long>("id")).Arq5TargetUUID = theTarget.UUID;
			}
			Save();
			return sl;
		}

		// The target's buckets that the plan does not have yet, as its folders with their
		// exclusions (the app's wildcard and regex rules).
		private void AddArq5Buckets(BackupPlan thePlan, Agent5.Target theTarget, string theComputerUUID)
		{
			Agent5.FError error = null;
			List<Agent5.Bucket> buckets = Agent5.BucketFactory.SharedFactory.GetBuckets(theTarget, theComputerUUID, null, ref error);
			if (buckets == null) {
				throw Failed(error);
			}
			foreach (Agent5.Bucket b in buckets.Where(b => !thePlan.BackupFolderPlansByUUID.ContainsKey(b.BucketUUID))) {
				string[] patterns = { null, "{0}", "*{0}*", "{0}*", "*{0}" };
				List<Agent5.BucketExclude> excludes = b.BucketExcludeSet.BucketExcludes;
				thePlan.BackupFolderPlansByUUID[b.BucketUUID] = new BackupFolderPlan {
					BackupFolderUUID = b.BucketUUID, Name = b.BucketName, LocalPath = b.LocalPath, LocalMountPoint = b.LocalMountPoint, SkipDuringBackup = b.SkipDuringBackup,
					SkipIfNotMounted = b.SkipIfNotMounted, IgnoredRelativePaths = b.IgnoredRelativePaths.ToList(), BlobStorageClass = "STANDARD", ExcludedDrives = new List<Dictionary<string, object>>(),
					WildcardExcludeRules = excludes.Where(x => x.ExcludeType >= Agent5.BucketExclude.Type.FileNameIs && x.ExcludeType < Agent5.BucketExclude.Type.PatchMatchesRegex).Select(x => string.Format(patterns[(int)x.ExcludeType], x.Text)).ToList(),
					RegexExcludeRules = excludes.Where(x => x.ExcludeType == Agent5.BucketExclude.Type.PatchMatchesRegex).Select(x => x.Text).ToList()
				};
			}
		}

		private Agent5.Target Arq5Target(StoredLocation sl)
		{
			Agent5.Target ret = Agent5.TargetFactory.SharedTargetFactory.GetSortedTargets().FirstOrDefault(t => t.UUID == sl.Arq5TargetUUID);
			if (ret == null) {
				throw AgentError.NotFound("version 5 backup data");
			}
			return ret;
		}

		private static string Arq5ComputerUUID(Agent5.Target theTarget)
		{
			Agent5.FError error = null;
			string computerUUID = null;
			if (!Agent5.AppConfig.Shared.GetComputerUUIDForTargetUUID(theTarget.UUID, ref computerUUID, ref error) || computerUUID == null) {
				throw error == null ? AgentError.NotFound("computer UUID of target " + theTarget.UUID) : Failed(error);
			}
			return computerUUID;
		}

		// The computer's buckets, read with the encryption password the app gives (none: the
		// app is asked for it).
		private List<Agent5.Bucket> Arq5Buckets(StoredLocation sl, string theComputerUUID, string thePassword)
		{
			if (thePassword == null) {
				throw new AgentError(FError.ERROR_INVALID_PASSWORD, "The backup set is encrypted; enter its encryption password.");
			}
			Agent5.FError error = null;
			List<Agent5.Bucket> ret = Agent5.BucketFactory.SharedFactory.GetBuckets(Arq5Target(sl), theComputerUUID, thePassword, null, ref error);
			if (ret == null) {
				throw Failed(error);
			}
			return ret;
		}

		private Agent5.Repo Arq5Repo(Request r)
		{
			StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
			string bucketUUID = Required(r, "bucketUUID");
			Agent5.Bucket bucket = Arq5Buckets(sl, Required(r, "planUUID"), JObjects.StringValue(r.Params, "encryptionPassword")).FirstOrDefault(b => b.BucketUUID == bucketUUID);
			if (bucket == null) {
				throw AgentError.NotFound("folder " + bucketUUID);
			}
			Agent5.FError error = null;
			Agent5.Repo ret = Agent5.Repo.NewRepo(bucket, new Arq5Connection(), null, null, ref error);
			if (ret == null) {
				throw Failed(error);
			}
			return ret;
		}

		private static Agent5.Tree Arq5Tree(Agent5.Repo theRepo, Agent5.BlobKey theBlobKey)
		{
			Agent5.FError error = null;
			Agent5.Tree ret = theRepo.GetTree(theBlobKey, ref error);
			if (ret == null) {
				throw Failed(error);
			}
			return ret;
		}

		// Restores the selected item of a commit (the one with the given tree) with
		// StandardRestorer: a file as the tree holding it and its name, a folder (or "/") as its
		// own tree.
		private JObject Arq5Restore(Request r)
		{
			Agent5.Bucket bucket;
			Agent5.BlobKey commitBlobKey = null, treeBlobKey = new Agent5.BlobKey(r.Params["rootTreeBlobKey"]);
			string nodeName = null;
			string selected = JObjects.StringValue(r.Params, "selectedRelativePath") ?? "/";
			using (Agent5.Repo repo = Arq5Repo(r)) {
				bucket = repo.Bucket;
				Agent5.FError error = null;
				Agent5.BlobKey head = repo.GetHeadBlobKey(ref error);
				Agent5.CommitList list = head == null ? null : Agent5.CommitList.NewCommitList(head, repo, ref error);
				if (list == null) {
					throw Failed(error);
				}
				for (int i = 0; i < list.Count && commitBlobKey == null; i++) {
					if (list.GetBlobKeyCommitPairAtIndex(i).Commit.TreeBlobKey.Equals(treeBlobKey)) {
						commitBlobKey = list.GetBlobKeyCommitPairAtIndex(i).BlobKey;
					}
				}
				if (commitBlobKey == null) {
					throw AgentError.NotFound("backup record");
				}
				List<string> names = selected.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				for (int i = 0; i < names.Count; i++) {
					Agent5.Node node = Arq5Tree(repo, treeBlobKey).GetChildNodeWithName(names[i]);
					if (node == null) {
						throw AgentError.NotFound(selected);
					}
					if (i < names.Count - 1 || node.IsTree) {
						treeBlobKey = node.TreeBlobKey;
					} else {
						nodeName = names[i];
					}
				}
			}
			string destination = JObjects.StringValue(r.Params["destinationParams"], "path");
			if (destination == null) {
				throw new AgentError(-1, "missing destination path");
			}
			StoredActivity a = NewActivity("restore", "", "Restoring " + JoinPath(bucket.LocalPath, selected), null, JObjects.StringValue(r.Params, "planUUID"), new JObject {
				["restoreFromDate"] = r.Params["restoreFromDate"], ["selectedKeys"] = new JArray(JoinPath(bucket.LocalPath, selected)),
				["restoreOption"] = JObjects.StringValue(r.Params["destinationParams"], "restoreOption"), ["restoreDestination"] = destination
			});
			Run(a, "Restored", delegate {
				using (Agent5.StandardRestorer restorer = new Agent5.StandardRestorer(new Agent5.RestorerParamSet(bucket, commitBlobKey, treeBlobKey, nodeName, destination, 0, Agent5.GlacierRetrievalTier.Standard), new Arq5Restorer { Agent = this, Activity = a })) {
					restorer.Restore();
				}
			});
			return Snapshot(a);
		}

		private static AgentError Failed(Agent5.FError theError)
		{
			return new AgentError(theError.Code, theError.Description);
		}

		// The earlier agent's connections retry nothing for the stand-in.
		private class Arq5Connection : Agent5.TargetConnectionDelegate
		{
			public bool TargetConnectionShouldRetryOnTransientError(ref Agent5.FError error)
			{
				return false;
			}
		}

		// Carries StandardRestorer's progress and errors to the restore's activity.
		private class Arq5Restorer : Agent5.StandardRestorerDelegate
		{
			public Agent Agent;
			public StoredActivity Activity;

			public bool StandardRestorerMessageDidChange(string theMessage)
			{
				Agent.Log(Activity, theMessage);
				return Activity.AbortRequested;
			}

			public bool StandardRestorerFileBytesRestoredDidChange(ulong theTransferred)
			{
				lock (Agent._lock) {
					Activity.JSON["countOfBytes"] = (long)theTransferred;
					Activity.JSON["updatedTime"] = Now();
				}
				Agent.Update(Activity, false);
				return Activity.AbortRequested;
			}

			public bool StandardRestorerTotalFileBytesToRestoreDidChange(ulong theTotal)
			{
				lock (Agent._lock) {
					Activity.JSON["totalBytes"] = (long)theTotal;
				}
				return Activity.AbortRequested;
			}

			public bool StandardRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath)
			{
				Agent.AddError(Activity, theErrorMessage, thePath, null, null);
				return Activity.AbortRequested;
			}

			public void StandardRestorerDidSucceed()
			{
			}

			public void StandardRestorerDidFail(Agent5.FError theError)
			{
				Agent.AddError(Activity, theError.Description, null, null, null);
			}
		}
	}
}
