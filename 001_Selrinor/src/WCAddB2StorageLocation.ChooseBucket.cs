/*
 * Keeps a B2 bucket chooser and its AddB2StorageLocationWindowController in step: control edits
 * set the controller's bucket name, selected index and UseExistingBucket, and the controller's
 * change event resets both radio buttons. The buttons forward to ChooseB2BucketOK and
 * ChooseB2BucketCancel.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
    public partial class ChooseB2BucketForm : ArqForm
	{
		// Constructor

		public ChooseB2BucketForm(AddB2StorageLocationWindowController theWC) {
			this.InitializeComponent(); // Must be first

			// Initial values are assigned before the handlers are hooked up, so they trigger no
			// controller updates.
			this.bucketNameTextBox.Text = theWC.B2BucketName;
			this.createBucketRadioButton.Checked = true;
			this.useExistingBucketRadioButton.Checked = false;

			this.createBucketRadioButton.CheckedChanged += delegate (object sender, EventArgs e) {
				theWC.UseExistingBucket = !this.createBucketRadioButton.Checked;
			};
			this.bucketNameTextBox.TextChanged += delegate (object sender, EventArgs e) {
				theWC.B2BucketName = this.bucketNameTextBox.Text;
			};
			this.useExistingBucketRadioButton.CheckedChanged += delegate (object sender, EventArgs e) {
				theWC.UseExistingBucket = this.useExistingBucketRadioButton.Checked;
			};
			foreach (string name in theWC.ExistingB2BucketNames) {
				this.bucketNamesComboBox.Items.Add(name);
			}
			// An empty bucket list disables the use-existing radio button and the combo box,
			// leaving only the create path.
			if (theWC.ExistingB2BucketNames.Count == 0) {
				this.useExistingBucketRadioButton.Enabled = false;
				this.bucketNamesComboBox.Enabled = false;
			} else {
				// SelectedIndex is set before its handler is added, so the initial selection does
				// not force use-existing.
				this.bucketNamesComboBox.SelectedIndex = theWC.SelectedBucketNameIndex;
				this.bucketNamesComboBox.SelectedIndexChanged += delegate (object sender, EventArgs e) {
					theWC.SelectedBucketNameIndex = this.bucketNamesComboBox.SelectedIndex;
					this.useExistingBucketRadioButton.Checked = true;
				};
			}
			// Keeps the radio buttons in sync when UseExistingBucket is changed by the controller
			// or the other radio button.
			theWC.UseExistingBucketChanged += delegate (object sender, EventArgs e) {
				this.createBucketRadioButton.Checked = !theWC.UseExistingBucket;
				this.useExistingBucketRadioButton.Checked = theWC.UseExistingBucket;
			};
			this.okButton.Click += delegate (object sender, EventArgs e) { theWC.ChooseB2BucketOK(); };
			this.cancelButton.Click += delegate (object sender, EventArgs e) { theWC.ChooseB2BucketCancel(); };
		}
	}
}
