/*
 * Shows one backup record as a leaf tree node. Its title is the creation time in local short
 * date-time format, plus " (in progress)" when the record is incomplete, and its icon reflects
 * completion and error severity. The node also keeps the record passed to it as the previous one,
 * the storage location and the encryption password, and exposes them as properties. Selecting it
 * makes it the controller's SelectedOVN.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace Selrinor
{
	public class BackupRecordOVN : OutlineViewNode
	{
		private MainWindowController _mwc;
		private StorageLocation _sl;
		private BackupRecord _backupRecord;
		private BackupRecord _previous;
		private string _encryptionPassword;
		private TreeNode _treeNode;

		/// <summary>
		/// thePreviousBackupRecord may be null; callers pass null when they have no neighbouring
		/// record.
		/// </summary>
		public BackupRecordOVN (MainWindowController theMWC, StorageLocation theSL, BackupRecord theBackupRecord, BackupRecord thePreviousBackupRecord, string theEncryptionPassword)
		{
			_mwc = theMWC;
			_sl = theSL;
			_backupRecord = theBackupRecord;
			_previous = thePreviousBackupRecord;
			_encryptionPassword = theEncryptionPassword;

			String title = this._backupRecord.CreationDateUtc.ToLocalTime ().ToString ("g");
			if (!_backupRecord.IsComplete) {
				title += " (in progress)";
			}

			// In progress takes priority over errors; errors at Moderate severity or above get the
			// red icon, and lower severities get the orange one.
			TreeViewIcon icon = TreeViewIcon.CheckCircle;
			if (!_backupRecord.IsComplete) {
				icon = TreeViewIcon.MinusCircle;
			} else if (_backupRecord.BackupRecordErrors.Count > 0) {
				icon = _backupRecord.MaxErrorSeverity () >= ActivityErrorSeverity.Moderate ? TreeViewIcon.ExclamationCircle : TreeViewIcon.ExclamationCircleOrange;
			}

			_treeNode = new TreeNode (title, icon.Index, icon.Index);
			_treeNode.Tag = this;
		}
		public StorageLocation StorageLocation {
			get {
				return this._sl;
			}
		}
		public string EncryptionPassword {
			get {
				return this._encryptionPassword;
			}
		}
		public BackupRecord BackupRecord {
			get {
				return this._backupRecord;
			}
		}
		public BackupRecord PreviousBackupRecord {
			get {
				return this._previous;
			}
		}
		public void WillExpand() {
		}
		public void DidExpand() {
		}
		public TreeNode GetTreeNode() {
			return _treeNode;
		}
		public bool IsSelectable() {
			return true;
		}
		/// <summary>
		/// Only selection has an effect; the expand and collapse hooks are empty because the node
		/// has no children.
		/// </summary>
		public void WasSelected() {
			_mwc.SelectedOVN = this;
		}
		public void WillCollapse() {
		}
		public void DidCollapse() {
		}
	}
}
