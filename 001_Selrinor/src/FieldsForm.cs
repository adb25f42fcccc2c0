/*
 * Builds a fixed dialog by stacking rows downward. Each Add method places its control at the
 * running _y offset, adds it to Controls and moves _y down by the row height plus spacing. Labeled
 * rows put the caption in the left column and the field at FieldColumn, while full-width rows span
 * FullWidth from LeftColumn. OnLoad places the OK and Cancel buttons under the last row and sizes
 * the client area to fit, so every row must be added before the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The form of the small dialogs (enter a name, a password, a code; pick one of a few items;
	/// read a message or a log). Rows are added top to bottom by the window controller, which
	/// wires okButton and cancelButton to its own OK and Cancel and reads the controls back.
	/// </summary>
	public class FieldsForm : ArqForm
	{
		public Button okButton;
		public Button cancelButton;
		/// <summary>
		/// Top of the next row; it starts at the top margin and only grows.
		/// </summary>
		private int _y = 12;
		private const int LeftColumn = 12;
		private const int FieldColumn = 160;
		private const int FieldWidth = 300;
		/// <summary>
		/// Width of a full-width row: 160 + 300 - 12 = 448, so such a row ends exactly where a
		/// labeled field ends.
		/// </summary>
		private const int FullWidth = FieldColumn + FieldWidth - LeftColumn;

		/// <summary>
		/// A null cancel label leaves out the Cancel button.
		/// </summary>
		public FieldsForm(string theTitle, string theMessage, string theOKLabel, string theCancelLabel) {
			InitializeComponent();
			this.Text = theTitle;
			this.okButton.Text = theOKLabel;
			if (theCancelLabel != null) {
				this.cancelButton.Text = theCancelLabel;
				// Assigning CancelButton makes Escape click it; when the button is hidden, Escape
				// is left unassigned.
				this.CancelButton = this.cancelButton;
			} else {
				this.cancelButton.Visible = false;
			}
			if (theMessage != null) {
				AddLabel(theMessage);
			}
		}

		public Label AddLabel(string theText) {
			Label label = new Label { Text = theText, Location = new Point(LeftColumn, _y) };
			this.Controls.Add(label);
			// Sized to the text wrapped at FullWidth (Mono's AutoSize label does not wrap).
			label.Size = new Size(FullWidth, label.GetPreferredSize(new Size(FullWidth, 0)).Height);
			_y += label.Height + 10;
			return label;
		}

		public TextBox AddTextBox(string theLabel, string theValue, bool theIsPassword) {
			// The caption sits 3 pixels below the field's top to sit level with the text box's
			// text.
			this.Controls.Add(new Label { Text = theLabel, Location = new Point(LeftColumn, _y + 3), AutoSize = true });
			TextBox textBox = new TextBox { Text = theValue ?? "", Location = new Point(FieldColumn, _y), Width = FieldWidth, UseSystemPasswordChar = theIsPassword };
			this.Controls.Add(textBox);
			_y += 29;
			return textBox;
		}

		public TextBox AddTextArea(string theValue, int theHeight, bool theReadOnly) {
			TextBox textBox = new TextBox { Text = theValue ?? "", Location = new Point(LeftColumn, _y), Size = new Size(FullWidth, theHeight), Multiline = true, ReadOnly = theReadOnly, ScrollBars = ScrollBars.Both, WordWrap = false };
			this.Controls.Add(textBox);
			_y += theHeight + 8;
			return textBox;
		}

		public CheckBox AddCheckBox(string theText, bool theChecked) {
			CheckBox checkBox = new CheckBox { Text = theText, Checked = theChecked, Location = new Point(LeftColumn, _y), AutoSize = true };
			this.Controls.Add(checkBox);
			_y += 26;
			return checkBox;
		}

		public RadioButton AddRadioButton(string theText, bool theChecked) {
			RadioButton radioButton = new RadioButton { Text = theText, Checked = theChecked, Location = new Point(LeftColumn, _y), AutoSize = true };
			this.Controls.Add(radioButton);
			_y += 26;
			return radioButton;
		}

		public ComboBox AddComboBox(string theLabel, IEnumerable<string> theItems, int theSelectedIndex) {
			this.Controls.Add(new Label { Text = theLabel, Location = new Point(LeftColumn, _y + 3), AutoSize = true });
			ComboBox comboBox = new ComboBox { Location = new Point(FieldColumn, _y), Width = FieldWidth, DropDownStyle = ComboBoxStyle.DropDownList };
			foreach (string item in theItems) {
				comboBox.Items.Add(item);
			}
			// An index at or past the end, such as 3 for two items, leaves nothing selected
			// instead of failing.
			if (theSelectedIndex < comboBox.Items.Count) {
				comboBox.SelectedIndex = theSelectedIndex;
			}
			this.Controls.Add(comboBox);
			_y += 29;
			return comboBox;
		}

		public ListBox AddListBox(IEnumerable<string> theItems, int theHeight) {
			ListBox listBox = new ListBox { Location = new Point(LeftColumn, _y), Size = new Size(FullWidth, theHeight) };
			foreach (string item in theItems) {
				listBox.Items.Add(item);
			}
			this.Controls.Add(listBox);
			_y += theHeight + 8;
			return listBox;
		}

		/// <summary>
		/// Places any control full width at the next row.
		/// </summary>
		public T AddControl<T>(T theControl, int theHeight) where T : Control {
			theControl.Location = new Point(LeftColumn, _y);
			theControl.Size = new Size(FullWidth, theHeight);
			this.Controls.Add(theControl);
			_y += theHeight + 8;
			return theControl;
		}

		public Button AddButton(string theText, EventHandler theClickHandler) {
			Button button = new Button { Text = theText, Location = new Point(LeftColumn, _y), AutoSize = true };
			button.Click += theClickHandler;
			this.Controls.Add(button);
			_y += 31;
			return button;
		}

		public void Dismiss() {
			this.Visible = false;
			this.Close();
		}

		/// <summary>
		/// The buttons go below the last row once all rows are in.
		/// </summary>
		protected override void OnLoad(EventArgs e) {
			int buttonsY = _y + 6;
			this.cancelButton.Location = new Point(LeftColumn + FullWidth - this.cancelButton.Width, buttonsY);
			// With Cancel hidden, OK takes the right edge; otherwise it ends 6 pixels left of
			// Cancel. Example: Cancel starts at 460 - 100 = 360, so okRight is 354 and OK starts
			// at 254.
			int okRight = this.cancelButton.Visible ? this.cancelButton.Left - 6 : LeftColumn + FullWidth;
			this.okButton.Location = new Point(okRight - this.okButton.Width, buttonsY);
			// Width is 12 + 448 = 460 plus a 12-pixel right margin, giving 472; height adds the OK
			// button's height and a 12-pixel bottom margin below the buttons.
			this.ClientSize = new Size(LeftColumn + FullWidth + 12, buttonsY + this.okButton.Height + 12);
			base.OnLoad(e);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.okButton = new Button { Size = new Size(100, 23), TabIndex = 100 };
			this.cancelButton = new Button { Size = new Size(100, 23), TabIndex = 101 };
			this.SuspendLayout();
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.AcceptButton = this.okButton;
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "FieldsForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}

		#endregion
	}
}
