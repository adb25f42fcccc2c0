using System;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Adds up the size of a backup set by walking its folder at the storage location through
	/// the agent's item listing (name to {isDirectory, size}), on a worker thread. Closing the
	/// window stops the walk.
	/// </summary>
	public class CalculateBackupSetSizeWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private StorageLocation _storageLocation;
		private string _backupSetUUID;
		private Label _progressLabel;
		private volatile bool _stopped;
		private long _fileCount;
		private long _totalSize;

		public CalculateBackupSetSizeWindowController(Form theParentForm, StorageLocation theStorageLocation, string theBackupSetUUID) {
			_parentForm = theParentForm;
			_storageLocation = theStorageLocation;
			_backupSetUUID = theBackupSetUUID;
			_form = new FieldsForm("Stored Size", "Calculating the stored size of this backup set at " + theStorageLocation.Name + "...", "Close", null);
			_progressLabel = _form.AddLabel("0 files");
			_progressLabel.AutoSize = false;
			_progressLabel.Width = 400;
			_form.okButton.Click += delegate (object a, EventArgs b) {
				_stopped = true;
				_form.Dismiss();
			};
		}

		public void ShowModalWindow() {
			// The worker starts once the window is up, so its BeginInvoke calls have a window
			// handle to go to.
			_form.Shown += delegate (object a, EventArgs b) { new Thread(Calculate).Start(); };
			_form.ShowDialog(_parentForm);
		}

		private void Calculate() {
			FError myError = null;
			bool ok = AddSizes("/" + _backupSetUUID, ref myError);
			if (_stopped) {
				return;
			}
			_form.BeginInvoke((Action)delegate () {
				if (!ok) {
					_progressLabel.Text = "Error: " + myError.Description;
				} else {
					_progressLabel.Text = "Total stored size: " + ByteSize.GetDescriptionForSize((ulong)_totalSize) + " in " + _fileCount + " files";
				}
			});
		}

		private bool AddSizes(string theRelativePath, ref FError error) {
			JObject json = ArqAgentAPI.Shared.ItemsByName(_storageLocation.DbId.Value, theRelativePath, ref error);
			if (json == null) {
				return false;
			}
			JObject itemsByName = json["itemsByName"] as JObject ?? json;
			foreach (JProperty item in itemsByName.Properties()) {
				if (_stopped) {
					return true;
				}
				if (JObjects.BoolValue(item.Value, "isDirectory")) {
					if (!AddSizes(theRelativePath + "/" + item.Name, ref error)) {
						return false;
					}
				} else {
					_fileCount++;
					_totalSize += JObjects.LongValue(item.Value, "size");
				}
			}
			if (!_stopped) {
				string progress = _fileCount + " files, " + ByteSize.GetDescriptionForSize((ulong)_totalSize);
				_form.BeginInvoke((Action)delegate () { _progressLabel.Text = progress; });
			}
			return true;
		}
	}
}
