namespace Selrinor
{
	partial class ChooseFilebaseBucketForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing) {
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
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.bucketNamesComboBox = new System.Windows.Forms.ComboBox();
			this.useExistingBucketRadioButton = new System.Windows.Forms.RadioButton();
			this.bucketNameTextBox = new System.Windows.Forms.TextBox();
			this.createBucketRadioButton = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Location = new System.Drawing.Point(382, 74);
			this.cancelButton.Margin = new System.Windows.Forms.Padding(2);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(79, 23);
			this.cancelButton.TabIndex = 15;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point(298, 74);
			this.okButton.Margin = new System.Windows.Forms.Padding(2);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(79, 23);
			this.okButton.TabIndex = 14;
			this.okButton.Text = "Continue";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// bucketNamesComboBox
			// 
			this.bucketNamesComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.bucketNamesComboBox.FormattingEnabled = true;
			this.bucketNamesComboBox.Location = new System.Drawing.Point(134, 34);
			this.bucketNamesComboBox.Margin = new System.Windows.Forms.Padding(2);
			this.bucketNamesComboBox.Name = "bucketNamesComboBox";
			this.bucketNamesComboBox.Size = new System.Drawing.Size(327, 21);
			this.bucketNamesComboBox.TabIndex = 12;
			// 
			// useExistingBucketRadioButton
			// 
			this.useExistingBucketRadioButton.AutoSize = true;
			this.useExistingBucketRadioButton.Location = new System.Drawing.Point(12, 35);
			this.useExistingBucketRadioButton.Margin = new System.Windows.Forms.Padding(2);
			this.useExistingBucketRadioButton.Name = "useExistingBucketRadioButton";
			this.useExistingBucketRadioButton.Size = new System.Drawing.Size(118, 17);
			this.useExistingBucketRadioButton.TabIndex = 11;
			this.useExistingBucketRadioButton.TabStop = true;
			this.useExistingBucketRadioButton.Text = "Use existing bucket";
			this.useExistingBucketRadioButton.UseVisualStyleBackColor = true;
			// 
			// bucketNameTextBox
			// 
			this.bucketNameTextBox.Location = new System.Drawing.Point(134, 10);
			this.bucketNameTextBox.Margin = new System.Windows.Forms.Padding(2);
			this.bucketNameTextBox.Name = "bucketNameTextBox";
			this.bucketNameTextBox.Size = new System.Drawing.Size(326, 20);
			this.bucketNameTextBox.TabIndex = 9;
			// 
			// createBucketRadioButton
			// 
			this.createBucketRadioButton.AutoSize = true;
			this.createBucketRadioButton.Location = new System.Drawing.Point(11, 11);
			this.createBucketRadioButton.Margin = new System.Windows.Forms.Padding(2);
			this.createBucketRadioButton.Name = "createBucketRadioButton";
			this.createBucketRadioButton.Size = new System.Drawing.Size(101, 17);
			this.createBucketRadioButton.TabIndex = 8;
			this.createBucketRadioButton.TabStop = true;
			this.createBucketRadioButton.Text = "Create a bucket";
			this.createBucketRadioButton.UseVisualStyleBackColor = true;
			// 
			// ChooseFilebaseBucketForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(472, 109);
			this.ControlBox = false;
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.bucketNamesComboBox);
			this.Controls.Add(this.useExistingBucketRadioButton);
			this.Controls.Add(this.bucketNameTextBox);
			this.Controls.Add(this.createBucketRadioButton);
			this.MaximumSize = new System.Drawing.Size(488, 200);
			this.MinimumSize = new System.Drawing.Size(488, 148);
			this.Name = "ChooseFilebaseBucketForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Choose Filebase Bucket";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.ComboBox bucketNamesComboBox;
		private System.Windows.Forms.RadioButton useExistingBucketRadioButton;
		private System.Windows.Forms.TextBox bucketNameTextBox;
		private System.Windows.Forms.RadioButton createBucketRadioButton;
	}
}
