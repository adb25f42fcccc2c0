/*
 * Shows the controller's network volumes in a two-column list of UNC path and user. Each click,
 * double-click and selection change is forwarded to the window controller. Three controller events
 * are subscribed so rows are appended, rewritten or removed in step with the controller's list.
 * Row index and list index are kept equal: rows are added in list order, and each event names the
 * same index the controller changed. Path text is shown with backslashes, although entries store
 * forward slashes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace Selrinor
{
    public class NetworkVolumesForm : ArqForm
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public NetworkVolumesForm(NetworkVolumesWindowController theWC)
        {
            // Required for Windows Form Designer support
            InitializeComponent();

            // Layout is suspended while columns and rows are added, and resumed once at the end.
            this.SuspendLayout();

            // Set control properties
            this.listView.Columns.Add("UNC Path");
            this.listView.Columns.Add("User");
            this.listView.Columns[0].Width = 320;
            this.listView.Columns[1].Width = 220;

            // Populate list box
            foreach (Dictionary<string, object> networkVolumeJSON in theWC.NetworkVolumes)
            {
                // Each entry is wrapped separately. An entry missing "uncPath", which throws on
                // the indexer or yields null from the cast, is logged and skipped while the rest
                // still load.
                try
                {
                    // For example, stored "//nas/backups" displays as "\\nas\backups".
                    ListViewItem item = new ListViewItem((networkVolumeJSON["uncPath"] as string).Replace('/', '\\'));
                    item.Tag = networkVolumeJSON;
                    if (networkVolumeJSON.ContainsKey("username"))
                    {
                        string username = networkVolumeJSON["username"] as string;
                        // A "domain" key is shown only together with "username". Domain "CORP" and
                        // user "bob" give "CORP\bob".
                        if (networkVolumeJSON.ContainsKey("domain"))
                        {
                            username = (networkVolumeJSON["domain"] as string) + @"\" + username;
                        }
                        item.SubItems.Add(username);
                    }
                    else
                    {
                        // An empty sub-item is still added, so every row has a second column for
                        // the modified handler to write into.
                        item.SubItems.Add("");
                    }

                    this.listView.Items.Add(item);
                }
                catch (Exception ex)
                {
                    log.Error("error adding item to sourcesListView: " + ex.ToString());
                }
            }

            // Nothing is selected yet, so Remove and Edit start disabled.
            this.removeButton.Enabled = false;
            this.editButton.Enabled = false;

            this.ResumeLayout();

            // wire up listViews
            this.listView.SelectedIndexChanged += (object a, EventArgs b) =>
            {
                if (this.listView.SelectedIndices.Count == 0)
                {
                    // -1 tells the controller nothing is selected. With a selection, the first
                    // selected row's index is used, which matches the controller's list index.
                    theWC.SelectedIndex = -1;
                }
                else
                {
                    theWC.SelectedIndex = this.listView.SelectedIndices[0];
                }
                this.removeButton.Enabled = theWC.SelectedIndex >= 0;
                this.editButton.Enabled = theWC.SelectedIndex >= 0;
            };
            this.listView.DoubleClick += (object a, EventArgs b) =>
            {
                theWC.Edit();
            };

            // button handlers
            this.addButton.Click += (object a, EventArgs b) =>
            {
                theWC.Add();
            };

            this.removeButton.Click += (object a, EventArgs b) =>
            {
                theWC.Remove();
            };

            this.editButton.Click += (object a, EventArgs b) =>
            {
                theWC.Edit();
            };

            this.closeButton.Click += (object a, EventArgs b) =>
            {
                theWC.Close();
            };

            // set up window controller
            theWC.NetworkVolumeWasAdded += delegate (object sender, NetworkVolumeAddedEventArgs args)
            {
                Dictionary<string, object> networkVolumeJSON = args.NetworkVolumeJSON;
                // Builds the row the same way the constructor does, but without a try/catch, so a
                // malformed entry here throws.
                ListViewItem item = new ListViewItem((networkVolumeJSON["uncPath"] as string).Replace('/', '\\'));
                item.Tag = networkVolumeJSON;
                if (networkVolumeJSON.ContainsKey("username"))
                {
                    string username = networkVolumeJSON["username"] as string;
                    if (networkVolumeJSON.ContainsKey("domain"))
                    {
                        username = (networkVolumeJSON["domain"] as string) + @"\" + username;
                    }
                    item.SubItems.Add(username);
                }
                else
                {
                    item.SubItems.Add("");
                }

                this.listView.Items.Add(item);
            };
            theWC.NetworkVolumeWasModified += delegate (object sender, NetworkVolumeModifiedEventArgs args)
            {
                // The row is rewritten from the controller's list at that index. SubItems[0] is
                // the row's main text, and SubItems[1] is the user column.
                ListViewItem item = this.listView.Items[args.Index];

                Dictionary<string, object> networkVolumeJSON = theWC.NetworkVolumes[args.Index];
                string uncPath = networkVolumeJSON["uncPath"] as string;
                uncPath = uncPath.Replace('/', '\\');

                item.SubItems[0].Text = uncPath;
                string username = "";
                if (networkVolumeJSON.ContainsKey("username"))
                {
                    username = networkVolumeJSON["username"] as string;
                    if (networkVolumeJSON.ContainsKey("domain"))
                    {
                        username = (networkVolumeJSON["domain"] as string) + @"\" + username;
                    }
                }
                item.SubItems[1].Text = username;
            };
            theWC.NetworkVolumeWasRemoved += delegate (object sender, NetworkVolumeRemovedEventArgs args)
            {
                // The controller has already removed the entry at this index, so removing the row
                // here keeps indices aligned.
                this.listView.Items.RemoveAt(args.Index);
            };
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Button closeButton;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button addButton;
        private System.Windows.Forms.Button removeButton;
        private System.Windows.Forms.Button editButton;
        private System.Windows.Forms.ListView listView;
        /// <summary>
        /// Designer layout: the buttons are anchored to the bottom and the list to all four sides,
        /// so the list grows with the window. The form has no title-bar control box.
        /// </summary>
        private void InitializeComponent()
        {
            this.closeButton = new System.Windows.Forms.Button();
            this.addButton = new System.Windows.Forms.Button();
            this.removeButton = new System.Windows.Forms.Button();
            this.editButton = new System.Windows.Forms.Button();
            this.listView = new System.Windows.Forms.ListView();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.closeButton.Location = new System.Drawing.Point(423, 210);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(87, 23);
            this.closeButton.TabIndex = 0;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            // 
            // addButton
            // 
            this.addButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.addButton.Location = new System.Drawing.Point(14, 210);
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(87, 23);
            this.addButton.TabIndex = 1;
            this.addButton.Text = "Add...";
            this.addButton.UseVisualStyleBackColor = true;
            // 
            // removeButton
            // 
            this.removeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.removeButton.Location = new System.Drawing.Point(108, 210);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(87, 23);
            this.removeButton.TabIndex = 2;
            this.removeButton.Text = "Remove";
            this.removeButton.UseVisualStyleBackColor = true;
            // 
            // editButton
            // 
            this.editButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.editButton.Location = new System.Drawing.Point(203, 210);
            this.editButton.Name = "editButton";
            this.editButton.Size = new System.Drawing.Size(87, 23);
            this.editButton.TabIndex = 3;
            this.editButton.Text = "Edit...";
            this.editButton.UseVisualStyleBackColor = true;
            // 
            // listView
            // 
            this.listView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listView.FullRowSelect = true;
            this.listView.GridLines = true;
            this.listView.HideSelection = false;
            this.listView.Location = new System.Drawing.Point(14, 14);
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(496, 190);
            this.listView.TabIndex = 4;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            // 
            // NetworkVolumesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(527, 245);
            this.ControlBox = false;
            this.Controls.Add(this.listView);
            this.Controls.Add(this.editButton);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.closeButton);
            this.MinimumSize = new System.Drawing.Size(543, 257);
            this.Name = "NetworkVolumesForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Network Volumes";
            this.ResumeLayout(false);

        }
    }
}
