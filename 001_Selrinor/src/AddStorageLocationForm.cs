/*
 * Builds the dialog where the user picks a storage provider for a new location and connects each
 * control to an AddStorageLocationWindowController. Each radio button writes its ProviderType into
 * the controller's SelectedProviderType. The Continue button's enabled state follows the
 * controller's OKEnabled through its change event. Continue and Cancel call the controller's OK
 * and Cancel, and the form keeps no state of its own beyond its controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor {
    public class AddStorageLocationForm : ArqForm {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent must run first, because the handlers below attach to the controls it
        /// creates.
        /// </summary>
        public AddStorageLocationForm(AddStorageLocationWindowController theWC) {
            InitializeComponent();

            // These handlers do not read Checked. CheckedChanged fires on unchecking as well as
            // checking, so switching buttons runs the handlers of both the old and the new button.
            this.awsRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.S3;
            });
            this.b2RadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.B2;
            });
            this.dropboxRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.DROPBOX;
            });
            this.filebaseRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.FILEBASE;
            });
            this.megaS4RadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.MEGAS4;
            });
            this.storjRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.STORJ;
            });
            this.gcsRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.GOOGLE_CLOUD_STORAGE;
            });
            this.googleDriveRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.GOOGLE_DRIVE;
            });
            this.oneDriveRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.ONE_DRIVE;
            });
            this.sharePointRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.SHARE_POINT;
            });
            this.pCloudRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.PCLOUD;
            });
            this.sftpRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.SFTP;
            });
            this.wasabiRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.WASABI;
            });
            this.folderRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.FOLDER;
            });
            this.s3CompatibleRadioButton.CheckedChanged += new System.EventHandler((Object a, EventArgs b) => {
                theWC.SelectedProviderType = ProviderType.S3_COMPATIBLE;
            });

            // Set once now and again on every OKEnabledChanged, so the button matches the
            // controller even before any change event fires.
            this.okButton.Enabled = theWC.OKEnabled;
            theWC.OKEnabledChanged += new System.EventHandler((Object a, EventArgs b) => {
                this.okButton.Enabled = theWC.OKEnabled;
            });
            // Continue has no DialogResult, so clicking it does not close a modal form by itself;
            // what happens next is up to the controller's OK.
            this.okButton.Click += new System.EventHandler((Object a, EventArgs b) => {
                theWC.OK();
            });
            // Cancel also has DialogResult.Cancel and is the form's CancelButton, so Escape
            // triggers it. With ControlBox off there is no title-bar close box, which leaves
            // Cancel and Continue as the buttons that end the dialog.
            this.cancelButton.Click += new System.EventHandler((Object a, EventArgs b) => {
                theWC.Cancel();
            });
        }

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // Releases components only when disposing and it is non-null, then lets the base form
            // clean up.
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
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.awsRadioButton = new System.Windows.Forms.RadioButton();
            this.b2RadioButton = new System.Windows.Forms.RadioButton();
            this.googleDriveRadioButton = new System.Windows.Forms.RadioButton();
            this.dropboxRadioButton = new System.Windows.Forms.RadioButton();
            this.gcsRadioButton = new System.Windows.Forms.RadioButton();
            this.oneDriveRadioButton = new System.Windows.Forms.RadioButton();
            this.sharePointRadioButton = new System.Windows.Forms.RadioButton();
            this.sftpRadioButton = new System.Windows.Forms.RadioButton();
            this.wasabiRadioButton = new System.Windows.Forms.RadioButton();
            this.folderRadioButton = new System.Windows.Forms.RadioButton();
            this.s3CompatibleRadioButton = new System.Windows.Forms.RadioButton();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.filebaseRadioButton = new System.Windows.Forms.RadioButton();
            this.storjRadioButton = new System.Windows.Forms.RadioButton();
            this.pCloudRadioButton = new System.Windows.Forms.RadioButton();
            this.megaS4RadioButton = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 8);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 15);
            this.label1.TabIndex = 0;
            // 
            // awsRadioButton
            // 
            this.awsRadioButton.AutoSize = true;
            this.awsRadioButton.Location = new System.Drawing.Point(11, 11);
            this.awsRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.awsRadioButton.Name = "awsRadioButton";
            this.awsRadioButton.Size = new System.Drawing.Size(141, 19);
            this.awsRadioButton.TabIndex = 2;
            this.awsRadioButton.TabStop = true;
            this.awsRadioButton.Text = "Amazon Web Services";
            this.awsRadioButton.UseVisualStyleBackColor = true;
            // 
            // b2RadioButton
            // 
            this.b2RadioButton.AutoSize = true;
            this.b2RadioButton.Location = new System.Drawing.Point(11, 34);
            this.b2RadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.b2RadioButton.Name = "b2RadioButton";
            this.b2RadioButton.Size = new System.Drawing.Size(93, 19);
            this.b2RadioButton.TabIndex = 3;
            this.b2RadioButton.TabStop = true;
            this.b2RadioButton.Text = "Backblaze B2";
            this.b2RadioButton.UseVisualStyleBackColor = true;
            // 
            // googleDriveRadioButton
            // 
            this.googleDriveRadioButton.AutoSize = true;
            this.googleDriveRadioButton.Location = new System.Drawing.Point(11, 126);
            this.googleDriveRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.googleDriveRadioButton.Name = "googleDriveRadioButton";
            this.googleDriveRadioButton.Size = new System.Drawing.Size(93, 19);
            this.googleDriveRadioButton.TabIndex = 7;
            this.googleDriveRadioButton.TabStop = true;
            this.googleDriveRadioButton.Text = "Google Drive";
            this.googleDriveRadioButton.UseVisualStyleBackColor = true;
            // 
            // dropboxRadioButton
            // 
            this.dropboxRadioButton.AutoSize = true;
            this.dropboxRadioButton.Location = new System.Drawing.Point(11, 57);
            this.dropboxRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.dropboxRadioButton.Name = "dropboxRadioButton";
            this.dropboxRadioButton.Size = new System.Drawing.Size(70, 19);
            this.dropboxRadioButton.TabIndex = 4;
            this.dropboxRadioButton.TabStop = true;
            this.dropboxRadioButton.Text = "Dropbox";
            this.dropboxRadioButton.UseVisualStyleBackColor = true;
            // 
            // gcsRadioButton
            // 
            this.gcsRadioButton.AutoSize = true;
            this.gcsRadioButton.Location = new System.Drawing.Point(11, 103);
            this.gcsRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.gcsRadioButton.Name = "gcsRadioButton";
            this.gcsRadioButton.Size = new System.Drawing.Size(98, 19);
            this.gcsRadioButton.TabIndex = 5;
            this.gcsRadioButton.TabStop = true;
            this.gcsRadioButton.Text = "Google Cloud";
            this.gcsRadioButton.UseVisualStyleBackColor = true;
            // 
            // oneDriveRadioButton
            // 
            this.oneDriveRadioButton.AutoSize = true;
            this.oneDriveRadioButton.Location = new System.Drawing.Point(11, 172);
            this.oneDriveRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.oneDriveRadioButton.Name = "oneDriveRadioButton";
            this.oneDriveRadioButton.Size = new System.Drawing.Size(74, 19);
            this.oneDriveRadioButton.TabIndex = 8;
            this.oneDriveRadioButton.TabStop = true;
            this.oneDriveRadioButton.Text = "OneDrive";
            this.oneDriveRadioButton.UseVisualStyleBackColor = true;
            // 
            // sharePointRadioButton
            // 
            this.sharePointRadioButton.AutoSize = true;
            this.sharePointRadioButton.Location = new System.Drawing.Point(11, 195);
            this.sharePointRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.sharePointRadioButton.Name = "sharePointRadioButton";
            this.sharePointRadioButton.Size = new System.Drawing.Size(82, 19);
            this.sharePointRadioButton.TabIndex = 9;
            this.sharePointRadioButton.TabStop = true;
            this.sharePointRadioButton.Text = "SharePoint";
            this.sharePointRadioButton.UseVisualStyleBackColor = true;
            // 
            // sftpRadioButton
            // 
            this.sftpRadioButton.AutoSize = true;
            this.sftpRadioButton.Location = new System.Drawing.Point(11, 241);
            this.sftpRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.sftpRadioButton.Name = "sftpRadioButton";
            this.sftpRadioButton.Size = new System.Drawing.Size(51, 19);
            this.sftpRadioButton.TabIndex = 10;
            this.sftpRadioButton.TabStop = true;
            this.sftpRadioButton.Text = "SFTP";
            this.sftpRadioButton.UseVisualStyleBackColor = true;
            // 
            // wasabiRadioButton
            // 
            this.wasabiRadioButton.AutoSize = true;
            this.wasabiRadioButton.Location = new System.Drawing.Point(11, 287);
            this.wasabiRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.wasabiRadioButton.Name = "wasabiRadioButton";
            this.wasabiRadioButton.Size = new System.Drawing.Size(63, 19);
            this.wasabiRadioButton.TabIndex = 11;
            this.wasabiRadioButton.TabStop = true;
            this.wasabiRadioButton.Text = "Wasabi";
            this.wasabiRadioButton.UseVisualStyleBackColor = true;
            // 
            // folderRadioButton
            // 
            this.folderRadioButton.AutoSize = true;
            this.folderRadioButton.Location = new System.Drawing.Point(11, 310);
            this.folderRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.folderRadioButton.Name = "folderRadioButton";
            this.folderRadioButton.Size = new System.Drawing.Size(188, 19);
            this.folderRadioButton.TabIndex = 12;
            this.folderRadioButton.TabStop = true;
            this.folderRadioButton.Text = "Attached disk or network share";
            this.folderRadioButton.UseVisualStyleBackColor = true;
            // 
            // s3CompatibleRadioButton
            // 
            this.s3CompatibleRadioButton.AutoSize = true;
            this.s3CompatibleRadioButton.Location = new System.Drawing.Point(11, 333);
            this.s3CompatibleRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.s3CompatibleRadioButton.Name = "s3CompatibleRadioButton";
            this.s3CompatibleRadioButton.Size = new System.Drawing.Size(139, 19);
            this.s3CompatibleRadioButton.TabIndex = 13;
            this.s3CompatibleRadioButton.TabStop = true;
            this.s3CompatibleRadioButton.Text = "S3-Compatible Server";
            this.s3CompatibleRadioButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(109, 362);
            this.okButton.Margin = new System.Windows.Forms.Padding(2);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(73, 23);
            this.okButton.TabIndex = 13;
            this.okButton.Text = "Continue";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(186, 362);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(2);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(65, 23);
            this.cancelButton.TabIndex = 14;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // filebaseRadioButton
            // 
            this.filebaseRadioButton.AutoSize = true;
            this.filebaseRadioButton.Location = new System.Drawing.Point(11, 80);
            this.filebaseRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.filebaseRadioButton.Name = "filebaseRadioButton";
            this.filebaseRadioButton.Size = new System.Drawing.Size(67, 19);
            this.filebaseRadioButton.TabIndex = 15;
            this.filebaseRadioButton.TabStop = true;
            this.filebaseRadioButton.Text = "Filebase";
            this.filebaseRadioButton.UseVisualStyleBackColor = true;
            // 
            // storjRadioButton
            // 
            this.storjRadioButton.AutoSize = true;
            this.storjRadioButton.Location = new System.Drawing.Point(11, 264);
            this.storjRadioButton.Name = "storjRadioButton";
            this.storjRadioButton.Size = new System.Drawing.Size(49, 19);
            this.storjRadioButton.TabIndex = 16;
            this.storjRadioButton.TabStop = true;
            this.storjRadioButton.Text = "Storj";
            this.storjRadioButton.UseVisualStyleBackColor = true;
            // 
            // pCloudRadioButton
            // 
            this.pCloudRadioButton.AutoSize = true;
            this.pCloudRadioButton.Location = new System.Drawing.Point(11, 218);
            this.pCloudRadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.pCloudRadioButton.Name = "pCloudRadioButton";
            this.pCloudRadioButton.Size = new System.Drawing.Size(64, 19);
            this.pCloudRadioButton.TabIndex = 17;
            this.pCloudRadioButton.TabStop = true;
            this.pCloudRadioButton.Text = "pCloud";
            this.pCloudRadioButton.UseVisualStyleBackColor = true;
            // 
            // megaS4RadioButton
            // 
            this.megaS4RadioButton.AutoSize = true;
            this.megaS4RadioButton.Location = new System.Drawing.Point(11, 149);
            this.megaS4RadioButton.Margin = new System.Windows.Forms.Padding(2);
            this.megaS4RadioButton.Name = "megaS4RadioButton";
            this.megaS4RadioButton.Size = new System.Drawing.Size(70, 19);
            this.megaS4RadioButton.TabIndex = 18;
            this.megaS4RadioButton.TabStop = true;
            this.megaS4RadioButton.Text = "Mega S4";
            this.megaS4RadioButton.UseVisualStyleBackColor = true;
            // 
            // AddStorageLocationForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(262, 396);
            this.ControlBox = false;
            this.Controls.Add(this.megaS4RadioButton);
            this.Controls.Add(this.pCloudRadioButton);
            this.Controls.Add(this.storjRadioButton);
            this.Controls.Add(this.filebaseRadioButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.s3CompatibleRadioButton);
            this.Controls.Add(this.folderRadioButton);
            this.Controls.Add(this.wasabiRadioButton);
            this.Controls.Add(this.sftpRadioButton);
            this.Controls.Add(this.sharePointRadioButton);
            this.Controls.Add(this.oneDriveRadioButton);
            this.Controls.Add(this.gcsRadioButton);
            this.Controls.Add(this.dropboxRadioButton);
            this.Controls.Add(this.googleDriveRadioButton);
            this.Controls.Add(this.b2RadioButton);
            this.Controls.Add(this.awsRadioButton);
            this.Controls.Add(this.label1);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximumSize = new System.Drawing.Size(278, 435);
            this.MinimumSize = new System.Drawing.Size(278, 435);
            this.Name = "AddStorageLocationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add a Storage Location";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// All of these are created and positioned in InitializeComponent. Every radio button is
        /// added directly to the form, so they form one group and only one can be checked at a
        /// time.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton awsRadioButton;
        private System.Windows.Forms.RadioButton b2RadioButton;
        private System.Windows.Forms.RadioButton googleDriveRadioButton;
        private System.Windows.Forms.RadioButton dropboxRadioButton;
        private System.Windows.Forms.RadioButton gcsRadioButton;
        private System.Windows.Forms.RadioButton oneDriveRadioButton;
        private System.Windows.Forms.RadioButton sharePointRadioButton;
        private System.Windows.Forms.RadioButton sftpRadioButton;
        private System.Windows.Forms.RadioButton wasabiRadioButton;
        private System.Windows.Forms.RadioButton folderRadioButton;
        private System.Windows.Forms.RadioButton s3CompatibleRadioButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.RadioButton filebaseRadioButton;
        private System.Windows.Forms.RadioButton storjRadioButton;
        private System.Windows.Forms.RadioButton pCloudRadioButton;
        private RadioButton megaS4RadioButton;
    }
}
