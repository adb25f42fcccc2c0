using System.Windows.Forms;

namespace Selrinor {
	/// <summary>
	/// A pretend DisplayCommit for when there are commits in the S3 bucket that refer to missing commitBlobKeys.
	/// </summary>
	public class MissingDisplayCommit : OutlineViewNode {
		TreeNode treeNode;

		/// <summary>
		/// The commit blob key is accepted but not stored, so this node cannot tell which commit is
		/// missing.
		/// </summary>
		public MissingDisplayCommit (BlobKey theCommitBlobKey) {
			treeNode = new TreeNode ("Older backups missing");
			treeNode.StateImageIndex = MainForm.ERROR_IMAGE_INDEX;
		}

		// #region OutlineViewNode
		public TreeNode GetTreeNode() {
			return this.treeNode;
		}
		
		/// <summary>
		/// Selectable so the user can click the error placeholder like a real commit.
		/// </summary>
		public bool IsSelectable () {
			return true;
		}
		
		public void DidExpand (SourceOutlineController theSourceOutlineController) {
		}
		public void DidCollapse () {
		}
		// #endregion
	}
}
