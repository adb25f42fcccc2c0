/*
 * Handles clicks on the main window. Three handlers act on activity errors chosen through
 * TargetedActivityErrors, and the rest pass menu commands to _mainWindowController. Each error
 * handler first picks a row index: a ToolStripMenuItem sender uses the row stored in
 * _activityErrorsContextMenuClickedRow, and any other sender passes -1. The error list that comes
 * back drives the copy, Explorer or ignore action. Dispose releases the designer's components
 * before the base form.
 */
using Arq.Properties;
using MRG.Controls.UI;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Selrinor {
    public partial class MainForm : ArqForm {
        private void activityErrorsCopyPathButton_Click(object sender, EventArgs e) {
            // The stored context-menu row is used only when a menu item raised the click, so this
            // handler works from both the context menu and other controls.
            int rowIndex = sender is ToolStripMenuItem ? _activityErrorsContextMenuClickedRow : -1;
            var errors = TargetedActivityErrors(rowIndex);
            var lines = new System.Collections.Generic.List<string>();
            foreach (var err in errors) {
                // Errors without a local path are skipped, so copying two errors where one lacks a
                // path puts a single line on the clipboard.
                if (!string.IsNullOrEmpty(err.LocalPath)) {
                    lines.Add(err.LocalPath);
                }
            }
            // When no error has a path, nothing is copied and the clipboard keeps its previous
            // content.
            if (lines.Count == 0) {
                return;
            }
            // Clipboard failures are logged, not rethrown, so this handler does not throw from the
            // copy.
            try {
                Clipboard.SetText(string.Join(Environment.NewLine, lines));
            }
            catch (Exception ex) {
                log.Error("failed to copy paths to clipboard: " + ex.Message);
            }
        }

        private void activityErrorsShowInExplorerButton_Click(object sender, EventArgs e) {
            int rowIndex = sender is ToolStripMenuItem ? _activityErrorsContextMenuClickedRow : -1;
            var errors = TargetedActivityErrors(rowIndex);
            foreach (var err in errors) {
                if (!string.IsNullOrEmpty(err.LocalPath)) {
                    FError localPathErr = null;
                    // Each path goes through Strings.GetWindowsPath, and a null result skips that
                    // error; localPathErr is not read afterwards.
                    string windowsPath = Strings.GetWindowsPath(err.LocalPath, ref localPathErr);
                    if (windowsPath != null) {
                        try {
                            // The /select switch opens the folder that holds the item with the
                            // item selected, and one Explorer process is started for each error
                            // that has a usable path.
                            Process.Start("explorer.exe", "/select,\"" + windowsPath + "\"");
                        }
                        catch (Exception ex) {
                            log.Error("failed to open explorer for " + windowsPath + ": " + ex.Message);
                        }
                    }
                }
            }
        }

        private void activityErrorsIgnoreButton_Click(object sender, EventArgs e) {
            int rowIndex = sender is ToolStripMenuItem ? _activityErrorsContextMenuClickedRow : -1;
            var errors = TargetedActivityErrors(rowIndex);
            // Both a non-empty selection and a displayed activity are needed, because the
            // controller call below takes both.
            if (errors.Count == 0 || _activityErrorsActivityOnDisplay == null) {
                return;
            }
            // The form is told whether exactly one error is involved, and it is disposed before
            // the controller runs.
            using (var confirm = new IgnoreErrorsConfirmForm(errors.Count == 1)) {
                if (confirm.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
            }
            // Reached only when the user confirmed with OK.
            _mainWindowController.PerformIgnoreForActivityErrors(_activityErrorsActivityOnDisplay, errors);
        }

        private void importArq5SettingsToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.ImportArq5Settings(false);
        }

        private void sendAgentLogToSupportToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.SendAgentLogToSupport();
        }

        private void viewCacheStatisticsToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.ViewCacheStatistics();
        }

        private void clearCacheToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.ClearBackupPlanCache();
        }

        private void backUpToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.BackUpNow();
        }

        private void validateBackupDataNowToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.BackUpAndValidateNow();
        }

        private void removeUnreferencedDataNowToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.RemoveUnreferencedData();
        }

        private void applyRetentionSettingsToolStripMenuItem_Click(object sender, EventArgs e) {
            _mainWindowController.ApplyRetentionSettings();
        }

        protected override void Dispose(bool disposing) {
            // Components are released only on an explicit dispose, not from a finalizer.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
