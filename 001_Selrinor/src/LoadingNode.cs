using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The "Loading..." placeholder child that gives a not yet loaded node its expand arrow.
	/// </summary>
	public class LoadingNode : OutlineViewNode
	{
		private TreeNode _treeNode;

		public LoadingNode()
		{
			_treeNode = new TreeNode("Loading...", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
			_treeNode.Tag = this;
		}

		public TreeNode GetTreeNode()
		{
			return _treeNode;
		}
		public bool IsSelectable()
		{
			return false;
		}
		public void WasSelected() {}
		public void WillExpand() {}
		public void DidExpand() {}
		public void WillCollapse() {}
		public void DidCollapse() {}
	}
}
