namespace Selrinor
{
    public partial class MainForm : ArqForm
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.importArq5SettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newBackupPlanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newStorageLocationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.networkVolumesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.preferencesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.backupPlanToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.editBackupPlanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeBackupPlanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.backUpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.validateBackupDataNowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.applyRetentionSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeUnreferencedDataNowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearCacheToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.createTestBackupRecordsDebugOnlyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.thinBackupRecordsdebugOnlyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutArqToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewHelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sendAgentLogToSupportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewCacheStatisticsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.backupPlanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.panel1 = new System.Windows.Forms.Panel();
            this.sourceTreeView = new BufferedTreeView();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.nothingSelectedTabPage = new System.Windows.Forms.TabPage();
            this.newStorageLocationButton = new System.Windows.Forms.Button();
            this.noSelectionRestoreLabel = new System.Windows.Forms.Label();
            this.newBackupPlanButton = new System.Windows.Forms.Button();
            this.nothingSelectedLabel = new System.Windows.Forms.Label();
            this.backupPlanDetailTabPage = new System.Windows.Forms.TabPage();
            this.uuidTextBox = new System.Windows.Forms.TextBox();
            this.removeBackupPlanButton = new System.Windows.Forms.Button();
            this.startStopButton = new System.Windows.Forms.Button();
            this.editBackupPlanButton = new System.Windows.Forms.Button();
            this.backupPlanProgressLabel = new System.Windows.Forms.Label();
            this.backupPlanCurrentFileLabel = new System.Windows.Forms.Label();
            this.backupPlanProgressbar = new System.Windows.Forms.ProgressBar();
            this.showLogButton = new System.Windows.Forms.Button();
            this.activeBackupRestoreButton = new System.Windows.Forms.Button();
            this.backupPlanStatusLabel = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.planCreatedLabelLabel = new System.Windows.Forms.Label();
            this.planCreatedLabel = new System.Windows.Forms.Label();
            this.lastBackupLabel = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.scheduleLabel = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.encryptionLabel = new System.Windows.Forms.Label();
            this.storedSizeLabelLabel = new System.Windows.Forms.Label();
            this.storedSizeLabel = new System.Windows.Forms.Label();
            this.storedSizeProgressBar = new BudgetBarControl();
            this.label9 = new System.Windows.Forms.Label();
            this.storageLocationLabel = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.selectedItemsLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.backupPlanNameLabel = new System.Windows.Forms.Label();
            this.backupFolderDetailTabPage = new System.Windows.Forms.TabPage();
            this.backupFolderStorageClassLabel = new System.Windows.Forms.Label();
            this.backupFolderStorageClassLabelLabel = new System.Windows.Forms.Label();
            this.backupFolderPathLabel = new System.Windows.Forms.Label();
            this.backupFolderUUIDLabel = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.backupFolderNameLabel = new System.Windows.Forms.Label();
            this.premiumDashboardTabPage = new System.Windows.Forms.TabPage();
            this.storageLocationDetailTabPage = new System.Windows.Forms.TabPage();
            this.dualStackCheckBox = new System.Windows.Forms.CheckBox();
            this.storageLocationPictureBox = new System.Windows.Forms.PictureBox();
            this.clearStorageLocationCacheButton = new System.Windows.Forms.Button();
            this.editStorageLocationButton = new System.Windows.Forms.Button();
            this.removeStorageLocationButton = new System.Windows.Forms.Button();
            this.storageLocationHostnameLabel = new System.Windows.Forms.Label();
            this.storageLocationPathLabel = new System.Windows.Forms.Label();
            this.storageLocationAccountLabel = new System.Windows.Forms.Label();
            this.storageLocationTypeLabel = new System.Windows.Forms.Label();
            this.storageLocationHostnameLabelLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.storageLocationAccountLabelLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.editStorageLocationNameButton = new System.Windows.Forms.Button();
            this.storageLocationNameLabel = new System.Windows.Forms.Label();
            this.activityDetailTabPage = new System.Windows.Forms.TabPage();
            this.activityLogTextBox = new System.Windows.Forms.TextBox();
            this.activityErrorsPanel = new System.Windows.Forms.Panel();
            this.activityErrorsGridView = new System.Windows.Forms.DataGridView();
            this.activityErrorSeverityColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.activityErrorPathColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.activityErrorMessageColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.activityErrorsButtonPanel = new System.Windows.Forms.Panel();
            this.activityErrorsIgnoreButton = new System.Windows.Forms.Button();
            this.activityErrorsShowInExplorerButton = new System.Windows.Forms.Button();
            this.activityErrorsContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.activityErrorsIgnoreMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.activityErrorsCopyPathMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.activityErrorsShowInExplorerMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel9 = new System.Windows.Forms.Panel();
            this.activityHeaderLabelLabel = new System.Windows.Forms.Label();
            this.activityHeaderLabel = new System.Windows.Forms.Label();
            this.activityProcessedLabel = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.activityBackupPlanLabel = new System.Windows.Forms.Label();
            this.activityDurationLabel = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.activityErrorsLabel = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.backupRecordDetailTabPage = new System.Windows.Forms.TabPage();
            this.backupRecordTreeListView = new ArqTreeListView();
            this.backupRecordNameColumn = new BrightIdeasSoftware.OLVColumn();
            this.backupRecordChangeColumn = new BrightIdeasSoftware.OLVColumn();
            this.backupRecordLastModDescription = new BrightIdeasSoftware.OLVColumn();
            this.backupRecordSizeColumn = new BrightIdeasSoftware.OLVColumn();
            this.backupRecordFilesColumn = new BrightIdeasSoftware.OLVColumn();
            this.topPanel = new System.Windows.Forms.Panel();
            this.deleteBackupRecordButton = new System.Windows.Forms.Button();
            this.viewBackupRecordErrorsButton = new System.Windows.Forms.Button();
            this.backupRecordHeaderLabel = new System.Windows.Forms.Label();
            this.bottomPanel = new System.Windows.Forms.Panel();
            this.backupRecordRestoreButton = new System.Windows.Forms.Button();
            this.snapshotDetailTabPage = new System.Windows.Forms.TabPage();
            this.snapshotTreeListView = new ArqTreeListView();
            this.nameColumn = new BrightIdeasSoftware.OLVColumn();
            this.changeDescriptionColumn = new BrightIdeasSoftware.OLVColumn();
            this.lastModifiedColumn = new BrightIdeasSoftware.OLVColumn();
            this.sizeColumn = new BrightIdeasSoftware.OLVColumn();
            this.panel3 = new System.Windows.Forms.Panel();
            this.viewSnapshotErrorsButton = new System.Windows.Forms.Button();
            this.snapshotHeaderLabel = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this.snapshotRestoreButton = new System.Windows.Forms.Button();
            this.backupSetDetailTabPage = new System.Windows.Forms.TabPage();
            this.downloadBackupSetButton = new System.Windows.Forms.Button();
            this.backupSetErrorMessageLabel = new System.Windows.Forms.Label();
            this.backupSetErrorHeadingLabel = new System.Windows.Forms.Label();
            this.calculateStoredSizeButton = new System.Windows.Forms.Button();
            this.deleteBackupSetButton = new System.Windows.Forms.Button();
            this.recoverBackupSetButton = new System.Windows.Forms.Button();
            this.adoptBackupSetButton = new System.Windows.Forms.Button();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.backupSetVersionLabel = new System.Windows.Forms.Label();
            this.backupSetEncryptionLabel = new System.Windows.Forms.Label();
            this.label22 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.backupSetInUseLabel = new System.Windows.Forms.Label();
            this.backupSetUUIDLabel = new System.Windows.Forms.Label();
            this.backupSetComputerNameLabel = new System.Windows.Forms.Label();
            this.backupSetHeaderLabel = new System.Windows.Forms.Label();
            this.arq5BucketDetailTabPage = new System.Windows.Forms.TabPage();
            this.label23 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.arq5BucketUUIDLabel = new System.Windows.Forms.Label();
            this.arq5BucketPathLabel = new System.Windows.Forms.Label();
            this.arq5BucketNameLabel = new System.Windows.Forms.Label();
            this.arq5CommitDetailTabPage = new System.Windows.Forms.TabPage();
            this.arq5CommitTreeListView = new ArqTreeListView();
            this.arq5CommitNameColumn = new BrightIdeasSoftware.OLVColumn();
            this.arq5CommitChangeColumn = new BrightIdeasSoftware.OLVColumn();
            this.arq5CommitLastModColumn = new BrightIdeasSoftware.OLVColumn();
            this.arq5CommitSizeColumn = new BrightIdeasSoftware.OLVColumn();
            this.panel5 = new System.Windows.Forms.Panel();
            this.arq5CommitViewErrorsButton = new System.Windows.Forms.Button();
            this.arq5CommitHeaderLabel = new System.Windows.Forms.Label();
            this.panel6 = new System.Windows.Forms.Panel();
            this.arq5CommitRestoreButton = new System.Windows.Forms.Button();
            this.restoreActivityDetailTabPage = new System.Windows.Forms.TabPage();
            this.restoreActivityLogTextBox = new System.Windows.Forms.TextBox();
            this.panel11 = new System.Windows.Forms.Panel();
            this.showRestoreResultButton = new System.Windows.Forms.Button();
            this.restoreStopButton = new System.Windows.Forms.Button();
            this.restoreActivityStatusMessageLabel = new System.Windows.Forms.Label();
            this.restoreProgressBar = new System.Windows.Forms.ProgressBar();
            this.restoreActivityProgressLabelLabel = new System.Windows.Forms.Label();
            this.restoreActivityStatusLabel = new System.Windows.Forms.Label();
            this.restoreActivityStatusLabelLabel = new System.Windows.Forms.Label();
            this.restoreActivityRestoreToLabel = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.restoreActivityDurationLabel = new System.Windows.Forms.Label();
            this.restoreActivityErrorsLabel = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.label28 = new System.Windows.Forms.Label();
            this.restoreActivitySelectedItemLabel = new System.Windows.Forms.Label();
            this.label30 = new System.Windows.Forms.Label();
            this.restoreActivityHeaderLabel = new System.Windows.Forms.Label();
            this.restoreActivityHeaderLabelLabel = new System.Windows.Forms.Label();
            this.searchResultsTabPage = new System.Windows.Forms.TabPage();
            this.searchResultObjectListView = new BrightIdeasSoftware.ObjectListView();
            this.panel7 = new System.Windows.Forms.Panel();
            this.searchResultHeaderLabel = new System.Windows.Forms.Label();
            this.panel8 = new System.Windows.Forms.Panel();
            this.searchResultRestoreButton = new System.Windows.Forms.Button();
            this.restoreOnlyModeTabPage = new System.Windows.Forms.TabPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.restoreOnlyModeNothingSelectedLabel = new System.Windows.Forms.Label();
            this.restoreOnlyModeNewStorageLocationButton = new System.Windows.Forms.Button();
            this.deleteActivityDetailTabPage = new System.Windows.Forms.TabPage();
            this.deleteActivityLogTextBox = new System.Windows.Forms.TextBox();
            this.panel10 = new System.Windows.Forms.Panel();
            this.label8 = new System.Windows.Forms.Label();
            this.deleteActivityHeaderLabel = new System.Windows.Forms.Label();
            this.label31 = new System.Windows.Forms.Label();
            this.deleteActivityDurationLabel = new System.Windows.Forms.Label();
            this.deleteActivityErrorsLabel = new System.Windows.Forms.Label();
            this.label36 = new System.Windows.Forms.Label();
            this.searchPanel = new System.Windows.Forms.Panel();
            this.searchLoadingCircle = new MRG.Controls.UI.LoadingCircle();
            this.horizontalLineLabel = new System.Windows.Forms.Label();
            this.searchTextBox = new System.Windows.Forms.TextBox();
            this.searchButton = new System.Windows.Forms.Button();
            this.uploadBackupSetButton = new System.Windows.Forms.Button();
            this.menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.mainTabControl.SuspendLayout();
            this.nothingSelectedTabPage.SuspendLayout();
            this.backupPlanDetailTabPage.SuspendLayout();
            this.backupFolderDetailTabPage.SuspendLayout();
            this.storageLocationDetailTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.storageLocationPictureBox)).BeginInit();
            this.activityDetailTabPage.SuspendLayout();
            this.activityErrorsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.activityErrorsGridView)).BeginInit();
            this.activityErrorsButtonPanel.SuspendLayout();
            this.activityErrorsContextMenu.SuspendLayout();
            this.panel9.SuspendLayout();
            this.backupRecordDetailTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.backupRecordTreeListView)).BeginInit();
            this.topPanel.SuspendLayout();
            this.bottomPanel.SuspendLayout();
            this.snapshotDetailTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.snapshotTreeListView)).BeginInit();
            this.panel3.SuspendLayout();
            this.panel4.SuspendLayout();
            this.backupSetDetailTabPage.SuspendLayout();
            this.arq5BucketDetailTabPage.SuspendLayout();
            this.arq5CommitDetailTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.arq5CommitTreeListView)).BeginInit();
            this.panel5.SuspendLayout();
            this.panel6.SuspendLayout();
            this.restoreActivityDetailTabPage.SuspendLayout();
            this.panel11.SuspendLayout();
            this.searchResultsTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.searchResultObjectListView)).BeginInit();
            this.panel7.SuspendLayout();
            this.panel8.SuspendLayout();
            this.restoreOnlyModeTabPage.SuspendLayout();
            this.panel2.SuspendLayout();
            this.deleteActivityDetailTabPage.SuspendLayout();
            this.panel10.SuspendLayout();
            this.searchPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem1,
            this.backupPlanToolStripMenuItem1,
            this.helpToolStripMenuItem1});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(5, 2, 0, 2);
            this.menuStrip1.Size = new System.Drawing.Size(891, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem1
            // 
            this.fileToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.importArq5SettingsToolStripMenuItem,
            this.newBackupPlanToolStripMenuItem,
            this.newStorageLocationToolStripMenuItem,
            this.networkVolumesToolStripMenuItem,
            this.preferencesToolStripMenuItem});
            this.fileToolStripMenuItem1.Name = "fileToolStripMenuItem1";
            this.fileToolStripMenuItem1.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem1.Text = "File";
            // 
            // importArq5SettingsToolStripMenuItem
            // 
            this.importArq5SettingsToolStripMenuItem.Name = "importArq5SettingsToolStripMenuItem";
            this.importArq5SettingsToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.importArq5SettingsToolStripMenuItem.Text = "Import Arq 5 Settings...";
            this.importArq5SettingsToolStripMenuItem.Click += new System.EventHandler(this.importArq5SettingsToolStripMenuItem_Click);
            // 
            // newBackupPlanToolStripMenuItem
            // 
            this.newBackupPlanToolStripMenuItem.Name = "newBackupPlanToolStripMenuItem";
            this.newBackupPlanToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
            this.newBackupPlanToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.newBackupPlanToolStripMenuItem.Text = "New Backup Plan...";
            // 
            // newStorageLocationToolStripMenuItem
            // 
            this.newStorageLocationToolStripMenuItem.Name = "newStorageLocationToolStripMenuItem";
            this.newStorageLocationToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.L)));
            this.newStorageLocationToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.newStorageLocationToolStripMenuItem.Text = "New Storage Location...";
            this.newStorageLocationToolStripMenuItem.Click += new System.EventHandler(this.newStorageLocationToolStripMenuItem_Click);
            // 
            // networkVolumesToolStripMenuItem
            // 
            this.networkVolumesToolStripMenuItem.Name = "networkVolumesToolStripMenuItem";
            this.networkVolumesToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.K)));
            this.networkVolumesToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.networkVolumesToolStripMenuItem.Text = "Network Volumes...";
            this.networkVolumesToolStripMenuItem.Click += new System.EventHandler(this.networkVolumesToolStripMenuItem_Click);
            // 
            // preferencesToolStripMenuItem
            // 
            this.preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
            this.preferencesToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.P)));
            this.preferencesToolStripMenuItem.Size = new System.Drawing.Size(239, 22);
            this.preferencesToolStripMenuItem.Text = "Settings...";
            this.preferencesToolStripMenuItem.Click += new System.EventHandler(this.preferencesToolStripMenuItem_Click);
            // 
            // backupPlanToolStripMenuItem1
            // 
            this.backupPlanToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editBackupPlanToolStripMenuItem,
            this.removeBackupPlanToolStripMenuItem,
            this.backUpToolStripMenuItem,
            this.validateBackupDataNowToolStripMenuItem,
            this.applyRetentionSettingsToolStripMenuItem,
            this.removeUnreferencedDataNowToolStripMenuItem,
            this.clearCacheToolStripMenuItem,
            this.createTestBackupRecordsDebugOnlyToolStripMenuItem,
            this.thinBackupRecordsdebugOnlyToolStripMenuItem});
            this.backupPlanToolStripMenuItem1.Name = "backupPlanToolStripMenuItem1";
            this.backupPlanToolStripMenuItem1.Size = new System.Drawing.Size(84, 20);
            this.backupPlanToolStripMenuItem1.Text = "Backup Plan";
            // 
            // editBackupPlanToolStripMenuItem
            // 
            this.editBackupPlanToolStripMenuItem.Name = "editBackupPlanToolStripMenuItem";
            this.editBackupPlanToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.editBackupPlanToolStripMenuItem.Text = "Edit";
            // 
            // removeBackupPlanToolStripMenuItem
            // 
            this.removeBackupPlanToolStripMenuItem.Name = "removeBackupPlanToolStripMenuItem";
            this.removeBackupPlanToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.removeBackupPlanToolStripMenuItem.Text = "Remove";
            // 
            // backUpToolStripMenuItem
            // 
            this.backUpToolStripMenuItem.Name = "backUpToolStripMenuItem";
            this.backUpToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.backUpToolStripMenuItem.Text = "Back Up...";
            this.backUpToolStripMenuItem.Click += new System.EventHandler(this.backUpToolStripMenuItem_Click);
            // 
            // validateBackupDataNowToolStripMenuItem
            // 
            this.validateBackupDataNowToolStripMenuItem.Name = "validateBackupDataNowToolStripMenuItem";
            this.validateBackupDataNowToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.validateBackupDataNowToolStripMenuItem.Text = "Back Up and Validate...";
            this.validateBackupDataNowToolStripMenuItem.Click += new System.EventHandler(this.validateBackupDataNowToolStripMenuItem_Click);
            // 
            // applyRetentionSettingsToolStripMenuItem
            // 
            this.applyRetentionSettingsToolStripMenuItem.Name = "applyRetentionSettingsToolStripMenuItem";
            this.applyRetentionSettingsToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.applyRetentionSettingsToolStripMenuItem.Text = "Apply Retention Settings...";
            this.applyRetentionSettingsToolStripMenuItem.Click += new System.EventHandler(this.applyRetentionSettingsToolStripMenuItem_Click);
            // 
            // removeUnreferencedDataNowToolStripMenuItem
            // 
            this.removeUnreferencedDataNowToolStripMenuItem.Name = "removeUnreferencedDataNowToolStripMenuItem";
            this.removeUnreferencedDataNowToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.removeUnreferencedDataNowToolStripMenuItem.Text = "Remove Unreferenced Data...";
            this.removeUnreferencedDataNowToolStripMenuItem.Click += new System.EventHandler(this.removeUnreferencedDataNowToolStripMenuItem_Click);
            // 
            // clearCacheToolStripMenuItem
            // 
            this.clearCacheToolStripMenuItem.Name = "clearCacheToolStripMenuItem";
            this.clearCacheToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.clearCacheToolStripMenuItem.Text = "Clear Cache...";
            this.clearCacheToolStripMenuItem.Click += new System.EventHandler(this.clearCacheToolStripMenuItem_Click);
            // 
            // createTestBackupRecordsDebugOnlyToolStripMenuItem
            // 
            this.createTestBackupRecordsDebugOnlyToolStripMenuItem.Name = "createTestBackupRecordsDebugOnlyToolStripMenuItem";
            this.createTestBackupRecordsDebugOnlyToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.createTestBackupRecordsDebugOnlyToolStripMenuItem.Text = "Create Test Backup Records (debug only)";
            // 
            // thinBackupRecordsdebugOnlyToolStripMenuItem
            // 
            this.thinBackupRecordsdebugOnlyToolStripMenuItem.Name = "thinBackupRecordsdebugOnlyToolStripMenuItem";
            this.thinBackupRecordsdebugOnlyToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.thinBackupRecordsdebugOnlyToolStripMenuItem.Text = "Thin Backup Records (debug only)";
            // 
            // helpToolStripMenuItem1
            // 
            this.helpToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutArqToolStripMenuItem,
            this.viewHelpToolStripMenuItem,
            this.sendAgentLogToSupportToolStripMenuItem,
            this.viewCacheStatisticsToolStripMenuItem});
            this.helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
            this.helpToolStripMenuItem1.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem1.Text = "Help";
            // 
            // aboutArqToolStripMenuItem
            // 
            this.aboutArqToolStripMenuItem.Name = "aboutArqToolStripMenuItem";
            this.aboutArqToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.aboutArqToolStripMenuItem.Text = "About Arq";
            // 
            // viewHelpToolStripMenuItem
            // 
            this.viewHelpToolStripMenuItem.Name = "viewHelpToolStripMenuItem";
            this.viewHelpToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.viewHelpToolStripMenuItem.Text = "View Help...";
            // 
            // sendAgentLogToSupportToolStripMenuItem
            // 
            this.sendAgentLogToSupportToolStripMenuItem.Name = "sendAgentLogToSupportToolStripMenuItem";
            this.sendAgentLogToSupportToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.sendAgentLogToSupportToolStripMenuItem.Text = "Send Agent Log to Support...";
            this.sendAgentLogToSupportToolStripMenuItem.Click += new System.EventHandler(this.sendAgentLogToSupportToolStripMenuItem_Click);
            // 
            // viewCacheStatisticsToolStripMenuItem
            // 
            this.viewCacheStatisticsToolStripMenuItem.Name = "viewCacheStatisticsToolStripMenuItem";
            this.viewCacheStatisticsToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.viewCacheStatisticsToolStripMenuItem.Text = "View Cache Statistics...";
            this.viewCacheStatisticsToolStripMenuItem.Click += new System.EventHandler(this.viewCacheStatisticsToolStripMenuItem_Click);
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(46, 24);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // backupPlanToolStripMenuItem
            // 
            this.backupPlanToolStripMenuItem.Name = "backupPlanToolStripMenuItem";
            this.backupPlanToolStripMenuItem.Size = new System.Drawing.Size(103, 24);
            this.backupPlanToolStripMenuItem.Text = "Backup Plan";
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(55, 24);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 24);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(2);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.panel1);
            this.splitContainer1.Panel1.Controls.Add(this.sourceTreeView);
            this.splitContainer1.Panel1MinSize = 100;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Panel2.Controls.Add(this.mainTabControl);
            this.splitContainer1.Panel2.Controls.Add(this.searchPanel);
            this.splitContainer1.Panel2MinSize = 300;
            this.splitContainer1.Size = new System.Drawing.Size(891, 624);
            this.splitContainer1.SplitterDistance = 272;
            this.splitContainer1.TabIndex = 2;
            // 
            // panel1
            // 
            this.panel1.AutoSize = true;
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 624);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(272, 0);
            this.panel1.TabIndex = 3;
            // 
            // sourceTreeView
            // 
            this.sourceTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sourceTreeView.Location = new System.Drawing.Point(0, 0);
            this.sourceTreeView.Margin = new System.Windows.Forms.Padding(2);
            this.sourceTreeView.Name = "sourceTreeView";
            this.sourceTreeView.Size = new System.Drawing.Size(272, 624);
            this.sourceTreeView.TabIndex = 1;
            this.sourceTreeView.BeforeCollapse += new System.Windows.Forms.TreeViewCancelEventHandler(this.sourceTreeView_BeforeCollapse);
            this.sourceTreeView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.sourceTreeView_AfterCollapse);
            this.sourceTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.sourceTreeView_BeforeExpand);
            this.sourceTreeView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.sourceTreeView_AfterExpand);
            this.sourceTreeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.sourceTreeView_BeforeSelect);
            this.sourceTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.sourceTreeView_AfterSelect);
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.nothingSelectedTabPage);
            this.mainTabControl.Controls.Add(this.backupPlanDetailTabPage);
            this.mainTabControl.Controls.Add(this.backupFolderDetailTabPage);
            this.mainTabControl.Controls.Add(this.storageLocationDetailTabPage);
            this.mainTabControl.Controls.Add(this.premiumDashboardTabPage);
            this.mainTabControl.Controls.Add(this.activityDetailTabPage);
            this.mainTabControl.Controls.Add(this.backupRecordDetailTabPage);
            this.mainTabControl.Controls.Add(this.snapshotDetailTabPage);
            this.mainTabControl.Controls.Add(this.backupSetDetailTabPage);
            this.mainTabControl.Controls.Add(this.arq5BucketDetailTabPage);
            this.mainTabControl.Controls.Add(this.arq5CommitDetailTabPage);
            this.mainTabControl.Controls.Add(this.restoreActivityDetailTabPage);
            this.mainTabControl.Controls.Add(this.searchResultsTabPage);
            this.mainTabControl.Controls.Add(this.restoreOnlyModeTabPage);
            this.mainTabControl.Controls.Add(this.deleteActivityDetailTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 33);
            this.mainTabControl.Margin = new System.Windows.Forms.Padding(2);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(615, 591);
            this.mainTabControl.TabIndex = 0;
            this.mainTabControl.TabStop = false;
            // 
            // nothingSelectedTabPage
            // 
            this.nothingSelectedTabPage.Controls.Add(this.newStorageLocationButton);
            this.nothingSelectedTabPage.Controls.Add(this.noSelectionRestoreLabel);
            this.nothingSelectedTabPage.Controls.Add(this.newBackupPlanButton);
            this.nothingSelectedTabPage.Controls.Add(this.nothingSelectedLabel);
            this.nothingSelectedTabPage.Location = new System.Drawing.Point(4, 24);
            this.nothingSelectedTabPage.Margin = new System.Windows.Forms.Padding(2);
            this.nothingSelectedTabPage.Name = "nothingSelectedTabPage";
            this.nothingSelectedTabPage.Padding = new System.Windows.Forms.Padding(2);
            this.nothingSelectedTabPage.Size = new System.Drawing.Size(607, 563);
            this.nothingSelectedTabPage.TabIndex = 0;
            this.nothingSelectedTabPage.Text = "nothing selected";
            this.nothingSelectedTabPage.UseVisualStyleBackColor = true;
            // 
            // newStorageLocationButton
            // 
            this.newStorageLocationButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.newStorageLocationButton.Location = new System.Drawing.Point(215, 203);
            this.newStorageLocationButton.Name = "newStorageLocationButton";
            this.newStorageLocationButton.Size = new System.Drawing.Size(168, 23);
            this.newStorageLocationButton.TabIndex = 3;
            this.newStorageLocationButton.Text = "New Storage Location...";
            this.newStorageLocationButton.UseVisualStyleBackColor = true;
            // 
            // noSelectionRestoreLabel
            // 
            this.noSelectionRestoreLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.noSelectionRestoreLabel.AutoSize = true;
            this.noSelectionRestoreLabel.Location = new System.Drawing.Point(163, 179);
            this.noSelectionRestoreLabel.Name = "noSelectionRestoreLabel";
            this.noSelectionRestoreLabel.Size = new System.Drawing.Size(273, 15);
            this.noSelectionRestoreLabel.TabIndex = 2;
            this.noSelectionRestoreLabel.Text = "Need to restore files? Connect Arq to your storage:";
            // 
            // newBackupPlanButton
            // 
            this.newBackupPlanButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.newBackupPlanButton.Location = new System.Drawing.Point(215, 50);
            this.newBackupPlanButton.Margin = new System.Windows.Forms.Padding(2);
            this.newBackupPlanButton.Name = "newBackupPlanButton";
            this.newBackupPlanButton.Size = new System.Drawing.Size(168, 23);
            this.newBackupPlanButton.TabIndex = 1;
            this.newBackupPlanButton.Text = "New Backup Plan...";
            this.newBackupPlanButton.UseVisualStyleBackColor = true;
            // 
            // nothingSelectedLabel
            // 
            this.nothingSelectedLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.nothingSelectedLabel.Location = new System.Drawing.Point(5, 21);
            this.nothingSelectedLabel.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.nothingSelectedLabel.Name = "nothingSelectedLabel";
            this.nothingSelectedLabel.Size = new System.Drawing.Size(580, 24);
            this.nothingSelectedLabel.TabIndex = 0;
            this.nothingSelectedLabel.Text = "<nothingSelectedText>";
            this.nothingSelectedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // backupPlanDetailTabPage
            // 
            this.backupPlanDetailTabPage.Controls.Add(this.uuidTextBox);
            this.backupPlanDetailTabPage.Controls.Add(this.removeBackupPlanButton);
            this.backupPlanDetailTabPage.Controls.Add(this.startStopButton);
            this.backupPlanDetailTabPage.Controls.Add(this.editBackupPlanButton);
            this.backupPlanDetailTabPage.Controls.Add(this.backupPlanProgressLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.backupPlanCurrentFileLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.backupPlanProgressbar);
            this.backupPlanDetailTabPage.Controls.Add(this.showLogButton);
            this.backupPlanDetailTabPage.Controls.Add(this.activeBackupRestoreButton);
            this.backupPlanDetailTabPage.Controls.Add(this.backupPlanStatusLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.label17);
            this.backupPlanDetailTabPage.Controls.Add(this.label15);
            this.backupPlanDetailTabPage.Controls.Add(this.planCreatedLabelLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.planCreatedLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.lastBackupLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.label13);
            this.backupPlanDetailTabPage.Controls.Add(this.scheduleLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.label11);
            this.backupPlanDetailTabPage.Controls.Add(this.storedSizeProgressBar);
            this.backupPlanDetailTabPage.Controls.Add(this.storedSizeLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.storedSizeLabelLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.encryptionLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.label9);
            this.backupPlanDetailTabPage.Controls.Add(this.storageLocationLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.label7);
            this.backupPlanDetailTabPage.Controls.Add(this.selectedItemsLabel);
            this.backupPlanDetailTabPage.Controls.Add(this.label2);
            this.backupPlanDetailTabPage.Controls.Add(this.backupPlanNameLabel);
            this.backupPlanDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.backupPlanDetailTabPage.Margin = new System.Windows.Forms.Padding(2);
            this.backupPlanDetailTabPage.Name = "backupPlanDetailTabPage";
            this.backupPlanDetailTabPage.Padding = new System.Windows.Forms.Padding(2);
            this.backupPlanDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.backupPlanDetailTabPage.TabIndex = 1;
            this.backupPlanDetailTabPage.Text = "backup plan";
            this.backupPlanDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // uuidTextBox
            // 
            this.uuidTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.uuidTextBox.Location = new System.Drawing.Point(128, 193);
            this.uuidTextBox.Name = "uuidTextBox";
            this.uuidTextBox.ReadOnly = true;
            this.uuidTextBox.Size = new System.Drawing.Size(295, 16);
            this.uuidTextBox.TabIndex = 23;
            this.uuidTextBox.TabStop = false;
            // 
            // removeBackupPlanButton
            // 
            this.removeBackupPlanButton.Location = new System.Drawing.Point(205, 333);
            this.removeBackupPlanButton.Name = "removeBackupPlanButton";
            this.removeBackupPlanButton.Size = new System.Drawing.Size(75, 23);
            this.removeBackupPlanButton.TabIndex = 22;
            this.removeBackupPlanButton.Text = "Remove...";
            this.removeBackupPlanButton.UseVisualStyleBackColor = true;
            // 
            // startStopButton
            // 
            this.startStopButton.Location = new System.Drawing.Point(104, 333);
            this.startStopButton.Name = "startStopButton";
            this.startStopButton.Size = new System.Drawing.Size(95, 23);
            this.startStopButton.TabIndex = 21;
            this.startStopButton.Text = "Back Up Now";
            this.startStopButton.UseVisualStyleBackColor = true;
            // 
            // editBackupPlanButton
            // 
            this.editBackupPlanButton.Location = new System.Drawing.Point(23, 333);
            this.editBackupPlanButton.Name = "editBackupPlanButton";
            this.editBackupPlanButton.Size = new System.Drawing.Size(75, 23);
            this.editBackupPlanButton.TabIndex = 20;
            this.editBackupPlanButton.Text = "Edit...";
            this.editBackupPlanButton.UseVisualStyleBackColor = true;
            // 
            // backupPlanProgressLabel
            // 
            this.backupPlanProgressLabel.AutoSize = true;
            this.backupPlanProgressLabel.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.backupPlanProgressLabel.Location = new System.Drawing.Point(125, 303);
            this.backupPlanProgressLabel.Name = "backupPlanProgressLabel";
            this.backupPlanProgressLabel.Size = new System.Drawing.Size(193, 13);
            this.backupPlanProgressLabel.TabIndex = 19;
            this.backupPlanProgressLabel.Text = "(backupPlanProgressLabel) 0 of 5 GB";
            // 
            // backupPlanCurrentFileLabel
            // 
            this.backupPlanCurrentFileLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupPlanCurrentFileLabel.AutoEllipsis = true;
            this.backupPlanCurrentFileLabel.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.backupPlanCurrentFileLabel.Location = new System.Drawing.Point(125, 283);
            this.backupPlanCurrentFileLabel.Name = "backupPlanCurrentFileLabel";
            this.backupPlanCurrentFileLabel.Size = new System.Drawing.Size(473, 16);
            this.backupPlanCurrentFileLabel.TabIndex = 18;
            this.backupPlanCurrentFileLabel.Text = "(backupPlanCurrentFileLabel) (Scanning)";
            // 
            // backupPlanProgressbar
            // 
            this.backupPlanProgressbar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupPlanProgressbar.Location = new System.Drawing.Point(128, 267);
            this.backupPlanProgressbar.Name = "backupPlanProgressbar";
            this.backupPlanProgressbar.Size = new System.Drawing.Size(470, 10);
            this.backupPlanProgressbar.TabIndex = 17;
            // 
            // showLogButton
            // 
            this.showLogButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.showLogButton.Location = new System.Drawing.Point(523, 238);
            this.showLogButton.Name = "showLogButton";
            this.showLogButton.Size = new System.Drawing.Size(75, 23);
            this.showLogButton.TabIndex = 16;
            this.showLogButton.Text = "Show Log";
            this.showLogButton.UseVisualStyleBackColor = true;
            // 
            // activeBackupRestoreButton
            // 
            this.activeBackupRestoreButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.activeBackupRestoreButton.Location = new System.Drawing.Point(422, 166);
            this.activeBackupRestoreButton.Name = "activeBackupRestoreButton";
            this.activeBackupRestoreButton.Size = new System.Drawing.Size(176, 23);
            this.activeBackupRestoreButton.TabIndex = 15;
            this.activeBackupRestoreButton.Text = "View Latest Backup Record...";
            this.activeBackupRestoreButton.UseVisualStyleBackColor = true;
            // 
            // backupPlanStatusLabel
            // 
            this.backupPlanStatusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupPlanStatusLabel.AutoEllipsis = true;
            this.backupPlanStatusLabel.Location = new System.Drawing.Point(125, 242);
            this.backupPlanStatusLabel.Name = "backupPlanStatusLabel";
            this.backupPlanStatusLabel.Size = new System.Drawing.Size(392, 15);
            this.backupPlanStatusLabel.TabIndex = 14;
            this.backupPlanStatusLabel.Text = "(backupPlanStatusLabel)";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(20, 242);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(42, 15);
            this.label17.TabIndex = 13;
            this.label17.Text = "Status:";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(20, 194);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(37, 15);
            this.label15.TabIndex = 11;
            this.label15.Text = "UUID:";
            // 
            // planCreatedLabelLabel
            // 
            this.planCreatedLabelLabel.AutoSize = true;
            this.planCreatedLabelLabel.Location = new System.Drawing.Point(20, 218);
            this.planCreatedLabelLabel.Name = "planCreatedLabelLabel";
            this.planCreatedLabelLabel.Size = new System.Drawing.Size(80, 15);
            this.planCreatedLabelLabel.TabIndex = 27;
            this.planCreatedLabelLabel.Text = "Plan created:";
            // 
            // planCreatedLabel
            // 
            this.planCreatedLabel.AutoSize = true;
            this.planCreatedLabel.Location = new System.Drawing.Point(125, 218);
            this.planCreatedLabel.Name = "planCreatedLabel";
            this.planCreatedLabel.Size = new System.Drawing.Size(100, 15);
            this.planCreatedLabel.TabIndex = 28;
            this.planCreatedLabel.Text = "(planCreatedLabel)";
            // 
            // lastBackupLabel
            // 
            this.lastBackupLabel.AutoSize = true;
            this.lastBackupLabel.Location = new System.Drawing.Point(125, 170);
            this.lastBackupLabel.Name = "lastBackupLabel";
            this.lastBackupLabel.Size = new System.Drawing.Size(100, 15);
            this.lastBackupLabel.TabIndex = 10;
            this.lastBackupLabel.Text = "(lastBackupLabel)";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(20, 170);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(73, 15);
            this.label13.TabIndex = 9;
            this.label13.Text = "Last Backup:";
            // 
            // scheduleLabel
            // 
            this.scheduleLabel.AutoSize = true;
            this.scheduleLabel.Location = new System.Drawing.Point(125, 146);
            this.scheduleLabel.Name = "scheduleLabel";
            this.scheduleLabel.Size = new System.Drawing.Size(90, 15);
            this.scheduleLabel.TabIndex = 8;
            this.scheduleLabel.Text = "(scheduleLabel)";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(20, 146);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(58, 15);
            this.label11.TabIndex = 7;
            this.label11.Text = "Schedule:";
            // 
            // encryptionLabel
            // 
            this.encryptionLabel.AutoSize = true;
            this.encryptionLabel.Location = new System.Drawing.Point(125, 98);
            this.encryptionLabel.Name = "encryptionLabel";
            this.encryptionLabel.Size = new System.Drawing.Size(100, 15);
            this.encryptionLabel.TabIndex = 6;
            this.encryptionLabel.Text = "(encryptionLabel)";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(20, 98);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(67, 15);
            this.label9.TabIndex = 5;
            this.label9.Text = "Encryption:";
            // 
            // storedSizeLabelLabel
            // 
            this.storedSizeLabelLabel.AutoSize = true;
            this.storedSizeLabelLabel.Location = new System.Drawing.Point(20, 122);
            this.storedSizeLabelLabel.Name = "storedSizeLabelLabel";
            this.storedSizeLabelLabel.Size = new System.Drawing.Size(73, 15);
            this.storedSizeLabelLabel.TabIndex = 24;
            this.storedSizeLabelLabel.Text = "Stored Size:";
            this.storedSizeLabelLabel.Visible = false;
            // 
            // storedSizeLabel
            // 
            this.storedSizeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.storedSizeLabel.AutoSize = false;
            this.storedSizeLabel.Location = new System.Drawing.Point(125, 122);
            this.storedSizeLabel.Name = "storedSizeLabel";
            this.storedSizeLabel.Size = new System.Drawing.Size(313, 15);
            this.storedSizeLabel.TabIndex = 25;
            this.storedSizeLabel.Text = "";
            this.storedSizeLabel.Visible = false;
            // 
            // storedSizeProgressBar
            // 
            this.storedSizeProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.storedSizeProgressBar.Location = new System.Drawing.Point(448, 122);
            this.storedSizeProgressBar.Name = "storedSizeProgressBar";
            this.storedSizeProgressBar.Size = new System.Drawing.Size(150, 15);
            this.storedSizeProgressBar.TabIndex = 26;
            this.storedSizeProgressBar.Visible = false;
            // 
            // storageLocationLabel
            // 
            this.storageLocationLabel.AutoSize = true;
            this.storageLocationLabel.Location = new System.Drawing.Point(125, 74);
            this.storageLocationLabel.Name = "storageLocationLabel";
            this.storageLocationLabel.Size = new System.Drawing.Size(128, 15);
            this.storageLocationLabel.TabIndex = 4;
            this.storageLocationLabel.Text = "(storageLocationLabel)";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(20, 74);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(99, 15);
            this.label7.TabIndex = 3;
            this.label7.Text = "Storage Location:";
            // 
            // selectedItemsLabel
            // 
            this.selectedItemsLabel.AutoSize = true;
            this.selectedItemsLabel.Location = new System.Drawing.Point(125, 50);
            this.selectedItemsLabel.Name = "selectedItemsLabel";
            this.selectedItemsLabel.Size = new System.Drawing.Size(115, 15);
            this.selectedItemsLabel.TabIndex = 2;
            this.selectedItemsLabel.Text = "(selectedItemsLabel)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 50);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(86, 15);
            this.label2.TabIndex = 1;
            this.label2.Text = "Selected Items:";
            // 
            // backupPlanNameLabel
            // 
            this.backupPlanNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupPlanNameLabel.Location = new System.Drawing.Point(20, 20);
            this.backupPlanNameLabel.Name = "backupPlanNameLabel";
            this.backupPlanNameLabel.Size = new System.Drawing.Size(626, 27);
            this.backupPlanNameLabel.TabIndex = 0;
            this.backupPlanNameLabel.Text = "backupPlanNameLabel";
            // 
            // backupFolderDetailTabPage
            // 
            this.backupFolderDetailTabPage.Controls.Add(this.backupFolderStorageClassLabel);
            this.backupFolderDetailTabPage.Controls.Add(this.backupFolderStorageClassLabelLabel);
            this.backupFolderDetailTabPage.Controls.Add(this.backupFolderPathLabel);
            this.backupFolderDetailTabPage.Controls.Add(this.backupFolderUUIDLabel);
            this.backupFolderDetailTabPage.Controls.Add(this.label6);
            this.backupFolderDetailTabPage.Controls.Add(this.label5);
            this.backupFolderDetailTabPage.Controls.Add(this.backupFolderNameLabel);
            this.backupFolderDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.backupFolderDetailTabPage.Name = "backupFolderDetailTabPage";
            this.backupFolderDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.backupFolderDetailTabPage.TabIndex = 2;
            this.backupFolderDetailTabPage.Text = "backup folder";
            this.backupFolderDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // backupFolderStorageClassLabel
            // 
            this.backupFolderStorageClassLabel.AutoSize = true;
            this.backupFolderStorageClassLabel.Location = new System.Drawing.Point(106, 82);
            this.backupFolderStorageClassLabel.Name = "backupFolderStorageClassLabel";
            this.backupFolderStorageClassLabel.Size = new System.Drawing.Size(182, 15);
            this.backupFolderStorageClassLabel.TabIndex = 6;
            this.backupFolderStorageClassLabel.Text = "(backupFolderStorageClassLabel)";
            this.backupFolderStorageClassLabel.UseMnemonic = false;
            // 
            // backupFolderStorageClassLabelLabel
            // 
            this.backupFolderStorageClassLabelLabel.AutoSize = true;
            this.backupFolderStorageClassLabelLabel.Location = new System.Drawing.Point(12, 82);
            this.backupFolderStorageClassLabelLabel.Name = "backupFolderStorageClassLabelLabel";
            this.backupFolderStorageClassLabelLabel.Size = new System.Drawing.Size(80, 15);
            this.backupFolderStorageClassLabelLabel.TabIndex = 5;
            this.backupFolderStorageClassLabelLabel.Text = "Storage Class:";
            // 
            // backupFolderPathLabel
            // 
            this.backupFolderPathLabel.AutoSize = true;
            this.backupFolderPathLabel.Location = new System.Drawing.Point(106, 67);
            this.backupFolderPathLabel.Name = "backupFolderPathLabel";
            this.backupFolderPathLabel.Size = new System.Drawing.Size(139, 15);
            this.backupFolderPathLabel.TabIndex = 4;
            this.backupFolderPathLabel.Text = "(backupFolderPathLabel)";
            this.backupFolderPathLabel.UseMnemonic = false;
            // 
            // backupFolderUUIDLabel
            // 
            this.backupFolderUUIDLabel.AutoSize = true;
            this.backupFolderUUIDLabel.Location = new System.Drawing.Point(106, 52);
            this.backupFolderUUIDLabel.Name = "backupFolderUUIDLabel";
            this.backupFolderUUIDLabel.Size = new System.Drawing.Size(142, 15);
            this.backupFolderUUIDLabel.TabIndex = 3;
            this.backupFolderUUIDLabel.Text = "(backupFolderUUIDLabel)";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 67);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(34, 15);
            this.label6.TabIndex = 2;
            this.label6.Text = "Path:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 52);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(37, 15);
            this.label5.TabIndex = 1;
            this.label5.Text = "UUID:";
            // 
            // backupFolderNameLabel
            // 
            this.backupFolderNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupFolderNameLabel.Location = new System.Drawing.Point(12, 20);
            this.backupFolderNameLabel.Name = "backupFolderNameLabel";
            this.backupFolderNameLabel.Size = new System.Drawing.Size(653, 32);
            this.backupFolderNameLabel.TabIndex = 0;
            this.backupFolderNameLabel.Text = "(backupFolderNameLabel)";
            // 
            // storageLocationDetailTabPage
            // 
            this.storageLocationDetailTabPage.Controls.Add(this.uploadBackupSetButton);
            this.storageLocationDetailTabPage.Controls.Add(this.dualStackCheckBox);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationPictureBox);
            this.storageLocationDetailTabPage.Controls.Add(this.clearStorageLocationCacheButton);
            this.storageLocationDetailTabPage.Controls.Add(this.editStorageLocationButton);
            this.storageLocationDetailTabPage.Controls.Add(this.removeStorageLocationButton);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationHostnameLabel);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationPathLabel);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationAccountLabel);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationTypeLabel);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationHostnameLabelLabel);
            this.storageLocationDetailTabPage.Controls.Add(this.label3);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationAccountLabelLabel);
            this.storageLocationDetailTabPage.Controls.Add(this.label1);
            this.storageLocationDetailTabPage.Controls.Add(this.editStorageLocationNameButton);
            this.storageLocationDetailTabPage.Controls.Add(this.storageLocationNameLabel);
            this.storageLocationDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.storageLocationDetailTabPage.Name = "storageLocationDetailTabPage";
            this.storageLocationDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.storageLocationDetailTabPage.TabIndex = 3;
            this.storageLocationDetailTabPage.Text = "storage location detail";
            this.storageLocationDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // premiumDashboardTabPage
            // 
            this.premiumDashboardTabPage.Location = new System.Drawing.Point(4, 24);
            this.premiumDashboardTabPage.Name = "premiumDashboardTabPage";
            this.premiumDashboardTabPage.Size = new System.Drawing.Size(607, 563);
            this.premiumDashboardTabPage.TabIndex = 15;
            this.premiumDashboardTabPage.Text = "premium dashboard";
            this.premiumDashboardTabPage.UseVisualStyleBackColor = true;
            // 
            // dualStackCheckBox
            // 
            this.dualStackCheckBox.AutoSize = true;
            this.dualStackCheckBox.Location = new System.Drawing.Point(100, 187);
            this.dualStackCheckBox.Name = "dualStackCheckBox";
            this.dualStackCheckBox.Size = new System.Drawing.Size(183, 19);
            this.dualStackCheckBox.TabIndex = 14;
            this.dualStackCheckBox.Text = "Use Dual-Stack AWS Endpoint";
            this.dualStackCheckBox.UseVisualStyleBackColor = true;
            // 
            // storageLocationPictureBox
            // 
            this.storageLocationPictureBox.Location = new System.Drawing.Point(23, 23);
            this.storageLocationPictureBox.Name = "storageLocationPictureBox";
            this.storageLocationPictureBox.Size = new System.Drawing.Size(64, 64);
            this.storageLocationPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.storageLocationPictureBox.TabIndex = 13;
            this.storageLocationPictureBox.TabStop = false;
            // 
            // clearStorageLocationCacheButton
            // 
            this.clearStorageLocationCacheButton.Location = new System.Drawing.Point(209, 219);
            this.clearStorageLocationCacheButton.Name = "clearStorageLocationCacheButton";
            this.clearStorageLocationCacheButton.Size = new System.Drawing.Size(87, 23);
            this.clearStorageLocationCacheButton.TabIndex = 12;
            this.clearStorageLocationCacheButton.Text = "Clear Cache";
            this.clearStorageLocationCacheButton.UseVisualStyleBackColor = true;
            // 
            // editStorageLocationButton
            // 
            this.editStorageLocationButton.Location = new System.Drawing.Point(116, 219);
            this.editStorageLocationButton.Name = "editStorageLocationButton";
            this.editStorageLocationButton.Size = new System.Drawing.Size(87, 23);
            this.editStorageLocationButton.TabIndex = 11;
            this.editStorageLocationButton.Text = "Edit...";
            this.editStorageLocationButton.UseVisualStyleBackColor = true;
            // 
            // removeStorageLocationButton
            // 
            this.removeStorageLocationButton.Location = new System.Drawing.Point(23, 219);
            this.removeStorageLocationButton.Name = "removeStorageLocationButton";
            this.removeStorageLocationButton.Size = new System.Drawing.Size(87, 23);
            this.removeStorageLocationButton.TabIndex = 10;
            this.removeStorageLocationButton.Text = "Remove...";
            this.removeStorageLocationButton.UseVisualStyleBackColor = true;
            // 
            // storageLocationHostnameLabel
            // 
            this.storageLocationHostnameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.storageLocationHostnameLabel.Location = new System.Drawing.Point(97, 168);
            this.storageLocationHostnameLabel.Name = "storageLocationHostnameLabel";
            this.storageLocationHostnameLabel.Size = new System.Drawing.Size(549, 15);
            this.storageLocationHostnameLabel.TabIndex = 9;
            this.storageLocationHostnameLabel.Text = "(storageLocationHostnameLabel)";
            // 
            // storageLocationPathLabel
            // 
            this.storageLocationPathLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.storageLocationPathLabel.Location = new System.Drawing.Point(97, 128);
            this.storageLocationPathLabel.Name = "storageLocationPathLabel";
            this.storageLocationPathLabel.Size = new System.Drawing.Size(549, 15);
            this.storageLocationPathLabel.TabIndex = 8;
            this.storageLocationPathLabel.Text = "(storageLocationPathLabel)";
            // 
            // storageLocationAccountLabel
            // 
            this.storageLocationAccountLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.storageLocationAccountLabel.Location = new System.Drawing.Point(97, 148);
            this.storageLocationAccountLabel.Name = "storageLocationAccountLabel";
            this.storageLocationAccountLabel.Size = new System.Drawing.Size(549, 15);
            this.storageLocationAccountLabel.TabIndex = 7;
            this.storageLocationAccountLabel.Text = "(storageLocationAccountLabel)";
            // 
            // storageLocationTypeLabel
            // 
            this.storageLocationTypeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.storageLocationTypeLabel.Location = new System.Drawing.Point(97, 108);
            this.storageLocationTypeLabel.Name = "storageLocationTypeLabel";
            this.storageLocationTypeLabel.Size = new System.Drawing.Size(549, 15);
            this.storageLocationTypeLabel.TabIndex = 6;
            this.storageLocationTypeLabel.Text = "(storageLocationTypeLabel)";
            // 
            // storageLocationHostnameLabelLabel
            // 
            this.storageLocationHostnameLabelLabel.AutoSize = true;
            this.storageLocationHostnameLabelLabel.Location = new System.Drawing.Point(20, 168);
            this.storageLocationHostnameLabelLabel.Name = "storageLocationHostnameLabelLabel";
            this.storageLocationHostnameLabelLabel.Size = new System.Drawing.Size(65, 15);
            this.storageLocationHostnameLabelLabel.TabIndex = 5;
            this.storageLocationHostnameLabelLabel.Text = "Hostname:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(20, 128);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(34, 15);
            this.label3.TabIndex = 4;
            this.label3.Text = "Path:";
            // 
            // storageLocationAccountLabelLabel
            // 
            this.storageLocationAccountLabelLabel.AutoSize = true;
            this.storageLocationAccountLabelLabel.Location = new System.Drawing.Point(20, 148);
            this.storageLocationAccountLabelLabel.Name = "storageLocationAccountLabelLabel";
            this.storageLocationAccountLabelLabel.Size = new System.Drawing.Size(55, 15);
            this.storageLocationAccountLabelLabel.TabIndex = 3;
            this.storageLocationAccountLabelLabel.Text = "Account:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 108);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(34, 15);
            this.label1.TabIndex = 2;
            this.label1.Text = "Type:";
            // 
            // editStorageLocationNameButton
            // 
            this.editStorageLocationNameButton.Location = new System.Drawing.Point(114, 48);
            this.editStorageLocationNameButton.Name = "editStorageLocationNameButton";
            this.editStorageLocationNameButton.Size = new System.Drawing.Size(87, 23);
            this.editStorageLocationNameButton.TabIndex = 1;
            this.editStorageLocationNameButton.Text = "Edit Name...";
            this.editStorageLocationNameButton.UseVisualStyleBackColor = true;
            // 
            // storageLocationNameLabel
            // 
            this.storageLocationNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.storageLocationNameLabel.Location = new System.Drawing.Point(111, 23);
            this.storageLocationNameLabel.Name = "storageLocationNameLabel";
            this.storageLocationNameLabel.Size = new System.Drawing.Size(451, 22);
            this.storageLocationNameLabel.TabIndex = 0;
            this.storageLocationNameLabel.Text = "storageLocationNameLabel";
            // 
            // activityDetailTabPage
            // 
            this.activityDetailTabPage.Controls.Add(this.activityLogTextBox);
            this.activityDetailTabPage.Controls.Add(this.panel9);
            this.activityDetailTabPage.Controls.Add(this.activityErrorsPanel);
            this.activityDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.activityDetailTabPage.Name = "activityDetailTabPage";
            this.activityDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.activityDetailTabPage.TabIndex = 4;
            this.activityDetailTabPage.Text = "activity detail";
            this.activityDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // activityErrorsPanel
            // 
            this.activityErrorsPanel.Controls.Add(this.activityErrorsGridView);
            this.activityErrorsPanel.Controls.Add(this.activityErrorsButtonPanel);
            this.activityErrorsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.activityErrorsPanel.Location = new System.Drawing.Point(0, 125);
            this.activityErrorsPanel.Name = "activityErrorsPanel";
            this.activityErrorsPanel.Size = new System.Drawing.Size(607, 250);
            this.activityErrorsPanel.TabIndex = 12;
            this.activityErrorsPanel.Visible = false;
            // 
            // activityErrorsGridView
            // 
            this.activityErrorsGridView.AllowUserToAddRows = false;
            this.activityErrorsGridView.AllowUserToDeleteRows = false;
            this.activityErrorsGridView.AllowUserToResizeRows = false;
            this.activityErrorsGridView.AutoGenerateColumns = false;
            this.activityErrorsGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.activityErrorsGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.activityErrorsGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.activityErrorSeverityColumn,
            this.activityErrorPathColumn,
            this.activityErrorMessageColumn});
            this.activityErrorsGridView.ContextMenuStrip = this.activityErrorsContextMenu;
            this.activityErrorsGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.activityErrorsGridView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.activityErrorsGridView.Location = new System.Drawing.Point(0, 0);
            this.activityErrorsGridView.MultiSelect = true;
            this.activityErrorsGridView.Name = "activityErrorsGridView";
            this.activityErrorsGridView.ReadOnly = true;
            this.activityErrorsGridView.RowHeadersVisible = false;
            this.activityErrorsGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.activityErrorsGridView.Size = new System.Drawing.Size(607, 215);
            this.activityErrorsGridView.TabIndex = 0;
            this.activityErrorsGridView.SelectionChanged += new System.EventHandler(this.activityErrorsGridView_SelectionChanged);
            // 
            // activityErrorSeverityColumn
            // 
            this.activityErrorSeverityColumn.DataPropertyName = "SeverityLabel";
            this.activityErrorSeverityColumn.HeaderText = "Severity";
            this.activityErrorSeverityColumn.Name = "activityErrorSeverityColumn";
            this.activityErrorSeverityColumn.ReadOnly = true;
            this.activityErrorSeverityColumn.FillWeight = 10F;
            // 
            // activityErrorPathColumn
            // 
            this.activityErrorPathColumn.DataPropertyName = "LocalPathWindows";
            this.activityErrorPathColumn.HeaderText = "Path";
            this.activityErrorPathColumn.Name = "activityErrorPathColumn";
            this.activityErrorPathColumn.ReadOnly = true;
            this.activityErrorPathColumn.FillWeight = 45F;
            // 
            // activityErrorMessageColumn
            // 
            this.activityErrorMessageColumn.DataPropertyName = "DisplayMessage";
            this.activityErrorMessageColumn.HeaderText = "Error";
            this.activityErrorMessageColumn.Name = "activityErrorMessageColumn";
            this.activityErrorMessageColumn.ReadOnly = true;
            this.activityErrorMessageColumn.FillWeight = 45F;
            // 
            // activityErrorsButtonPanel
            // 
            this.activityErrorsButtonPanel.Controls.Add(this.activityErrorsIgnoreButton);
            this.activityErrorsButtonPanel.Controls.Add(this.activityErrorsShowInExplorerButton);
            this.activityErrorsButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.activityErrorsButtonPanel.Location = new System.Drawing.Point(0, 215);
            this.activityErrorsButtonPanel.Name = "activityErrorsButtonPanel";
            this.activityErrorsButtonPanel.Size = new System.Drawing.Size(607, 35);
            this.activityErrorsButtonPanel.TabIndex = 1;
            // 
            // activityErrorsIgnoreButton
            // 
            this.activityErrorsIgnoreButton.Enabled = false;
            this.activityErrorsIgnoreButton.Location = new System.Drawing.Point(6, 6);
            this.activityErrorsIgnoreButton.Name = "activityErrorsIgnoreButton";
            this.activityErrorsIgnoreButton.Size = new System.Drawing.Size(140, 23);
            this.activityErrorsIgnoreButton.TabIndex = 0;
            this.activityErrorsIgnoreButton.Text = "Exclude...";
            this.activityErrorsIgnoreButton.UseVisualStyleBackColor = true;
            this.activityErrorsIgnoreButton.Click += new System.EventHandler(this.activityErrorsIgnoreButton_Click);
            // 
            // activityErrorsShowInExplorerButton
            // 
            this.activityErrorsShowInExplorerButton.Enabled = false;
            this.activityErrorsShowInExplorerButton.Location = new System.Drawing.Point(152, 6);
            this.activityErrorsShowInExplorerButton.Name = "activityErrorsShowInExplorerButton";
            this.activityErrorsShowInExplorerButton.Size = new System.Drawing.Size(130, 23);
            this.activityErrorsShowInExplorerButton.TabIndex = 1;
            this.activityErrorsShowInExplorerButton.Text = "Show in Explorer";
            this.activityErrorsShowInExplorerButton.UseVisualStyleBackColor = true;
            this.activityErrorsShowInExplorerButton.Click += new System.EventHandler(this.activityErrorsShowInExplorerButton_Click);
            // 
            // activityErrorsContextMenu
            // 
            this.activityErrorsContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.activityErrorsIgnoreMenuItem,
            this.activityErrorsCopyPathMenuItem,
            this.activityErrorsShowInExplorerMenuItem});
            this.activityErrorsContextMenu.Name = "activityErrorsContextMenu";
            this.activityErrorsContextMenu.Size = new System.Drawing.Size(181, 70);
            this.activityErrorsContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.activityErrorsContextMenu_Opening);
            // 
            // activityErrorsIgnoreMenuItem
            // 
            this.activityErrorsIgnoreMenuItem.Name = "activityErrorsIgnoreMenuItem";
            this.activityErrorsIgnoreMenuItem.Size = new System.Drawing.Size(180, 22);
            this.activityErrorsIgnoreMenuItem.Text = "Exclude...";
            this.activityErrorsIgnoreMenuItem.Click += new System.EventHandler(this.activityErrorsIgnoreButton_Click);
            // 
            // activityErrorsCopyPathMenuItem
            // 
            this.activityErrorsCopyPathMenuItem.Name = "activityErrorsCopyPathMenuItem";
            this.activityErrorsCopyPathMenuItem.Size = new System.Drawing.Size(180, 22);
            this.activityErrorsCopyPathMenuItem.Text = "Copy Path";
            this.activityErrorsCopyPathMenuItem.Click += new System.EventHandler(this.activityErrorsCopyPathButton_Click);
            // 
            // activityErrorsShowInExplorerMenuItem
            // 
            this.activityErrorsShowInExplorerMenuItem.Name = "activityErrorsShowInExplorerMenuItem";
            this.activityErrorsShowInExplorerMenuItem.Size = new System.Drawing.Size(180, 22);
            this.activityErrorsShowInExplorerMenuItem.Text = "Show in Explorer";
            this.activityErrorsShowInExplorerMenuItem.Click += new System.EventHandler(this.activityErrorsShowInExplorerButton_Click);
            // 
            // activityLogTextBox
            // 
            this.activityLogTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.activityLogTextBox.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.activityLogTextBox.Location = new System.Drawing.Point(0, 125);
            this.activityLogTextBox.Multiline = true;
            this.activityLogTextBox.Name = "activityLogTextBox";
            this.activityLogTextBox.ReadOnly = true;
            this.activityLogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.activityLogTextBox.Size = new System.Drawing.Size(607, 438);
            this.activityLogTextBox.TabIndex = 10;
            this.activityLogTextBox.TabStop = false;
            this.activityLogTextBox.Text = "(activityLogTextBox)";
            // 
            // panel9
            // 
            this.panel9.Controls.Add(this.activityHeaderLabelLabel);
            this.panel9.Controls.Add(this.activityHeaderLabel);
            this.panel9.Controls.Add(this.activityProcessedLabel);
            this.panel9.Controls.Add(this.label12);
            this.panel9.Controls.Add(this.label21);
            this.panel9.Controls.Add(this.activityBackupPlanLabel);
            this.panel9.Controls.Add(this.activityDurationLabel);
            this.panel9.Controls.Add(this.label16);
            this.panel9.Controls.Add(this.activityErrorsLabel);
            this.panel9.Controls.Add(this.label18);
            this.panel9.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel9.Location = new System.Drawing.Point(0, 0);
            this.panel9.Name = "panel9";
            this.panel9.Size = new System.Drawing.Size(607, 125);
            this.panel9.TabIndex = 11;
            // 
            // activityHeaderLabelLabel
            // 
            this.activityHeaderLabelLabel.AutoSize = true;
            this.activityHeaderLabelLabel.Location = new System.Drawing.Point(3, 11);
            this.activityHeaderLabelLabel.Name = "activityHeaderLabelLabel";
            this.activityHeaderLabelLabel.Size = new System.Drawing.Size(49, 15);
            this.activityHeaderLabelLabel.TabIndex = 0;
            this.activityHeaderLabelLabel.Text = "Backup:";
            // 
            // activityHeaderLabel
            // 
            this.activityHeaderLabel.AutoSize = true;
            this.activityHeaderLabel.Location = new System.Drawing.Point(109, 11);
            this.activityHeaderLabel.Name = "activityHeaderLabel";
            this.activityHeaderLabel.Size = new System.Drawing.Size(119, 15);
            this.activityHeaderLabel.TabIndex = 1;
            this.activityHeaderLabel.Text = "(activityHeaderLabel)";
            // 
            // activityProcessedLabel
            // 
            this.activityProcessedLabel.AutoSize = true;
            this.activityProcessedLabel.Location = new System.Drawing.Point(109, 51);
            this.activityProcessedLabel.Name = "activityProcessedLabel";
            this.activityProcessedLabel.Size = new System.Drawing.Size(134, 15);
            this.activityProcessedLabel.TabIndex = 9;
            this.activityProcessedLabel.Text = "(activityProcessedLabel)";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(3, 31);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(75, 15);
            this.label12.TabIndex = 2;
            this.label12.Text = "Backup plan:";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(3, 71);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(56, 15);
            this.label21.TabIndex = 8;
            this.label21.Text = "Duration:";
            // 
            // activityBackupPlanLabel
            // 
            this.activityBackupPlanLabel.AutoSize = true;
            this.activityBackupPlanLabel.Location = new System.Drawing.Point(109, 31);
            this.activityBackupPlanLabel.Name = "activityBackupPlanLabel";
            this.activityBackupPlanLabel.Size = new System.Drawing.Size(143, 15);
            this.activityBackupPlanLabel.TabIndex = 3;
            this.activityBackupPlanLabel.Text = "(activityBackupPlanLabel)";
            // 
            // activityDurationLabel
            // 
            this.activityDurationLabel.AutoSize = true;
            this.activityDurationLabel.Location = new System.Drawing.Point(109, 71);
            this.activityDurationLabel.Name = "activityDurationLabel";
            this.activityDurationLabel.Size = new System.Drawing.Size(127, 15);
            this.activityDurationLabel.TabIndex = 7;
            this.activityDurationLabel.Text = "(activityDurationLabel)";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(3, 51);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(63, 15);
            this.label16.TabIndex = 4;
            this.label16.Text = "Processed:";
            // 
            // activityErrorsLabel
            // 
            this.activityErrorsLabel.AutoSize = true;
            this.activityErrorsLabel.Location = new System.Drawing.Point(109, 91);
            this.activityErrorsLabel.Name = "activityErrorsLabel";
            this.activityErrorsLabel.Size = new System.Drawing.Size(111, 15);
            this.activityErrorsLabel.TabIndex = 6;
            this.activityErrorsLabel.Text = "(activityErrorsLabel)";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(3, 91);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(40, 15);
            this.label18.TabIndex = 5;
            this.label18.Text = "Errors:";
            // 
            // backupRecordDetailTabPage
            // 
            this.backupRecordDetailTabPage.Controls.Add(this.backupRecordTreeListView);
            this.backupRecordDetailTabPage.Controls.Add(this.topPanel);
            this.backupRecordDetailTabPage.Controls.Add(this.bottomPanel);
            this.backupRecordDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.backupRecordDetailTabPage.Name = "backupRecordDetailTabPage";
            this.backupRecordDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.backupRecordDetailTabPage.TabIndex = 5;
            this.backupRecordDetailTabPage.Text = "backup record detail";
            this.backupRecordDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // backupRecordTreeListView
            // 
            this.backupRecordTreeListView.AllColumns.Add(this.backupRecordNameColumn);
            this.backupRecordTreeListView.AllColumns.Add(this.backupRecordChangeColumn);
            this.backupRecordTreeListView.AllColumns.Add(this.backupRecordLastModDescription);
            this.backupRecordTreeListView.AllColumns.Add(this.backupRecordSizeColumn);
            this.backupRecordTreeListView.AllColumns.Add(this.backupRecordFilesColumn);
            this.backupRecordTreeListView.CellEditUseWholeCell = false;
            this.backupRecordTreeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.backupRecordNameColumn,
            this.backupRecordChangeColumn,
            this.backupRecordLastModDescription,
            this.backupRecordSizeColumn,
            this.backupRecordFilesColumn});
            this.backupRecordTreeListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.backupRecordTreeListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.backupRecordTreeListView.HideSelection = false;
            this.backupRecordTreeListView.Location = new System.Drawing.Point(0, 40);
            this.backupRecordTreeListView.Name = "backupRecordTreeListView";
            this.backupRecordTreeListView.SelectColumnsOnRightClick = false;
            this.backupRecordTreeListView.SelectColumnsOnRightClickBehaviour = BrightIdeasSoftware.ObjectListView.ColumnSelectBehaviour.None;
            this.backupRecordTreeListView.ShowGroups = false;
            this.backupRecordTreeListView.Size = new System.Drawing.Size(607, 483);
            this.backupRecordTreeListView.TabIndex = 4;
            this.backupRecordTreeListView.UseCompatibleStateImageBehavior = false;
            this.backupRecordTreeListView.View = System.Windows.Forms.View.Details;
            this.backupRecordTreeListView.VirtualMode = true;
            // 
            // backupRecordNameColumn
            // 
            this.backupRecordNameColumn.AspectName = "Name";
            this.backupRecordNameColumn.FillsFreeSpace = true;
            this.backupRecordNameColumn.IsEditable = false;
            this.backupRecordNameColumn.Sortable = false;
            this.backupRecordNameColumn.Text = "Item";
            this.backupRecordNameColumn.Width = 260;
            // 
            // backupRecordChangeColumn
            // 
            this.backupRecordChangeColumn.AspectName = "ChangeDescription";
            this.backupRecordChangeColumn.IsEditable = false;
            this.backupRecordChangeColumn.Sortable = false;
            this.backupRecordChangeColumn.Text = "Change";
            this.backupRecordChangeColumn.Width = 77;
            // 
            // backupRecordLastModDescription
            // 
            this.backupRecordLastModDescription.AspectName = "LastModifiedDescription";
            this.backupRecordLastModDescription.IsEditable = false;
            this.backupRecordLastModDescription.Sortable = false;
            this.backupRecordLastModDescription.Text = "Last Modified";
            this.backupRecordLastModDescription.Width = 139;
            // 
            // backupRecordSizeColumn
            // 
            this.backupRecordSizeColumn.AspectName = "ItemSize";
            this.backupRecordSizeColumn.IsEditable = false;
            this.backupRecordSizeColumn.Sortable = false;
            this.backupRecordSizeColumn.Text = "Size";
            this.backupRecordSizeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.backupRecordSizeColumn.Width = 94;
            // 
            // backupRecordFilesColumn
            // 
            this.backupRecordFilesColumn.AspectName = "CountOfFilesDescription";
            this.backupRecordFilesColumn.IsEditable = false;
            this.backupRecordFilesColumn.Sortable = false;
            this.backupRecordFilesColumn.Text = "Files";
            this.backupRecordFilesColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.backupRecordFilesColumn.Width = 97;
            // 
            // topPanel
            // 
            this.topPanel.Controls.Add(this.deleteBackupRecordButton);
            this.topPanel.Controls.Add(this.viewBackupRecordErrorsButton);
            this.topPanel.Controls.Add(this.backupRecordHeaderLabel);
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Location = new System.Drawing.Point(0, 0);
            this.topPanel.Name = "topPanel";
            this.topPanel.Size = new System.Drawing.Size(607, 40);
            this.topPanel.TabIndex = 1;
            // 
            // deleteBackupRecordButton
            // 
            this.deleteBackupRecordButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.deleteBackupRecordButton.Location = new System.Drawing.Point(443, 8);
            this.deleteBackupRecordButton.Name = "deleteBackupRecordButton";
            this.deleteBackupRecordButton.Size = new System.Drawing.Size(158, 23);
            this.deleteBackupRecordButton.TabIndex = 2;
            this.deleteBackupRecordButton.Text = "Delete Backup Record...";
            this.deleteBackupRecordButton.UseVisualStyleBackColor = true;
            // 
            // viewBackupRecordErrorsButton
            // 
            this.viewBackupRecordErrorsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.viewBackupRecordErrorsButton.Location = new System.Drawing.Point(324, 7);
            this.viewBackupRecordErrorsButton.Name = "viewBackupRecordErrorsButton";
            this.viewBackupRecordErrorsButton.Size = new System.Drawing.Size(113, 23);
            this.viewBackupRecordErrorsButton.TabIndex = 1;
            this.viewBackupRecordErrorsButton.Text = "View Errors...";
            this.viewBackupRecordErrorsButton.UseVisualStyleBackColor = true;
            // 
            // backupRecordHeaderLabel
            // 
            this.backupRecordHeaderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupRecordHeaderLabel.AutoEllipsis = true;
            this.backupRecordHeaderLabel.Location = new System.Drawing.Point(17, 9);
            this.backupRecordHeaderLabel.Name = "backupRecordHeaderLabel";
            this.backupRecordHeaderLabel.Size = new System.Drawing.Size(301, 19);
            this.backupRecordHeaderLabel.TabIndex = 0;
            this.backupRecordHeaderLabel.Text = "(backupRecordHeaderLabel)";
            this.backupRecordHeaderLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // bottomPanel
            // 
            this.bottomPanel.Controls.Add(this.backupRecordRestoreButton);
            this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bottomPanel.Location = new System.Drawing.Point(0, 523);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new System.Drawing.Size(607, 40);
            this.bottomPanel.TabIndex = 3;
            // 
            // backupRecordRestoreButton
            // 
            this.backupRecordRestoreButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.backupRecordRestoreButton.Location = new System.Drawing.Point(526, 8);
            this.backupRecordRestoreButton.Name = "backupRecordRestoreButton";
            this.backupRecordRestoreButton.Size = new System.Drawing.Size(75, 23);
            this.backupRecordRestoreButton.TabIndex = 2;
            this.backupRecordRestoreButton.Text = "Restore...";
            this.backupRecordRestoreButton.UseVisualStyleBackColor = true;
            // 
            // snapshotDetailTabPage
            // 
            this.snapshotDetailTabPage.Controls.Add(this.snapshotTreeListView);
            this.snapshotDetailTabPage.Controls.Add(this.panel3);
            this.snapshotDetailTabPage.Controls.Add(this.panel4);
            this.snapshotDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.snapshotDetailTabPage.Name = "snapshotDetailTabPage";
            this.snapshotDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.snapshotDetailTabPage.TabIndex = 6;
            this.snapshotDetailTabPage.Text = "snapshot detail";
            this.snapshotDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // snapshotTreeListView
            // 
            this.snapshotTreeListView.AllColumns.Add(this.nameColumn);
            this.snapshotTreeListView.AllColumns.Add(this.changeDescriptionColumn);
            this.snapshotTreeListView.AllColumns.Add(this.lastModifiedColumn);
            this.snapshotTreeListView.AllColumns.Add(this.sizeColumn);
            this.snapshotTreeListView.CellEditUseWholeCell = false;
            this.snapshotTreeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.nameColumn,
            this.changeDescriptionColumn,
            this.lastModifiedColumn,
            this.sizeColumn});
            this.snapshotTreeListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.snapshotTreeListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.snapshotTreeListView.HideSelection = false;
            this.snapshotTreeListView.Location = new System.Drawing.Point(0, 40);
            this.snapshotTreeListView.Name = "snapshotTreeListView";
            this.snapshotTreeListView.ShowGroups = false;
            this.snapshotTreeListView.Size = new System.Drawing.Size(607, 483);
            this.snapshotTreeListView.TabIndex = 7;
            this.snapshotTreeListView.UseCompatibleStateImageBehavior = false;
            this.snapshotTreeListView.View = System.Windows.Forms.View.Details;
            this.snapshotTreeListView.VirtualMode = true;
            // 
            // nameColumn
            // 
            this.nameColumn.AspectName = "Name";
            this.nameColumn.FillsFreeSpace = true;
            this.nameColumn.IsEditable = false;
            this.nameColumn.Text = "Item";
            this.nameColumn.Width = 320;
            // 
            // changeDescriptionColumn
            // 
            this.changeDescriptionColumn.AspectName = "ChangeDescription";
            this.changeDescriptionColumn.IsEditable = false;
            this.changeDescriptionColumn.Text = "Change";
            this.changeDescriptionColumn.Width = 96;
            // 
            // lastModifiedColumn
            // 
            this.lastModifiedColumn.AspectName = "LastModifiedDescription";
            this.lastModifiedColumn.IsEditable = false;
            this.lastModifiedColumn.Text = "Last Modified";
            this.lastModifiedColumn.Width = 167;
            // 
            // sizeColumn
            // 
            this.sizeColumn.AspectName = "ItemSize";
            this.sizeColumn.IsEditable = false;
            this.sizeColumn.Text = "Size";
            this.sizeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.sizeColumn.Width = 86;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.viewSnapshotErrorsButton);
            this.panel3.Controls.Add(this.snapshotHeaderLabel);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel3.Location = new System.Drawing.Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(607, 40);
            this.panel3.TabIndex = 4;
            // 
            // viewSnapshotErrorsButton
            // 
            this.viewSnapshotErrorsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.viewSnapshotErrorsButton.Location = new System.Drawing.Point(485, 7);
            this.viewSnapshotErrorsButton.Name = "viewSnapshotErrorsButton";
            this.viewSnapshotErrorsButton.Size = new System.Drawing.Size(113, 23);
            this.viewSnapshotErrorsButton.TabIndex = 1;
            this.viewSnapshotErrorsButton.Text = "View Errors...";
            this.viewSnapshotErrorsButton.UseVisualStyleBackColor = true;
            // 
            // snapshotHeaderLabel
            // 
            this.snapshotHeaderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.snapshotHeaderLabel.AutoEllipsis = true;
            this.snapshotHeaderLabel.Location = new System.Drawing.Point(17, 9);
            this.snapshotHeaderLabel.Name = "snapshotHeaderLabel";
            this.snapshotHeaderLabel.Size = new System.Drawing.Size(458, 19);
            this.snapshotHeaderLabel.TabIndex = 0;
            this.snapshotHeaderLabel.Text = "(snapshotHeaderLabel)";
            this.snapshotHeaderLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.snapshotRestoreButton);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel4.Location = new System.Drawing.Point(0, 523);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(607, 40);
            this.panel4.TabIndex = 6;
            // 
            // snapshotRestoreButton
            // 
            this.snapshotRestoreButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.snapshotRestoreButton.Location = new System.Drawing.Point(526, 8);
            this.snapshotRestoreButton.Name = "snapshotRestoreButton";
            this.snapshotRestoreButton.Size = new System.Drawing.Size(75, 23);
            this.snapshotRestoreButton.TabIndex = 2;
            this.snapshotRestoreButton.Text = "Restore...";
            this.snapshotRestoreButton.UseVisualStyleBackColor = true;
            // 
            // backupSetDetailTabPage
            // 
            this.backupSetDetailTabPage.Controls.Add(this.downloadBackupSetButton);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetErrorMessageLabel);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetErrorHeadingLabel);
            this.backupSetDetailTabPage.Controls.Add(this.calculateStoredSizeButton);
            this.backupSetDetailTabPage.Controls.Add(this.deleteBackupSetButton);
            this.backupSetDetailTabPage.Controls.Add(this.recoverBackupSetButton);
            this.backupSetDetailTabPage.Controls.Add(this.adoptBackupSetButton);
            this.backupSetDetailTabPage.Controls.Add(this.label26);
            this.backupSetDetailTabPage.Controls.Add(this.label25);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetVersionLabel);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetEncryptionLabel);
            this.backupSetDetailTabPage.Controls.Add(this.label22);
            this.backupSetDetailTabPage.Controls.Add(this.label20);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetInUseLabel);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetUUIDLabel);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetComputerNameLabel);
            this.backupSetDetailTabPage.Controls.Add(this.backupSetHeaderLabel);
            this.backupSetDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.backupSetDetailTabPage.Name = "backupSetDetailTabPage";
            this.backupSetDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.backupSetDetailTabPage.TabIndex = 7;
            this.backupSetDetailTabPage.Text = "backup set detail";
            this.backupSetDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // downloadBackupSetButton
            // 
            this.downloadBackupSetButton.Location = new System.Drawing.Point(19, 230);
            this.downloadBackupSetButton.Name = "downloadBackupSetButton";
            this.downloadBackupSetButton.Size = new System.Drawing.Size(156, 23);
            this.downloadBackupSetButton.TabIndex = 15;
            this.downloadBackupSetButton.Text = "Download...";
            this.downloadBackupSetButton.UseVisualStyleBackColor = true;
            // 
            // backupSetErrorMessageLabel
            // 
            this.backupSetErrorMessageLabel.AutoSize = true;
            this.backupSetErrorMessageLabel.Location = new System.Drawing.Point(142, 130);
            this.backupSetErrorMessageLabel.Name = "backupSetErrorMessageLabel";
            this.backupSetErrorMessageLabel.Size = new System.Drawing.Size(169, 15);
            this.backupSetErrorMessageLabel.TabIndex = 14;
            this.backupSetErrorMessageLabel.Text = "(backupSetErrorMessageLabel)";
            // 
            // backupSetErrorHeadingLabel
            // 
            this.backupSetErrorHeadingLabel.AutoSize = true;
            this.backupSetErrorHeadingLabel.Location = new System.Drawing.Point(15, 130);
            this.backupSetErrorHeadingLabel.Name = "backupSetErrorHeadingLabel";
            this.backupSetErrorHeadingLabel.Size = new System.Drawing.Size(35, 15);
            this.backupSetErrorHeadingLabel.TabIndex = 13;
            this.backupSetErrorHeadingLabel.Text = "Error:";
            // 
            // calculateStoredSizeButton
            // 
            this.calculateStoredSizeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.calculateStoredSizeButton.Location = new System.Drawing.Point(423, 173);
            this.calculateStoredSizeButton.Name = "calculateStoredSizeButton";
            this.calculateStoredSizeButton.Size = new System.Drawing.Size(176, 23);
            this.calculateStoredSizeButton.TabIndex = 12;
            this.calculateStoredSizeButton.Text = "Calculate Stored Size...";
            this.calculateStoredSizeButton.UseVisualStyleBackColor = true;
            // 
            // deleteBackupSetButton
            // 
            this.deleteBackupSetButton.Location = new System.Drawing.Point(100, 173);
            this.deleteBackupSetButton.Name = "deleteBackupSetButton";
            this.deleteBackupSetButton.Size = new System.Drawing.Size(75, 23);
            this.deleteBackupSetButton.TabIndex = 11;
            this.deleteBackupSetButton.Text = "Delete...";
            this.deleteBackupSetButton.UseVisualStyleBackColor = true;
            // 
            // recoverBackupSetButton
            // 
            this.recoverBackupSetButton.Location = new System.Drawing.Point(181, 173);
            this.recoverBackupSetButton.Name = "recoverBackupSetButton";
            this.recoverBackupSetButton.Size = new System.Drawing.Size(80, 23);
            this.recoverBackupSetButton.TabIndex = 16;
            this.recoverBackupSetButton.Text = "Recover...";
            this.recoverBackupSetButton.UseVisualStyleBackColor = true;
            this.recoverBackupSetButton.Visible = false;
            // 
            // adoptBackupSetButton
            // 
            this.adoptBackupSetButton.Location = new System.Drawing.Point(19, 173);
            this.adoptBackupSetButton.Name = "adoptBackupSetButton";
            this.adoptBackupSetButton.Size = new System.Drawing.Size(75, 23);
            this.adoptBackupSetButton.TabIndex = 10;
            this.adoptBackupSetButton.Text = "Adopt...";
            this.adoptBackupSetButton.UseVisualStyleBackColor = true;
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(15, 70);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(67, 15);
            this.label26.TabIndex = 9;
            this.label26.Text = "Encryption:";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(15, 110);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(109, 15);
            this.label25.TabIndex = 8;
            this.label25.Text = "Backup Set Version:";
            // 
            // backupSetVersionLabel
            // 
            this.backupSetVersionLabel.AutoSize = true;
            this.backupSetVersionLabel.Location = new System.Drawing.Point(142, 110);
            this.backupSetVersionLabel.Name = "backupSetVersionLabel";
            this.backupSetVersionLabel.Size = new System.Drawing.Size(136, 15);
            this.backupSetVersionLabel.TabIndex = 7;
            this.backupSetVersionLabel.Text = "(backupSetVersionLabel)";
            // 
            // backupSetEncryptionLabel
            // 
            this.backupSetEncryptionLabel.AutoSize = true;
            this.backupSetEncryptionLabel.Location = new System.Drawing.Point(142, 70);
            this.backupSetEncryptionLabel.Name = "backupSetEncryptionLabel";
            this.backupSetEncryptionLabel.Size = new System.Drawing.Size(155, 15);
            this.backupSetEncryptionLabel.TabIndex = 6;
            this.backupSetEncryptionLabel.Text = "(backupSetEncryptionLabel)";
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(15, 50);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(99, 15);
            this.label22.TabIndex = 5;
            this.label22.Text = "Computer Name:";
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(15, 90);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(37, 15);
            this.label20.TabIndex = 4;
            this.label20.Text = "UUID:";
            // 
            // backupSetInUseLabel
            // 
            this.backupSetInUseLabel.AutoSize = true;
            this.backupSetInUseLabel.Location = new System.Drawing.Point(16, 202);
            this.backupSetInUseLabel.Name = "backupSetInUseLabel";
            this.backupSetInUseLabel.Size = new System.Drawing.Size(151, 15);
            this.backupSetInUseLabel.TabIndex = 3;
            this.backupSetInUseLabel.Text = "Arq is using this backup set";
            // 
            // backupSetUUIDLabel
            // 
            this.backupSetUUIDLabel.AutoSize = true;
            this.backupSetUUIDLabel.Location = new System.Drawing.Point(142, 90);
            this.backupSetUUIDLabel.Name = "backupSetUUIDLabel";
            this.backupSetUUIDLabel.Size = new System.Drawing.Size(125, 15);
            this.backupSetUUIDLabel.TabIndex = 2;
            this.backupSetUUIDLabel.Text = "(backupSetUUIDLabel)";
            // 
            // backupSetComputerNameLabel
            // 
            this.backupSetComputerNameLabel.AutoSize = true;
            this.backupSetComputerNameLabel.Location = new System.Drawing.Point(142, 50);
            this.backupSetComputerNameLabel.Name = "backupSetComputerNameLabel";
            this.backupSetComputerNameLabel.Size = new System.Drawing.Size(184, 15);
            this.backupSetComputerNameLabel.TabIndex = 1;
            this.backupSetComputerNameLabel.Text = "(backupSetComputerNameLabel)";
            // 
            // backupSetHeaderLabel
            // 
            this.backupSetHeaderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupSetHeaderLabel.Location = new System.Drawing.Point(15, 20);
            this.backupSetHeaderLabel.Name = "backupSetHeaderLabel";
            this.backupSetHeaderLabel.Size = new System.Drawing.Size(651, 30);
            this.backupSetHeaderLabel.TabIndex = 0;
            this.backupSetHeaderLabel.Text = "(backupSetHeaderLabel)";
            // 
            // arq5BucketDetailTabPage
            // 
            this.arq5BucketDetailTabPage.Controls.Add(this.label23);
            this.arq5BucketDetailTabPage.Controls.Add(this.label19);
            this.arq5BucketDetailTabPage.Controls.Add(this.arq5BucketUUIDLabel);
            this.arq5BucketDetailTabPage.Controls.Add(this.arq5BucketPathLabel);
            this.arq5BucketDetailTabPage.Controls.Add(this.arq5BucketNameLabel);
            this.arq5BucketDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.arq5BucketDetailTabPage.Name = "arq5BucketDetailTabPage";
            this.arq5BucketDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.arq5BucketDetailTabPage.TabIndex = 8;
            this.arq5BucketDetailTabPage.Text = "arq5 bucket detail";
            this.arq5BucketDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(17, 47);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(37, 15);
            this.label23.TabIndex = 4;
            this.label23.Text = "UUID:";
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(17, 67);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(34, 15);
            this.label19.TabIndex = 3;
            this.label19.Text = "Path:";
            // 
            // arq5BucketUUIDLabel
            // 
            this.arq5BucketUUIDLabel.AutoSize = true;
            this.arq5BucketUUIDLabel.Location = new System.Drawing.Point(63, 47);
            this.arq5BucketUUIDLabel.Name = "arq5BucketUUIDLabel";
            this.arq5BucketUUIDLabel.Size = new System.Drawing.Size(129, 15);
            this.arq5BucketUUIDLabel.TabIndex = 2;
            this.arq5BucketUUIDLabel.Text = "(arq5BucketUUIDLabel)";
            // 
            // arq5BucketPathLabel
            // 
            this.arq5BucketPathLabel.AutoSize = true;
            this.arq5BucketPathLabel.Location = new System.Drawing.Point(63, 67);
            this.arq5BucketPathLabel.Name = "arq5BucketPathLabel";
            this.arq5BucketPathLabel.Size = new System.Drawing.Size(126, 15);
            this.arq5BucketPathLabel.TabIndex = 1;
            this.arq5BucketPathLabel.Text = "(arq5BucketPathLabel)";
            // 
            // arq5BucketNameLabel
            // 
            this.arq5BucketNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.arq5BucketNameLabel.Location = new System.Drawing.Point(17, 20);
            this.arq5BucketNameLabel.Name = "arq5BucketNameLabel";
            this.arq5BucketNameLabel.Size = new System.Drawing.Size(648, 27);
            this.arq5BucketNameLabel.TabIndex = 0;
            this.arq5BucketNameLabel.Text = "(arq5BucketNameLabel)";
            // 
            // arq5CommitDetailTabPage
            // 
            this.arq5CommitDetailTabPage.Controls.Add(this.arq5CommitTreeListView);
            this.arq5CommitDetailTabPage.Controls.Add(this.panel5);
            this.arq5CommitDetailTabPage.Controls.Add(this.panel6);
            this.arq5CommitDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.arq5CommitDetailTabPage.Name = "arq5CommitDetailTabPage";
            this.arq5CommitDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.arq5CommitDetailTabPage.TabIndex = 9;
            this.arq5CommitDetailTabPage.Text = "arq5 commit detail";
            this.arq5CommitDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // arq5CommitTreeListView
            // 
            this.arq5CommitTreeListView.AllColumns.Add(this.arq5CommitNameColumn);
            this.arq5CommitTreeListView.AllColumns.Add(this.arq5CommitChangeColumn);
            this.arq5CommitTreeListView.AllColumns.Add(this.arq5CommitLastModColumn);
            this.arq5CommitTreeListView.AllColumns.Add(this.arq5CommitSizeColumn);
            this.arq5CommitTreeListView.CellEditUseWholeCell = false;
            this.arq5CommitTreeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.arq5CommitNameColumn,
            this.arq5CommitChangeColumn,
            this.arq5CommitLastModColumn,
            this.arq5CommitSizeColumn});
            this.arq5CommitTreeListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.arq5CommitTreeListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.arq5CommitTreeListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.arq5CommitTreeListView.HideSelection = false;
            this.arq5CommitTreeListView.Location = new System.Drawing.Point(0, 40);
            this.arq5CommitTreeListView.Name = "arq5CommitTreeListView";
            this.arq5CommitTreeListView.ShowGroups = false;
            this.arq5CommitTreeListView.Size = new System.Drawing.Size(607, 483);
            this.arq5CommitTreeListView.TabIndex = 10;
            this.arq5CommitTreeListView.UseCompatibleStateImageBehavior = false;
            this.arq5CommitTreeListView.View = System.Windows.Forms.View.Details;
            this.arq5CommitTreeListView.VirtualMode = true;
            // 
            // arq5CommitNameColumn
            // 
            this.arq5CommitNameColumn.AspectName = "Name";
            this.arq5CommitNameColumn.FillsFreeSpace = true;
            this.arq5CommitNameColumn.IsEditable = false;
            this.arq5CommitNameColumn.Text = "Item";
            // 
            // arq5CommitChangeColumn
            // 
            this.arq5CommitChangeColumn.AspectName = "ChangeDescription";
            this.arq5CommitChangeColumn.IsEditable = false;
            this.arq5CommitChangeColumn.Text = "Change";
            this.arq5CommitChangeColumn.Width = 112;
            // 
            // arq5CommitLastModColumn
            // 
            this.arq5CommitLastModColumn.AspectName = "LastModifiedDescription";
            this.arq5CommitLastModColumn.IsEditable = false;
            this.arq5CommitLastModColumn.Text = "Last Modified";
            this.arq5CommitLastModColumn.Width = 188;
            // 
            // arq5CommitSizeColumn
            // 
            this.arq5CommitSizeColumn.AspectName = "ItemSize";
            this.arq5CommitSizeColumn.IsEditable = false;
            this.arq5CommitSizeColumn.Text = "Size";
            this.arq5CommitSizeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.arq5CommitSizeColumn.Width = 114;
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.arq5CommitViewErrorsButton);
            this.panel5.Controls.Add(this.arq5CommitHeaderLabel);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel5.Location = new System.Drawing.Point(0, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(607, 40);
            this.panel5.TabIndex = 7;
            // 
            // arq5CommitViewErrorsButton
            // 
            this.arq5CommitViewErrorsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.arq5CommitViewErrorsButton.Location = new System.Drawing.Point(485, 7);
            this.arq5CommitViewErrorsButton.Name = "arq5CommitViewErrorsButton";
            this.arq5CommitViewErrorsButton.Size = new System.Drawing.Size(113, 23);
            this.arq5CommitViewErrorsButton.TabIndex = 1;
            this.arq5CommitViewErrorsButton.Text = "View Errors...";
            this.arq5CommitViewErrorsButton.UseVisualStyleBackColor = true;
            // 
            // arq5CommitHeaderLabel
            // 
            this.arq5CommitHeaderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.arq5CommitHeaderLabel.AutoEllipsis = true;
            this.arq5CommitHeaderLabel.Location = new System.Drawing.Point(17, 9);
            this.arq5CommitHeaderLabel.Name = "arq5CommitHeaderLabel";
            this.arq5CommitHeaderLabel.Size = new System.Drawing.Size(458, 19);
            this.arq5CommitHeaderLabel.TabIndex = 0;
            this.arq5CommitHeaderLabel.Text = "(arq5CommitHeaderLabel)";
            this.arq5CommitHeaderLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panel6
            // 
            this.panel6.Controls.Add(this.arq5CommitRestoreButton);
            this.panel6.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel6.Location = new System.Drawing.Point(0, 523);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(607, 40);
            this.panel6.TabIndex = 9;
            // 
            // arq5CommitRestoreButton
            // 
            this.arq5CommitRestoreButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.arq5CommitRestoreButton.Location = new System.Drawing.Point(526, 8);
            this.arq5CommitRestoreButton.Name = "arq5CommitRestoreButton";
            this.arq5CommitRestoreButton.Size = new System.Drawing.Size(75, 23);
            this.arq5CommitRestoreButton.TabIndex = 2;
            this.arq5CommitRestoreButton.Text = "Restore...";
            this.arq5CommitRestoreButton.UseVisualStyleBackColor = true;
            // 
            // restoreActivityDetailTabPage
            // 
            this.restoreActivityDetailTabPage.Controls.Add(this.restoreActivityLogTextBox);
            this.restoreActivityDetailTabPage.Controls.Add(this.panel11);
            this.restoreActivityDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.restoreActivityDetailTabPage.Name = "restoreActivityDetailTabPage";
            this.restoreActivityDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.restoreActivityDetailTabPage.TabIndex = 10;
            this.restoreActivityDetailTabPage.Text = "restore activity detail";
            this.restoreActivityDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // restoreActivityLogTextBox
            // 
            this.restoreActivityLogTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.restoreActivityLogTextBox.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.restoreActivityLogTextBox.Location = new System.Drawing.Point(0, 236);
            this.restoreActivityLogTextBox.Multiline = true;
            this.restoreActivityLogTextBox.Name = "restoreActivityLogTextBox";
            this.restoreActivityLogTextBox.ReadOnly = true;
            this.restoreActivityLogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.restoreActivityLogTextBox.Size = new System.Drawing.Size(607, 327);
            this.restoreActivityLogTextBox.TabIndex = 21;
            this.restoreActivityLogTextBox.Text = "(restoreActivityLogTextBox)";
            // 
            // panel11
            // 
            this.panel11.Controls.Add(this.showRestoreResultButton);
            this.panel11.Controls.Add(this.restoreStopButton);
            this.panel11.Controls.Add(this.restoreActivityStatusMessageLabel);
            this.panel11.Controls.Add(this.restoreProgressBar);
            this.panel11.Controls.Add(this.restoreActivityProgressLabelLabel);
            this.panel11.Controls.Add(this.restoreActivityStatusLabel);
            this.panel11.Controls.Add(this.restoreActivityStatusLabelLabel);
            this.panel11.Controls.Add(this.restoreActivityRestoreToLabel);
            this.panel11.Controls.Add(this.label10);
            this.panel11.Controls.Add(this.restoreActivityDurationLabel);
            this.panel11.Controls.Add(this.restoreActivityErrorsLabel);
            this.panel11.Controls.Add(this.label27);
            this.panel11.Controls.Add(this.label28);
            this.panel11.Controls.Add(this.restoreActivitySelectedItemLabel);
            this.panel11.Controls.Add(this.label30);
            this.panel11.Controls.Add(this.restoreActivityHeaderLabel);
            this.panel11.Controls.Add(this.restoreActivityHeaderLabelLabel);
            this.panel11.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel11.Location = new System.Drawing.Point(0, 0);
            this.panel11.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panel11.Name = "panel11";
            this.panel11.Size = new System.Drawing.Size(607, 236);
            this.panel11.TabIndex = 22;
            // 
            // showRestoreResultButton
            // 
            this.showRestoreResultButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.showRestoreResultButton.Location = new System.Drawing.Point(504, 46);
            this.showRestoreResultButton.Name = "showRestoreResultButton";
            this.showRestoreResultButton.Size = new System.Drawing.Size(86, 23);
            this.showRestoreResultButton.TabIndex = 45;
            this.showRestoreResultButton.Text = "View Result";
            this.showRestoreResultButton.UseVisualStyleBackColor = true;
            // 
            // restoreStopButton
            // 
            this.restoreStopButton.Location = new System.Drawing.Point(121, 176);
            this.restoreStopButton.Name = "restoreStopButton";
            this.restoreStopButton.Size = new System.Drawing.Size(75, 23);
            this.restoreStopButton.TabIndex = 44;
            this.restoreStopButton.Text = "Stop";
            this.restoreStopButton.UseVisualStyleBackColor = true;
            // 
            // restoreActivityStatusMessageLabel
            // 
            this.restoreActivityStatusMessageLabel.AutoSize = true;
            this.restoreActivityStatusMessageLabel.Location = new System.Drawing.Point(117, 148);
            this.restoreActivityStatusMessageLabel.Name = "restoreActivityStatusMessageLabel";
            this.restoreActivityStatusMessageLabel.Size = new System.Drawing.Size(257, 15);
            this.restoreActivityStatusMessageLabel.TabIndex = 43;
            this.restoreActivityStatusMessageLabel.Text = "(restoreActivityStatusMessageLabel) (Scanning)";
            // 
            // restoreProgressBar
            // 
            this.restoreProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.restoreProgressBar.Location = new System.Drawing.Point(121, 135);
            this.restoreProgressBar.Name = "restoreProgressBar";
            this.restoreProgressBar.Size = new System.Drawing.Size(469, 10);
            this.restoreProgressBar.TabIndex = 42;
            // 
            // restoreActivityProgressLabelLabel
            // 
            this.restoreActivityProgressLabelLabel.AutoSize = true;
            this.restoreActivityProgressLabelLabel.Location = new System.Drawing.Point(11, 130);
            this.restoreActivityProgressLabelLabel.Name = "restoreActivityProgressLabelLabel";
            this.restoreActivityProgressLabelLabel.Size = new System.Drawing.Size(55, 15);
            this.restoreActivityProgressLabelLabel.TabIndex = 41;
            this.restoreActivityProgressLabelLabel.Text = "Progress:";
            // 
            // restoreActivityStatusLabel
            // 
            this.restoreActivityStatusLabel.AutoSize = true;
            this.restoreActivityStatusLabel.Location = new System.Drawing.Point(117, 110);
            this.restoreActivityStatusLabel.Name = "restoreActivityStatusLabel";
            this.restoreActivityStatusLabel.Size = new System.Drawing.Size(151, 15);
            this.restoreActivityStatusLabel.TabIndex = 40;
            this.restoreActivityStatusLabel.Text = "(restoreActivityStatusLabel)";
            // 
            // restoreActivityStatusLabelLabel
            // 
            this.restoreActivityStatusLabelLabel.AutoSize = true;
            this.restoreActivityStatusLabelLabel.Location = new System.Drawing.Point(11, 110);
            this.restoreActivityStatusLabelLabel.Name = "restoreActivityStatusLabelLabel";
            this.restoreActivityStatusLabelLabel.Size = new System.Drawing.Size(42, 15);
            this.restoreActivityStatusLabelLabel.TabIndex = 39;
            this.restoreActivityStatusLabelLabel.Text = "Status:";
            // 
            // restoreActivityRestoreToLabel
            // 
            this.restoreActivityRestoreToLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.restoreActivityRestoreToLabel.AutoEllipsis = true;
            this.restoreActivityRestoreToLabel.Location = new System.Drawing.Point(117, 50);
            this.restoreActivityRestoreToLabel.Name = "restoreActivityRestoreToLabel";
            this.restoreActivityRestoreToLabel.Size = new System.Drawing.Size(381, 15);
            this.restoreActivityRestoreToLabel.TabIndex = 38;
            this.restoreActivityRestoreToLabel.Text = "(restoreActivityRestoreToLabel)";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(11, 70);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(56, 15);
            this.label10.TabIndex = 37;
            this.label10.Text = "Duration:";
            // 
            // restoreActivityDurationLabel
            // 
            this.restoreActivityDurationLabel.AutoSize = true;
            this.restoreActivityDurationLabel.Location = new System.Drawing.Point(117, 70);
            this.restoreActivityDurationLabel.Name = "restoreActivityDurationLabel";
            this.restoreActivityDurationLabel.Size = new System.Drawing.Size(165, 15);
            this.restoreActivityDurationLabel.TabIndex = 36;
            this.restoreActivityDurationLabel.Text = "(restoreActivityDurationLabel)";
            // 
            // restoreActivityErrorsLabel
            // 
            this.restoreActivityErrorsLabel.AutoSize = true;
            this.restoreActivityErrorsLabel.Location = new System.Drawing.Point(117, 90);
            this.restoreActivityErrorsLabel.Name = "restoreActivityErrorsLabel";
            this.restoreActivityErrorsLabel.Size = new System.Drawing.Size(149, 15);
            this.restoreActivityErrorsLabel.TabIndex = 35;
            this.restoreActivityErrorsLabel.Text = "(restoreActivityErrorsLabel)";
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(11, 90);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(40, 15);
            this.label27.TabIndex = 34;
            this.label27.Text = "Errors:";
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(11, 50);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(63, 15);
            this.label28.TabIndex = 33;
            this.label28.Text = "Restore to:";
            // 
            // restoreActivitySelectedItemLabel
            // 
            this.restoreActivitySelectedItemLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.restoreActivitySelectedItemLabel.AutoEllipsis = true;
            this.restoreActivitySelectedItemLabel.Location = new System.Drawing.Point(117, 30);
            this.restoreActivitySelectedItemLabel.Name = "restoreActivitySelectedItemLabel";
            this.restoreActivitySelectedItemLabel.Size = new System.Drawing.Size(472, 15);
            this.restoreActivitySelectedItemLabel.TabIndex = 32;
            this.restoreActivitySelectedItemLabel.Text = "(restoreActivitySelectedItemLabel)";
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Location = new System.Drawing.Point(11, 30);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(81, 15);
            this.label30.TabIndex = 31;
            this.label30.Text = "Selected item:";
            // 
            // restoreActivityHeaderLabel
            // 
            this.restoreActivityHeaderLabel.AutoSize = true;
            this.restoreActivityHeaderLabel.Location = new System.Drawing.Point(117, 10);
            this.restoreActivityHeaderLabel.Name = "restoreActivityHeaderLabel";
            this.restoreActivityHeaderLabel.Size = new System.Drawing.Size(157, 15);
            this.restoreActivityHeaderLabel.TabIndex = 30;
            this.restoreActivityHeaderLabel.Text = "(restoreActivityHeaderLabel)";
            // 
            // restoreActivityHeaderLabelLabel
            // 
            this.restoreActivityHeaderLabelLabel.AutoSize = true;
            this.restoreActivityHeaderLabelLabel.Location = new System.Drawing.Point(11, 10);
            this.restoreActivityHeaderLabelLabel.Name = "restoreActivityHeaderLabelLabel";
            this.restoreActivityHeaderLabelLabel.Size = new System.Drawing.Size(49, 15);
            this.restoreActivityHeaderLabelLabel.TabIndex = 29;
            this.restoreActivityHeaderLabelLabel.Text = "Restore:";
            // 
            // searchResultsTabPage
            // 
            this.searchResultsTabPage.Controls.Add(this.searchResultObjectListView);
            this.searchResultsTabPage.Controls.Add(this.panel7);
            this.searchResultsTabPage.Controls.Add(this.panel8);
            this.searchResultsTabPage.Location = new System.Drawing.Point(4, 24);
            this.searchResultsTabPage.Name = "searchResultsTabPage";
            this.searchResultsTabPage.Size = new System.Drawing.Size(607, 563);
            this.searchResultsTabPage.TabIndex = 11;
            this.searchResultsTabPage.Text = "search results";
            this.searchResultsTabPage.UseVisualStyleBackColor = true;
            // 
            // searchResultObjectListView
            // 
            this.searchResultObjectListView.CellEditUseWholeCell = false;
            this.searchResultObjectListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.searchResultObjectListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.searchResultObjectListView.HideSelection = false;
            this.searchResultObjectListView.Location = new System.Drawing.Point(0, 40);
            this.searchResultObjectListView.Name = "searchResultObjectListView";
            this.searchResultObjectListView.Size = new System.Drawing.Size(607, 483);
            this.searchResultObjectListView.TabIndex = 11;
            this.searchResultObjectListView.UseCompatibleStateImageBehavior = false;
            this.searchResultObjectListView.View = System.Windows.Forms.View.Details;
            // 
            // panel7
            // 
            this.panel7.Controls.Add(this.searchResultHeaderLabel);
            this.panel7.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel7.Location = new System.Drawing.Point(0, 0);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(607, 40);
            this.panel7.TabIndex = 10;
            // 
            // searchResultHeaderLabel
            // 
            this.searchResultHeaderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.searchResultHeaderLabel.AutoEllipsis = true;
            this.searchResultHeaderLabel.Location = new System.Drawing.Point(17, 9);
            this.searchResultHeaderLabel.Name = "searchResultHeaderLabel";
            this.searchResultHeaderLabel.Size = new System.Drawing.Size(581, 19);
            this.searchResultHeaderLabel.TabIndex = 0;
            this.searchResultHeaderLabel.Text = "(searchResultHeaderLabel)";
            this.searchResultHeaderLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panel8
            // 
            this.panel8.Controls.Add(this.searchResultRestoreButton);
            this.panel8.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel8.Location = new System.Drawing.Point(0, 523);
            this.panel8.Name = "panel8";
            this.panel8.Size = new System.Drawing.Size(607, 40);
            this.panel8.TabIndex = 12;
            // 
            // searchResultRestoreButton
            // 
            this.searchResultRestoreButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchResultRestoreButton.Location = new System.Drawing.Point(526, 8);
            this.searchResultRestoreButton.Name = "searchResultRestoreButton";
            this.searchResultRestoreButton.Size = new System.Drawing.Size(75, 23);
            this.searchResultRestoreButton.TabIndex = 2;
            this.searchResultRestoreButton.Text = "Restore...";
            this.searchResultRestoreButton.UseVisualStyleBackColor = true;
            // 
            // restoreOnlyModeTabPage
            // 
            this.restoreOnlyModeTabPage.Controls.Add(this.panel2);
            this.restoreOnlyModeTabPage.Location = new System.Drawing.Point(4, 24);
            this.restoreOnlyModeTabPage.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.restoreOnlyModeTabPage.Name = "restoreOnlyModeTabPage";
            this.restoreOnlyModeTabPage.Size = new System.Drawing.Size(607, 563);
            this.restoreOnlyModeTabPage.TabIndex = 12;
            this.restoreOnlyModeTabPage.Text = "restore-only mode";
            this.restoreOnlyModeTabPage.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.Controls.Add(this.restoreOnlyModeNothingSelectedLabel);
            this.panel2.Controls.Add(this.restoreOnlyModeNewStorageLocationButton);
            this.panel2.Location = new System.Drawing.Point(3, 179);
            this.panel2.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(672, 93);
            this.panel2.TabIndex = 6;
            // 
            // restoreOnlyModeNothingSelectedLabel
            // 
            this.restoreOnlyModeNothingSelectedLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.restoreOnlyModeNothingSelectedLabel.Location = new System.Drawing.Point(3, 10);
            this.restoreOnlyModeNothingSelectedLabel.Name = "restoreOnlyModeNothingSelectedLabel";
            this.restoreOnlyModeNothingSelectedLabel.Size = new System.Drawing.Size(666, 41);
            this.restoreOnlyModeNothingSelectedLabel.TabIndex = 4;
            this.restoreOnlyModeNothingSelectedLabel.Text = "Need to restore files? Connect Arq to your storage:";
            this.restoreOnlyModeNothingSelectedLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // restoreOnlyModeNewStorageLocationButton
            // 
            this.restoreOnlyModeNewStorageLocationButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.restoreOnlyModeNewStorageLocationButton.Location = new System.Drawing.Point(256, 52);
            this.restoreOnlyModeNewStorageLocationButton.Name = "restoreOnlyModeNewStorageLocationButton";
            this.restoreOnlyModeNewStorageLocationButton.Size = new System.Drawing.Size(168, 23);
            this.restoreOnlyModeNewStorageLocationButton.TabIndex = 5;
            this.restoreOnlyModeNewStorageLocationButton.Text = "Add Storage Location...";
            this.restoreOnlyModeNewStorageLocationButton.UseVisualStyleBackColor = true;
            // 
            // deleteActivityDetailTabPage
            // 
            this.deleteActivityDetailTabPage.Controls.Add(this.deleteActivityLogTextBox);
            this.deleteActivityDetailTabPage.Controls.Add(this.panel10);
            this.deleteActivityDetailTabPage.Location = new System.Drawing.Point(4, 24);
            this.deleteActivityDetailTabPage.Name = "deleteActivityDetailTabPage";
            this.deleteActivityDetailTabPage.Size = new System.Drawing.Size(607, 563);
            this.deleteActivityDetailTabPage.TabIndex = 13;
            this.deleteActivityDetailTabPage.Text = "delete activity detail";
            this.deleteActivityDetailTabPage.UseVisualStyleBackColor = true;
            // 
            // deleteActivityLogTextBox
            // 
            this.deleteActivityLogTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.deleteActivityLogTextBox.Location = new System.Drawing.Point(0, 83);
            this.deleteActivityLogTextBox.Multiline = true;
            this.deleteActivityLogTextBox.Name = "deleteActivityLogTextBox";
            this.deleteActivityLogTextBox.ReadOnly = true;
            this.deleteActivityLogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.deleteActivityLogTextBox.Size = new System.Drawing.Size(607, 480);
            this.deleteActivityLogTextBox.TabIndex = 12;
            this.deleteActivityLogTextBox.TabStop = false;
            this.deleteActivityLogTextBox.Text = "(deleteActivityLogTextBox)";
            // 
            // panel10
            // 
            this.panel10.Controls.Add(this.label8);
            this.panel10.Controls.Add(this.deleteActivityHeaderLabel);
            this.panel10.Controls.Add(this.label31);
            this.panel10.Controls.Add(this.deleteActivityDurationLabel);
            this.panel10.Controls.Add(this.deleteActivityErrorsLabel);
            this.panel10.Controls.Add(this.label36);
            this.panel10.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel10.Location = new System.Drawing.Point(0, 0);
            this.panel10.Name = "panel10";
            this.panel10.Size = new System.Drawing.Size(607, 83);
            this.panel10.TabIndex = 13;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 11);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(43, 15);
            this.label8.TabIndex = 0;
            this.label8.Text = "Delete:";
            // 
            // deleteActivityHeaderLabel
            // 
            this.deleteActivityHeaderLabel.AutoSize = true;
            this.deleteActivityHeaderLabel.Location = new System.Drawing.Point(109, 11);
            this.deleteActivityHeaderLabel.Name = "deleteActivityHeaderLabel";
            this.deleteActivityHeaderLabel.Size = new System.Drawing.Size(153, 15);
            this.deleteActivityHeaderLabel.TabIndex = 1;
            this.deleteActivityHeaderLabel.Text = "(deleteActivityHeaderLabel)";
            // 
            // label31
            // 
            this.label31.AutoSize = true;
            this.label31.Location = new System.Drawing.Point(3, 31);
            this.label31.Name = "label31";
            this.label31.Size = new System.Drawing.Size(56, 15);
            this.label31.TabIndex = 8;
            this.label31.Text = "Duration:";
            // 
            // deleteActivityDurationLabel
            // 
            this.deleteActivityDurationLabel.AutoSize = true;
            this.deleteActivityDurationLabel.Location = new System.Drawing.Point(109, 31);
            this.deleteActivityDurationLabel.Name = "deleteActivityDurationLabel";
            this.deleteActivityDurationLabel.Size = new System.Drawing.Size(161, 15);
            this.deleteActivityDurationLabel.TabIndex = 7;
            this.deleteActivityDurationLabel.Text = "(deleteActivityDurationLabel)";
            // 
            // deleteActivityErrorsLabel
            // 
            this.deleteActivityErrorsLabel.AutoSize = true;
            this.deleteActivityErrorsLabel.Location = new System.Drawing.Point(109, 51);
            this.deleteActivityErrorsLabel.Name = "deleteActivityErrorsLabel";
            this.deleteActivityErrorsLabel.Size = new System.Drawing.Size(145, 15);
            this.deleteActivityErrorsLabel.TabIndex = 6;
            this.deleteActivityErrorsLabel.Text = "(deleteActivityErrorsLabel)";
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Location = new System.Drawing.Point(3, 51);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(40, 15);
            this.label36.TabIndex = 5;
            this.label36.Text = "Errors:";
            // 
            // searchPanel
            // 
            this.searchPanel.Controls.Add(this.searchLoadingCircle);
            this.searchPanel.Controls.Add(this.horizontalLineLabel);
            this.searchPanel.Controls.Add(this.searchTextBox);
            this.searchPanel.Controls.Add(this.searchButton);
            this.searchPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.searchPanel.Location = new System.Drawing.Point(0, 0);
            this.searchPanel.Name = "searchPanel";
            this.searchPanel.Size = new System.Drawing.Size(615, 33);
            this.searchPanel.TabIndex = 3;
            // 
            // searchLoadingCircle
            // 
            this.searchLoadingCircle.Active = true;
            this.searchLoadingCircle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchLoadingCircle.Color = System.Drawing.Color.DarkGray;
            this.searchLoadingCircle.InnerCircleRadius = 5;
            this.searchLoadingCircle.Location = new System.Drawing.Point(218, 7);
            this.searchLoadingCircle.Margin = new System.Windows.Forms.Padding(2);
            this.searchLoadingCircle.Name = "searchLoadingCircle";
            this.searchLoadingCircle.NumberSpoke = 12;
            this.searchLoadingCircle.OuterCircleRadius = 11;
            this.searchLoadingCircle.RotationSpeed = 100;
            this.searchLoadingCircle.Size = new System.Drawing.Size(19, 22);
            this.searchLoadingCircle.SpokeThickness = 2;
            this.searchLoadingCircle.StylePreset = MRG.Controls.UI.LoadingCircle.StylePresets.MacOSX;
            this.searchLoadingCircle.TabIndex = 4;
            this.searchLoadingCircle.Text = "loadingCircle1";
            // 
            // horizontalLineLabel
            // 
            this.horizontalLineLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.horizontalLineLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.horizontalLineLabel.Location = new System.Drawing.Point(0, 32);
            this.horizontalLineLabel.Name = "horizontalLineLabel";
            this.horizontalLineLabel.Size = new System.Drawing.Size(615, 2);
            this.horizontalLineLabel.TabIndex = 3;
            // 
            // searchTextBox
            // 
            this.searchTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchTextBox.Location = new System.Drawing.Point(244, 6);
            this.searchTextBox.Name = "searchTextBox";
            this.searchTextBox.Size = new System.Drawing.Size(198, 23);
            this.searchTextBox.TabIndex = 2;
            // 
            // searchButton
            // 
            this.searchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchButton.AutoSize = true;
            this.searchButton.Location = new System.Drawing.Point(447, 5);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(163, 27);
            this.searchButton.TabIndex = 1;
            this.searchButton.Text = "Search Active Backups";
            this.searchButton.UseVisualStyleBackColor = true;
            // 
            // uploadBackupSetButton
            // 
            this.uploadBackupSetButton.Location = new System.Drawing.Point(23, 248);
            this.uploadBackupSetButton.Name = "uploadBackupSetButton";
            this.uploadBackupSetButton.Size = new System.Drawing.Size(148, 23);
            this.uploadBackupSetButton.TabIndex = 15;
            this.uploadBackupSetButton.Text = "Upload Backup Set...";
            this.uploadBackupSetButton.UseVisualStyleBackColor = true;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(891, 648);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = Arq.Properties.Resources.AppIcon;
            this.MainMenuStrip = this.menuStrip1;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MinimumSize = new System.Drawing.Size(550, 460);
            this.Name = "MainForm";
            this.Text = "Arq 7";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.mainTabControl.ResumeLayout(false);
            this.nothingSelectedTabPage.ResumeLayout(false);
            this.nothingSelectedTabPage.PerformLayout();
            this.backupPlanDetailTabPage.ResumeLayout(false);
            this.backupPlanDetailTabPage.PerformLayout();
            this.backupFolderDetailTabPage.ResumeLayout(false);
            this.backupFolderDetailTabPage.PerformLayout();
            this.storageLocationDetailTabPage.ResumeLayout(false);
            this.storageLocationDetailTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.storageLocationPictureBox)).EndInit();
            this.activityDetailTabPage.ResumeLayout(false);
            this.activityDetailTabPage.PerformLayout();
            this.activityErrorsPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.activityErrorsGridView)).EndInit();
            this.activityErrorsButtonPanel.ResumeLayout(false);
            this.activityErrorsContextMenu.ResumeLayout(false);
            this.panel9.ResumeLayout(false);
            this.panel9.PerformLayout();
            this.backupRecordDetailTabPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.backupRecordTreeListView)).EndInit();
            this.topPanel.ResumeLayout(false);
            this.bottomPanel.ResumeLayout(false);
            this.snapshotDetailTabPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.snapshotTreeListView)).EndInit();
            this.panel3.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.backupSetDetailTabPage.ResumeLayout(false);
            this.backupSetDetailTabPage.PerformLayout();
            this.arq5BucketDetailTabPage.ResumeLayout(false);
            this.arq5BucketDetailTabPage.PerformLayout();
            this.arq5CommitDetailTabPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.arq5CommitTreeListView)).EndInit();
            this.panel5.ResumeLayout(false);
            this.panel6.ResumeLayout(false);
            this.restoreActivityDetailTabPage.ResumeLayout(false);
            this.restoreActivityDetailTabPage.PerformLayout();
            this.panel11.ResumeLayout(false);
            this.panel11.PerformLayout();
            this.searchResultsTabPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.searchResultObjectListView)).EndInit();
            this.panel7.ResumeLayout(false);
            this.panel8.ResumeLayout(false);
            this.restoreOnlyModeTabPage.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.deleteActivityDetailTabPage.ResumeLayout(false);
            this.deleteActivityDetailTabPage.PerformLayout();
            this.panel10.ResumeLayout(false);
            this.panel10.PerformLayout();
            this.searchPanel.ResumeLayout(false);
            this.searchPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
