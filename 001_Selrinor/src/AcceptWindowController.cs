/*
 * Wraps a FieldsForm that holds the license text in a word-wrapped area. Each button dismisses the
 * form and passes OK or CANCEL to the handler stored when the dialog was shown.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The license agreement shown on first start. Declining answers CANCEL, which ends the app.
	/// </summary>
	public class AcceptWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private Action<ModalResponse> _handler;

		public AcceptWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("License Agreement", "Please read and accept the license agreement to use " + Program.Name + ".", "Accept", "Decline");
			_form.AddTextArea("This software is licensed, not sold. You may use it on the computers your license covers, under the terms published with the software. "
				+ "The software is provided \"as is\", without warranty of any kind. By clicking Accept you agree to these terms.", 120, true).WordWrap = true;
			_form.okButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.OK); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.CANCEL); };
		}

		/// <summary>
		/// The handler must be stored before ShowDialog, because the button delegates call it from
		/// inside the modal loop.
		/// </summary>
		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Dismisses first, so the handler runs with the dialog already gone and can end the app or
		/// go on.
		/// </summary>
		private void Close(ModalResponse theResponse) {
			_form.Dismiss();
			_handler(theResponse);
		}
	}
}
