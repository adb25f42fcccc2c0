/*
 * Wraps a LoadingForm built in the constructor; ShowModalDialog blocks until HideModalDialog
 * closes it. The form copies Message only at construction, so later changes to Message don't
 * update it.
 */
using System.Windows.Forms;

namespace Selrinor
{
	public class LoadingWindowController
	{
		private Form _parentForm;
		private LoadingForm _form;
		public string Message { get; set; }
		
		public LoadingWindowController(Form theParentForm, string theMessage) {
			_parentForm = theParentForm;
			this.Message = theMessage;
			_form = new LoadingForm(this);
		}
		
		public void ShowModalDialog() {
			_form.ShowDialog(_parentForm);
		}
		public void HideModalDialog() {
			_form.Visible = false;
			_form.Close();
		}
	}
}
