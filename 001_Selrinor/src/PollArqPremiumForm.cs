/*
 * Small modal window with a spinning indicator, a waiting message and a Cancel button; Cancel asks
 * the owning controller to stop polling and close the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Resources = Arq.Properties.Resources;
using log4net;

namespace Selrinor
{
	public class PollArqPremiumForm : Form
	{
		public PollArqPremiumForm (PollArqPremiumWindowController theWC)
		{
			this.InitializeComponent();
				
			// The controller closes the form; the form itself only forwards the click.
			this.cancelButton.Click += delegate(object sender, EventArgs e) {
				theWC.HideModalDialog();
			};
		}

		protected override void Dispose (bool disposing)
		{
			// InitializeComponent never creates components, so it stays null here and only the
			// base disposal runs.
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.loadingCircle = new MRG.Controls.UI.LoadingCircle();
			this.messageLabel = new System.Windows.Forms.Label();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// loadingCircle
			// 
			this.loadingCircle.Active = true;
			this.loadingCircle.Color = System.Drawing.Color.DarkGray;
			this.loadingCircle.InnerCircleRadius = 5;
			this.loadingCircle.Location = new System.Drawing.Point(11, 11);
			this.loadingCircle.Margin = new System.Windows.Forms.Padding(2);
			this.loadingCircle.Name = "loadingCircle";
			this.loadingCircle.NumberSpoke = 12;
			this.loadingCircle.OuterCircleRadius = 11;
			this.loadingCircle.RotationSpeed = 100;
			this.loadingCircle.Size = new System.Drawing.Size(44, 32);
			this.loadingCircle.SpokeThickness = 2;
			this.loadingCircle.StylePreset = MRG.Controls.UI.LoadingCircle.StylePresets.MacOSX;
			this.loadingCircle.TabIndex = 2;
			this.loadingCircle.Text = "loadingCircle1";
			// 
			// messageLabel
			// 
			this.messageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.messageLabel.AutoEllipsis = true;
			this.messageLabel.Location = new System.Drawing.Point(61, 19);
			this.messageLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(160, 20);
			this.messageLabel.TabIndex = 3;
			this.messageLabel.Text = "Waiting for license update";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.cancelButton.Location = new System.Drawing.Point(140, 51);
			this.cancelButton.Margin = new System.Windows.Forms.Padding(2);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(81, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// PollArqPremiumForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(234, 85);
			this.ControlBox = false;
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.loadingCircle);
			this.Name = "PollArqPremiumForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Arq Premium";
			this.ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.Label messageLabel;
		private System.ComponentModel.IContainer components = null;
		private MRG.Controls.UI.LoadingCircle loadingCircle;
		private System.Windows.Forms.Button cancelButton;
	}
}
