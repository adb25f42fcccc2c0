/*
 * Fills a TreeListView with one root per volume of a snapshot and loads each folder's children
 * when it is first expanded, pairing every item with the same-named item of the previous snapshot.
 * Set must run first. It stores the storage location, plan and password that later tree loads and
 * restores send to the agent, and it installs the getters the tree view calls. Restore turns the
 * selected item and the user's destination choice into a restore request, then selects the
 * resulting activity in the main window.
 */
using System;
using System.Collections.Generic;
using BrightIdeasSoftware;

namespace Selrinor
{
	/// <summary>
	/// Shows a snapshot (one root per backed-up volume) as a lazily loaded tree compared with the
	/// previous snapshot, and restores the selected item, like BackupRecordController does for a
	/// backup record.
	/// </summary>
	public class SnapshotController
	{
		public event EventHandler RestoreEnabledChanged = delegate { };

		private MainWindowController _mwc;
		private TreeListView _treeListView;
		private Snapshot _snapshot;
		private long _storageLocationDbId;
		private string _planUUID;
		private string _encryptionPassword;
		/// <summary>
		/// Rebuilt by each Set. Restore uses it to name a volume root and to build an item's
		/// original path.
		/// </summary>
		private Dictionary<string, string> _mountPointsByDiskIdentifier = new Dictionary<string, string>();
		private bool _restoreEnabled;
		private DisplayNode _selectedDisplayNode;

		public string Title { get; private set; }

		public SnapshotController(MainWindowController theMWC, TreeListView theTreeListView) {
			_mwc = theMWC;
			_treeListView = theTreeListView;
		}

		/// <summary>
		/// Raises RestoreEnabledChanged only on a real change, so moving between items does not
		/// re-fire it.
		/// </summary>
		public bool RestoreEnabled {
			get { return _restoreEnabled; }
			set {
				if (_restoreEnabled != value) {
					_restoreEnabled = value;
					RestoreEnabledChanged(this, new EventArgs());
				}
			}
		}

		public DisplayNode SelectedDisplayNode {
			get { return _selectedDisplayNode; }
			set {
				_selectedDisplayNode = value;
				// Any non-null selection enables Restore, and clearing the selection disables it.
				RestoreEnabled = value != null;
			}
		}

		public void Set(Snapshot theSnapshot, Snapshot thePreviousSnapshot, long theStorageLocationDbId, string thePlanUUID, string theEncryptionPassword) {
			_snapshot = theSnapshot;
			_storageLocationDbId = theStorageLocationDbId;
			_planUUID = thePlanUUID;
			_encryptionPassword = theEncryptionPassword;

			// Example: an unfinished snapshot with two errors gets " (in progress) (2 errors)"
			// appended, and one error reads "1 error".
			Title = "snapshot: " + theSnapshot.CreationDateUtc.ToLocalTime().ToString("g");
			if (!theSnapshot.IsComplete) {
				Title += " (in progress)";
			}
			int errorCount = theSnapshot.SnapshotErrors.Count;
			if (errorCount > 0) {
				Title += " (" + errorCount + " error" + (errorCount == 1 ? "" : "s") + ")";
			}

			List<DisplayNode> roots = new List<DisplayNode>();
			_mountPointsByDiskIdentifier.Clear();
			foreach (SnapshotVolume sv in theSnapshot.SnapshotVolumesByDiskIdentifier.Values) {
				_mountPointsByDiskIdentifier[sv.DiskIdentifier] = sv.MountPoint;
				SnapshotVolume previous = null;
				if (thePreviousSnapshot != null) {
					// A volume absent from the previous snapshot, or a missing previous snapshot,
					// leaves the root without a previous node.
					thePreviousSnapshot.SnapshotVolumesByDiskIdentifier.TryGetValue(sv.DiskIdentifier, out previous);
				}
				string name = sv.MountPoint != null ? (Strings.TryGetWindowsPath(sv.MountPoint) ?? sv.MountPoint) : sv.Name;
				// Roots sit at relative path "/". The third argument, true when there is no
				// previous snapshot, is passed down unchanged to every child.
				roots.Add(new DisplayNode(name, theSnapshot.IsComplete, thePreviousSnapshot == null, sv.DiskIdentifier, "/", sv.Node.Deleted, sv.Node, previous != null ? previous.Node : null, null, null, null, null));
			}

			// Selection is cleared before the objects are replaced, so no row from the old
			// snapshot stays selected.
			_treeListView.SelectedIndices.Clear();
			_treeListView.SetObjects(roots);
			_treeListView.CanExpandGetter = (x) => { DisplayNode dn = x as DisplayNode; return dn != null && !dn.IsLeaf; };
			// Children are loaded once per node and cached in dn.Children. On failure the error is
			// shown and an empty list is returned, but Children stays null, so the next request
			// for that node asks the agent again.
			_treeListView.ChildrenGetter = (x) => {
				DisplayNode dn = x as DisplayNode;
				if (dn.Children == null) {
					FError error = null;
					dn.Children = LoadChildren(dn, ref error);
					if (dn.Children == null) {
						new AlertWindowController("Error", error != null ? error.Description : "(missing error information)").ShowModalDialog(MainForm.Shared, null);
						return new List<DisplayNode>();
					}
				}
				return dn.Children;
			};
			// Resetting the selection also turns RestoreEnabled off for the new snapshot.
			SelectedDisplayNode = null;
		}

