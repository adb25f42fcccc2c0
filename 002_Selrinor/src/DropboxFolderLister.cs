/*
 * Lists the immediate (non-recursive) contents of one Dropbox folder page by page and returns them
 * keyed by name. GetItemsByName keeps calling GetNextPage. GetNextPage posts the folder path to
 * list_folder for the first page and the saved cursor to list_folder/continue for each later page.
 * The cursor field is the state the two methods share: GetNextPage sets it from each response, and
 * GetItemsByName stops once it is null. Each call goes through DropboxRequest with the access
 * token and the connection delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class DropboxFolderLister {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private string accessToken;
        private string folderPath;
        private TargetConnectionDelegate targetConnectionDelegate;
        /// <summary>
        /// Continuation token from the last parsed page: null before the first page and after a
        /// page whose has_more is false. It persists across calls, so a listing that stops on an
        /// error resumes from it on the next call.
        /// </summary>
        private string cursor;

        public DropboxFolderLister(string theAccessToken, string theFolderPath, TargetConnectionDelegate theTCD) {
            accessToken = theAccessToken;
            // The root "/" is sent as an empty path; a null path throws here.
            if (theFolderPath.Equals("/")) {
                folderPath = "";
            } else {
                folderPath = theFolderPath;
            }
            targetConnectionDelegate = theTCD;
        }

        /// <summary>
        /// Returns null, with error set, if any page fails, and items from earlier pages are
        /// discarded. A first page that fails with not-found (-2) gives an empty dictionary.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(ref FError error) {
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            do {
                log.Debug("getting page of Dropbox folder contents of " + folderPath + ": " + ret.Count);
                List<Item> nextItems = GetNextPage(ref error);
                if (nextItems == null) {
                    ret = null;
                    break;
                }
                foreach (Item item in nextItems) {
                    if (item.Name == null) {
                        log.Warn("null item name!");
                        continue;
                    }
                    // Dictionary.Add throws ArgumentException if two entries share a name.
                    ret.Add(item.Name, item);
                }
            } while (cursor != null);

            return ret;
        }
        
        /// <summary>
        /// Returns one page's items, an empty list on Dropbox error -2, or null with error set for
        /// any other request failure or a response that cannot be parsed.
        /// </summary>
        private List<Item> GetNextPage(ref FError error) {
            Dictionary<string, object> requestd = new Dictionary<string, object>();
            string url = null;
            if (cursor == null) {
                url = "https://api.dropboxapi.com/2/files/list_folder";
                requestd.Add("path", folderPath);
                requestd.Add("recursive", false);
                requestd.Add("include_media_info", false);
                requestd.Add("include_deleted", false);
                requestd.Add("include_has_explicit_shared_members", false);
            } else {
                url = "https://api.dropboxapi.com/2/files/list_folder/continue";
                requestd.Add("cursor", cursor);
            }
            DropboxRequest dreq = new DropboxRequest("POST", new Uri(url), accessToken);
            string requestJSON = JsonConvert.SerializeObject(requestd);
            byte[] requestData = UTF8Encoding.UTF8.GetBytes(requestJSON);
            dreq.SetRequestHeader("Content-Type", "application/json");
            
            List<Item> items = null;
            using (MemoryStream requestBIS = new MemoryStream(requestData)) {
                using (MemoryStream responseBOS = new MemoryStream()) {
                    FError e = null;
                    if (!dreq.Execute(requestBIS, 0, requestBIS.Length, responseBOS, null, targetConnectionDelegate, ref e)) {
                        if (e.IsErrorWithDomainAndCode(Dropbox.GetErrorDomain(), -2)) {
                            items = new List<Item>();
                            return items;
                        }
                        error = e;
                        return null;
                    }
                    try {
                        JToken respd = JToken.Parse(Encoding.UTF8.GetString(responseBOS.ToArray()));
                        // Cleared first, so the cursor stays null when has_more is not true and
                        // also when has_more cannot be read.
                        cursor = null;
                        bool more = respd["has_more"].Value<bool>();
                        if (more) {
                            cursor = respd["cursor"].Value<string>();
                        }
                        items = new List<Item>();
                        foreach (JToken entryd in respd["entries"].Values<JToken>()) {
                            Item item = new Item();
                            item.Name = Strings.GetLastPathComponent(entryd["path_display"].Value<string>());
                            // Any tag other than "folder" is treated as a file, which must carry
                            // size and client_modified or the whole page fails in the outer catch.
                            item.IsDirectory = entryd[".tag"].Value<string>().Equals("folder");
                            if (!item.IsDirectory) {
                                item.FileSize = entryd["size"].Value<UInt64>();
                                item.UtcFileLastModified = entryd["client_modified"].Value<DateTime>();
                                try {
                                    // A missing or unreadable content_hash only logs and leaves
                                    // Checksum unset; it does not fail the page.
                                    item.Checksum = "dropbox:" + entryd["content_hash"].Value<string>();
                                } catch (Exception e3) {
                                    log.Debug("exception attempting to read content_sha1 value of " + item.Name + ": " + e3.Message);
                                }
                            }
                            items.Add(item);
                        }
                    } catch (Exception e2) {
                        log.Debug("exception in Dropbox.GetItemsByName: " + e2.Message + "; " + e2.StackTrace);
                        error = new FError(Dropbox.GetErrorDomain(), -1, "failed to parse response JSON: " + e2.Message);
                        return null;
                    }
                }
            }
            return items;
        }
    }
}
