/*
 * Waits for a license to leave trial status while a modal dialog is shown. ShowModalDialog starts
 * a worker thread that refreshes the license every five seconds, then blocks in ShowDialog. The
 * worker reports back on the UI thread through BeginInvoke. Cancel sets _stopRequested, which ends
 * the loop at its next check and suppresses the success message.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Resources = Arq.Properties.Resources;
using log4net;
using System.Reflection;
using System.Threading;

namespace Selrinor {
	/// <summary>
	/// Polls arq_agent to get license status while user upgrades to paid plan.
	/// </summary>
	public class PollArqPremiumWindowController
	{
		public PollArqPremiumWindowController (MainWindowController theMWC)
		{
			this._mwc = theMWC;
			this._form = new PollArqPremiumForm(this);
		}
		
		public void ShowModalDialog()
		{
			new Thread(new ThreadStart(() => {
				for ( ; ; ) {
					if (this._stopRequested) {
						break;
					}
					// The first refresh happens five seconds after start; a stop requested during
					// the sleep still lets one more refresh run.
					Thread.Sleep(5000);

					FError err = null;
					JObject ret = ArqAgentAPI.Shared.RefreshLicense(ref err);
					if (ret == null) {
						if (err == null) {
							// Ensures the failure handler always has an error to show.
							err = new FError("Unknown", -1, "Unknown error");
						}
						MainForm.Shared.BeginInvoke(new Action(() => { this.RefreshLicenseDidFail(err); } ));
						return;
					}
					if (ret != null && !JObjects.BoolValue(ret, "isTrial")) {
						break;
					}
				}
				MainForm.Shared.BeginInvoke(new Action(() => { this.RefreshLicenseDidFinish(); } ));
			})).Start();
			this._form.ShowDialog(MainForm.Shared);
		}
		
		public void HideModalDialog()
		{
			this._stopRequested = true;
			this._form.Visible = false;
			this._form.Close();
		}
		
		private void RefreshLicenseDidFail(FError theError)
		{
			this.HideModalDialog();
			this._mwc.ShowErrorSheetWithMessageTextAndInformativeText("Error refreshing license", theError.Description);
		}
		
		private void RefreshLicenseDidFinish()
		{
			// Skips the thanks message when the user cancelled before the worker finished.
			if (!this._stopRequested) {
				this._form.Visible = false;
				this._form.Close();
				MessageBox.Show(MainForm.Shared, "Thanks for subscribing!", "Success");
			}
		}
		
		private MainWindowController _mwc;
		private PollArqPremiumForm _form;
		private bool _stopRequested;
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
