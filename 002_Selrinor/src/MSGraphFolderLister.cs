/*
 * Lists one drive folder by path, following paging links until the server sends none.
 * GetItemsByName sets the first request path and loops; each GetNextPage call fetches one page,
 * stores the next link, trimmed to a relative path, in requestURI, and turns the page's value
 * array into Item objects. Because the paging state lives in fields, pages must be fetched in
 * order through the same instance. A missing folder (error -2) gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Selrinor
{
	public class MSGraphFolderLister {
		private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
		private const string BASE_URI = "https://graph.microsoft.com/v1.0";
		private string refreshToken;
		private bool isSharePoint;
		private string folderPath;
		/// <summary>
		/// Path after BASE_URI of the next page to fetch; null or empty ends the loop in
		/// GetItemsByName.
		/// </summary>
		private string requestURI;
		/// <summary>
		/// Only numbers the pages in the debug log.
		/// </summary>
		private int pageCounter = 0;

        public MSGraphFolderLister(string theRefreshToken, bool theIsSharePoint, string theFolderPath) {
			this.refreshToken = theRefreshToken;
			this.isSharePoint = theIsSharePoint;
			this.folderPath = theFolderPath;
		}

		public Dictionary<string, Item> GetItemsByName(TargetConnectionDelegate theTCD, ref FError error) {
			Dictionary<string, Item> items = new Dictionary<string,Item>();
			// Non-root folders ask for up to 1000 children per page; the root request has no top
			// parameter.
			requestURI = (isSharePoint ? "" : "/me") + "/drive/root:" + folderPath + ":/children?top=1000";
			if (folderPath.Equals("/")) {
				requestURI = (isSharePoint ? "" : "/me") + "/drive/root/children";
			}
			do {
				List<Item> someItems = GetNextPage(theTCD, ref error);
				// A failed page drops everything gathered so far and returns null, with error set.
				if (someItems == null) {
					items = null;
					break;
				}
				foreach (Item someItem in someItems) {
					// A name already seen on this or an earlier page keeps its first Item; later
					// ones are logged and dropped.
					if (items.ContainsKey(someItem.Name)) {
						log.Warn("found duplicate item '" + someItem.Name + "' in " + folderPath);
					} else {
						items.Add (someItem.Name, someItem);
					}
				}
			} while (requestURI != null && requestURI.Length != 0);
			return items;
		}

		private List<Item> GetNextPage(TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("getting page " + pageCounter++ + " of children of MSGraphFolder " + folderPath);
			MSGraphRequest request = new MSGraphRequest("GET", BASE_URI, requestURI, null, refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				FError myError = null;
				if (!request.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref myError)) {
					// -2 is what MSGraphErrorResult gives a 404 JSON reply; clearing requestURI
					// stops the paging.
					if (myError.Code == -2) {
						// Folder missing; not an error; just return no items.
						requestURI = null;
						return new List<Item>();
					}
					error = myError;
					return null;
				}
				byte[] responseBodyData = responseBodyStream.ToArray();
				string responseBodyString = Encoding.UTF8.GetString(responseBodyData);
				JToken responseBody = JToken.Parse(responseBodyString);
				// Cleared first so a page without @odata.nextLink ends the loop.
				requestURI = null;
				try {
					if (responseBody["@odata.nextLink"] != null) {
						requestURI = (string)responseBody["@odata.nextLink"];
						log.Debug("odata.nextLink=" + requestURI.Split('?')[0]);
						if (!requestURI.StartsWith(BASE_URI)) {
							error = new FError(MSGraph.GetErrorDomain(), -1, "unexpected nextLink: " + requestURI);
						}
						// Example: BASE_URI +
						// "/me/drive/items/x/children?$skiptoken=a&access_token=b" becomes
						// "/me/drive/items/x/children?$skiptoken=a" once the base is cut, the
						// string unescaped and the access_token argument removed.
						requestURI = requestURI.Substring(BASE_URI.Length);
						requestURI = Uri.UnescapeDataString(requestURI);
						int qindex = requestURI.IndexOf("?");
						// Note: nextLink contains an access_token parameter, which we don't need.
						if (qindex >= 0) {
							string query = requestURI.Substring(qindex + 1);
							StringBuilder qsb = new StringBuilder();
							string[] args = query.Split('&');
							for (int i = 0; i < args.Length; i++) {
								string arg = args[i];
								if (!arg.StartsWith("access_token=")) {
									if (qsb.Length > 0) {
										qsb.Append("&");	
									}
									qsb.Append(arg);
								}
							}
							requestURI = requestURI.Substring(0, qindex) + "?" + qsb.ToString();
						}
					}
				} catch (Exception e) {
					// Errors while reading the link are only logged; this page's items are still
					// returned.
					log.Debug("exception in MSGraphFolderLister.GetNextPage: " + e.Message + "; " + e.StackTrace);
                    log.Debug("no next page: " + e.Message);
				}
				List<Item> items = new List<Item>();
				// Each element of value is read as an object with a name; a folder facet marks a
				// directory, and directories get no size, date or checksum.
				foreach (JObject item in responseBody["value"]) {
					string name = item ["name"].Value<string>();
					bool isDir = item ["folder"] != null;
					Item fsitem = new Item();
					fsitem.Name = name;
					fsitem.IsDirectory = isDir;
					if (!isDir) {
						// Size, date and hash are each read separately: a missing or unreadable
						// field is logged and leaves that Item property unset.
						try {
							ulong size = (ulong)item ["size"];
							fsitem.FileSize = size;
						} catch (Exception e) {
							log.Error("failed to read size value for item " + fsitem.Name + ": " + e.Message);
						}
						try {
							DateTime lastModified = (DateTime)item ["lastModifiedDateTime"];
							fsitem.UtcFileLastModified = lastModified;
						} catch (Exception e) {
							log.Error("failed to read lastModifiedDateTime value for item " + fsitem.Name + ": " + e.Message);
						}					
						// Hash: Microsoft says:
						// For OneDrive personal and OneDrive for Business, please use hashes.sha1Hash; For SharePoint document Libraries, please use hashes.quickXorHash.
						try {
							// SHA-1 is preferred and quickXorHash is the fallback, in the same
							// order and with the same prefixes as the upload check in MSGraph.
							string sha1 = item ["file"]["hashes"]["sha1Hash"].Value<string>();
							fsitem.Checksum = "sha1:" + sha1;
						} catch (Exception e) {
							try {
								string quickXorHash = item ["file"]["hashes"]["quickXorHash"].Value<string>();
								fsitem.Checksum = "quickXorHash:" + quickXorHash;
							} catch (Exception e2) {
								log.Error("failed to read hash value for item " + fsitem.Name + ": " + e2.Message);
							}
						}
					}
					items.Add (fsitem);
				}
				return items;
			}
		}
	}
}
