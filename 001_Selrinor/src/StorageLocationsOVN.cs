/*
 * Builds and updates the sidebar's storage locations group. It keeps one StorageLocationOVN per
 * location in two parallel collections: a list of child nodes and the WinForms tree nodes under
 * its own TreeNode. Add changes both together, and removal takes from both. Agent reports that
 * name a location are passed only to the child with that database id; activity updates and
 * recovered backup sets go to every child. The group node itself cannot be selected, so its expand
 * and selection hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Sidebar group node for the storage locations, one StorageLocationOVN child each. Changes the
	/// agent reports are handed to the child whose location they concern.
	/// </summary>
	public class StorageLocationsOVN : OutlineViewNode
	{
		private MainWindowController _mwc;
		/// <summary>
		/// Kept in step with _treeNode.Nodes. Each child added here has its TreeNode added there,
		/// and each removal takes it from both.
		/// </summary>
		private List<OutlineViewNode> _children;
		private TreeNode _treeNode;

		public StorageLocationsOVN(MainWindowController theMWC)
		{
			_mwc = theMWC;
			_children = new List<OutlineViewNode>();
			// The Tag points back to this node, so code that holds only the TreeNode can reach it.
			_treeNode = new TreeNode("Storage Locations", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			_treeNode.Tag = this;
		}

		/// <summary>
		/// Returns the live list, not a copy. A caller that changes it alters this node's children
		/// without touching the tree.
		/// </summary>
		public List<OutlineViewNode> Children
		{
			get { return _children; }
		}

		public void SetStorageLocations(List<StorageLocation> theStorageLocations)
		{
			// Both collections are cleared before rebuilding, so a repeated call replaces the
			// children instead of duplicating them. An empty list leaves the group with no
			// children.
			_children.Clear();
			_treeNode.Nodes.Clear();
			foreach (StorageLocation sl in theStorageLocations) {
				Add(sl);
			}
		}

		public void StorageLocationWasAdded(StorageLocation theStorageLocation)
		{
			Add(theStorageLocation);
			// Expanding the group makes the new child visible in the sidebar.
			_treeNode.Expand();
		}

		/// <summary>A location not shown yet is added; an inactive one (removed) is dropped.</summary>
		public void StorageLocationWasModified(StorageLocation theStorageLocation)
		{
			// A location whose DbId is null matches no child, so if it is active it is added as a
			// new node.
			StorageLocationOVN slovn = ChildWithDbId(theStorageLocation.DbId);
			if (!theStorageLocation.Active) {
				if (slovn != null) {
					_children.Remove(slovn);
					_treeNode.Nodes.Remove(slovn.GetTreeNode());
					// Selection is cleared whenever a shown location is removed, whether or not
					// that location was the selected node.
					_mwc.SelectedOVN = null;
				}
			} else if (slovn == null) {
				Add(theStorageLocation);
			} else {
				// The existing node keeps its place in the tree and only gets the new location
				// object.
				slovn.StorageLocation = theStorageLocation;
			}
		}

		/// <summary>Checks the OAuth-based locations off the UI thread; a revoked one is reported by its node.</summary>
		public void TestOAuthStorageLocations()
		{
			// The flag is set on the calling thread before the background work starts.
			_mwc.TestedOAuthStorageLocations = true;
			// A snapshot is taken, so the background thread iterates a copy while the UI thread
			// may still change _children.
			List<StorageLocationOVN> slovns = _children.OfType<StorageLocationOVN>().ToList();
			// The children are tested one after another on a single thread that nobody waits for.
			new Thread(delegate () {
				foreach (StorageLocationOVN slovn in slovns) {
					slovn.TestOAuthStorageLocation();
				}
			}).Start();
		}

		public void ActivityDidUpdate(Activity theActivity)
		{
			// Each child receives every activity and decides for itself whether it applies.
			foreach (StorageLocationOVN slovn in _children.OfType<StorageLocationOVN>()) {
				slovn.ActivityDidUpdate(theActivity);
			}
		}

		public void BackupSetWasDeleted(string theBackupSetUUID, StorageLocation theStorageLocation)
		{
			// A report for a location with no node here is ignored.
			StorageLocationOVN slovn = ChildWithDbId(theStorageLocation.DbId);
			if (slovn != null) {
				slovn.BackupSetWasDeleted(theBackupSetUUID);
			}
		}

		public void BackupSetWasRecovered(string theBackupSetUUID)
		{
			foreach (StorageLocationOVN slovn in _children.OfType<StorageLocationOVN>()) {
				slovn.BackupSetWasRecovered(theBackupSetUUID);
			}
		}

		public void BackupPlanWasAdded(BackupPlan theBackupPlan, StorageLocation theStorageLocation, Activity theLatestActivity)
		{
			StorageLocationOVN slovn = ChildWithDbId(theStorageLocation.DbId);
			if (slovn != null) {
				slovn.BackupPlanWasAdded(theBackupPlan, theLatestActivity);
			}
		}

		public void BackupPlanWasModified(BackupPlan theBackupPlan)
		{
			// Plans are routed by their own StorageLocationDbId rather than by a location object.
			StorageLocationOVN slovn = ChildWithDbId(theBackupPlan.StorageLocationDbId);
			if (slovn != null) {
				slovn.BackupPlanWasModified(theBackupPlan);
			}
		}

		public void BackupRecordWasDeleted(long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID, DateTime theCreationDateUtc)
		{
			StorageLocationOVN slovn = ChildWithDbId(theSLDbId);
			if (slovn != null) {
				slovn.BackupRecordWasDeleted(theBackupSetUUID, theBackupFolderUUID, theCreationDateUtc);
			}
		}

		public void BackupFolderWasDeleted(long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID)
		{
			StorageLocationOVN slovn = ChildWithDbId(theSLDbId);
			if (slovn != null) {
				slovn.BackupFolderWasDeleted(theBackupSetUUID, theBackupFolderUUID);
			}
		}

		public void BackupRecordWasCreated(long theSLDbId, JObject theJSON)
		{
			StorageLocationOVN slovn = ChildWithDbId(theSLDbId);
			if (slovn != null) {
				slovn.BackupRecordWasCreated(theJSON);
			}
		}

		private void Add(StorageLocation theStorageLocation)
		{
			StorageLocationOVN slovn = new StorageLocationOVN(_mwc, theStorageLocation);
			_children.Add(slovn);
			_treeNode.Nodes.Add(slovn.GetTreeNode());
		}

		private StorageLocationOVN ChildWithDbId(long? theDbId)
		{
			// The HasValue check stops a null id from matching a child whose DbId is also null,
			// because null == null is true for nullable values.
			return _children.OfType<StorageLocationOVN>().FirstOrDefault(slovn => theDbId.HasValue && slovn.StorageLocation.DbId == theDbId);
		}

		#region OutlineViewNode
		public TreeNode GetTreeNode()
		{
			return _treeNode;
		}
		public bool IsSelectable()
		{
			// The group is never selectable, which is why the hooks below are empty.
			return false;
		}
		public void WasSelected() {}
		public void WillExpand() {}
		public void DidExpand() {}
		public void WillCollapse() {}
		public void DidCollapse() {}
		#endregion
	}
}
