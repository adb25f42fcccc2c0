/*
 * Turns every error of whichever backup record, snapshot and commit are non-null into one
 * "location: message" line. It then shows all the lines, joined by CRLF, in a text area of a
 * FieldsForm whose OK button only dismisses it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Lists the errors stored with a backup record, a snapshot or a v5 commit (whichever is not
	/// null) as path and message.
	/// </summary>
	public class BackupRecordErrorsWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;

		public BackupRecordErrorsWindowController(Form theParentForm, BackupRecord theBackupRecord, Snapshot theSnapshot, Selrinor5Commit theCommit) {
			_parentForm = theParentForm;
			List<string> lines = new List<string>();
			if (theBackupRecord != null) {
				foreach (BackupRecordError error in theBackupRecord.BackupRecordErrors) {
					lines.Add(DisplayPath(error.LocalPath) + ": " + error.ErrorMessage);
				}
			}
			if (theSnapshot != null) {
				foreach (SnapshotError error in theSnapshot.SnapshotErrors) {
					// A snapshot error shows volume and relative path, for example "C" and
					// "Users/x" give "C:Users/x". Without a volume only the relative path is
					// shown, and with neither the line starts with an empty location.
					string location = error.VolumeName != null ? error.VolumeName + ":" + (error.RelativePath ?? "") : (error.RelativePath ?? "");
					lines.Add(location + ": " + error.ErrorMessage);
				}
			}
			// The commit's failed-file list may be null and is then skipped.
			if (theCommit != null && theCommit.CommitFailedFiles != null) {
				foreach (CommitFailedFile failedFile in theCommit.CommitFailedFiles) {
					lines.Add(DisplayPath(failedFile.Path) + ": " + failedFile.ErrorMessage);
				}
			}
			// The heading counts lines: "1 error:", "3 errors:", "0 errors:".
			_form = new FieldsForm("Backup Errors", lines.Count + " error" + (lines.Count == 1 ? "" : "s") + ":", "OK", null);
			_form.AddTextArea(string.Join("\r\n", lines), 260, true);
			_form.okButton.Click += delegate (object a, EventArgs b) { _form.Dismiss(); };
		}

		public void ShowModalDialog() {
			_form.ShowDialog(_parentForm);
		}

		private static string DisplayPath(string thePath) {
			// A null path shows as "". Otherwise the Windows form is used when TryGetWindowsPath
			// returns one, and the path is shown unchanged when it does not.
			return thePath == null ? "" : (Strings.TryGetWindowsPath(thePath) ?? thePath);
		}
	}
}
