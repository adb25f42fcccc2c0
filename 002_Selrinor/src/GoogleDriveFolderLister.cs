/*
 * Lists the children of one Google Drive folder through the v2 files endpoint, page by page, and
 * turns them into Item objects. GetGoogleDriveItems calls GetNextPage repeatedly; the pageToken
 * field carries the cursor from each reply to the next request. A failure on any page makes the
 * whole result null, with the error passed back by ref. Listing "root" also appends a synthetic
 * "appdata" directory. If a page fails, the field keeps the last cursor, so a later call on the
 * same instance resumes from that page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class GoogleDriveFolderLister
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string emailAddress;
        private string refreshToken;
        private string folderId;
        private string filenamePrefix;
        /// <summary>
        /// Null before the first page and after the last; otherwise it holds the previous reply's
        /// nextPageToken.
        /// </summary>
        private string pageToken;

        public GoogleDriveFolderLister(string theEmailAddress, string theRefreshToken, string theFolderId, string theFilenamePrefix) {
            this.emailAddress = theEmailAddress;
            this.refreshToken = theRefreshToken;
            this.folderId = theFolderId;
            this.filenamePrefix = theFilenamePrefix;
        }

        public List<Item> GetGoogleDriveItems(TargetConnectionDelegate theTCD, ref FError error) {
            log.Debug("get google drive items for folder ID " + this.folderId);
            List<Item> ret = new List<Item>();
            // A do-while is used so the first page is requested even though pageToken starts as
            // null.
            do {
                List<Item> moreItems = this.GetNextPage(theTCD, ref error);
                // GetNextPage has set error through the ref parameter; any items gathered from
                // earlier pages are discarded.
                if (moreItems == null) {
                    log.Debug("GetNextPage returned error: " + error.ToString());
                    ret = null;
                    break;
                }
                ret.AddRange(moreItems);
            } while (this.pageToken != null);
            // The "appdata" entry is added only after a fully successful listing of "root".
            if (ret != null && this.folderId.Equals("root")) {
                Item appdataItem = new Item();
                appdataItem.ItemId = "appdata";
                appdataItem.Name = "appdata";
                appdataItem.IsDirectory = true;
                ret.Add(appdataItem);
            }
            return ret;
        }

        private static string EscapeQueryValue(string theValue) {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled itself. For example, O'Brien becomes O\'Brien.
            return theValue.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private List<Item> GetNextPage(TargetConnectionDelegate theTCD, ref FError error) {
            if (this.folderId == null) {
                log.Debug("GetNextPage; folderId is null!");
                error = new FError(GoogleDrive.GetErrorDomain(), -1, "folderId is null!");
                return null;
            }
            string query = "maxResults=1000&q=";

            // With folder abc and prefix rep, this builds "explicitlyTrashed = false and 'abc' in
            // parents and title contains 'rep'", which is then percent-encoded as the q value.
            string theQuery = "explicitlyTrashed = false and '" + EscapeQueryValue(this.folderId) + "' in parents";
            if (this.filenamePrefix != null) {
                theQuery += " and title contains '" + EscapeQueryValue(this.filenamePrefix) + "'";
            }

            string enc = Uri.EscapeDataString(theQuery);
            query += enc;

            if (this.pageToken != null) {
                string enc2 = Uri.EscapeDataString(this.pageToken);
                query += "&pageToken=" + enc2;
            }
            GoogleDriveRequest request = new GoogleDriveRequest(this.emailAddress, "GET", "/drive/v2/files", query, this.refreshToken);
            using (MemoryStream responseBodyStream = new MemoryStream()) {
                // On failure Execute returns false and leaves error set; on success the response
                // body has been written into the stream.
                if (!request.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error)) {
                    return null;
                }
                JToken responseJSON = JToken.Parse(Encoding.UTF8.GetString(responseBodyStream.ToArray()));
                // Reset before reading the reply, so a reply without nextPageToken ends the
                // caller's loop.
                this.pageToken = null;
                if (responseJSON["nextPageToken"] != null) {
                    this.pageToken = responseJSON["nextPageToken"].Value<string>();
                }

                List<Item> ret = new List<Item>();
                foreach (JObject itemObj in responseJSON["items"]) {
                    Item item = new Item();
                    item.ItemId = itemObj["id"].Value<string>();
                    JToken parentsToken = itemObj["parents"];
                    // Only the first parent is recorded; any further parents are just logged as a
                    // warning.
                    item.ParentId = parentsToken[0]["id"].Value<string>();
                    if (parentsToken.Count() > 1) {
                        log.Warn("found multiple parents for item " + item.ItemId + " in folder " + this.folderId + ": " + parentsToken.ToString());
                    }
                    item.Name = itemObj["title"].Value<string>();
                    string kind = itemObj["kind"].Value<string>();
                    kind.Equals("drive#file");
                    // Folders are recognised by the Drive folder MIME type, and they get no size,
                    // date or checksum.
                    item.IsDirectory = itemObj["mimeType"].Value<string>().Equals("application/vnd.google-apps.folder");
                    if (item.IsDirectory == false) {
                        if (itemObj["fileSize"] != null) {
                            item.FileSize = itemObj["fileSize"].Value<ulong>();
                        }

                        // The date defaults to the current UTC time when modifiedDate is missing
                        // or cannot be parsed. Parse failures are logged, not returned as an
                        // error.
                        DateTime fileLastModified = DateTime.UtcNow;
                        if (itemObj["modifiedDate"] != null) {
                            FError dateError = null;
                            try {
                                if (!ISO8601Date.DateFromString(itemObj["modifiedDate"].Value<string>(), ref fileLastModified, ref dateError)) {
                                    log.Error(dateError.Description);
                                }
                            } catch (Exception ex) {
                                log.Debug("exception in GoogleDriveFolderLister.GetNextPage: " + ex.Message + "; " + ex.StackTrace);
                                log.Error("exception parsing GoogleDrive modifiedDate: " + ex.ToString());
                            }
                        }
                        item.UtcFileLastModified = fileLastModified;

                        if (itemObj["md5Checksum"] != null) {
                            // The checksum is stored with an "md5:" prefix, giving "md5:" followed
                            // by the value Drive reports.
                            item.Checksum = "md5:" + itemObj["md5Checksum"].Value<string>();
                        }
                    }
                    ret.Add(item);
                }
                return ret;
            }
        }
    }
}
