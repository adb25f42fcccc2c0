/*
 * Lets a modal dialog edit the drive exclusions and exclude rules of a backup folder plan without
 * touching the caller's plan object. The constructor builds a separate plan from the original's
 * JSON, turns its wildcard and regex rule lists into CRLF-separated text, and creates the form
 * last, once every field is filled. The property setters raise their Changed event only when the
 * value actually differs. AllDrivesFolderPlan turns the edited text back into rule lists and
 * writes them into that plan. ShowModalWindowWithCompletionHandler must run before OK or Cancel,
 * because both call the handler it stores.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Selrinor;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class EditAllDrivesWindowController
	{
		public event EventHandler ExcludedDrivesChanged = delegate (object a, EventArgs b) { };

		int _selectedExcludedDriveIndex = -1;
		public event EventHandler SelectedExcludedDriveIndexChanged = delegate (object a, EventArgs b) { };

		string _wildcardExcludes = "";
		public event EventHandler WildcardExcludesChanged = delegate (object a, EventArgs b) { };

		string _regexExcludes = "";
		public event EventHandler RegexExcludesChanged = delegate (object a, EventArgs b) { };

		Form _parentForm;
		BackupFolderPlan _allDrivesBFP;
		EditAllDrivesForm _form;
		System.Action<ModalResponse> _handler;

		public EditAllDrivesWindowController(Form theParentForm, BackupFolderPlan theBFP)
		{
			_parentForm = theParentForm;

			FError err = null;
			_allDrivesBFP = new BackupFolderPlan(JSONSerialization.JObjectWithDictionary(theBFP.ToJSON()));

			// This is the new plan's own list, so AddExcludedDrive and RemoveExcludedDrive change
			// that plan's drives directly.
			ExcludedDrives = _allDrivesBFP.ExcludedDrives;

			_wildcardExcludes = "";
			foreach (var exclude in _allDrivesBFP.WildcardExcludeRules)
			{
				string trimmedExclude = exclude.Trim();
				if (trimmedExclude.Length > 0)
				{
					if (trimmedExclude.StartsWith("/"))
					{
						string winPath = Strings.GetWindowsPath(trimmedExclude, ref err);
						if (winPath != null)
						{
							_wildcardExcludes += winPath + "\r\n";
						}
					}
					else
					{
						_wildcardExcludes += trimmedExclude.Replace('/', '\\') + "\r\n";
					}
				}
			}
			_regexExcludes = "";
			foreach (var exclude in _allDrivesBFP.RegexExcludeRules)
			{
				string trimmedExclude = exclude.Trim();
				if (trimmedExclude.Length > 0)
				{
					_regexExcludes += trimmedExclude + "\r\n";
				}
			}

			_form = new EditAllDrivesForm(this);
		}

		public List<Dictionary<string, object>> ExcludedDrives { get; set; }

		public int SelectedExcludedDriveIndex
		{
			get
			{
				return _selectedExcludedDriveIndex;
			}
			set
			{
				// -1 means nothing is selected.
				if (_selectedExcludedDriveIndex != value)
				{
					_selectedExcludedDriveIndex = value;
					SelectedExcludedDriveIndexChanged(this, new EventArgs());
				}
			}
		}

		public string WildcardExcludes
		{
			get
			{
				return _wildcardExcludes;
			}
			set
			{
				if (!_wildcardExcludes.Equals(value))
				{
					_wildcardExcludes = value;
					WildcardExcludesChanged(this, new EventArgs());
				}
			}
		}

		public string RegexExcludes
		{
			get
			{
				return _regexExcludes;
			}
			set
			{
				if (!_regexExcludes.Equals(value))
				{
					_regexExcludes = value;
					RegexExcludesChanged(this, new EventArgs());
				}
			}
		}

		public BackupFolderPlan AllDrivesFolderPlan
		{
			get
			{
				_allDrivesBFP.ExcludedDrives = ExcludedDrives;

				List<string> wildcardRules = new List<string>();
				// Splitting on '\n' leaves a '\r' at the end of each CRLF line, and Trim removes
				// it. Blank lines are skipped, so "a\r\n\r\n" gives one rule, "a".
				foreach (string exRule in _wildcardExcludes.Split(new char[] { '\n' }))
				{
					string trimmedExRule = exRule.Trim();
					if (trimmedExRule.Length > 0)
					{
						FError err = null;
						string unixPath = Strings.GetUnixPathForWindowsPath(trimmedExRule, ref err);
						if (unixPath != null)
						{
							wildcardRules.Add(unixPath);
						}
						else
						{
							// If GetUnixPathForWindowsPath returns null, the rule is kept with its
							// backslashes turned into slashes.
							wildcardRules.Add(trimmedExRule.Replace('\\', '/'));
						}
					}
				}
				_allDrivesBFP.WildcardExcludeRules = wildcardRules;

				List<string> regexRules = new List<string>();
				foreach (string exRule in _regexExcludes.Split(new char[] { '\n' }))
				{
					string trimmedExRule = exRule.Trim();
					if (trimmedExRule.Length > 0)
					{
						regexRules.Add(trimmedExRule);
					}
				}
				_allDrivesBFP.RegexExcludeRules = regexRules;

				return _allDrivesBFP;
			}
		}

		public void ShowModalWindowWithCompletionHandler(System.Action<ModalResponse> theHandler)
		{
			_handler = theHandler;
			_form.ShowDialog(_parentForm);
		}

		public void AddExcludedDrive()
		{
			FError err = null;
			JArray volumesJSON = ArqAgentAPI.Shared.Volumes(ref err);
			// On failure the error is shown over this form and no drive list is opened.
			if (volumesJSON == null)
			{
				(new AlertWindowController("Error", err.Description)).ShowModalDialog(_form, null);
				return;
			}

			List<Dictionary<string, object>> dictVolumes = volumesJSON.ToObject<List<Dictionary<string, object>>>();
			AddExcludedDriveWindowController wc = new AddExcludedDriveWindowController(_form, dictVolumes);
			wc.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response)
			{
				if (response == ModalResponse.OK)
				{
					// A drive is added only when the picker closes with OK.
					this.ExcludedDrives.Add(wc.SelectedDrive());
					this.ExcludedDrivesChanged(this, new EventArgs());
				}
			});
		}

		public void RemoveExcludedDrive()
		{
			int selectedIndex = SelectedExcludedDriveIndex;
			if (selectedIndex >= 0)
			{
				this.ExcludedDrives.RemoveAt(selectedIndex);
				this.ExcludedDrivesChanged(this, new EventArgs());
				// The old index may now point at another drive or past the end of the list, so the
				// selection is cleared.
				this.SelectedExcludedDriveIndex = -1;
			}
		}

		public void OK()
		{
			_form.Visible = false;
			_form.Close();
			// This throws if ShowModalWindowWithCompletionHandler was never called, because
			// _handler is still null.
			_handler(ModalResponse.OK);
		}

		public void Cancel()
		{
			_form.Visible = false;
			_form.Close();
			_handler(ModalResponse.Cancel);
		}
	}
}
