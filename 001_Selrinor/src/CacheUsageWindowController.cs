/*
 * Starts the agent's cache usage report, then polls its status once a second while the dialog is
 * up, showing the status as indented JSON. When the status says finished, polling stops and "Send
 * to Support" is enabled, sending the report under the entered email address. Close stops the
 * timer and asks the agent to cancel unless the report had finished.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Has the agent compute its cache statistics, shows the agent's status as it goes (polled
	/// once a second) and can send the report to support. Closing before it finishes cancels it.
	/// </summary>
	public class CacheUsageWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private TextBox _statusTextBox;
		private TextBox _emailAddressTextBox;
		private Timer _timer;
		/// <summary>
		/// Set only when a poll sees "finished"; Close cancels the report at the agent only while
		/// this is false.
		/// </summary>
		private bool _finished;

		public CacheUsageWindowController(Form theParentForm, string theEmailAddress) {
			_parentForm = theParentForm;
			_form = new FieldsForm("Cache Statistics", "Cache usage:", "Send to Support", "Close");
			_statusTextBox = _form.AddTextArea("Starting...", 200, true);
			_emailAddressTextBox = _form.AddTextBox("Your email address:", theEmailAddress, false);
			_form.okButton.Enabled = false;
			_form.okButton.Click += delegate (object a, EventArgs b) { Send(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) { Close(); };
			_timer = new Timer { Interval = 1000 };
			_timer.Tick += delegate (object a, EventArgs b) { Poll(); };
		}

		public void ShowModalWindow() {
			FError myError = null;
			// If the report cannot start, an alert is shown and the form never opens, so the timer
			// is never started.
			if (!ArqAgentAPI.Shared.StartCacheUsageReport(ref myError)) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_parentForm, null);
				return;
			}
			// The timer must start before ShowDialog, which blocks; a WinForms timer ticks on the
			// UI thread inside the modal loop.
			_timer.Start();
			_form.ShowDialog(_parentForm);
		}

		private void Poll() {
			FError myError = null;
			JObject status = ArqAgentAPI.Shared.CacheUsageReportStatus(ref myError);
			// A failed poll stops polling for good and leaves Send disabled. _finished stays
			// false, so Close will still ask the agent to cancel.
			if (status == null) {
				_timer.Stop();
				_statusTextBox.Text = "Error: " + myError.Description;
				return;
			}
			_statusTextBox.Text = status.ToString(Formatting.Indented);
			if (JObjects.BoolValue(status, "finished")) {
				_timer.Stop();
				_finished = true;
				_form.okButton.Enabled = true;
			}
		}

		public void Send() {
			string emailAddress = _emailAddressTextBox.Text.Trim();
			if (emailAddress.Length == 0) {
				new AlertWindowController("Missing email address", "Please enter your email address.").ShowModalDialog(_form, null);
				return;
			}
			FError myError = null;
			string result = ArqAgentAPI.Shared.SendCacheUsageReport(emailAddress, ref myError);
			if (result == null) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			// The agent's reply becomes the alert text. The dialog stays open after sending.
			new AlertWindowController("Cache statistics sent", result).ShowModalDialog(_form, null);
		}

		public void Close() {
			_timer.Stop();
			if (!_finished) {
				FError myError = null;
				if (!ArqAgentAPI.Shared.CancelCacheUsageReport(ref myError)) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				}
			}
			_form.Dismiss();
		}
	}
}
