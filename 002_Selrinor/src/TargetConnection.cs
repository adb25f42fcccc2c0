/*
 * Reads and writes one backup target's stored data: computer and bucket lists, bucket plists,
 * computer info, salt, encryption data, object paths keyed by SHA-1, sizes, checksums and caches.
 * Nearly every public method first builds a new RemoteFS through NewRemoteFS. NewRemoteFS fetches
 * the target's secret and picks an ItemFS by TargetType. The method then either forwards to the
 * RemoteFS or builds a path under pathPrefix and moves the whole file through a MemoryStream.
 * Failure comes back as a null or false return, with details passed through the ref FError. Init
 * must run before any operation, and NewTargetConnection does that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;

namespace Selrinor {
    /// <summary>
    /// Wraps one Target. The only state is the target and the path prefix computed from its
    /// endpoint, and both are set once in Init. The TargetFactoryChangeListener callbacks at the
    /// end have empty bodies.
    /// </summary>
    public class TargetConnection : TargetFactoryChangeListener {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the endpoint, type, UUID and secret that each call to NewRemoteFS reads.
        /// </summary>
        private Target target;
        /// <summary>
        /// Either empty or the endpoint path, so the paths built below never start with a double
        /// slash when the endpoint path is just "/".
        /// </summary>
        private string pathPrefix;

        /// <summary>
        /// The constructor is private, so this factory is the only way to get an instance. Init
        /// does not change error and returns the instance itself.
        /// </summary>
        public static TargetConnection NewTargetConnection(Target theTarget, ref FError error) {
            TargetConnection ret = new TargetConnection();
            return ret.Init(theTarget, ref error);
        }
        
        private TargetConnection() {
        }
        /// <summary>
        /// For an endpoint path of "/backups", pathPrefix becomes "/backups" and computer data
        /// lives at "/backups/&lt;uuid&gt;/…". For an endpoint path of "/", pathPrefix becomes ""
        /// and the same data lives at "/&lt;uuid&gt;/…".
        /// </summary>
        private TargetConnection Init(Target theTarget, ref FError error) {
            this.target = theTarget;
            if (Uris.GetPath(theTarget.Endpoint).Equals("/")) {
                this.pathPrefix = "";
            } else {
                this.pathPrefix = Uris.GetPath(theTarget.Endpoint);
            }
            return this;
        }
        
        public string GetErrorDomain() {
            return "TargetConnectionImplErrorDomain";
        }
        
        /// <summary>
        /// Forwards to a newly built RemoteFS, and returns false with error set when one can't be
        /// built. The reference-count, cache and size methods below follow the same pattern.
        /// </summary>
        public bool ClearReferenceCounts(ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.ClearReferenceCounts(ref error);
        }
        public bool GetTotalSizeOfReferencedFilesInDirectory(string theDirectory, ref ulong outSize, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.GetTotalSizeOfReferencedFilesInDirectory(theDirectory, ref outSize, ref error);            
        }
        public bool SetReferenceCountOfFileAtPath(string path, TargetConnectionDelegate targetConnectionDelegate, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.SetReferenceCountOfFileAtPath(path, targetConnectionDelegate, ref error);
        }
        public bool DeleteUnreferencedFilesInDirectories(List<string> list, Selrinor.DeleteDelegate theDD, TargetConnectionDelegate targetConnectionDelegate, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.DeleteUnreferencedFilesInDirectories(list, theDD, targetConnectionDelegate, ref error);            
        }
        
        /// <summary>
        /// Nothing is kept between calls. Every operation builds its own RemoteFS, so each one
        /// fetches the secret again and can fail at that step.
        /// </summary>
        private RemoteFS GetRemoteFS(ref FError error) {
            return this.NewRemoteFS(ref error);
        }
        
        /// <summary>
        /// Chooses the storage backend for the target's type and wraps it in a RemoteFS keyed by
        /// the target UUID. Returns null when the secret, the SFTP setup or the GCS path fails, or
        /// when the type is not handled.
        /// </summary>
        private RemoteFS NewRemoteFS(ref FError error) {
            // The secret is fetched first for every type, including SFTP and Local, which never
            // pass it on. A null secret stops the method before any backend is built.
            string secret = this.target.GetSecret(ref error);
            if (secret == null) {
                return null;
            }
            
            ItemFS itemFS = null;
            TargetType tt = this.target.TargetType;
            if (tt.Equals(TargetType.SFTP)) {
                // SFTP builds from the Target itself, and a null result returns null with the
                // error left as the SFTP factory set it.
                itemFS = SFTPItemFS.NewSFTPItemFS(this.target, ref error);
                if (itemFS == null) {
                    return null;
                }
                
            } else if (tt.Equals(TargetType.GoogleDrive)) {
                // The account name comes from the endpoint's user-info part, URL-decoded, so
                // "a%40b" becomes "a@b".
                itemFS = new GoogleDriveItemFS(HttpUtility.UrlDecode(this.target.Endpoint.UserInfo), secret);
                
            } else if (tt.Equals(TargetType.GoogleCloudStorage)) {
				// The first path segment is taken as the bucket, and it must be followed by a
				// slash. "/mybucket/backup" yields "mybucket", while "/mybucket" alone fails the
				// match and gives error code -1.
				Match match = Regex.Match(Uris.GetPath(this.target.Endpoint), @"^/([^/]+)/");
                if (!match.Success) {
                    error = new FError(GetErrorDomain(), -1, "invalid GCS path " + Uris.GetPath(this.target.Endpoint));
                    return null;
                }
                string bucketName = match.Groups[1].Value;
                itemFS = new GCSItemFS(HttpUtility.UrlDecode(this.target.Endpoint.UserInfo), bucketName, secret);
                
            } else if (tt.Equals(TargetType.Dropbox)) {
                itemFS = new Dropbox(secret);
                
            } else if (tt.Equals(TargetType.OneDrive)) {
                // OneDrive and SharePoint share the MSGraph backend and differ only in this
                // boolean, false here and true for SharePoint.
                itemFS = new MSGraph(secret, false);

            } else if (tt.Equals(TargetType.SharePoint)) {
                itemFS = new MSGraph(secret, true);

            } else if (tt.Equals(TargetType.AmazonDrive)) {
                // Obtained from a shared factory keyed by the target UUID, rather than built new
                // like the other backends.
                itemFS = AmazonDriveFactory.SharedFactory.GetAmazonDrive(this.target.UUID, secret);
                
            } else if (tt.Equals(TargetType.Local)) {
                // The local backend is rooted at the endpoint path plus "/temp".
                itemFS = new LocalItemFS(Uris.GetPath(this.target.Endpoint) + "/temp");

            } else if (tt.Equals(TargetType.AWS) || tt.Equals(TargetType.S3Compatible)) {
                // AWS and S3Compatible targets both use S3ItemFS, which receives the whole Target.
                itemFS = new S3ItemFS(this.target, secret);

            } else if (tt.Equals(TargetType.B2)) {
				itemFS = new B2ItemFS(this.target, secret);

			} else if (tt.Equals(TargetType.Wasabi)) {
				itemFS = new WasabiItemFS(this.target, secret);

			} else {
                // Any TargetType not matched above yields error code -1 naming the type.
                error = new FError(GetErrorDomain(), -1, "unknown target type " + tt);
                return null;
            }
            return new RemoteFS(itemFS, target.UUID);
        }
        
        
        /// <summary>
        /// Returns the RemoteFS item or null. On null, error holds whatever GetRemoteFS or
        /// GetItemAtPath set.
        /// </summary>
        public Selrinor.Item GetItem(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            Item theItem = remoteFS.GetItemAtPath(thePath, theTCD, ref error);
            if (theItem == null) {
                return null;
            }
            return theItem;
        }
        
        
        public Dictionary<string,Item> GetItemsByName(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            Dictionary<string,Item> itemsByName = remoteFS.GetItemsByNameInDirectory(thePath, theTCD, ref error);
            if (itemsByName == null) {
                return null;
            }
            return itemsByName;
        }
        
        
        /// <summary>
        /// Lists the endpoint path itself, not a pathPrefix-based path, and keeps names shaped
        /// 8-4-4-4-12. "\S" accepts any non-space character, so a name like
        /// "1A2B3C4D-0000-1111-2222-333344445555" passes and "salt" is dropped.
        /// </summary>
        public List<string> GetComputerUUIDs(TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            Dictionary<string,Item> itemsByName = remoteFS.GetItemsByNameInDirectory(Uris.GetPath(this.target.Endpoint), false, theTCD, ref error);
            if (itemsByName == null) {
                return null;
            }
            
            List<string> ret = new List<string>();
            foreach (Item theItem in itemsByName.Values) {
                if (Regex.IsMatch(theItem.Name, @"^(\S{8}-\S{4}-\S{4}-\S{4}-\S{12})$")) {
                    ret.Add(theItem.Name);
                }
            }
            return ret;
        }
        
        
        /// <summary>
        /// Lists "&lt;prefix&gt;/&lt;computer&gt;/buckets", or "deletedbuckets" when deleted is
        /// true, and keeps only entries whose names fit the same UUID pattern as computer
        /// directories.
        /// </summary>
        public List<string> GetBucketUUIDs(string theComputerUUID, bool deleted, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            string dirName = deleted ? "deletedbuckets" : "buckets";
            // With pathPrefix "/backups", computer C and deleted false, the path is
            // "/backups/C/buckets".
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/" + dirName;
            Dictionary<string,Item> itemsByName = remoteFS.GetItemsByNameInDirectory(thePath, theTCD, ref error);
            if (itemsByName == null) {
                return null;
            }
            List<string> ret = new List<string>();
            foreach (Item theItem in itemsByName.Values) {
                if (Regex.Match(theItem.Name, @"^(\S{8}-\S{4}-\S{4}-\S{4}-\S{12})$").Success) {
                    ret.Add(theItem.Name);
                }
            }
            return ret;
        }
        
        
        /// <summary>
        /// Reads the whole plist file into memory. The file is named by the bucket UUID, and the
        /// directory depends on deleted as in GetBucketUUIDs.
        /// </summary>
        public byte[] GetBucketPlistData(string theComputerUUID, string theBucketUUID, bool deleted, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            string dirName = deleted ? "deletedbuckets" : "buckets";
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/" + dirName + "/" + theBucketUUID;
            using (MemoryStream mem = new MemoryStream()) {
                if (!remoteFS.GetContentsOfFile(thePath, mem, null, theTCD, ref error)) {
                    return null;
                }
                return mem.ToArray();
            }
        }
        
        
        /// <summary>
        /// Writes through CreateFileAtomically. Success means it returned a non-null result.
        /// </summary>
        public bool SaveBucketPlistData(byte[] theData, string theComputerUUID, string theBucketUUID, bool deleted, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            string dirName = deleted ? "deletedbuckets" : "buckets";
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/" + dirName + "/" + theBucketUUID;
            using (MemoryStream mem = new MemoryStream(theData)) {
                return remoteFS.CreateFileAtomically(mem, 0, mem.Length, thePath, null, theTCD, ref error) != null;
            }
        }
        
        /// <summary>
        /// Removes only the single bucket file, in the directory chosen by deleted.
        /// </summary>
        public bool DeleteBucketPlistData(string theComputerUUID, string theBucketUUID, bool deleted, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            string dirName = deleted ? "deletedbuckets" : "buckets";
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/" + dirName + "/" + theBucketUUID;
            return remoteFS.RemoveItem(thePath, theTCD, ref error);
        }
        
        /// <summary>
        /// Fetches "&lt;prefix&gt;/&lt;computer&gt;/computerinfo" as a byte array, or null on
        /// failure.
        /// </summary>
        public byte[] GetComputerInfo(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/computerinfo";
            using (MemoryStream mem = new MemoryStream()) {
                if (!remoteFS.GetContentsOfFile(thePath, mem, null, theTCD, ref error)) {
                    return null;
                }
                return mem.ToArray();
            }
        }
        
        public bool SaveComputerInfo(byte[] theData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/computerinfo";
            using (MemoryStream mem = new MemoryStream(theData)) {
                return remoteFS.CreateFileAtomically(mem, 0, mem.Length, thePath, null, theTCD, ref error) != null;
            }
        }
        
        
        /// <summary>
        /// Removes the computer's whole directory, with buckets, salt, encryption data and anything
        /// else beneath it.
        /// </summary>
        public bool DeleteObjectsForComputerUUID(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            string path = this.pathPrefix + "/" + theComputerUUID;
            return remoteFS.RemoveItem(path, theTCD, ref error);
        }
        
        
        /// <summary>
        /// The return value says whether the check worked, and exists says whether the item is
        /// there. theDataSize is set only when the item exists.
        /// </summary>
        public bool FileExists(ref bool exists, string thePath, ref ulong theDataSize, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            exists = false;
            // A separate error slot is used, so a code -2 from the lookup is swallowed as "not
            // there" and never reaches the caller's error.
            FError targetConnectionError = null;
            Item theItem = remoteFS.GetItemAtPath(thePath, theTCD, ref targetConnectionError);
            if (theItem == null) {
                // Any code other than -2 is copied to error and ends the call with false. Code -2
                // falls through to true with exists still false.
                if (targetConnectionError.Code != -2) {
                    error = targetConnectionError;
                    return false;
                }
            } else {
				exists = true;
                theDataSize = theItem.FileSize;
            }
            return true;
        }
        
        
        public bool GetContentsOfFile(string thePath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            // Passes offset 0 and length -1 to GetContentsOfRangeOfFile.
            return this.GetContentsOfRangeOfFile(thePath, 0, -1, theOutBuffer, theDTD, theTCD, ref error);
        }
        public bool GetContentsOfRangeOfFile(string thePath, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.GetContentsOfRangeOfFile(thePath, offset, length, theOutBuffer, theDTD, theTCD, ref error);
        }
        
        /// <summary>
        /// The stream, offset and length go straight to CreateFileAtomically, and success means it
        /// returned non-null.
        /// </summary>
        public bool WriteDataToFile(MemoryStream stream, long offset, long length, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return (remoteFS.CreateFileAtomically(stream, offset, length, thePath, theDTD, theTCD, ref error) != null);
        }
        
        public bool RemoveItem(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.RemoveItem(thePath, theTCD, ref error);
        }
        
        
        /// <summary>
        /// Sums file sizes under thePath, with directories walked recursively. A lookup error with
        /// code -2 returns true with aggregateSize 0. Any other lookup error is copied to error and
        /// returns false.
        /// </summary>
        public bool GetAggregateSizeOfItemAtPath(ref ulong aggregateSize, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }

            aggregateSize = 0;
            FError targetConnectionError = null;
            Item theItem = remoteFS.GetItemAtPath(thePath, theTCD, ref targetConnectionError);
            if (theItem == null) {
                if (targetConnectionError.Code != -2) {
                    error = targetConnectionError;
                    return false;
                }
                return true;
            }

            return this.GetAggregateSizeOfItem(remoteFS, ref aggregateSize, theItem, thePath, theTCD, ref error);
        }
        
        
        /// <summary>
        /// Passes the day count and retrieval tier straight to RemoteFS. alreadyRestoredOrRestoring
        /// is set there, not here.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.RestoreObject(thePath, theDays, theTier, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }
        
        /// <summary>
        /// Reads "&lt;prefix&gt;/&lt;computer&gt;/salt" whole, or returns null with error set.
        /// </summary>
        public byte[] GetSaltDataForComputerUUID(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/salt";
            using (MemoryStream mem = new MemoryStream()) {
                if (!remoteFS.GetContentsOfFile(thePath, mem, null, theTCD, ref error)) {
                    return null;
                }
                return mem.ToArray();
            }
        }
        
        public bool SetSaltDataForComputerUUID(byte[] theData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            // Salt must be exactly 8 bytes. Any other length is refused with code -1 before
            // anything is written.
            if (theData.Length != 8) {
                error = new FError(GetErrorDomain(), -1, "can't save salt data: must be 8 bytes");
                return false;
            }
            // Refuses a salt whose eight bytes are all zero. A single nonzero byte, as in
            // {0,0,0,0,0,0,0,1}, is enough to pass.
            bool allZeros = true;
            for (int i = 0; i < 8; i++) {
                if (theData[i] != 0) {
                    allZeros = false;
                    break;
                }
            }
            if (allZeros) {
                error = new FError(GetErrorDomain(), -1, "can't save salt data: salt data may not be all zeros");
                return false;
            }
            
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/salt";
            using (MemoryStream mem = new MemoryStream(theData)) {
                return remoteFS.CreateFileAtomically(mem, 0, mem.Length, thePath, null, theTCD, ref error) != null;
            }
        }
        
        public bool DeleteSaltDataForComputerUUID(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/salt";
            return remoteFS.RemoveItem(thePath, theTCD, ref error);
        }
        
        public byte[] GetEncryptionData(string theComputerUUID, int theEncryptionVersion, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            // The encryption version goes into the file name, so version 3 reads
            // "<prefix>/<computer>/encryptionv3.dat".
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/encryptionv" + theEncryptionVersion + ".dat";
            using (MemoryStream mem = new MemoryStream()) {
                if (!remoteFS.GetContentsOfFile(thePath, mem, null, theTCD, ref error)) {
                    return null;
                }
                return mem.ToArray();
            }
        }
        /// <summary>
        /// Writes to the same versioned path that GetEncryptionData reads. Unlike the salt setter,
        /// it places no checks on theData.
        /// </summary>
        public bool SetEncryptionData(byte[] theData, string theComputerUUID, int theEncryptionVersion, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            string thePath = this.pathPrefix + "/" + theComputerUUID + "/encryptionv" + theEncryptionVersion + ".dat";
            using (MemoryStream mem = new MemoryStream(theData)) {
                return remoteFS.CreateFileAtomically(mem, 0, mem.Length, thePath, null, theTCD, ref error) != null;
            }
        }
        
        /**
         * ret[sha1] = targetRelativePath
         */
        public Dictionary<string,string> GetPathsBySHA1(Uri theTargetEndpoint, bool theIsGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            // Builds a map from 40-character SHA-1 names to object paths by walking up to three
            // directory levels under the objects root.
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            // Built from the endpoint passed in, not from pathPrefix. With endpoint path "/arq",
            // glacier true and computer C, the root is "/arq/glacier/C/objects".
            string pathRoot = Uris.GetPath(theTargetEndpoint) + "/" + (theIsGlacier ? "glacier/" : "") + theComputerUUID + "/objects";
            Dictionary<string,string> ret = new Dictionary<string,string>();
            
            Dictionary<string,Item> itemsByName = remoteFS.GetItemsByNameInDirectory(pathRoot, theTCD, ref error);
            if (itemsByName == null) {
                return null;
            }
            // Accepts three layouts. A 2-character directory can hold 38-character files, giving
            // 2+38 = 40 characters. It can instead hold 2-character directories whose entries
            // complete the name, as in "ab" + "cd" + rest. A 40-character file can also sit
            // directly under the root.
            foreach (Item level1Item in itemsByName.Values) {
                if (level1Item.Name.Length == 2) {
                    string pathLevel1 = Strings.GetStringByAppendingPathComponent(pathRoot, level1Item.Name);
                    Dictionary<string,Item> itemsByName2 = remoteFS.GetItemsByNameInDirectory(pathLevel1, theTCD, ref error);
                    // Any listing failure at any level returns null and discards the entries
                    // gathered so far.
                    if (itemsByName2 == null) {
                        return null;
                    }
                    foreach (Item level2Item in itemsByName2.Values) {
                        string pathLevel2 = Strings.GetStringByAppendingPathComponent(pathLevel1, level2Item.Name);
                        if (level2Item.Name.Length == 2) {
                            //Directory.
                            Dictionary<string,Item> itemsByName3 = remoteFS.GetItemsByNameInDirectory(pathLevel2, theTCD, ref error);
                            if (itemsByName3 == null) {
                                return null;
                            }
                            foreach (string name in itemsByName3.Keys) {
                                string pathLevel3 = Strings.GetStringByAppendingPathComponent(pathLevel2, name);
                                // For path "ab/cd/ef…", the key is "abcdef…". The file name at the
                                // third level is appended unchecked, so its length is not
                                // verified.
                                string sha1 = level1Item.Name + level2Item.Name + name;
                                ret.Add(sha1, pathLevel3);
                            }
                            
                        } else if (level2Item.Name.Length == 38) {
                            //Object file.
                            string sha1 = level1Item.Name + level2Item.Name;
                            // Dictionary.Add throws on a key that is already present, so the same
                            // SHA-1 reached through two layouts stops the walk.
                            ret.Add(sha1, pathLevel2);
                            
                        } else {
                            // Second-level names that are neither 2 nor 38 characters long are
                            // logged and skipped without failing.
                            TargetConnection.log.Warn("unexpected object path " + pathLevel2);
                        } 
                    }
                    
                } else if (level1Item.Name.Length == 40) {
                    //Not a directory, but a file with an sha1 name.
                    ret.Add(level1Item.Name, Strings.GetStringByAppendingPathComponent(pathRoot, level1Item.Name));
                    
                } else {
                    // Root entries that are neither 2 nor 40 characters long are logged and
                    // ignored.
                    TargetConnection.log.Warn("ignoring unexpected entry " + pathRoot + "/" + level1Item.Name);
                }
            }
            return ret;
        }

        public bool GetFreeBytesAtPath(ref ulong freeBytes, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.FreeBytesAtPath(ref freeBytes, thePath, theTCD, ref error);
        }
        
        /// <summary>
        /// Clears the RemoteFS cache first and then the local cache directory for this target. The
        /// directory is not touched if the first step fails.
        /// </summary>
        public bool ClearAllCachedData(ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            
            if (!remoteFS.DestroyCache(ref error)) {
                return false;
            }
            
            // The local cache lives under the user library path, in "Cache/<target UUID>".
            string cacheDir = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + this.target.UUID;
            FError ferror = null;
            TargetConnection.log.Info("deleting cached data at " + cacheDir);
            // A missing cache directory counts as success. Only a failed removal of an existing
            // one logs, sets error and returns false.
            if (FileManager.SharedFileManager.ItemExistsAtPath(cacheDir)
                && !FileManager.SharedFileManager.RemoveItemAtPath(cacheDir, ref ferror)) {
                TargetConnection.log.Error("failed to delete " + cacheDir + ": " + ferror);
                error = ferror;
                return false;
            }
            return true;
        }
        
        public bool ClearCachedItemsForDirectory(string theDirectory, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return false;
            }
            return remoteFS.ClearCacheForPath(theDirectory, ref error);
        }
        
        /// <summary>
        /// Prefers the checksum stored on the Item and returns it unchanged. Otherwise it downloads
        /// the file and returns "md5:" followed by the hex MD5 of its bytes.
        /// </summary>
        public string GetChecksumOfFileAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            RemoteFS remoteFS = this.GetRemoteFS(ref error);
            if (remoteFS == null) {
                return null;
            }
            Item remoteItem = remoteFS.GetItemAtPath(thePath, theTCD, ref error);
            if (remoteItem == null) {
                return null;
            }
            if (remoteItem.Checksum != null) {
                return remoteItem.Checksum;
            }
            
            // Calculate it by downloading it.
            TargetConnection.log.Debug("no checksum in Item; downloading " + thePath + " to calculate md5 hash");
            // Initial capacity only. The MemoryStream still grows past it for larger files.
            const int initialBufferLength = 6000000;
            using (MemoryStream mem = new MemoryStream(initialBufferLength)) {
                if (!this.GetContentsOfFile(thePath, mem, null, theTCD, ref error)) {
                    return null;
                }
                // Hashes the whole downloaded buffer, from 0 to its length, so the file is held in
                // memory in full.
                string md5 = Strings.HexStringWithBytes(MD5Hash.ComputeHash(mem, 0, mem.Length));
                return "md5:" + md5;
            }
        }
        
        
        // Private
        
        private bool GetAggregateSizeOfItem(RemoteFS remoteFS, ref ulong aggregateSize, Item theItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // Returns FileSize for a file. For a directory it walks the tree, and the result
            // replaces any earlier value in aggregateSize.
            aggregateSize = 0;
            if (theItem.IsDirectory) {
                ulong subdirSize = 0;
                if (!this.GetAggregateSizeOfDirectory(remoteFS, ref subdirSize, thePath, theTCD, ref error)) {
                    return false;
                }
                aggregateSize += subdirSize;
                
            } else {
                aggregateSize += theItem.FileSize;
            }
            return true;
        }
        
        /// <summary>
        /// Depth-first sum of file sizes under thePath. The first failing listing or subdirectory
        /// stops the walk with false, leaving the partial sum in aggregateSize.
        /// </summary>
        private bool GetAggregateSizeOfDirectory(RemoteFS remoteFS, ref ulong aggregateSize, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            Dictionary<string,Item> itemsByName = remoteFS.GetItemsByNameInDirectory(thePath, theTCD, ref error);
            if (itemsByName == null) {
                return false;
            }
            aggregateSize = 0;
            bool ret = true;
            foreach (Item theItem in itemsByName.Values) {
                // Before each entry the delegate is asked to continue. A false answer stops the
                // loop with false and with the error the delegate set. A null delegate never stops
                // it.
                if (theTCD != null && !theTCD.TargetConnectionShouldRetryOnTransientError(ref error)) {
                    ret = false;
                    break;
                }
                
                if (theItem.IsDirectory) {
                    string subpath = Strings.GetStringByAppendingPathComponent(thePath, theItem.Name);
                    ulong subdirSize = 0;
                    // A subdirectory's total is collected in its own variable and added only after
                    // its whole subtree succeeds.
                    if (!this.GetAggregateSizeOfDirectory(remoteFS, ref subdirSize, subpath, theTCD, ref error)) {
                        ret = false;
                        break;
                    }
                    aggregateSize += subdirSize;
                    
                } else {
                    aggregateSize += theItem.FileSize;
                }
            }
            return ret;
        }

		/// <summary>
		/// The four change-listener callbacks have empty bodies, so target list changes do not
		/// affect an existing connection.
		/// </summary>
		public void TargetFactoryTargetListWasRefreshed(List<Target> theSortedTargets) {
		}

		public void TargetFactoryTargetWasAdded(Target theTarget) {
		}

		public void TargetFactoryWasUpdatedFromTo(Target theExisting, Target theUpdated) {
		}

		public void TargetFactoryTargetWasDeleted(Target theTarget) {
		}
	}
}
