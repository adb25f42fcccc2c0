/*
 * Edits a deep copy of a BackupFolderPlan, made by passing it through JSON, so the caller's plan
 * is unchanged until the handler receives the copy. The constructor loads the ignored paths into a
 * slash-terminated set, copies the option flags and turns the stored exclude rules into
 * one-per-line text, then builds the EditBackupFolderPlanForm, which reads this controller.
 * TreeNodeDidExpand fills folders from the agent on first expansion and sets their check states
 * from the set. OK writes everything back into the copy before calling the handler; Cancel passes
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Edits one backup folder's selections and options on a copy of its plan. The form keeps
	/// SlashedIgnoredRelativePaths (paths relative to the backup folder, with a trailing slash)
	/// in step with the tree's check boxes; the tree's folders are loaded from the agent as they
	/// are expanded. OK hands the edited copy to the handler.
	/// </summary>
	public class EditBackupFolderPlanWindowController
	{
		/// <summary>
		/// Start with empty delegates so they can be raised without a null check.
		/// </summary>
		public event EventHandler WildcardExcludesChanged = delegate { };
		public event EventHandler RegexExcludesChanged = delegate { };

		private Form _parentForm;
		private EditBackupFolderPlanForm _form;
		private BackupFolderPlan _bfp;
		private Action<ModalResponse, BackupFolderPlan> _handler;
		private string _wildcardExcludes = "";
		private string _regexExcludes = "";

		public EditBackupFolderPlanWindowController(Form theParentForm, BackupFolderPlan theBFP, JObject theVolumeJSON) {
			_parentForm = theParentForm;
			// Round-tripping through JSON gives an independent copy for the dialog to change.
			_bfp = new BackupFolderPlan(JSONSerialization.JObjectWithDictionary(theBFP.ToJSON()));
			VolumeJSON = theVolumeJSON;
			// Trailing slashes keep prefix tests exact: an ignored "Docs/Old/" is not a prefix of
			// "Docs/Older/".
			SlashedIgnoredRelativePaths = new HashSet<string>((_bfp.IgnoredRelativePaths ?? new List<string>()).Select(p => Strings.Slashed(p)));
			UseDiskIdentifier = _bfp.UseDiskIdentifier;
			SkipDuringBackup = _bfp.SkipDuringBackup;
			SkipIfNotMounted = _bfp.SkipIfNotMounted;
			// Rules are shown one per line, with absolute paths in Windows form.
			FError err = null;
			foreach (string rule in _bfp.WildcardExcludeRules ?? new List<string>()) {
				string trimmed = rule.Trim();
				if (trimmed.Length > 0) {
					string shown = trimmed.StartsWith("/") ? Strings.GetWindowsPath(trimmed, ref err) : trimmed.Replace('/', '\\');
					if (shown != null) {
						_wildcardExcludes += shown + "\r\n";
					}
				}
			}
			// Regex rules are only trimmed, never converted.
			foreach (string rule in _bfp.RegexExcludeRules ?? new List<string>()) {
				if (rule.Trim().Length > 0) {
					_regexExcludes += rule.Trim() + "\r\n";
				}
			}
			_form = new EditBackupFolderPlanForm(this);
		}

		public string LocalPath { get { return _bfp.LocalPath; } }
		public string LocalMountPoint { get { return _bfp.LocalMountPoint; } }
		public string DiskIdentifier { get { return _bfp.DiskIdentifier; } }
		public string RelativePath { get { return _bfp.RelativePath ?? ""; } }
		public JObject VolumeJSON { get; private set; }
		/// <summary>
		/// Public setter, so the form can change the ignored set as boxes are checked.
		/// </summary>
		public HashSet<string> SlashedIgnoredRelativePaths { get; set; }
		public bool ShowHiddenFiles { get; set; }
		public bool UseDiskIdentifier { get; set; }
		public bool SkipDuringBackup { get; set; }
		public bool SkipIfNotMounted { get; set; }

		public string WildcardExcludes {
			get { return _wildcardExcludes; }
			set {
				// Raises the event only on a real change, so mirrored text boxes do not loop.
				if (!_wildcardExcludes.Equals(value)) {
					_wildcardExcludes = value;
					WildcardExcludesChanged(this, new EventArgs());
				}
			}
		}

		public string RegexExcludes {
			get { return _regexExcludes; }
			set {
				if (!_regexExcludes.Equals(value)) {
					_regexExcludes = value;
					RegexExcludesChanged(this, new EventArgs());
				}
			}
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, BackupFolderPlan> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Loads a folder's subfolders the first time it is expanded. Each child starts unchecked
		/// when it (or its parent) is ignored, mixed when something below it is ignored, and
		/// checked otherwise.
		/// </summary>
		public void TreeNodeDidExpand(TreeNode theTreeNode) {
			FolderNode fn = theTreeNode.Tag as FolderNode;
			// Children is non-null once loaded, so each folder is fetched from the agent only on
			// its first expansion.
			if (fn == null || fn.Children != null) {
				return;
			}
			FError myError = null;
			JArray childrenJSON = ArqAgentAPI.Shared.FolderNodesJSON(null, null, null, fn.Path, ref myError);
			if (childrenJSON == null) {
				// The alert goes over the edit form while it is visible, otherwise over the parent
				// form.
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form != null && _form.Visible ? (Form)_form : _parentForm, null);
				return;
			}
			// Clears the placeholder LoadingNode that was added when the folder node was created.
			theTreeNode.Nodes.Clear();
			fn.Children = new List<FolderNode>();
			foreach (JToken childJSON in childrenJSON) {
				FolderNode child = new FolderNode(childJSON as JObject);
				// Uses the path's last component, falling back to the title when Path is null.
				string name = Strings.GetLastPathComponent(child.Path ?? child.Title ?? "");
				child.ParentNode = fn;
				child.RelativePath = Strings.GetStringByAppendingPathComponent(fn.RelativePath, name);
				string slashed = Strings.Slashed(child.RelativePath);
				// An unchecked parent (state 0) makes every child unchecked regardless of the set.
				if (fn.CheckedState == 0 || SlashedIgnoredRelativePaths.Contains(slashed)) {
					child.CheckedState = 0;
				} else if (SlashedIgnoredRelativePaths.Any(p => p.StartsWith(slashed))) {
					child.CheckedState = -1;
				} else {
					child.CheckedState = 1;
				}
				child.TreeNode = new TreeNode(child.Title ?? name);
				child.TreeNode.Tag = child;
				// State image 0 is unchecked, 1 checked and 2 mixed.
				child.TreeNode.StateImageIndex = child.CheckedState == -1 ? 2 : child.CheckedState;
				child.TreeNode.Checked = child.CheckedState == 1;
				if (child.isDirectory) {
					// A placeholder child gives the folder an expand arrow, so expanding it
					// triggers this method.
					child.TreeNode.Nodes.Add(new LoadingNode().GetTreeNode());
				}
				fn.Children.Add(child);
				theTreeNode.Nodes.Add(child.TreeNode);
			}
		}

		public void TreeNodeDidCollapse(TreeNode theTreeNode) {
		}

		public void OK() {
			// Trailing slashes are removed again, except for the root "/" which stays as is.
			_bfp.IgnoredRelativePaths = SlashedIgnoredRelativePaths.Select(p => p.Equals("/") ? p : Strings.GetStringByDeletingTrailingSlash(p)).ToList();
			List<string> wildcardRules = new List<string>();
			// Splitting on '\n' and trimming also removes the '\r' of each "\r\n" line end.
			foreach (string line in _wildcardExcludes.Split('\n')) {
				string trimmed = line.Trim();
				if (trimmed.Length > 0) {
					FError err = null;
					wildcardRules.Add(Strings.GetUnixPathForWindowsPath(trimmed, ref err) ?? trimmed.Replace('\\', '/'));
				}
			}
			_bfp.WildcardExcludeRules = wildcardRules;
			_bfp.RegexExcludeRules = _regexExcludes.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
			_bfp.UseDiskIdentifier = UseDiskIdentifier;
			_bfp.SkipDuringBackup = SkipDuringBackup;
			_bfp.SkipIfNotMounted = SkipIfNotMounted;
			// The form is hidden and closed before the handler runs.
			_form.Visible = false;
			_form.Close();
			_handler(ModalResponse.OK, _bfp);
		}

		public void Cancel() {
			_form.Visible = false;
			_form.Close();
			// Cancel passes null, so the handler must not use the plan in that case.
			_handler(ModalResponse.Cancel, null);
		}
	}
}
