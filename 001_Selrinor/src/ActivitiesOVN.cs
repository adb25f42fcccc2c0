/*
 * Shows an "Activity" tree branch whose children are activity nodes fetched from the agent, up to
 * a size limit. The branch starts with a loading placeholder. Expanding it starts a background
 * fetch whose result is applied on the UI thread, and a non-null _loadingNode marks the list as
 * not yet loaded. After that, the blocking Load path serves reloads, selection by UUID and "load
 * more"; each of these refetches up to _limit activities and rebuilds all children and tree nodes.
 * Live updates either patch a matching node in place or push a new one to the top.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resources = Arq.Properties.Resources;
using log4net;
using System.Reflection;

namespace Selrinor
{
	public class ActivitiesOVN : OutlineViewNode
	{
		public ActivitiesOVN(MainWindowController theMWC)
		{
			this._mainWindowController = theMWC;
			
			// Initial page size; LoadMore and SelectActivityWithUUID grow it by doubling.
			this._limit = 10;
			this._treeNode = new TreeNode("Activity", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			this._treeNode.Tag = this;
			
			this._loadingNode = new LoadingNode();
			// The placeholder child gives the node an expand arrow before any data exists.
			_treeNode.Nodes.Add(_loadingNode.GetTreeNode());
		}
		
		/// <summary>
		/// Replaces the children from an already built list without a fetch, and must run on the UI
		/// thread.
		/// </summary>
		public void SetActivities(List<Activity> theActivities)
		{
			Program.CheckForMainThread();
			
			this._treeNode.Nodes.Clear();
			this._children.Clear();
			foreach (Activity act in theActivities) {
				this._children.Add(new ActivityOVN(act));
			}
			SetTreeNodesFromChildren();
		}
		
		public void Reload()
		{
			Program.CheckForMainThread();
			
			this.Load();
		}
		
		public void ActivityDidUpdate(Activity theActivity)
		{
			// Before the first load there is no list to patch, so updates are dropped and the
			// later fetch brings them in.
			if (this._loadingNode == null) {
				// update activity if it's already onscreen
				foreach (OutlineViewNode node in this._children) {
					if (node is ActivityOVN) {
						ActivityOVN aNode = node as ActivityOVN;
						if (aNode.Activity.UUID.Equals(theActivity.UUID)) {
							aNode.SetActivity(theActivity);
							return;
						}
					}
				}
				
				// not onscreen. add new activity to top
				ActivityOVN newActivityOVN = new ActivityOVN(theActivity);
				// Inserting at index 0 in both the child list and the tree keeps their order the
				// same, which SetTreeNodesFromChildren also relies on.
				this._children.Insert(0, newActivityOVN);
				this._treeNode.Nodes.Insert(0, newActivityOVN.GetTreeNode());
			}
		}
		
		/// <summary>
		/// Checks what is already loaded first. It then reloads, doubling the limit after each
		/// pass, until the activity is found, a load fails or a load in this call finds all
		/// activities loaded. Example: loads run at 10, then 20, then 40.
		/// </summary>
		public void SelectActivityWithUUID(String theUUID)
		{
			// select the node if it already exists
			bool loaded = false;
			while (true) {
				foreach (OutlineViewNode node in this._children) {
					if (node is ActivityOVN) {
						Activity activity = (node as ActivityOVN).Activity;
						if (activity.UUID.Equals(theUUID)) {
							// select it
							MainForm.Shared.SourceTreeView.SelectedNode = node.GetTreeNode();
							return;
						}
					}
				}
				// The loaded flag keeps the loop from quitting on a flag left over from an earlier
				// call before this call has fetched at least once.
				if (loaded && this._allActivitiesLoaded) {
					break;
				}
				bool success = this.Load();
				if (!success) {
					break;
				}
				loaded = true;
				this._limit *= 2;
			}
		}
		
		public void LoadMore()
		{
			int originalChildCount = this._children.Count;
			
			// Example: a limit of 10 doubles to 20 and is then raised to 100; a limit of 100
			// becomes 200.
			this._limit *= 2;
			if (this._limit < 100) {
				this._limit = 100;
			}
			bool success = this.Load();
			if (!success) {
				return;
			}
			
			if (this._children.Count > originalChildCount) {
				// Selects the child at the old count, the first position past the previous list.
				this._mainWindowController.SelectedOVN = this._children[originalChildCount];
			}
		}
		
		// OutlineViewNode methods:
		public TreeNode GetTreeNode()
		{
			return this._treeNode;
		}
		public bool IsSelectable()
		{
			return false;
		}
		public void DidExpand()
		{
			if (this._loadingNode != null) {
				this.LoadInBackground();
			}
		}
		public void DidCollapse()
		{
			// do nothing
		}
		public void WasSelected()
		{
			// do nothing
		}
		public void WillExpand()
		{
			// do nothing
		}
		public void WillCollapse()
		{
			// do nothing
		}
		
		private void LoadInBackground()
		{
			// The result is applied only if no other load has finished in the meantime. A finished
			// load sets _loadingNode to null, so this stale result is then dropped.
			LoadingNode currentLoadingNode = this._loadingNode;
			Thread t = new Thread(delegate() {
				FError err = null;
				JArray activitiesJSON = ArqAgentAPI.Shared.AllActivitiesWithLimit(this._limit, ref err);
				// The fetch runs off the UI thread; BeginInvoke moves the tree changes back to it.
				MainForm.Shared.BeginInvoke(new System.Action(delegate() {
					if (this._loadingNode == currentLoadingNode) {
						this.ApplyActivitiesJSON(activitiesJSON, err);
					}
				}));
			});
			t.Start();
		}
		/// <summary>
		/// Blocking fetch on the UI thread; returns false when the fetch fails.
		/// </summary>
		private bool Load()
		{
			Program.CheckForMainThread();
			
			FError err = null;
			JArray activitiesJSON = ArqAgentAPI.Shared.AllActivitiesWithLimit(this._limit, ref err);
			return this.ApplyActivitiesJSON(activitiesJSON, err);
		}
		
		/// <returns>false if there was an error loading.</returns>
		private bool ApplyActivitiesJSON(JArray activitiesJSON, FError myError)
		{
			if (activitiesJSON == null) {
				this._treeNode.Collapse();
				// A 403 is only logged and shows no error sheet; the caller still sees false.
				if (myError.Code == 403) {
					log.Debug("not displaying access-denied error because our socket will get closed and we'll reauthenticate");
					return false;
				} else {
					this._mainWindowController.ShowErrorSheetWithMessageTextAndInformativeText("Failed to load activities", myError.Description);
					return false;
				}
			}
			
			// Marks the list complete when a new fetch returns as many entries as there were
			// children before it.
			this._allActivitiesLoaded = activitiesJSON != null
				&& this._children != null
				&& activitiesJSON.Count == this._children.Count;
			
			this._children = new List<OutlineViewNode>();
			foreach (JToken t in activitiesJSON.Children()) {
				Activity act = new Activity(t as JObject);
				this._children.Add(new ActivityOVN(act));
			}
			
			// Example: with a limit of 10 and 10 results, a load-more node is appended; with 7
			// results it is not.
			if (!this._allActivitiesLoaded && this._children.Count >= this._limit) {
				this._children.Add(new LoadMoreActivitiesOVN(this._mainWindowController, this));
			}

			this.SetTreeNodesFromChildren();
			// Clearing the placeholder marks the list as loaded, which enables ActivityDidUpdate
			// and stops DidExpand from fetching again.
			this._loadingNode = null;
			return true;
		}
		
		private void SetTreeNodesFromChildren()
		{
			this._treeNode.Nodes.Clear();
			foreach (OutlineViewNode node in this._children) {
				this._treeNode.Nodes.Add(node.GetTreeNode());
			}
		}
		
		private MainWindowController _mainWindowController;
		private List<OutlineViewNode> _children = new List<OutlineViewNode>();
		private long _limit;
		private bool _allActivitiesLoaded;
		private TreeNode _treeNode;
		private LoadingNode _loadingNode;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
