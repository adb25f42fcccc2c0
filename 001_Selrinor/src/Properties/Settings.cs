using System.Configuration;

namespace Arq.Properties
{
	/// <summary>
	/// The app's per-user settings: the main window's saved position ("X,Y,Width,Height").
	/// </summary>
	public sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string InitialLocation
		{
			get { return (string)this["InitialLocation"]; }
			set { this["InitialLocation"] = value; }
		}
	}
}
