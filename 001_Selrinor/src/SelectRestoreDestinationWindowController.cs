/*
 * Collects the destination choice in a dialog and exposes it through three properties, which are
 * set when the user confirms and before the handler gets OK.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks where to restore to (the desktop, the original location, or a folder chosen with the
	/// folder picker) and whether to overwrite existing files. The caller builds the restore
	/// request from RestoreDestinationType, SelectedFolderNode and Overwrite.
	/// </summary>
	public class SelectRestoreDestinationWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private RadioButton _desktopRadioButton;
		private RadioButton _originalRadioButton;
		private RadioButton _otherRadioButton;
		private Label _folderLabel;
		private CheckBox _overwriteCheckBox;
		private Action<ModalResponse> _handler;

		public RestoreDestinationType RestoreDestinationType { get; private set; }
		public FolderNode SelectedFolderNode { get; private set; }
		public bool Overwrite { get; private set; }

		public SelectRestoreDestinationWindowController(Form theParentForm) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Restore", "Restore the selected item to:", "Restore", "Cancel");
			// The desktop is the preselected choice.
			_desktopRadioButton = _form.AddRadioButton("The desktop", true);
			_originalRadioButton = _form.AddRadioButton("Its original location", false);
			_otherRadioButton = _form.AddRadioButton("Another folder", false);
			_folderLabel = _form.AddLabel("(no folder chosen)");
			_form.AddButton("Choose Folder...", delegate (object a, EventArgs b) { ChooseFolder(); });
			_overwriteCheckBox = _form.AddCheckBox("Replace existing files", false);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				_handler(ModalResponse.Cancel);
			};
		}

		public void ShowModalDialogWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Opens a nested folder picker that allows whole disks. OK there stores the folder, shows
		/// its Windows path when one can be made and switches to Another folder; Cancel keeps any
		/// earlier choice.
		/// </summary>
		private void ChooseFolder() {
			SelectFolderWindowController wc = new SelectFolderWindowController(_form, true, "Choose");
			wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
				if (response == ModalResponse.OK) {
					SelectedFolderNode = wc.SelectedFolderNode;
					_folderLabel.Text = Strings.TryGetWindowsPath(SelectedFolderNode.Path) ?? SelectedFolderNode.Path;
					_otherRadioButton.Checked = true;
				}
			});
		}

		public void OK() {
			// Another folder needs a chosen folder. Without one, the alert keeps this dialog open
			// and the handler is not called.
			if (_otherRadioButton.Checked) {
				if (SelectedFolderNode == null) {
					new AlertWindowController("No folder chosen", "Please choose the folder to restore to.").ShowModalDialog(_form, null);
					return;
				}
				RestoreDestinationType = RestoreDestinationType.Other;
			} else if (_originalRadioButton.Checked) {
				RestoreDestinationType = RestoreDestinationType.OriginalLocation;
			} else {
				// A folder chosen earlier stays in SelectedFolderNode even when another option
				// wins, so callers go by RestoreDestinationType. Overwrite is read only here, so
				// it stays false if the dialog is cancelled.
				RestoreDestinationType = RestoreDestinationType.Desktop;
			}
			Overwrite = _overwriteCheckBox.Checked;
			_form.Dismiss();
			_handler(ModalResponse.OK);
		}
	}
}
