/*
 * Fills a tree from the agent one level at a time: the roots when the dialog opens, and each
 * node's folders the first time it is expanded. Each TreeNode carries its FolderNode in Tag, and
 * each FolderNode points back to its TreeNode and parent. This link lets selection find the chosen
 * folder and tell roots from folders.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Folder picker over the agent's view of this computer's disks (rootFolderNodes, then
	/// folderNodesForPath as folders are expanded), so the chosen FolderNode carries the disk
	/// identifier and mount point the agent needs. With theCanChooseVolumes false, a disk's root
	/// can't be chosen, only a folder on it.
	/// </summary>
	public class SelectFolderWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TreeView _treeView;
		private bool _canChooseVolumes;
		private Action<ModalResponse> _handler;

		/// <summary>
		/// Follows every selection, even one that leaves OK disabled, so it is meaningful only
		/// after an OK response.
		/// </summary>
		public FolderNode SelectedFolderNode { get; private set; }

		public SelectFolderWindowController(Form theParentForm, bool theCanChooseVolumes, string theOKLabel) {
			_parentForm = theParentForm;
			_canChooseVolumes = theCanChooseVolumes;
			_form = new FieldsForm("Select Folder", null, theOKLabel, "Cancel");
			_treeView = _form.AddControl(new TreeView { HideSelection = false }, 320);
			_form.okButton.Enabled = false;
			_treeView.BeforeExpand += delegate (object a, TreeViewCancelEventArgs e) { LoadChildren(e.Node); };
			_treeView.AfterSelect += delegate (object a, TreeViewEventArgs e) {
				FolderNode fn = e.Node.Tag as FolderNode;
				SelectedFolderNode = fn;
				// A root has no ParentNode. With _canChooseVolumes false, selecting a disk root
				// disables OK, while selecting any folder under it enables OK.
				_form.okButton.Enabled = fn != null && (_canChooseVolumes || fn.ParentNode != null);
			};
			_form.okButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.OK); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.Cancel); };
		}

		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			FError myError = null;
			JArray rootsJSON = ArqAgentAPI.Shared.RootFolderNodes(ref myError);
			// If the roots can't be fetched, the error is shown, the handler gets Cancel and the
			// form never opens.
			if (rootsJSON == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_parentForm, null);
				theHandler(ModalResponse.Cancel);
				return;
			}
			foreach (JToken rootJSON in rootsJSON) {
				_treeView.Nodes.Add(NewTreeNode(new FolderNode(rootJSON as JObject), null));
			}
			_form.ShowDialog(_parentForm);
		}

		private TreeNode NewTreeNode(FolderNode theFolderNode, FolderNode theParent) {
			theFolderNode.ParentNode = theParent;
			string title = theFolderNode.Title ?? Strings.GetLastPathComponent(theFolderNode.Path ?? "");
			theFolderNode.TreeNode = new TreeNode(title) { Tag = theFolderNode };
			// A placeholder child makes the node expandable until its folders are loaded.
			theFolderNode.TreeNode.Nodes.Add(new TreeNode("Loading..."));
			return theFolderNode.TreeNode;
		}

		private void LoadChildren(TreeNode theTreeNode) {
			FolderNode fn = theTreeNode.Tag as FolderNode;
			// Children stays null until the first successful load, so later expansions don't ask
			// the agent again.
			if (fn == null || fn.Children != null) {
				return;
			}
			FError myError = null;
			JArray childrenJSON = ArqAgentAPI.Shared.FolderNodesJSON(fn.DiskIdentifier, fn.MountPoint, fn.RelativePath, fn.Path, ref myError);
			// The placeholder is removed before the result is checked. A failed load therefore
			// leaves the node with no child rows and Children still null.
			theTreeNode.Nodes.Clear();
			if (childrenJSON == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			fn.Children = new System.Collections.Generic.List<FolderNode>();
			foreach (JToken childJSON in childrenJSON) {
				FolderNode child = new FolderNode(childJSON as JObject);
				// Entries that aren't directories are dropped, so files never appear in the tree.
				if (child.isDirectory) {
					fn.Children.Add(child);
					theTreeNode.Nodes.Add(NewTreeNode(child, fn));
				}
			}
		}

		private void Close(ModalResponse theResponse) {
			_form.Dismiss();
			_handler(theResponse);
		}
	}
}
