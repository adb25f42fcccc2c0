/*
 * Selectable tree node for one snapshot JSON object. It keeps the plan, storage location, password
 * and the paired neighbour snapshot for later use. Its title is the creation date, and its icon
 * reflects errors and completion.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class SnapshotOVN : OutlineViewNode
	{
		public SnapshotOVN(MainWindowController theMWC, StorageLocation theSL, String thePlanUUID, JObject theSnapshotJSON, JObject thePreviousSnapshotJSON, String theEncryptionPassword)
		{
			this._mwc = theMWC;
			this.StorageLocation = theSL;
			this.PlanUUID = thePlanUUID;
			this.SnapshotJSON = theSnapshotJSON;
			this.PreviousSnapshotJSON = thePreviousSnapshotJSON;
			this.EncryptionPassword = theEncryptionPassword;
			
			// If creationDate is missing the title stays empty, and no "(in progress)" mark is
			// added.
			string myTitle = "";
			DateTime? cdt = JObjects.DateValue(this.SnapshotJSON, "creationDate");
			bool isComplete = JObjects.BoolValue(this.SnapshotJSON, "isComplete");
			if (cdt.HasValue) {
				DateTime dateTime = cdt.Value;
				dateTime = dateTime.ToLocalTime();
				// "g" is the current culture's short date and time pattern, applied after
				// conversion to local time.
				myTitle = dateTime.ToString("g");
				if (!isComplete) {
					myTitle += " (in progress)";
				}
			}
			
			// snapshotErrors must be present, because a missing key gives null to Count().
			int errorCount = theSnapshotJSON["snapshotErrors"].Count();
			TreeViewIcon icon = TreeViewIcon.CheckCircle;
			// Errors take precedence: an incomplete snapshot with 2 errors shows the exclamation
			// icon, and an incomplete one with 0 errors shows the minus icon.
			if (errorCount > 0) {
				icon = TreeViewIcon.ExclamationCircle;
			} else if (!isComplete) {
				icon = TreeViewIcon.MinusCircle;
			}
			
			this._treeNode = new TreeNode(myTitle, icon.Index, icon.Index);
			this._treeNode.Tag = this;
		}

		public StorageLocation StorageLocation { get; set; }
		public String PlanUUID { get; set; }
		public JObject SnapshotJSON { get; set; }
		public JObject PreviousSnapshotJSON { get; set; }
		public String EncryptionPassword { get; set; }
		
		// OutlineViewNode methods:
		public void DidCollapse() {}
		public void DidExpand() {}
		public TreeNode GetTreeNode()
		{
			return this._treeNode;
		}
		public bool IsSelectable()
		{
			return true;
		}
		public void WasSelected() {}
		public void WillCollapse() {}
		public void WillExpand() {}
		
		private MainWindowController _mwc;
		
		private TreeNode _treeNode;
	}
}
