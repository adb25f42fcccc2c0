/*
 * Runs the two Filebase pages. The key form asks the agent, through its S3 bucket listing, for the
 * account's buckets at Filebase's endpoint in region us-east-1. The result and a suggested new
 * name are stored in properties. ChooseFilebaseBucketForm edits those properties and then calls
 * ChooseFilebaseBucketOK or ChooseFilebaseBucketCancel. Both outcomes go to the handler stored by
 * ShowModalWindowWithCompletionHandler, which must run first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Filebase: the access keys, then ChooseFilebaseBucketForm to create a bucket or pick one
	/// of the account's buckets, then the agent adds the storage location.
	/// </summary>
	public class AddFilebaseStorageLocationWindowController
	{
		/// <summary>
		/// Fires only on a real change of UseExistingBucket, so listeners are not told about
		/// repeated sets of the same value.
		/// </summary>
		public event EventHandler UseExistingBucketChanged = delegate { };

		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _keyIdTextBox;
		private TextBox _secretAccessKeyTextBox;
		private ChooseFilebaseBucketForm _chooseFilebaseBucketForm;
		private Action<ModalResponse, StorageLocation> _handler;
		private bool _useExistingBucket;

		public AddFilebaseStorageLocationWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Filebase", null, "Continue", "Cancel");
			_keyIdTextBox = _form.AddTextBox("Access Key ID:", "", false);
			_secretAccessKeyTextBox = _form.AddTextBox("Secret Access Key:", "", true);
			_form.okButton.Click += delegate (object a, EventArgs b) { FilebaseOK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				_handler(ModalResponse.Cancel, null);
			};
		}

		public string FilebaseBucketName { get; set; }
		public List<string> ExistingFilebaseBucketNames { get; private set; }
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
		/// Blank keys, or a failed listing, keep the key form open with an alert. On success the
		/// key form is dismissed before the bucket page opens over the parent.
		/// </summary>
		public void FilebaseOK() {
			string keyId = _keyIdTextBox.Text.Trim();
			string secretAccessKey = _secretAccessKeyTextBox.Text.Trim();
			if (keyId.Length == 0 || secretAccessKey.Length == 0) {
				new AlertWindowController("Missing key", "Please enter the access key ID and secret access key.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			List<string> bucketNames = ArqAgentAPI.Shared.S3BucketNamesForURL("https://s3.filebase.com", keyId, secretAccessKey, "us-east-1", ref myError);
			if (bucketNames == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			ExistingFilebaseBucketNames = bucketNames;
			// Starts each bucket page on "create a new bucket"; the event fires only if the flag
			// was true.
			UseExistingBucket = false;
			// A new bucket is named after the key, e.g. "abc-arq", with a number added while the
			// name is taken.
			FilebaseBucketName = keyId.ToLower() + "-arq";
			// E.g. key "Key9" with "key9-arq" already taken: suffix 1 gives "key9-arq-1", and that
			// is used if it is free.
			for (int suffix = 1; ExistingFilebaseBucketNames.Contains(FilebaseBucketName); suffix++) {
				FilebaseBucketName = keyId.ToLower() + "-arq-" + suffix;
			}
			_chooseFilebaseBucketForm = new ChooseFilebaseBucketForm(this);
			_chooseFilebaseBucketForm.ShowDialog(_parentForm);
		}

		/// <summary>
		/// The name comes from the list at SelectedBucketNameIndex when reusing a bucket, otherwise
		/// from FilebaseBucketName. Creation is requested only for a new bucket. The key pair is
		/// re-read from the first page's text boxes.
		/// </summary>
		public void ChooseFilebaseBucketOK() {
			string bucketName = UseExistingBucket ? ExistingFilebaseBucketNames[SelectedBucketNameIndex] : FilebaseBucketName;
			if (bucketName == null || bucketName.Length == 0) {
				new AlertWindowController("Missing bucket name", "Please enter or choose a bucket name").ShowModalDialog(_chooseFilebaseBucketForm, null);
				return;
			}
			FError myError = null;
			StorageLocation sl = ArqAgentAPI.Shared.AddFilebaseStorageLocation(_keyIdTextBox.Text.Trim(), _secretAccessKeyTextBox.Text.Trim(), bucketName, !UseExistingBucket, ref myError);
			// An agent error leaves the bucket page open so the user can correct the choice.
			if (sl == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_chooseFilebaseBucketForm, null);
				return;
			}
			_chooseFilebaseBucketForm.Visible = false;
			_chooseFilebaseBucketForm.Close();
			_handler(ModalResponse.OK, sl);
		}

		/// <summary>
		/// Closes the bucket page and reports Cancel with no location.
		/// </summary>
		public void ChooseFilebaseBucketCancel() {
			_chooseFilebaseBucketForm.Visible = false;
			_chooseFilebaseBucketForm.Close();
			_handler(ModalResponse.Cancel, null);
		}
	}
}
