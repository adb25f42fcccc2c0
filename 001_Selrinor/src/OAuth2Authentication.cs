/*
 * Holds an OAuth2 client's settings plus the tokens and email address that OAuth2Controller fills
 * in after exchanging a code.
 */
namespace Selrinor {
	public class OAuth2Authentication {
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public System.Uri RedirectUri { get; set; }
		public System.Uri TokenUri { get; set; }
		public string Scope { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public string EmailAddress { get; set; }

		public OAuth2Authentication() {
		}
	}
}
