/*
 * Shows the controller's message next to a spinner, read once when the form is built.
 */
using System.Windows.Forms;

namespace Selrinor
{
	public partial class LoadingForm : ArqForm {
		public LoadingForm(LoadingWindowController theWC) {
			InitializeComponent();
			this.messageLabel.Text = theWC.Message;
		}
	}
}
