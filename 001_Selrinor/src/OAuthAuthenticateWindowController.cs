using System;
using System.Windows.Forms;

namespace Selrinor
{
	/// <summary>
	/// Signs in to Dropbox (AuthorizeDropboxController: code pasted from the browser) or to
	/// Microsoft (OneDriveGrantAccessController: sign-in page in a web browser control) and hands
	/// the tokens to the handler as (canceled, error, accessToken, refreshToken), once the
	/// sign-in window has closed.
	/// </summary>
	public class OAuthAuthenticateWindowController
	{
		private Form _parentForm;
		private bool _isDropbox;

		private OAuthAuthenticateWindowController(Form theParentForm, bool theIsDropbox) {
			_parentForm = theParentForm;
			_isDropbox = theIsDropbox;
		}

		public static OAuthAuthenticateWindowController NewDropboxController(Form theParentForm) {
			return new OAuthAuthenticateWindowController(theParentForm, true);
		}

		public static OAuthAuthenticateWindowController NewOneDriveController(Form theParentForm) {
			return new OAuthAuthenticateWindowController(theParentForm, false);
		}

		public void ShowModalWindowWithCompletionHandler(Action<bool, FError, string, string> theHandler) {
			if (_isDropbox) {
				string accessToken = null;
				// The Dropbox dialog stays open after a failed code for another try and reports
				// once, a token or null for Cancel; it has closed by the time ShowModal... returns.
				new AuthorizeDropboxController(_parentForm).ShowModalWindowWithCompletionHandler(delegate (string theToken) {
					if (theToken != null) {
						accessToken = theToken;
					}
				});
				theHandler(accessToken == null, null, accessToken, null);
				return;
			}
			// The OneDrive controller runs its sign-in window modally inside its constructor.
			OneDriveGrantAccessController result = null;
			new OneDriveGrantAccessController(_parentForm, delegate (OneDriveGrantAccessController theController) {
				result = theController;
			});
			if (result == null) {
				theHandler(true, null, null, null);
			} else if (!result.DidSucceed) {
				theHandler(false, result.Error, null, null);
			} else {
				theHandler(false, null, result.Authentication.AccessToken, result.Authentication.RefreshToken);
			}
		}
	}
}
