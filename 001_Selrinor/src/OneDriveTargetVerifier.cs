/*
 * Checks a OneDrive refresh token on a background thread and reports the result to a delegate. The
 * constructor starts the BackgroundWorker at once, so DoRun runs Verify off the caller's thread
 * and stores the outcome and error in fields. RunCompleted then reads those fields and calls
 * exactly one delegate method. Verify counts as successful only when RemoteTargetVerifier returns
 * a non-null endpoint, which Endpoint then exposes.
 */
using System;
using System.ComponentModel;

using Selrinor;

namespace Selrinor {
    public class OneDriveTargetVerifier    {
		private string refreshToken;
        private OneDriveTargetVerifierDelegate odtvd;
        private BackgroundWorker backgroundWorker;
        private bool succeeded;
        private FError myError;
        private Uri endpoint;

		public OneDriveTargetVerifier(string theRefreshToken, OneDriveTargetVerifierDelegate theDelegate) {
			refreshToken = theRefreshToken;
            odtvd = theDelegate;
            backgroundWorker = new BackgroundWorker();
            this.backgroundWorker.DoWork += new DoWorkEventHandler(this.DoRun);
            this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.RunCompleted);
            // Both handlers are attached before the worker starts, so completion cannot be missed.
            this.backgroundWorker.RunWorkerAsync();
		}
        public Uri Endpoint {
            get { return endpoint; }
        }
		public string RefreshToken {
			get { return refreshToken; }
		}
        public void DoRun(object sender, DoWorkEventArgs doWorkEventArgs) {
            succeeded = this.Verify(out myError);
        }
        public void RunCompleted(object sender, RunWorkerCompletedEventArgs eventArgs) {
            if (succeeded) {
                odtvd.OneDriveTargetVerifierDidSucceed(this);
            } else {
                odtvd.OneDriveTargetVerifierDidFail(this, myError);
            }
        }

        private bool Verify(out FError error) {
            this.endpoint = RemoteTargetVerifier.SharedVerifier.VerifyOneDriveTarget(this.refreshToken, out error);
            if (this.endpoint == null) {
                return false;
            }
            return true;
        }
	}
}
