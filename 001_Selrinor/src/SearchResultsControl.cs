/*
 * Shows search results and turns a click on its Restore button into a RestoreClicked event for its
 * owner, which fills the list through ResultsListView and StatusText.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The search results pane that replaces the main window's tabs while a search is shown: a
	/// status line, the list of found items and a Restore button. SearchResultsController fills
	/// it; Restore goes back to that controller through MainWindowController.
	/// </summary>
	public class SearchResultsControl : UserControl
	{
		public MainWindowController MainWindowController { get; set; }
		/// <summary>
		/// Starts with an empty handler, so raising the event needs no null check.
		/// </summary>
		public event EventHandler RestoreClicked = delegate { };

		public SearchResultsControl() {
			InitializeComponent();
			this.resultsListView.Columns.Add("Name", 200);
			this.resultsListView.Columns.Add("Folder", 320);
			this.resultsListView.Columns.Add("Backup", 140);
			this.resultsListView.Columns.Add("Size", 90);
			this.restoreButton.Enabled = false;
			// Restore is usable only while a row is selected, and the list allows at most one
			// selection.
			this.resultsListView.SelectedIndexChanged += delegate (object a, EventArgs b) {
				this.restoreButton.Enabled = this.resultsListView.SelectedIndices.Count > 0;
			};
			this.restoreButton.Click += delegate (object a, EventArgs b) { RestoreClicked(this, new EventArgs()); };
		}

		public string StatusText {
			get { return this.statusLabel.Text; }
			set { this.statusLabel.Text = value; }
		}

		public ListView ResultsListView {
			get { return this.resultsListView; }
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// The list is added first because docked controls lay out from the last one added. The
		/// status label and the button panel take the top and bottom strips, and the filled list
		/// gets the space between them.
		/// </summary>
		private void InitializeComponent() {
			this.statusLabel = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
			this.resultsListView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
			this.restoreButton = new Button { Text = "Restore...", Size = new Size(100, 23), Location = new Point(6, 6) };
			this.buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 36 };
			this.buttonPanel.Controls.Add(this.restoreButton);
			this.SuspendLayout();
			this.Controls.Add(this.resultsListView);
			this.Controls.Add(this.buttonPanel);
			this.Controls.Add(this.statusLabel);
			this.Name = "SearchResultsControl";
			this.ResumeLayout(false);
		}

		#endregion

		private Label statusLabel;
		private ListView resultsListView;
		private Panel buttonPanel;
		private Button restoreButton;
	}
}
