/*
 * Draws the app's images at run time with one helper that paints a coloured disc with an optional
 * white glyph. The window icon is drawn once and cached, while each bitmap property draws a new
 * image on every read.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Arq.Properties
{
	/// <summary>
	/// The app's images, drawn in code: the window icon and the sidebar's 16x16 status icons (a
	/// coloured disc with a glyph).
	/// </summary>
	public static class Resources
	{
		/// <summary>
		/// Built on first use and kept in appIcon, so later reads return the same Icon.
		/// </summary>
		public static Icon AppIcon { get { return appIcon ?? (appIcon = Icon.FromHandle(Disc(Color.SteelBlue, "A").GetHicon())); } }
		public static Bitmap Dots { get { return Disc(Color.Gray, "..."); } }
		public static Bitmap CheckCircle { get { return Disc(Color.ForestGreen, "\u2713"); } }
		public static Bitmap ExclamationCircle { get { return Disc(Color.Firebrick, "!"); } }
		public static Bitmap ExclamationCircleOrange { get { return Disc(Color.DarkOrange, "!"); } }
		public static Bitmap MinusCircle { get { return Disc(Color.DarkGray, "-"); } }
		public static Bitmap PlayCircle { get { return Disc(Color.RoyalBlue, ">"); } }
		public static Bitmap Folder { get { return Disc(Color.Goldenrod, ""); } }
		public static Bitmap Cloud { get { return Disc(Color.SteelBlue, ""); } }
		public static Bitmap Drive { get { return Disc(Color.SlateGray, ""); } }

		private static Icon appIcon;

		private static Bitmap Disc(Color theColor, string theGlyph)
		{
			// A new 16x16 bitmap starts fully transparent. The disc is drawn at 1,1 with a
			// 14-pixel diameter, leaving a one-pixel clear margin.
			Bitmap bitmap = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(bitmap)) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using (Brush brush = new SolidBrush(theColor)) {
					g.FillEllipse(brush, 1, 1, 14, 14);
				}
				// An empty glyph draws only the disc, as for Folder, Cloud and Drive; otherwise
				// the text is centred on the whole 16x16 square.
				if (theGlyph.Length > 0) {
					using (Font font = new Font(FontFamily.GenericSansSerif, 7f, FontStyle.Bold))
					using (StringFormat format = new StringFormat()) {
						format.Alignment = StringAlignment.Center;
						format.LineAlignment = StringAlignment.Center;
						g.DrawString(theGlyph, font, Brushes.White, new RectangleF(0, 0, 16, 16), format);
					}
				}
			}
			return bitmap;
		}
	}
}
