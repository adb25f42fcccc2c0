/*
 * Fills the right-hand detail pane of the main form from the outline node currently selected in
 * the controller. It picks one tab page per node kind and sets that page's labels, buttons and
 * progress bars. ResetRightSideView is the entry point: it calls PopulateStoredSizeRow and
 * ProgressDescriptionForActivity for plan and activity details. For activity nodes it also starts
 * worker threads that fetch the log and error rows and hand results back through BeginInvoke,
 * dropping them if the selection has changed. The log setters and SetActivityErrors keep the last
 * text and rows in fields, so identical or extended data can be shown without a full reset, and
 * the grid helpers index _activityErrorRows by grid row.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Diagnostics;
using log4net;

namespace Selrinor {
    public partial class MainForm : ArqForm {
        /// <summary>
        /// Rebuilds the pane from controller state on every call. It starts from the "nothing
        /// selected" page name and lets restore-only mode and then the selected node's branch
        /// overwrite it, so with no selection the empty or restore-only page is shown.
        /// </summary>
        public void ResetRightSideView() {
            // Only plans flagged Active count here, so a dictionary holding only inactive plans
            // still produces the "no backup plans" wording.
            int activePlanCount = 0;
            foreach(BackupPlan plan in _mainWindowController.BackupPlansByDbId.Values) {
                if(plan.Active) {
                    activePlanCount++;
                }
            }

            nothingSelectedLabel.Text = activePlanCount == 0 ? "No backup plans are configured." : "Select a backup plan from the list or";
            string tabPageToSelect = "nothingSelectedTabPage";

            // Restore-only mode replaces the default page, but a selected node below still
            // overrides it. The label wording depends only on whether any storage locations are
            // known.
            if(_mainWindowController.RestoreOnlyMode) {
                tabPageToSelect = "restoreOnlyModeTabPage";

                if(_mainWindowController.StorageLocationsById.Count == 0) {
                    restoreOnlyModeNothingSelectedLabel.Text = "Need to restore files? Connect Arq to your storage:";
                } else {
                    restoreOnlyModeNothingSelectedLabel.Text = "To restore, browse storage location(s) at left or connect Arq to another storage location:";
                }
            }

            // The branches test the node's runtime type in a fixed order and the first matching
            // `is` check wins, so a node type derived from another listed type would land in the
            // earlier branch.
            OutlineViewNode ovn = _mainWindowController.SelectedOVN;
            if(ovn != null) {
                if(ovn is ActiveBackupOVN) {
                    tabPageToSelect = "backupPlanDetailTabPage";
                    BackupPlan backupPlan = (ovn as ActiveBackupOVN).BackupPlan;
                    backupPlanNameLabel.Text = backupPlan.Name;
                    // Plans that need the older bucket format show "--" instead of an item count.
                    if(backupPlan.NeedsArq5Buckets) {
                        selectedItemsLabel.Text = "--";
                    } else {
                        // A plan whose only folder plan has AllDrives set reports that folder's
                        // exclusions, which are its wildcard and regex rules added together. For
                        // example, 2 wildcard and 1 regex rule give "all drives (3 exclusions)",
                        // and exactly 1 gives the singular "exclusion".
                        if(backupPlan.BackupFolderPlansByUUID.Count == 1 && backupPlan.BackupFolderPlansByUUID.Values.First().AllDrives) {
                            BackupFolderPlan bfp = backupPlan.BackupFolderPlansByUUID.Values.First();
                            int exclusionCount = bfp.WildcardExcludeRules.Count + bfp.RegexExcludeRules.Count;
                            selectedItemsLabel.Text = "all drives (" + exclusionCount + " exclusion" + (exclusionCount == 1 ? "" : "s") + ")";
                        } else {
                            // Any other layout reports the number of folder plans, for example "1
                            // item" or "4 items".
                            int backupItemCount = backupPlan.BackupFolderPlansByUUID.Count;
                            selectedItemsLabel.Text = backupItemCount + " item" + (backupItemCount == 1 ? "" : "s");
                        }
                    }
                    // Requires the plan to carry a storage location id that is present in the
                    // controller's storage location map.
                    StorageLocation sl = _mainWindowController.StorageLocationsById[backupPlan.StorageLocationDbId.Value];
                    storageLocationLabel.Text = sl.Name;

                    encryptionLabel.Text = backupPlan.IsEncrypted ? "On" : "Off";

                    // Runs before the schedule block, so the stored-size row is refreshed even
                    // when the schedule has no "type".
                    PopulateStoredSizeRow(backupPlan);
                    
                    // Everything from here to the end of the plan branch sits inside this check,
                    // including the UUID, creation date, start/stop button and status. A schedule
                    // without "type" therefore leaves those controls as they were last set.
                    if(backupPlan.ScheduleJSON.ContainsKey("type")) {
                        String backupPlanScheduleType = backupPlan.ScheduleJSON["type"] as string;
                        // Starts empty, so a schedule without "daysOfWeek" counts as 0 days.
                        List<string> daysOfWeek = new List<string>();
                        if (backupPlan.ScheduleJSON.ContainsKey("daysOfWeek")) {
                            daysOfWeek = backupPlan.ScheduleJSON["daysOfWeek"] as List<string>;
                        }
                        int daysOfWeekCount = daysOfWeek.Count;

                        // Type names are compared exactly and case-sensitively. A type matching
                        // none of the four branches leaves scheduleLabel unchanged.
                        if(backupPlanScheduleType.Equals("Manual")) {
                            scheduleLabel.Text = "Manual";
                        } else if(backupPlanScheduleType.Equals("Hourly")) {
                            long everyHours = (long)backupPlan.ScheduleJSON["everyHours"];
                            if(everyHours == 1) {
                                scheduleLabel.Text = "Every hour";
                            } else {
                                scheduleLabel.Text = "Every " + everyHours.ToString() + " hours";
                            }
                            // A day suffix is added only when fewer than 7 days are set. For
                            // example, everyHours 3 with 5 days gives "Every 3 hours 5 days
                            // /week".
                            if(daysOfWeekCount < 7) {
                                scheduleLabel.Text = scheduleLabel.Text + " " + daysOfWeekCount + " day" + (daysOfWeekCount == 1 ? "" : "s") + " /week";
                            }
                        } else if(backupPlanScheduleType.Equals("Daily")) {
                            // All 7 days give "Daily at <time>". Fewer days give the count
                            // instead, for example " 3 days /week at <time>", with the leading
                            // space kept.
                            if(daysOfWeekCount == 7) {
                                scheduleLabel.Text = "Daily at " + backupPlan.ScheduleJSON["timeOfDay"]?.ToString();
                            } else {
                                scheduleLabel.Text = " " + daysOfWeekCount + " day" + (daysOfWeekCount == 1 ? "" : "s") + " /week at " + (backupPlan.ScheduleJSON["timeOfDay"] as string);
                            }
                        } else if(backupPlanScheduleType.Equals("Weekly")) {
                            long everyWeeks = (long)backupPlan.ScheduleJSON["everyWeeks"];
                            string dayOfWeek = backupPlan.ScheduleJSON["dayOfWeek"] as string;
                            string timeOfDay = backupPlan.ScheduleJSON["timeOfDay"] as string;
                            // A one-week interval names only the day, "Every <day> at <time>".
                            // Larger intervals give "Every 2 weeks on <day> at <time>".
                            if(everyWeeks == 1) {
                                scheduleLabel.Text = "Every " + dayOfWeek + " at " + timeOfDay;
                            } else {
                                scheduleLabel.Text = "Every " + everyWeeks + " week" + (everyWeeks == 1 ? "" : "s") + " on " + dayOfWeek + " at " + timeOfDay;
                            }
                        }
                        uuidTextBox.Text = backupPlan.PlanUUID;
                        // A creation date at or below DateTime.MinValue is treated as unset and
                        // shown as "--". Otherwise it is converted to local time and formatted
                        // with the "g" short date and time pattern of the current culture.
                        planCreatedLabel.Text = backupPlan.CreationDateUtc <= DateTime.MinValue ? "--" : backupPlan.CreationDateUtc.ToLocalTime().ToString("g");

                        long planDbId = backupPlan.PlanDbId.Value;

                        // The latest activity is looked up by plan id. A missing entry leaves the
                        // plan in the "Not started" state with the progress controls and log
                        // button hidden.
                        Activity theActivity = null;
                        if(_mainWindowController.LatestBackupActivityByPlanDbId.ContainsKey(planDbId)) {
                            theActivity = _mainWindowController.LatestBackupActivityByPlanDbId[planDbId];
                        }

                        if(theActivity == null) {
                            startStopButton.Text = "Back Up Now";
                            backupPlanStatusLabel.Text = "Not started";
                            backupPlanProgressbar.Visible = false;
                            backupPlanCurrentFileLabel.Text = "";
                            backupPlanProgressLabel.Text = "";
                            showLogButton.Visible = false;
                        } else {
                            showLogButton.Visible = true;

                            // An activity counts as running for as long as FinishedDateUtc has no
                            // value.
                            bool isRunning = !theActivity.FinishedDateUtc.HasValue;
                            backupPlanProgressbar.Visible = isRunning;
                            backupPlanProgressLabel.Visible = isRunning;

                            int percent;
                            bool isIndeterminate;
                            // The description and percent are computed even for finished
                            // activities. The label holding them was hidden just above when the
                            // activity is not running.
                            backupPlanProgressLabel.Text = ProgressDescriptionForActivity(theActivity, out percent, out isIndeterminate);

                            backupPlanCurrentFileLabel.Visible = isRunning;
                            // Marquee style is used when the helper cannot compute a percentage
                            // because the totals are unknown or already reached.
                            backupPlanProgressbar.Style = isIndeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                            backupPlanProgressbar.Maximum = 100;
                            // The helper returns 0 when indeterminate, and otherwise a value below
                            // 100 because the count is strictly less than the total. This keeps
                            // Value within the bar's 0 to 100 range.
                            backupPlanProgressbar.Value = percent;

                            if(isRunning) {
                                startStopButton.Text = "Stop";

                                // While running, a pause reason takes precedence over the
                                // activity's progress message.
                                if(theActivity.PauseReason != null) {
                                    backupPlanStatusLabel.Text = theActivity.PauseReason;
                                } else {
                                    backupPlanStatusLabel.Text = theActivity.Message;
                                }

                                string currentFile = theActivity.CurrentFile;
                                if(currentFile == null) {
                                    currentFile = "";
                                } else {
                                    FError pathError = null;
                                    // Converts the stored path to Windows form. A null result
                                    // keeps the original path text.
                                    string windowsCurrentFile = Strings.GetWindowsPath(currentFile, ref pathError);
                                    if(windowsCurrentFile != null) {
                                        currentFile = windowsCurrentFile;
                                    }
                                }
                                backupPlanCurrentFileLabel.Text = currentFile;

                                // When no file name is available but bytes have been counted or
                                // the message starts with "Backing up", the file line shows
                                // "Scanning". If the message also starts with "Paused", the line
                                // is left blank instead.
                                if(currentFile.Length == 0 && (theActivity.CountOfBytes > 0 || (theActivity.Message != null && theActivity.Message.StartsWith("Backing up")))) {
                                    if(theActivity.Message != null && theActivity.Message.StartsWith("Paused")) {
                                        backupPlanCurrentFileLabel.Text = "";
                                    } else {
                                        backupPlanCurrentFileLabel.Text = "Scanning";
                                    }
                                }
                            } else {
                                startStopButton.Text = "Back Up Now";
                                // A finished activity shows its error count, for example "1 error"
                                // or "3 errors", and "Idle" when there were none.
                                if(theActivity.ErrorCount > 0) {
                                    backupPlanStatusLabel.Text = theActivity.ErrorCount.ToString() + " error" + ((theActivity.ErrorCount == 1) ? "" : "s");
                                } else {
                                    backupPlanStatusLabel.Text = "Idle";
                                }
                            }
                        }
                    }
                } else if(ovn is StorageLocationOVN) {
                    StorageLocation sl = (ovn as StorageLocationOVN).StorageLocation;
                    // Premium storage uses the dashboard page, which is handed the location before
                    // its data is loaded.
                    if(sl.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                        tabPageToSelect = "premiumDashboardTabPage";
                        _premiumDashboard.SetStorageLocation(sl);
                        _premiumDashboard.LoadDashboardData();
                    } else {
                        tabPageToSelect = "storageLocationDetailTabPage";
                        TreeViewIcon tvi = TreeViewIcon.TreeViewIconForProviderType(sl.ProviderType);
                        storageLocationPictureBox.Image = tvi.Image;
                        editStorageLocationNameButton.Visible = true;
                        storageLocationNameLabel.Text = sl.Name;
                        storageLocationTypeLabel.Text = sl.ProviderTypeDisplayName();

                        // The clear-cache button appears only for the B2 and Google Drive provider
                        // types.
                        bool showClearCache = sl.ProviderType.Equals(ProviderType.B2)
                                           || sl.ProviderType.Equals(ProviderType.GOOGLE_DRIVE);
                        clearStorageLocationCacheButton.Visible = showClearCache;
                        storageLocationAccountLabel.Text = sl.Username;
                        // Each caption label is hidden when its value is null or empty, although
                        // the value label's text is set either way.
                        storageLocationAccountLabelLabel.Visible = sl.Username != null && sl.Username.Length > 0;
                        storageLocationHostnameLabel.Text = sl.Hostname;
                        storageLocationHostnameLabelLabel.Visible = sl.Hostname != null && sl.Hostname.Length > 0;
                        string pathToShow = sl.Path;
                        // Only FOLDER locations have their path converted to Windows form. A null
                        // conversion result falls back to the raw stored path on the next check.
                        if(pathToShow != null && sl.ProviderType.Equals(ProviderType.FOLDER)) {
                            FError pathError = null;
                            pathToShow = Strings.GetWindowsPath(pathToShow, ref pathError);
                        }
                        if(pathToShow == null) {
                            pathToShow = sl.Path;
                        }
                        storageLocationPathLabel.Text = pathToShow;

                        // The region description is appended whenever a region name exists, unless
                        // the hostname matches one of three excluded patterns (one exact host and
                        // two suffixes). For example, a location with a region and no hostname
                        // shows "<type> - <region description>".
                        if(sl.RegionName != null && (sl.Hostname == null 
                                                     || (!sl.Hostname.Equals("s3.filebase.com") && !sl.Hostname.EndsWith("storjshare.io") && !sl.Hostname.EndsWith(".mega.io")))) {
                            storageLocationTypeLabel.Text = sl.ProviderTypeDisplayName() + " - " + sl.RegionDescription();
                        }
                    }
                } else if(ovn is BackupFolderOVN) {
                    tabPageToSelect = "backupFolderDetailTabPage";
                    BackupFolderOVN bfovn = ovn as BackupFolderOVN;
                    // Folder details are read by key from the node's JSON rather than from typed
                    // properties.
                    backupFolderNameLabel.Text = JObjects.StringValue(bfovn.JSON, "name");
                    backupFolderUUIDLabel.Text = JObjects.StringValue(bfovn.JSON, "uuid");
                    string localPath = JObjects.StringValue(bfovn.JSON, "localPath");
                    if(localPath != null) {
                        FError pathError = null;
                        // A failed conversion re-reads the raw "localPath" value, so the label
                        // shows the unconverted path instead of nothing.
                        localPath = Strings.GetWindowsPath(localPath, ref pathError);
                        if(localPath == null) {
                            localPath = JObjects.StringValue(bfovn.JSON, "localPath");
                        }
                    }

                    backupFolderPathLabel.Text = localPath;

                    // The storage class caption and value are visible only for S3 locations, but
                    // the class text is assigned for every provider.
                    backupFolderStorageClassLabelLabel.Visible = bfovn.StorageLocation.ProviderType.Equals(ProviderType.S3);
                    backupFolderStorageClassLabel.Text = bfovn.StorageClassDescription;
                    backupFolderStorageClassLabel.Visible = bfovn.StorageLocation.ProviderType.Equals(ProviderType.S3);
                } else if(ovn is ActivityOVN) {
                    ActivityOVN aovn = ovn as ActivityOVN;

                    Activity activity = aovn.Activity;
                    // "restore" and "delete" get their own tabs. Every other activity type, such
                    // as a backup, uses the generic activity page.
                    if(activity.ActivityType.Equals("restore")) {
                        tabPageToSelect = "restoreActivityDetailTabPage";
                    } else if(activity.ActivityType.Equals("delete")) {
                        tabPageToSelect = "deleteActivityDetailTabPage";
                    } else {
                        tabPageToSelect = "activityDetailTabPage";
                    }

                    string actTypeForUI = activity.ActivityType;
                    if(actTypeForUI != null && actTypeForUI.Length > 0) {
                        // Upper-cases only the first character, so "backup" becomes "Backup:". A
                        // null or empty type leaves just ":".
                        actTypeForUI = actTypeForUI.Substring(0, 1).ToUpper() + actTypeForUI.Substring(1);
                    }
                    activityHeaderLabelLabel.Text = actTypeForUI + ":";

                    bool activityHasFinished = activity.FinishedDateUtc.HasValue;
                    string finishedDateString = "";
                    if(activityHasFinished) {
                        finishedDateString = activity.FinishedDateUtc.Value.ToLocalTime().ToString("g");
                    }
                    string statusLine = "";
                    // Only finished activities get a status line; a running one shows an empty
                    // header. Abort is checked first, then errors, where High maximum severity
                    // reads "not backed up" and lower severities read "finished with errors".
                    if(activityHasFinished) {
                        if(activity.Aborted) {
                            statusLine = "aborted: " + activity.AbortReason + " " + finishedDateString;
                        } else if(activity.ErrorCount > 0) {
                            if(activity.MaxErrorSeverity == ActivityErrorSeverity.High) {
                                statusLine = "not backed up " + finishedDateString;
                            } else {
                                statusLine = "finished with errors " + finishedDateString;
                            }
                        } else {
                            statusLine = "finished successfully " + finishedDateString;
                        }
                    }

                    // All three tab headers receive the same text because only one of these tabs
                    // is displayed for a given activity.
                    activityHeaderLabel.Text = statusLine;
                    deleteActivityHeaderLabel.Text = statusLine;
                    restoreActivityHeaderLabel.Text = statusLine;

                    if(activity.ActivityType.Equals("restore")) {
                        FError thePathError = null;
                        // Only the first selected key is shown, converted to a Windows path with a
                        // fallback to the raw key.
                        string selectedKey = activity.SelectedKeys[0];
                        if(selectedKey != null) {
                            selectedKey = Strings.GetWindowsPath(selectedKey, ref thePathError);
                            if(selectedKey == null) {
                                selectedKey = activity.SelectedKeys[0];
                            }
                        }

                        restoreActivitySelectedItemLabel.Text = selectedKey;

                        restoreActivityRestoreToLabel.Text = Strings.GetWindowsPath(activity.RestoreDestination, ref thePathError);
                    } else {
                        string backupPlanName = "";
                        if(activity.BackupPlanDbId.HasValue) {
                            try {
                                backupPlanName = _mainWindowController.BackupPlansByDbId[activity.BackupPlanDbId.Value].Name;
                            } catch(Exception) {
                                // swallow--backup plan may have been removed.
                            }
                        }
                        activityBackupPlanLabel.Text = backupPlanName;
                    }

                    // Zero bytes shows just "0". Otherwise the label combines a size description
                    // and the file count, for example "<size>, 12 files".
                    if(activity.CountOfBytes == 0L) {
                        activityProcessedLabel.Text = "0";
                    } else {
                        activityProcessedLabel.Text = ByteSize.GetDescriptionForSize((UInt64)activity.CountOfBytes) + ", " + activity.CountOfFiles + " file" + ((activity.CountOfFiles == 1) ? "" : "s");
                    }

                    // These restore-tab controls are shown only while the activity is still
                    // running.
                    restoreActivityStatusLabelLabel.Visible = !activityHasFinished;
                    restoreActivityStatusLabel.Visible = !activityHasFinished;
                    restoreActivityStatusLabel.Text = activity.Message;

                    restoreActivityProgressLabelLabel.Visible = !activityHasFinished;
                    restoreProgressBar.Visible = !activityHasFinished;
                    restoreActivityStatusMessageLabel.Visible = !activityHasFinished;
                    restoreStopButton.Visible = !activityHasFinished;

                    bool indeterminate;
                    int percentComplete;
                    restoreActivityStatusMessageLabel.Text = ProgressDescriptionForActivity(activity, out percentComplete, out indeterminate);

                    // Marquee is used only while running and indeterminate. A finished activity
                    // always shows a continuous bar at the computed percent.
                    restoreProgressBar.Style = indeterminate && !activityHasFinished ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                    restoreProgressBar.Maximum = 100;
                    restoreProgressBar.Value = percentComplete;

                    double durationSecs = 0;
                    if(!activityHasFinished) {
                        // A running activity measures from creation to its last update, and a
                        // finished one from creation to its finish time, both as second counts
                        // since the Unix epoch.
                        durationSecs = Dates.TimeIntervalSince1970(activity.UpdatedDateUtc) - Dates.TimeIntervalSince1970(activity.CreatedDateUtc);
                    } else {
                        durationSecs = Dates.TimeIntervalSince1970((DateTime)activity.FinishedDateUtc) - Dates.TimeIntervalSince1970(activity.CreatedDateUtc);
                    }
                    // Fractional seconds are dropped by the cast. For example, 3725 seconds gives
                    // 1 hour, leaving 125 seconds, then 2 minutes, leaving 5, so the label shows
                    // "1h 2m 5s".
                    long durationValue = (long)durationSecs;
                    long hours = durationValue / 60 / 60;
                    durationValue -= (hours * 60 * 60);
                    long mins = durationValue / 60;
                    durationValue -= (mins * 60);
                    activityDurationLabel.Text = hours + "h " + mins + "m " + durationValue + "s";

                    // The generic page's duration and error texts are copied so the delete and
                    // restore tabs show the same values.
                    deleteActivityDurationLabel.Text = activityDurationLabel.Text;
                    restoreActivityDurationLabel.Text = activityDurationLabel.Text;

                    activityErrorsLabel.Text = activity.ErrorCount + "";
                    deleteActivityErrorsLabel.Text = activityErrorsLabel.Text;
                    restoreActivityErrorsLabel.Text = activityErrorsLabel.Text;

                    // The log is fetched on a separate thread so the agent call does not block the
                    // UI thread. BeginInvoke then runs the update on the UI thread, and the
                    // comparison with SelectedOVN discards the result if another node was selected
                    // in the meantime.
                    Thread thread = new Thread(new ThreadStart(() => {
                        FError threadError = null;
                        string logText = ArqAgentAPI.Shared.ActivityLogForUUID(activity.UUID, ref threadError);
                        BeginInvoke((MethodInvoker)delegate() {
                            if(ovn == _mainWindowController.SelectedOVN) {
                                if(logText == null) {
                                    // A null log is replaced by a not-found notice when the error
                                    // code is ObjectNotFound, and by the error's description
                                    // otherwise.
                                    if(threadError.Code == FErrorCode.ObjectNotFound) {
                                        logText = "(activity log not found)";
                                    } else {
                                        logText = threadError.Description;
                                    }
                                }

                                // Each activity type goes to its own setter, so each tab keeps its
                                // own remembered text for appending.
                                if(activity.ActivityType.Equals("restore")) {
                                    SetRestoreActivityLogText(logText);
                                } else if(activity.ActivityType.Equals("delete")) {
                                    SetDeleteActivityLogText(logText);
                                } else {
                                    SetActivityLogText(logText);
                                }
                            }
                        });
                    }));
                    thread.Start();

                    if (!activity.ActivityType.Equals("restore") && !activity.ActivityType.Equals("delete")) {
                        // When a different activity is shown, the grid is cleared at once so the
                        // previous activity's rows are not displayed while the fetch runs.
                        // Reselecting the same activity keeps its rows on screen until the fetch
                        // returns.
                        bool needsFetch = _activityErrorsActivityOnDisplay == null
                            || _activityErrorsActivityOnDisplay.UUID == null
                            || !_activityErrorsActivityOnDisplay.UUID.Equals(activity.UUID);
                        if (needsFetch) {
                            SetActivityErrors(activity, new List<ActivityError>());
                        }
                        Thread errorsThread = new Thread(new ThreadStart(() => {
                            FError threadError = null;
                            List<ActivityError> errorRows = ArqAgentAPI.Shared.ActivityErrorsForActivityUUID(activity.UUID, ref threadError);
                            // A failed fetch is logged and treated as an empty list, which hides
                            // the errors panel.
                            if (errorRows == null) {
                                log.Error("failed to fetch activity errors for " + activity.UUID + ": " + (threadError != null ? threadError.Description : "(no error)"));
                                errorRows = new List<ActivityError>();
                            }
                            List<ActivityError> capturedRows = errorRows;
                            BeginInvoke((MethodInvoker)delegate() {
                                // Uses the same stale-selection check as the log fetch, so late
                                // results for a deselected node are dropped.
                                if (ovn == _mainWindowController.SelectedOVN) {
                                    SetActivityErrors(activity, capturedRows);
                                }
                            });
                        }));
                        errorsThread.Start();
                    } else {
                        // Restore and delete activities clear the grid with a null activity. The
                        // next backup activity selected will then always count as needing a fetch.
                        SetActivityErrors(null, new List<ActivityError>());
                    }
                } else if(ovn is BackupRecordOVN) {
                    tabPageToSelect = "backupRecordDetailTabPage";
                    BackupRecordOVN brOVN = ovn as BackupRecordOVN;

                    // A plan counts as existing for this record only if it is Active, has the
                    // record's plan UUID and uses the same storage location id as the record's
                    // node.
                    bool planExistsForBackupRecord = false;
                    foreach(BackupPlan bp in _mainWindowController.BackupPlansByDbId.Values) {
                        if(bp.PlanUUID.Equals(brOVN.BackupRecord.BackupPlanUUID)) {
                            if(bp.StorageLocationDbId.Value == brOVN.StorageLocation.DbId.Value && bp.Active) {
                                planExistsForBackupRecord = true;
                                break;
                            }
                        }
                    }

                    viewBackupRecordErrorsButton.Visible = brOVN.BackupRecord.BackupRecordErrors.Count > 0;
                    // Title is read only after Set, because the header depends on the record just
                    // passed to the controller.
                    _backupRecordController.Set(brOVN.BackupRecord, brOVN.PreviousBackupRecord, brOVN.StorageLocation
                                                , brOVN.EncryptionPassword, planExistsForBackupRecord);

                    backupRecordHeaderLabel.Text = _backupRecordController.Title;

                    // Deleting is offered only when a matching active plan exists, and restore
                    // starts disabled on each refresh.
                    deleteBackupRecordButton.Visible = planExistsForBackupRecord;
                    backupRecordRestoreButton.Enabled = false;
                } else if(ovn is SnapshotOVN) {
                    tabPageToSelect = "snapshotDetailTabPage";
                    SnapshotOVN sovn = ovn as SnapshotOVN;

                    // The snapshot and its optional predecessor are rebuilt from the node's JSON
                    // on every refresh.
                    Snapshot snapshot = new Snapshot(sovn.SnapshotJSON);
                    Snapshot prevSnapshot = null;
                    if(sovn.PreviousSnapshotJSON != null) {
                        prevSnapshot = new Snapshot(sovn.PreviousSnapshotJSON);
                    }

                    viewSnapshotErrorsButton.Visible = snapshot.SnapshotErrors.Count > 0;
                    // The storage location must have a DbId, since Value is read directly.
                    _snapshotController.Set(snapshot, prevSnapshot, sovn.StorageLocation.DbId.Value, sovn.PlanUUID, sovn.EncryptionPassword);

                    snapshotHeaderLabel.Text = _snapshotController.Title;
                    snapshotRestoreButton.Enabled = false;
                } else if(ovn is BackupSetOVN) {
                    tabPageToSelect = "backupSetDetailTabPage";
                    BackupSetOVN bsOVN = ovn as BackupSetOVN;

                    backupSetHeaderLabel.Text = bsOVN.BackupName;
                    backupSetComputerNameLabel.Text = bsOVN.ComputerName;
                    backupSetEncryptionLabel.Text = bsOVN.IsEncrypted ? "On" : "Off";
                    backupSetUUIDLabel.Text = bsOVN.BackupSetUUID;
                    backupSetVersionLabel.Text = bsOVN.BackupSetVersion;
                    backupSetErrorHeadingLabel.Visible = bsOVN.BackupSetErrorMessage != null;
                    backupSetErrorMessageLabel.Text = bsOVN.BackupSetErrorMessage;

                    // enable adopt button if this back set's id doesn't match a plan in the current location:
                    bool enableAdoptButtonForBackupSet = true;
                    foreach(BackupPlan bp in _mainWindowController.BackupPlansByDbId.Values) {
                        if(bp.PlanUUID.Equals(bsOVN.BackupSetUUID)) {
                            if(bp.StorageLocationDbId.Value == bsOVN.StorageLocation.DbId.Value && bp.Active) {
                                enableAdoptButtonForBackupSet = false;
                                break;
                            }
                        }
                    }
                    // A matching UUID on an inactive plan or in another location keeps adoption
                    // enabled. The in-use label is always the inverse of the button's enabled
                    // state.
                    adoptBackupSetButton.Enabled = enableAdoptButtonForBackupSet;
                    backupSetInUseLabel.Visible = !enableAdoptButtonForBackupSet;

                    // Recovery is offered only for Google Cloud Storage and S3 locations. The
                    // download button depends only on the location path's prefix, so Path must not
                    // be null.
                    recoverBackupSetButton.Visible = bsOVN.StorageLocation.ProviderType.Equals(ProviderType.GOOGLE_CLOUD_STORAGE) || bsOVN.StorageLocation.ProviderType.Equals(ProviderType.S3);
                    downloadBackupSetButton.Visible = bsOVN.StorageLocation.Path.StartsWith("/me/appDataFolder");
                } else if(ovn is Arq5BucketOVN) {
                    tabPageToSelect = "arq5BucketDetailTabPage";
                    Arq5BucketOVN bOVN = ovn as Arq5BucketOVN;

                    arq5BucketNameLabel.Text = bOVN.BucketName;
                    arq5BucketUUIDLabel.Text = bOVN.BucketUUID;
                    arq5BucketPathLabel.Text = bOVN.LocalPath;
                } else if(ovn is Arq5CommitOVN) {
                    tabPageToSelect = "arq5CommitDetailTabPage";
                    Arq5CommitOVN cOVN = ovn as Arq5CommitOVN;

                    // The controller is set before its Title is read, in the same way as the
                    // record and snapshot controllers.
                    _arq5CommitController.Set(cOVN.BucketJSON, cOVN.CommitJSON, cOVN.PreviousCommitJSON, cOVN.PlanUUID
                                                 , cOVN.StorageLocation, cOVN.EncryptionPassword);
                    arq5CommitHeaderLabel.Text = _arq5CommitController.Title;
                    arq5CommitRestoreButton.Enabled = false;
                    // The errors button is shown when "commitFailedFiles" is a non-empty array.
                    // Any exception while reading it, such as a missing or non-array value, also
                    // shows the button.
                    try {
                        Newtonsoft.Json.Linq.JArray commitFailedFiles = cOVN.CommitJSON["commitFailedFiles"] as Newtonsoft.Json.Linq.JArray;
                        arq5CommitViewErrorsButton.Visible = commitFailedFiles.Count > 0;
                    } catch(Exception) {
                        arq5CommitViewErrorsButton.Visible = true;
                    }
                }
            }

            // Tab pages are looked up by the names chosen above, which must match the page names
            // defined on the tab control.
            mainTabControl.SelectedTab = mainTabControl.TabPages[tabPageToSelect];

            this.Invalidate();
        }

        private void preferencesToolStripMenuItem_Click(System.Object sender, System.EventArgs e) {
            _mainWindowController.ShowPreferences();
        }

        private void networkVolumesToolStripMenuItem_Click(System.Object sender, System.EventArgs e) {
            _mainWindowController.ShowNetworkVolumes();
        }

        // Populate the "Stored Size" row for a backup plan detail view. Shows one of:
        // - plan has a budget: "<used> of <budget> GB budget" + progress bar
        // - plan has no budget but has been backed up: "<used>" (no progress bar)
        // - neither: row is hidden entirely
        private void PopulateStoredSizeRow(BackupPlan backupPlan) {
            // A budget counts only when it is present and greater than zero, so a BudgetGB of 0 is
            // treated as no budget.
            bool hasBudget = backupPlan.BudgetGB.HasValue && backupPlan.BudgetGB.Value > 0;
            bool hasUsage = backupPlan.TotalStoredBytes.HasValue;

            // The bar is hidden first, because only the budget-with-usage case turns it back on.
            storedSizeProgressBar.Visible = false;

            if(!hasBudget && !hasUsage) {
                SetStoredSizeRowVisible(false);
                return;
            }

            if(hasBudget) {
                storedSizeLabelLabel.Text = "Budget:";
                if(hasUsage) {
                    string usedDesc = ByteSize.GetDescriptionForSize((UInt64)backupPlan.TotalStoredBytes.Value);
                    storedSizeLabel.Text = usedDesc + " of " + ((int)backupPlan.BudgetGB.Value) + " GB budget";
                    // A budget uses decimal gigabytes of 1,000,000,000 bytes, so a 50 GB budget
                    // compares stored bytes against 50,000,000,000.
                    UInt64 budgetBytes = (UInt64)backupPlan.BudgetGB.Value * 1000000000UL;
                    storedSizeProgressBar.SetUsedAndBudgetBytes((UInt64)backupPlan.TotalStoredBytes.Value, budgetBytes);
                    storedSizeProgressBar.Visible = true;
                } else if (backupPlan.HasBeenRun) {
                    storedSizeLabel.Text = ((int)backupPlan.BudgetGB.Value) + " GB budget";
                } else {
                    storedSizeLabel.Text = ((int)backupPlan.BudgetGB.Value) + " GB budget (not yet backed up)";
                }
            } else {
                storedSizeLabelLabel.Text = "Stored Size:";
                // This branch is reached only when there is no budget, and because of the early
                // return TotalStoredBytes must have a value here.
                storedSizeLabel.Text = ByteSize.GetDescriptionForSize((UInt64)backupPlan.TotalStoredBytes.Value);
            }

            SetStoredSizeRowVisible(true);
        }

        private void SetStoredSizeRowVisible(bool visible) {
            storedSizeLabelLabel.Visible = visible;
            storedSizeLabel.Visible = visible;
        }

        /// <summary>
        /// Returns the text for the progress label and reports the percent and indeterminate state
        /// through the out parameters. It starts from 0 and determinate so that each return path
        /// has defined outputs.
        /// </summary>
        private string ProgressDescriptionForActivity(Activity theActivity, out int outPercent, out bool outIsIndeterminate) {
            outPercent = 0;
            outIsIndeterminate = false;

            long countOfBytes = theActivity.CountOfBytes;
            long countOfFiles = theActivity.CountOfFiles;
            System.Int64? totalBytes = theActivity.TotalBytes;
            System.Int64? totalFilesInt = theActivity.TotalFiles;

            string fileCountClause = "";
            if(countOfFiles > 0) {
                // When a larger file total is known the clause shows both counts, for example " (5
                // of 20 files)", and otherwise the count alone, " (5 files)". Zero files processed
                // gives no clause.
                if(totalFilesInt != null && totalFilesInt > countOfFiles) {
                    fileCountClause = " (" + countOfFiles + " of " + totalFilesInt + " file" + (totalFilesInt == 1 ? "" : "s") + ")";
                } else {
                    fileCountClause = " (" + countOfFiles + " file" + (countOfFiles == 1 ? "" : "s") + ")";
                }
            }

            string bytesUploadedClause = "";
            // An uploaded-bytes clause is added only for "backup" activities that have uploaded
            // something.
            if(theActivity.ActivityType.Equals("backup") && theActivity.CountOfBytesUploaded > 0) {
                bytesUploadedClause = ", uploaded " + ByteSize.GetDescriptionForSize((ulong)theActivity.CountOfBytesUploaded);
            }

            string scannedDescription = "Scanned";
            if(theActivity.ActivityType.Equals("restore")) {
                scannedDescription = "Restored";
            }

            string progressdescription = "";
            // Progress is determinate only when both totals are known and each exceeds its count.
            // For example, 250 of 1000 bytes gives 25 percent. Once a count reaches its total, the
            // else branch reports indeterminate with percent 0.
            if(totalBytes != null && totalBytes > countOfBytes && totalFilesInt != null && totalFilesInt > countOfFiles) {
                // we know how much we have to scan to completion, so we're not indeterminate.

                outIsIndeterminate = false;

                double percentComplete = (double)countOfBytes / (double)totalBytes;
                outPercent = (int)(percentComplete * 100.0);
                progressdescription = scannedDescription + " " + ByteSize.GetDescriptionForSize((UInt64)countOfBytes) + " of " + ByteSize.GetDescriptionForSize((UInt64)(totalBytes.Value)) + fileCountClause + bytesUploadedClause;
            } else {
                // we don't know how long this is going to take.
                outIsIndeterminate = true;

                // An indeterminate activity with no bytes counted yet returns an empty
                // description.
                if(countOfBytes > 0) {
                    progressdescription = scannedDescription + " " + ByteSize.GetDescriptionForSize((UInt64)countOfBytes) + fileCountClause + bytesUploadedClause;
                }
            }

            return progressdescription;
        }

        /// <summary>
        /// When the new text extends the previously shown text, only the new tail is appended. For
        /// example, a previous "abc" and a new "abcde" append "de". Any other change replaces the
        /// whole box.
        /// </summary>
        private void SetActivityLogText(string theText) {
            if(_activityLogText != null && theText != null && theText.StartsWith(_activityLogText)) {
                activityLogTextBox.AppendText(theText.Substring(_activityLogText.Length));
            } else {
                activityLogTextBox.Text = theText;
            }
            _activityLogText = theText;
        }

        /// <summary>
        /// The view update compares against _deleteActivityLogText before it is overwritten, so
        /// these two steps must stay in this order.
        /// </summary>
        private void SetDeleteActivityLogText(string theText) {
            SetDeleteActivityTextViewToText(theText);
            _deleteActivityLogText = theText;
        }

        private void SetDeleteActivityTextViewToText(string theText) {
            // The box is replaced when there is no earlier or empty earlier text, when the new
            // text is null, or when the new text does not extend the earlier one. Otherwise only
            // the characters past the earlier length are appended.
            if(_deleteActivityLogText == null || _deleteActivityLogText.Length == 0 || theText == null || !theText.StartsWith(_deleteActivityLogText)) {
                deleteActivityLogTextBox.Text = theText;
            } else {
                deleteActivityLogTextBox.AppendText(theText.Substring(_deleteActivityLogText.Length));
            }
        }

        /// <summary>
        /// As with the delete log, the view is updated from the previous remembered text before the
        /// field is replaced.
        /// </summary>
        private void SetRestoreActivityLogText(string theText) {
            SetRestoreActivityTextViewToText(theText);
            _restoreActivityLogText = theText;
        }

        private void SetRestoreActivityTextViewToText(string theText) {
            if(_restoreActivityLogText == null || _restoreActivityLogText.Length == 0 || theText.Length <= _restoreActivityLogText.Length || !_restoreActivityLogText.StartsWith(theText)) {
                restoreActivityLogTextBox.Text = theText;
            } else {
                restoreActivityLogTextBox.AppendText(theText.Substring(_restoreActivityLogText.Length));
            }
        }

        // Swap the grid's DataSource only when rows changed (UUID + content), then reconcile panel
        // visibility and selection.
        private void SetActivityErrors(Activity theActivity, List<ActivityError> theErrorRows) {
            // A null list is normalized to an empty one so the count checks below always have a
            // list.
            List<ActivityError> rows = theErrorRows ?? new List<ActivityError>();

            // Both activities must be non-null with equal UUIDs. rowsEqual then also requires a
            // field-by-field match of every row.
            bool sameUUID = _activityErrorsActivityOnDisplay != null
                         && theActivity != null
                         && _activityErrorsActivityOnDisplay.UUID != null
                         && _activityErrorsActivityOnDisplay.UUID.Equals(theActivity.UUID);
            bool rowsEqual = _activityErrorRows != null
                          && sameUUID
                          && ActivityErrorRowsEqual(_activityErrorRows, rows);

            _activityErrorsActivityOnDisplay = theActivity;
            _activityErrorRows = rows;

            // Rebinding happens only on change, so a refetch that returns identical rows keeps the
            // grid's current selection and scroll position.
            if (!rowsEqual) {
                activityErrorsGridView.DataSource = null;
                activityErrorsGridView.DataSource = _activityErrorRows;
            }

            // The errors panel is shown only when there is at least one row.
            activityErrorsPanel.Visible = _activityErrorRows.Count > 0;
            // Button state is recomputed because a rebind may have changed the selection.
            UpdateActivityErrorsSelectionState();
        }

        /// <summary>
        /// The comparison is order-sensitive: the lists must have the same count and each pair at
        /// the same index must match on every listed field. The static String.Equals treats two
        /// nulls as equal.
        /// </summary>
        private static bool ActivityErrorRowsEqual(List<ActivityError> theRows, List<ActivityError> theOtherRows) {
            if (theRows.Count != theOtherRows.Count) {
                return false;
            }
            for (int index = 0; index < theRows.Count; index++) {
                ActivityError row = theRows[index];
                ActivityError otherRow = theOtherRows[index];
                if (row.Severity != otherRow.Severity
                    || row.ErrorCode != otherRow.ErrorCode
                    || row.AggregatedCount != otherRow.AggregatedCount
                    || row.PathIsDirectory != otherRow.PathIsDirectory
                    || !String.Equals(row.ErrorDomain, otherRow.ErrorDomain)
                    || !String.Equals(row.ErrorMessage, otherRow.ErrorMessage)
                    || !String.Equals(row.LocalPath, otherRow.LocalPath)
                    || !String.Equals(row.RelativePath, otherRow.RelativePath)
                    || !String.Equals(row.BackupFolderUUID, otherRow.BackupFolderUUID)) {
                    return false;
                }
            }
            return true;
        }

        private void UpdateActivityErrorsSelectionState() {
            // Buttons are enabled only if at least one row is selected and every selected row maps
            // to an error with a non-empty local path. A single selected row without a path
            // disables both buttons.
            bool anyActionable = activityErrorsGridView.SelectedRows.Count > 0;
            if (anyActionable) {
                foreach (DataGridViewRow selected in activityErrorsGridView.SelectedRows) {
                    int rowIndex = selected.Index;
                    if (rowIndex < 0 || rowIndex >= _activityErrorRows.Count || String.IsNullOrEmpty(_activityErrorRows[rowIndex].LocalPath)) {
                        anyActionable = false;
                        break;
                    }
                }
            }
            activityErrorsIgnoreButton.Enabled = anyActionable;
            activityErrorsShowInExplorerButton.Enabled = anyActionable;
        }

        // Right-click on an unselected row acts on that row alone so the action is predictable;
        // right-click on an existing selection acts on the whole selection (multi-select support).
        private List<ActivityError> TargetedActivityErrors(int theClickedRowIndex) {
            // Grid row indices are used directly as positions in _activityErrorRows.
            HashSet<int> selectedIndices = new HashSet<int>();
            foreach (DataGridViewRow selected in activityErrorsGridView.SelectedRows) {
                selectedIndices.Add(selected.Index);
            }

            IEnumerable<int> targetIndices;
            // For example, clicking row 4 while rows 1 and 2 are selected targets only row 4,
            // while clicking row 2 targets rows 1 and 2. A click outside any row has index -1 and
            // falls through to the selection.
            if (theClickedRowIndex >= 0 && !selectedIndices.Contains(theClickedRowIndex)) {
                targetIndices = new int[] { theClickedRowIndex };
            } else {
                targetIndices = selectedIndices;
            }

            List<ActivityError> result = new List<ActivityError>();
            foreach (int rowIndex in targetIndices) {
                // Indices outside the current row list are skipped, so the result may be shorter
                // than the selection or empty.
                if (rowIndex >= 0 && rowIndex < _activityErrorRows.Count) {
                    result.Add(_activityErrorRows[rowIndex]);
                }
            }
            return result;
        }

        // Fires on selection changes driven by user or by SetActivityErrors. Enables/disables the
        // Ignore / Show-in-Explorer buttons to match what's selected.
        private void activityErrorsGridView_SelectionChanged(object sender, EventArgs e) {
            UpdateActivityErrorsSelectionState();
        }

        private void activityErrorsContextMenu_Opening(object sender, CancelEventArgs e) {
            // The Opening event carries no location, so the current mouse position is converted to
            // grid coordinates and hit-tested. A point outside any row gives RowIndex -1.
            Point screenPoint = Control.MousePosition;
            Point clientPoint = activityErrorsGridView.PointToClient(screenPoint);
            DataGridView.HitTestInfo hit = activityErrorsGridView.HitTest(clientPoint.X, clientPoint.Y);
            // The clicked row is kept in a field so it remains available after the menu has
            // opened.
            _activityErrorsContextMenuClickedRow = hit.RowIndex;

            bool anyTargeted = TargetedActivityErrors(_activityErrorsContextMenuClickedRow).Count > 0;
            activityErrorsIgnoreMenuItem.Enabled = anyTargeted;
            activityErrorsCopyPathMenuItem.Enabled = anyTargeted;
            activityErrorsShowInExplorerMenuItem.Enabled = anyTargeted;

            // Cancelling stops the menu from appearing at all when no error row would be affected.
            if (!anyTargeted) {
                e.Cancel = true;
            }
        }
    }
}
