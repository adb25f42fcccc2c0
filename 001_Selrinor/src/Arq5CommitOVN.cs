/*
 * Represents one Arq5 commit record as a leaf tree node whose title and icon are fixed at
 * construction from the commit JSON; selecting it makes it the main window's selected node, and it
 * keeps the storage location, plan, password, bucket and neighbouring commit JSON for code reading
 * that selection.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Selrinor {
	class Arq5CommitOVN : OutlineViewNode {
		MainWindowController _mwc;
		public StorageLocation StorageLocation { get; private set; }
		public string PlanUUID { get; private set; }
		public string EncryptionPassword { get; private set; }
		public JObject BucketJSON { get; private set; }
		public JObject CommitJSON { get; private set; }
		/// <summary>
		/// Null for the last commit of a page loaded by Arq5BucketOVN.
		/// </summary>
		public JObject PreviousCommitJSON { get; private set; }

		TreeNode _treeNode;
		string _title;

		public Arq5CommitOVN(MainWindowController theMWC, StorageLocation theSL, string thePlanUUID, string theEncryptionPassword, JObject theBucketJSON, JObject theCommitJSON, JObject thePreviousCommitJSON) {

			_mwc = theMWC;
			StorageLocation = theSL;
			PlanUUID = thePlanUUID;
			EncryptionPassword = theEncryptionPassword;
			BucketJSON = theBucketJSON;
			CommitJSON = theCommitJSON;
			PreviousCommitJSON = thePreviousCommitJSON;

			bool isComplete = JObjects.BoolValue(CommitJSON, "isComplete");

			// Title is the local creation time in short "g" format, with " (in progress)" appended
			// for incomplete commits; without a creationDate the title stays empty and no suffix
			// is added.
			_title = "";
			DateTime? date = JObjects.DateValue(CommitJSON, "creationDate");
			if (date != null) {
				_title = date?.ToLocalTime().ToString("g");
				if (!isComplete) {
					_title += " (in progress)";
				}
			}

			// Failed files take precedence over incompleteness for the icon; a record without
			// a commitFailedFiles entry counts as having no failed files.
			int failedFilesCount = CommitJSON["commitFailedFiles"]?.Count() ?? 0;
			TreeViewIcon theIcon = TreeViewIcon.CheckCircle;
			if (failedFilesCount > 0) {
				theIcon = TreeViewIcon.ExclamationCircle;
			} else if (!isComplete) {
				theIcon = TreeViewIcon.MinusCircle;
			}

			_treeNode = new System.Windows.Forms.TreeNode(_title, theIcon.Index, theIcon.Index);
			_treeNode.Tag = this;
		}

		public void WillExpand() {
		}

		public void DidExpand() {
		}

		public TreeNode GetTreeNode() {
			return _treeNode;
		}

		public bool IsSelectable() {
			return true;
		}

		public void WasSelected() {
			_mwc.SelectedOVN = this;
		}

		public void WillCollapse() {
		}

		public void DidCollapse() {
		}
	}
}
