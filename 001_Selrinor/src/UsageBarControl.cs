/*
 * A Windows Forms control that draws labeled byte-size segments side by side in one bar, with a
 * total-size label beneath it and a per-segment tooltip on mouse move. SetSegments stores the list
 * and its byte total, then invalidates the control. OnPaint and the MouseMove handler each
 * recompute the same layout: the scale is at least ONE_TB, and every non-empty segment is at least
 * one pixel wide. Because of this, the tooltip hit-testing matches the drawn positions, so a
 * change to one layout rule must be made in both places. Bytes beyond ONE_TB are drawn red, with a
 * divider line at that mark.
 */
namespace Selrinor
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;

	public class UsageBarControl : Control
	{
		private List<UsageBarSegment> _segments = new List<UsageBarSegment>();
		private ulong _totalSize;
		private ToolTip _toolTip;
		private int _lastTooltipX = -1;
		private const ulong ONE_TB = 1000000000000UL;

		private const int BAR_HEIGHT = 24;
		private const int LABEL_HEIGHT = 20;

		private static readonly Color[] SegmentColors = new Color[]
		{
			Color.FromArgb(0, 122, 255),
			Color.FromArgb(52, 199, 89),
			Color.FromArgb(255, 149, 0),
			Color.FromArgb(175, 82, 222),
			Color.FromArgb(90, 200, 250),
			Color.FromArgb(255, 45, 85),
			Color.FromArgb(255, 204, 0),
			Color.FromArgb(162, 132, 94)
		};

		public UsageBarControl()
		{
			this.SetStyle(ControlStyles.UserPaint |
						  ControlStyles.ResizeRedraw |
						  ControlStyles.AllPaintingInWmPaint |
						  ControlStyles.DoubleBuffer, true);
			// The control's height is the bar plus room for the total label drawn under it.
			this.Height = BAR_HEIGHT + LABEL_HEIGHT;

			_toolTip = new ToolTip();
			_toolTip.InitialDelay = 200;
			this.MouseMove += UsageBarControl_MouseMove;
		}

		public static Color GetSegmentColor(int index)
		{
			// Colors cycle through the table, so index 9 returns the same color as index 1.
			return SegmentColors[index % SegmentColors.Length];
		}

		public void SetSegments(List<UsageBarSegment> segments)
		{
			// A null argument becomes an empty list, so painting and hit-testing never see null.
			_segments = segments ?? new List<UsageBarSegment>();
			_totalSize = 0;
			foreach (UsageBarSegment segment in _segments)
			{
				_totalSize += segment.Size;
			}
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;

			int barY = 0;
			int barWidth = this.Width;

			// Draw background (light gray) for the full bar area
			using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(230, 230, 230)))
			{
				g.FillRectangle(bgBrush, 0, barY, barWidth, BAR_HEIGHT);
			}

			if (_totalSize == 0 || _segments.Count == 0)
			{
				return;
			}

			// Bar scaled to at least 1 TB; if total exceeds 1 TB, bar fills full width
			ulong barScale = Math.Max(_totalSize, ONE_TB);
			// Example: width 500 with a 0.5 TB total keeps the scale at ONE_TB, so the segments
			// fill only 250 pixels.
			double pixelsPerByte = (double)barWidth / (double)barScale;

			double startX = 0;
			ulong cumulativeBytes = 0;

			foreach (UsageBarSegment segment in _segments)
			{
				double segmentWidth = segment.Size * pixelsPerByte;
				// A one-pixel minimum keeps tiny segments visible, so the summed widths can
				// slightly exceed the scaled total.
				if (segmentWidth < 1 && segment.Size > 0)
				{
					segmentWidth = 1;
				}

				// If total exceeds 1 TB, color the portion beyond 1 TB red
				if (_totalSize > ONE_TB && cumulativeBytes < ONE_TB && cumulativeBytes + segment.Size > ONE_TB)
				{
					// Example: total 1.2 TB, width 600, cumulative 0.8 TB and a 0.4 TB segment
					// give a segment width of 200, with blueWidth 100 and redWidth 100.
					double blueWidth = (ONE_TB - cumulativeBytes) * pixelsPerByte;
					double redWidth = segmentWidth - blueWidth;

					// Segment-colored portion (within 1 TB)
					using (SolidBrush blueBrush = new SolidBrush(segment.Color))
					{
						g.FillRectangle(blueBrush, (float)startX, barY, (float)blueWidth, BAR_HEIGHT);
					}
					// Red portion (beyond 1 TB)
					using (SolidBrush redBrush = new SolidBrush(Color.FromArgb(255, 59, 48)))
					{
						g.FillRectangle(redBrush, (float)(startX + blueWidth), barY, (float)redWidth, BAR_HEIGHT);
					}
				}
				else if (_totalSize > ONE_TB && cumulativeBytes >= ONE_TB)
				{
					// Entire segment is beyond 1 TB — red
					using (SolidBrush redBrush = new SolidBrush(Color.FromArgb(255, 59, 48)))
					{
						g.FillRectangle(redBrush, (float)startX, barY, (float)segmentWidth, BAR_HEIGHT);
					}
				}
				else
				{
					// Normal case — all within 1 TB
					using (SolidBrush brush = new SolidBrush(segment.Color))
					{
						g.FillRectangle(brush, (float)startX, barY, (float)segmentWidth, BAR_HEIGHT);
					}
				}

				// Bytes and pixels advance separately; the ONE_TB tests use bytes, while drawing
				// positions use pixels that include the one-pixel minimums.
				cumulativeBytes += segment.Size;
				startX += segmentWidth;
			}

			// Draw total size label below the bar
			string totalLabel = ByteSize.GetDescriptionForSize(_totalSize) + " total";
			using (Font labelFont = new Font(this.Font.FontFamily, 9))
			using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(100, 100, 100)))
			{
				SizeF textSize = g.MeasureString(totalLabel, labelFont);
				// The label is right-aligned to the bar's right edge.
				float labelX = barWidth - textSize.Width;
				g.DrawString(totalLabel, labelFont, textBrush, labelX, barY + BAR_HEIGHT + 2);
			}

			// If total exceeds 1 TB, draw a dark divider line at the 1 TB mark
			if (_totalSize > ONE_TB)
			{
				// The divider sits at ONE_TB divided by the total, times the width; with a 1.2 TB
				// total and a width of 600 it falls at x = 500.
				float oneTBLineX = (float)(ONE_TB * pixelsPerByte);
				using (Pen linePen = new Pen(Color.FromArgb(60, 60, 60), 2))
				{
					g.DrawLine(linePen, oneTBLineX, barY, oneTBLineX, barY + BAR_HEIGHT);
				}
			}
		}

		private void UsageBarControl_MouseMove(object sender, MouseEventArgs e)
		{
			if (_totalSize == 0 || _segments.Count == 0)
			{
				return;
			}

			// Ignore small movements to reduce flicker
			if (Math.Abs(e.X - _lastTooltipX) < 3)
			{
				return;
			}
			_lastTooltipX = e.X;

			ulong barScale = Math.Max(_totalSize, ONE_TB);
			double pixelsPerByte = (double)this.Width / (double)barScale;
			double currentX = 0;

			foreach (UsageBarSegment segment in _segments)
			{
				double segmentWidth = segment.Size * pixelsPerByte;
				if (segmentWidth < 1 && segment.Size > 0)
				{
					segmentWidth = 1;
				}

				// The Y test limits hits to the bar itself and excludes the label area below it.
				if (e.X >= currentX && e.X < currentX + segmentWidth && e.Y < BAR_HEIGHT)
				{
					_toolTip.SetToolTip(this, segment.Label + ": " + ByteSize.GetDescriptionForSize(segment.Size));
					return;
				}

				currentX += segmentWidth;
			}

			// Reached when the pointer is past the last segment or below the bar, so any stale
			// segment text is cleared.
			_toolTip.SetToolTip(this, "");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_toolTip?.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
