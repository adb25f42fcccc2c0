using System.Diagnostics;
using System.Reflection;

namespace Selrinor {
    public class BackupApp {
        /// <summary>
        /// Reads the file version of the entry executable, not of this assembly, on every access
        /// (of this assembly where there is none, as in a domain another program made).
        /// </summary>
        public static string AppVersion {
            get {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                return versionInfo.FileVersion;
            }
        }
    }
}
