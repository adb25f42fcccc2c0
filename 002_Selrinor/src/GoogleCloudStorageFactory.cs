/*
 * Caches, per refresh token, the current access token and a map from path to folder id, in a
 * single shared instance. Every read and write takes a lock on that instance, so callers on
 * different threads see consistent maps. Looking up a folder id for an unknown refresh token
 * returns null and also registers an empty map for it.
 */
using System;
using System.Collections.Generic;

namespace Selrinor {
    public class GoogleCloudStorageFactory {
        public static GoogleCloudStorageFactory SharedGoogleCloudStorageFactory {
            get {
                return sharedGoogleCloudStorageFactory;
            }
        }

        /// <summary>
        /// Maps a refresh token to the last access token reported for it; an entry is missing when
        /// no token is cached or the token was cleared.
        /// </summary>
        private Dictionary<String, String> accessTokensByRefreshToken = new Dictionary<string, string>();
        /// <summary>
        /// One inner map per refresh token, keyed by path; inner maps are created lazily and are
        /// never removed.
        /// </summary>
        private Dictionary<String, Dictionary<String, String>> folderIdDictionariesByRefreshToken = new Dictionary<string, Dictionary<string, string>>();

        private GoogleCloudStorageFactory() {
        }

        /// <summary>
        /// Returns null when no access token is cached for this refresh token. This and the setter
        /// below take the lock, like the folder-id methods.
        /// </summary>
        public String GetGoogleCloudStorageAccessTokenForRefreshToken(String theRefreshToken) {
            lock (this) {
                if (accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
                    return accessTokensByRefreshToken[theRefreshToken];
                }
                return null;
            }
        }
        /// <summary>
        /// Passing a null access token removes the cached entry instead of storing null, so the
        /// getter then returns null.
        /// </summary>
        public void GoogleCloudStorageDidChangeAccessTokenForRefreshToken(String theAccessToken, String theRefreshToken) {
            lock (this) {
                if (theAccessToken == null) {
                    if (accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
                        accessTokensByRefreshToken.Remove(theRefreshToken);
                    }
                } else {
                    accessTokensByRefreshToken[theRefreshToken] = theAccessToken;
                }
            }
        }

        public void GoogleCloudStorageDidFindFolderIdForPath(String theFolderId, String thePath, String theRefreshToken) {
            lock (this) {
                Dictionary<String, String> dict = null;
                if (folderIdDictionariesByRefreshToken.ContainsKey(theRefreshToken)) {
                    dict = folderIdDictionariesByRefreshToken[theRefreshToken];
                } else {
                    dict = NewDefaultPathsDictionary();
                    folderIdDictionariesByRefreshToken.Add(theRefreshToken, dict);
                }
                dict[thePath] = theFolderId;
            }
        }
        /// <summary>
        /// Even on a miss, an unseen refresh token gets an empty map added, so the next Did-Find
        /// call reuses that map instead of creating one.
        /// </summary>
        public String GetGoogleCloudStorageFolderIdForPath(String thePath, String theRefreshToken) {
            String ret = null;
            lock (this) {
                Dictionary<String, String> dict = null;
                if (folderIdDictionariesByRefreshToken.ContainsKey(theRefreshToken)) {
                    dict = folderIdDictionariesByRefreshToken[theRefreshToken];
                    if (dict.ContainsKey(thePath)) {
                        ret = dict[thePath];
                    }
                } else {
                    dict = NewDefaultPathsDictionary();
                    folderIdDictionariesByRefreshToken.Add(theRefreshToken, dict);
                }
            }
            return ret;
        }
        private Dictionary<String, String> NewDefaultPathsDictionary() {
            return new Dictionary<string, string>();
        }

        private static GoogleCloudStorageFactory sharedGoogleCloudStorageFactory = new GoogleCloudStorageFactory();
    }
}
