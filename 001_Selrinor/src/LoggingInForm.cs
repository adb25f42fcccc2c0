/*
 * A fixed dialog with no control box and no buttons shows a spinning loading circle and a
 * connecting message, so only code can close it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Shown while the app logs in to the agent; MainWindowController closes it when the login
	/// finishes.
	/// </summary>
	public class LoggingInForm : ArqForm
	{
		public LoggingInForm() {
			InitializeComponent();
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.loadingCircle = new MRG.Controls.UI.LoadingCircle();
			this.messageLabel = new Label { Text = "Connecting to " + Program.Name + " Agent...", Location = new Point(54, 18), Size = new Size(313, 17), AutoEllipsis = true };
			this.SuspendLayout();
			this.loadingCircle.Active = true;
			this.loadingCircle.Color = Color.DarkGray;
			this.loadingCircle.Location = new Point(11, 11);
			this.loadingCircle.Size = new Size(38, 28);
			this.loadingCircle.StylePreset = MRG.Controls.UI.LoadingCircle.StylePresets.MacOSX;
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.loadingCircle);
			this.ClientSize = new Size(379, 49);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "LoggingInForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}

		#endregion

		private MRG.Controls.UI.LoadingCircle loadingCircle;
		private Label messageLabel;
	}
}
