/*
 * Groups a JSON array of snapshots under one non-selectable tree node titled by its key. Each
 * array entry becomes a SnapshotOVN paired with the entry that follows it, or with null for the
 * last entry. The children are kept in Children, and this constructor adds no child tree nodes
 * itself. The location, plan, password and the array are passed through to each child unchanged.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using Resources = Arq.Properties.Resources;

namespace Selrinor
{
	public class SnapshotGroupOVN : OutlineViewNode
	{
		public SnapshotGroupOVN(MainWindowController theMWC, StorageLocation theSL, String thePlanUUID, String theKey, JArray theSnapshots, String theEncryptionPassword)
		{
			this._mwc = theMWC;
			
			this._storageLocation = theSL;
			this._planUUID = thePlanUUID;
			this._key = theKey;
			this._snapshots = theSnapshots;
			this._encryptionPassword = theEncryptionPassword;
			
			this._children = new List<OutlineViewNode>();
			for (int i = 0; i < theSnapshots.Count; i++) {
				JObject aJSON = theSnapshots[i] as JObject;
				JObject nextOlderJSON = null;
				// Example: with three snapshots, entry 0 is paired with entry 1, entry 1 with
				// entry 2, and entry 2 with null.
				if (i < theSnapshots.Count - 1) {
					nextOlderJSON = theSnapshots[i + 1] as JObject;
				}
				SnapshotOVN snapshotNode = new SnapshotOVN(theMWC, theSL, thePlanUUID, aJSON, nextOlderJSON, this._encryptionPassword);
				this._children.Add(snapshotNode);
			}
			
			String title = _key;
			// The key "latestSnapshots" gets a readable title; any other key is shown as it is.
			if (_key.Equals("latestSnapshots")) {
				title = "Combined backup records";
			}
			
			this._treeNode = new TreeNode(title, TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			this._treeNode.Tag = this;
		}
		public List<OutlineViewNode> Children {
			get { return this._children; }
		}
		
		// OutlineViewNode methods:
		public void DidCollapse() {}
		public void DidExpand() {}
		public TreeNode GetTreeNode()
		{
			return this._treeNode;
		}
		public bool IsSelectable()
		{
			return false;
		}
		public void WasSelected() {}
		public void WillCollapse() {}
		public void WillExpand() {}
		
		private MainWindowController _mwc;
		
		private StorageLocation _storageLocation;
		private String _planUUID;
		private String _key;
		private JArray _snapshots;
		private String _encryptionPassword;
		
		private TreeNode _treeNode;
		private List<OutlineViewNode> _children;
	}
}
