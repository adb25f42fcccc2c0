/*
 * Shows a "Load more..." leaf at the end of an activities list. Selecting it clears the
 * controller's selection and asks the owning ActivitiesOVN to load more. The expand and collapse
 * hooks are empty because the node has no children.
 */
using System;
using System.Windows.Forms;
namespace Selrinor
{
	public class LoadMoreActivitiesOVN : OutlineViewNode
	{
		private MainWindowController _mainWindowController;
		private ActivitiesOVN _activitiesOVN;
		private TreeNode _treeNode;

		public LoadMoreActivitiesOVN(MainWindowController theMWC, ActivitiesOVN theActivitiesOVN){
			_mainWindowController = theMWC;
			_activitiesOVN = theActivitiesOVN;
			_treeNode = new TreeNode ("Load more...", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			_treeNode.Tag = this;
		}

		// OutlineViewNode members
		public void DidCollapse() {
		}
		public TreeNode GetTreeNode() {
			return _treeNode;
		}
		public bool IsSelectable() {
			return true;
		}
		public void WasSelected() {
			_mainWindowController.SelectedOVN = null;
			_activitiesOVN.LoadMore ();
		}
		public void WillExpand() {
		}
		public void DidExpand () {
		}
		public void WillCollapse() {
		}
	}
}
