using System.Reflection;
using log4net;

namespace Selrinor
{
    public partial class MainForm : ArqForm
    {
        /// <summary>
        /// Logger is named after the declaring type, here MainForm, resolved at runtime.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
