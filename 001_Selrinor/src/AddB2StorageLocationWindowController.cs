/*
 * Runs the two B2 pages. The first FieldsForm takes the key pair and has the agent list the
 * account's buckets. The list and a suggested new name are kept in properties that
 * ChooseB2BucketForm works on. That form calls ChooseB2BucketOK or ChooseB2BucketCancel. Both
 * report to the handler given to ShowModalWindowWithCompletionHandler, which must be called first.
 * An error from the agent keeps the current page open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Backblaze B2: the application key, then ChooseB2BucketForm to create a bucket or pick one
	/// of the account's buckets, then the agent adds the storage location.
	/// </summary>
	public class AddB2StorageLocationWindowController
	{
		/// <summary>
		/// Raised only when UseExistingBucket actually changes value, not on every set.
		/// </summary>
		public event EventHandler UseExistingBucketChanged = delegate { };

		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _keyIdTextBox;
		private TextBox _applicationKeyTextBox;
		private ChooseB2BucketForm _chooseB2BucketForm;
		private Action<ModalResponse, StorageLocation> _handler;
		private bool _useExistingBucket;

		public AddB2StorageLocationWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Backblaze B2", null, "Continue", "Cancel");
			_keyIdTextBox = _form.AddTextBox("Key ID:", "", false);
			_applicationKeyTextBox = _form.AddTextBox("Application Key:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { B2OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				_handler(ModalResponse.Cancel, null);
			};
		}

		public string B2BucketName { get; set; }
		public List<string> ExistingB2BucketNames { get; private set; }
		public int SelectedBucketNameIndex { get; set; }
		public bool UseExistingBucket {
			get { return _useExistingBucket; }
			set {
				if (_useExistingBucket != value) {
					_useExistingBucket = value;
					UseExistingBucketChanged(this, new EventArgs());
				}
			}
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, StorageLocation> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Blank keys, or a failed bucket listing, show an alert and leave the key form open with
		/// the agent's error text. Only a successful listing dismisses it and opens the bucket
		/// page.
		/// </summary>
		public void B2OK() {
			string keyId = _keyIdTextBox.Text.Trim();
			string applicationKey = _applicationKeyTextBox.Text.Trim();
			if (keyId.Length == 0 || applicationKey.Length == 0) {
				new AlertWindowController("Missing key", "Please enter the key ID and application key.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			List<Dictionary<string, object>> buckets = ArqAgentAPI.Shared.B2Buckets(keyId, applicationKey, ref myError);
			if (buckets == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			ExistingB2BucketNames = buckets.ConvertAll(b => b.GetStringValue("bucketName", ""));
			// Reset to "create a new bucket" each time the listing succeeds; the event fires only
			// if it was true before.
			UseExistingBucket = false;
			// A new bucket is named after the key, e.g. "abc-arq", with a number added while the
			// name is taken.
			B2BucketName = keyId.ToLower() + "-arq";
			// E.g. key "ABC" with "abc-arq" and "abc-arq-1" taken: "abc-arq" is found, suffix 1
			// gives "abc-arq-1", which is also found, and suffix 2 gives "abc-arq-2", where the
			// loop stops.
			for (int suffix = 1; ExistingB2BucketNames.Contains(B2BucketName); suffix++) {
				B2BucketName = keyId.ToLower() + "-arq-" + suffix;
			}
			_chooseB2BucketForm = new ChooseB2BucketForm(this);
			_chooseB2BucketForm.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Uses the picked existing name or the typed one. The agent is told to create the bucket
		/// only when no existing bucket is chosen. The key pair is read again from the first form's
		/// text boxes.
		/// </summary>
		public void ChooseB2BucketOK() {
			string bucketName = UseExistingBucket ? ExistingB2BucketNames[SelectedBucketNameIndex] : B2BucketName;
			if (bucketName == null || bucketName.Length == 0) {
				new AlertWindowController("Missing bucket name", "Please enter or choose a bucket name").ShowModalDialog(_chooseB2BucketForm, null);
				return;
			}
			FError myError = null;
			// On failure the bucket page stays open with the error, so the user can change the
			// name or the choice and try again.
			StorageLocation sl = ArqAgentAPI.Shared.AddB2StorageLocation(_keyIdTextBox.Text.Trim(), _applicationKeyTextBox.Text.Trim(), bucketName, !UseExistingBucket, ref myError);
			if (sl == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_chooseB2BucketForm, null);
				return;
			}
			_chooseB2BucketForm.Visible = false;
			_chooseB2BucketForm.Close();
			_handler(ModalResponse.OK, sl);
		}

		/// <summary>
		/// Reports Cancel with no location to the same handler the key form was given.
		/// </summary>
		public void ChooseB2BucketCancel() {
			_chooseB2BucketForm.Visible = false;
			_chooseB2BucketForm.Close();
			_handler(ModalResponse.Cancel, null);
		}
	}
}
