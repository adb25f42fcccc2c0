/*
 * Lists one level of a Google Cloud Storage bucket for a path of the form
 * /<project>/<bucket>/<prefix>, paging through the JSON object listing with a slash delimiter.
 * GetItemsByName splits the path once, then calls GetNextPage until the service stops returning a
 * page token. Each page turns common prefixes into directory items and objects into file items
 * with time, size and MD5 checksum. Paging state lives in fields and is never reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class GCSLister
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
		
		private String emailAddress;
		private String refreshToken;
		private String path;
		private string projectNumber;
		private string bucketName;
		private string pathPrefix;
		
		private string gcsRequestPath;
		
		/// <summary>
		/// Starts true so the loop in GetItemsByName fetches at least one page; GetNextPage updates
		/// it from nextPageToken.
		/// </summary>
		private bool isTruncated;
		/// <summary>
		/// Null until the first page arrives; after that it holds the token the service returned,
		/// which is sent back to fetch the following page.
		/// </summary>
		private string pageToken;
		
		public GCSLister(string theEmailAddress, string theRefreshToken, string thePath) {
			this.emailAddress = theEmailAddress;
			this.refreshToken = theRefreshToken;
			this.path = thePath;
			this.isTruncated = true;
		}
	
		public Dictionary<string, Item> GetItemsByName(TargetConnectionDelegate theTCD, ref FError error) {
			// Fills projectNumber, bucketName and pathPrefix; pathPrefix always begins with '/',
			// e.g. /123/bkt/docs/ gives bucket bkt and prefix /docs/.
			if (!GoogleCloudStorage.SplitPath(path, ref projectNumber, ref bucketName, ref pathPrefix, ref error)) {
				return null;
			}
			
			gcsRequestPath = "/storage/v1/b/" + bucketName + "/o";
			Dictionary<string, Item> ret = new Dictionary<string, Item>();
			while (isTruncated) {
				List<Item> result = GetNextPage(theTCD, ref error);
				if (result == null) {
					// A failed page discards everything collected so far, and the method returns
					// null with error set by the request.
					ret = null;
					break;
				}
				foreach (Item item in result) {
					// Add throws ArgumentException if a name repeats across pages or a prefix and
					// an object share a name.
					ret.Add(item.Name, item);
				}
			}
			return ret;
		}
	
		private List<Item> GetNextPage(TargetConnectionDelegate theTCD, ref FError error) {
			// Drops the leading slash: /docs/ becomes docs/, and the bucket root / becomes empty,
			// in which case no prefix parameter is sent.
			string thePrefix = pathPrefix.Substring(1);
			StringBuilder qsBuilder = new StringBuilder();
			if (thePrefix.Length > 0) {
				qsBuilder.Append("prefix=" + Uri.EscapeUriString(thePrefix));
			}
			
			// The slash delimiter makes the service return deeper names as common prefixes instead
			// of individual objects, giving exactly one directory level.
			qsBuilder.Append("&delimiter=");
			qsBuilder.Append(Uri.EscapeUriString("/"));
			if (pageToken != null) {
				qsBuilder.Append("&pageToken=");
				qsBuilder.Append(Uri.EscapeUriString(pageToken));
			}
			
			qsBuilder.Append("&maxResults=2000");
			GCSRequest gcs = new GCSRequest(emailAddress, "GET", "/storage/v1/b/" + Uri.EscapeDataString(bucketName) + "/o", qsBuilder.ToString(), refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!gcs.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error)) {
					return null;
				}
				
				JToken tree = JToken.Parse(Encoding.UTF8.GetString(responseBodyStream.ToArray()));
				
				List<Item> items = new List<Item>();
				// Each prefix such as docs/sub/ becomes a directory named sub after the trailing
				// slash is removed.
				JToken prefixes = tree["prefixes"];
				if (prefixes != null) {
					foreach (string thePrefix2 in prefixes.Values<string>()) {
						string thePath = Strings.GetStringByDeletingTrailingSlash(thePrefix2);
						Item item = new Item();
						item.IsDirectory = true;
						item.Name = Strings.GetLastPathComponent(thePath);
						items.Add(item);
					}
				}
				if (tree.Value<JToken>("items") != null) {
					foreach (JToken objectItem in tree["items"]) {
						Item item = new Item();
						item.Name = Strings.GetLastPathComponent(objectItem["name"].Value<string>());
						item.IsDirectory = false;
						
						// If updated cannot be read, the item keeps this minimum time. Size and
						// checksum failures likewise leave those fields unset, and the item is
						// still listed.
						DateTime dt = DateTime.MinValue.ToUniversalTime();
						try {
							dt = objectItem["updated"].Value<DateTime>();
						} catch (Exception ex) {
							log.Debug("exception in GCSLister.GetNextPage: " + ex.Message + "; " + ex.StackTrace);
							try {
								log.Error("failed to parse Google updated time '" + objectItem["updated"].Value<string>() + "': " + ex);
							} catch (Exception ex2) {
								log.Error("failed to read 'updated' value: " + ex2);
							}
						}
						item.UtcFileLastModified = dt;
						
						try {
							item.FileSize = objectItem.Value<ulong>("size");
						} catch (Exception ex) {
							log.Error("failed to parse Google item's size: " + ex.Message);
						}
						
						try {
							// md5Hash arrives as base64; it is converted to hex and tagged md5:,
							// the same hex form GoogleCloudStorage checks after uploads.
							string hex = Strings.HexStringWithBytes(Convert.FromBase64String(objectItem.Value<string>("md5Hash")));
							item.Checksum = "md5:" + hex;
						} catch (Exception ex) {
							log.Debug("exception parsing Google item's md5Hash: " + ex.ToString());
							log.Error("failed to parse Google item's md5Hash: " + ex.Message);
						}
						items.Add(item);
					}
				}
				pageToken = tree.Value<string>("nextPageToken");
				// A missing or empty nextPageToken ends the paging loop in GetItemsByName.
				isTruncated = pageToken != null && pageToken.Length > 0;
				return items;
			} // end using MemoryStream 
		}
	}
}
