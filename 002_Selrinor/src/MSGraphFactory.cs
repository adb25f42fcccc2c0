/*
 * Process-wide store, reached through SharedMSGraphFactory, that holds the access token and the
 * path-to-folder-id map for each refresh token. Every public method locks the instance before
 * touching either dictionary, so one instance can be shared across threads. A refresh token's
 * folder-id map is created on its first use and starts with an entry for "/".
 */
using System.Collections.Generic;

namespace Selrinor
{
	public class MSGraphFactory:MSGraphDelegate {
		private static MSGraphFactory sharedMSGraphFactory = new MSGraphFactory();
		public static MSGraphFactory SharedMSGraphFactory {
			get {
				return sharedMSGraphFactory;
			}
		}

		private Dictionary<string, string> accessTokensByRefreshToken = new Dictionary<string, string>();
		private Dictionary<string, Dictionary<string,string>> folderIdDictionariesByRefreshToken = new Dictionary<string,Dictionary<string,string>>();
		
		private MSGraphFactory () {
		}

		/// <summary>
		/// The access token maps are read and written under the same lock that guards the folder id
		/// maps.
		/// </summary>
		public string GetMSGraphAccessTokenForRefreshToken(string theRefreshToken) {
			lock (this) {
				if (accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
					return accessTokensByRefreshToken[theRefreshToken];
				}
				return null;
			}
		}
		/// <summary>
		/// A null access token removes the stored entry, so the next lookup returns null.
		/// </summary>
		public void MSGraphDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken) {
			lock (this) {
				if (theAccessToken == null) {
					if (accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
						accessTokensByRefreshToken.Remove (theRefreshToken);
					}
				} else {
					accessTokensByRefreshToken[theRefreshToken] = theAccessToken;
				}
			}
		}

		public void MSGraphDidFindFolderIdForPath(string theFolderId, string thePath, string theRefreshToken) {
			lock (this) {
				Dictionary<string, string> folderIdDictionary = null;
				if (folderIdDictionariesByRefreshToken.ContainsKey(theRefreshToken)) {
					folderIdDictionary = folderIdDictionariesByRefreshToken[theRefreshToken];
				} else {
					folderIdDictionary = NewDefaultPathsDictionary();
					folderIdDictionariesByRefreshToken.Add(theRefreshToken, folderIdDictionary);
				}
				folderIdDictionary[thePath] = theFolderId;
			}	
		}
		/// <summary>
		/// Returns null for any path not yet recorded, but still creates the token's map on a miss,
		/// so a later MSGraphDidFindFolderIdForPath adds to that map.
		/// </summary>
		public string GetMSGraphFolderIdForPath(string thePath, string theRefreshToken) {
			string ret = null;
			lock (this) {
				Dictionary<string, string> folderIdDictionary = null;
				if (folderIdDictionariesByRefreshToken.ContainsKey(theRefreshToken)) {
					folderIdDictionary = folderIdDictionariesByRefreshToken[theRefreshToken];
					if (folderIdDictionary.ContainsKey(thePath)) {
						ret = folderIdDictionary[thePath];
					}
				} else {
					folderIdDictionary = NewDefaultPathsDictionary();
					folderIdDictionariesByRefreshToken.Add(theRefreshToken, folderIdDictionary);
				}
			}
			return ret;
		}

		/// <summary>
		/// Each new map starts with "/" mapped to "me/skydrive", so the root resolves without a
		/// lookup.
		/// </summary>
		private Dictionary<string, string> NewDefaultPathsDictionary() {
			Dictionary<string, string> d = new Dictionary<string, string> ();
			d ["/"] = "me/skydrive";
			return d;
		}
	}
}
