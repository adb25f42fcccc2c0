/*
 * Implements the ItemFS storage interface on top of the Dropbox HTTP API. Most operations build
 * one DropboxRequest that carries the stored access token and send any JSON arguments either as
 * the request body or in the Dropbox-API-Arg header. Each response is read into a MemoryStream.
 * Failures come back through the ref FError, and some operations act on its code: a not-found
 * error (-2) counts as success when deleting, and -12 is let through when creating a folder.
 * Uploads are checked by comparing the server's content_hash with a hash computed locally over the
 * same bytes, and directory listing is handed to DropboxFolderLister.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using log4net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net.Repository.Hierarchy;

namespace Selrinor
{
    public class Dropbox: ItemFS
    {
        private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);
        /// <summary>
        /// Content-Type sent with the upload body in CreateOrOverwriteFileItemAtomically.
        /// </summary>
        private const string FILE_MIME_TYPE = "application/octet-stream";
        private static readonly long BUFSIZE = 65536;

        /// <summary>
        /// Access token handed to every DropboxRequest this class creates; set only by the
        /// constructor.
        /// </summary>
        private string accessToken;
        
        /// <summary>
        /// Dropbox's content hash (see DropboxHash) of length bytes of stream from offset, in hex.
        /// </summary>
        public static string HashData (MemoryStream stream, long offset, long length)
        {
            // CreateOrOverwriteFileItemAtomically uses this to check an upload, so it must be
            // given the same offset and length that were sent.
            return Strings.HexStringWithBytes (DropboxHash.ComputeHash (stream, offset, length));
        }
    
        public Dropbox (string theAccessToken)
        {
            accessToken = theAccessToken;
        }
       
        public static string GetErrorDomain ()
        {
            // FErrors built here and in DropboxErrorResult use this domain, which RemoveFileItem
            // and GetFreeBytes test with IsErrorWithDomainAndCode.
            return "DropboxErrorDomain";
        }
 
        public string GetAccountEmailAddress (TargetConnectionDelegate theTCD, ref FError error)
        {
            log.Info ("getting Dropbox account info");
            const string uriString = "https://api.dropboxapi.com/2/users/get_current_account";
            // get_current_account takes no arguments, so the request is executed with no body:
            // null stream, offset 0, length 0.
            DropboxRequest request = new DropboxRequest ("POST", new Uri (uriString), accessToken);
            using (MemoryStream stream = new MemoryStream ()) {
                if (!request.Execute (null, 0, 0, stream, null, theTCD, ref error)) {
                    return null;
                }
            
                // Only the email lookup is guarded; a missing or unreadable field becomes an
                // FError with code -1 and a null result.
                JToken root = JToken.Parse (Encoding.UTF8.GetString (stream.ToArray ()));
                string email = null;
                try {
                    email = root ["email"].Value<string> ();
                } catch (Exception e) {
                    error = new FError (Dropbox.GetErrorDomain (), -1, "account email address not found: " + e.Message);
                    return null;
                }
                return email;
            }
        }
       
        // ItemFS
        public string GetItemFSDescription()
        {
            return "dropbox";
        }
        public bool CanRemoveDirectoriesAtomically()
        {
            return true;
        }
        public bool UsesFolderIds()
        {
            return false;
        }
        public bool EnforcesUniqueFilenames()
        {
            return true;
        }
        public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error)
        {
            // The root is built without a network call, and only Name and IsDirectory are set.
            return new Item () {
                Name = "/",
                IsDirectory = true
            };
        }
        public Dictionary<string, Item> GetItemsByName (Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error)
        {
            // Always reported as false here. The lister works from the path alone, and
            // theDirectoryItem is not used.
            duplicatesWereMerged = false;
            DropboxFolderLister lister = new DropboxFolderLister (accessToken, theDirectoryPath, theTCD);
            return lister.GetItemsByName (ref error);
        }
        
        public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            const string uriString = "https://api.dropboxapi.com/2/files/create_folder";
            DropboxRequest request = new DropboxRequest("POST", new Uri(uriString), accessToken);
            Dictionary<string, object> json = new Dictionary<string, object> {
                {"path", thePath},
                {"autorename", false}
            };
            string jsonData = JsonConvert.SerializeObject (json);
            byte[] jsonbuf = Encoding.UTF8.GetBytes (jsonData);
            request.SetRequestHeader ("Content-Type", "application/json");
            using (MemoryStream sendStream = new MemoryStream (jsonbuf)) {
                using (MemoryStream responseStream = new MemoryStream ()) {
                    FError dropboxError = null;
                    
                    // A failure whose code is -12, which DropboxErrorResult assigns to a JSON HTTP
                    // 403 response, does not stop the method: a directory Item is still returned
                    // and error is left unchanged.
                    if ( (!request.Execute(sendStream, 0, sendStream.Length, responseStream, null, theTCD, ref dropboxError)) && dropboxError.Code != -12) {
                        error = dropboxError;
                        return null;
                    }
                    return new Item() {
                        Name = theName,
                        IsDirectory = true
                    };
                }
            }
        }
        public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error)
        {
            // Folders go through the same files/delete call as files, including the refusal to
            // delete "/".
            return RemoveFileItem (theItem, theItemPath, theTCD, ref error);
        }
        public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            const string uriString = "https://content.dropboxapi.com/2/files/download";
            DropboxRequest request = new DropboxRequest("POST", new Uri(uriString), accessToken);
            Dictionary<string, object> json = new Dictionary<string, object> {
                {"path", theFullPath}
            };
            string jsonData = JsonConvert.SerializeObject (json);
            jsonData.Replace("\n", " ");
            // On the content endpoint the arguments travel as JSON in the Dropbox-API-Arg header,
            // which leaves the body free for file data.
            request.SetRequestHeader ("Dropbox-API-Arg", jsonData);
            if (length > 0) {
                // HTTP ranges include both ends: offset 100 and length 50 request bytes 100
                // through 149. A length of zero or less sends no Range header, so the whole file
                // comes back.
                request.AddRange (offset, offset + length - 1);
            }
            FError dropboxError = null;
            if (!request.Execute(null, 0, 0, theOutBuffer, null, theTCD, ref dropboxError)) {
                error = dropboxError;
                // A not-found error is replaced by one that names the path but keeps code -2, so
                // callers can still test for it.
                if (dropboxError.Code == -2) {
                    error = new FError (Dropbox.GetErrorDomain (), -2, theFullPath + " not found");
                }
                return false;
            }
            return true;
        }
        
        public Item CreateOrOverwriteFileItemAtomically (MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            log.Info ("putting Dropbox file " + theFullPath + "(" + stream.Length + " bytes)");
            const string uriString = "https://content.dropboxapi.com/2/files/upload";
            DropboxRequest request = new DropboxRequest ("POST", new Uri (uriString), accessToken);
            // Overwrite mode replaces any file already at the path, so theExistingItem is not
            // consulted.
            Dictionary<string, object> json = new Dictionary<string, object> {
                {"path", theFullPath},
                {"mode", "overwrite"},
                {"autorename", false},
                {"mute", true}
            };
            string jsonData = JsonConvert.SerializeObject (json);
            jsonData.Replace("\n", " ");
            request.SetRequestHeader ("Dropbox-API-Arg", jsonData);
            request.SetRequestHeader ("Content-Type", FILE_MIME_TYPE);
            using (MemoryStream responseStream = new MemoryStream ()) {
                if (!request.Execute(stream, offset, length, responseStream, theDTD, theTCD, ref error)) {
                    return null;
                }
                JToken root = JToken.Parse (Encoding.UTF8.GetString (responseStream.ToArray ()));
                string dropboxContentHash = root["content_hash"].Value<string>();
                // The server's content_hash is compared with HashData over the same slice. On a
                // mismatch the method returns null with code -1, even though the file was already
                // written on the server.
                if (!Dropbox.HashData(stream, offset, length).Equals(dropboxContentHash)) {
                    error = new FError(Dropbox.GetErrorDomain(), -1, "content hash of uploaded file does not match");
                    return null;
                }
                // FileSize is the requested length, and the modification time is the local UTC
                // clock at return, not a server value. Checksum is the server hash with a
                // "dropbox:" prefix.
                return new Item() {
                    Name = theName,
                    IsDirectory = false,
                    FileSize = (ulong)length,
                    UtcFileLastModified = DateTime.UtcNow,
                    Checksum = "dropbox:" + dropboxContentHash
                };
            }
        }

        public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error)
        {
            // Moving "a.txt" from "/docs" to "/old" as "b.txt" sends from_path "/docs/a.txt" and
            // to_path "/old/b.txt".
            string fromPath = theFromDir + "/" + theItem.Name;
            string toPath = theToDir + "/" + theNewName;
            Dictionary<string, object> json = new Dictionary<string, object> {
                {"from_path", fromPath},
                {"to_path", toPath},
                {"allow_shared_folder", false},
                {"autorename", false}
            };
            string jsonData = JsonConvert.SerializeObject (json);
            using (MemoryStream sendStream = new MemoryStream (Encoding.UTF8.GetBytes (jsonData))) {
                log.Info ("moving Dropbox item " + fromPath + " to " + toPath);
                const string uriString = "https://api.dropboxapi.com/2/files/move";
                DropboxRequest request = new DropboxRequest("POST", new Uri (uriString), accessToken);
                request.SetRequestHeader ("Content-Type", "application/json");
                using (MemoryStream responseStream = new MemoryStream ()) {
                    // The response body is read and discarded; only success matters.
                    if (!request.Execute (sendStream, 0, sendStream.Length, responseStream, null, theTCD, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }

        public bool RemoveFileItem (Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error)
        {
            // The root is refused before any request is made.
            if (theFullPath.Equals ("/")) {
                error = new FError (Dropbox.GetErrorDomain (), -1, "cannot delete root folder");
                return false;
            }

            Dictionary<string, string> json = new Dictionary<string, string> {
                {"path", theFullPath}
            };
            string jsonData = JsonConvert.SerializeObject (json);
            byte[] jsonbuf = Encoding.UTF8.GetBytes (jsonData);
            const string uriString = "https://api.dropboxapi.com/2/files/delete";
            DropboxRequest request = new DropboxRequest ("POST", new Uri (uriString), accessToken);
            request.SetRequestHeader ("Content-Type", "application/json");
            using (MemoryStream sendStream = new MemoryStream (jsonbuf)) {
                using (MemoryStream responseStream = new MemoryStream ()) {
                    // A not-found error in this domain counts as success, so deleting an item that
                    // is already gone returns true.
                    if ( (!request.Execute(sendStream, 0, sendStream.Length, responseStream, null, theTCD, ref error)) && !error.IsErrorWithDomainAndCode(Dropbox.GetErrorDomain(), -2)) {
                        return false;
                    }
                }
                return true;
            }
        }

        public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            const string uriString = "https://api.dropboxapi.com/2/users/get_space_usage";
            DropboxRequest request = new DropboxRequest ("POST", new Uri (uriString), accessToken);
            using (MemoryStream stream = new MemoryStream ()) {
                // A not-found error does not stop the method; it goes on to parse whatever the
                // stream holds.
                if (!request.Execute(null, 0, 0, stream, null, theTCD, ref error) && !error.IsErrorWithDomainAndCode(Dropbox.GetErrorDomain(), -2)) {
                    return null;
                }
                
                string jsonStr = System.Text.Encoding.UTF8.GetString (stream.ToArray ());
                log.Debug ("get_space_usage response: " + jsonStr);

                try {
                    JToken spaceUsage = JToken.Parse (jsonStr);
                    long used = spaceUsage["used"].Value<long>();
                    long allocated = spaceUsage["allocation"]["allocated"].Value<long>();
                    // Free space is allocation minus usage: used 3000 and allocated 10000 give
                    // 7000. A missing field or a parse failure lands in the catch below and
                    // returns null with code -1.
                    long free = allocated - used;
                    log.Info ("Dropbox usage: used=" + used + " allocated=" + allocated + "; free=" + free);
                    return (ulong)free;
                } catch (Exception e) {
                    error = new FError (GetErrorDomain(), -1, e.Message);
                    return null;
                }
            }
        }
        /// <summary>
        /// Reports success without making any request, and alreadyRestoredOrRestoring is left as it
        /// was.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            // not supported
            return true;
        }
        public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError (GetErrorDomain (), -1, "RemoveItemById not implemented");
            return false;
        }
    }
}
