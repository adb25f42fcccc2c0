/*
 * Asks for an S3 storage class in a one-combo-box dialog and reports the result through a
 * completion handler. The combo box lists
 * ChooseStorageClassWindowController.StorageClassDescriptions, starting on the first entry; on OK
 * the selected index is looked up in StorageClasses to set SelectedStorageClass, then Close
 * dismisses the form and calls the handler.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The plan wizard's S3 storage class step.
	/// </summary>
	public class CreateBackupPlanChooseStorageClassWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private ComboBox _storageClassComboBox;
		private Action<ModalResponse> _handler;

		public string SelectedStorageClass { get; private set; }

		public CreateBackupPlanChooseStorageClassWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Storage Class", "Choose the S3 storage class for the backup data:", "Continue", "Cancel");
			_storageClassComboBox = _form.AddComboBox("Storage class:", ChooseStorageClassWindowController.StorageClassDescriptions, 0);
			_form.okButton.Click += delegate (object a, EventArgs b) {
				// Relies on StorageClassDescriptions and StorageClasses being parallel lists in
				// the same order; on Cancel SelectedStorageClass is left unchanged, null if never
				// chosen.
				SelectedStorageClass = ChooseStorageClassWindowController.StorageClasses[_storageClassComboBox.SelectedIndex];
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
