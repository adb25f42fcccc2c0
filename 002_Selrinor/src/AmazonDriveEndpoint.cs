/*
 * Holds the metadata URI, content URI and root folder id for one cache UUID, and persists them as
 * a small JSON file under the user library's Cache directory. GetEndpoint reads that file back and
 * reports a missing file as code -2 in the AmazonDrive error domain. Save serializes the same
 * three values after making sure the parent directory exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class AmazonDriveEndpoint {
        private string cacheUUID;
        private Uri metadataUri;
        private Uri contentUri;
        private string rootFolderId;

        public static AmazonDriveEndpoint GetEndpoint(string theCacheUUID, ref FError error) {
            string path = GetEndpointCacheFile(theCacheUUID);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                error = new FError(AmazonDrive.GetErrorDomain(), -2, path + " not found");
                return null;
            }

            using (MemoryStream s = new MemoryStream())
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(path, s, ref error)) {
                    return null;
                }

                JToken jo = JToken.Parse(Encoding.UTF8.GetString(s.ToArray()));
                // The keys read here (metadataUri, contentUri, rootFolderId) must match the ones
                // Save writes.
                Uri metadataUri = new Uri(jo["metadataUri"].Value<string>());
                Uri contentUri = new Uri(jo["contentUri"].Value<string>());
                string rootFolderId = jo["rootFolderId"].Value<string>();
                return new AmazonDriveEndpoint(theCacheUUID, metadataUri, contentUri, rootFolderId);
            }
        }
        public AmazonDriveEndpoint(string theCacheUUID, Uri theMetadataUri, Uri theContentUri, string theRootFolderId) {
            cacheUUID = theCacheUUID;
            metadataUri = theMetadataUri;
            contentUri = theContentUri;
            rootFolderId = theRootFolderId;
        }
        #region properties
        public Uri MetadataUri {
            get { return metadataUri; }
        }
        public Uri ContentUri {
            get { return contentUri; }
        }
        public string RootFolderId {
            get { return rootFolderId; }
        }
        #endregion

        public bool Save(ref FError error) {
            string str = JsonConvert.SerializeObject(new Dictionary<string, string> {{"metadataUri", metadataUri.ToString()}, {"contentUri", contentUri.ToString()}, {"rootFolderId", rootFolderId}});
            byte[] data = Encoding.UTF8.GetBytes(str);
            string path = GetEndpointCacheFile(cacheUUID);
            // The && short-circuits, so nothing is written if the parent directory cannot be
            // ensured, and error then holds that failure.
            return FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error)
                && FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), data, path, ref error);
        }

        /// <summary>
        /// The path is the library path, then Cache, then the cache UUID, then
        /// amazon_drive_endpoint, so each target gets its own cache file.
        /// </summary>
        private static string GetEndpointCacheFile(string theCacheUUID) {
            return UserLibrary.GetArqUserLibraryPath() + "/Cache/"
                + theCacheUUID
                + "/amazon_drive_endpoint";
        }
    }
}
