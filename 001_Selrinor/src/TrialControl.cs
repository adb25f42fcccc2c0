/*
 * Shows a banner control with the trial's days remaining and a Buy Now button. The text is
 * computed from the license JSON held by MainWindowController and recomputed each time that
 * controller raises its license-changed event. A license without an expirationTime shows the plain
 * trial label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// The trial banner at the bottom of the main window: the days left in the trial (from the
	/// agent's license) and a Buy Now button that leads to MainWindowController.BuyNow.
	/// </summary>
	public class TrialControl : UserControl
	{
		private MainWindowController _mwc;

		public TrialControl(MainWindowController theMWC) {
			_mwc = theMWC;
			InitializeComponent();
			ShowLicense();
			// Subscribing after the first ShowLicense call keeps the label current when the
			// license changes later.
			_mwc.ArqLicenseJSONChanged += delegate (object a, EventArgs b) { ShowLicense(); };
			this.buyNowButton.Click += delegate (object a, EventArgs b) { _mwc.BuyNow(); };
		}

		private void ShowLicense() {
			JObject licenseJSON = _mwc.ArqLicenseJSON;
			double? expirationTime = licenseJSON != null ? JObjects.DoubleValueOrNull(licenseJSON, "expirationTime") : null;
			if (!expirationTime.HasValue) {
				this.messageLabel.Text = "Free trial";
				return;
			}
			// Integer division truncates toward zero. For example, 1.5 days left shows 1, and half
			// a day past expiry gives 0. The expired message appears only after a full day has
			// passed.
			long daysRemaining = ((long)expirationTime.Value - (long)Dates.TimeIntervalSince1970(DateTime.UtcNow)) / 86400;
			// Only exactly one day takes the singular "day".
			this.messageLabel.Text = daysRemaining < 0 ? "Your free trial has expired." : "Free trial: " + daysRemaining + " day" + (daysRemaining == 1 ? "" : "s") + " remaining";
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.messageLabel = new Label { Location = new Point(10, 11), Size = new Size(400, 17) };
			this.buyNowButton = new Button { Text = "Buy Now", Size = new Size(90, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right };
			this.SuspendLayout();
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.buyNowButton);
			this.Name = "TrialControl";
			this.Size = new Size(600, 38);
			this.buyNowButton.Location = new Point(this.Width - this.buyNowButton.Width - 10, 7);
			this.BackColor = SystemColors.Info;
			this.ResumeLayout(false);
		}

		#endregion

		private Label messageLabel;
		private Button buyNowButton;
	}
}
