/*
 * Lets the user pick one drive from the agent's volume dictionaries in a modal list. The list rows
 * are built from the volumes in the same order, so the list box's index is also an index into
 * _volumes. After an OK response the caller reads SelectedDrive. Cancel reports Cancel without a
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Picks one of the computer's drives (the agent's volume list) to exclude from an all-drives
	/// plan.
	/// </summary>
	public class AddExcludedDriveWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private List<Dictionary<string, object>> _volumes;
		private ListBox _volumesListBox;
		private Action<ModalResponse> _handler;

		public AddExcludedDriveWindowController(Form theParentForm, List<Dictionary<string, object>> theVolumes) {
			_parentForm = theParentForm;
			_volumes = theVolumes;
			_form = new FieldsForm("Exclude Drive", "Choose a drive to exclude:", "Exclude", "Cancel");
			_volumesListBox = _form.AddListBox(_volumes.ConvertAll(DescriptionForDrive), 120);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(ModalResponse.Cancel); };
		}

		/// <summary>
		/// A drive shows as its volume name and mount point, or as its disk identifier when it
		/// has neither.
		/// </summary>
		public static string DescriptionForDrive(Dictionary<string, object> theVolume) {
			// E.g. volumeName "Data" and a mount point that converts to "D:\" give "Data (D:\)".
			// With only one of the two, that one is shown. With neither, the disk identifier is
			// shown, or an empty string.
			string name = theVolume.GetStringValue("volumeName", null);
			string mountPoint = theVolume.GetStringValue("mountPoint", null);
			if (mountPoint != null) {
				// Keeps the raw mount point when TryGetWindowsPath returns null.
				mountPoint = Strings.TryGetWindowsPath(mountPoint) ?? mountPoint;
			}
			if (name != null && mountPoint != null) {
				return name + " (" + mountPoint + ")";
			}
			return name ?? mountPoint ?? theVolume.GetStringValue("diskIdentifier", "");
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		/// <summary>
		/// Valid only after an OK response, because OK refuses to close while nothing is selected.
		/// </summary>
		public Dictionary<string, object> SelectedDrive() {
			return _volumes[_volumesListBox.SelectedIndex];
		}

		public void OK() {
			// Without a selection the alert appears and the form stays open.
			if (_volumesListBox.SelectedIndex < 0) {
				new AlertWindowController("No drive selected", "Please choose a drive.").ShowModalDialog(_form, null);
				return;
			}
			Close(ModalResponse.OK);
		}

		private void Close(ModalResponse theResponse) {
			_form.Dismiss();
			_handler(theResponse);
		}
	}
}
