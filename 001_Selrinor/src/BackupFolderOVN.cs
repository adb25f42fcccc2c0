/*
 * Shows one backup folder as a tree node whose children are its backup records, fetched page by
 * page from ArqAgentAPI. A loading placeholder stands in until the first page arrives. Load
 * fetches on the caller's thread, while DidExpand and LoadMore fetch on a new thread.
 * BackgroundLoad makes the API call off the UI thread, then uses MainForm.Shared.Invoke to update
 * _children and _treeNode.Nodes on the UI thread, keeping both in the same order so one index
 * names the same entry in each. A load-more node ends each page while the server returns a next
 * start date.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;
namespace Selrinor
{
	public class BackupFolderOVN : OutlineViewNode
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// First page size. After each successful fetch the limit is multiplied by LIMIT_MULTIPLIER
		/// and capped at MAX_PER_QUERY, so successive pages ask for 100, 500, 2500, then 5000
		/// records (12500 is capped to 5000).
		/// </summary>
		private static int INITIAL_LIMIT = 100;
		private static int LIMIT_MULTIPLIER = 5;
		private static int MAX_PER_QUERY = 5000;

		private MainWindowController _mwc;
		private JObject _json;
		private StorageLocation _storageLocation;
		private string _planUUID;
		private string _uuid;
		private string _encryptionPassword;
		/// <summary>
		/// Non-null until the first page has loaded; the other methods use it to tell an unloaded
		/// folder from a loaded one.
		/// </summary>
		private LoadingNode _loadingNode;
		private List<OutlineViewNode> _children;
		private TreeNode _treeNode;

		private int _limit;
		/// <summary>
		/// Paging cursor taken from the last response's nextStartDate; null before the first page
		/// and after the last one.
		/// </summary>
		private DateTime? _nextStartDateUtc;

		public BackupFolderOVN (MainWindowController theMWC, JObject theBFIJSON, StorageLocation theSL, string thePlanUUID, string theEncryptionPassword)
		{
			_mwc = theMWC;
			_json = theBFIJSON;
			_storageLocation = theSL;
			_planUUID = thePlanUUID;
			_uuid = JObjects.StringValue (theBFIJSON, "uuid");
			_encryptionPassword = theEncryptionPassword;
			_limit = INITIAL_LIMIT;

			string name = JObjects.StringValue (_json, "name");
			if (name == null) {
				name = "(unknown)";
			}
			if (JObjects.BoolValue (_json, "migratedFromArq60")) {
				name += " (Arq 6)";
			}
			_treeNode = new TreeNode (name, TreeViewIcon.Folder.Index, TreeViewIcon.Folder.Index);
			_treeNode.Tag = this;

			_loadingNode = new LoadingNode ();
			_treeNode.Nodes.Add (_loadingNode.GetTreeNode ());
		}

		public StorageLocation StorageLocation {
			get {
				return _storageLocation;
			}
		}
		/// <summary>
		/// Maps the folder's storageClass code to a display label; a missing or unrecognised code
		/// shows as Standard.
		/// </summary>
		public string StorageClassDescription {
			get {
				string storageClass = JObjects.StringValue (_json, "storageClass");
				string description = "Standard";
				if (storageClass != null) {
					if (storageClass.Equals ("STANDARD_IA")) {
						description = "Standard-IA";
					} else if (storageClass.Equals ("ONEZONE_IA")) {
						description = "One Zone-IA";
					} else if (storageClass.Equals ("GLACIER")) {
						description = "S3 Glacier Flexible Retrieval";
					} else if (storageClass.Equals ("GLACIER_IR")) {
						description = "S3 Glacier Instant Retrieval";
					} else if (storageClass.Equals ("DEEP_ARCHIVE")) {
						description = "S3 Glacier Deep Archive";
					}
				}
				return description;
			}
		}
		public JObject JSON {
			get {
				return _json;
			}
		}

		/// <summary>
		/// Fetches the first page synchronously, and only if nothing is loaded yet; returns false
		/// with error set when the API call fails.
		/// </summary>
		public bool Load(ref FError error) {
			if (_loadingNode != null) {
				if (!BackgroundLoad (ref error)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Fetches the next page on a new thread; on failure the folder is collapsed and an error
		/// sheet shown, both on the UI thread via BeginInvoke.
		/// </summary>
		public void LoadMore() {
			new Thread (() => {
				FError error = null;
				if (!BackgroundLoad (ref error)) {
					MainForm.Shared.BeginInvoke (new Action (() => {
						_treeNode.Collapse ();
						_mwc.ShowErrorSheetWithMessageTextAndInformativeText ("Failed to load backup records", error.Description);
					}));
				}
			}).Start ();
		}
		/// <summary>
		/// Removes the loaded record whose creation time matches, comparing whole seconds since
		/// 1970, so 12:00:00.4 and 12:00:00.9 count as equal. The folder UUID argument is not used
		/// here. Nothing happens before the first page loads.
		/// </summary>
		public void BackupRecordWasDeletedForBackupFolderUUID(string theBackupFolderUUID, DateTime theCreationDateUtc) {
			if (_loadingNode == null) {
				for (int i = 0; i < _children.Count; i++) {
					OutlineViewNode ovn = _children [i];
					if (ovn is BackupRecordOVN) {
						if ((long)Dates.TimeIntervalSince1970(((BackupRecordOVN)ovn).BackupRecord.CreationDateUtc) == (long)Dates.TimeIntervalSince1970(theCreationDateUtc)) {
							// The same index is valid in both collections because they are kept in
							// step.
							_treeNode.Nodes.RemoveAt (i);
							_children.RemoveAt (i);
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Puts a new record at the top, with the current top record as its previous one. Ignored
		/// until the first page is loaded.
		/// </summary>
		public void BackupRecordWasCreatedWithJSON(JObject theJSON) {
			if (_loadingNode == null) {
				BackupRecord br = new BackupRecord (theJSON);
				BackupRecord prev = null;
				if (_children.Count > 0) {
					prev = (_children [0] as BackupRecordOVN).BackupRecord;
				}
				BackupRecordOVN ovn = new BackupRecordOVN (_mwc, _storageLocation, br, prev, _encryptionPassword);
				_children.Insert (0, ovn);
				_treeNode.Nodes.Insert (0, ovn.GetTreeNode ());
			}
		}

		// OutlineViewNode members
		public TreeNode GetTreeNode() {
			return _treeNode;
		}
		public bool IsSelectable() {
			return true;
		}
		public void WasSelected() {
		}
		public void WillCollapse() {
		}
		public void WillExpand() {
		}
		public void DidExpand() {
			if (_loadingNode != null) {
				new Thread (() => {
					FError error = null;
					if (!BackgroundLoad (ref error)) {
						MainForm.Shared.BeginInvoke (new Action (() => {
							_treeNode.Collapse ();
							_mwc.ShowErrorSheetWithMessageTextAndInformativeText ("Error", error.Description);
						}));
					}
				}).Start ();
			}
		}
		/// <summary>
		/// Drops the loaded records and resets paging, so the next load starts again from the first
		/// page with INITIAL_LIMIT.
		/// </summary>
		public void DidCollapse() {
			_children = null;
			_limit = INITIAL_LIMIT;
			_nextStartDateUtc = null;
			_loadingNode = new LoadingNode ();
		}
		// end OutlineViewNode members


		private bool BackgroundLoad(ref FError error) {
			// _nextStartDateUtc and _limit carry over from the previous call and select which page
			// comes back.
			JObject json = ArqAgentAPI.Shared.BackupRecordsJSON (_storageLocation.DbId.Value, _planUUID, _uuid, _encryptionPassword, _nextStartDateUtc, _limit, ref error);
			if (json == null) {
				return false;
			}
			_nextStartDateUtc = JObjects.DateValue (json, "nextStartDate");
			JArray recordsJSON = json ["backupRecords"] as JArray;
			MainForm.Shared.Invoke (new Action (() => {
				// First page: replace the placeholder with a fresh list. Later pages: drop the
				// trailing load-more node so the new records append after the existing ones.
				if (_loadingNode != null) {
					_loadingNode = null;
					_treeNode.Nodes.Clear ();
					_children = new List<OutlineViewNode> ();
				} else if (_children.Count > 0 && _children.Last () is LoadMoreBackupRecordsOVN) {
					_treeNode.Nodes.Remove (_children.Last ().GetTreeNode ());
					_children.Remove (_children.Last ());
				}
				for (int i = 0; i < recordsJSON.Count; i++) {
					JObject json2 = recordsJSON [i] as JObject;
					try {
						BackupRecord br = new BackupRecord (json2);
						BackupRecord prev = null;
						// Each record's previous record is the next entry in this page; the last
						// entry in a page gets null.
						if (i < recordsJSON.Count - 1) {
							prev = new BackupRecord (recordsJSON [i + 1] as JObject);
						}
						var ovn = new BackupRecordOVN (_mwc, _storageLocation, br, prev, _encryptionPassword);
						_children.Add (ovn);
						_treeNode.Nodes.Add (ovn.GetTreeNode ());
					} catch (Exception e) {
						log.Error ("error parsing backup record: " + e.Message);
					}
				}
				// A non-null cursor means more records remain, so a load-more node goes last.
				if (_nextStartDateUtc != null) {
					LoadMoreBackupRecordsOVN lmovn = new LoadMoreBackupRecordsOVN (_mwc, this);
					_children.Add (lmovn);
					_treeNode.Nodes.Add (lmovn.GetTreeNode ());
				}
			}));
			// Grows only after a successful fetch; a failed fetch leaves the size unchanged for
			// the retry.
			_limit *= LIMIT_MULTIPLIER;
			if (_limit > MAX_PER_QUERY) {
				_limit = MAX_PER_QUERY;
			}
			return true;
		}
	}
}
