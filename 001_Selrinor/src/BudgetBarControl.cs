/*
 * A Windows Forms control that draws a bar comparing a used byte count with a budget and shows the
 * figures in a tooltip. Callers pass both values through SetUsedAndBudgetBytes, which rebuilds the
 * tooltip text and invalidates the control, so OnPaint later reads the same two fields. With a
 * zero budget only the gray background is drawn and the tooltip is cleared. The bar's scale is the
 * larger of used and budget, so an overrun shrinks the budget portion instead of running past the
 * control's width.
 */
namespace Selrinor
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;

	public class BudgetBarControl : Control
	{
		private static readonly Color GreenColor = Color.FromArgb(52, 199, 89);   // #34C759
		private static readonly Color OrangeColor = Color.FromArgb(255, 149, 0);   // #FF9500
		private static readonly Color RedColor = Color.FromArgb(255, 59, 48);      // #FF3B30
		private static readonly Color BackgroundColor = Color.FromArgb(230, 230, 230);
		private static readonly Color MarkerColor = Color.FromArgb(60, 60, 60);
		private const double WARNING_THRESHOLD = 0.75; // orange when usage reaches 75% of budget but still within budget

		private ulong _usedBytes;
		private ulong _budgetBytes;
		private ToolTip _toolTip;

		public BudgetBarControl()
		{
			// Custom, double-buffered painting that also repaints on resize, because every bar
			// width is derived from the current Width.
			this.SetStyle(ControlStyles.UserPaint |
						  ControlStyles.ResizeRedraw |
						  ControlStyles.AllPaintingInWmPaint |
						  ControlStyles.DoubleBuffer, true);
			_toolTip = new ToolTip();
			_toolTip.InitialDelay = 200;
		}

		public void SetUsedAndBudgetBytes(ulong used, ulong budget)
		{
			_usedBytes = used;
			_budgetBytes = budget;
			UpdateTooltip();
			this.Invalidate();
		}

		private void UpdateTooltip()
		{
			// A zero budget would make the ratio below a division by zero, so the tooltip is
			// emptied instead.
			if (_budgetBytes == 0)
			{
				_toolTip.SetToolTip(this, "");
				return;
			}

			double percent = (double)_usedBytes / (double)_budgetBytes;
			string usedStr = ByteSize.GetDescriptionForSize(_usedBytes);
			string budgetStr = ByteSize.GetDescriptionForSize(_budgetBytes);

			string text;
			if (percent > 1.0)
			{
				// Only reached when used is greater than budget, so this unsigned subtraction
				// cannot wrap.
				ulong excess = _usedBytes - _budgetBytes;
				string excessStr = ByteSize.GetDescriptionForSize(excess);
				text = string.Format("{0} used of {1} budget — {2} over ({3:0}%)", usedStr, budgetStr, excessStr, percent * 100);
			}
			else
			{
				text = string.Format("{0} used of {1} budget ({2:0}%)", usedStr, budgetStr, percent * 100);
			}

			_toolTip.SetToolTip(this, text);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;

			int width = this.Width;
			int height = this.Height;

			// Background
			using (SolidBrush bgBrush = new SolidBrush(BackgroundColor))
			{
				g.FillRectangle(bgBrush, 0, 0, width, height);
			}

			if (_budgetBytes == 0)
			{
				return;
			}

			// A ratio of exactly 1.0 takes the within-budget branch and fills the whole width in
			// orange.
			double percent = (double)_usedBytes / (double)_budgetBytes;
			// Example: used 150, budget 100, width 300 gives a scale of 150, budgetWidth 200 and
			// usedWidth 300, so orange covers 0 to 200 and red covers 200 to 300.
			ulong barScale = Math.Max(_usedBytes, _budgetBytes);
			double budgetWidth = (double)_budgetBytes / (double)barScale * (double)width;
			double usedWidth = (double)_usedBytes / (double)barScale * (double)width;

			if (percent > 1.0)
			{
				// Over budget: budget portion is orange, excess is red
				// The orange region is from 0 to budgetWidth (budget portion)
				using (SolidBrush orangeBrush = new SolidBrush(OrangeColor))
				{
					g.FillRectangle(orangeBrush, 0, 0, (float)budgetWidth, height);
				}

				// The red region is from budgetWidth to usedWidth (excess portion)
				using (SolidBrush redBrush = new SolidBrush(RedColor))
				{
					g.FillRectangle(redBrush, (float)budgetWidth, 0, (float)(usedWidth - budgetWidth), height);
				}

				// Vertical marker line at budget position
				using (Pen markerPen = new Pen(MarkerColor, 1))
				{
					g.DrawLine(markerPen, (float)budgetWidth, 0, (float)budgetWidth, height);
				}
			}
			else
			{
				// Within budget: single-color fill
				Color usageColor = percent >= WARNING_THRESHOLD ? OrangeColor : GreenColor;

				using (SolidBrush usageBrush = new SolidBrush(usageColor))
				{
					g.FillRectangle(usageBrush, 0, 0, (float)usedWidth, height);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The tooltip is created by this control, so it is released here along with the
				// control.
				_toolTip?.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
