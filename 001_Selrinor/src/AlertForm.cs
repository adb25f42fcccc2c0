/*
 * Builds an alert window in code from an AlertWindowController's texts, button titles and optional
 * size. The bold message, the informative text and the button row are stacked top to bottom. Each
 * label's height is measured only after it is added. The buttons are placed last, because their
 * row depends on the labels' heights and on any requested height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The window of AlertWindowController, laid out in code: message, informative text, buttons.
	/// </summary>
	public class AlertForm : ArqForm
	{
		/// <summary>
		/// One margin around the edges; half of it (6) separates the two labels and the two
		/// buttons.
		/// </summary>
		private const int MARGIN = 12;
		private Label messageLabel;
		private Label informativeLabel;
		private Button okButton;
		private Button cancelButton;

		public AlertForm(AlertWindowController theWC) {
			this.Text = "";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterParent;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;

			// With no requested size the width is 420, so the labels wrap at 420 - 2*12 = 396.
			int width = theWC.Size.HasValue ? theWC.Size.Value.Width : 420;
			int textWidth = width - 2 * MARGIN;

			messageLabel = new Label();
			messageLabel.Font = new Font(this.Font, FontStyle.Bold);
			messageLabel.Text = theWC.MessageText;
			messageLabel.Location = new Point(MARGIN, MARGIN);
			this.Controls.Add(messageLabel);
			// Sized to the text wrapped at textWidth (Mono's AutoSize label does not wrap).
			messageLabel.Size = new Size(textWidth, messageLabel.GetPreferredSize(new Size(textWidth, 0)).Height);

			informativeLabel = new Label();
			informativeLabel.Text = theWC.InformativeText;
			informativeLabel.Location = new Point(MARGIN, messageLabel.Bottom + MARGIN / 2);
			this.Controls.Add(informativeLabel);
			informativeLabel.Size = new Size(textWidth, informativeLabel.GetPreferredSize(new Size(textWidth, 0)).Height);

			okButton = new Button();
			okButton.Text = theWC.OKButtonTitle;
			okButton.AutoSize = true;
			okButton.MinimumSize = new Size(80, 0);
			okButton.DialogResult = DialogResult.OK;
			this.Controls.Add(okButton);
			this.AcceptButton = okButton;
			// With only one button, Esc also goes through okButton and answers OK. A cancel button
			// replaces this below.
			this.CancelButton = okButton;

			if (theWC.CancelButtonTitle != null) {
				cancelButton = new Button();
				cancelButton.Text = theWC.CancelButtonTitle;
				cancelButton.AutoSize = true;
				cancelButton.MinimumSize = new Size(80, 0);
				cancelButton.DialogResult = DialogResult.Cancel;
				this.Controls.Add(cancelButton);
				this.CancelButton = cancelButton;
			}

			// The window is just tall enough for the content unless a taller height was requested.
			// For example, an informative label ending at 60 and a 23-pixel button give buttonTop
			// 72 and height 107. A requested height of 200 moves buttonTop to 200 - 23 - 12 = 165,
			// pinning the buttons to the bottom.
			int buttonTop = informativeLabel.Bottom + MARGIN;
			int height = buttonTop + okButton.Height + MARGIN;
			if (theWC.Size.HasValue && theWC.Size.Value.Height > height) {
				height = theWC.Size.Value.Height;
				buttonTop = height - okButton.Height - MARGIN;
			}
			this.ClientSize = new Size(width, height);
			// OK is right-aligned against the right margin.
			okButton.Location = new Point(width - MARGIN - okButton.Width, buttonTop);
			if (cancelButton != null) {
				// The default button sits on the right, the other one to its left.
				cancelButton.Location = new Point(okButton.Left - MARGIN / 2 - cancelButton.Width, buttonTop);
			}
		}
	}
}