		/// <summary>
		/// Children come from the item's tree in this snapshot, matched by name with the previous
		/// snapshot's tree; names only in the previous tree are added as deleted items. Folders
		/// sort before files.
		/// </summary>
		private List<DisplayNode> LoadChildren(DisplayNode theDN, ref FError error) {
			Tree previousTree = null;
			if (theDN.PreviousNode != null && theDN.PreviousNode.TreeBlobLoc != null) {
				// A failure loading the previous tree is dropped, and the children are then listed
				// without previous nodes.
				FError previousError = null;
				previousTree = ArqAgentAPI.Shared.Tree(theDN.PreviousNode.TreeBlobLoc, _planUUID, _storageLocationDbId, _encryptionPassword, ref previousError);
			}
			List<DisplayNode> children = new List<DisplayNode>();
			HashSet<string> names = new HashSet<string>();
			if (theDN.Node != null && theDN.Node.TreeBlobLoc != null) {
				Tree tree = ArqAgentAPI.Shared.Tree(theDN.Node.TreeBlobLoc, _planUUID, _storageLocationDbId, _encryptionPassword, ref error);
				// A failure loading this snapshot's tree returns null with error set, and the
				// children getter shows that error.
				if (tree == null) {
					return null;
				}
				foreach (string name in tree.ChildNodeNames) {
					names.Add(name);
					Node node = tree.ChildNodeWithName(name);
					Node previousNode = previousTree != null ? previousTree.ChildNodeWithName(name) : null;
					children.Add(new DisplayNode(name, theDN.BackupRecordIsComplete, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent(theDN.RelativePath, name), node.Deleted, node, previousNode, null, null, null, null));
				}
			}
			if (previousTree != null) {
				foreach (string name in previousTree.ChildNodeNames) {
					if (!names.Contains(name)) {
						// An item found only in the previous tree has no current Node, only its
						// previous node.
						children.Add(new DisplayNode(name, true, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent(theDN.RelativePath, name), false, null, previousTree.ChildNodeWithName(name), null, null, null, null));
					}
				}
			}
			// Example: folder "b", file "A.txt" and folder "a" sort as a, b, A.txt: folders come
			// first, then names are compared ignoring case.
			children.Sort((DisplayNode x, DisplayNode y) => {
				if (x.IsLeaf != y.IsLeaf) {
					return x.IsLeaf ? 1 : -1;
				}
				return String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
			});
			return children;
		}

		public void ShowErrors() {
			new BackupRecordErrorsWindowController(MainForm.Shared, null, _snapshot, null).ShowModalDialog();
		}

		public void Restore() {
			DisplayNode dn = SelectedDisplayNode;
			if (dn == null) {
				return;
			}
			SelectRestoreDestinationWindowController wc = new SelectRestoreDestinationWindowController(MainForm.Shared);
			wc.ShowModalDialogWithCompletionHandler((response) => {
				if (response != ModalResponse.OK) {
					return;
				}
				FError myError = null;
				// The restored item keeps its name. For a volume root, at relative path "/", the
				// name is the last component of the volume's mount point, or the root's display
				// name when the mount point is null.
				string lastPathComponent = dn.RelativePath.Equals("/") ? Strings.GetLastPathComponent(_mountPointsByDiskIdentifier[dn.DiskIdentifier] ?? dn.Name) : dn.Name;
				Dictionary<string, object> destinationParams = new Dictionary<string, object>();
				if (wc.RestoreDestinationType == RestoreDestinationType.Desktop) {
					string desktop = Strings.GetUnixPathForWindowsPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ref myError);
					if (desktop == null) {
						new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared, null);
						return;
					}
					destinationParams["restoreOption"] = "desktop";
					destinationParams["path"] = Strings.GetStringByAppendingPathComponent(desktop, lastPathComponent);
				} else if (wc.RestoreDestinationType == RestoreDestinationType.OriginalLocation) {
					destinationParams["restoreOption"] = "original";
					// The original location is the volume's mount point joined with the item's
					// path inside the snapshot.
					destinationParams["path"] = Strings.GetStringByAppendingPathComponent(_mountPointsByDiskIdentifier[dn.DiskIdentifier], dn.RelativePath);
				} else {
					// The chosen folder's fields go in first, so the restoreOption and path set
					// after them take precedence.
					foreach (KeyValuePair<string, object> pair in wc.SelectedFolderNode.ToJSON()) {
						destinationParams[pair.Key] = pair.Value;
					}
					destinationParams["restoreOption"] = "other";
					destinationParams["path"] = Strings.GetStringByAppendingPathComponent(wc.SelectedFolderNode.Path, lastPathComponent);
				}
				// The request names the item by storage location, plan, snapshot path, disk and
				// relative path within the snapshot.
				Dictionary<string, object> restoreParams = new Dictionary<string, object>();
				restoreParams["storageLocationId"] = _storageLocationDbId;
				restoreParams["planUUID"] = _planUUID;
				restoreParams["backupRecordRelativePath"] = _snapshot.RelativePath;
				restoreParams["diskIdentifier"] = dn.DiskIdentifier;
				restoreParams["selectedRelativePath"] = dn.RelativePath;
				restoreParams["overwriteExistingFiles"] = wc.Overwrite;
				Dictionaries.SetIfNotNil(restoreParams, "encryptionPassword", _encryptionPassword);
				restoreParams["destinationParams"] = destinationParams;
				restoreParams["requestorUserName"] = Environment.UserName;
				Activity activity = ArqAgentAPI.Shared.Restore(restoreParams, ref myError);
				if (activity == null) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared, null);
					return;
				}
				// Selecting the new activity is queued with BeginInvoke, so it runs after this
				// handler has returned.
				MainForm.Shared.BeginInvoke((Action)(() => { _mwc.SelectActivity(activity); }));
			});
		}
	}
}
