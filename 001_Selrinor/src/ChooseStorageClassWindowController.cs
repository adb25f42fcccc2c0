/*
 * Lets the user pick an S3 storage class for one backup folder plan, starting from the plan's
 * current class. OK writes the chosen class into that plan object and reports OK; Cancel leaves
 * the plan as it was.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Picks the S3 storage class for a backup folder; OK writes it into the folder plan.
	/// </summary>
	public class ChooseStorageClassWindowController
	{
		// The same order as the plan editor's storage class list.
		public static readonly string[] StorageClasses = { "STANDARD", "STANDARD_IA", "ONEZONE_IA", "GLACIER", "GLACIER_IR", "DEEP_ARCHIVE" };
		/// <summary>
		/// Parallel to StorageClasses: the description at index i is shown for the class at index
		/// i.
		/// </summary>
		public static readonly string[] StorageClassDescriptions = { "Standard", "Standard-IA", "One Zone-IA", "Glacier Flexible Retrieval", "Glacier Instant Retrieval", "Glacier Deep Archive" };

		private Form _parentForm;
		private FieldsForm _form;
		private BackupFolderPlan _backupFolderPlan;
		private ComboBox _storageClassComboBox;
		private Action<ModalResponse> _handler;

		public ChooseStorageClassWindowController(Form theParentForm, BackupFolderPlan theBackupFolderPlan) {
			_parentForm = theParentForm;
			_backupFolderPlan = theBackupFolderPlan;
			_form = new FieldsForm("Storage Class", "Choose the S3 storage class for " + theBackupFolderPlan.Name + ":", "OK", "Cancel");
			// A class that is null or not in the list gives IndexOf -1, which Math.Max turns into
			// 0, so the box starts at "Standard".
			_storageClassComboBox = _form.AddComboBox("Storage class:", StorageClassDescriptions, Math.Max(0, Array.IndexOf(StorageClasses, theBackupFolderPlan.BlobStorageClass)));
			_form.okButton.Click += delegate (object a, EventArgs b) {
				// The box's index maps straight back through StorageClasses, changing the caller's
				// plan object before the handler runs.
				_backupFolderPlan.BlobStorageClass = StorageClasses[_storageClassComboBox.SelectedIndex];
				Close(ModalResponse.OK);
			};
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.Cancel); };
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		private void Close(ModalResponse theResponse) {
			_form.Dismiss();
			_handler(theResponse);
		}
	}
}
