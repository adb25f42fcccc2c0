namespace Selrinor {
    /// <summary>
    /// Bridges the Microsoft Graph file system to the app, which holds the token logic.
    /// </summary>
    public interface MSGraphDelegate {
        /// <summary>
        /// Once configured, the MSGraphItemFS can be asked for an accessToken using its stored refreshToken.
        /// </summary>
        /// <returns>valid accesToken, or null if one couldn't be obtained (as a guard against errors)</returns>
        string GetMSGraphAccessTokenForRefreshToken(string theRefreshToken);

        /// <summary>
        /// This method is called when the first accessToken is requested.
        /// We make the request here because the app can remove the MSGraphItemFS from its
        /// accessTokenDelegate dictionary in response.
        /// </summary>    
        void MSGraphDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken);
    }
}
