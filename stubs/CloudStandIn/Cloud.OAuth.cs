// Sign-in (OAuth 2), a plain stand-in written for this project: the authorize page hands out a code
// at once (a 302 to the redirect_uri), the token endpoint gives a new refresh token for a code it
// handed out, and an access token for a refresh token it knows (given with --refresh-token, or
// handed out for a code; kept in oauth/refresh_tokens); an unknown one is refused with
// "invalid_grant". Services check a request's bearer token with IsAuthorized. Other providers add
// their endpoints with RegisterTokenEndpoint / Register(..., Authorize).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Cloud
	{
		private readonly HashSet<string> _codes = new HashSet<string>();
		private readonly HashSet<string> _accessTokens = new HashSet<string>();

		private void RegisterOAuth()
		{
			foreach (string token in Options("refresh-token")) {
				AddRefreshToken(token);
			}
			Register("accounts.google.com", "GET", "/o/oauth2/auth", Authorize);
			Register("accounts.google.com", "GET", "/o/oauth2/v2/auth", Authorize);
			RegisterTokenEndpoint("accounts.google.com", "/o/oauth2/token");
			RegisterTokenEndpoint("www.googleapis.com", "/oauth2/v4/token");
			// Microsoft (the agent's MSGraphRequest; the app's OneDrive sign-in), Amazon, Dropbox
			// (the app's pasted code). --access-token TOKEN: a bearer token known from the start
			// (a Dropbox target's secret is one).
			Register("login.live.com", "GET", "/oauth20_authorize.srf", Authorize);
			Register("login.microsoftonline.com", "GET", "/common/oauth2/v2.0/authorize", Authorize);
			Register("www.amazon.com", "GET", "/ap/oa", Authorize);
			Register("www.dropbox.com", "GET", "/oauth2/authorize", Authorize);
			RegisterTokenEndpoint("login.live.com", "/oauth20_token.srf");
			RegisterTokenEndpoint("login.microsoftonline.com", "/common/oauth2/v2.0/token");
			RegisterTokenEndpoint("api.amazon.com", "/auth/o2/token");
			RegisterTokenEndpoint("api.dropbox.com", "/oauth2/token");
			RegisterTokenEndpoint("api.dropboxapi.com", "/oauth2/token");
			foreach (string token in Options("access-token")) {
				_accessTokens.Add(token);
			}
		}

		public void RegisterTokenEndpoint(string theHost, string thePath)
		{
			Register(theHost, "POST", thePath, Token);
		}

		// True for a request with "Authorization: Bearer <a token this stand-in gave>".
		public bool IsAuthorized(Request theRequest)
		{
			string authorization = theRequest.Header("Authorization") ?? "";
			lock (_accessTokens) {
				return authorization.StartsWith("Bearer ") && _accessTokens.Contains(authorization.Substring(7).Trim());
			}
		}

		private string RefreshTokensFile { get { return Path.Combine(Folder("oauth"), "refresh_tokens"); } }

		private void AddRefreshToken(string theToken)
		{
			lock (_accessTokens) {
				File.AppendAllText(RefreshTokensFile, theToken + "\n");
			}
		}

		private bool IsRefreshToken(string theToken)
		{
			lock (_accessTokens) {
				return File.Exists(RefreshTokensFile) && Array.IndexOf(File.ReadAllLines(RefreshTokensFile), theToken) >= 0;
			}
		}

		private Response Authorize(Request theRequest)
		{
			Dictionary<string, string> query = theRequest.QueryParams;
			string code = "code-" + Guid.NewGuid().ToString("N");
			lock (_accessTokens) {
				_codes.Add(code);
			}
			string redirect = query["redirect_uri"];
			redirect += (redirect.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
			if (query.ContainsKey("state")) {
				redirect += "&state=" + Uri.EscapeDataString(query["state"]);
			}
			Response response = Response.Text(302, "");
			response.Headers["Location"] = redirect;
			return response;
		}

		private Response Token(Request theRequest)
		{
			Dictionary<string, string> form = theRequest.Form;
			string grantType = form.ContainsKey("grant_type") ? form["grant_type"] : null;
			JObject result = new JObject();
			if (grantType == "authorization_code" && form.ContainsKey("code")) {
				lock (_accessTokens) {
					if (!_codes.Remove(form["code"])) {
						return Response.Json(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Malformed auth code." });
					}
				}
				string refreshToken = "refresh-" + Guid.NewGuid().ToString("N");
				AddRefreshToken(refreshToken);
				result["refresh_token"] = refreshToken;
			} else if (grantType == "refresh_token" && form.ContainsKey("refresh_token")) {
				if (!IsRefreshToken(form["refresh_token"])) {
					return Response.Json(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Token has been expired or revoked." });
				}
			} else {
				return Response.Json(400, new JObject { ["error"] = "unsupported_grant_type" });
			}
			string accessToken = "access-" + Guid.NewGuid().ToString("N");
			lock (_accessTokens) {
				_accessTokens.Add(accessToken);
			}
			result["access_token"] = accessToken;
			result["token_type"] = "Bearer";
			result["expires_in"] = 3600;
			return Response.Json(200, result);
		}
	}
}
