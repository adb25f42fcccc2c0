/*
 * Shows the "Load more..." leaf that BackupFolderOVN appends when its last page had a next start
 * date. Selecting it calls the folder's LoadMore, which fetches the next page on a new thread,
 * removes this node and appends the new records.
 */
using System;
using System.Windows.Forms;
namespace Selrinor
{
	public class LoadMoreBackupRecordsOVN : OutlineViewNode
	{
		private MainWindowController _mwc;
		private BackupFolderOVN _backupFolderOVN;
		private TreeNode _treeNode;

		public LoadMoreBackupRecordsOVN(MainWindowController theMWC, BackupFolderOVN theBackupFolderOVN){
			_mwc = theMWC;
			_backupFolderOVN = theBackupFolderOVN;
			_treeNode = new TreeNode ("Load more...", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			_treeNode.Tag = this;
		}

		// OutlineViewNode members
		public void WillExpand() {
		}
		public void DidExpand () {
		}
		public TreeNode GetTreeNode() {
			return _treeNode;
		}
		public bool IsSelectable() {
			return true;
		}
		public void WasSelected() {
			_backupFolderOVN.LoadMore ();
		}
		public void WillCollapse() {
		}
		public void DidCollapse() {
		}
	}
}
