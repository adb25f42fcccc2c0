/*
 * Declares the state of the main application window, a partial class deriving from ArqForm. A
 * static property exposes one form instance. Private fields hold four controllers, three cached
 * log strings and an Activity reference. Three custom content controls are declared separately,
 * followed by the Windows Forms controls for the menu bar, a split layout, a tab control of detail
 * pages, and their buttons, labels, grids and list views. Reference-type fields start as null and
 * stay null until something assigns them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using BrightIdeasSoftware;
using log4net;
using MRG.Controls.UI;

namespace Selrinor
{
	public partial class MainForm : ArqForm
	{
		/// <summary>
		/// The property is static, so any code can reach the form without being handed a reference.
		/// The private setter means only MainForm itself can assign it, and until it does, reading
		/// Shared returns null. It holds one reference, so a second MainForm that assigns it
		/// replaces the first.
		/// </summary>
		public static MainForm Shared { get; private set; }
		
		/// <summary>
		/// Keeping the controllers in fields lets them outlive a single event handler. Each is null
		/// until assigned, so any member that calls through one depends on the assignment having
		/// happened first.
		/// </summary>
		private MainWindowController _mainWindowController;
		private BackupRecordController _backupRecordController;
		private SnapshotController _snapshotController;
		private Arq5CommitController _arq5CommitController;
		/// <summary>
		/// These log strings are held separately from the three log TextBox fields declared below.
		/// They start as null rather than as an empty string, so code that concatenates onto them
		/// or reads their Length must allow for null.
		/// </summary>
		private string _activityLogText;
		private string _deleteActivityLogText;
		private string _restoreActivityLogText;
		/// <summary>
		/// Holds a single Activity next to the activity error grid fields declared further down. It
		/// is null until assigned.
		/// </summary>
		private Activity _activityErrorsActivityOnDisplay;
		/// <summary>
		/// These three custom controls are held apart from the designer-style control fields that
		/// follow. They are typed as separate classes rather than standard Windows Forms controls.
		/// </summary>
		private TrialControl _trialControl;
		private SearchResultsControl _searchResultsControl;
		private PremiumStorageDashboardControl _premiumDashboard;

		/// <summary>
		/// In the Windows Forms designer pattern, this container collects non-visual components so
		/// that disposing the form also disposes them.
		/// </summary>
		private IContainer components;
		private MenuStrip menuStrip1;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem backupPlanToolStripMenuItem;
		private ToolStripMenuItem helpToolStripMenuItem;
		private ToolStripMenuItem fileToolStripMenuItem1;
		private ToolStripMenuItem newBackupPlanToolStripMenuItem;
		private ToolStripMenuItem newStorageLocationToolStripMenuItem;
		private ToolStripMenuItem networkVolumesToolStripMenuItem;
		private ToolStripMenuItem backupPlanToolStripMenuItem1;
		private ToolStripMenuItem helpToolStripMenuItem1;
		/// <summary>
		/// A SplitContainer provides two panels divided by a movable splitter. Controls appear
		/// inside it only once they are added to one of those panels.
		/// </summary>
		private SplitContainer splitContainer1;
		private Panel panel1;
		/// <summary>
		/// Each TabPage field below is shown only after it is added to a TabControl's TabPages
		/// collection. Switching what the detail area shows means selecting a different page, not
		/// creating new controls.
		/// </summary>
		private TabControl mainTabControl;
		private TabPage nothingSelectedTabPage;
		private Button newBackupPlanButton;
		private Label nothingSelectedLabel;
		private TabPage backupPlanDetailTabPage;
		private TabPage backupFolderDetailTabPage;
		private TabPage storageLocationDetailTabPage;
		private Button editStorageLocationNameButton;
		private Label storageLocationNameLabel;
		private TabPage activityDetailTabPage;
		private Panel activityErrorsPanel;
		/// <summary>
		/// The three DataGridViewTextBoxColumn fields after this grid are text columns. A
		/// DataGridView displays only the columns present in its Columns collection.
		/// </summary>
		private DataGridView activityErrorsGridView;
		private DataGridViewTextBoxColumn activityErrorSeverityColumn;
		private DataGridViewTextBoxColumn activityErrorPathColumn;
		private DataGridViewTextBoxColumn activityErrorMessageColumn;
		private Panel activityErrorsButtonPanel;
		private Button activityErrorsIgnoreButton;
		private Button activityErrorsShowInExplorerButton;
		/// <summary>
		/// A ContextMenuStrip opens on right-click only when it is assigned to a control's
		/// ContextMenuStrip property. Its three menu items are declared immediately after it.
		/// </summary>
		private ContextMenuStrip activityErrorsContextMenu;
		private ToolStripMenuItem activityErrorsIgnoreMenuItem;
		private ToolStripMenuItem activityErrorsCopyPathMenuItem;
		private ToolStripMenuItem activityErrorsShowInExplorerMenuItem;
		private TabPage backupRecordDetailTabPage;
		private TabPage snapshotDetailTabPage;
		private TabPage backupSetDetailTabPage;
		private TabPage arq5BucketDetailTabPage;
		private TabPage arq5CommitDetailTabPage;
		private TabPage restoreActivityDetailTabPage;
		private TabPage searchResultsTabPage;
		private Button clearStorageLocationCacheButton;
		private Button editStorageLocationButton;
		private Button removeStorageLocationButton;
		private Label storageLocationHostnameLabel;
		private Label storageLocationPathLabel;
		private Label storageLocationAccountLabel;
		private Label storageLocationTypeLabel;
		private Label storageLocationHostnameLabelLabel;
		private Label label3;
		private Label storageLocationAccountLabelLabel;
		private Label label1;
		private Label backupPlanNameLabel;
		private ToolStripMenuItem preferencesToolStripMenuItem;
		private Button newStorageLocationButton;
		private Label noSelectionRestoreLabel;
		private Button removeBackupPlanButton;
		private Button startStopButton;
		private Button editBackupPlanButton;
		private Label backupPlanProgressLabel;
		private Label backupPlanCurrentFileLabel;
		private ProgressBar backupPlanProgressbar;
		private Button showLogButton;
		private Button activeBackupRestoreButton;
		private Label backupPlanStatusLabel;
		private Label label17;
		private Label label15;
		private Label planCreatedLabelLabel;
		private Label planCreatedLabel;
		private Label lastBackupLabel;
		private Label label13;
		private Label scheduleLabel;
		private Label label11;
		private Label encryptionLabel;
		private Label label9;
		private Label storageLocationLabel;
		private Label label7;
		private Label selectedItemsLabel;
		private Label label2;
		private TextBox searchTextBox;
		private Button searchButton;
		private Panel searchPanel;
		private Label backupFolderPathLabel;
		private Label backupFolderUUIDLabel;
		private Label label6;
		private Label label5;
		private Label backupFolderNameLabel;
		private TextBox activityLogTextBox;
		private Label activityProcessedLabel;
		private Label label21;
		private Label activityDurationLabel;
		private Label activityErrorsLabel;
		private Label label18;
		private Label label16;
		private Label activityBackupPlanLabel;
		private Label label12;
		private Label activityHeaderLabel;
		private Label activityHeaderLabelLabel;
		private Panel topPanel;
		private Button deleteBackupRecordButton;
		private Button viewBackupRecordErrorsButton;
		private Label backupRecordHeaderLabel;
		private Panel bottomPanel;
		private Button backupRecordRestoreButton;
		private Panel panel3;
		private Button viewSnapshotErrorsButton;
		private Label snapshotHeaderLabel;
		private Panel panel4;
		private Button snapshotRestoreButton;
		private Button calculateStoredSizeButton;
		private Button deleteBackupSetButton;
		private Button recoverBackupSetButton;
		private Button adoptBackupSetButton;
		private Label label26;
		private Label label25;
		private Label backupSetVersionLabel;
		private Label backupSetEncryptionLabel;
		private Label label22;
		private Label label20;
		private Label backupSetInUseLabel;
		private Label backupSetUUIDLabel;
		private Label backupSetComputerNameLabel;
		private Label backupSetHeaderLabel;
		private Label label23;
		private Label label19;
		private Label arq5BucketUUIDLabel;
		private Label arq5BucketPathLabel;
		private Label arq5BucketNameLabel;
		private Panel panel5;
		private Button arq5CommitViewErrorsButton;
		private Label arq5CommitHeaderLabel;
		private Panel panel6;
		private Button arq5CommitRestoreButton;
		private TextBox restoreActivityLogTextBox;
		/// <summary>
		/// ObjectListView comes from the BrightIdeasSoftware library imported above. Its OLVColumn
		/// columns take their values from model objects rather than from stored cell text.
		/// </summary>
		private ObjectListView searchResultObjectListView;
		private Panel panel7;
		private Label searchResultHeaderLabel;
		private Panel panel8;
		private Button searchResultRestoreButton;
		private Label horizontalLineLabel;
		/// <summary>
		/// This tree list is paired with the four OLVColumn fields that follow it.
		/// backupRecordTreeListView below has five columns, adding a files column, and
		/// arq5CommitTreeListView has four.
		/// </summary>
		private ArqTreeListView snapshotTreeListView;
		private OLVColumn nameColumn;
		private OLVColumn changeDescriptionColumn;
		private OLVColumn lastModifiedColumn;
		private OLVColumn sizeColumn;
		private ArqTreeListView backupRecordTreeListView;
		private OLVColumn backupRecordNameColumn;
		private OLVColumn backupRecordChangeColumn;
		private OLVColumn backupRecordLastModDescription;
		private OLVColumn backupRecordSizeColumn;
		private OLVColumn backupRecordFilesColumn;
		private ArqTreeListView arq5CommitTreeListView;
		private OLVColumn arq5CommitNameColumn;
		private OLVColumn arq5CommitChangeColumn;
		private OLVColumn arq5CommitLastModColumn;
		private OLVColumn arq5CommitSizeColumn;
		private ToolStripMenuItem editBackupPlanToolStripMenuItem;
		private ToolStripMenuItem removeBackupPlanToolStripMenuItem;
		private ToolStripMenuItem validateBackupDataNowToolStripMenuItem;
		private ToolStripMenuItem removeUnreferencedDataNowToolStripMenuItem;
		private TabPage restoreOnlyModeTabPage;
		private Panel panel2;
		private Label restoreOnlyModeNothingSelectedLabel;
		private Button restoreOnlyModeNewStorageLocationButton;
		private ToolStripMenuItem aboutArqToolStripMenuItem;
		private ToolStripMenuItem viewHelpToolStripMenuItem;
		private PictureBox storageLocationPictureBox;
		private Panel panel9;
		private ToolStripMenuItem importArq5SettingsToolStripMenuItem;
		/// <summary>
		/// LoadingCircle comes from MRG.Controls.UI, imported above. It is declared alongside
		/// searchPanel, searchTextBox and searchButton.
		/// </summary>
		private LoadingCircle searchLoadingCircle;
		private ToolStripMenuItem sendAgentLogToSupportToolStripMenuItem;
		private ToolStripMenuItem viewCacheStatisticsToolStripMenuItem;
		/// <summary>
		/// BufferedTreeView, like ArqTreeListView and BudgetBarControl, is a custom type and not
		/// one of the standard System.Windows.Forms controls.
		/// </summary>
		private BufferedTreeView sourceTreeView;
		private ToolStripMenuItem backUpToolStripMenuItem;
		private ToolStripMenuItem clearCacheToolStripMenuItem;
		private TabPage deleteActivityDetailTabPage;
		private TextBox deleteActivityLogTextBox;
		private Panel panel10;
		private Label label8;
		private Label deleteActivityHeaderLabel;
		private Label label31;
		private Label deleteActivityDurationLabel;
		private Label deleteActivityErrorsLabel;
		private Label label36;
		private Label backupFolderStorageClassLabel;
		private Label backupFolderStorageClassLabelLabel;
		private Panel panel11;
		private Button showRestoreResultButton;
		private Button restoreStopButton;
		private Label restoreActivityStatusMessageLabel;
		private ProgressBar restoreProgressBar;
		private Label restoreActivityProgressLabelLabel;
		private Label restoreActivityStatusLabel;
		private Label restoreActivityStatusLabelLabel;
		private Label restoreActivityRestoreToLabel;
		private Label label10;
		private Label restoreActivityDurationLabel;
		private Label restoreActivityErrorsLabel;
		private Label label27;
		private Label label28;
		private Label restoreActivitySelectedItemLabel;
		private Label label30;
		private Label restoreActivityHeaderLabel;
		private Label restoreActivityHeaderLabelLabel;
		private ToolStripMenuItem createTestBackupRecordsDebugOnlyToolStripMenuItem;
		private ToolStripMenuItem thinBackupRecordsdebugOnlyToolStripMenuItem;
		private TextBox uuidTextBox;
		private CheckBox dualStackCheckBox;
		private Label backupSetErrorMessageLabel;
		private Label backupSetErrorHeadingLabel;
		private Button downloadBackupSetButton;
		private ToolStripMenuItem applyRetentionSettingsToolStripMenuItem;
		private Button uploadBackupSetButton;
		private TabPage premiumDashboardTabPage;
		private Label storedSizeLabelLabel;
		private Label storedSizeLabel;
		/// <summary>
		/// Despite its name, this field is a BudgetBarControl, not the standard ProgressBar type
		/// used by backupPlanProgressbar and restoreProgressBar. Code written for ProgressBar
		/// members therefore cannot be assumed to apply to it.
		/// </summary>
		private BudgetBarControl storedSizeProgressBar;
	}
}
