/*
 * Reads and writes one computer's backup data on one storage target through a TargetConnection,
 * deriving every remote path from the path part of the target endpoint and the computer UUID. The
 * data handled includes head blob keys, reflog entries, loose objects named by SHA1, and packs
 * with their index files. Pack reads and writes also go through a local cache tree keyed by target
 * UUID, computer UUID and pack set name. Instances come only from NewFark, which returns null when
 * the connection can't be made. Most public methods return false or null on failure and put the
 * reason in the ref FError, treating code -2 as not found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrinor {
    public class Fark {
        // log4net logger
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the endpoint (the remote path prefix), the target type (which object path
        /// layouts apply) and the UUID (the local cache directory).
        /// </summary>
        private Target target;
        private string computerUUID;
        private FarkActivityListener activityListener;
        private TargetConnection targetConnection;
        /// <summary>
        /// Pack ids whose restore request succeeded through this instance, so RestorePack sends at
        /// most one request per pack for the object's lifetime. A pack is added only after
        /// RestoreObject succeeds, so a failed request can be retried.
        /// </summary>
        private HashSet<PackId> packIdsAlreadyPostedForRestore;
        private HashSet<PackId> downloadablePackIds;
        /// <summary>
        /// Held weakly, so methods read Target at call time and get null once the delegate has been
        /// collected; the as-cast also yields null for an object of another type. That null is
        /// passed on to the connection as the delegate argument.
        /// </summary>
        private WeakReference targetConnectionDelegate;

        /// <summary>
        /// The only way to build an instance. It returns null, with error set by the connection
        /// factory, when TargetConnection can't be created, so callers must check for null before
        /// use.
        /// </summary>
        public static Fark NewFark(Target theTarget, string theComputerUUID, FarkActivityListener theActivityListener, TargetConnectionDelegate theTCD, ref FError error) {
            return new Fark().Init(theTarget, theComputerUUID, theActivityListener, theTCD, ref error);
        }

        private Fark() {
        }

        /// <summary>
        /// Stores the arguments before opening the connection; on failure the half-built object is
        /// dropped by returning null. The hash sets are created only on success.
        /// </summary>
        private Fark Init(Target theTarget, string theComputerUUID, FarkActivityListener theActivityListener, TargetConnectionDelegate theTCD, ref FError error) {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            this.activityListener = theActivityListener;
            this.targetConnectionDelegate = new WeakReference(theTCD);
            this.targetConnection = TargetConnection.NewTargetConnection(theTarget, ref error);
            if(this.targetConnection == null) {
                return null;
            }
            this.packIdsAlreadyPostedForRestore = new HashSet<PackId>();
            this.downloadablePackIds = new HashSet<PackId>();
            
            return this;
        }

        /// <summary>
        /// Domain given to every FError this class creates, so callers can tell its errors from
        /// those passed up unchanged from the connection or S3 service.
        /// </summary>
        public string GetErrorDomain() {
            return "FarkErrorDomain";
        }

        public string TargetUUID {
            get {
                return this.target.UUID;
            }
        }
        
        public string ComputerUUID {
            get {
                return this.computerUUID;
            }
        }

        /// <summary>
        /// Reads refs/heads/master for the bucket, which holds the head SHA1 as text. On a
        /// not-found result it clears the connection's cached items for the whole computer
        /// directory and tries the read once more before giving up.
        /// </summary>
        public BlobKey GetHeadBlobKey(string theBucketUUID, ref FError error) {
            // Unlike most methods here, this null-checks the weak reference before reading its
            // Target.
            TargetConnectionDelegate tcd = this.targetConnectionDelegate == null ? null : this.targetConnectionDelegate.Target as TargetConnectionDelegate;
            using(MemoryStream md = new MemoryStream()) {
                if(!this.targetConnection.GetContentsOfFile(GetMasterPathForBucketUUID(theBucketUUID), md, null, tcd, ref error)) {
                    if(error.Code == -2) {
                        // The not-found error is rewritten into this class's domain with the
                        // bucket UUID, and the second read below rewrites it again the same way if
                        // it is still not found.
                        error = new FError(GetErrorDomain(), -2, "head blob key not found for bucket " + theBucketUUID);
                        string computerDir = GetPathPrefix() + "/" + this.computerUUID;
                        if(!this.targetConnection.ClearCachedItemsForDirectory(computerDir, ref error)) {
                            return null;
                        }
                        if(!this.targetConnection.GetContentsOfFile(GetMasterPathForBucketUUID(theBucketUUID), md, null, tcd, ref error)) {
                            if(error.Code == -2) {
                                error = new FError(GetErrorDomain(), -2, "head blob key not found for bucket " + theBucketUUID);
                            }
                            return null;
                        }
                    } else {
                        // Reached after any failure of the first read other than not-found.
                        return null;
                    }
                }
                // The file format written by SetHeadBlobKey: a 40-character SHA1, optionally
                // followed by 'Y'. For a 41-character "<sha1>Y" the flag becomes true and the SHA1
                // is cut to 40 characters. A 40-character file leaves the flag false and keeps the
                // whole string. Any other 41st character also gives false, and characters past the
                // 41st are dropped.
                string sha1 = Encoding.UTF8.GetString(md.ToArray());
                bool stretchEncryptionKey = false;
                if(sha1.Length > 40) {
                    stretchEncryptionKey = sha1.ToCharArray()[40] == 'Y';
                    sha1 = sha1.Substring(0, 40);
                }
                // The key is always built as S3 storage with no compression, whatever the bucket's
                // real storage type.
                return BlobKey.newBlobKey(sha1, Bucket.StorageType.S3, stretchEncryptionKey, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
            }
        }
        
        /// <summary>
        /// Writes the inverse of GetHeadBlobKey's format: the SHA1 text, plus a trailing "Y" when
        /// the key's encryption key is stretched.
        /// </summary>
        public bool SetHeadBlobKey(BlobKey theHeadBlobKey, string theBucketUUID, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate == null ? null : this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string s = theHeadBlobKey.SHA1;
            if(theHeadBlobKey.StretchEncryptionKey) {
                s += "Y";
            }
            byte[] sha1data = Encoding.UTF8.GetBytes(s);
            using(MemoryStream ms = new MemoryStream(sha1data)) {
                return this.targetConnection.WriteDataToFile(ms, 0, ms.Length, GetMasterPathForBucketUUID(theBucketUUID), null, tcd, ref error);
            }
        }
        
        /// <summary>
        /// Removes the bucket's refs/heads/master file through the connection.
        /// </summary>
        public bool DeleteHeadBlobKey(string theBucketUUID, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            return this.targetConnection.RemoveItem(GetMasterPathForBucketUUID(theBucketUUID), tcd, ref error);
        }
                
        /// <summary>
        /// Sums referenced file sizes under both objects and objects2 in the computer directory.
        /// Glacier objects are counted separately by GetReferencedS3GlacierObjectsTotalSize. If
        /// either query fails, false is returned and the out value is left unchanged.
        /// </summary>
        internal bool GetReferencedStandardObjectsTotalSize(ref ulong standardObjectsTotalSize, ref FError error) {
            string objectsDir = GetPathPrefix() + "/" + this.computerUUID + "/objects";
            ulong objectsTotalSize = 0;
            if(!this.targetConnection.GetTotalSizeOfReferencedFilesInDirectory(objectsDir, ref objectsTotalSize, ref error)) {
                return false;
            }

            string objects2Dir = GetPathPrefix() + "/" + this.computerUUID + "/objects2";
            ulong objects2TotalSize = 0;
            if(!this.targetConnection.GetTotalSizeOfReferencedFilesInDirectory(objects2Dir, ref objects2TotalSize, ref error)) {
                return false;
            }

            // Only assigned once both sizes are known, so the caller never sees a partial sum.
            standardObjectsTotalSize = objectsTotalSize + objects2TotalSize;
            return true;
        }
        
        /// <summary>
        /// Covers only the glacier objects directory of this computer; objects2 has no glacier
        /// counterpart here.
        /// </summary>
        public bool GetReferencedS3GlacierObjectsTotalSize(ref ulong s3GlacierObjectsTotalSize, ref FError error) {
            string objectsDir = GetPathPrefix() + "/glacier/" + this.computerUUID + "/objects";
            return this.targetConnection.GetTotalSizeOfReferencedFilesInDirectory(objectsDir, ref s3GlacierObjectsTotalSize, ref error);
        }

        /// <summary>
        /// Glacier is mapped to S3Glacier because GetObjectPathForSHA1 throws for any storage type
        /// other than S3 or S3Glacier. Every candidate path is marked, current and legacy. The
        /// first failure stops the loop, and the paths after it stay unmarked.
        /// </summary>
        public bool SetReferenceCountForSHA1(string theSHA1, Bucket.StorageType theStorageType, ref FError error) {
            if(theStorageType == Bucket.StorageType.Glacier) {
                theStorageType = Bucket.StorageType.S3Glacier;
            }
            List<string> pathsToTry = GetPathsToTryForSHA1(theSHA1, theStorageType);
            foreach(string path in pathsToTry) {
                if(!this.targetConnection.SetReferenceCountOfFileAtPath(path, this.targetConnectionDelegate.Target as TargetConnectionDelegate, ref error)) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Passes the three objects directories from GetObjectsDirectories, so plain, objects2 and
        /// glacier objects are all included.
        /// </summary>
        public bool DeleteUnreferencedObjects(DeleteDelegate theDD, ref FError error) {
            if(!this.targetConnection.DeleteUnreferencedFilesInDirectories(GetObjectsDirectories(), theDD, this.targetConnectionDelegate.Target as TargetConnectionDelegate, ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Glacier answers contains=true without a lookup. S3 and S3Glacier check only the current
        /// object path, not the legacy paths. An unknown type is logged and answered as not
        /// contained, but the method still returns true, so the call counts as successful.
        /// </summary>
        public bool ContainsObjectInCache(ref bool contains, string theSHA1, Bucket.StorageType theStorageType, ref ulong dataSize, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;
            
            if(theStorageType == Bucket.StorageType.Glacier) {
                contains = true;
                return true;
            } else if(theStorageType == Bucket.StorageType.S3 || theStorageType == Bucket.StorageType.S3Glacier) {
                contains = false;
                
                string path = GetObjectPathForSHA1(theSHA1, theStorageType);
                if(!this.targetConnection.FileExists(ref contains, path, ref dataSize, tcd, ref error)) {
                    return false;
                }
                return true;
            } else {
                log.Error("containsObjectForSHA1: storage type " + theStorageType + " for blob "+ theSHA1 + " is unknown; returning false");
                contains = false;
                return true;
            }
        }

        /// <summary>
        /// Offset 0 with length -1 is the whole-object form of GetDataWithRangeForSHA1.
        /// </summary>
        public bool GetDataForSHA1(string theSHA1, Bucket.StorageType theStorageType, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error) {
            return GetDataWithRangeForSHA1(theSHA1, 0, -1, theStorageType, theOutBuffer, theDTD, ref error);
        }

        /// <summary>
        /// Tries each candidate path in order from GetPathsToTryForSHA1. The result comes from the
        /// first path that succeeds, so a newer layout wins over a legacy one when both exist.
        /// </summary>
        public bool GetDataWithRangeForSHA1(string theSHA1, long offset, long length, Bucket.StorageType theStorageType, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;
            bool ret = true;
            List<string> pathsToTry = GetPathsToTryForSHA1(theSHA1, theStorageType);
            foreach(string path in pathsToTry) {
                ret = this.targetConnection.GetContentsOfRangeOfFile(path, offset, length, theOutBuffer, theDTD, tcd, ref error);
                if(ret) {
                    break;
                }
                // Any error other than not found ends the search at once. That keeps a real
                // failure, such as a transfer error, from being replaced by a later path's
                // not-found result.
                if(error.Code != -2) {
                    break;
                }
            }
            if(!ret) {
                // The not-found message is reported only after every candidate path has failed
                // with -2, and it is rewritten into this class's domain.
                if(error.Code == -2) {
                    log.Debug(theSHA1 + " not found at target");
                    error = new FError(GetErrorDomain(), -2, "object not found at target for SHA1 " + theSHA1);
                }
                // S3 returns InvalidObjectState for an object in an archive storage class that has
                // not been restored. This maps that case to ERROR_NOT_DOWNLOADABLE so callers can
                // request a restore instead of treating it as a failure.
                if(error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -51002) && error.UserInfo.GetString("AmazonCode") != null && error.UserInfo.GetString("AmazonCode").Equals("InvalidObjectState")) {
                    error = new FError(GetErrorDomain(), FError.ERROR_NOT_DOWNLOADABLE, "s3 object " + theSHA1 + " not downloadable");
                }
            }
            return ret;
        }

        /// <summary>
        /// Lists the pack set directory and turns each name matching "&lt;name&gt;.pack" into a
        /// PackId with that name as its SHA1. For example, "ab12.pack" becomes PackId(set, "ab12").
        /// Index files don't match and are skipped. The result is an empty set when no packs exist,
        /// and null only when the listing fails.
        /// </summary>
        public HashSet<PackId> GetPackIds(string thePackSetName, Bucket.StorageType theStorageType, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;
            
            string packsetDir = GetPacksetDir(thePackSetName, theStorageType);
            Dictionary<string, Item> itemsByName = this.targetConnection.GetItemsByName(packsetDir, tcd, ref error);
            if(itemsByName == null) {
                return null;
            }
            string packFilePattern = "^([^/]+).pack$";
            HashSet<PackId> packIds = new HashSet<PackId>();
            foreach(Item item in itemsByName.Values) {
                Match packMatch = Regex.Match(item.Name, packFilePattern);
                if(packMatch.Success) {
                    string packSHA1 = packMatch.Groups[1].Value;
                    PackId packId = new PackId(thePackSetName, packSHA1);
                    packIds.Add(packId);
                }
            }
            return packIds;
        }

        /// <summary>
        /// Shape: prefix[/glacier]/computer/packsets/name. Only S3Glacier adds the glacier level;
        /// every other storage type, including Glacier, uses the plain tree.
        /// </summary>
        private string GetPacksetDir(string thePackSetName, Bucket.StorageType theStorageType) {
            string glacierDir = theStorageType == Bucket.StorageType.S3Glacier ? "glacier/" : "";
            return GetPathPrefix() + "/" + glacierDir + this.computerUUID + "/packsets/" + thePackSetName;
        }

        /// <summary>
        /// Deletes only the "index" file (local cache copy first, then remote) under the S3 tree;
        /// an "index2" file written by RecreateIndex is not touched.
        /// </summary>
        public bool DeleteIndex(PackId thePackId, ref FError error) {
            return DeleteDataForPackIdAndSuffix(thePackId, "index", Bucket.StorageType.S3, ref error);
        }

        /// <summary>
        /// The first call for a pack sends the restore request; later calls for the same PackId on
        /// this instance log and return true without contacting the target.
        /// </summary>
        public bool RestorePack(PackId thePackId, uint theDays, GlacierRetrievalTier theTier, Bucket.StorageType theStorageType, ref bool alreadyRestoredOrRestoring, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            // On the already-posted path, alreadyRestoredOrRestoring is left as the caller passed
            // it.
            if(!this.packIdsAlreadyPostedForRestore.Contains(thePackId)) {
                string s3PackPath = GetS3PathForPackIdAndSuffix(thePackId, "pack", theStorageType, ref error);
                if(s3PackPath == null) {
                    return false;
                }
                if(!this.targetConnection.RestoreObject(s3PackPath, theDays, theTier, ref alreadyRestoredOrRestoring, tcd, ref error)) {
                    if(error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -2)) {
                        // A not-found from the S3 service is rewritten into this class's domain
                        // with code -2, and any other error is passed up unchanged.
                        error = new FError(GetErrorDomain(), -2, "pack " + thePackId + "can't be restored because it's not found");
                    }
                    return false;
                }
                this.packIdsAlreadyPostedForRestore.Add(thePackId);
            } else {
                log.Debug("already requested " + thePackId);
            }
            return true;
        }

        /// <summary>
        /// Restores only the current object path, not legacy paths, and keeps no record of earlier
        /// requests, so repeated calls send repeated requests.
        /// </summary>
        public bool RestoreObjectForSHA1(string theSHA1, uint theDays, GlacierRetrievalTier theTier, Bucket.StorageType theStorageType, ref bool alreadyRestoredOrRestoring, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;
            if(!this.targetConnection.RestoreObject(GetObjectPathForSHA1(theSHA1, theStorageType), theDays, theTier, ref alreadyRestoredOrRestoring, tcd, ref error)) {
                if(error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -2)) {
                    error = new FError(GetErrorDomain(), -2, "object " + theSHA1 + " can't be restored because it's not found");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prefers "index2", the name RecreateIndex writes rebuilt indexes under, and falls back to
        /// "index" only when index2 is not found. Both reads use the S3 tree, and neither result is
        /// cached locally.
        /// </summary>
        public bool GetIndexData(PackId thePackId, MemoryStream theOutBuffer, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            log.Debug("downloading index " + thePackId);
            string s3IndexPath = GetS3PathForPackIdAndSuffix(thePackId, "index2", Bucket.StorageType.S3, ref error);
            if(s3IndexPath == null) {
                return false;
            }
            if(!this.targetConnection.GetContentsOfFile(s3IndexPath, theOutBuffer, null, tcd, ref error)) {
                // Any failure other than not found on index2 ends the method without trying the
                // older index file.
                if(error.Code == -2) {
                    error = new FError(GetErrorDomain(), -2, "index for " + thePackId + " not found at destination");
                    s3IndexPath = GetS3PathForPackIdAndSuffix(thePackId, "index", Bucket.StorageType.S3, ref error);
                    if(s3IndexPath == null) {
                        return false;
                    }
                    
                    if(!this.targetConnection.GetContentsOfFile(s3IndexPath, theOutBuffer, null, tcd, ref error)) {
                        log.Debug(s3IndexPath + " also not found");
                        return false;
                    }
                } else {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Goes through the local cache first; see GetPackDataForPackIdAndSuffix.
        /// </summary>
        public bool GetPackData(PackId thePackId, Bucket.StorageType theStorageType, MemoryStream theOutBuffer, bool saveToCache, ref FError error) {
            return GetPackDataForPackIdAndSuffix(thePackId, "pack", theStorageType, theOutBuffer, saveToCache, ref error);
        }

        /// <summary>
        /// Indexes are always stored under the S3 tree as "index" and never cached locally.
        /// </summary>
        public bool PutIndexData(MemoryStream stream, long offset, long length, PackId thePackId, ref FError error) {
            return PutDataForPackIdAndSuffix(stream, offset, length, thePackId, "index", Bucket.StorageType.S3, false, ref error);
        }

        public bool PutPackData(MemoryStream stream, long offset, long length, PackId thePackId, Bucket.StorageType theStorageType, bool saveToCache, ref FError error) {
            return PutDataForPackIdAndSuffix(stream, offset, length, thePackId, "pack", theStorageType, saveToCache, ref error);
        }

        /// <summary>
        /// Loads the whole pack, from the cache or by download and then cached, and pulls out the
        /// one entry that starts at the entry's offset.
        /// </summary>
        public bool GetDataForPackIndexEntry(PackIndexEntry thePIE, Bucket.StorageType theStorageType, MemoryStream theOutBuffer, ref FError error) {
            bool ret = false;
            log.Debug("getting pack data for " + thePIE.PackId);

            // Sized up front with the shared large-buffer size for whole-pack reads.
            using(MemoryStream packData = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                if(!GetPackData(thePIE.PackId, theStorageType, packData, true, ref error)) {
                    return false;
                }
                // An empty pack can't hold any entry, so this is reported as an error instead of
                // letting the offset read fail.
                if(packData.Length == 0) {
                    error = new FError(GetErrorDomain(), -1, "packData for " + thePIE + " is empty!");
                    return false;
                }
                
                log.Debug("found data for " + thePIE + " (" + this.target.Endpoint + ", computer " + computerUUID + ")");
                // MemoryStream.SetLength(0) also moves Position back to 0. GetPackedDataFromStream
                // rejects a buffer with any length or a non-zero position.
                theOutBuffer.SetLength(0);
                ret = GetPackedDataFromStream(packData, (long)thePIE.Offset, theOutBuffer, ref error);
            }
            return ret;
        }

        public bool DeletePack(PackId thePackId, Bucket.StorageType theStorageType, ref FError error) {
            return DeleteDataForPackIdAndSuffix(thePackId, "pack", theStorageType, ref error);
        }

        /// <summary>
        /// Each reflog item is a new file whose name is the current seconds since the reference
        /// date, with one decimal. For example, 700000000.27 seconds gives "700000000.3". The
        /// invariant culture keeps the separator a '.', whatever the machine locale.
        /// GetReflogEntryIdsForBucketUUID returns these names as entry ids.
        /// </summary>
        public bool PutReflogItem(byte[] theItemData, string theBucketUUID, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            double secsSince2001 = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            string timeComponent = secsSince2001.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            string reflogPath = GetPathPrefix() + "/" + this.computerUUID + "/bucketdata/" + theBucketUUID + "/refs/logs/master/" + timeComponent;
            using(MemoryStream ms = new MemoryStream(theItemData)) {
                return this.targetConnection.WriteDataToFile(ms, 0, ms.Length, reflogPath, null, tcd, ref error);
            }
        }
        
        /// <summary>
        /// Writes only to the current object path for the target type; legacy paths are used only
        /// for reads.
        /// </summary>
        public bool PutData(MemoryStream stream, long offset, long length, string theSHA1, Bucket.StorageType theStorageType, DataTransferDelegate theDTD, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string path = GetObjectPathForSHA1(theSHA1, theStorageType);
            if(!this.targetConnection.WriteDataToFile(stream, offset, length, path, theDTD, tcd, ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports suspicious=true when the pack's "index" file was last modified more than an hour
        /// after the pack itself. A missing index or a missing pack counts as not suspicious, not
        /// as a failure. Lookups use a local error, so a not-found never reaches the caller's
        /// error.
        /// </summary>
        public bool IsSuspiciousIndex(PackId thePackId, Bucket.StorageType theStorageType, ref bool isSuspicious, ref FError error) {
            string packsetDir = GetPacksetDir(thePackId.PackSetName, theStorageType);
            string indexPath = packsetDir + "/" + thePackId.PackSHA1 + ".index";
            string packPath = packsetDir + "/" + thePackId.PackSHA1 + ".pack";
            
            FError verifyError = null;
            Item indexItem = this.targetConnection.GetItem(indexPath, null, ref verifyError);
            if(indexItem == null) {
                if(verifyError.Code == -2) {
                    isSuspicious = false;
                    return true;
                }
                error = verifyError;
                return false;
            }

            Item packItem = this.targetConnection.GetItem(packPath, null, ref verifyError);
            if(packItem == null) {
                if(verifyError.Code == -2) {
                    isSuspicious = false;
                    return true;
                }
                error = verifyError;
                return false;
            }
            
            // pack shouldn't be created more than an hour earlier than index
            double oneHourInSeconds = 60 * 60;
            // Example: pack at 10:00 and index at 11:30 gives 5400 s, which is more than 3600, so
            // the index is suspicious. An index exactly one hour newer is not.
            if(Dates.TimeIntervalSince1970(indexItem.UtcFileLastModified) - Dates.TimeIntervalSince1970(packItem.UtcFileLastModified) > oneHourInSeconds) {
                log.Debug("index for " + thePackId + " IS suspicious");
                isSuspicious = true;
                return true;
            }
            
            isSuspicious = false;
            return true;
        }

        /// <summary>
        /// Rebuilds an index from the pack's own contents in four steps: download the pack without
        /// caching it, generate the index, delete the old "index" file if present, and upload the
        /// result as "index2".
        /// </summary>
        public bool RecreateIndex(PackId thePackId, Bucket.StorageType theStorageType, ObjectEncryptor theObjectEncryptor, ref FError error) {
            log.Debug("recreating index for " + thePackId);
            using(MemoryStream packData = new MemoryStream()) {
                // GetPackData downloads a pack (because we're in recovery) but doesn't save it into the local cache,
                // since recovery commands are invoked from on-the-fly bucket browsers that don't have a chance to
                // run through the local cache file cleaner before exit.
                if(!GetPackData(thePackId, theStorageType, packData, false, ref error)) {
                    log.Debug("RecreateIndex: failed to get pack data: " + error);
                    return false;
                }
                // Rewinds the buffer so the generator reads from the first byte, whatever position
                // the download left it at.
                packData.Position = 0;
                
                PackIndexGenerator pig = new PackIndexGenerator(thePackId, theObjectEncryptor);
                using(MemoryStream indexData = new MemoryStream()) {
                    if(!pig.CreateIndexFromPack(packData, indexData, ref error)) {
                        log.Debug("RecreateIndex: failed to create index from pack data: " + error);
                        return false;
                    }
                    
                    // remove the old index
                    string packsetDir = GetPacksetDir(thePackId.PackSetName, theStorageType);
                    string indexPath = packsetDir + "/" + thePackId.PackSHA1 + ".index";

                    log.Debug("deleting suspicious index file for " + thePackId);

                    // The lookup only decides whether there is an old index to remove. If it finds
                    // nothing, including on a lookup error, the method goes straight on to the
                    // upload.
                    Item indexItem = this.targetConnection.GetItem(indexPath, null, ref error);
                    if(indexItem != null && !this.targetConnection.RemoveItem(indexPath, null, ref error)) {
                        log.Debug("RecreateIndex: failed to remove suspicious index file " + indexPath + ": " + error);
                        return false;
                    }
                    // Note: we upload index2, not index, because the old Selrinor client might try to use it
                    log.Debug("saving rebuilt index2 file for " + thePackId);
                    indexData.Position = 0;
                    // Uploaded with the given storage type and not cached locally, matching the
                    // no-cache choice made for the download above.
                    if(!PutDataForPackIdAndSuffix(indexData, 0, indexData.Length, thePackId, "index2", theStorageType, false, ref error)) {
                        log.Debug("RecreateIndex: failed to save index2 file: " + error);
                        return false;
                    }
                    return true;
                }
            }
        }
        
        /// <summary>
        /// Drops the connection's cached listing for one pack set directory, so the next GetPackIds
        /// lists it again.
        /// </summary>
        public bool ClearCachedPackIdsForPackSet(string thePackSetName, Bucket.StorageType theStorageType, ref FError error) {
            string packsetDir = GetPacksetDir(thePackSetName, theStorageType);
            return this.targetConnection.ClearCachedItemsForDirectory(packsetDir, ref error);
        }
        
        /// <summary>
        /// Clears cached listings for both the plain and the glacier computer directories; a
        /// failure on the first skips the second.
        /// </summary>
        public bool ClearItemsDBCache(ref FError error) {
            string computerDir = GetPathPrefix() + "/" + this.computerUUID;
            if(!this.targetConnection.ClearCachedItemsForDirectory(computerDir, ref error)) {
                return false;
            }
            string glacierComputerDir = GetPathPrefix() + "/glacier/" + this.computerUUID;
            if(!this.targetConnection.ClearCachedItemsForDirectory(glacierComputerDir, ref error)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Removes both local pack set cache directories when they exist; a missing directory is
        /// skipped, not treated as an error.
        /// </summary>
        public bool DeleteCachedPackFilesAndPackSetDatabases(ref FError error) {
            string localPacksetsDir = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + this.target.UUID + "/" + this.computerUUID + "/packsets";
            string glacierPacksetsDir = UserLibrary.GetArqUserLibraryPath() + "/Cache/glacier/" + this.target.UUID + "/packsets";
            
            string[] dirs = { localPacksetsDir, glacierPacksetsDir };
            foreach(string dir in dirs) {
                if(FileManager.SharedFileManager.ItemExistsAtPath(dir)) {
                    if(!FileManager.SharedFileManager.RemoveItemAtPath(dir, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes only the child directories of the plain (non-glacier) local pack set cache whose
        /// names end in "-blobs". For example, "x-blobs" is removed and "x-trees" is kept. A null
        /// directory listing fails the whole call.
        /// </summary>
        public bool DeleteCachedBlobsPacks(ref FError error) {
            string localPackSetsDir = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + this.target.UUID + "/" + this.computerUUID + "/packsets";
            
            List<string> localPackSetsContents = FileManager.SharedFileManager.GetContentsOfDirectory(localPackSetsDir, ref error);
            if(localPackSetsContents == null) {
                return false;
            }
            foreach(string child in localPackSetsContents) {
                if(!child.EndsWith("-blobs")) {
                    continue;
                }

                string blobsPackDir = localPackSetsDir + "/" + child;
                log.Debug("deleting cached -blobs pack dir " + blobsPackDir);
                if(!FileManager.SharedFileManager.RemoveItemAtPath(blobsPackDir, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops the connection's cached listing for one bucket's bucketdata tree.
        /// </summary>
        public bool ClearBucketDataItemsDBCacheForBucketUUID(string theBucketUUID, ref FError error) {
            string bucketDataDir = GetPathPrefix() + "/" + this.computerUUID + "/bucketdata/" + theBucketUUID;
            return this.targetConnection.ClearCachedItemsForDirectory(bucketDataDir, ref error);
        }

        /// <summary>
        /// Returns the file names under refs/logs/master as entry ids, in the dictionary's
        /// enumeration order; no sorting is done here.
        /// </summary>
        public List<string> GetReflogEntryIdsForBucketUUID(string theBucketUUID, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string reflogsPath = GetPathPrefix() + "/" + this.computerUUID + "/bucketdata/" + theBucketUUID + "/refs/logs/master";
            Dictionary<string, Item> itemsByName = this.targetConnection.GetItemsByName(reflogsPath, tcd, ref error);
            if(itemsByName == null) {
                return null;
            }
            return new List<string>(itemsByName.Keys);
        }

        /// <summary>
        /// Reads one reflog file, parses it as an XML dictionary, and builds the entry from it; a
        /// failure at any step returns null with error set.
        /// </summary>
        public ReflogEntry GetReflogEntry(string theReflogEntryId, string theBucketUUID, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string reflogEntryPath = GetPathPrefix() + "/" + this.computerUUID + "/bucketdata/" + theBucketUUID + "/refs/logs/master/" + theReflogEntryId;
            using(MemoryStream reflogEntryData = new MemoryStream()) {
                if(!this.targetConnection.GetContentsOfFile(reflogEntryPath, reflogEntryData, null, tcd, ref error)) {
                    return null;
                }
                DictNode reflogEntryDict = DictNode.DictNodeWithXMLData(reflogEntryData.ToArray(), ref error);
                if(reflogEntryDict == null) {
                    return null;
                }
                
                return ReflogEntry.NewReflogEntry(theReflogEntryId, reflogEntryDict, ref error);
            }
        }

        /// <summary>
        /// Tries the current object path first. Only on not found does it walk the full candidate
        /// list, which starts with that same path again. As in GetDataWithRangeForSHA1, an error
        /// other than not found stops the search.
        /// </summary>
        public string GetChecksumOfObject(string theSHA1, Bucket.StorageType theStorageType, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string ret = this.targetConnection.GetChecksumOfFileAtPath(GetObjectPathForSHA1(theSHA1, theStorageType), tcd, ref error);
            if(ret == null && error.Code == -2) {
                List<string> pathsToTry = GetPathsToTryForSHA1(theSHA1, theStorageType);
                foreach(string path in pathsToTry) {
                    ret = this.targetConnection.GetChecksumOfFileAtPath(path, tcd, ref error);
                    if(ret != null) {
                        break;
                    }
                    if(error.Code != -2) {
                        break;
                    }
                }
            }
            if(ret == null) {
                if(error.Code == -2) {
                    error = new FError(GetErrorDomain(), -2, "object not found at target for SHA1 " + theSHA1);
                }
                // The same mapping as in GetDataWithRangeForSHA1: an unrestored archived S3 object
                // is reported as ERROR_NOT_DOWNLOADABLE.
                if(error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -51002) && error.UserInfo.GetString("AmazonCode") != null && error.UserInfo.GetString("AmazonCode").Equals("InvalidObjectState")) {
                    error = new FError(GetErrorDomain(), FError.ERROR_NOT_DOWNLOADABLE, "S3 object " + theSHA1 + " not downloadable");
                }
            }
            return ret;
        }

        /// <summary>
        /// Lists every directory under all three objects directories. The listings themselves are
        /// discarded, so these calls matter only for what the connection keeps from them. The walk
        /// stops at the first failure.
        /// </summary>
        public bool EnsureCacheIsLoadedForObjectsDirectories(ref FError error) {
            List<string> objectsDirs = GetObjectsDirectories();
            foreach(string dir in objectsDirs) {
                if(!EnsureCacheIsLoadedForDirectory(dir, ref error)) {
                    return false;
                }
            }
            return true;
        }

        public bool ClearReferenceCounts(ref FError error) {
            return this.targetConnection.ClearReferenceCounts(ref error);
        }

        /// <summary>
        /// The plain objects and objects2 directories and the glacier objects directory.
        /// DeleteUnreferencedObjects and EnsureCacheIsLoadedForObjectsDirectories both use this
        /// list.
        /// </summary>
        private List<string> GetObjectsDirectories() {
            return new List<string>() {
                GetPathPrefix() + "/" + this.computerUUID + "/objects",
                GetPathPrefix() + "/" + this.computerUUID + "/objects2",
                GetPathPrefix() + "/glacier/" + this.computerUUID + "/objects",
            };
        }

        /// <summary>
        /// Depth-first: each subdirectory is listed fully before its next sibling is looked at, and
        /// recursion follows only items marked as directories.
        /// </summary>
        private bool EnsureCacheIsLoadedForDirectory(string dir, ref FError error) {
            Dictionary<string, Item> itemsByName = this.targetConnection.GetItemsByName(dir, this.targetConnectionDelegate.Target as TargetConnectionDelegate, ref error);
            if(itemsByName == null) {
                return false;
            }
            foreach(Item item in itemsByName.Values) {
                if(item.IsDirectory) {
                    string subdir = dir + "/" + item.Name;
                    if(!EnsureCacheIsLoadedForDirectory(subdir, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the ordered read candidates: the current path first, then the legacy layouts for
        /// the target type. For an SFTP SHA1 "ab12cd…" these are objects/ab/12cd…, then
        /// objects/ab12cd…, then objects/ab/12/cd…. Local adds objects2/ab/… and the flat objects/…
        /// only when they are not already in the list. Types with no branch here, such as AWS, get
        /// only the current path.
        /// </summary>
        private List<string> GetPathsToTryForSHA1(string theSHA1, Bucket.StorageType theStorageType) {
            List<string> ret = new List<string>();
            ret.Add(GetObjectPathForSHA1(theSHA1, theStorageType));
            if(this.target.TargetType.Equals(Selrinor.TargetType.SFTP)) {
                ret.Add(GetLegacy1SFTPObjectPathForSHA1(theSHA1));
                ret.Add(GetLegacy2SFTPObjectPathForSHA1(theSHA1));
            }
            if(this.target.TargetType.Equals(Selrinor.TargetType.Dropbox)) {
                ret.Add(GetLegacy1DropboxObjectPathForSHA1(theSHA1));
                ret.Add(GetLegacy2DropboxObjectPathForSHA1(theSHA1));
                ret.Add(GetLegacy3DropboxObjectPathForSHA1(theSHA1));
            }
            if(this.target.TargetType.Equals(Selrinor.TargetType.AmazonDrive)) {
                ret.Add(GetLegacyAmazonDriveObjectPathForSHA1(theSHA1));
            }
            if(this.target.TargetType.Equals(Selrinor.TargetType.GoogleDrive)) {
                ret.Add(GetLegacy1GoogleDriveObjectPathForSHA1(theSHA1));
            }
            if(this.target.TargetType.Equals(Selrinor.TargetType.OneDrive) || this.target.TargetType.Equals(Selrinor.TargetType.SharePoint)) {
                ret.Add(GetLegacy1OneDriveObjectPathForSHA1(theSHA1));
                ret.Add(GetLegacy2OneDriveObjectPathForSHA1(theSHA1));
            }
            if(this.target.TargetType.Equals(Selrinor.TargetType.Local)) {
                string path = GetPathPrefix() + "/" + this.computerUUID + "/objects2/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
                if(!ret.Contains(path)) {
                    ret.Add(path);
                }
                path = GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1;
                if(!ret.Contains(path)) {
                    ret.Add(path);
                }
            }
            return ret;
        }

        /// <summary>
        /// Entry layout at the offset: a string mime type, a string download name, a UInt64 length,
        /// then that many data bytes. The two strings are read and dropped, and only the data bytes
        /// are copied out. A length of 0 gives an empty buffer and success.
        /// </summary>
        private bool GetPackedDataFromStream(Stream theStream, long offset, MemoryStream theOutBuffer, ref FError error) {
            if(theOutBuffer.Length > 0 || theOutBuffer.Position > 0) {
                error = new FError(GetErrorDomain(), -1, "GetPackedDataFromStream: output buffer length must be zero");
                return false;
            }
            theStream.Position = offset;
            
            string mimeType = null;
            string downloadName = null;
            if(!StringIO.Read(ref mimeType, theStream, ref error)
               || !StringIO.Read(ref downloadName, theStream, ref error)) {
                log.Error("error reading mimeType or downloadName from buffered input stream: " + error);
                // Error -28 from the string reads is rewritten as -29 in this class's domain,
                // labelled as an invalid pack index entry offset.
                if(error.Code == -28) {
                    error = new FError(GetErrorDomain(), -29, "invalid pack index entry offset -- " + error);
                }
                return false;
            }
            
            UInt64 dataLen = 0;
            if(!IntegerIO.ReadUInt64(ref dataLen, theStream, ref error)) {
                return false;
            }
            
            if(dataLen > 0 && !Streams.CopyFromStreamToStream(theStream, theStream.Position, (long)dataLen, theOutBuffer, ref error)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Example: prefix "/b", computer C, bucket K gives "/b/C/bucketdata/K/refs/heads/master".
        /// </summary>
        private string GetMasterPathForBucketUUID(string theBucketUUID) {
            return GetPathPrefix() + "/" + this.computerUUID + "/bucketdata/" + theBucketUUID + "/refs/heads/master";
        }
        
        /// <summary>
        /// Uses the path part of the target endpoint. A bare "/" becomes empty, so joined paths
        /// begin "/C/..." and never "//C/...". For example, "/backups" gives "/backups/C/...".
        /// </summary>
        private string GetPathPrefix() {
            string path = Uris.GetPath(this.target.Endpoint);
            if(path.Equals("/")) {
                path = "";
            }
            return path;
        }
        
        /// <summary>
        /// For a 40-character SHA1, each target type picks a layout. SFTP, AmazonDrive, Local, B2
        /// and Wasabi use objects/ab/rest. Dropbox, OneDrive, SharePoint and GoogleDrive use
        /// objects2/ab/rest. AWS, S3Compatible and GoogleCloudStorage use objects/ab/rest, or
        /// glacier/objects/ab/rest for S3Glacier. Other SHA1 lengths and other types fall to the
        /// default at the end.
        /// </summary>
        private string GetObjectPathForSHA1(string theSHA1, Bucket.StorageType theStorageType) {
            if(this.target.TargetType == TargetType.SFTP && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.Dropbox && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects2/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.OneDrive || this.target.TargetType == TargetType.SharePoint) {
                if(theSHA1.Length == 40) {
                    return GetPathPrefix() + "/" + this.computerUUID + "/objects2/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
                }
            }

            if(this.target.TargetType == TargetType.AmazonDrive && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.Local && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.B2 && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.Wasabi && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.GoogleDrive && theSHA1.Length == 40) {
                return GetPathPrefix() + "/" + this.computerUUID + "/objects2/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
            }

            if(this.target.TargetType == TargetType.AWS || this.target.TargetType == TargetType.S3Compatible || this.target.TargetType == TargetType.GoogleCloudStorage) {
                if(theSHA1.Length == 40) {
                    // Throws a plain Exception, not an FError, so a storage type other than S3 or
                    // S3Glacier surfaces as an exception to every caller.
                    if(theStorageType != Bucket.StorageType.S3 && theStorageType != Bucket.StorageType.S3Glacier) {
                        throw new Exception("must be S3 or S3Glacier");
                    }
                    string glacierDir = theStorageType == Bucket.StorageType.S3 ? "" : "glacier/";
                    return GetPathPrefix() + "/" + glacierDir + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
                }
            }
            
            // The default path applies the same storage type rule and the same ab/rest split for
            // any SHA1 length. A SHA1 shorter than two characters makes Substring throw.
            if(theStorageType != Bucket.StorageType.S3 && theStorageType != Bucket.StorageType.S3Glacier) {
                throw new Exception("must be S3 or S3Glacier");
            }
            string defaultGlacierDir = theStorageType == Bucket.StorageType.S3 ? "" : "glacier/";
            return GetPathPrefix() + "/" + defaultGlacierDir + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
        }
        
        /// <summary>
        /// The legacy helpers below differ only in how the SHA1 is split under objects: flat, first
        /// two characters then the rest, or 2/2/rest. Several give identical strings under
        /// different names, and GetPathsToTryForSHA1 decides which of them each target type tries.
        /// </summary>
        private string GetLegacy1SFTPObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1;
        }
        
        private string GetLegacy2SFTPObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2, 2) + "/" + theSHA1.Substring(4);
        }
        
        private string GetLegacy1DropboxObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2, 2) + "/" + theSHA1.Substring(4);
        }

        private string GetLegacy2DropboxObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1;
        }

        private string GetLegacy3DropboxObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
        }

        private string GetLegacyAmazonDriveObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1;
        }

        private string GetLegacy1GoogleDriveObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
        }

        private string GetLegacy1OneDriveObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);
        }

        private string GetLegacy2OneDriveObjectPathForSHA1(string theSHA1) {
            return GetPathPrefix() + "/" + this.computerUUID + "/objects/" + theSHA1;
        }

        /// <summary>
        /// Reads the local cache file first and downloads only on a cache miss. A miss is not
        /// reported to the caller, since the download replaces its error. A downloaded pack is
        /// written back to the cache only when saveToCache is set.
        /// </summary>
        private bool GetPackDataForPackIdAndSuffix(PackId thePackId, string theSuffix, Bucket.StorageType theStorageType, MemoryStream theOutBuffer, bool saveToCache, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string cachePath = GetCachePathForPackIdAndSuffix(thePackId, theSuffix, theStorageType, ref error);
            if(cachePath == null) {
                return false;
            }
            bool ret = FileManager.SharedFileManager.GetContentsOfFile(cachePath, theOutBuffer, ref error);
            bool foundInCache = ret;
            if(!ret) {
                log.Debug("downloading " + theSuffix + " " + thePackId);
                string s3PackPath = GetS3PathForPackIdAndSuffix(thePackId, theSuffix, theStorageType, ref error);
                if(s3PackPath == null) {
                    return false;
                }
                // The download fills the same buffer that the failed cache read was given.
                ret = this.targetConnection.GetContentsOfFile(s3PackPath, theOutBuffer, null, tcd, ref error);
                if(!ret) {
                    if(error.Code == -2) {
                        error = new FError(GetErrorDomain(), -2, thePackId + " not found at destination");
                    }
                    if(error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), -51002) && error.UserInfo.GetString("AmazonCode") != null && error.UserInfo.GetString("AmazonCode").Equals("InvalidObjectState")) {
                        error = new FError(GetErrorDomain(), FError.ERROR_NOT_DOWNLOADABLE, "pack " + thePackId + " not downloadable");
                    }
                }
            }
            // A cache write failure is only logged; the data was obtained, so the method still
            // returns true.
            if(ret && !foundInCache && saveToCache) {
                if(!(FileManager.SharedFileManager.EnsureParentPathExistsForPath(cachePath, ref error)
                     && FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), theOutBuffer, 0, theOutBuffer.Length, cachePath, ref error))) {
                    log.Error("error writing cache file " + cachePath + ": " + error);
                }
            }
            
            return ret;
        }
        
        /// <summary>
        /// Writes to the target first and caches only after that write succeeds, so the cache never
        /// holds a pack the target lacks. A failed cache write is logged and does not change the
        /// result.
        /// </summary>
        private bool PutDataForPackIdAndSuffix(MemoryStream stream, long offset, long length, PackId thePackId, string theSuffix, Bucket.StorageType theStorageType, bool theSaveToCache, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            string s3PackPath = GetS3PathForPackIdAndSuffix(thePackId, theSuffix, theStorageType, ref error);
            if(s3PackPath == null) {
                return false;
            }
            if(!this.targetConnection.WriteDataToFile(stream, offset, length, s3PackPath, null, tcd, ref error)) {
                return false;
            }
            if(theSaveToCache) {
                // The storage type has already passed GetS3PathForPackIdAndSuffix, which accepts
                // the same types, so this lookup does not return null here.
                string cachePath = GetCachePathForPackIdAndSuffix(thePackId, theSuffix, theStorageType, ref error);
                if(cachePath == null) {
                    return false;
                }
                if(!FileManager.SharedFileManager.EnsureParentPathExistsForPath(cachePath, ref error)
                   || !FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), stream, offset, length, cachePath, ref error)) {
                    log.Error("error writing cache file " + cachePath + ": " + error);
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the local cache copy before the remote file, so a remote failure never leaves a
        /// cache copy of a deleted pack. A missing cache file is skipped, and a failed cache
        /// removal stops before the remote delete.
        /// </summary>
        private bool DeleteDataForPackIdAndSuffix(PackId thePackId, string theSuffix, Bucket.StorageType theStorageType, ref FError error) {
            TargetConnectionDelegate tcd = this.targetConnectionDelegate.Target as TargetConnectionDelegate;

            switch(theStorageType) {
                case Bucket.StorageType.S3:
                case Bucket.StorageType.S3Glacier:
                    // delete the cacheFile
                    string cachePath = GetCachePathForPackIdAndSuffix(thePackId, theSuffix, theStorageType, ref error);
                    if(cachePath == null) {
                        return false;
                    }
                    if(FileManager.SharedFileManager.ItemExistsAtPath(cachePath) && !FileManager.SharedFileManager.RemoveItemAtPath(cachePath, ref error)) {
                        return false;
                    }
                    string s3PackPath = GetS3PathForPackIdAndSuffix(thePackId, theSuffix, theStorageType, ref error);
                    if(s3PackPath == null) {
                        return false;
                    }
                    return this.targetConnection.RemoveItem(s3PackPath, tcd, ref error);
                default:
                    error = new FError(GetErrorDomain(), -1, "can only delete S3 or S3Glacier packs");
                    return false;
            }
        }
        
        /// <summary>
        /// Splits the pack SHA1 after two characters to spread files over subdirectories. Example:
        /// pack set P and SHA1 "ab12…" with suffix "pack" give
        /// &lt;library&gt;/Cache/&lt;target&gt;/&lt;computer&gt;/packsets/P/ab/12….pack. Storage
        /// types other than S3 and S3Glacier get null and an error.
        /// </summary>
        private string GetCachePathForPackIdAndSuffix(PackId thePackId, string theSuffix, Bucket.StorageType theStorageType, ref FError error) {
            switch(theStorageType) {
                case Bucket.StorageType.S3:
                case Bucket.StorageType.S3Glacier:
                    string cacheDir = GetCacheDirectory(theStorageType, thePackId.PackSetName);
                    return cacheDir + "/" + thePackId.PackSHA1.Substring(0, 2) + "/" + thePackId.PackSHA1.Substring(2) + "." + theSuffix;
                default:
                    error = new FError(GetErrorDomain(), -1, "can only delete S3 or S3Glacier packs");
                    return null;
            }
        }
        
        /// <summary>
        /// S3Glacier inserts "/glacier" directly after Cache; every other storage type uses the
        /// plain cache tree.
        /// </summary>
        private string GetCacheDirectory(Bucket.StorageType theStorageType, string thePackSetName) {
            string glacierDir = theStorageType == Bucket.StorageType.S3Glacier ? "/glacier" : "";
            return UserLibrary.GetArqUserLibraryPath() + "/Cache" + glacierDir + "/" + this.target.UUID + "/" + computerUUID + "/packsets/" + thePackSetName;
        }
        
        /// <summary>
        /// Remote pack files sit flat in the pack set directory as &lt;sha1&gt;.&lt;suffix&gt;,
        /// matching GetPacksetDir, so GetPackIds and IsSuspiciousIndex see the files written here.
        /// </summary>
        private string GetS3PathForPackIdAndSuffix(PackId thePackId, string theSuffix, Bucket.StorageType theStorageType, ref FError error) {
            switch(theStorageType) {
                case Bucket.StorageType.S3:
                case Bucket.StorageType.S3Glacier:
                    string glacierDir = theStorageType == Bucket.StorageType.S3Glacier ? "/glacier" : "";
                    return GetPathPrefix() + glacierDir + "/" + this.computerUUID + "/packsets/" + thePackId.PackSetName + "/" + thePackId.PackSHA1 + "." + theSuffix;
                default:
                    error = new FError(GetErrorDomain(), -1, "can only delete S3 or S3Glacier packs");
                    return null;
            }
        }
    }
}
