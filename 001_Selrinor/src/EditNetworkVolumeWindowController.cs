using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Selrinor
{
	public class EditNetworkVolumeWindowController {
		private Form _parentForm;
		private EditNetworkVolumeForm _form;
		private System.Action<ModalResponse> _handler;
		
		public string UNCPath { get; private set; }
		public string Domain { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		
		public EditNetworkVolumeWindowController(Form theParentForm, Dictionary<string, object> theNetworkVolumeJSON) {
			_parentForm = theParentForm;
			// Example: "//server/share" becomes "\\server\share" for editing.
			this.UNCPath = (theNetworkVolumeJSON["uncPath"] as string).Replace('/', '\\');
			this.Domain = Dictionaries.GetStringValue(theNetworkVolumeJSON, "domain", "");
			string domain = "";
			string username = Dictionaries.GetStringValue(theNetworkVolumeJSON, "username", "");
			// Splits at the first backslash, so "CORP\alice" gives Domain "CORP" and Username
			// "alice", and "a\b\c" gives "a" and "b\c"; with no backslash Domain stays "".
			if (username.Contains("\\")) {
				domain = username.Substring(0, username.IndexOf('\\'));
				username = username.Substring(username.IndexOf('\\') + 1);
			}
			this.Domain = domain;
			this.Username = username;
			this.Password = Dictionaries.GetStringValue(theNetworkVolumeJSON, "password", "");
			_form = new EditNetworkVolumeForm(this);
		}
		public void ShowModalDialogWithCompletionHandler(System.Action<ModalResponse> handler) {
			_handler = handler;
			_form.ShowDialog(_parentForm);
		}
		public void TestConnection() {
			LoadingWindowController wc = new LoadingWindowController(_form, "Connecting...");
			// The check runs off the UI thread while the loading dialog below blocks; BeginInvoke
			// queues the result back onto the form's thread, which the modal dialog keeps pumping,
			// and that callback closes it.
			new Thread(delegate() {
				string uncPath = this.UNCPath.Replace('\\', '/');
				
				string fullUsername = this.Username;
				// Example: Domain "CORP" and Username "alice" give "CORP\alice"; Domain "" and
				// Username "" give "", which then becomes null.
				if (this.Domain.Length > 0) {
					fullUsername = this.Domain + "\\" + fullUsername;
				}
				if (fullUsername != null && fullUsername.Length == 0) {
					fullUsername = null;
				}
				string password = this.Password;
				if (password != null && password.Length == 0) {
					password = null;
				}
				FError myError = null;
				bool success = ArqAgentAPI.Shared.TestNetworkVolume(uncPath, fullUsername, password, ref myError);
				
				_form.BeginInvoke(new Action(delegate() {
					wc.HideModalDialog();
					if (!success) {
						new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
					}
					else {
						new AlertWindowController("Success", "Successfully connected to " + this.UNCPath).ShowModalDialog(_form, null);
					}
				}));
			}).Start();
			wc.ShowModalDialog();
		}
		public void OK() {
			string uncPath = this.UNCPath.Replace('\\', '/');
			
			string fullUsername = this.Username;
			if (this.Domain.Length > 0) {
				fullUsername = this.Domain + "\\" + fullUsername;
			}
			if (fullUsername != null && fullUsername.Length == 0) {
				fullUsername = null;
			}
			string password = this.Password;
			if (password != null && password.Length == 0) {
				password = null;
			}
			FError myError = null;
			bool success = ArqAgentAPI.Shared.SaveNetworkVolume(uncPath, fullUsername, password, ref myError);
			// On failure the form stays open and the handler is not called, so the user can
			// correct the entries.
			if (!success) {
				new AlertWindowController("Error", myError.Description).ShowModalDialog(_form, null);
				return;
			}
			
			_form.Visible = false;
			_form.Close();
			// Runs only after the form is closed; the handler comes from
			// ShowModalDialogWithCompletionHandler.
			_handler(ModalResponse.OK);
		}
		public void Cancel() {
			_form.Visible = false;
			_form.Close();
			_handler(ModalResponse.Cancel);
		}
	}
}
