/*
 * Lists the given interfaces and passes the chosen one to the completion handler on Add, or null
 * on Cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Picks one of the computer's network interfaces for the plan's list.
	/// </summary>
	public class SelectNetworkInterfaceWindowController
	{
		private Form _parentForm;
		private FieldsForm _form;
		private List<ArqNetworkInterface> _networkInterfaces;
		private ListBox _listBox;
		private Action<ModalResponse, ArqNetworkInterface> _handler;

		public SelectNetworkInterfaceWindowController(Form theParentForm, List<ArqNetworkInterface> theNetworkInterfaces, bool theIncludeNetworkInterfaces) {
			_parentForm = theParentForm;
			_networkInterfaces = theNetworkInterfaces;
			// Only the prompt differs between an interface to use and one to avoid.
			string message = theIncludeNetworkInterfaces ? "Back up only through this network interface:" : "Don't back up through this network interface:";
			_form = new FieldsForm("Network Interface", message, "Add", "Cancel");
			// Rows follow the list's order, so the selected index also indexes _networkInterfaces.
			// An interface without a DisplayName shows its BSDName.
			_listBox = _form.AddListBox(_networkInterfaces.ConvertAll(nic => nic.DisplayName ?? nic.BSDName), 120);
			_form.okButton.Click += delegate (object a, EventArgs b) { OK(); };
			_form.cancelButton.Click += delegate (object a, EventArgs b) {
				_form.Dismiss();
				_handler(ModalResponse.Cancel, null);
			};
		}

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, ArqNetworkInterface> theHandler) {
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void OK() {
			// With no row selected, the alert leaves the dialog open and the handler is not
			// called.
			if (_listBox.SelectedIndex < 0) {
				new AlertWindowController("No network interface selected", "Please choose a network interface.").ShowModalDialog(_form, null);
				return;
			}
			_form.Dismiss();
			_handler(ModalResponse.OK, _networkInterfaces[_listBox.SelectedIndex]);
		}
	}
}
