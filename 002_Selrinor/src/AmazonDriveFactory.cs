/*
 * A single shared AmazonDrive delegate that caches two things per refresh token: an access token
 * with its UTC expiry, and a map from path to folder id. Every read and write of both caches locks
 * the factory instance. The delegate methods store what they are told, and the Get methods read it
 * back or return null.
 */
using System;
namespace Selrinor {
    public class AmazonDriveFactory : AmazonDriveDelegate {
        /// <summary>
        /// Created eagerly; the private constructor leaves this as the only instance.
        /// </summary>
        private static AmazonDriveFactory sharedAmazonDriveFactory = new AmazonDriveFactory ();
        public static AmazonDriveFactory SharedFactory {
            get {
                return sharedAmazonDriveFactory;
            }
        }
        
        /// <summary>
        /// Refresh token to its latest access token and expiry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, ExpiringAccessToken> expiringAccessTokensByRefreshToken = new System.Collections.Generic.Dictionary<string, ExpiringAccessToken> ();
        /// <summary>
        /// Refresh token, then path, to folder id.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> folderIdDictionariesByRefreshToken = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> ();

        private AmazonDriveFactory () {
        }
        
        /// <summary>
        /// Makes a new AmazonDrive on every call; nothing about it is cached here.
        /// </summary>
        public AmazonDrive GetAmazonDrive (string theTargetUUID, string theRefreshToken) {
            return new AmazonDrive (theTargetUUID, theRefreshToken);
        }

        public string GetAmazonDriveAccessTokenForRefreshToken (string theRefreshToken) {
            string accessToken = null;
            lock (this) {
                if (this.expiringAccessTokensByRefreshToken.ContainsKey (theRefreshToken)) {
                    ExpiringAccessToken eat = this.expiringAccessTokensByRefreshToken [theRefreshToken];
                    // Expired entries are dropped as they are read. With expiry 10:00 and now
                    // 10:01, CompareTo is negative, so the entry is removed and null is returned.
                    // At exactly 10:00 the token is still returned.
                    if (eat.ExpirationDateUtc.CompareTo (DateTime.UtcNow) < 0) {
                        this.expiringAccessTokensByRefreshToken.Remove (theRefreshToken);
                    } else {
                        accessToken = eat.AccessToken;
                    }
                }
            }
            return accessToken;
        }
        
        /// <summary>
        /// A null access token clears the cached entry; otherwise the entry is replaced, so the
        /// latest report wins. Like the folder-id methods, this map is used under the lock.
        /// </summary>
        public void AmazonDriveDidChangeAccessTokenForRefreshToken (string theAccessToken, string theRefreshToken, DateTime theExpirationDateUtc) {
            lock (this) {
                if (theAccessToken == null) {
                    if (this.expiringAccessTokensByRefreshToken.ContainsKey (theRefreshToken)) {
                        this.expiringAccessTokensByRefreshToken.Remove (theRefreshToken);
                    }
                } else {
                    ExpiringAccessToken eat = new ExpiringAccessToken (theAccessToken, theExpirationDateUtc);
                    // The indexer replaces any earlier entry for this refresh token.
                    this.expiringAccessTokensByRefreshToken [theRefreshToken] = eat;
                }
            }
        }

        public void AmazonDriveDidFindFolderIdForPath (string theFolderId, string thePath, string theRefreshToken) {
            // Both folder-id methods lock the factory instance, so they serialize with each other
            // and with the token methods.
            lock (this) {
                System.Collections.Generic.Dictionary<string, string> dict = null;
                if (this.folderIdDictionariesByRefreshToken.ContainsKey (theRefreshToken)) {
                    dict = this.folderIdDictionariesByRefreshToken [theRefreshToken];
                } else {
                    // The per-token map is created on first use.
                    dict = this.NewDefaultPathsDictionary ();
                    this.folderIdDictionariesByRefreshToken.Add (theRefreshToken, dict);
                }
                // A later report for the same path overwrites the earlier folder id.
                dict [thePath] = theFolderId;
            }
        }

        public String GetAmazonDriveFolderIdForPath (string thePath, string theRefreshToken) {
            string folderId = null;
            lock (this) {
                System.Collections.Generic.Dictionary<string, string> dict = null;
                if (this.folderIdDictionariesByRefreshToken.ContainsKey (theRefreshToken)) {
                    dict = this.folderIdDictionariesByRefreshToken [theRefreshToken];
                    if (dict.ContainsKey (thePath)) {
                        folderId = dict [thePath];
                    }
                } else {
                    // Looking up an unknown refresh token still registers an empty map for it,
                    // although null is returned.
                    dict = this.NewDefaultPathsDictionary ();
                    this.folderIdDictionariesByRefreshToken.Add (theRefreshToken, dict);
                }
            }

            return folderId;
        }

        /// <summary>
        /// Returns an empty map; no paths are filled in ahead of time.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> NewDefaultPathsDictionary () {
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string> ();
            return dict;
        }
    }
}
