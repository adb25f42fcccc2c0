/*
 * Binds the Wasabi bucket page to AddWasabiStorageLocationWindowController in both directions.
 * Radio buttons, bucket name, existing-bucket choice and region each write to the controller as
 * they change, and the controller's UseExistingBucketChanged event sets the radios back. Each
 * initial selection is applied before its change handler is attached, so setting up the page
 * writes nothing back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Second Wasabi page, the same as the B2 and Filebase bucket choosers plus the region for a
	/// new bucket.
	/// </summary>
	public class ChooseWasabiBucketForm : ArqForm
	{
		public ChooseWasabiBucketForm(AddWasabiStorageLocationWindowController theWC) {
			this.InitializeComponent(); // Must be first

			this.bucketNameTextBox.Text = theWC.WasabiBucketName;
			// Starts in create mode, matching the controller, which sets UseExistingBucket false
			// before showing this form.
			this.createBucketRadioButton.Checked = true;
			this.useExistingBucketRadioButton.Checked = false;

			// Both radios raise CheckedChanged when one is toggled, and both handlers write the
			// same value, so the order of the two events does not matter.
			this.createBucketRadioButton.CheckedChanged += delegate (object sender, EventArgs e) {
				theWC.UseExistingBucket = !this.createBucketRadioButton.Checked;
			};
			this.bucketNameTextBox.TextChanged += delegate (object sender, EventArgs e) {
				theWC.WasabiBucketName = this.bucketNameTextBox.Text;
			};
			this.useExistingBucketRadioButton.CheckedChanged += delegate (object sender, EventArgs e) {
				theWC.UseExistingBucket = this.useExistingBucketRadioButton.Checked;
			};
			foreach (string name in theWC.ExistingWasabiBucketNames) {
				this.bucketNamesComboBox.Items.Add(name);
			}
			// When existing buckets cannot be used, the name list stays disabled with no selection
			// and no change handler.
			if (!theWC.EnableUseExistingBucket) {
				this.useExistingBucketRadioButton.Enabled = false;
				this.bucketNamesComboBox.Enabled = false;
			} else {
				// Set before the handler below is attached, so the initial selection does not
				// switch the page to the existing-bucket radio.
				this.bucketNamesComboBox.SelectedIndex = theWC.SelectedBucketNameIndex;
				this.bucketNamesComboBox.SelectedIndexChanged += delegate (object sender, EventArgs e) {
					theWC.SelectedBucketNameIndex = this.bucketNamesComboBox.SelectedIndex;
					// Picking a bucket name also selects "Use existing bucket", which updates the
					// controller through that radio's handler.
					this.useExistingBucketRadioButton.Checked = true;
				};
			}
			foreach (string name in theWC.RegionDisplayNames) {
				this.regionsComboBox.Items.Add(name);
			}
			// SelectedRegionNameIndex is applied only when there are regions to select from.
			if (this.regionsComboBox.Items.Count > 0) {
				this.regionsComboBox.SelectedIndex = theWC.SelectedRegionNameIndex;
			}
			this.regionsComboBox.SelectedIndexChanged += delegate (object sender, EventArgs e) {
				theWC.SelectedRegionNameIndex = this.regionsComboBox.SelectedIndex;
			};
			// The controller's value is copied onto the radios, whose CheckedChanged handlers then
			// write the same value back.
			theWC.UseExistingBucketChanged += delegate (object sender, EventArgs e) {
				this.createBucketRadioButton.Checked = !theWC.UseExistingBucket;
				this.useExistingBucketRadioButton.Checked = theWC.UseExistingBucket;
			};
			this.okButton.Click += delegate (object sender, EventArgs e) { theWC.ChooseWasabiBucketOK(); };
			this.cancelButton.Click += delegate (object sender, EventArgs e) { theWC.ChooseWasabiBucketCancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.createBucketRadioButton = new RadioButton { Text = "Create a bucket:", Location = new Point(14, 15), AutoSize = true, TabIndex = 0 };
			this.bucketNameTextBox = new TextBox { Location = new Point(162, 14), Size = new Size(350, 23), TabIndex = 1 };
			this.regionsLabel = new Label { Text = "Region:", Location = new Point(32, 47), AutoSize = true };
			this.regionsComboBox = new ComboBox { Location = new Point(162, 44), Size = new Size(350, 23), DropDownStyle = ComboBoxStyle.DropDownList, TabIndex = 2 };
			this.useExistingBucketRadioButton = new RadioButton { Text = "Use existing bucket:", Location = new Point(14, 77), AutoSize = true, TabIndex = 3 };
			this.bucketNamesComboBox = new ComboBox { Location = new Point(162, 76), Size = new Size(350, 23), DropDownStyle = ComboBoxStyle.DropDownList, TabIndex = 4 };
			this.okButton = new Button { Text = "Add Storage Location", Location = new Point(268, 115), Size = new Size(153, 23), TabIndex = 5 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(428, 115), Size = new Size(87, 23), TabIndex = 6 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.createBucketRadioButton, this.bucketNameTextBox, this.regionsLabel, this.regionsComboBox, this.useExistingBucketRadioButton, this.bucketNamesComboBox, this.okButton, this.cancelButton });
			this.ClientSize = new Size(527, 152);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "ChooseWasabiBucketForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Choose Wasabi Bucket";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private RadioButton createBucketRadioButton;
		private TextBox bucketNameTextBox;
		private Label regionsLabel;
		private ComboBox regionsComboBox;
		private RadioButton useExistingBucketRadioButton;
		private ComboBox bucketNamesComboBox;
		private Button okButton;
		private Button cancelButton;
	}
}
