/*
 * Builds a small fixed dialog with a centred text label and no control box, minimise or maximise
 * buttons, so the user cannot close it and the code that shows it must call Close.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/*
	 * Simple loading popup form shown while waiting for data.
	 */
	public class PremiumLoadingForm : Form
	{
		public PremiumLoadingForm()
		{
			this.Text = "Loading...";
			this.Size = new Size(250, 100);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			Label label = new Label();
			label.Text = "Loading...";
			label.AutoSize = true;
			label.Location = new Point(80, 30);
			this.Controls.Add(label);
		}
	}
}
