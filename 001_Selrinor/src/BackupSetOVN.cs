/*
 * Represents one backup set under a storage location as a tree node whose children are loaded from
 * ArqAgentAPI.SnapshotGroups when it is expanded. It can be built from a local BackupPlan or from
 * a summary JSON, and its title comes from whichever fields are present. DoLoadChildren picks the
 * child kind from the shape of the response: BackupFolderOVN, Arq5BucketOVN or SnapshotGroupOVN
 * nodes. Expansion loads on a new thread and applies the result on the UI thread. Collapsing
 * discards the children so the next expansion reloads, and while they are loaded, change
 * notifications are routed to the matching BackupFolderOVN child.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;
namespace Selrinor
{
	class BackupSetOVN : OutlineViewNode
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private MainWindowController _mwc;
		private JObject _backupSummaryJSON;
		private TreeNode _treeNode;
		private List<OutlineViewNode> _children;
		/// <summary>
		/// Non-null while children are not loaded; the notification methods check it before
		/// touching _children.
		/// </summary>
		private LoadingNode _loadingNode;
		/// <summary>
		/// Starts null and is set only by the password prompt in DidExpand; passed to every API
		/// call and child node.
		/// </summary>
		private string _encryptionPassword;

		/// <summary>
		/// Builds the node from a local plan: the computer name is this machine's, the version is
		/// fixed at "7" and there is no summary JSON, so MarkAsRecovered and BackupPlanWasModified
		/// fall back to the plan's names.
		/// </summary>
		public BackupSetOVN (MainWindowController theMWC, StorageLocation theSL, BackupPlan theBackupPlan)
		{
			_mwc = theMWC;
			this.StorageLocation = theSL;
			this.BackupSetUUID = theBackupPlan.PlanUUID;
			this.BackupName = theBackupPlan.Name;
			this.ComputerName = System.Environment.MachineName;
			this.IsEncrypted = theBackupPlan.IsEncrypted;
			this.BackupSetVersion = "7";
			this.BackupSetErrorMessage = "";

			this._loadingNode = new LoadingNode ();
			this._treeNode = new TreeNode (ComputerName + ": " + BackupName, TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			this._treeNode.Tag = this;
			this._treeNode.Nodes.Add (this._loadingNode.GetTreeNode ());
		}
		/// <summary>
		/// Builds the node from a summary JSON. The title prefers "Error: message" when an error is
		/// present, else computerName: backupName, else backupName alone, else computerName:
		/// userName, else "(unknown)"; for example computerName pc1 and backupName Docs give "pc1:
		/// Docs".
		/// </summary>
		public BackupSetOVN(MainWindowController theMWC, StorageLocation theSL, string thePlanUUID, JObject theBackupSummaryJSON) {
			_mwc = theMWC;
			_backupSummaryJSON = theBackupSummaryJSON;
			this.StorageLocation = theSL;
			this.BackupSetUUID = thePlanUUID;
			this.BackupName = JObjects.StringValue(theBackupSummaryJSON, "backupName");
			this.ComputerName = JObjects.StringValue(theBackupSummaryJSON, "computerName");
			this.IsEncrypted = JObjects.BoolValue(theBackupSummaryJSON, "isEncrypted");
			this.BackupSetVersion = JObjects.StringValue(theBackupSummaryJSON, "backupSetVersion");
			this.BackupSetErrorMessage = null;

			// BackupSetErrorMessage is set only when error is an object; otherwise it stays null.
			if (theBackupSummaryJSON.ContainsKey ("error")) {
				JToken errToken = theBackupSummaryJSON ["error"];
				if (errToken is JObject) {
					string message = JObjects.StringValue ((errToken as JObject), "message");
					this.BackupSetErrorMessage = message;
				}
			}

			string pathComp = null;
			if (theBackupSummaryJSON.ContainsKey ("error")) {
				try {
					JObject errToken = theBackupSummaryJSON ["error"] as JObject;
					pathComp = "Error: " + JObjects.StringValue (errToken, "message");
				} catch (Exception e) {
					log.Error (e.ToString ());
				}
			} else {
				if (theBackupSummaryJSON.ContainsKey ("backupName")) {
					pathComp = JObjects.StringValue (theBackupSummaryJSON, "backupName");
				}
				if (theBackupSummaryJSON.ContainsKey ("backupName") && theBackupSummaryJSON.ContainsKey ("computerName")) {
					pathComp = JObjects.StringValue (theBackupSummaryJSON, "computerName") + ": " + JObjects.StringValue (theBackupSummaryJSON, "backupName");
				}
				// userName is used only when no backupName was found.
				if ((pathComp == null) && theBackupSummaryJSON.ContainsKey ("userName") && theBackupSummaryJSON.ContainsKey ("computerName")) {
					pathComp = JObjects.StringValue (theBackupSummaryJSON, "computerName") + ": " + JObjects.StringValue (theBackupSummaryJSON, "userName");
				}
			}
			if (pathComp == null) {
				pathComp = "(unknown)";
			}
			// A deleted set gets a title suffix and the IsDeletedBackupSet flag, which
			// MarkAsRecovered later clears.
			if (theBackupSummaryJSON.ContainsKey ("isDeletedBackupSet") && (bool)theBackupSummaryJSON ["isDeletedBackupSet"]) {
				pathComp = pathComp + " (deleted - recoverable)";
				this.IsDeletedBackupSet = true;
			}

			this._loadingNode = new LoadingNode ();
			this._treeNode = new TreeNode (pathComp, TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			this._treeNode.Tag = this;
			this._treeNode.Nodes.Add (this._loadingNode.GetTreeNode ());
		}
		public StorageLocation StorageLocation {
			get;
			private set;
		}
		public string BackupSetUUID {
			get;
			private set;
		}
		public string BackupName {
			get;
			private set;
		}
		public string ComputerName {
			get;
			private set;
		}
		public bool IsEncrypted {
			get;
			private set;
		}
		public string BackupSetVersion {
			get;
			private set;
		}
		public string BackupSetErrorMessage {
			get;
			private set;
		}
		public bool IsDeletedBackupSet {
			get;
			private set;
		}
		/// <summary>
		/// Clears the deleted flag and rebuilds the title without the suffix. It uses the
		/// constructor's field order but skips the error branch; with no summary JSON it falls back
		/// to ComputerName: BackupName, or BackupName alone when ComputerName is null.
		/// </summary>
		public void MarkAsRecovered() {
			this.IsDeletedBackupSet = false;
			string pathComp = null;
			if (this._backupSummaryJSON != null) {
				if (_backupSummaryJSON.ContainsKey("backupName")) {
					pathComp = JObjects.StringValue(_backupSummaryJSON, "backupName");
				}
				if (_backupSummaryJSON.ContainsKey("backupName") && _backupSummaryJSON.ContainsKey("computerName")) {
					pathComp = JObjects.StringValue(_backupSummaryJSON, "computerName") + ": " + JObjects.StringValue(_backupSummaryJSON, "backupName");
				}
				if ((pathComp == null) && _backupSummaryJSON.ContainsKey("userName") && _backupSummaryJSON.ContainsKey("computerName")) {
					pathComp = JObjects.StringValue(_backupSummaryJSON, "computerName") + ": " + JObjects.StringValue(_backupSummaryJSON, "userName");
				}
			}
			if (pathComp == null) {
				if (ComputerName != null) {
					pathComp = ComputerName + ": " + BackupName;
				} else {
					pathComp = BackupName;
				}
			}
			if (pathComp == null) {
				pathComp = "(unknown)";
			}

			_treeNode.Text = pathComp;
		}
		public List<OutlineViewNode> Children {
			get {
				return this._children;
			}
		}
		/// <summary>
		/// Loads children synchronously on the caller's thread, stores them, then queues the tree
		/// rebuild on the UI thread with BeginInvoke. When the fetch fails it returns false with
		/// error set and leaves the state unchanged.
		/// </summary>
		public bool LoadChildren(ref FError error) {
			List<OutlineViewNode> children = DoLoadChildren (ref error);
			if (children == null) {
				return false;
			}
			this._loadingNode = null;
			this._children = children;
			MainForm.Shared.BeginInvoke (new Action (() => {
				ResetChildTreeNodes();
			}));
			return true;
		}
		/// <summary>
		/// Forwards the deletion to the child folder whose JSON uuid matches; ignored while
		/// children are not loaded.
		/// </summary>
		public void BackupRecordWasDeletedForBackupFolderUUID(string theBackupFolderUUID, DateTime theCreationDateUtc) {
			if (_loadingNode == null) {
				foreach (OutlineViewNode ovn in _children) {
					BackupFolderOVN bfOVN = ovn as BackupFolderOVN;
					if (bfOVN != null && JObjects.StringValue(bfOVN.JSON, "uuid").Equals(theBackupFolderUUID)) {
						bfOVN.BackupRecordWasDeletedForBackupFolderUUID(theBackupFolderUUID, theCreationDateUtc);
						break;
					}
				}
			}
		}
		public void BackupFolderWasDeletedForBackupFolderUUID(string theBackupFolderUUID) {
			if (_loadingNode == null) {
				for (int i = 0; i < _children.Count; i++) {
					if (_children[i] is BackupFolderOVN && JObjects.StringValue((_children[i] as BackupFolderOVN).JSON, "uuid").Equals(theBackupFolderUUID)) {
						// Index i is valid for both collections because ResetChildTreeNodes adds
						// tree nodes in _children order.
						_treeNode.Nodes.RemoveAt(i);
						_children.RemoveAt(i);
						break;
					}
				}
			}
		}
		/// <summary>
		/// Hands a new record to the folder whose uuid equals the record's backupFolderUUID. When
		/// the children are not folders, or no folder matches, the node collapses so the next
		/// expansion reloads from the agent.
		/// </summary>
		public void BackupRecordWasCreatedWithJSON(JObject theJSON){
			if (_loadingNode == null) {
				String buid = JObjects.StringValue (theJSON, "backupFolderUUID");
				if (_children.Count > 0 && ! (_children [0] is BackupFolderOVN)) {
					// We don't have the Ids to create the OVN, so just collapse
					_treeNode.Collapse ();
				} else {
					foreach (OutlineViewNode ovn in _children) {
						BackupFolderOVN bfOVN = ovn as BackupFolderOVN;
						// Each child is treated as a BackupFolderOVN here, since the check above
						// only admits lists whose first child is one.
						if (JObjects.StringValue (bfOVN.JSON, "uuid").Equals (buid)) {
							bfOVN.BackupRecordWasCreatedWithJSON (theJSON);
							return;
						}
					}
					// Didn't find a backup folder with backupFolderUUID?
					// Collapse my backup set so the trees reload
					_treeNode.Collapse ();
				}
			}
		}
		/// <summary>
		/// Retitles the node with the plan's new name, keeping the summary JSON's computer name
		/// when there is one.
		/// </summary>
		public void BackupPlanWasModified(BackupPlan theBackupPlan) {
			if (_backupSummaryJSON != null && _backupSummaryJSON.ContainsKey("computerName")) {
				_treeNode.Text = JObjects.StringValue(_backupSummaryJSON, "computerName") + ": " + theBackupPlan.Name;
			} else {
				_treeNode.Text = theBackupPlan.Name;
			}
		}
		/// <summary>
		/// Runs DoLoadChildren on a new thread, then uses Invoke so the result or error is handled
		/// on the UI thread. Does nothing if the children are already loaded.
		/// </summary>
		public void DidExpand () {
			if (_loadingNode != null) {
				new Thread (() => {
					FError error = null;
					List<OutlineViewNode> children = DoLoadChildren (ref error);
					MainForm.Shared.Invoke (new Action (() => {
						if (children == null) {
							_treeNode.Collapse ();

							// A 403 is not shown to the user; the logged message gives the reason.
							if (error.Code == 403) {
								log.Debug ("not displaying access-denied error because our socket will get closed and we'll reauthenticate");
							} else if (error.Code == FError.ERROR_INVALID_PASSWORD) {
								// On OK the new password is stored and the node is expanded again.
								// _loadingNode is still set, so DidExpand repeats the load with
								// that password.
								EnterEncryptionPasswordWindowController wc = new EnterEncryptionPasswordWindowController (MainForm.Shared);
								wc.ShowModalWindowWithCompletionHandler (new Action<ModalResponse>((response) => {
									if (response == ModalResponse.OK) {
										_encryptionPassword = wc.EncryptionPassword;
										_treeNode.Expand ();
									}
								}));

							} else if (error.Code == FError.ERROR_ACCESS_REVOKED) {
								// The user must have altered the ACLs on the remote directory
								_mwc.AccessWasRevokedForStorageLocation (this.StorageLocation, this._treeNode, error);
							} else {
								_mwc.ShowErrorSheetWithMessageTextAndInformativeText ("Failed to load backup results", error.Description);
							}
							return;
						}
						_loadingNode = null;
						_children = new List<OutlineViewNode> (children);

						ResetChildTreeNodes ();
					}));
				}).Start ();
			}
		}
		/// <summary>
		/// Discards the children and installs a fresh loading node so the next expansion fetches
		/// again.
		/// </summary>
		public void DidCollapse() {
			_children = null;
			_treeNode.Nodes.Clear ();
			_loadingNode = new LoadingNode();
			_treeNode.Nodes.Add (_loadingNode.GetTreeNode ());
		}
		public TreeNode GetTreeNode() {
			return _treeNode;
		}
		public bool IsSelectable() {
			return true;
		}
		public void WasSelected() {
		}
		/// <summary>
		/// Empties the node and shows a placeholder before it collapses; DidCollapse then replaces
		/// _loadingNode.
		/// </summary>
		public void WillCollapse() {
			_children = null;
			_treeNode.Nodes.Clear ();
			_treeNode.Nodes.Add (new LoadingNode ().GetTreeNode ());
		}
		public void WillExpand() {
		}


		private void ResetChildTreeNodes() {
			_treeNode.Nodes.Clear ();
			foreach (OutlineViewNode ovn in _children) {
				_treeNode.Nodes.Add (ovn.GetTreeNode ());
			}
		}
		/// <summary>
		/// Fetches the set's contents and turns them into child nodes, returning null with error
		/// set when the API call fails. The branch is chosen by the response keys, checked in this
		/// order.
		/// </summary>
		private List<OutlineViewNode> DoLoadChildren(ref FError error) {
			ArqAgentAPI agent = ArqAgentAPI.Shared;
			JObject rfiSetJSON = agent.SnapshotGroups (this.StorageLocation.DbId.Value, this.BackupSetUUID, _encryptionPassword, ref error);
			if (rfiSetJSON == null) {
				return null;
			}
			List<OutlineViewNode> list = new List<OutlineViewNode> ();
			// Three passes over the same array produce this order while keeping the server's order
			// within each group. A folder with both flags set matches no pass and gets no node.
			if (rfiSetJSON.ContainsKey ("backupFolderInfos")) {
				// Arq 7 results.
				// Puts folders with "migratedFromArq60=false" first.
				// Then puts folders with "migratedFromArq60=true".
				// Last, puts migrated Arq 5 folders.
				var backupFolderInfoJsonArray = new List<JObject>();
				foreach (var bfiToken in rfiSetJSON["backupFolderInfos"]) {
					var bfiObj = bfiToken as JObject;
					if (!JObjects.BoolValue(bfiObj, "migratedFromArq60") && !JObjects.BoolValue(bfiObj, "migratedFromArq5")) {
						backupFolderInfoJsonArray.Add(bfiObj);
					}
				}
				foreach (var bfiToken in rfiSetJSON["backupFolderInfos"]) {
					var bfiObj = bfiToken as JObject;
					if (JObjects.BoolValue(bfiObj, "migratedFromArq60") && !JObjects.BoolValue(bfiObj, "migratedFromArq5")) {
						backupFolderInfoJsonArray.Add(bfiObj);
					}
				}
				foreach (var bfiToken in rfiSetJSON["backupFolderInfos"]) {
					var bfiObj = bfiToken as JObject;
					if (!JObjects.BoolValue(bfiObj, "migratedFromArq60") && JObjects.BoolValue(bfiObj, "migratedFromArq5")) {
						backupFolderInfoJsonArray.Add(bfiObj);
					}
				}
				foreach (var bfiObj in backupFolderInfoJsonArray){
					list.Add(new BackupFolderOVN(_mwc, bfiObj, this.StorageLocation, this.BackupSetUUID, _encryptionPassword));
				}

			} else if (rfiSetJSON.ContainsKey ("arq5Buckets")) {
				// Arq 5 results
				foreach (JToken bucketToken in rfiSetJSON["arq5Buckets"]){
					JObject bucketJSON = bucketToken as JObject;
					list.Add(new Arq5BucketOVN(_mwc, this.StorageLocation, this.BackupSetUUID, _encryptionPassword, bucketJSON));
				}

			} else if (rfiSetJSON.Count == 1 && rfiSetJSON.ContainsKey("latestSnapshots")){
				// Arq 6 latest snapshot group
				// Get the single key name
				string key = rfiSetJSON.Properties().Select(p => p.Name).ToList()[0];
				// This branch is taken only when latestSnapshots is the sole key, so that key's
				// array is the one used.
				JArray fsJSON = rfiSetJSON[key] as JArray;
				SnapshotGroupOVN ovn = new SnapshotGroupOVN(_mwc, this.StorageLocation, this.BackupSetUUID, key, fsJSON, _encryptionPassword);
				// The group's own children are added directly, so no group level appears under the
				// set.
				list.AddRange(ovn.Children);

			} else {
				// Arq 5 results
				foreach (KeyValuePair<string, JToken> pair in rfiSetJSON) {
					string key = pair.Key;
					JArray fsJSON = pair.Value as JArray;
					// Each key of the response becomes one SnapshotGroupOVN built from its array.
					SnapshotGroupOVN ovn = new SnapshotGroupOVN (_mwc, this.StorageLocation, this.BackupSetUUID, key, fsJSON, _encryptionPassword);
					list.Add (ovn);
				}
			}
			return list;
		}
	}
}
