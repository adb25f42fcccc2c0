/*
 * Deletes backup records behind a modal progress window. Showing the window starts a worker thread
 * in Delete, which calls DeleteRecords. That method first pages through one plan and backup
 * folder's records to collect each creation date at or before the chosen one, then deletes them
 * one at a time through ArqAgentAPI.Shared, posting progress to the label with BeginInvoke. Stop
 * sets the volatile _stopped flag, which both loops check between agent calls, and dismisses the
 * window. Unless stopped, the worker closes the window on the UI thread and shows either the error
 * or the number deleted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Deletes a backup record and every older record of the same backup folder through the
	/// agent, on a worker thread, showing progress. Stop ends it after the record in progress.
	/// </summary>
	public class DeleteBackupRecordsWindowController
	{
		/// <summary>
		/// Records requested per BackupRecordsJSON call; paging goes on while each answer has a
		/// nextStartDate.
		/// </summary>
		private const int PageSize = 100;

		private Form _parentForm;
		private FieldsForm _form;
		private string _planUUID;
		private string _backupFolderUUID;
		private string _encryptionPassword;
		private long _storageLocationDbId;
		private DateTime _creationDateUtc;
		private Label _progressLabel;
		/// <summary>
		/// Volatile because Stop writes it on the UI thread while the worker reads it.
		/// </summary>
		private volatile bool _stopped;

		public DeleteBackupRecordsWindowController(Form theParentForm, string thePlanUUID, string theBackupFolderUUID, string theEncryptionPassword, long theStorageLocationDbId, DateTime theCreationDateUtc) {
			_parentForm = theParentForm;
			_planUUID = thePlanUUID;
			_backupFolderUUID = theBackupFolderUUID;
			_encryptionPassword = theEncryptionPassword;
			_storageLocationDbId = theStorageLocationDbId;
			_creationDateUtc = theCreationDateUtc;
			_form = new FieldsForm("Delete Backup Records", "Deleting the backup records from " + theCreationDateUtc.ToLocalTime().ToString("g") + " and older...", "Stop", null);
			_progressLabel = _form.AddLabel("Finding backup records...");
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
			_form.Shown += delegate (object a, EventArgs b) { new Thread(Delete).Start(); };
			_form.ShowDialog(_parentForm);
		}

		private void Delete() {
			FError myError = null;
			int deleted = 0;
			bool ok = DeleteRecords(ref deleted, ref myError);
			// After Stop the form is already dismissed, so nothing more is posted to it and no
			// alert appears, not even for an error.
			if (_stopped) {
				return;
			}
			_form.BeginInvoke((Action)delegate () {
				_form.Dismiss();
				if (!ok) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(_parentForm, null);
				} else {
					// For example 1 gives "1 backup record was deleted." and 3 gives "3 backup
					// records were deleted."
					new AlertWindowController("Backup records deleted", deleted + " backup record" + (deleted == 1 ? " was" : "s were") + " deleted.").ShowModalDialog(_parentForm, null);
				}
			});
		}

		private bool DeleteRecords(ref int theDeletedCount, ref FError error) {
			List<DateTime> creationDates = new List<DateTime>();
			DateTime? startDate = null;
			do {
				JObject json = ArqAgentAPI.Shared.BackupRecordsJSON(_storageLocationDbId, _planUUID, _backupFolderUUID, _encryptionPassword, startDate, PageSize, ref error);
				if (json == null) {
					return false;
				}
				// A missing backupRecords array counts as an empty page.
				foreach (JToken recordJSON in json["backupRecords"] as JArray ?? new JArray()) {
					DateTime? creationDate = JObjects.DateValue(recordJSON, "creationDate");
					// Records without a creation date are skipped; the comparison is inclusive, so
					// the chosen record itself is deleted.
					if (creationDate.HasValue && creationDate.Value <= _creationDateUtc) {
						creationDates.Add(creationDate.Value);
					}
				}
				startDate = JObjects.DateValue(json, "nextStartDate");
			} while (startDate.HasValue && !_stopped);

			// Deleting starts only after every page is read; a Stop during paging ends that loop
			// and returns true here before any deletion.
			foreach (DateTime creationDate in creationDates) {
				if (_stopped) {
					return true;
				}
				// The first failure ends the run; records already deleted stay deleted.
				if (!ArqAgentAPI.Shared.DeleteBackupRecord(_planUUID, _backupFolderUUID, _encryptionPassword, _storageLocationDbId, creationDate, ref error)) {
					return false;
				}
				theDeletedCount++;
				string progress = "Deleted " + theDeletedCount + " of " + creationDates.Count;
				// The text is built in a local first, so each posted update shows its own count,
				// such as "Deleted 2 of 5".
				_form.BeginInvoke((Action)delegate () { _progressLabel.Text = progress; });
			}
			return true;
		}
	}
}
