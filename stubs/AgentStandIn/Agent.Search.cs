// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: search walks the trees of the backup records kept at the storage
// locations for names that hold the search text; a result restores like a backup record.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Agent
	{
		private JArray _searchResults = new JArray();
		private volatile bool _searching;
		private volatile bool _cancelSearch;

		private void RegisterSearchHandlers()
		{
			Register("POST", "/api/v2/startSearch", r => {
				string text = Required(r, "searchText");
				List<StoredLocation> locations;
				lock (_lock) {
					locations = _state.StorageLocations.ToList();
					_searchResults = new JArray();
				}
				_cancelSearch = false;
				_searching = true;
				new Thread(() => {
					try {
						foreach (StoredLocation sl in locations) {
							foreach (string uuid in BackupStore.SetUUIDs(sl.Root)) {
								SearchSet(sl, uuid, text);
							}
						}
					} finally {
						_searching = false;
					}
				}) { IsBackground = true, Name = "search" }.Start();
				return null;
			});
			Register("POST", "/api/v2/searchResults", r => {
				lock (_lock) {
					return new JObject { ["searching"] = _searching, ["results"] = new JArray(_searchResults) };
				}
			});
			Register("POST", "/api/v2/cancelSearch", r => { _cancelSearch = true; return null; });
			Register("POST", "/api/v2/restoreFromSearchResult", r => Restore(r.Params));
		}

		// Sets whose encryption password this stand-in does not hold are not searched.
		private void SearchSet(StoredLocation theLocation, string thePlanUUID, string theText)
		{
			try {
				CheckEncryption(theLocation, thePlanUUID, null);
			} catch (AgentError) {
				return;
			}
			foreach (JObject folder in BackupStore.Folders(theLocation.Root, thePlanUUID)) {
				foreach (JObject record in BackupStore.Records(theLocation.Root, thePlanUUID, folder.Value<string>("uuid"))) {
					JObject result = new JObject {
						["storageLocationId"] = theLocation.Id,
						["planUUID"] = thePlanUUID,
						["backupRecordRelativePath"] = BackupStore.RecordRelativePath(thePlanUUID, record.Value<string>("backupFolderUUID"), (long)record.Value<double>("creationDate")),
						["creationDate"] = record["creationDate"],
					};
					SearchNode(theLocation.Root, thePlanUUID, record["node"] as JObject, "", record.Value<string>("localPath"), theText, result);
				}
			}
		}

		private void SearchNode(string theRoot, string thePlanUUID, JObject theNode, string theRelativePath, string theLocalPath, string theText, JObject theResult)
		{
			if (_cancelSearch || theNode == null || !JObjects.BoolValue(theNode, "isTree")) {
				return;
			}
			JObject tree = BackupStore.GetTree(theRoot, thePlanUUID, theNode["treeBlobLoc"].Value<string>("blobIdentifier"));
			foreach (JProperty child in (tree?["childNodesByName"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) {
				string relativePath = theRelativePath + "/" + child.Name;
				if (child.Name.IndexOf(theText, StringComparison.OrdinalIgnoreCase) >= 0) {
					JObject found = (JObject)theResult.DeepClone();
					found["name"] = child.Name;
					found["localPath"] = JoinPath(theLocalPath, relativePath);
					found["itemSize"] = JObjects.LongValue(child.Value, "itemSize");
					found["selectedRelativePath"] = relativePath;
					lock (_lock) {
						_searchResults.Add(found);
					}
				}
				SearchNode(theRoot, thePlanUUID, child.Value as JObject, relativePath, theLocalPath, theText, theResult);
			}
		}
	}
}
