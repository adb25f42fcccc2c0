/*
 * Builds and wires the main window. The constructor prepares the sidebar tree and the detail
 * panes, creates a MainWindowController and one controller per record view, and subscribes
 * handlers in two directions: buttons and menu items call into the controller, and the
 * controller's change events (selection, search state, restore-only mode, license, dual-stack
 * setting) update the controls. Sidebar tree events are forwarded to OutlineViewNode callbacks,
 * and the controller's SelectedOVN decides which menu items are enabled or visible and which
 * right-side pane ResetRightSideView shows. The form also restores its saved bounds on load and
 * saves them on close unless Shift is held, and it shows or hides a trial strip based on the
 * license JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using MRG.Controls.UI;
using Newtonsoft.Json.Linq;
using Arq.Properties;

namespace Selrinor
{
    public partial class MainForm : ArqForm
    {
        ////////////////////////////////////////////////////////////////
        // state
        //
        private List<ActivityError> _activityErrorRows = new List<ActivityError>();
        /// <summary>
        /// Starts at -1, a value that no list row index can take.
        /// </summary>
        private int _activityErrorsContextMenuClickedRow = -1;

        ////////////////////////////////////////////////////////////////
        // logging
        //
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        ////////////////////////////////////////////////////////////////
        // constructor
        //
        public MainForm()
        {
            // Set first so code that runs during construction and needs MainForm.Shared finds this
            // instance.
            MainForm.Shared = this;
            this.InitializeComponent();
            // Creates the native window handle now, before the form is shown, so code that needs a
            // handle for this form can run from construction onward.
            this.CreateHandle();

            // The icons are added in the order of TreeViewIcon.All, so each icon's position in
            // that sequence is its image index in the tree view.
            ImageList iconImageList = new ImageList();
            foreach (TreeViewIcon tvi in TreeViewIcon.All)
            {
                iconImageList.Images.Add(tvi.Image);
            }
            iconImageList.ColorDepth = ColorDepth.Depth32Bit;
            this.sourceTreeView.ImageList = iconImageList;

            this.nothingSelectedLabel.Text = "";
            this.Text = Program.Name;

            // FlatButtons with a fixed item size of 0 by 1 shrinks the tab headers to almost
            // nothing, so the user cannot switch tabs and the code picks the visible page instead.
            this.mainTabControl.Appearance = TabAppearance.FlatButtons;
            this.mainTabControl.ItemSize = new Size(0, 1);
            this.mainTabControl.SizeMode = TabSizeMode.Fixed;

            // Each Font(existing, Bold) call builds a bold copy of the label's current font,
            // keeping its family and size.
            this.backupPlanNameLabel.Font = new Font(this.backupPlanNameLabel.Font, FontStyle.Bold);
            this.storageLocationNameLabel.Font = new Font(this.storageLocationNameLabel.Font, FontStyle.Bold);
            this.backupSetHeaderLabel.Font = new Font(this.backupSetHeaderLabel.Font, FontStyle.Bold);
            this.arq5BucketNameLabel.Font = new Font(this.arq5BucketNameLabel.Font, FontStyle.Bold);
            this.activityHeaderLabelLabel.Font = new Font(this.activityHeaderLabelLabel.Font, FontStyle.Bold);
            this.restoreActivityHeaderLabelLabel.Font = new Font(this.restoreActivityHeaderLabelLabel.Font, FontStyle.Bold);

            // The results control and the controller refer to each other. The control is created
            // first so it can be passed to the controller's constructor, and the back-reference is
            // set afterwards.
            this._searchResultsControl = new SearchResultsControl();
            this._searchResultsControl.Dock = DockStyle.Fill;
            this._mainWindowController = new MainWindowController(this, this._searchResultsControl);
            this._searchResultsControl.MainWindowController = this._mainWindowController;

            // Initialize premium storage widget
            _premiumDashboard = new PremiumStorageDashboardControl(_mainWindowController);
            _premiumDashboard.Dock = DockStyle.Fill;
            premiumDashboardTabPage.Controls.Add(_premiumDashboard);

            this._trialControl = new TrialControl(this._mainWindowController);
            // The trial strip is added or removed whenever the controller reports new license
            // JSON. Until that event fires, the strip is not part of the form.
            this._mainWindowController.ArqLicenseJSONChanged += delegate (object sender, EventArgs eArgs)
            {
                this.UpdateLicenseUI(this._mainWindowController.ArqLicenseJSON);
            };

            this.newBackupPlanToolStripMenuItem.Enabled = !this._mainWindowController.RestoreOnlyMode;

            this.editBackupPlanToolStripMenuItem.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.EditBackupPlan();
            };
            this.removeBackupPlanToolStripMenuItem.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.DetachBackupPlan();
            };
            // These states are computed once from the controller's selection at construction. From
            // then on, the RestoreOnlyModeChanged and SelectedOVNChanged handlers below recompute
            // them.
            bool isABackupPlan = (this._mainWindowController.SelectedOVN != null && this._mainWindowController.SelectedOVN is ActiveBackupOVN);
            this.editBackupPlanToolStripMenuItem.Enabled = isABackupPlan && !this._mainWindowController.RestoreOnlyMode;
            this.removeBackupPlanToolStripMenuItem.Enabled = isABackupPlan && !this._mainWindowController.RestoreOnlyMode;
            this.applyRetentionSettingsToolStripMenuItem.Enabled = isABackupPlan && !this._mainWindowController.RestoreOnlyMode;
            this.removeUnreferencedDataNowToolStripMenuItem.Enabled = isABackupPlan && !this._mainWindowController.RestoreOnlyMode;
            this.backUpToolStripMenuItem.Enabled = isABackupPlan && !this._mainWindowController.RestoreOnlyMode;
            this.clearCacheToolStripMenuItem.Enabled = isABackupPlan && !this._mainWindowController.RestoreOnlyMode;

            createTestBackupRecordsDebugOnlyToolStripMenuItem.Visible = false;
            thinBackupRecordsdebugOnlyToolStripMenuItem.Visible = false;

            this.searchTextBox.Enabled = !this._mainWindowController.RestoreOnlyMode;
            this.searchButton.Enabled = !this._mainWindowController.RestoreOnlyMode;

            bool showValidateAndClearCache = false;
            if (this._mainWindowController.SelectedOVN is ActiveBackupOVN)
            {
                ActiveBackupOVN abovn = this._mainWindowController.SelectedOVN as ActiveBackupOVN;
                try
                {
                    // Reading .Value throws if the plan has no storage location id, and the
                    // dictionary lookup throws if that id is unknown. Both cases are caught and
                    // logged, and the menu items stay hidden because the flag keeps its false
                    // default.
                    StorageLocation storageLocation = this._mainWindowController.StorageLocationsById[abovn.BackupPlan.StorageLocationDbId.Value];
                    // Any provider other than "arqpremium" makes this true, so a premium location
                    // is the only case that hides the items here.
                    showValidateAndClearCache = storageLocation.ProviderType.Equals("folder") || storageLocation.ProviderType.Equals("sftp") || storageLocation.ProviderType.Equals("pcloud") || !storageLocation.ProviderType.Equals("arqpremium");
                }
                catch (Exception e)
                {
                    log.Error("error checking ActiveBackupOVN: " + e.Message);
                }
            }
            this.validateBackupDataNowToolStripMenuItem.Visible = showValidateAndClearCache;
            this.clearCacheToolStripMenuItem.Visible = showValidateAndClearCache;            

            this.searchTextBox.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                // Enter starts a search only while results are not shown. While they are shown,
                // the text box is disabled anyway by the ShowResultsChanged handler.
                if (e.KeyCode == Keys.Return && !this._mainWindowController.ShowResults)
                {
                    this._mainWindowController.Search(this.searchTextBox.Text);
                }
            };
            // The same button toggles its role: it cancels while results are showing and searches
            // otherwise, matching the "Cancel"/"Search" caption set in ShowResultsChanged.
            this.searchButton.Click += delegate (object sender, EventArgs eArgs)
            {
                if (this._mainWindowController.ShowResults)
                {
                    this._mainWindowController.CancelSearch();
                }
                else
                {
                    this._mainWindowController.Search(this.searchTextBox.Text);
                }
            };
            // Panel2 holds either the tab control or the search results, never both. The Contains
            // guards make a repeated event with the same state a no-op instead of a double add or
            // remove.
            this._mainWindowController.ShowResultsChanged += delegate (object sender, EventArgs eArgs)
            {
                if (this._mainWindowController.ShowResults)
                {
                    if (this.splitContainer1.Panel2.Controls.Contains(this.mainTabControl))
                    {
                        this.splitContainer1.Panel2.Controls.Remove(this.mainTabControl);
                        this.splitContainer1.Panel2.Controls.Add(this._searchResultsControl);
                        this._searchResultsControl.BringToFront();
                    }
                    this.searchButton.Text = "Cancel";
                }
                else
                {
                    if (this.splitContainer1.Panel2.Controls.Contains(this._searchResultsControl))
                    {
                        this.splitContainer1.Panel2.Controls.Remove(this._searchResultsControl);
                        this.splitContainer1.Panel2.Controls.Add(this.mainTabControl);
                        this.mainTabControl.BringToFront();
                    }
                    this.searchButton.Text = "Search";
                }
                // The search box and the sidebar tree are locked while results are shown, so the
                // selection and query cannot change under the displayed results.
                this.searchTextBox.Enabled = !this._mainWindowController.ShowResults;
                this.sourceTreeView.Enabled = !this._mainWindowController.ShowResults;
            };

            // The initial visibility is copied from the controller before subscribing, so the
            // spinner is correct even if a search is already running.
            this.searchLoadingCircle.Visible = this._mainWindowController.Searching;
            this._mainWindowController.SearchingChanged += delegate (object sender, EventArgs eArgs)
            {
                this.searchLoadingCircle.Visible = this._mainWindowController.Searching;
            };

            this.aboutArqToolStripMenuItem.Click += delegate (object sender, EventArgs eArgs)
            {
                AboutWindowController aboutWindowController = new AboutWindowController(this);
                aboutWindowController.ShowModalDialog();
            };
            this.viewHelpToolStripMenuItem.Click += delegate (object sender, EventArgs eArgs)
            {
                System.Diagnostics.Process.Start("https://www.backupdocs.example/documentation/v7/English.lproj");
            };

            // The import item is shown only until the controller reports a successful import of
            // old settings.
            this.importArq5SettingsToolStripMenuItem.Visible = !this._mainWindowController.ImportedArq5SettingsSuccessfully;
            this._mainWindowController.ImportedArq5SettingsSuccessfullyChanged += delegate (object sender, EventArgs eArgs)
            {
                this.importArq5SettingsToolStripMenuItem.Visible = !this._mainWindowController.ImportedArq5SettingsSuccessfully;
            };

            // Switching restore-only mode first rebuilds the right pane, then re-derives which
            // plan actions are allowed. With restore-only on, every backup-plan action, search and
            // new-plan creation is disabled whatever is selected.
            this._mainWindowController.RestoreOnlyModeChanged += delegate (object sender, EventArgs eArgs)
            {
                this.ResetRightSideView();
                bool restoreOnlyMode = this._mainWindowController.RestoreOnlyMode;
                this.newBackupPlanToolStripMenuItem.Enabled = !this._mainWindowController.RestoreOnlyMode;
                bool isActiveBackupPlan = this._mainWindowController.SelectedOVN != null && this._mainWindowController.SelectedOVN is ActiveBackupOVN && !restoreOnlyMode;
                this.editBackupPlanToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.removeBackupPlanToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.applyRetentionSettingsToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.removeUnreferencedDataNowToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.backUpToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.validateBackupDataNowToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.clearCacheToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.searchTextBox.Enabled = !restoreOnlyMode;
                this.searchButton.Enabled = !restoreOnlyMode;
            };

            // This handler is the controller-to-view path for selection. It mirrors SelectedOVN
            // into the tree, resets the matching activity log box, adjusts per-provider button
            // visibility, swaps the right pane and finally updates menu enablement.
            this._mainWindowController.SelectedOVNChanged += delegate (object sender, EventArgs eArgs)
            {
                if (this._mainWindowController.SelectedOVN == null)
                {
                    // A null selection clears the tree highlight, and the type-specific updates
                    // below are skipped.
                    this.sourceTreeView.SelectedNode = null;
                }
                else
                {
                    this.sourceTreeView.SelectedNode = this._mainWindowController.SelectedOVN.GetTreeNode();

                    // Only the log box for the selected activity's type is reset to "Loading...";
                    // "restore" and "delete" have their own boxes and every other type uses the
                    // general one. The cached _...LogText field is set together with the box, so
                    // both show the same placeholder text.
                    if (this._mainWindowController.SelectedOVN is ActivityOVN)
                    {
                        ActivityOVN ovn = this._mainWindowController.SelectedOVN as ActivityOVN;
                        if (ovn.Activity.ActivityType.Equals("restore"))
                        {
                            this._restoreActivityLogText = "Loading...";
                            this.restoreActivityLogTextBox.Text = this._restoreActivityLogText;
                        }
                        else if (ovn.Activity.ActivityType.Equals("delete"))
                        {
                            this._deleteActivityLogText = "Loading...";
                            this.deleteActivityLogTextBox.Text = this._deleteActivityLogText;
                        }
                        else
                        {
                            this._activityLogText = "Loading...";
                            this.activityLogTextBox.Text = this._activityLogText;
                        }
                    }

                    bool supportsValidateNow = false;
                    bool supportsValidateNowAndClearCache = false;
                    if (this._mainWindowController.SelectedOVN is ActiveBackupOVN)
                    {
                        ActiveBackupOVN abovn = this._mainWindowController.SelectedOVN as ActiveBackupOVN;
                        try
                        {
                            StorageLocation storageLocation = this._mainWindowController.StorageLocationsById[abovn.BackupPlan.StorageLocationDbId.Value];
                            // Validation is offered only for folder, SFTP and pCloud locations,
                            // while clearing the cache is offered for every provider except
                            // premium. For example, an S3 plan shows "clear cache" but not
                            // "validate".
                            supportsValidateNow = storageLocation.ProviderType.Equals("folder") || storageLocation.ProviderType.Equals("sftp") || storageLocation.ProviderType.Equals("pcloud");
                            supportsValidateNowAndClearCache = !storageLocation.ProviderType.Equals("arqpremium");
                        }
                        catch (Exception e)
                        {
                            log.Error("error checking ActiveBackupOVN: " + e.Message);
                        }
                    }
                    this.validateBackupDataNowToolStripMenuItem.Visible = supportsValidateNow;
                    this.clearCacheToolStripMenuItem.Visible = supportsValidateNowAndClearCache;

                    if (this._mainWindowController.SelectedOVN is StorageLocationOVN)
                    {
                        StorageLocationOVN sovn = (this._mainWindowController.SelectedOVN as StorageLocationOVN);
                        // Premium storage cannot be removed from this pane. Edit appears only for
                        // the listed S3-style and SFTP providers, and upload appears only for
                        // Google Drive.
                        bool isPremiumStorage = sovn.StorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM);
                        this.removeStorageLocationButton.Visible = !isPremiumStorage;
                        this.editStorageLocationButton.Visible =
                            sovn.StorageLocation.ProviderType.Equals(ProviderType.S3)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.B2)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.WASABI)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.FILEBASE)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.MEGAS4)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.STORJ)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.SFTP)
                            || sovn.StorageLocation.ProviderType.Equals(ProviderType.S3_COMPATIBLE);
                        this.uploadBackupSetButton.Visible = sovn.StorageLocation.ProviderType.Equals(ProviderType.GOOGLE_DRIVE);
                    }
                }

                // show the proper pane on the right
                this.ResetRightSideView();

                bool restoreOnlyMode = this._mainWindowController.RestoreOnlyMode;
                // A plan action is enabled only when an active backup plan is selected and
                // restore-only mode is off. Any other selection, including null, disables all of
                // them.
                bool isActiveBackupPlan = this._mainWindowController.SelectedOVN != null && this._mainWindowController.SelectedOVN is ActiveBackupOVN && !restoreOnlyMode;
                this.editBackupPlanToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.removeBackupPlanToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.applyRetentionSettingsToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.removeUnreferencedDataNowToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.backUpToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.validateBackupDataNowToolStripMenuItem.Enabled = isActiveBackupPlan;
                this.clearCacheToolStripMenuItem.Enabled = isActiveBackupPlan;
            };

            // Edits to a plan or a storage location rebuild the right pane so it shows the new
            // details without any change of selection.
            this._mainWindowController.BackupPlanWasModified += delegate (object sender, EventArgs eArgs)
            {
                ResetRightSideView();
            };
            this._mainWindowController.StorageLocationWasModified += delegate (object sender, EventArgs eArgs)
            {
                ResetRightSideView();
            };

            this.editBackupPlanButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.EditBackupPlan();
            };
            this.startStopButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.StartStopSelectedBackupPlan();
            };
            this.showLogButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.ShowLog();
            };
            this.removeBackupPlanButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.DetachBackupPlan();
            };
            this.activeBackupRestoreButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.RestoreFromSelectedBackupPlan();
            };

            this.editStorageLocationNameButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.EditStorageLocationName();
            };
            this.editStorageLocationButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.EditStorageLocation();
            };
            this.removeStorageLocationButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.RemoveStorageLocation();
            };
            this.clearStorageLocationCacheButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.ClearStorageLocationCache();
            };
            this.uploadBackupSetButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.UploadBackupSet();
            };

            this.newBackupPlanToolStripMenuItem.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.NewBackupPlan();
            };
            this.newBackupPlanButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.NewBackupPlan();
            };
            this.newStorageLocationButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.NewStorageLocation();
            };
            this.restoreOnlyModeNewStorageLocationButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.NewStorageLocation();
            };

            this.adoptBackupSetButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.AdoptSelectedBackupSet();
            };
            this.downloadBackupSetButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.DownloadSelectedBackupSet();
            };
            this.deleteBackupSetButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.DeleteSelectedBackupSet();
            };
            this.recoverBackupSetButton.Click += delegate (object sender, EventArgs eArgs)
            {
                this._mainWindowController.RecoverSelectedBackupSet();
            };

            this.calculateStoredSizeButton.Click += delegate (object sender, EventArgs e)
            {
                this._mainWindowController.CalculateStoredSize();
            };

            // The backup-record, snapshot and older-format commit views follow one pattern. The
            // list's selected row object is passed to the controller as a DisplayNode, and the
            // controller's RestoreEnabledChanged event drives its Restore button.
            this._backupRecordController = new BackupRecordController(this._mainWindowController, this.backupRecordTreeListView);
            this._backupRecordController.RestoreEnabledChanged += delegate (object sender, EventArgs e)
            {
                this.backupRecordRestoreButton.Enabled = this._backupRecordController.RestoreEnabled;
            };
            this.backupRecordTreeListView.SelectedIndexChanged += delegate (object sender, EventArgs e)
            {
                if (this.backupRecordTreeListView.SelectedItem != null)
                {
                    // If the row object is not a DisplayNode, the 'as' cast yields null, so the
                    // controller sees no selection.
                    this._backupRecordController.SelectedDisplayNode = this.backupRecordTreeListView.SelectedItem.RowObject as DisplayNode;
                }
                else
                {
                    this._backupRecordController.SelectedDisplayNode = null;
                }
            };
            this.backupRecordTreeListView.CellToolTipShowing += delegate (object sender, BrightIdeasSoftware.ToolTipShowingEventArgs e)
            {
                // Only column 1 gets a custom tooltip, taken from the DisplayNode's Tooltip. Other
                // columns keep the list view's default text.
                if (e.ColumnIndex == 1 && e.Model != null && (e.Model is DisplayNode))
                {
                    DisplayNode displayNode = e.Model as DisplayNode;
                    e.Text = displayNode.Tooltip;
                }
            };
            this.viewBackupRecordErrorsButton.Click += delegate (object sender, EventArgs e)
            {
                this._backupRecordController.ShowErrors();
            };
            this.backupRecordRestoreButton.Click += delegate (object sender, EventArgs e)
            {
                this._backupRecordController.Restore();
            };
            this.deleteBackupRecordButton.Click += delegate (object sender, EventArgs e)
            {
                this._mainWindowController.DeleteSelectedBackupRecord();
            };

            this._snapshotController = new SnapshotController(this._mainWindowController, this.snapshotTreeListView);
            this._snapshotController.RestoreEnabledChanged += delegate (object sender, EventArgs e)
            {
                this.snapshotRestoreButton.Enabled = this._snapshotController.RestoreEnabled;
            };
            this.snapshotTreeListView.SelectedIndexChanged += delegate (object sender, EventArgs e)
            {
                if (this.snapshotTreeListView.SelectedItem != null)
                {
                    this._snapshotController.SelectedDisplayNode = this.snapshotTreeListView.SelectedItem.RowObject as DisplayNode;
                }
                else
                {
                    this._snapshotController.SelectedDisplayNode = null;
                }
            };
            this.viewSnapshotErrorsButton.Click += delegate (object sender, EventArgs e)
            {
                this._snapshotController.ShowErrors();
            };
            this.snapshotRestoreButton.Click += delegate (object sender, EventArgs e)
            {
                this._snapshotController.Restore();
            };

            this._arq5CommitController = new Arq5CommitController(this._mainWindowController, this.arq5CommitTreeListView);
            this._arq5CommitController.RestoreEnabledChanged += delegate (object sender, EventArgs e)
            {
                this.arq5CommitRestoreButton.Enabled = this._arq5CommitController.RestoreEnabled;
            };
            this.arq5CommitTreeListView.SelectedIndexChanged += delegate (object sender, EventArgs e)
            {
                if (this.arq5CommitTreeListView.SelectedItem != null)
                {
                    this._arq5CommitController.SelectedDisplayNode = this.arq5CommitTreeListView.SelectedItem.RowObject as DisplayNode;
                }
                else
                {
                    this._arq5CommitController.SelectedDisplayNode = null;
                }
            };
            this.arq5CommitViewErrorsButton.Click += delegate (object sender, EventArgs e)
            {
                this._arq5CommitController.ShowErrors();
            };
            this.arq5CommitRestoreButton.Click += delegate (object sender, EventArgs e)
            {
                this._arq5CommitController.Restore();
            };
            this.showRestoreResultButton.Click += delegate (object sender, EventArgs e)
            {
                this._mainWindowController.ShowRestoredItem();
            };

            this._mainWindowController.BackupPlanLastBackupChanged += delegate (object sender, EventArgs e)
            {
                this.lastBackupLabel.Text = this._mainWindowController.BackupPlanLastBackup;
            };
            this.restoreStopButton.Click += delegate (object sender, EventArgs e)
            {
                this._mainWindowController.AbortRestoreJob();
            };

            // Visibility and checked state are both copied from the controller first, then kept in
            // sync in both directions. Setting Checked to its current value does not raise
            // CheckedChanged, so the round trip stops once both sides agree.
            this.dualStackCheckBox.Visible = this._mainWindowController.DualStackCheckBoxVisible;
            this._mainWindowController.DualStackCheckBoxVisibleChanged += delegate (object sender, EventArgs e)
            {
                this.dualStackCheckBox.Visible = this._mainWindowController.DualStackCheckBoxVisible;
            };
            this.dualStackCheckBox.Checked = this._mainWindowController.DualStackChecked;
            this.dualStackCheckBox.CheckedChanged += delegate (object sender, EventArgs e)
            {
                this._mainWindowController.DualStackChecked = this.dualStackCheckBox.Checked;
            };
            this._mainWindowController.DualStackCheckedChanged += delegate (object sender, EventArgs e)
            {
                this.dualStackCheckBox.Checked = this._mainWindowController.DualStackChecked;
            };
        }

        ////////////////////////////////////////////////////////////////
        // test/debug/diagnosis
        //
        public BufferedTreeView SourceTreeView
        {
            // Returns the live tree control itself, so callers see and can act on its current
            // nodes.
            get { return this.sourceTreeView; }
        }

        private void addStorageLocationToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void newStorageLocationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The menu item uses the same controller call as the new-storage-location buttons
            // wired in the constructor.
            this._mainWindowController.NewStorageLocation();
        }

        private void sourceTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Every tree handler below forwards to the OutlineViewNode stored in the node's Tag.
            // Nodes whose Tag is not an OutlineViewNode are ignored.
            OutlineViewNode node = e.Node.Tag as OutlineViewNode;
            if (node != null)
            {
                node.WasSelected();
            }
        }

        private void sourceTreeView_AfterExpand(object sender, TreeViewEventArgs e)
        {
            OutlineViewNode node = e.Node.Tag as OutlineViewNode;
            if (node != null)
            {
                node.DidExpand();
            }
        }

        private void sourceTreeView_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            OutlineViewNode node = e.Node.Tag as OutlineViewNode;
            if (node != null)
            {
                node.DidCollapse();
            }
        }

        private void sourceTreeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            OutlineViewNode node = e.Node.Tag as OutlineViewNode;
            if (node != null)
            {
                node.WillExpand();
            }
        }

        private void sourceTreeView_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
        {
            OutlineViewNode node = e.Node.Tag as OutlineViewNode;
            if (node != null)
            {
                node.WillCollapse();
            }
        }

        private void sourceTreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            OutlineViewNode node = e.Node.Tag as OutlineViewNode;
            // Cancelling BeforeSelect keeps the previous selection when the target node says it
            // cannot be selected. Nodes without an OutlineViewNode tag can always be selected.
            if (node != null && !node.IsSelectable())
            {
                e.Cancel = true;
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the main form ends the whole process with exit code 0, including any threads
            // still running.
            Environment.Exit(0);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Holding Shift while the window loads skips the saved bounds. The window keeps its
            // designer size and position, and those are written back as the new saved bounds.
            if ((ModifierKeys & Keys.Shift) == 0)
            {
                // remember the window location
                try
                {
                    // The saved value has the form "X,Y,Width,Height", as written by
                    // SaveWindowPosition. With fewer than two parts the position stays (0,0), and
                    // with fewer than four the current size is kept.
                    string initialLocation = Settings.Default.InitialLocation;
                    Point position = new Point(0, 0);
                    Size size = this.Size;
                    if (!string.IsNullOrWhiteSpace(initialLocation))
                    {
                        string[] elements = initialLocation.Split(',');
                        if (elements.Length >= 2)
                        {
                            // A non-numeric part makes int.Parse throw. The catch below logs it
                            // and the window keeps its default bounds.
                            position = new Point(int.Parse(elements[0]), int.Parse(elements[1]));
                        }
                        if (elements.Length >= 4)
                        {
                            size = new Size(int.Parse(elements[2]), int.Parse(elements[3]));
                        }
                    }

                    Screen screen = Screen.FromControl(this);
                    Point screenPos = screen.Bounds.Location;
                    Size screenSize = screen.Bounds.Size;
                    // The saved bounds are applied only if both corners lie strictly inside the
                    // current screen. For a 1920x1080 screen at (0,0), "100,50,800,600" passes,
                    // since 100 to 900 lies within 0 to 1920 and 50 to 650 lies within 0 to 1080.
                    // A saved X or Y of exactly 0, which includes the (0,0) default, fails the
                    // strict comparison, so nothing changes.
                    if (position.X > screenPos.X && position.X < screenPos.X + screenSize.Width
                        && position.X + size.Width > screenPos.X && position.X + size.Width < screenPos.X + screenSize.Width
                        && position.Y > screenPos.Y && position.Y < screenPos.Y + screenSize.Height
                        && position.Y + size.Height > screenPos.Y && position.Y + size.Height < screenPos.Y + screenSize.Height)
                    {
                        this.Size = size;
                        this.Location = position;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("error setting initial window location: " + ex.Message);
                    log.Debug(ex.ToString());
                }
            }
            else
            {
                try
                {
                    this.SaveWindowPosition();
                }
                catch (Exception ex)
                {
                    log.Error("error saving initial window location: " + ex.Message);
                    log.Debug(ex.ToString());
                }
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Holding Shift while closing leaves the saved bounds as they were.
            if ((ModifierKeys & Keys.Shift) == 0)
            {
                this.SaveWindowPosition();
            }
        }

        private void SaveWindowPosition()
        {
            Point position = this.Location;
            Size size = this.Size;
            // When the window is maximized or minimized, Location and Size describe that state.
            // RestoreBounds gives the normal-state bounds, so the next launch reopens at the
            // normal size.
            if (this.WindowState != FormWindowState.Normal)
            {
                position = this.RestoreBounds.Location;
                size = this.RestoreBounds.Size;
            }
            // Written as "X,Y,Width,Height", for example "100,50,800,600", which is the format
            // MainForm_Load parses. Save() persists the setting right away.
            string initialLocation = position.X + "," + position.Y + "," + size.Width + "," + size.Height;
            Settings.Default.InitialLocation = initialLocation;
            Settings.Default.Save();
        }

        private void UpdateLicenseUI(JObject theLicenseJSON)
        {
            // The strip is shown only when the license JSON exists and its "isTrial" flag is true.
            // A null license or a non-trial license removes it. The Contains checks stop it from
            // being added twice or removed when it is absent.
            if (theLicenseJSON != null)
            {
                if (JObjects.BoolValue(theLicenseJSON, "isTrial"))
                {
                    if (!this.Controls.Contains(this._trialControl))
                    {
                        // Docked to the bottom, the strip takes a band along the lower edge of the
                        // form, and the form's other docked content fills the remaining area.
                        this._trialControl.Dock = DockStyle.Bottom;
                        this.Controls.Add(this._trialControl);
                    }
                }
                else
                {
                    if (this.Controls.Contains(this._trialControl))
                    {
                        this.Controls.Remove(this._trialControl);
                    }
                }
            }
            else
            {
                if (this.Controls.Contains(this._trialControl))
                {
                    this.Controls.Remove(this._trialControl);
                }
            }
        }

        public void InvalidateSidebar()
        {
            // Invalidate only queues a repaint. The tree's nodes stay as they are and are redrawn
            // with their current state at the next paint.
            this.sourceTreeView.Invalidate();
        }
    }
}
