/*
 * Reports the entry assembly's file version, read at run time from the executable's version
 * resource.
 */
using System.Reflection;
using System.Diagnostics;

namespace Selrinor {
	public class BackupApp {
		public BackupApp () {
		}
		
		public static string AppVersion {
			get {
				FileVersionInfo fvi = FileVersionInfo.GetVersionInfo (Assembly.GetEntryAssembly ().Location);
				return fvi.FileVersion;
			}
		}
	}
}
