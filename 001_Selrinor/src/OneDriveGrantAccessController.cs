/*
 * Sets up an OAuth2 authorization against Microsoft's live.com login and token endpoints for
 * OneDrive, and reports the outcome to a callback supplied by the caller. The constructor fills an
 * OAuth2Authentication and passes it, with itself as delegate, to an OAuth2Controller. That
 * controller later calls one of the two delegate methods, which record success or the error and
 * then invoke the callback with this instance. The callback can then read DidSucceed, Error and
 * Authentication.
 */
using System;
using System.Windows.Forms;
using System.Web;

using Selrinor;
using Defaults=Arq.Properties.Settings;
using Persistence=Arq.Properties.Settings;

namespace Selrinor {
	public class OneDriveGrantAccessController : OAuth2ControllerDelegate {
		private Action<OneDriveGrantAccessController> afterAction;
		private bool didSucceed;
		private OAuth2Authentication authentication;
        private FError myError;

		public OneDriveGrantAccessController(Form theParentForm, Action<OneDriveGrantAccessController> theAfterAction) {
			afterAction = theAfterAction;

			authentication = new OAuth2Authentication();
			authentication.ClientId = Strings.ArqDecodedString(OneDriveConstants.ClientId);
			authentication.ClientSecret = Strings.ArqDecodedString(EncodedSecrets.OneDriveClientSecret);
			authentication.RedirectUri = new Uri("https://store.vendor.example/oauth");
			authentication.TokenUri = new Uri("https://login.live.com/oauth20_token.srf");
			authentication.Scope = OneDriveConstants.OAuthScope;
			
			new OAuth2Controller(theParentForm, 
					      	authentication,
					      	new Uri("https://login.live.com/oauth20_authorize.srf"), 
					      	this);
		}
		public bool DidSucceed {
			get { return didSucceed; }
		}
		public OAuth2Authentication Authentication {
			get { return authentication; }
		}
        public FError Error {
            get { return myError; }
        }

		public void OAuth2ControllerDidFail(FError theError) {
			didSucceed = false;
            // Error is set only on failure, so after a success it remains null.
            myError = theError;
			this.afterAction(this);
		}

		public void OAuth2ControllerDidSucceed() {
			didSucceed = true;
			this.afterAction(this);
		}
	}
}
