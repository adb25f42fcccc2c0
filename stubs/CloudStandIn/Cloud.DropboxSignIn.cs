// The app's Dropbox sign-in (AuthorizeDropboxController), a plain stand-in written for this project:
// Dropbox's authorize page hands out a code (Authorize: a 302 to the redirect_uri), the maker's
// OAuth page it is sent to (store.vendor.example/oauth) shows that code for the user to paste, and
// the app swaps it for a token at api.dropbox.com (Token).
namespace Selrinor
{
	public partial class Cloud
	{
		private void RegisterDropboxSignIn()
		{
			Register("www.dropbox.com", "GET", "/oauth2/authorize", Authorize);
			RegisterTokenEndpoint("api.dropbox.com", "/oauth2/token");
			Register("store.vendor.example", "GET", "/oauth", r => Response.Text(200, r.QueryParams.ContainsKey("code") ? "Your code: " + r.QueryParams["code"] : "No code was given."));
		}
	}
}
