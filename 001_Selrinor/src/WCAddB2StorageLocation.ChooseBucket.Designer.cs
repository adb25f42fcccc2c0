namespace Selrinor
{
	partial class ChooseB2BucketForm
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
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.bucketNameTextBox = new System.Windows.Forms.TextBox();
			this.bucketNamesComboBox = new System.Windows.Forms.ComboBox();
			this.createBucketRadioButton = new System.Windows.Forms.RadioButton();
			this.useExistingBucketRadioButton = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point(268, 95);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(153, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "Add Storage Location";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Location = new System.Drawing.Point(428, 95);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(87, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// bucketNameTextBox
			// 
			this.bucketNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.bucketNameTextBox.Location = new System.Drawing.Point(162, 14);
			this.bucketNameTextBox.Name = "bucketNameTextBox";
			this.bucketNameTextBox.Size = new System.Drawing.Size(350, 23);
			this.bucketNameTextBox.TabIndex = 3;
			// 
			// bucketNamesComboBox
			// 
			this.bucketNamesComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.bucketNamesComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.bucketNamesComboBox.FormattingEnabled = true;
			this.bucketNamesComboBox.Location = new System.Drawing.Point(162, 44);
			this.bucketNamesComboBox.Name = "bucketNamesComboBox";
			this.bucketNamesComboBox.Size = new System.Drawing.Size(350, 23);
			this.bucketNamesComboBox.TabIndex = 4;
			// 
			// createBucketRadioButton
			// 
			this.createBucketRadioButton.AutoSize = true;
			this.createBucketRadioButton.Location = new System.Drawing.Point(14, 15);
			this.createBucketRadioButton.Name = "createBucketRadioButton";
			this.createBucketRadioButton.Size = new System.Drawing.Size(110, 19);
			this.createBucketRadioButton.TabIndex = 5;
			this.createBucketRadioButton.TabStop = true;
			this.createBucketRadioButton.Text = "Create a bucket:";
			this.createBucketRadioButton.UseVisualStyleBackColor = true;
			// 
			// useExistingBucketRadioButton
			// 
			this.useExistingBucketRadioButton.AutoSize = true;
			this.useExistingBucketRadioButton.Location = new System.Drawing.Point(14, 45);
			this.useExistingBucketRadioButton.Name = "useExistingBucketRadioButton";
			this.useExistingBucketRadioButton.Size = new System.Drawing.Size(130, 19);
			this.useExistingBucketRadioButton.TabIndex = 6;
			this.useExistingBucketRadioButton.TabStop = true;
			this.useExistingBucketRadioButton.Text = "Use existing bucket:";
			this.useExistingBucketRadioButton.UseVisualStyleBackColor = true;
			// 
			// ChooseB2BucketForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(527, 135);
			this.ControlBox = false;
			this.Controls.Add(this.useExistingBucketRadioButton);
			this.Controls.Add(this.createBucketRadioButton);
			this.Controls.Add(this.bucketNamesComboBox);
			this.Controls.Add(this.bucketNameTextBox);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Name = "ChooseB2BucketForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Choose B2 Bucket";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.TextBox bucketNameTextBox;
		private System.Windows.Forms.ComboBox bucketNamesComboBox;
		private System.Windows.Forms.RadioButton createBucketRadioButton;
		private System.Windows.Forms.RadioButton useExistingBucketRadioButton;
	}
}
