/*
 * Implements the ItemFS operations against the Amazon Drive REST API, addressing every file and
 * folder by node id rather than by path. Each operation that talks to the drive first calls SetUp.
 * SetUp resolves the metadata URI, content URI and root folder id once, from a per-target cache
 * file or else from the service, and stores them in fields that later calls reuse. Requests are
 * built as AmazonDriveRequest objects carrying the refresh token and are executed into
 * MemoryStreams. JSON responses are parsed with Newtonsoft. Failures come back through the ref
 * FError, and several operations inspect its domain, code and UserInfo so that duplicate names,
 * already-moved items and already-trashed items count as success.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class AmazonDrive : ItemFS
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keys the on-disk endpoint cache; it is passed to AmazonDriveEndpoint.GetEndpoint as the
        /// cache UUID and is not sent to the service.
        /// </summary>
        private string targetUUID;
        /// <summary>
        /// Handed to every AmazonDriveRequest built here and to the shared factory's folder-id
        /// notification.
        /// </summary>
        private string refreshToken;
        /// <summary>
        /// These three fields are assigned only by SetUp and stay null until the first successful
        /// SetUp, so any method that builds a URL from them must call SetUp first.
        /// </summary>
        private Uri metadataUri;
        private Uri contentUri;
        private string rootFolderId;
        /// <summary>
        /// Becomes true only after all three endpoint fields are assigned. Once it is true, SetUp
        /// does no further work for the life of this object, so a changed endpoint is not picked up
        /// by an existing instance.
        /// </summary>
        private bool alreadySetUp;
        
        /// <summary>
        /// Only stores the arguments; no disk or network access happens until the first operation
        /// calls SetUp.
        /// </summary>
        public AmazonDrive(string theTargetUUID, string theRefreshToken) {
            targetUUID = theTargetUUID;
            refreshToken = theRefreshToken;
        }
        /// <summary>
        /// Domain string placed on every FError this class and AmazonDriveErrorResult create, and
        /// the domain that callers compare against when testing codes such as 409 or -2.
        /// </summary>
        public static string GetErrorDomain() {
            return AmazonDriveConstants.ErrorDomain;
        }

        /// <summary>
        /// Fetches the user profile from a fixed host that does not depend on the cached endpoints,
        /// and returns the parsed JSON, or null with error set. SetUp still runs first, so a failed
        /// endpoint lookup also fails this call.
        /// </summary>
        public JToken GetAbout(TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return null;
            }

            Uri url = new Uri("https://api.amazon.com/user/profile");
            AmazonDriveRequest request = new AmazonDriveRequest("GET", url, refreshToken);
            using (MemoryStream s = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, s, null, theTCD, ref error)) {
                    return null;
                }
                // The body is decoded as UTF-8 before parsing; a body that is not valid JSON
                // throws from JToken.Parse instead of setting error.
                return JToken.Parse(Encoding.UTF8.GetString(s.ToArray()));
            }
        }

        #region AmazonDrive
        public string GetItemFSDescription() {
            return "amazondrive";
        }
        /// <summary>
        /// Reports true because RemoveDirectory trashes the folder node with a single request
        /// rather than walking its contents.
        /// </summary>
        public bool CanRemoveDirectoriesAtomically() {
            return true;
        }
        /// <summary>
        /// Callers are expected to pass Items whose ItemId holds the node id, since every request
        /// here addresses nodes by id.
        /// </summary>
        public bool UsesFolderIds() {
            return true;
        }
        public bool EnforcesUniqueFilenames() {
            return true;
        }
        /// <summary>
        /// Builds the root Item from the id cached by SetUp; no request is made once setup has
        /// succeeded.
        /// </summary>
        public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return null;
            }
            return new Item() { ItemId = rootFolderId, Name = "/", IsDirectory = true };
        }
        /// <summary>
        /// Listing is delegated to AmazonDriveFolderLister, keyed by the directory's node id.
        /// duplicatesWereMerged is reset to false here and this method never sets it true.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
            duplicatesWereMerged = false;
            if (!SetUp(theTCD, ref error)) {
                return null;
            }
            AmazonDriveFolderLister folderLister = new AmazonDriveFolderLister(refreshToken, metadataUri, theDirectoryPath, theDirectoryItem.ItemId);
            return folderLister.GetItemsByName(theTCD, ref error);
        }
        /// <summary>
        /// Creates a folder node under theDirectoryItem by POSTing JSON to the nodes collection.
        /// The name sent is the last component of thePath, while the returned Item is named
        /// theName. A 409 conflict becomes success, with the existing folder's node id taken from
        /// the error's UserInfo, so asking for a folder that already exists returns that folder.
        /// </summary>
        public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return null;
            }

            Item item = null;
            List<string> parents = new List<string>();
            parents.Add(theDirectoryItem.ItemId);
            Dictionary<string, object> bodyDict = new Dictionary<string, object>();
            bodyDict.Add("parents", parents);
            bodyDict.Add("name", Strings.GetLastPathComponent(thePath));
            bodyDict.Add("kind", "FOLDER");
            using (MemoryStream requestBodyStream = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(bodyDict))))
            {
                Uri url = new Uri(metadataUri.ToString() + "nodes");
                AmazonDriveRequest request = new AmazonDriveRequest("POST", url, refreshToken);
                request.SetRequestHeader("Content-Type", "application/json");

                // The request error goes into a local first, so that a tolerated name conflict
                // leaves the caller's error untouched.
                FError dupError = null;
                using (MemoryStream s = new MemoryStream())
                {
                    if (!request.Execute(requestBodyStream, 0, requestBodyStream.Length, s, null, theTCD, ref dupError))
                    {
                        // Fails unless the error is a 409 in this domain whose code is either
                        // absent or NAME_ALREADY_EXISTS. For example, a 409 with code
                        // NAME_ALREADY_EXISTS and nodeId abc yields an Item with ItemId abc; a 409
                        // with any other code fails.
                        if (!dupError.IsErrorWithDomainAndCode(GetErrorDomain(), 409)
                            || (dupError.UserInfo.GetString("code") != null && !dupError.UserInfo.GetString("code").Equals("NAME_ALREADY_EXISTS"))) {
                            error = dupError;
                            return null;
                        }
                        item = new Item();
                        // AmazonDriveErrorResult copies nodeId into UserInfo from the info object
                        // of the error response.
                        item.ItemId = dupError.UserInfo.GetString("nodeId");
                        item.ParentId = theDirectoryItem.ItemId;
                        item.Name = theName;
                        item.IsDirectory = true;
                        log.Debug("CreateDirectory(" + thePath + "): folderId already exists: " + item.ItemId);
                    }
                    else
                    {
                        // On success, the new folder's node id is the id field of the response
                        // JSON.
                        JToken jsonResponse = JToken.Parse(Encoding.UTF8.GetString(s.ToArray()));
                        item = new Item();
                        item.ItemId = jsonResponse["id"].Value<string>();
                        item.ParentId = theDirectoryItem.ItemId;
                        item.Name = theName;
                        item.IsDirectory = true;
                        log.Debug("CreateDirectory(" + thePath + "): folderId = " + item.ItemId);
                    }
                }
            }

            return item;
        }
        /// <summary>
        /// A folder is trashed exactly like a file, through RemoveFileItem; the parent item and the
        /// directory semantics play no part.
        /// </summary>
        public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
            return RemoveFileItem(theItem, theItemPath, theTCD, ref error);
        }
        /// <summary>
        /// Downloads bytes of a file node into theOutBuffer from the content endpoint. A length of
        /// zero or less sends no Range header, so the whole file is requested. A null ItemId fails
        /// before any request is made.
        /// </summary>
        public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return false;
            }
            if (theItem.ItemId == null) {
                error = new FError(GetErrorDomain(), -1, "Get contents of Amazon Drive file: itemId for " + theFullPath + " may not be null");
                return false;
            }

            // The id is escaped because it becomes a path segment of the URL.
            string nodeId = Uri.EscapeDataString(theItem.ItemId);
            Uri url = new Uri(contentUri.ToString() + "nodes/" + nodeId + "/content");
            AmazonDriveRequest request = new AmazonDriveRequest("GET", url, refreshToken);
            if (length > 0) {
                // HTTP byte ranges are inclusive at both ends, hence the -1: offset 100 and length
                // 50 request bytes 100 through 149.
                request.AddRange(offset, offset + length - 1);
            }

            if (!request.Execute(null, 0, 0, theOutBuffer, theDTD, theTCD, ref error)) {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Uploads length bytes of stream, starting at offset, as file theName in theDirectoryItem.
        /// With an existing item it overwrites that node's content through OverwriteNodeId.
        /// Otherwise it POSTs a multipart body of JSON metadata plus content, and falls back to an
        /// overwrite when the service reports the name already exists or a concurrent modification.
        /// A fresh upload is checked by comparing the service's MD5 with one computed locally; on a
        /// mismatch the new node is trashed and the call fails. The returned Item carries the node
        /// id, the requested size and the current UTC time, and gets an md5 checksum only after a
        /// fresh upload.
        /// </summary>
        public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream,
                                                        long offset,
                                                        long length,
                                                        string theName,
                                                        Item theDirectoryItem,
                                                        Item theExistingItem,
                                                        string theFullPath,
                                                        DataTransferDelegate theDTD,
                                                        TargetConnectionDelegate theTCD,
                                                        ref FError error)
        {
            if (!SetUp(theTCD, ref error)) {
                return null;
            }

            string itemId = null;
            string md5 = null;
            if (theExistingItem != null) {
                itemId = OverwriteNodeId(theExistingItem.ItemId, theFullPath, stream, offset, length, theDTD, theTCD, ref error);
            } else {
                Uri url = new Uri(contentUri.ToString() + "nodes?suppress=deduplication");
                AmazonDriveRequest request = new AmazonDriveRequest("POST", url, refreshToken);
                List<string> parents = new List<string>();
                parents.Add(theDirectoryItem.ItemId);
                Dictionary<string, object> bodyDict = new Dictionary<string, object>();
                bodyDict.Add("parents", parents);
                bodyDict.Add("name", theName);
                bodyDict.Add("kind", "FILE");
                string metadata = JsonConvert.SerializeObject(bodyDict);

                // A random UUID serves as the multipart boundary, which must not occur inside any
                // part; the same value is repeated in the Content-Type header further down.
                string uuid = Strings.StringWithRandomUUID();
                StringBuilder requestBuilder = new StringBuilder();

                // Builds the multipart preamble: a metadata part holding the JSON, then the
                // headers of the content part, ending with the blank line after which the raw file
                // bytes follow. Every line ends in CRLF, as multipart framing requires.
                requestBuilder.Append("--");
                requestBuilder.Append(uuid);
                requestBuilder.Append("\r\n");
                requestBuilder.Append("Content-Disposition: form-data; name=\"metadata\"\r\n");
                requestBuilder.Append("\r\n");
                requestBuilder.Append(metadata);
                requestBuilder.Append("\r\n");
                requestBuilder.Append("--");
                requestBuilder.Append(uuid);
                requestBuilder.Append("\r\n");
                requestBuilder.Append("Content-Disposition: form-data; name=\"content\"; filename=\"" + theName + "\"\r\n");
                requestBuilder.Append("Content-Type: application/octet-stream\r\n");
                requestBuilder.Append("\r\n");
                byte[] headerBytes = Encoding.UTF8.GetBytes(requestBuilder.ToString());

                // The closing delimiter is the boundary followed by two dashes, preceded by the
                // CRLF that ends the content part.
                StringBuilder footer = new StringBuilder();
                footer.Append("\r\n");
                footer.Append("--" + uuid + "--\r\n");
                byte[] footerBytes = Encoding.UTF8.GetBytes(footer.ToString());

                // Header, file bytes and footer are concatenated in memory in this order before
                // sending; the initial capacity is only a sizing hint.
                using (MemoryStream requestStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                {
                    requestStream.Write(headerBytes, 0, headerBytes.Length);
                    // Copies only the offset/length slice of the source stream, so the caller's
                    // stream may hold more than this one file.
                    if (!Streams.CopyFromStreamToStream(stream, offset, length, requestStream, ref error)) {
                        return null;
                    }
                    requestStream.Write(footerBytes, 0, footerBytes.Length);
                    request.SetRequestHeader("Content-Type", "multipart/form-data; boundary=" + uuid);
                    // As in CreateDirectory, a local error lets a tolerated name clash leave the
                    // caller's error untouched.
                    FError dupError = null;
                    using (MemoryStream uploadStream = new MemoryStream())
                    {
                        if (!request.Execute(requestStream, 0, requestStream.Length, uploadStream, theDTD, theTCD, ref dupError))
                        {
                            // A 409 whose code is NAME_ALREADY_EXISTS, or any failure whose
                            // description mentions a concurrent modification, is handled by
                            // overwriting the clashing node.
                            if ((dupError.Code == 409 && dupError.UserInfo.GetString("code") != null && dupError.UserInfo.GetString("code").Equals("NAME_ALREADY_EXISTS"))
                                || dupError.Description.Contains("The node has been concurrently modified")) {
                                // The clashing node's id must have come back in UserInfo; without
                                // it there is nothing to overwrite, so the upload fails.
                                string existingNodeId = dupError.UserInfo.GetString("nodeId");
                                if (existingNodeId == null) {
                                    error = new FError(GetErrorDomain(), -1, "missing nodeId; can't overwrite " + theFullPath);
                                    return null;
                                }
                                log.Debug("sleeping 10 seconds before attempting to overwrite node " + existingNodeId);
                                // Blocks the calling thread for ten seconds before the overwrite
                                // request.
                                Thread.Sleep(10000);
                                // The overwrite sends the same slice again, and any failure it
                                // reports is written straight to the caller's error.
                                itemId = OverwriteNodeId(existingNodeId, theFullPath, stream, offset, length, theDTD, theTCD, ref error);
                                if (itemId == null) {
                                    return null;
                                }
                            } else {
                                error = dupError;
                                return null;
                            }
                        } else {
                            JToken jsonResponse = JToken.Parse(Encoding.UTF8.GetString(uploadStream.ToArray()));
                            // The first parent in the response must be the requested directory; if
                            // it is not, the call fails and the node is left in place.
                            string receivedParent = jsonResponse["parents"][0].Value<string>();
                            if (!receivedParent.Equals(theDirectoryItem.ItemId)) {
                                error = new FError(GetErrorDomain(), -1, "parent id of newly-created item doesn't match!");
                                return null;
                            }

                            itemId = jsonResponse["id"].Value<string>();
                            md5 = jsonResponse["contentProperties"]["md5"].Value<string>();
                            
                            // Computes the MD5 of the same offset/length slice and renders it as
                            // hex. string.Equals is case-sensitive, so both sides must use the
                            // same letter case for a match.
                            string myMD5Hex = Strings.HexStringWithBytes(MD5Hash.ComputeHash(stream, offset, length));
                            if (!myMD5Hex.Equals(md5)) {
                                error = new FError(GetErrorDomain(), 500, "incorrect received MD5 for just-uploaded file " + theFullPath);
                                log.Error("incorrect received MD5 for just-uploaded file " + theFullPath);
                                Item tItem = new Item();
                                tItem.ItemId = itemId;
                                // Cleanup uses its own error object, so the caller still receives
                                // the MD5 error with code 500 even if the trash request fails.
                                FError anotherError = null;
                                if (!RemoveFileItem(tItem, theFullPath, theTCD, ref anotherError)) {
                                    log.Error("failed to remove just-uploaded file with incorrect MD5 " + theFullPath + ": " + anotherError);
                                }
                                return null;
                            }
                        }
                    }
                }
            }

            // Both the overwrite path and the fresh-upload path arrive here, and a null itemId
            // from either fails the call with a missing-item-ID error.
            Item item = new Item();
            item.ItemId = itemId;
            if (itemId == null) {
                log.Error("failed to find itemId for file we just created: " + theFullPath);
                error = new FError(GetErrorDomain(), -1, "Missing item ID for just-created file " + theFullPath);
                return null;
            }
            item.ParentId = theDirectoryItem.ItemId;
            item.Name = theName;
            item.IsDirectory = false;
            // FileSize is the requested length, not a size read back from the service, and
            // UtcFileLastModified is the local time of this call.
            item.FileSize = (ulong)length;
            item.UtcFileLastModified = DateTime.UtcNow;
            if (md5 != null) {
                // md5 is set only on the fresh-upload path, so Items produced by an overwrite have
                // no Checksum.
                item.Checksum = "md5:" + md5;
            }
            return item;
        }

        /// <summary>
        /// Reparents theItem into theToDirectoryItem, then renames it if needed. A 400 whose
        /// description says the node already has the parent is taken to mean the move already
        /// happened, so repeating a move still goes on to the rename and can succeed.
        /// </summary>
        public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return false;
            }
            
            // A move adds theToDirectoryItem as a parent and removes fromParent in one call. A
            // different new name is sent afterwards in a separate request.
            string body = JsonConvert.SerializeObject(new Dictionary<string, object>{{"fromParent", theFromDirectoryItem.ItemId}, {"childId", theItem.ItemId}});
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);

            // The destination folder's id is the URL path segment, while the item and its old
            // parent travel in the JSON body.
            string toParentEscaped = Uri.EscapeDataString(theToDirectoryItem.ItemId);
            Uri url = new Uri(metadataUri.ToString() + "nodes/" + toParentEscaped + "/children");
            AmazonDriveRequest request = new AmazonDriveRequest("POST", url, refreshToken);
            request.SetRequestHeader("Content-Type", "application/json");
            
            using (MemoryStream bodyStream = new MemoryStream(bodyBytes))
            {
                using (MemoryStream responseStream = new MemoryStream()) {
                    if (!request.Execute(bodyStream, 0, bodyStream.Length, responseStream, null, theTCD, ref error)) {
                        if (error.Code == 400 && error.Description.Contains("already has parent")) {
                            log.Debug(theItem.Name + " is already moved to " + theToDir);
                        } else {
                            return false;
                        }
                    }
                }
            }
            // A null new name, or one equal to theItem.Name, skips the rename request.
            if (theNewName != null && !theNewName.Equals(theItem.Name)) {
                string renameBody = JsonConvert.SerializeObject(new Dictionary<string, object>{{"name", theNewName}});
                Uri renameUrl = new Uri(metadataUri.ToString() + "nodes/" + Uri.EscapeDataString(theItem.ItemId));
                // The rename is a PATCH of the node resource itself, not of any folder's children
                // collection.
                AmazonDriveRequest renameRequest = new AmazonDriveRequest("PATCH", renameUrl, refreshToken);
                renameRequest.SetRequestHeader("Content-Type", "application/json");
                using (MemoryStream renameStream = new MemoryStream(Encoding.UTF8.GetBytes(renameBody)))
                {
                    using (MemoryStream renameResponse = new MemoryStream()) {
                        if (!renameRequest.Execute(renameStream, 0, renameStream.Length, renameResponse, null, theTCD, ref error)) {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Moves the node to the trash with a PUT instead of deleting it. A not-found result (code
        /// -2, which AmazonDriveErrorResult produces for HTTP 404) and a 409 conflict both count as
        /// success, so trashing something already gone or already trashed returns true.
        /// </summary>
        public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return false;
            }

            string nodeId = Uri.EscapeDataString(theItem.ItemId);
            // The trailing slash is stripped before /trash/ is appended, so the path never gets a
            // double slash.
            Uri url = new Uri(Strings.GetStringByDeletingTrailingSlash(metadataUri.ToString()) + "/trash/" + nodeId);
            AmazonDriveRequest request = new AmazonDriveRequest("PUT", url, refreshToken);

            // A local error lets the tolerated not-found and conflict results leave the caller's
            // error untouched.
            FError httpError = null;
            using (MemoryStream responseStream = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, responseStream, null, theTCD, ref httpError))
                {
                    if (httpError.IsErrorWithDomainAndCode(GetErrorDomain(), -2)) {
                        log.Debug("can't trash " + theFullPath + " because it wasn't found");
                    }
                    else if (httpError.IsErrorWithDomainAndCode(GetErrorDomain(), 409)) {
                        log.Debug("file was already trashed");
                    }
                    else
                    {
                        error = httpError;
                        return false;
                    }
                }
                else
                {
                    log.Debug("trashed " + theFullPath);
                }
            }
         
            return true;
        }
        /// <summary>
        /// Returns the account's available quota in bytes; thePath is not used. Any exception while
        /// reading the available field fails the call, with its message as the error description.
        /// </summary>
        public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(theTCD, ref error)) {
                return null;
            }
            Uri url = new Uri(metadataUri.ToString() + "account/quota");
            AmazonDriveRequest request = new AmazonDriveRequest("GET", url, refreshToken);

            using (MemoryStream s = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, s, null, theTCD, ref error)) {
                    return null;
                }

                JToken jsonResponse = JToken.Parse(Encoding.UTF8.GetString(s.ToArray()));
                ulong freeBytes = 0;
                try
                {
                    // The value is read as a signed long so that a negative number can be clamped
                    // before the unsigned cast; casting -5 straight to ulong would wrap to a value
                    // near 2^64.
                    long available = jsonResponse["available"].Value<long>();
                    log.Debug("available at Amazon Drive: " + available);
                    if (available < 0)
                    {
                        available = 0; // I see negative numbers sometimes. Rate-limited instead of quota exceeded?
                    }
                    freeBytes = (ulong)available;
                }
                catch (Exception ex)
                {
                    log.Debug("exception in GetFreeBytes parsing " + jsonResponse + ": " + ex.Message + "; " + ex.StackTrace);
                    error = new FError(GetErrorDomain(), -1, ex.Message);
                    return null;
                }

                return freeBytes;
            }
        }

        /// <summary>
        /// Always returns true and leaves alreadyRestoredOrRestoring unchanged.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            // Meaningless for Amazon Drive
            return true;
        }
        /// <summary>
        /// Always fails with code -1 and a not-implemented description.
        /// </summary>
        public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
            return false;
        }
        #endregion
        
        /// <summary>
        /// Replaces the content of an existing node with a PUT whose multipart body holds only a
        /// content part, and returns the id from the response. Unlike the create path, it sends no
        /// metadata part, passes no DataTransferDelegate to Execute, and does no MD5 check. It
        /// returns null if the copy or the request fails; a response without an id also yields
        /// null, with error set.
        /// </summary>
        private string OverwriteNodeId(string theNodeId, string thePath, MemoryStream stream, long offset, long length, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            log.Debug("overwriting node ID " + theNodeId + " path " + thePath);
            Uri url = new Uri(contentUri.ToString() + "nodes/" + theNodeId + "/content");
            AmazonDriveRequest request = new AmazonDriveRequest("PUT", url, refreshToken);

            string uuid = Strings.StringWithRandomUUID();
            StringBuilder requestBuilder = new StringBuilder();

            requestBuilder.Append("--");
            requestBuilder.Append(uuid);
            requestBuilder.Append("\r\n");
            // The part's filename is the last path component of thePath.
            requestBuilder.Append("Content-Disposition: form-data; name=\"content\"; filename=\"" + Strings.GetLastPathComponent(thePath) + "\"\r\n");
            requestBuilder.Append("Content-Type: application/octet-stream\r\n");
            requestBuilder.Append("\r\n");
            byte[] headerBytes = Encoding.UTF8.GetBytes(requestBuilder.ToString());

            StringBuilder footer = new StringBuilder();
            footer.Append("\r\n");
            footer.Append("--" + uuid + "--\r\n");
            byte[] footerBytes = Encoding.UTF8.GetBytes(footer.ToString());
            using (MemoryStream requestStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                requestStream.Write(headerBytes, 0, headerBytes.Length);
                if (!Streams.CopyFromStreamToStream(stream, offset, length, requestStream, ref error)) {
                    return null;
                }
                requestStream.Write(footerBytes, 0, footerBytes.Length);
                request.SetRequestHeader("Content-Type", "multipart/form-data; boundary=" + uuid);

                using (MemoryStream responseStream = new MemoryStream())
                {
                    if (!request.Execute(requestStream, 0, requestStream.Length, responseStream, null, theTCD, ref error)) {
                        return null;
                    }

                    string itemId = JToken.Parse(Encoding.UTF8.GetString(responseStream.ToArray()))["id"].Value<string>();
                    if (itemId == null) {
                        error = new FError(GetErrorDomain(), -1, "missing item ID in overwrite-file output");
                    }
                    log.Debug("overwrote node ID " + theNodeId + " path " + thePath + "; new item ID is " + itemId);
                    return itemId;
                }
            }
        }
        /// <summary>
        /// Resolves the endpoint once per instance, copies its URIs and root id into fields, and
        /// tells the shared AmazonDriveFactory the root folder's id for path /, as
        /// GetAmazonDriveEndpoint also does. On failure alreadySetUp stays false, so the next
        /// operation tries again.
        /// </summary>
        private bool SetUp(TargetConnectionDelegate theTCD, ref FError error) {
            if (!alreadySetUp) {
                AmazonDriveEndpoint endpoint = GetAmazonDriveEndpoint(targetUUID, theTCD, ref error);
                if (endpoint == null) {
                    return false;
                }
                metadataUri = endpoint.MetadataUri;
                contentUri = endpoint.ContentUri;
                rootFolderId = endpoint.RootFolderId;
                AmazonDriveFactory.SharedFactory.AmazonDriveDidFindFolderIdForPath(endpoint.RootFolderId, "/", refreshToken);
                alreadySetUp = true;
            }

            return true;
        }
        /// <summary>
        /// Reads the endpoint from the cache file first. If that fails, it asks the service for the
        /// content and metadata URLs, looks up the root folder id, and saves the result to the
        /// cache. A failed save is only logged, and the freshly fetched endpoint is still returned.
        /// </summary>
        private AmazonDriveEndpoint GetAmazonDriveEndpoint(string theCacheUUID, TargetConnectionDelegate theTCD, ref FError error) {
            AmazonDriveEndpoint endpoint = AmazonDriveEndpoint.GetEndpoint(theCacheUUID, ref error);
            if (endpoint == null) {
                // GetEndpoint sets code -2 when the cache file does not exist yet, so only other
                // read failures are logged as errors.
                if (error.Code != -2) {
                    log.Error("failed to read cached Amazon Cloud Drive endpoint: " + error);
                }
                log.Info("fetching Amazon Drive endpoint info");
                AmazonDriveRequest request = new AmazonDriveRequest("GET", new Uri("https://drive.amazonaws.com/drive/v1/account/endpoint"), refreshToken);

                using (MemoryStream s = new MemoryStream())
                {
                    if (!request.Execute(null, 0, 0, s, null, theTCD, ref error)) {
                        return null;
                    }

                    JToken jsonResponse = JToken.Parse(Encoding.UTF8.GetString(s.ToArray()));
                    Uri contentUri = new Uri(jsonResponse["contentUrl"].Value<string>());
                    Uri metadataUri = new Uri(jsonResponse["metadataUrl"].Value<string>());
                    // The root id is fetched through the newly parsed metadata URI, which is why
                    // both URIs are parsed first.
                    string rootFolderId = GetRootFolderId(metadataUri, theTCD, ref error);
                    if (rootFolderId == null) {
                        return null;
                    }
                    endpoint = new AmazonDriveEndpoint(theCacheUUID, metadataUri, contentUri, rootFolderId);
                    if (!endpoint.Save(ref error)) {
                        log.Error("failed to save Amazon Cloud Drive endpoint to file: " + error);
                    }
                }
            }
            AmazonDriveFactory.SharedFactory.AmazonDriveDidFindFolderIdForPath(endpoint.RootFolderId, "/", refreshToken);
            return endpoint;
        }
        private string GetRootFolderId(Uri theMetadataUri, TargetConnectionDelegate theTCD, ref FError error) {
            // Filters nodes by isRoot:true and takes the id of the first entry in data; an empty
            // data array makes the indexer throw instead of returning null.
            Uri url = new Uri(theMetadataUri.ToString() + "nodes/?filters=isRoot:true");
            AmazonDriveRequest request = new AmazonDriveRequest("GET", url, refreshToken);

            using (MemoryStream responseStream = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, responseStream, null, theTCD, ref error)) {
                    return null;
                }
                return JToken.Parse(Encoding.UTF8.GetString(responseStream.ToArray()))["data"][0]["id"].Value<string>();
            }
        }

    }
}
