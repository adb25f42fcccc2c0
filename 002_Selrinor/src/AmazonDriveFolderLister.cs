/*
 * Builds a name-keyed map of one Amazon Drive folder's children by paging through the node's
 * children endpoint. GetItemsByName clears the shared nextToken field and then calls GetNextPage
 * in a loop. Each page call reads nextToken to build its query and overwrites it from the reply,
 * so the loop ends once a reply carries no token. Pages are fetched through AmazonDriveRequest,
 * which handles access tokens and retries, and each JSON node becomes an Item. A failed page other
 * than the expired-token case returns null with error set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Lists the available (not trashed) children of one folder node, following nextToken page by
    /// page. When the service says the token expired (-37) the listing starts again.
    /// </summary>
    public class AmazonDriveFolderLister {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Sent as the limit parameter of every page request, so one page asks for at most 200
        /// children.
        /// </summary>
        private const int PAGE_SIZE = 200;
        private const int MAX_RESTARTS = 5;

        private string refreshToken;
        private Uri metadataUri;
        private string directoryPath;
        private string directoryId;
        private string nextToken;

        public AmazonDriveFolderLister(string theRefreshToken, Uri theMetadataUri, string theDirectoryPath, string theDirectoryId) {
            refreshToken = theRefreshToken;
            metadataUri = theMetadataUri;
            directoryPath = theDirectoryPath;
            directoryId = theDirectoryId;
        }

        /// <summary>
        /// Items are keyed by Name, so a name seen again on a later page replaces the earlier item.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(TargetConnectionDelegate theTCD, ref FError error) {
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            // Cleared so the first request carries no startToken, even when this lister was used
            // before.
            nextToken = null;
            int restarts = 0;
            do {
                List<Item> items = GetNextPage(theTCD, ref error);
                if (items == null) {
                    // AmazonDriveErrorResult gives "Next token is expired" code -37.
                    if (error.IsErrorWithDomainAndCode(AmazonDrive.GetErrorDomain(), -37) && restarts < MAX_RESTARTS) {
                        log.Info("next token expired listing " + directoryPath + "; starting over");
                        restarts++;
                        ret.Clear();
                        nextToken = null;
                        continue;
                    }
                    return null;
                }
                foreach (Item item in items) {
                    ret[item.Name] = item;
                }
            } while (nextToken != null);
            return ret;
        }

        private List<Item> GetNextPage(TargetConnectionDelegate theTCD, ref FError error) {
            // With no token yet the query is "filters=status%3AAVAILABLE&limit=200"; later pages
            // append the escaped startToken.
            string query = "filters=" + Uri.EscapeDataString("status:AVAILABLE") + "&limit=" + PAGE_SIZE;
            if (nextToken != null) {
                query += "&startToken=" + Uri.EscapeDataString(nextToken);
            }
            // The path is appended to the text of metadataUri, so that URI must end in '/'.
            Uri url = new Uri(metadataUri.ToString() + "nodes/" + Uri.EscapeDataString(directoryId) + "/children?" + query);
            AmazonDriveRequest request = new AmazonDriveRequest("GET", url, refreshToken);
            using (MemoryStream responseStream = new MemoryStream()) {
                if (!request.Execute(null, 0, 0, responseStream, null, theTCD, ref error)) {
                    return null;
                }
                try {
                    JToken json = JToken.Parse(Encoding.UTF8.GetString(responseStream.ToArray()));
                    // A reply without nextToken leaves null here, which ends the caller's loop
                    // after this page.
                    nextToken = json.Value<string>("nextToken");
                    List<Item> items = new List<Item>();
                    // A reply with no data array makes this loop throw, and the catch below turns
                    // that into error -1.
                    foreach (JToken node in json["data"]) {
                        Item item = new Item();
                        item.ItemId = node.Value<string>("id");
                        item.ParentId = directoryId;
                        item.Name = node.Value<string>("name");
                        item.IsDirectory = "FOLDER".Equals(node.Value<string>("kind"));
                        // Folders keep Item's default size, checksum and modification date; only
                        // files read contentProperties and modifiedDate.
                        if (!item.IsDirectory) {
                            JToken contentProperties = node["contentProperties"];
                            if (contentProperties != null) {
                                item.FileSize = contentProperties.Value<ulong>("size");
                                if (contentProperties["md5"] != null) {
                                    item.Checksum = "md5:" + contentProperties.Value<string>("md5");
                                }
                            }
                            // Json.NET reads the ISO 8601 date as a DateTime already.
                            item.UtcFileLastModified = node["modifiedDate"] != null ? ((DateTime)node["modifiedDate"]).ToUniversalTime() : DateTime.UtcNow;
                        }
                        items.Add(item);
                    }
                    return items;
                } catch (Exception e) {
                    // Code -1 is not -37, so GetItemsByName gives up on a parse failure instead of
                    // restarting.
                    error = new FError(AmazonDrive.GetErrorDomain(), -1, "error parsing children of " + directoryPath + ": " + e.Message);
                    return null;
                }
            }
        }
    }
}
