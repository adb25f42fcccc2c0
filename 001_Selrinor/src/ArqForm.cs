/*
 * Base form that applies the system message-box font, so derived forms inherit it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor {
	public class ArqForm : Form {
		public ArqForm () : base() {
			this.Font = SystemFonts.MessageBoxFont;
		}
	}
}
