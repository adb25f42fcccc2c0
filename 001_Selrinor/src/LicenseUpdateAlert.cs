using System;
using System.Web;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// The alert for an agent that refuses this app version because the license does not cover
	/// its updates. It offers the renewal page; with theQuitWhenDone the app then ends, since it
	/// cannot be used with this agent.
	/// </summary>
	public static class LicenseUpdateAlert
	{
		public static bool ShowIfErrorIsUpdateNotIncludedInLicense(FError theError, Form theParentForm, bool theQuitWhenDone) {
			if (theError == null || theError.Code != FError.ERROR_BACKUP_LICENSE_MISMATCH) {
				return false;
			}
			AlertWindowController wc = new AlertWindowController("This version of " + Program.Name + " is not included in your license", theError.Description, "Renew Now", theQuitWhenDone ? "Quit" : "Cancel");
			wc.ShowModalDialog(theParentForm, delegate (ModalResponse response) {
				if (response == ModalResponse.OK) {
					string link = "https://licensing.example/renew";
					string licenseCode = theError.UserInfo.GetString("licenseCode");
					if (licenseCode != null) {
						link = link + "?licenseCode=" + HttpUtility.UrlEncode(licenseCode);
					}
					try {
						System.Diagnostics.Process.Start(link);
					} catch (Exception e) {
						new AlertWindowController("Error", e.Message).ShowModalDialog(theParentForm, null);
					}
				}
				if (theQuitWhenDone) {
					Environment.Exit(0);
				}
			});
			return true;
		}
	}
}
