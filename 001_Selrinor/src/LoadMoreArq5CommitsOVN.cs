/*
 * Shows a "Load more..." leaf under an Arq5BucketOVN, and selecting it calls the bucket's
 * LoadMore. Unlike the activities version, it leaves the controller's selection unchanged. Its
 * expand and collapse hooks do nothing.
 */
using System;
using System.Windows.Forms;
namespace Selrinor
{
	public class LoadMoreArq5CommitsOVN : OutlineViewNode
	{
		private MainWindowController _mwc;
		private Arq5BucketOVN _arq5BucketOVN;
		private TreeNode _treeNode;

		public LoadMoreArq5CommitsOVN(MainWindowController theMWC, Arq5BucketOVN theBucketOVN){
			_mwc = theMWC;
			_arq5BucketOVN = theBucketOVN;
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
			_arq5BucketOVN.LoadMore ();
		}
		public void WillCollapse() {
		}
		public void DidCollapse() {
		}
	}
}
