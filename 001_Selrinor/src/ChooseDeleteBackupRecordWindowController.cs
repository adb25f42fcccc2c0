using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks whether to delete only the selected backup record or it and all older ones. The
	/// second choice is offered only when there are older records.
	/// </summary>
	public class ChooseDeleteBackupRecordWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private RadioButton _deleteOlderRadioButton;
		private Action<ModalResponse> _handler;

		public bool DeleteOlder { get; private set; }

		public ChooseDeleteBackupRecordWindowController(Form theParentForm, bool theHasOlderBackupRecords) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Delete Backup Record", "The data will be permanently deleted. This CANNOT BE UNDONE.", "Delete", "Cancel");
			_form.AddRadioButton("Delete this backup record", true);
			_deleteOlderRadioButton = _form.AddRadioButton("Delete this backup record and all older ones", false);
			_deleteOlderRadioButton.Enabled = theHasOlderBackupRecords;
			_form.okButton.Click += delegate (object a, EventArgs b) {
				DeleteOlder = _deleteOlderRadioButton.Checked;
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
