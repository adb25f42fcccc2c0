using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The sidebar tree, double-buffered so frequent activity updates repaint without flicker.
	/// </summary>
	public class BufferedTreeView : TreeView
	{
		public BufferedTreeView()
		{
			this.DoubleBuffered = true;
		}
	}
}
