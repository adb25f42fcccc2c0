/*
 * Binds an all-drives exclusion dialog both ways to an EditAllDrivesWindowController. The
 * excluded-drive list is rebuilt from ExcludedDrives, each entry shown through
 * AddExcludedDriveWindowController.DescriptionForDrive, and its selection is kept in step with
 * SelectedExcludedDriveIndex, which also enables the remove button. The two multi-line text boxes
 * write each edit to WildcardExcludes and RegexExcludes and are refreshed when the controller
 * changes them. The buttons only call AddExcludedDrive, RemoveExcludedDrive, OK and Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Exclusions for an all-drives plan: whole drives, wildcard rules and regex rules (one per
	/// line). The controller holds the values; this form mirrors them.
	/// </summary>
	public class EditAllDrivesForm : ArqForm
	{
		public EditAllDrivesForm(EditAllDrivesWindowController theWC) {
			InitializeComponent();

			// Rebuilds the list box from scratch on every change to the controller's drives.
			Action reloadDrives = delegate () {
				this.excludedDrivesListBox.Items.Clear();
				foreach (var drive in theWC.ExcludedDrives) {
					this.excludedDrivesListBox.Items.Add(AddExcludedDriveWindowController.DescriptionForDrive(drive));
				}
				// An index past the rebuilt list shows no selection instead of failing: after the
				// list drops from 3 to 2 items, index 2 becomes -1.
				this.excludedDrivesListBox.SelectedIndex = theWC.SelectedExcludedDriveIndex < this.excludedDrivesListBox.Items.Count ? theWC.SelectedExcludedDriveIndex : -1;
			};
			reloadDrives();
			theWC.ExcludedDrivesChanged += delegate (object a, EventArgs b) { reloadDrives(); };
			this.excludedDrivesListBox.SelectedIndexChanged += delegate (object a, EventArgs b) {
				theWC.SelectedExcludedDriveIndex = this.excludedDrivesListBox.SelectedIndex;
			};
			// The remove button is usable only while a drive is selected.
			this.removeButton.Enabled = theWC.SelectedExcludedDriveIndex >= 0;
			theWC.SelectedExcludedDriveIndexChanged += delegate (object a, EventArgs b) {
				// Unlike the reload, this sets the index unchecked, so the controller must keep it
				// below the item count or at -1.
				this.excludedDrivesListBox.SelectedIndex = theWC.SelectedExcludedDriveIndex;
				this.removeButton.Enabled = theWC.SelectedExcludedDriveIndex >= 0;
			};

			this.wildcardExcludesTextBox.Text = theWC.WildcardExcludes;
			this.wildcardExcludesTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.WildcardExcludes = this.wildcardExcludesTextBox.Text; };
			theWC.WildcardExcludesChanged += delegate (object a, EventArgs b) {
				// Writes only when the text differs, so an edit coming back from this same box
				// does not reset it.
				if (this.wildcardExcludesTextBox.Text != theWC.WildcardExcludes) { this.wildcardExcludesTextBox.Text = theWC.WildcardExcludes; }
			};
			this.regexExcludesTextBox.Text = theWC.RegexExcludes;
			this.regexExcludesTextBox.TextChanged += delegate (object a, EventArgs b) { theWC.RegexExcludes = this.regexExcludesTextBox.Text; };
			theWC.RegexExcludesChanged += delegate (object a, EventArgs b) {
				if (this.regexExcludesTextBox.Text != theWC.RegexExcludes) { this.regexExcludesTextBox.Text = theWC.RegexExcludes; }
			};

			// The list box changes only through the controller's events, never directly from these
			// buttons.
			this.addButton.Click += delegate (object a, EventArgs b) { theWC.AddExcludedDrive(); };
			this.removeButton.Click += delegate (object a, EventArgs b) { theWC.RemoveExcludedDrive(); };
			this.okButton.Click += delegate (object a, EventArgs b) { theWC.OK(); };
			this.cancelButton.Click += delegate (object a, EventArgs b) { theWC.Cancel(); };
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.excludedDrivesLabel = new Label { Text = "Excluded drives:", Location = new Point(12, 12), AutoSize = true };
			this.excludedDrivesListBox = new ListBox { Location = new Point(12, 32), Size = new Size(420, 80), TabIndex = 0 };
			this.addButton = new Button { Text = "+", Location = new Point(12, 116), Size = new Size(30, 23), TabIndex = 1 };
			this.removeButton = new Button { Text = "-", Location = new Point(46, 116), Size = new Size(30, 23), TabIndex = 2 };
			this.wildcardExcludesLabel = new Label { Text = "Exclude matching files and folders (one per line):", Location = new Point(12, 150), AutoSize = true };
			this.wildcardExcludesTextBox = new TextBox { Location = new Point(12, 170), Size = new Size(420, 80), Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, TabIndex = 3 };
			this.regexExcludesLabel = new Label { Text = "Exclude paths matching regular expressions:", Location = new Point(12, 258), AutoSize = true };
			this.regexExcludesTextBox = new TextBox { Location = new Point(12, 278), Size = new Size(420, 80), Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, TabIndex = 4 };
			this.okButton = new Button { Text = "OK", Location = new Point(276, 370), Size = new Size(75, 23), TabIndex = 5 };
			this.cancelButton = new Button { Text = "Cancel", Location = new Point(357, 370), Size = new Size(75, 23), TabIndex = 6 };
			this.SuspendLayout();
			this.Controls.AddRange(new Control[] { this.excludedDrivesLabel, this.excludedDrivesListBox, this.addButton, this.removeButton, this.wildcardExcludesLabel, this.wildcardExcludesTextBox, this.regexExcludesLabel, this.regexExcludesTextBox, this.okButton, this.cancelButton });
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(444, 405);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "EditAllDrivesForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "All Drives";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private Label excludedDrivesLabel;
		private ListBox excludedDrivesListBox;
		private Button addButton;
		private Button removeButton;
		private Label wildcardExcludesLabel;
		private TextBox wildcardExcludesTextBox;
		private Label regexExcludesLabel;
		private TextBox regexExcludesTextBox;
		private Button okButton;
		private Button cancelButton;
	}
}
