using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Tells the user this computer was removed from the Premium subscription and offers to add
	/// it again. One shared instance keeps a second copy from opening while one is showing.
	/// </summary>
	public class ComputerRemovedFromSubscriptionAlert
	{
		public static ComputerRemovedFromSubscriptionAlert Shared { get; } = new ComputerRemovedFromSubscriptionAlert();

		private bool _showing;

		public void Show(Form theParentForm, Action theAddComputerAction) {
			if (_showing) {
				return;
			}
			_showing = true;
			AlertWindowController wc = new AlertWindowController("This computer was removed from your subscription", "Backups to Premium storage are stopped. Add this computer to your subscription again to resume them.", "Add Computer", "Cancel");
			wc.ShowModalDialog(theParentForm, delegate (ModalResponse response) {
				_showing = false;
				if (response == ModalResponse.OK) {
					theAddComputerAction();
				}
			});
		}
	}
}
