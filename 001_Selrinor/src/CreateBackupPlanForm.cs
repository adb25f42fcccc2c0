/*
 * A dialog for choosing a storage location and a region, which keeps no selection state of its own
 * and mirrors everything through the CreateBackupPlanWindowController passed to its constructor.
 * The constructor fills both combo boxes from the controller and pushes the user's picks back into
 * the controller's index properties. It also subscribes to the controller's change events, so the
 * controller can rebuild or reselect the location list and show or hide the region controls.
 * Button clicks and the Shown event are forwarded to controller methods, which decide what happens
 * next.
 */
using System;
using System.Windows.Forms;

namespace Selrinor
{
    public class CreateBackupPlanForm : ArqForm
    {
        /// <summary>
        /// InitializeComponent must run first because every later statement reads or wires a
        /// control it creates.
        /// </summary>
        public CreateBackupPlanForm(CreateBackupPlanWindowController theWC)
        {
            InitializeComponent();
            foreach (StorageLocation sl in theWC.StorageLocations)
            {
                this.storageLocationsComboBox.Items.Add(sl.ToString());
            }
            // This handler is attached before the initial selection is set, so the assignment
            // below writes the same index back to the controller; the controller's setter ignores
            // unchanged values, so that round trip does nothing more.
            this.storageLocationsComboBox.SelectedIndexChanged += delegate (object a, EventArgs b) {
                theWC.SelectedStorageLocationIndex = this.storageLocationsComboBox.SelectedIndex;
            };
            // Setting SelectedIndex on an empty ComboBox throws ArgumentOutOfRangeException, so
            // the initial selection is applied only when at least one location was added.
            if (this.storageLocationsComboBox.Items.Count > 0) {
                this.storageLocationsComboBox.SelectedIndex = theWC.SelectedStorageLocationIndex;
            }

            foreach (string d in theWC.ArqPremiumRegionDescriptions) {
                this.regionsComboBox.Items.Add(d);
            }
            // The region selection is applied before its handler is attached, so this initial
            // assignment is not pushed back to the controller.
            this.regionsComboBox.SelectedIndex = theWC.SelectedArqPremiumRegionIndex;
            this.regionsComboBox.SelectedIndexChanged += delegate (object sender, EventArgs e) {
                theWC.SelectedArqPremiumRegionIndex = this.regionsComboBox.SelectedIndex;
            };

            // The controller's StorageLocations setter raises this event. Items.Clear drops the
            // current selection, so the index is reapplied after the list is rebuilt.
            theWC.StorageLocationsChanged += delegate (object a, EventArgs b) {
                this.storageLocationsComboBox.Items.Clear();
                foreach (StorageLocation sl in theWC.StorageLocations) {
                    this.storageLocationsComboBox.Items.Add(sl.ToString());
                }
                this.storageLocationsComboBox.SelectedIndex = theWC.SelectedStorageLocationIndex;
            };
            theWC.SelectedStorageLocationIndexChanged += delegate (object a, EventArgs b) {
                this.storageLocationsComboBox.SelectedIndex = theWC.SelectedStorageLocationIndex;
            };
            // Both the label and the combo box follow HideRegions, and this runs only when the
            // controller's value actually changes.
            theWC.HideRegionsChanged += delegate (object sender, EventArgs e) {
                this.regionsLabel.Visible = !theWC.HideRegions;
                this.regionsComboBox.Visible = !theWC.HideRegions;
            };

            this.addStorageButton.Click += delegate (object a, EventArgs b) {
                theWC.AddStorageLocation();
            };
            this.okButton.Click += delegate (object a, EventArgs b) {
                theWC.ChooseStorageLocationContinue();
            };
            this.cancelButton.Click += delegate (object a, EventArgs b) {
                theWC.Cancel();
            };
            // Running FormShown only once the form is on screen lets the controller open its
            // add-location dialog over a visible parent when no locations exist.
            this.Shown += delegate (object a, EventArgs b) { theWC.FormShown(); };
        }

        /// <summary>
        /// Disposes the designer's component container when it was created, then lets the base form
        /// release its own resources.
        /// </summary>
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
            this.label1 = new System.Windows.Forms.Label();
            this.storageLocationsComboBox = new System.Windows.Forms.ComboBox();
            this.regionsComboBox = new System.Windows.Forms.ComboBox();
            this.regionsLabel = new System.Windows.Forms.Label();
            this.addStorageButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 8);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(224, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "Where should Arq store the backup data?";
            // 
            // storageLocationsComboBox
            // 
            this.storageLocationsComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.storageLocationsComboBox.FormattingEnabled = true;
            this.storageLocationsComboBox.Location = new System.Drawing.Point(11, 28);
            this.storageLocationsComboBox.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.storageLocationsComboBox.Name = "storageLocationsComboBox";
            this.storageLocationsComboBox.Size = new System.Drawing.Size(394, 23);
            this.storageLocationsComboBox.TabIndex = 1;
            // 
            // regionsComboBox
            // 
            this.regionsComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.regionsComboBox.FormattingEnabled = true;
            this.regionsComboBox.Location = new System.Drawing.Point(66, 55);
            this.regionsComboBox.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.regionsComboBox.Name = "regionsComboBox";
            this.regionsComboBox.Size = new System.Drawing.Size(339, 23);
            this.regionsComboBox.TabIndex = 2;
            // 
            // regionsLabel
            // 
            this.regionsLabel.AutoSize = true;
            this.regionsLabel.Location = new System.Drawing.Point(11, 58);
            this.regionsLabel.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.regionsLabel.Name = "regionsLabel";
            this.regionsLabel.Size = new System.Drawing.Size(44, 15);
            this.regionsLabel.TabIndex = 3;
            this.regionsLabel.Text = "Region";
            // 
            // addStorageButton
            // 
            this.addStorageButton.Location = new System.Drawing.Point(11, 109);
            this.addStorageButton.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.addStorageButton.Name = "addStorageButton";
            this.addStorageButton.Size = new System.Drawing.Size(156, 23);
            this.addStorageButton.TabIndex = 4;
            this.addStorageButton.Text = "Add Storage Location...";
            this.addStorageButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(261, 109);
            this.okButton.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(73, 23);
            this.okButton.TabIndex = 5;
            this.okButton.Text = "Continue";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(338, 109);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(65, 23);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // CreateBackupPlanForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(416, 148);
            this.ControlBox = false;
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.addStorageButton);
            this.Controls.Add(this.regionsLabel);
            this.Controls.Add(this.regionsComboBox);
            this.Controls.Add(this.storageLocationsComboBox);
            this.Controls.Add(this.label1);
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.MaximumSize = new System.Drawing.Size(432, 187);
            this.MinimumSize = new System.Drawing.Size(432, 187);
            this.Name = "CreateBackupPlanForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Create Backup Plan";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox storageLocationsComboBox;
        private System.Windows.Forms.ComboBox regionsComboBox;
        private System.Windows.Forms.Label regionsLabel;
        private System.Windows.Forms.Button addStorageButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
