/*
 * Shows one Activity as a tree-view node whose text and status icon come from that activity;
 * SetActivity can be called again with an updated activity to refresh the same node in place, and
 * the remaining node callbacks do nothing.
 */
using System;
using System.Windows.Forms;

namespace Selrinor {
	public class ActivityOVN : OutlineViewNode {

		System.Windows.Forms.TreeNode _treeNode;

		public Activity Activity { get; private set; }

		public ActivityOVN(Activity theActivity) {
			_treeNode = new System.Windows.Forms.TreeNode("", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			_treeNode.Tag = this;
			SetActivity(theActivity);
		}

		/// <summary>
		/// Builds the label from the capitalised activity type (the subtype for "backup"
		/// activities) plus the local update time, so "restore" becomes "Restore" followed by the
		/// time; an empty type string is left as is.
		/// </summary>
		public void SetActivity(Activity theActivity) {
			Activity = theActivity;

			string theActivityTypeString = Activity.ActivityType;
			if (theActivityTypeString.Equals("backup")) {
				theActivityTypeString = Activity.SubType;
			}
			if (theActivityTypeString.Length > 0) {
				theActivityTypeString = theActivityTypeString.Substring(0, 1).ToUpper() + theActivityTypeString.Substring(1);
			}

			string theTextString = theActivityTypeString + " " + Activity.UpdatedDateUtc.ToLocalTime().ToString("G");

			if (!_treeNode.Text.Equals(theTextString)) {
				_treeNode.Text = theTextString;
			}

			// Errors outrank abortion, which outranks being unfinished; high-severity errors get
			// the red exclamation and lower ones the orange.
			TreeViewIcon theIcon = TreeViewIcon.CheckCircle;
			if (theActivity.ErrorCount > 0) {
				theIcon = theActivity.MaxErrorSeverity == ActivityErrorSeverity.High ? TreeViewIcon.ExclamationCircle : TreeViewIcon.ExclamationCircleOrange;
			} else if (theActivity.Aborted) {
				theIcon = TreeViewIcon.MinusCircle;
			} else if (theActivity.FinishedDateUtc == null) {
				theIcon = TreeViewIcon.PlayCircle;
			}
			if (_treeNode.ImageIndex != theIcon.Index) {
				_treeNode.ImageIndex = theIcon.Index;
				_treeNode.SelectedImageIndex = theIcon.Index;
				// so it redraws:
				if (_treeNode.TreeView != null) {
					_treeNode.TreeView.Invalidate();
				}
			}
		}

		public TreeNode GetTreeNode() {
			return _treeNode;
		}

		public bool IsSelectable() {
			return true;
		}

		public void DidCollapse() {
		}

		public void DidExpand() {
		}

		public void WasSelected() {
		}

		public void WillExpand() {
		}

		public void WillCollapse() {
		}
	}
}
