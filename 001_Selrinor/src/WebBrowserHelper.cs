using System;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace Selrinor
{
	/// <summary>
	/// Helpers for the WebBrowser control used by the sign-in dialogs.
	/// </summary>
	public static class WebBrowserHelper
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		[DllImport("wininet.dll", SetLastError = true)]
		private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

		/// <summary>
		/// Ends WinINet's browser session so the sign-in page starts without an earlier account's
		/// session cookies. Where WinINet is missing (not Windows) there is nothing to clear.
		/// </summary>
		public static void ClearCache()
		{
			try {
				if (!InternetSetOption(IntPtr.Zero, 42 /* INTERNET_OPTION_END_BROWSER_SESSION */, IntPtr.Zero, 0)) {
					log.Debug("failed to end the WebBrowser session");
				}
			} catch (Exception e) {
				log.Debug("no WinINet session to end: " + e.Message);
			}
		}
	}
}
