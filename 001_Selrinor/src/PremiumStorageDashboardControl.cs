/*
 * Shows one premium storage location: a header with its name and the license email, a usage bar, a
 * list of backup sets ordered by stored size, and a recommendation with an optional action button.
 * SetStorageLocation must run before LoadDashboardData. LoadDashboardData fetches data on a
 * background thread and posts it back through MainForm.Shared.BeginInvoke to PopulateUI. A row's
 * Select cell selects that set in the main tree, loading the location's children first if needed.
 * The action button saves suggested budgets on local plans and can start those plans to apply
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/*
	 * Dashboard for Arq Premium storage locations showing a usage bar,
	 * backup set listing and storage recommendations.
	 */
	public class PremiumStorageDashboardControl : UserControl
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

		private MainWindowController _mwc;
		private StorageLocation _storageLocation;

		/// <summary>
		/// Replaced as a whole on the UI thread after each load and kept sorted by stored size,
		/// largest first. PopulateUI and SetMultipleBudgets both read it.
		/// </summary>
		private List<BackupSetStorageInfo> _backupSets = new List<BackupSetStorageInfo>();
		/// <summary>
		/// Null until the first PopulateUI. ActionButton_Click and the budget methods read it, so
		/// they act on the most recently shown advice.
		/// </summary>
		private StorageRecommendation _recommendation;

		// Header
		private PictureBox _iconPictureBox;
		private Label _nameLabel;
		private Label _accountLabel;

		// Usage bar
		private UsageBarControl _usageBar;

		// Backup sets list
		private ListView _backupSetsListView;

		// Recommendation
		private Label _recommendationTitleLabel;
		private TextBox _recommendationTextBox;
		private Button _actionButton;

		public PremiumStorageDashboardControl(MainWindowController theMWC)
		{
			_mwc = theMWC;
			InitializeControls();
		}

		private void InitializeControls()
		{
			// Layout is suspended while the child controls are created and added, and resumed at
			// the end without forcing a layout pass.
			this.SuspendLayout();

			// Header icon
			_iconPictureBox = new PictureBox();
			_iconPictureBox.Location = new Point(23, 23);
			_iconPictureBox.Size = new Size(48, 48);
			_iconPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
			TreeViewIcon icon = TreeViewIcon.TreeViewIconForProviderType(ProviderType.ARQ_PREMIUM);
			_iconPictureBox.Image = icon.Image;

			// Name
			_nameLabel = new Label();
			_nameLabel.Location = new Point(80, 23);
			_nameLabel.AutoSize = true;
			_nameLabel.Font = new Font(this.Font.FontFamily, 12f, FontStyle.Bold);

			// Account
			_accountLabel = new Label();
			_accountLabel.Location = new Point(80, 50);
			_accountLabel.AutoSize = true;
			_accountLabel.ForeColor = Color.FromArgb(100, 100, 100);

			// Usage bar
			_usageBar = new UsageBarControl();
			_usageBar.Location = new Point(23, 85);
			_usageBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

			// Backup sets list
			_backupSetsListView = new ListView();
			_backupSetsListView.Location = new Point(23, 140);
			_backupSetsListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_backupSetsListView.View = View.Details;
			_backupSetsListView.FullRowSelect = true;
			_backupSetsListView.GridLines = true;
			_backupSetsListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			_backupSetsListView.MultiSelect = false;
			_backupSetsListView.Columns.Add("Computer", 140);
			_backupSetsListView.Columns.Add("Backup Set", 160);
			_backupSetsListView.Columns.Add("Stored Size", 90, HorizontalAlignment.Right);
			_backupSetsListView.Columns.Add("Last Updated", 100);
			_backupSetsListView.Columns.Add("Status", 70);
			// The untitled sixth column holds the "Select" text. BackupSetsListView_MouseClick
			// recognises it by index 5, so the column order must stay as added.
			_backupSetsListView.Columns.Add("", 60);
			_backupSetsListView.MouseClick += BackupSetsListView_MouseClick;

			// Recommendation
			_recommendationTitleLabel = new Label();
			_recommendationTitleLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_recommendationTitleLabel.Font = new Font(this.Font.FontFamily, 10f, FontStyle.Bold);
			_recommendationTitleLabel.AutoSize = false;
			_recommendationTitleLabel.Height = 22;

			_recommendationTextBox = new TextBox();
			_recommendationTextBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_recommendationTextBox.Multiline = true;
			_recommendationTextBox.ReadOnly = true;
			_recommendationTextBox.ScrollBars = ScrollBars.Vertical;
			_recommendationTextBox.BackColor = SystemColors.Window;
			_recommendationTextBox.BorderStyle = BorderStyle.FixedSingle;

			_actionButton = new Button();
			_actionButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			_actionButton.AutoSize = true;
			_actionButton.Visible = false;
			_actionButton.Click += ActionButton_Click;

			this.Controls.Add(_iconPictureBox);
			this.Controls.Add(_nameLabel);
			this.Controls.Add(_accountLabel);
			this.Controls.Add(_usageBar);
			this.Controls.Add(_backupSetsListView);
			this.Controls.Add(_recommendationTitleLabel);
			this.Controls.Add(_recommendationTextBox);
			this.Controls.Add(_actionButton);

			// All sizing after the fixed starting positions happens in LayoutControls, which runs
			// only on resize.
			this.Resize += (s, e) =>
			{
				LayoutControls();
			};

			this.ResumeLayout(false);
		}

		private void LayoutControls()
		{
			// Every full-width control gets 23 px margins on each side, hence w - 46.
			int w = this.ClientSize.Width;
			int h = this.ClientSize.Height;

			// Usage bar fills width
			_usageBar.Width = w - 46;

			// Calculate vertical space for list + recommendation
			int listTop = 140;
			// Example with a 500 px client height: halfHeight = (500-140)/2 = 180 and listHeight =
			// 500-140-180-10 = 170. The recommendation title then sits at 318, its body at 342
			// with height 500-342-40 = 118, and the button at 464.
			int halfHeight = (h - listTop) / 2;
			int listHeight = h - listTop - halfHeight - 10;
			// The list never shrinks below 80 px. On very short controls the recommendation area
			// is then pushed down past the visible client area.
			if (listHeight < 80) listHeight = 80;

			// List view
			_backupSetsListView.Size = new Size(w - 46, listHeight);

			// Auto-size Backup Set column to fill remaining width
			int fixedWidth = 0;
			// The Backup Set column (index 1) takes the remaining width. Example: the other
			// columns total 140+90+100+70+60 = 460, so a 754 px list gives 754-460-25 = 269. The
			// column is resized only when this result exceeds 60.
			for (int i = 0; i < _backupSetsListView.Columns.Count; i++)
			{
				if (i != 1) fixedWidth += _backupSetsListView.Columns[i].Width;
			}
			int backupSetWidth = _backupSetsListView.Width - fixedWidth - 25;
			if (backupSetWidth > 60) _backupSetsListView.Columns[1].Width = backupSetWidth;

			// Recommendation title
			int recoY = listTop + listHeight + 8;
			_recommendationTitleLabel.Location = new Point(23, recoY);
			_recommendationTitleLabel.Width = w - 46;

			// Recommendation text box
			int recoBodyY = recoY + 24;
			int recoBodyH = h - recoBodyY - 40;
			if (recoBodyH < 40) recoBodyH = 40;
			_recommendationTextBox.Location = new Point(23, recoBodyY);
			_recommendationTextBox.Size = new Size(w - 46, recoBodyH);

			// Action button
			_actionButton.Location = new Point(23, recoBodyY + recoBodyH + 4);
		}

		public void SetStorageLocation(StorageLocation theSL)
		{
			_storageLocation = theSL;
			// The email comes from the license JSON when one is loaded; otherwise the account line
			// reads "Account: " with nothing after it.
			_nameLabel.Text = theSL.Name;
			string email = "";
			if (_mwc.ArqLicenseJSON != null)
				email = JObjects.StringValue(_mwc.ArqLicenseJSON, "emailAddress");
			_accountLabel.Text = "Account: " + email;
		}

		public void LoadDashboardData()
		{
			// Does nothing until SetStorageLocation has supplied a location.
			if (_storageLocation == null) return;

			// The old contents are cleared on the calling thread before the worker starts, so
			// stale rows and buttons are not shown while loading.
			_recommendationTitleLabel.Text = "Loading...";
			_recommendationTextBox.Text = "";
			_actionButton.Visible = false;
			_backupSetsListView.Items.Clear();
			_usageBar.SetSegments(null);

			Thread thread = new Thread(() =>
			{
				// Step 1: Get JSON with backup set UUIDs and computer names from storage location
				FError myError = null;
				JObject backupSummaries = ArqAgentAPI.Shared.BackupSummariesByPlanUUIDForStorageLocationDbId(_storageLocation.DbId.Value, ref myError);
				if (backupSummaries == null)
				{
					// On failure only the title and message are changed. The list and usage bar
					// stay empty and the action button stays hidden.
					MainForm.Shared.BeginInvoke(new Action(() =>
					{
						_recommendationTitleLabel.Text = "Error";
						_recommendationTextBox.Text = myError != null ? myError.Description : "Failed to load backup summaries.";
					}));
					return;
				}

				// Step 2: Get per-backup-set stored sizes and update dates
				List<BackupSetStorageInfo> backupSets = new List<BackupSetStorageInfo>();
				// Each property name is a backup-set UUID and its value an object holding
				// backupName and computerName. Values that are not objects are skipped.
				foreach (JProperty prop in backupSummaries.Properties())
				{
					string backupSetUUID = prop.Name;
					JObject info = prop.Value as JObject;
					if (info == null) continue;

					string backupName = JObjects.StringValue(info, "backupName");
					string computerName = JObjects.StringValue(info, "computerName");

					FError premiumError = null;
					// The stored-size call runs once per set, one after another. If it fails, the
					// set is still listed, with size 0 and no date.
					JObject storedSize = ArqAgentAPI.Shared.ArqPremiumStoredSize(backupSetUUID, ref premiumError);
					ulong totalStoredSize = 0;
					DateTime? dateUpdated = null;
					if (storedSize != null)
					{
						totalStoredSize = (ulong)storedSize.Value<long>("totalStoredSize");
						JToken dateToken = storedSize["dateUpdated"];
						// Only a token of Date type is used. It is converted to UTC so PopulateUI
						// can subtract it from DateTime.UtcNow.
						if (dateToken != null && dateToken.Type == JTokenType.Date)
							dateUpdated = ((DateTime)dateToken).ToUniversalTime();
					}

					// Determine if this is the backup set for this computer
					bool isThisComputer = false;
					bool isInactiveOnThisComputer = false;
					// A set counts as local when a local plan has the same PlanUUID. That plan's
					// Active flag decides between "this computer" and "inactive here", and only
					// the first match is used.
					foreach (BackupPlan bp in _mwc.BackupPlansByDbId.Values)
					{
						if (bp.PlanUUID.Equals(backupSetUUID))
						{
							if (bp.Active)
								isThisComputer = true;
							else
								isInactiveOnThisComputer = true;
							break;
						}
					}

					backupSets.Add(new BackupSetStorageInfo
					{
						BackupSetUUID = backupSetUUID,
						BackupName = backupName,
						ComputerName = computerName,
						StoredSize = totalStoredSize,
						DateUpdated = dateUpdated,
						IsThisComputer = isThisComputer,
						IsInactiveOnThisComputer = isInactiveOnThisComputer
					});
				}

				// Sort by stored size descending
				backupSets.Sort((a, b) => b.StoredSize.CompareTo(a.StoredSize));

				// The finished list is handed to the UI thread, because controls must not be
				// touched from this worker.
				MainForm.Shared.BeginInvoke(new Action(() =>
				{
					_backupSets = backupSets;
					PopulateUI();
				}));
			});
			thread.Start();
		}

		/// <summary>
		/// Runs on the UI thread. Usage-bar segment colours are chosen by index in the sorted list,
		/// so the largest set always gets colour 0.
		/// </summary>
		private void PopulateUI()
		{
			// Usage bar
			List<UsageBarSegment> segments = new List<UsageBarSegment>();
			for (int i = 0; i < _backupSets.Count; i++)
			{
				BackupSetStorageInfo bs = _backupSets[i];
				// A missing computer name shows as "Unknown", and a missing backup name falls back
				// to the UUID.
				string segmentLabel = (bs.ComputerName ?? "Unknown") + " — " + (bs.BackupName ?? bs.BackupSetUUID);
				segments.Add(new UsageBarSegment
				{
					Label = segmentLabel,
					Size = bs.StoredSize,
					Color = UsageBarControl.GetSegmentColor(i)
				});
			}
			_usageBar.SetSegments(segments);

			// Backup sets list
			_backupSetsListView.Items.Clear();
			for (int i = 0; i < _backupSets.Count; i++)
			{
				BackupSetStorageInfo bs = _backupSets[i];
				string computerLabel = bs.ComputerName ?? "Unknown";
				if (bs.IsThisComputer)
					computerLabel += " (this computer)";
				string backupSetLabel = bs.BackupName ?? bs.BackupSetUUID;
				string storedSizeLabel = ByteSize.GetDescriptionForSize(bs.StoredSize);
				string lastUpdatedLabel = "Unknown";
				if (bs.DateUpdated.HasValue)
				{
					TimeSpan elapsed = DateTime.UtcNow - bs.DateUpdated.Value;
					// Examples: 1.9 minutes truncates to 1 and shows "just now". 90 minutes fails
					// the first test and gives TotalHours 1.5, so "1 hour ago". 36 hours gives "1
					// day ago".
					if (elapsed.TotalMinutes < 60)
					{
						int mins = (int)elapsed.TotalMinutes;
						lastUpdatedLabel = mins <= 1 ? "just now" : mins + " minutes ago";
					}
					else if (elapsed.TotalHours < 24)
					{
						int hrs = (int)elapsed.TotalHours;
						lastUpdatedLabel = hrs + " hour" + (hrs == 1 ? "" : "s") + " ago";
					}
					else
					{
						int days = (int)elapsed.TotalDays;
						lastUpdatedLabel = days + " day" + (days == 1 ? "" : "s") + " ago";
					}
				}
				string statusLabel = "";
				Color statusColor = SystemColors.ControlText;
				// Status precedence: Active, then Inactive, then Stale, then Recent. A set with
				// none of these flags and no date gets an empty status.
				if (bs.IsThisComputer)
				{
					statusLabel = "Active";
				}
				else if (bs.IsInactiveOnThisComputer)
				{
					statusLabel = "Inactive";
					statusColor = Color.Gray;
				}
				else if (bs.IsStale)
				{
					statusLabel = "Stale";
					statusColor = Color.FromArgb(255, 149, 0);
				}
				else if (bs.DateUpdated.HasValue)
				{
					statusLabel = "Recent";
				}

				ListViewItem item = new ListViewItem(new string[] { computerLabel, backupSetLabel, storedSizeLabel, lastUpdatedLabel, statusLabel, "Select" });
				// This must be false, or the per-cell ForeColor values below are ignored in favour
				// of the row style.
				item.UseItemStyleForSubItems = false;
				item.SubItems[4].ForeColor = statusColor;
				item.SubItems[5].ForeColor = Color.FromArgb(0, 122, 255);
				// The click handler reads the set back from Tag to get its UUID.
				item.Tag = bs;
				_backupSetsListView.Items.Add(item);
			}

			// Recommendation
			_recommendation = StorageRecommendationEngine.GetRecommendation(_backupSets);
			_recommendationTitleLabel.Text = _recommendation.Title;
			_recommendationTextBox.Text = _recommendation.Message;

			// The button appears only when the recommendation supplies a title for it.
			// ActionButton_Click acts on just two recommendation types.
			if (_recommendation.ActionButtonTitle != null)
			{
				_actionButton.Text = _recommendation.ActionButtonTitle;
				_actionButton.Visible = true;
			}
			else
			{
				_actionButton.Visible = false;
			}
		}

		private void BackupSetsListView_MouseClick(object sender, MouseEventArgs e)
		{
			ListViewHitTestInfo hit = _backupSetsListView.HitTest(e.X, e.Y);
			if (hit.Item != null && hit.SubItem != null)
			{
				// The subitem's index is its column number, so 5 means the Select cell.
				int colIndex = hit.Item.SubItems.IndexOf(hit.SubItem);
				if (colIndex == 5)
				{
					BackupSetStorageInfo bs = hit.Item.Tag as BackupSetStorageInfo;
					if (bs != null)
						SelectBackupSet(bs.BackupSetUUID);
				}
			}
		}

		/// <summary>
		/// Searches only the first top-level node tagged StorageLocationsOVN, then that node's
		/// children for the location whose DbId matches the dashboard's. If nothing matches, the
		/// method returns without doing anything.
		/// </summary>
		private void SelectBackupSet(string backupSetUUID)
		{
			// Find the StorageLocationOVN node in the tree
			StorageLocationOVN slOVN = null;
			foreach (TreeNode dpNode in MainForm.Shared.SourceTreeView.Nodes)
			{
				if (dpNode.Tag is StorageLocationsOVN)
				{
					foreach (TreeNode slNode in dpNode.Nodes)
					{
						if (slNode.Tag is StorageLocationOVN)
						{
							StorageLocationOVN currentSlOVN = (StorageLocationOVN)slNode.Tag;
							if (currentSlOVN.StorageLocation.DbId == _storageLocation.DbId)
							{
								slOVN = currentSlOVN;
								break;
							}
						}
					}
					break;
				}
			}

			if (slOVN == null) return;

			TreeNode slTreeNode = slOVN.GetTreeNode();
			// Children that are already loaded can be selected immediately. Otherwise they are
			// loaded off the UI thread while the loading dialog is shown.
			if (slOVN.Children != null)
			{
				// Children already loaded, just select
				SelectBackupSetNode(slOVN, backupSetUUID);
				return;
			}

			// Need to load children first — show loading popup
			PremiumLoadingForm loadingForm = new PremiumLoadingForm();
			loadingForm.Show(MainForm.Shared);

			Thread loadThread = new Thread(() =>
			{
				FError loadError = null;
				slOVN.BackgroundLoadChildren(ref loadError);

				// Back on the UI thread, the dialog is closed and the node expanded before
				// selecting. If the load produced no children, SelectBackupSetNode simply returns.
				MainForm.Shared.BeginInvoke(new Action(() =>
				{
					loadingForm.Close();
					slTreeNode.Expand();
					SelectBackupSetNode(slOVN, backupSetUUID);
				}));
			});
			loadThread.Start();
		}

		private void SelectBackupSetNode(StorageLocationOVN slOVN, string backupSetUUID)
		{
			if (slOVN.Children == null) return;
			foreach (OutlineViewNode child in slOVN.Children)
			{
				BackupSetOVN bsOVN = child as BackupSetOVN;
				// The first child whose BackupSetUUID matches becomes the tree's selected node.
				if (bsOVN != null && bsOVN.BackupSetUUID.Equals(backupSetUUID))
				{
					MainForm.Shared.SourceTreeView.SelectedNode = bsOVN.GetTreeNode();
					return;
				}
			}
		}

		private void ActionButton_Click(object sender, EventArgs e)
		{
			if (_recommendation == null) return;

			if (_recommendation.Type == StorageRecommendationType.SingleSetOverLimit)
			{
				SetSingleBudget();
			}
			else if (_recommendation.Type == StorageRecommendationType.MultipleActiveOverLimit)
			{
				SetMultipleBudgets();
			}
		}

		private void SetSingleBudget()
		{
			if (!_recommendation.SuggestedBudgetGB.HasValue) return;
			// The suggested budget is truncated, so a suggestion of 12.7 GB is saved as 12.
			int budgetGB = (int)_recommendation.SuggestedBudgetGB.Value;

			AlertWindowController awc = new AlertWindowController("Set Storage Budget to " + budgetGB + " GB?",
				"Arq will permanently delete oldest backup records until the stored size is within budget or only 1 backup record (the newest) remains.",
				"Set Budget", "Cancel");
			awc.ShowModalDialog(MainForm.Shared, (response) =>
			{
				if (response != ModalResponse.OK) return;

				// Find this computer's backup plan
				BackupPlan thisPlan = null;
				// Uses the first active local plan that targets this storage location. If there is
				// none, the dialog closes and nothing is saved.
				foreach (BackupPlan bp in _mwc.BackupPlansByDbId.Values)
				{
					if (bp.Active && bp.StorageLocationDbId == _storageLocation.DbId)
					{
						thisPlan = bp;
						break;
					}
				}

				if (thisPlan == null) return;

				thisPlan.BudgetGB = budgetGB;
				FError saveError = null;
				BackupPlan savedPlan = ArqAgentAPI.Shared.SaveBackupPlan(thisPlan, null, null, ref saveError);
				if (savedPlan == null)
				{
					new AlertWindowController("Error", saveError.Description).ShowModalDialog(MainForm.Shared, null);
					return;
				}

				ShowBudgetSetSuccess(budgetGB + " GB", new List<BackupPlan> { savedPlan });
			});
		}

		private void SetMultipleBudgets()
		{
			if (_recommendation.SuggestedBudgetsByUUID == null) return;

			AlertWindowController awc = new AlertWindowController("Set Storage Budgets?",
				"Arq will permanently delete oldest backup records until the stored size is within budget or only 1 backup record (the newest) remains.",
				"Set Budgets", "Cancel");
			awc.ShowModalDialog(MainForm.Shared, (response) =>
			{
				if (response != ModalResponse.OK) return;

				List<BackupPlan> savedPlans = new List<BackupPlan>();
				double lastSavedBudgetGB = 0;
				// Each suggested UUID is matched against local plans by PlanUUID. UUIDs with no
				// local plan are skipped, and a failed save is logged and skipped, so the other
				// plans are still saved.
				foreach (KeyValuePair<string, double> kvp in _recommendation.SuggestedBudgetsByUUID)
				{
					string planUUID = kvp.Key;
					double budgetGB = kvp.Value;

					// Find matching backup plan
					foreach (BackupPlan bp in _mwc.BackupPlansByDbId.Values)
					{
						if (bp.PlanUUID.Equals(planUUID))
						{
							bp.BudgetGB = budgetGB;
							FError saveError = null;
							BackupPlan savedPlan = ArqAgentAPI.Shared.SaveBackupPlan(bp, null, null, ref saveError);
							if (savedPlan != null)
							{
								savedPlans.Add(savedPlan);
								lastSavedBudgetGB = budgetGB;
							}
							else
							{
								log.Error("Failed to save budget for plan " + planUUID + ": " + saveError?.Description);
							}
							break;
						}
					}
				}

				// True when some listed set belongs to another computer and is not stale. In that
				// case the message points the user to setting budgets on that machine.
				bool hasNonThisComputerSets = _backupSets.Any(bs => !bs.IsThisComputer && !bs.IsInactiveOnThisComputer && !bs.IsStale);
				string totalDescription = "";
				double total = 0;
				// The total sums every suggestion, including ones not saved, and truncates: 10.5 +
				// 20.7 = 31.2 shows as "31 GB".
				foreach (double v in _recommendation.SuggestedBudgetsByUUID.Values)
				{
					total += v;
				}
				totalDescription = ((int)total) + " GB";

				string promptText;
				if (hasNonThisComputerSets)
				{
					promptText = "Storage budgets have been set to the suggested values. To set a budget on other computers, open Arq on that computer, edit the backup plan, and set the Storage Budget.";
				}
				else
				{
					promptText = "Storage budgets have been set to total " + totalDescription + ". Arq will enforce these limits during the next backup, unless errors occur during backup.";
				}
				if (savedPlans.Count == 0)
				{
					new AlertWindowController("Error", "Failed to save storage budgets.").ShowModalDialog(MainForm.Shared, null);
					return;
				}
				// With exactly one plan saved, only its truncated budget is passed. With more than
				// one, the full prompt is passed, which ShowBudgetSetSuccess uses as the message.
				ShowBudgetSetSuccess(savedPlans.Count == 1 ? ((int)lastSavedBudgetGB) + " GB" : promptText, savedPlans);
			});
		}

		private void ShowBudgetSetSuccess(string budgetDescription, List<BackupPlan> savedPlans)
		{
			// With a single plan, budgetDescription fills this sentence. With several, it is the
			// already complete message.
			string promptText = "Storage budget has been set to " + budgetDescription + ". Arq will enforce this limit during the next backup, unless errors occur during backup.";
			if (savedPlans.Count > 1)
			{
				// For multiple plans, the prompt text is already the preformatted message
				promptText = budgetDescription;
			}

			AlertWindowController successAwc = new AlertWindowController("Budget" + (savedPlans.Count > 1 ? "s" : "") + " Set",
				promptText + "\n\nYou can also apply the budget now without doing a full backup.",
				"Apply Budget" + (savedPlans.Count > 1 ? "s" : "") + " Now...", "OK");
			successAwc.SetSize(500, 280);
			successAwc.ShowModalDialog(MainForm.Shared, (resp) =>
			{
				// Choosing "Apply Budget(s) Now..." starts each saved plan in turn. A plan that
				// fails to start is logged, and the remaining plans are still started.
				if (resp == ModalResponse.OK)
				{
					foreach (BackupPlan savedPlan in savedPlans)
					{
						FError startError = null;
						if (!ArqAgentAPI.Shared.StartBackupPlanWithDbId(savedPlan.PlanDbId.Value, false, true, false, ref startError))
						{
							log.Error("Failed to apply budget for plan " + savedPlan.PlanUUID + ": " + startError?.Description);
						}
					}
				}
			});
		}
	}
}
