// The app's Dropbox sign-in (AuthorizeDropboxController), a plain stand-in written for this project:
// Dropbox's authorize page and token endpoint are the sign-in stand-in's (Cloud.OAuth.cs); the
// maker's OAuth page the code is sent to (store.vendor.example/oauth) shows that code for the user
// to paste, and the app swaps it for a token at api.dropbox.com.
namespace Selrinor
{
	public partial class Cloud
	{
		private void RegisterDropboxSignIn()
		{
			Register("store.vendor.example", "GET", "/oauth", r => Response.Text(200, r.QueryParams.ContainsKey("code") ? "Your code: " + r.QueryParams["code"] : "No code was given."));
		}
	}
}
