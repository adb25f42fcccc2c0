/*
 * Dialog for the Google authorization step. Its three buttons forward to the controller that
 * created it, and the form keeps no state of its own.
 */
using System;

namespace Selrinor {
	public class AuthorizeGoogleForm : ArqForm {
		private System.ComponentModel.IContainer components;

		public AuthorizeGoogleForm (AuthorizeGoogleWindowController theWC) {
			InitializeComponent();
			// The handlers are attached after InitializeComponent, which creates the buttons they
			// use.
			this.copyURLButton.Click += delegate (object a, EventArgs b) {
				theWC.CopyURLToClipboard ();
			};
			this.openWebBrowserButton.Click += delegate (object a, EventArgs b) {
				theWC.OpenWebBrowser ();
			};
			// cancelButton is also the form's CancelButton, so Escape clicks it too; with
			// ControlBox off, the dialog has no close box.
			this.cancelButton.Click += delegate (object a, EventArgs b) {
				theWC.Cancel ();
			};
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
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
			this.cancelButton = new System.Windows.Forms.Button();
			this.openWebBrowserButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.copyURLButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(393, 59);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(87, 23);
			this.cancelButton.TabIndex = 11;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// openWebBrowserButton
			// 
			this.openWebBrowserButton.Location = new System.Drawing.Point(269, 12);
			this.openWebBrowserButton.Name = "openWebBrowserButton";
			this.openWebBrowserButton.Size = new System.Drawing.Size(130, 23);
			this.openWebBrowserButton.TabIndex = 7;
			this.openWebBrowserButton.Text = "Open Web Browser";
			this.openWebBrowserButton.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(222, 15);
			this.label1.TabIndex = 6;
			this.label1.Text = "Please authenticate in your web browser:";
			// 
			// copyURLButton
			// 
			this.copyURLButton.Location = new System.Drawing.Point(405, 12);
			this.copyURLButton.Name = "copyURLButton";
			this.copyURLButton.Size = new System.Drawing.Size(75, 23);
			this.copyURLButton.TabIndex = 12;
			this.copyURLButton.Text = "Copy URL";
			this.copyURLButton.UseVisualStyleBackColor = true;
			// 
			// AuthorizeGoogleForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(491, 94);
			this.ControlBox = false;
			this.Controls.Add(this.copyURLButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.openWebBrowserButton);
			this.Controls.Add(this.label1);
			this.MaximumSize = new System.Drawing.Size(906, 153);
			this.Name = "AuthorizeGoogleForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Authorize Arq at Google";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		private System.Windows.Forms.Button copyURLButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button openWebBrowserButton;
		private System.Windows.Forms.Label label1;
		#endregion
	}
}
