/*
 * Asks for a bucket name and returns it to the handler along with the response. The name is
 * trimmed and must not be empty. Nothing is checked with the agent here; the caller decides what
 * to do with the name.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks for the name of an existing bucket when the keys may not list buckets.
	/// </summary>
	public class EnterBucketNameWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _bucketNameTextBox;
		/// <summary>
		/// The handler gets the response and the bucket name, or null when the user cancels.
		/// </summary>
		private Action<ModalResponse, string> _handler;

		public EnterBucketNameWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Bucket Name", "These keys can't list the buckets. Enter the name of an existing bucket:", "Continue", "Cancel");
			_bucketNameTextBox = _form.AddTextBox("Bucket name:", "", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Cancel(); };
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, string> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			string bucketName = _bucketNameTextBox.Text.Trim();
			if (bucketName.Length == 0) {
				new AlertWindowController("Missing bucket name", "Please enter a bucket name.").ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			// The trimmed name is passed on; for example "  b1 " arrives as "b1".
			_handler(ModalResponse.OK, bucketName);
		}

		public void Cancel() {
			_form.Dismiss();
			_handler(ModalResponse.Cancel, null);
		}
	}
}
