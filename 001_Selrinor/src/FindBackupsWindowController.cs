/*
 * Finds the active backup plan's backup set under its destination in the main window's tree, loads
 * its children, and selects one of them, asking the user only when there is a real choice.
 * ShowModalWindow puts up a loading dialog and starts a worker that matches the storage location
 * by DbId and the backup set by plan UUID. The result comes back through BeginInvoke to
 * PromptForBackupFolder on the UI thread. That step selects directly or shows FindBackupsForm,
 * whose OK loads the chosen folder in the background and selects its first record. One _wc field
 * is reused across these steps and is hidden by whichever step finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

namespace Selrinor {
	public class FindBackupsWindowController {
		private MainWindowController _mainWindowController;
		private Form _parentForm;
		private ActiveBackupOVN _activeBackupOVN;
		private StorageLocationsOVN _storageLocationsOVN;
		private StorageLocationOVN _storageLocationOVN;
		private BackupSetOVN _backupSetOVN;
		private LoadingWindowController _wc;
		private List<OutlineViewNode> _ovns;
		private OutlineViewNode _selectedBackupFolderOVN;
		private FindBackupsForm _form;
		
		/// <summary>
		/// Built in the same order as _ovns, so SelectedBackupFolderIndex indexes both.
		/// </summary>
		public List<string> BackupFolderNames { get; private set; }
		public int SelectedBackupFolderIndex { get; set; }
		
		public FindBackupsWindowController(MainWindowController theMWC, Form theParentForm, ActiveBackupOVN theActiveBackupOVN, StorageLocationsOVN theStorageLocationsOVN) {
			_mainWindowController = theMWC;
			_parentForm = theParentForm;
			_activeBackupOVN = theActiveBackupOVN;
			_storageLocationsOVN = theStorageLocationsOVN;
		}
		public string GetErrorDomain() {
			return "FindBackupsWindowControllerErrorDomain";
		}
		public void ShowModalWindow() {
			_wc = new LoadingWindowController(_parentForm, "Loading backup data...");
			new Thread(delegate() {
				this.BackgroundLoadBackupSetOVN();
			}).Start();
			_wc.ShowModalDialog();
			// Modal sheet ends when PromptForBackupFolder() is called.
		}
		public void OK() {
			_form.Visible = false;
			_form.Close();
			
			_selectedBackupFolderOVN = _ovns[SelectedBackupFolderIndex];
			_mainWindowController.SelectedOVN = _selectedBackupFolderOVN;
			
			// A new loading dialog is needed here because PromptForBackupFolder closed the earlier
			// one before showing the form.
			_wc = new LoadingWindowController(_parentForm, "Loading backup data...");
			new Thread(delegate() {
				this.BackgroundLoadSelectedBackupFolderOVN();
			}).Start();
			_wc.ShowModalDialog();
			
		}
		public void Cancel() {
			_form.Visible = false;
			_form.Close();
		}
		/// <summary>
		/// Runs on the worker thread; both outcomes go through BeginInvoke because _wc and the tree
		/// nodes belong to the UI thread.
		/// </summary>
		private void BackgroundLoadBackupSetOVN() {
			FError myError = null;
			if (!BackgroundLoadBackupSetOVN(ref myError)) {
				_parentForm.BeginInvoke(new Action(delegate() {
					_wc.HideModalDialog();
					string bodyText = "(unknown error)";
					if (myError != null) {
						bodyText = myError.Description;
					}
					new AlertWindowController("Error", bodyText).ShowModalDialog(_parentForm, null);
				}));
			}
			else {
				_parentForm.BeginInvoke(new Action(delegate() {
					// Expands the path down to the backup set so its children are visible before
					// one is selected.
					_storageLocationsOVN.GetTreeNode().Expand();
					_storageLocationOVN.GetTreeNode().Expand();
					_backupSetOVN.GetTreeNode().Expand();
					PromptForBackupFolder();
				}));
			}
		}
		private void PromptForBackupFolder() {
			// Cases: no children gives an error; a snapshot as the first child is selected at
			// once; exactly one child is selected without asking; two or more are offered by name
			// in the form.
			if (_ovns.Count == 0) {
				_wc.HideModalDialog();
				new AlertWindowController("Error", "No backup folders found").ShowModalDialog(_parentForm, null);
				return;
			}
			else if (_ovns.Count > 0) {
				OutlineViewNode ovn = _ovns[0];
				if (ovn is SnapshotOVN) {
					_mainWindowController.SelectedOVN = ovn;
					_wc.HideModalDialog();
					return;
				}
			}
			if (_ovns.Count == 1) {
				_selectedBackupFolderOVN = _ovns[0];
				// _wc stays up here; the background load started by SelectOVNInTree hides it when
				// it succeeds or fails.
				SelectOVNInTree();
				return;
			}
			
			List<string> bfNames = new List<string>();
			foreach (OutlineViewNode ovn in _ovns) {
				bfNames.Add(ovn.GetTreeNode().Text);
			}
			this.BackupFolderNames = bfNames;
			
			_wc.HideModalDialog();
			_form = new FindBackupsForm(this);
			_form.ShowDialog(_parentForm);
		}
		private void SelectOVNInTree() {
			_mainWindowController.SelectedOVN = _selectedBackupFolderOVN;
			
			if (_selectedBackupFolderOVN is SnapshotOVN) {
				// Backup set has already been loaded via Restore All Files... and will not have changed.
				// We can select the snapshot immediately. No need to show spinner.
				return;
			}
			new Thread(delegate() {
				this.BackgroundLoadSelectedBackupFolderOVN();
			}).Start();
		}
		/// <summary>
		/// Runs on the worker thread. Backup folders and Arq5 buckets need a Load, while snapshot
		/// groups and snapshots count as loaded. Any other node type leaves ret false with no
		/// error, which shows "(unknown error)".
		/// </summary>
		private void BackgroundLoadSelectedBackupFolderOVN() {
			bool ret = false;
			FError myError = null;
			
			if (_selectedBackupFolderOVN is BackupFolderOVN) {
				BackupFolderOVN bfOVN = (_selectedBackupFolderOVN as BackupFolderOVN);
				ret = bfOVN.Load(ref myError);
			}
			else if (_selectedBackupFolderOVN is SnapshotGroupOVN) {
				ret = true;
			}
			else if (_selectedBackupFolderOVN is SnapshotOVN) {
				ret = true;
			}
			else if (_selectedBackupFolderOVN is Arq5BucketOVN) {
				Arq5BucketOVN bucketOVN = (_selectedBackupFolderOVN as Arq5BucketOVN);
				ret = bucketOVN.Load(ref myError);
			}
			
			// Back to UI thread:
			_parentForm.BeginInvoke(new Action(delegate() {
				if (!ret) {
					this.LoadSelectedBackupFolderOVNDidFail(myError);
				}
				else {
					this.LoadSelectedBackupFolderOVNDidSucceed();
				}
			}));
		}
		private void LoadSelectedBackupFolderOVNDidFail(FError theError) {
			_wc.HideModalDialog();
			string bodyText = "(unknown error)";
			if (theError != null) {
				bodyText = theError.Description;
			}
			new AlertWindowController("Error", bodyText).ShowModalDialog(_parentForm, null);
		}
		private void LoadSelectedBackupFolderOVNDidSucceed() {
			// Expanding first makes the child nodes exist in the tree before
			// SelectFirstBackupRecord reads Nodes[0].
			if (!_selectedBackupFolderOVN.GetTreeNode().IsExpanded) {
				_selectedBackupFolderOVN.GetTreeNode().Expand();
			}
			_wc.HideModalDialog();

			SelectFirstBackupRecord();
		}
		/// <summary>
		/// Selects the first child tree node's Tag as the main window's selection, or alerts when
		/// the folder has no children.
		/// </summary>
		private void SelectFirstBackupRecord() {
			if (_selectedBackupFolderOVN.GetTreeNode().Nodes.Count > 0) {
				this._mainWindowController.SelectedOVN = (_selectedBackupFolderOVN.GetTreeNode().Nodes[0].Tag as OutlineViewNode);
			}
			else {
				new AlertWindowController("", "No backup records found").ShowModalDialog(_parentForm, null);
			}
		}
		/// <summary>
		/// Runs on the worker thread and returns false with error set at the first step that fails:
		/// no storage location with the plan's DbId, a failed children load, no backup set with the
		/// plan UUID, or a failed backup set load. On success _ovns holds the backup set's
		/// children.
		/// </summary>
		private bool BackgroundLoadBackupSetOVN(ref FError error) {
			// find local storage location
			long sLocDbId = this._activeBackupOVN.BackupPlan.StorageLocationDbId.Value;
			foreach (StorageLocationOVN sloc in _storageLocationsOVN.Children) {
				if (sloc.StorageLocation.DbId.Value == sLocDbId) {
					_storageLocationOVN = sloc;
					break;
				}
			}
			if (_storageLocationOVN == null) {
				error = new FError(this.GetErrorDomain(), -1, "Storage location not found");
				return false;
			}
			
			if (!_storageLocationOVN.BackgroundLoadChildren(ref error)) {
				return false;
			}
			
			// Expand Destinations:
			MainForm.Shared.Invoke(new Action(delegate() {
				// Invoke, unlike BeginInvoke, blocks this worker until the UI thread has expanded
				// both nodes, so the search below runs after the expansion.
				if (!_storageLocationsOVN.GetTreeNode().IsExpanded) {
					_storageLocationsOVN.GetTreeNode().Expand();
				}
				if (!_storageLocationOVN.GetTreeNode().IsExpanded) {
					_storageLocationOVN.GetTreeNode().Expand();
				}
			}));

			// Matching is by backup set UUID against the plan UUID; with no match _backupSetOVN
			// stays null.
			foreach (BackupSetOVN bsOVN in _storageLocationOVN.Children) {
				if (bsOVN.BackupSetUUID.Equals(_activeBackupOVN.BackupPlan.PlanUUID)) {
					_backupSetOVN = bsOVN;
					break;
				}
			}
			if (_backupSetOVN == null) {
				error = new FError(this.GetErrorDomain(), -1, "Backup set not found");
				return false;
			}
			
			if (!_backupSetOVN.LoadChildren(ref error)) {
				return false;
			}
			_ovns = _backupSetOVN.Children;
			
			return true;
		}
	}
}
