using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// A modal alert: a message, an informative text and one or two buttons. The first button
	/// answers OK, the second (and closing the window) Cancel.
	/// </summary>
	public class AlertWindowController
	{
		public string MessageText { get; private set; }
		public string InformativeText { get; private set; }
		public string OKButtonTitle { get; private set; }
		public string CancelButtonTitle { get; private set; }
		public Size? Size { get; private set; }

		public AlertWindowController(string theMessageText, string theInformativeText) : this(theMessageText, theInformativeText, "OK", null) {
		}

		public AlertWindowController(string theMessageText, string theInformativeText, string theOKButtonTitle, string theCancelButtonTitle) {
			this.MessageText = theMessageText;
			this.InformativeText = theInformativeText;
			this.OKButtonTitle = theOKButtonTitle;
			this.CancelButtonTitle = theCancelButtonTitle;
		}

		public void SetSize(int theWidth, int theHeight) {
			this.Size = new Size(theWidth, theHeight);
		}

		public ModalResponse ShowModalDialog(Form theParentForm) {
			return ShowModalDialog(theParentForm, null);
		}

		/// <summary>
		/// Blocks until the alert is closed, then calls theHandler (if any) with the answer.
		/// </summary>
		public ModalResponse ShowModalDialog(Form theParentForm, Action<ModalResponse> theHandler) {
			ModalResponse response;
			using (AlertForm form = new AlertForm(this)) {
				response = form.ShowDialog(theParentForm) == DialogResult.OK ? ModalResponse.OK : ModalResponse.Cancel;
			}
			if (theHandler != null) {
				theHandler(response);
			}
			return response;
		}
	}
}
