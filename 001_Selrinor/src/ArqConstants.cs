using System;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Where the app and the agent keep their files, as Unix-style paths (see Strings.GetWindowsPath).
	/// </summary>
	public class ArqConstants
	{
		public static ArqConstants Shared { get { return _shared; } }

		// The app's own folder: arqconfig.json, log/ and config/ (the keychain sits beside them).
		public string ApplicationSupportDir { get; private set; }
		// The agent's folder, which held arqconfig.json before 5.0.2.
		public string AgentApplicationSupportDir { get; private set; }
		// The version 5 agent's folder, whose settings can be imported.
		public string Arq5ApplicationSupportDir { get; private set; }

		private ArqConstants()
		{
			ApplicationSupportDir = UnixPath(Environment.SpecialFolder.ApplicationData, "Arq7");
			AgentApplicationSupportDir = UnixPath(Environment.SpecialFolder.CommonApplicationData, "Arq7");
			Arq5ApplicationSupportDir = UnixPath(Environment.SpecialFolder.CommonApplicationData, "Arq");
		}

		private static string UnixPath(Environment.SpecialFolder theFolder, string theName)
		{
			FError error = null;
			string path = Strings.GetUnixPathForWindowsPath(Path.Combine(Environment.GetFolderPath(theFolder), theName), ref error);
			if (path == null) {
				throw new Exception(error.ToString());
			}
			return path;
		}

		private static ArqConstants _shared = new ArqConstants();
	}
}
