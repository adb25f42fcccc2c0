/*
 * Binds a bucket chooser form to an AddFilebaseStorageLocationWindowController in both directions:
 * the radio buttons, name text box and combo box write into the controller, and the controller's
 * UseExistingBucketChanged event writes back to the radio buttons. Continue and Cancel simply
 * forward to the controller's ChooseFilebaseBucketOK and ChooseFilebaseBucketCancel.
 */
using System;


namespace Selrinor
{
	public partial class ChooseFilebaseBucketForm : System.Windows.Forms.Form
	{
		// Constructor

		public ChooseFilebaseBucketForm(AddFilebaseStorageLocationWindowController theWC) {
			this.InitializeComponent(); // Must be first

			// Defaults are set before any handler is attached, so they do not write back into the
			// controller.
			this.bucketNameTextBox.Text = theWC.FilebaseBucketName;
			this.createBucketRadioButton.Checked = true;
			this.useExistingBucketRadioButton.Checked = false;

			this.createBucketRadioButton.CheckedChanged += delegate (object sender, EventArgs e) {
				theWC.UseExistingBucket = !this.createBucketRadioButton.Checked;
			};
			this.bucketNameTextBox.TextChanged += delegate (object sender, EventArgs e) {
				theWC.FilebaseBucketName = this.bucketNameTextBox.Text;
			};
			this.useExistingBucketRadioButton.CheckedChanged += delegate (object sender, EventArgs e) {
				theWC.UseExistingBucket = this.useExistingBucketRadioButton.Checked;
			};
			foreach (string name in theWC.ExistingFilebaseBucketNames) {
				this.bucketNamesComboBox.Items.Add(name);
			}
			// With no existing buckets the use-existing option is disabled and no selection is
			// made.
			if (theWC.ExistingFilebaseBucketNames.Count == 0) {
				this.useExistingBucketRadioButton.Enabled = false;
				this.bucketNamesComboBox.Enabled = false;
			} else {
				this.bucketNamesComboBox.SelectedIndex = theWC.SelectedBucketNameIndex;
				// Picking a bucket switches to use-existing through the radio button, whose
				// handler updates the controller.
				this.bucketNamesComboBox.SelectedIndexChanged += delegate (object sender, EventArgs e) {
					theWC.SelectedBucketNameIndex = this.bucketNamesComboBox.SelectedIndex;
					this.useExistingBucketRadioButton.Checked = true;
				};
			}
			theWC.UseExistingBucketChanged += delegate (object sender, EventArgs e) {
				this.createBucketRadioButton.Checked = !theWC.UseExistingBucket;
				this.useExistingBucketRadioButton.Checked = theWC.UseExistingBucket;
			};
			this.okButton.Click += delegate (object sender, EventArgs e) { theWC.ChooseFilebaseBucketOK(); };
			this.cancelButton.Click += delegate (object sender, EventArgs e) { theWC.ChooseFilebaseBucketCancel(); };
		}
	}
}
