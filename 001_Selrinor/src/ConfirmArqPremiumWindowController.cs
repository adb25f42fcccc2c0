/*
 * Shows a one-message confirmation dialog with Continue and Cancel.
 * ShowModalDialogWithCompletionHandler stores the handler before showing the form, and both
 * buttons go through Close, which reports OK or Cancel.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Confirms that the Premium trial storage should be set up before the account password is
	/// asked for.
	/// </summary>
	public class ConfirmArqPremiumWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private Action<ModalResponse> _handler;

		public ConfirmArqPremiumWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Premium Storage", "To store backups in your Premium trial storage, set up your account with a password. The next step asks for it.", "Continue", "Cancel");
			_form.okButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.OK); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.Cancel); };
		}

		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Dismisses before calling the handler, so the handler runs with this dialog already
		/// closed.
		/// </summary>
		private void Close(ModalResponse theResponse) {
			_form.Dismiss();
			_handler(theResponse);
		}
	}
}
