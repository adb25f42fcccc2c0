/*
 * Drives one search at a time. Search clears the pane and asks the agent to start; a UI-thread
 * timer then calls Poll every second, and each poll replaces both the shown rows and _results with
 * the agent's full list. _results and the rows share one order, which Restore relies on to map the
 * selected row to its result. The end of a search, and any start or poll failure, clears
 * MainWindowController.Searching.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Runs a search in the agent's backups: starts it, then polls the agent's results once a
	/// second into SearchResultsControl until the agent reports it is no longer searching. A
	/// selected result is restored through the agent (restoreFromSearchResult) to the destination
	/// the user picks. The agent's results are {searching, results: [item]}, each item carrying
	/// name, localPath, creationDate, itemSize and what the agent needs to restore it.
	/// </summary>
	public class SearchResultsController
	{
		private MainWindowController _mwc;
		private SearchResultsControl _control;
		private Timer _timer;
		/// <summary>
		/// Kept in the same order as the list rows, so a row index is also an index here.
		/// </summary>
		private List<JObject> _results = new List<JObject>();

		public SearchResultsController(MainWindowController theMWC, SearchResultsControl theControl) {
			_mwc = theMWC;
			_control = theControl;
			// A Windows Forms timer, so Poll runs on the UI thread and can update controls
			// directly; the first tick comes one second after Start.
			_timer = new Timer { Interval = 1000 };
			_timer.Tick += delegate (object a, EventArgs b) { Poll(); };
			_control.RestoreClicked += delegate (object a, EventArgs b) { Restore(); };
		}

		/// <summary>
		/// On failure the error is left in error, polling never starts and the caller gets false.
		/// </summary>
		public bool Search(string theSearchText, ref FError error) {
			ShowResults(new List<JObject>(), "Searching for \"" + theSearchText + "\"...");
			if (!ArqAgentAPI.Shared.StartSearch(theSearchText, ref error)) {
				_mwc.Searching = false;
				_control.StatusText = "";
				return false;
			}
			_timer.Start();
			return true;
		}

		/// <summary>
		/// Stops polling and empties the pane; it makes no agent call and always returns true.
		/// </summary>
		public bool CancelSearch(ref FError error) {
			_timer.Stop();
			ShowResults(new List<JObject>(), "");
			return true;
		}

		private void Poll() {
			FError myError = null;
			JObject json = ArqAgentAPI.Shared.SearchResults(ref myError);
			if (json == null) {
				_timer.Stop();
				_mwc.Searching = false;
				_control.StatusText = "Error: " + myError.Description;
				return;
			}
			bool searching = JObjects.BoolValue(json, "searching");
			List<JObject> results = new List<JObject>();
			// A missing or non-array results field counts as no results.
			foreach (JToken item in json["results"] as JArray ?? new JArray()) {
				results.Add(item as JObject);
			}
			// The count covers what has arrived so far: 1 result while searching reads "1 item
			// found so far...", and 3 after the agent finishes reads "3 items found.".
			ShowResults(results, results.Count + " item" + (results.Count == 1 ? "" : "s") + " found" + (searching ? " so far..." : "."));
			// Until the agent reports it is done, each tick fetches the whole list again.
			if (!searching) {
				_timer.Stop();
				_mwc.Searching = false;
			}
		}

		private void ShowResults(List<JObject> theResults, string theStatusText) {
			_control.StatusText = theStatusText;
			_results = theResults;
			ListView listView = _control.ResultsListView;
			// The list is rebuilt on each poll; the selected row is kept when it still exists.
			int selectedIndex = listView.SelectedIndices.Count > 0 ? listView.SelectedIndices[0] : -1;
			listView.BeginUpdate();
			listView.Items.Clear();
			foreach (JObject result in _results) {
				string localPath = JObjects.StringValue(result, "localPath") ?? "";
				string displayPath = Strings.TryGetWindowsPath(localPath) ?? localPath;
				DateTime? creationDate = JObjects.DateValue(result, "creationDate");
				// A result without a name is listed under the last component of its agent path,
				// and the Folder column uses the Windows form of that path when one can be made.
				ListViewItem item = new ListViewItem(JObjects.StringValue(result, "name") ?? Strings.GetLastPathComponent(localPath));
				item.SubItems.Add(Strings.GetStringByDeletingLastPathComponent(displayPath));
				// Dates show in local time in the general short format, and a missing date leaves
				// the cell empty.
				item.SubItems.Add(creationDate.HasValue ? creationDate.Value.ToLocalTime().ToString("g") : "");
				item.SubItems.Add(ByteSize.GetDescriptionForSize(JObjects.ULongValue(result, "itemSize")));
				listView.Items.Add(item);
			}
			// Selection is restored by position, so the same row number stays selected even if
			// results shift; if the list shrank below it, nothing is selected.
			if (selectedIndex >= 0 && selectedIndex < listView.Items.Count) {
				listView.Items[selectedIndex].Selected = true;
			}
			listView.EndUpdate();
		}

		public void Restore() {
			if (_control.ResultsListView.SelectedIndices.Count == 0) {
				return;
			}
			// The result object is taken before the dialog opens, because polling may replace
			// _results while the dialog is shown.
			JObject result = _results[_control.ResultsListView.SelectedIndices[0]];
			SelectRestoreDestinationWindowController wc = new SelectRestoreDestinationWindowController(MainForm.Shared);
			wc.ShowModalDialogWithCompletionHandler(delegate (ModalResponse response) {
				if (response != ModalResponse.OK) {
					return;
				}
				FError myError = null;
				string localPath = JObjects.StringValue(result, "localPath") ?? "";
				string name = JObjects.StringValue(result, "name") ?? Strings.GetLastPathComponent(localPath);
				Dictionary<string, object> destinationParams = new Dictionary<string, object>();
				if (wc.RestoreDestinationType == RestoreDestinationType.Desktop) {
					// The desktop path is converted to the agent's path form, with the item's own
					// name appended. A failed conversion shows the error and restores nothing.
					string desktop = Strings.GetUnixPathForWindowsPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ref myError);
					if (desktop == null) {
						new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared, null);
						return;
					}
					destinationParams["restoreOption"] = "desktop";
					destinationParams["path"] = Strings.GetStringByAppendingPathComponent(desktop, name);
				} else if (wc.RestoreDestinationType == RestoreDestinationType.OriginalLocation) {
					destinationParams["restoreOption"] = "original";
					destinationParams["path"] = localPath;
				} else {
					// The chosen folder's fields go in first, so the restoreOption and path set
					// after them win over any keys of the same name.
					foreach (KeyValuePair<string, object> pair in wc.SelectedFolderNode.ToJSON()) {
						destinationParams[pair.Key] = pair.Value;
					}
					destinationParams["restoreOption"] = "other";
					destinationParams["path"] = Strings.GetStringByAppendingPathComponent(wc.SelectedFolderNode.Path, name);
				}
				// The request starts as a copy of every field of the agent's result item. It then
				// gets the overwrite choice, the destination and the Windows user name.
				Dictionary<string, object> restoreParams = result.ToObject<Dictionary<string, object>>();
				restoreParams["overwriteExistingFiles"] = wc.Overwrite;
				restoreParams["destinationParams"] = destinationParams;
				restoreParams["requestorUserName"] = Environment.UserName;
				Activity activity = ArqAgentAPI.Shared.RestoreFromSearchResult(restoreParams, ref myError);
				if (activity == null) {
					new AlertWindowController("Error", myError.Description).ShowModalDialog(MainForm.Shared, null);
					return;
				}
				// Selecting the new activity is queued on the UI thread, so it runs after this
				// handler has returned.
				MainForm.Shared.BeginInvoke((Action)delegate () { _mwc.SelectActivity(activity); });
			});
		}
	}
}
