using System.Drawing;

namespace Selrinor
{
	/// <summary>
	/// One coloured part of a UsageBarControl: a backup set's stored size.
	/// </summary>
	public class UsageBarSegment
	{
		public string Label { get; set; }
		public ulong Size { get; set; }
		public Color Color { get; set; }
	}
}
