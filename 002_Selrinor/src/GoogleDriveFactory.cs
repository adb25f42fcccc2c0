/*
 * Caches Google Drive access tokens keyed by refresh token in one process-wide instance that
 * implements GoogleDriveDelegate. Lookups return null for an unknown refresh token. Change
 * notifications store or overwrite a token, and a null access token drops the entry.
 */
using System.Collections.Generic;

namespace Selrinor
{
    public class GoogleDriveFactory : GoogleDriveDelegate
    {
        private Dictionary<string, string> accessTokensByRefreshToken = new Dictionary<string, string>();
        private Dictionary<string, Dictionary<string, string>> folderIdDictionariesByRefreshToken = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Created once by the static initializer; the private constructor below stops any other
        /// instance being made.
        /// </summary>
        private static GoogleDriveFactory sharedGoogleDriveFactory = new GoogleDriveFactory();
        public static GoogleDriveFactory SharedGoogleDriveFactory {
            get {
                return sharedGoogleDriveFactory;
            }
        }

        private GoogleDriveFactory() {
        }

        public string GetGoogleDriveAccessTokenForRefreshToken(string theRefreshToken) {
            string accessToken = null;
            if (accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
                accessToken = accessTokensByRefreshToken[theRefreshToken];
            }
            return accessToken;
        }

        public void GoogleDriveDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken) {
            // A null access token clears the cached entry, so the next lookup returns null.
            if (theAccessToken == null) {
                // Remove any old ones for this refresh token
                if (accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
                    accessTokensByRefreshToken.Remove(theRefreshToken);
                }
            } else {
                accessTokensByRefreshToken[theRefreshToken] = theAccessToken;
            }
        }
    }
}
