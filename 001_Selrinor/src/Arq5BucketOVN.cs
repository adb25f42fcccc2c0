/*
 * Shows one backup bucket as an expandable tree node whose children are its commit records,
 * fetched from ArqAgentAPI in growing pages. A placeholder loading node marks the unloaded state:
 * expanding while it is present starts BackgroundLoad on a worker thread, and collapsing discards
 * the children and paging state and puts the placeholder back. If the agent answers not-found
 * before pack indexes are cached, CacheIndexes runs first and the commit query is retried. Tree
 * changes are posted to the UI thread through MainForm.Shared, and a trailing load-more node is
 * added while the agent returns a next commit.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection; // for log4net

namespace Selrinor {
	public class Arq5BucketOVN : OutlineViewNode {
		/// <summary>
		/// Page size starts at INITIAL_LIMIT and is multiplied by LIMIT_MULTIPLIER after each
		/// successful load, capped at MAX_PER_QUERY: 100, 500, 2500, then 5000 instead of 12500.
		/// </summary>
		const int INITIAL_LIMIT = 100;
		const int LIMIT_MULTIPLIER = 5;
		const int MAX_PER_QUERY = 5000;

		MainWindowController _mwc;
		StorageLocation _storageLocation;
		string _planUUID;
		string _encryptionPassword;
		string _bucketUUID;
		JObject _arq5BucketJSON;

		TreeNode _treeNode;
		List<OutlineViewNode> _children;
		int _limit = INITIAL_LIMIT;
		/// <summary>
		/// Commit to resume from on the next query; null starts at the beginning, and after each
		/// load it holds the agent's nextCommitSHA1.
		/// </summary>
		string _startCommitSHA1;
		/// <summary>
		/// Non-null while the node still shows the placeholder child; BackgroundLoad clears it on
		/// the UI thread when the first page arrives.
		/// </summary>
		LoadingNode _loadingNode;
		/// <summary>
		/// True while the agent is caching pack indexes, so DidCollapse knows to stop it;
		/// _indexesCached is never reset on collapse, so later not-found replies do not trigger
		/// caching again.
		/// </summary>
		bool _cachingIndexes;
		bool _indexesCached;

		public string BucketName {
			get {
				return JObjects.StringValue(_arq5BucketJSON, "BucketName");
			}
		}

		public string BucketUUID {
			get {
				return JObjects.StringValue(_arq5BucketJSON, "BucketUUID");
			}
		}

		public string LocalPath {
			get {
				return JObjects.StringValue(_arq5BucketJSON, "LocalPath");
			}
		}

		public Arq5BucketOVN(MainWindowController theMWC, StorageLocation theSL, string thePlanUUID, string theEncryptionPassword, JObject theArq5BucketJSON) {
			_mwc = theMWC;
			_storageLocation = theSL;
			_planUUID = thePlanUUID;
			_encryptionPassword = theEncryptionPassword;
			_bucketUUID = JObjects.StringValue(theArq5BucketJSON, "BucketUUID");
			_arq5BucketJSON = theArq5BucketJSON;
			string theText = "(unknown)";
			if (_arq5BucketJSON.ContainsKey("BucketName")) {
				theText = JObjects.StringValue(_arq5BucketJSON, "BucketName");
			}
			_treeNode = new System.Windows.Forms.TreeNode(theText, TreeViewIcon.Folder.Index, TreeViewIcon.Folder.Index);
			_treeNode.Tag = this;

			_loadingNode = new LoadingNode();
			_treeNode.Nodes.Add(_loadingNode.GetTreeNode());
		}

		/**
		 * Loads the data synchronously.
		 */
		public bool Load(ref FError error) {
			// Once the placeholder is gone this reports success without querying, so only an
			// unloaded node is fetched.
			if (_loadingNode != null) {
				if (!BackgroundLoad(ref error)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Fetches the next page on a worker thread from _startCommitSHA1 with the current limit;
		/// on failure the node is collapsed and the error shown on the UI thread.
		/// </summary>
		public void LoadMore() {
			new System.Threading.Thread(delegate () {
				FError myError = null;
				if (!BackgroundLoad(ref myError)) {
					MainForm.Shared.BeginInvoke(new Action(() => {
						_treeNode.Collapse();
						_mwc.ShowErrorSheetWithMessageTextAndInformativeText("Failed to load backup records", myError.Description);
					}));
				}
			}).Start();
		}

		public void WillExpand() {
		}

		public void DidExpand() {
			// Only an unloaded node fetches; re-expanding a loaded node keeps its children.
			if (_loadingNode != null) {
				new System.Threading.Thread(delegate () {
					FError myError = null;
					if (!BackgroundLoad(ref myError)) {
						MainForm.Shared.BeginInvoke(new Action(() => {
							_treeNode.Collapse();
							_mwc.ShowErrorSheetWithMessageTextAndInformativeText("Error", myError.Description);
						}));
					}
				}).Start();
			}
		}

		public void WillCollapse() {
		}

		/// <summary>
		/// Stops index caching still running in the agent, then resets paging and children and
		/// restores the placeholder so the next expansion reloads from the first commit.
		/// </summary>
		public void DidCollapse() {
			if (_cachingIndexes) {
				FError myError = null;
				if (!ArqAgentAPI.Shared.StopCachingPackIndexes(_storageLocation.DbId.Value, _planUUID, _bucketUUID, ref myError)) {
					log.Error("error stopping index-caching: " + myError.Description);
				}
			}
			_limit = INITIAL_LIMIT;
			_startCommitSHA1 = null;
			_cachingIndexes = false;
			_children = null;
			_loadingNode = new LoadingNode();
			_treeNode.Nodes.Clear();
			_treeNode.Nodes.Add(_loadingNode.GetTreeNode());
		}

		public TreeNode GetTreeNode() {
			return _treeNode;
		}

		public bool IsSelectable() {
			return true;
		}

		public void WasSelected() {
		}

		JObject LoadData(ref FError error) {
			return ArqAgentAPI.Shared.Arq5Commits(_storageLocation.DbId.Value, _planUUID, _encryptionPassword, _bucketUUID, _startCommitSHA1, _limit, ref error);
		}

		/// <summary>
		/// Runs on the worker thread: asks the agent to start caching, then polls
		/// IndexCachingStatus with a sleep between polls, copying its message into the placeholder
		/// text until it reports finished. A failed start or a null status collapses the node and
		/// returns false.
		/// </summary>
		bool CacheIndexes(ref FError error) {
			MainForm.Shared.BeginInvoke(new Action(() => {
				_treeNode.Nodes[0].Text = "Caching pack indexes...";
				_cachingIndexes = true;
			}));
			if (!ArqAgentAPI.Shared.StartCachingPackIndexes(_storageLocation.DbId.Value, _encryptionPassword, _planUUID, _bucketUUID, ref error)) {
				MainForm.Shared.BeginInvoke(new Action(() => {
					_cachingIndexes = false;
					_treeNode.Collapse();
				}));
				return false;
			}
			while (true) {
				Thread.Sleep(MAX_PER_QUERY);
				JObject statusResult = ArqAgentAPI.Shared.IndexCachingStatus(_storageLocation.DbId.Value, _planUUID, _bucketUUID, ref error);
				if (statusResult == null) {
					MainForm.Shared.BeginInvoke(new Action(() => {
						_cachingIndexes = false;
						_treeNode.Collapse();
					}));
					return false;
				}
				if (JObjects.BoolValue(statusResult, "finished")) {
					MainForm.Shared.BeginInvoke(new Action(() => {
						_loadingNode.GetTreeNode().Text = "Caching directory metadata";
					}));
					break;
				} else {
					string msg = JObjects.StringValue(statusResult, "message");
					if (msg != null) {
						MainForm.Shared.BeginInvoke(new Action(() => {
							_loadingNode.GetTreeNode().Text = msg;
						}));
					}
				}
			}
			MainForm.Shared.BeginInvoke(new Action(() => {
				_cachingIndexes = false;
				_indexesCached = true;
			}));
			return true;
		}

		bool BackgroundLoad(ref FError error) {
			JObject result = LoadData(ref error);
			// Not-found is handled by caching pack indexes and querying once more, only while
			// indexes are not yet cached; any error object left in a non-null result is shown to
			// the user after the page is built.
			if (result != null && result.ContainsKey("error") && FError.NewFError(result["error"] as JObject).Code == FError.ERROR_NOT_FOUND && !_indexesCached) {
				// error=-2 means must-cache-pack-indexes-first
				MainForm.Shared.Invoke(new Action(() => {
					_loadingNode.GetTreeNode().Text = "Caching pack indexes...";
				}));
				if (!CacheIndexes(ref error)) {
					return false;
				}
				// Caching pack indexes succeeded, so try again and this time it should succeed
				result = LoadData(ref error);
			}
			if (result == null) {
				return false;
			}
			_startCommitSHA1 = JObjects.StringValue(result, "nextCommitSHA1");
			JArray commitsJSON = result["commits"] as JArray;
			MainForm.Shared.BeginInvoke(new Action(() => {
				// The first page replaces the placeholder; later pages first remove the trailing
				// load-more node, so new commits append after existing ones and a fresh load-more
				// node goes last.
				if (_loadingNode != null) {
					_loadingNode = null;
					_treeNode.Nodes.Clear();
					_children = new List<OutlineViewNode>();
				} else if ((_children.Count > 0) && (_children.Last() is LoadMoreArq5CommitsOVN)) {
					_treeNode.Nodes.Remove(_children.Last().GetTreeNode());
					_children.RemoveAt(_children.Count - 1);
				}
				for (int i = 0; i < commitsJSON.Count; i++) {
					JObject commitJSON = commitsJSON[i] as JObject;
					JObject previousCommitJSON = null;
					// Each commit is paired with the following array element as its previous
					// commit; the last element gets null.
					if (i < commitsJSON.Count - 1) {
						previousCommitJSON = commitsJSON[i + 1] as JObject;
					}
					Arq5CommitOVN child = new Arq5CommitOVN(_mwc, _storageLocation, _planUUID, _encryptionPassword, _arq5BucketJSON, commitJSON, previousCommitJSON);
					_children.Add(child);
					_treeNode.Nodes.Add(child.GetTreeNode());
				}
				if (_startCommitSHA1 != null) {
					LoadMoreArq5CommitsOVN lmovn = new LoadMoreArq5CommitsOVN(_mwc, this);
					_children.Add(lmovn);
					_treeNode.Nodes.Add(lmovn.GetTreeNode());
				}
				if (result.ContainsKey("error")) {
					FError anError = FError.NewFError(result["error"] as JObject);
					_mwc.ShowErrorSheetWithMessageTextAndInformativeText("Error loading backup records", anError.Description);
				}
			}));
			_limit = _limit * LIMIT_MULTIPLIER;
			if (_limit > MAX_PER_QUERY) {
				_limit = MAX_PER_QUERY;
			}
			return true;
		}

		// Log4Net logging
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
