/*
 * A fixed confirmation dialog whose question is worded for one error or several. Both buttons
 * carry DialogResult values, so clicking either closes the form and returns that result from
 * ShowDialog without any click handler.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Asks before the selected activity errors' paths are added to the plan's exclusions. The
	/// caller reads the result from ShowDialog: OK to go ahead, Cancel otherwise.
	/// </summary>
	public class IgnoreErrorsConfirmForm : ArqForm
	{
		public IgnoreErrorsConfirmForm(bool theSingleError) {
			InitializeComponent();
			this.messageLabel.Text = theSingleError
				? "Exclude this error's path from future backups?"
				: "Exclude these errors' paths from future backups?";
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.messageLabel = new Label { Location = new Point(12, 12), Size = new Size(330, 20) };
			this.infoLabel = new Label { Text = "Arq will add an exclusion rule to the backup plan for each path.", Location = new Point(12, 36), Size = new Size(330, 34) };
			this.okButton = new Button { Text = "Exclude", Location = new Point(186, 78), Size = new Size(75, 23), DialogResult = DialogResult.OK, TabIndex = 0 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(267, 78), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, TabIndex = 1 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.messageLabel, this.infoLabel, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(354, 113);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "IgnoreErrorsConfirmForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Exclude Paths";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label messageLabel;
		private Label infoLabel;
		private Button okButton;
		private Button cancelButton;
	}
}
