using System.Reflection;
using log4net;

namespace Selrinor
{
    public partial class MainForm : ArqForm
    {
    }
}
