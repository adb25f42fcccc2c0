namespace Selrinor {
    /// <summary>
    /// Bridges the Google Drive file system to the app, which holds the token logic.
    /// </summary>
    public interface GoogleDriveDelegate {
        /// <summary>
        /// Once configured, the GoogleDriveItemFS can be asked for an accessToken using its stored refreshToken.
        /// </summary>
        /// <returns>valid accesToken, or null if one couldn't be obtained (as a guard against errors)</returns>
        string GetGoogleDriveAccessTokenForRefreshToken(string theRefreshToken);

        /// <summary>
        /// This method is called when the first accessToken is requested.
        /// We make the request here because the app can remove the GoogleDriveItemFS from its
        /// accessTokenDelegate dictionary in response.
        /// </summary>    
        void GoogleDriveDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken);
    }
}
