using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// A sidebar node: it owns its TreeNode (whose Tag points back to it) and hears of selection,
	/// expansion and collapse from MainForm's tree events.
	/// </summary>
	public interface OutlineViewNode
	{
		TreeNode GetTreeNode();
		bool IsSelectable();
		void WasSelected();
		void WillExpand();
		void DidExpand();
		void WillCollapse();
		void DidCollapse();
	}
}
