/*
 * Creates, loads, saves and deletes bucket property lists on a backup target through one shared
 * factory instance. SaveBucket serialises a bucket to XML, encrypts it with an object encryptor
 * and stores it behind a literal "encrypted" prefix. NewBucket reverses that: it strips the
 * prefix, decrypts, and parses the XML into a DictNode that becomes a Bucket. CreateBucket goes
 * through SaveBucket, and DestroyBucket deletes the plist and may also re-save it. Registered
 * listeners hear of each successful save or delete, and failures come back as null or false with
 * details in the ref FError.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;

namespace Selrinor {
    public class BucketFactory {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built once at type initialisation, and the constructor is private, so SharedFactory is
        /// the only instance callers can reach.
        /// </summary>
        private static BucketFactory sharedFactory = new BucketFactory();
        public static BucketFactory SharedFactory {
            get {
                return sharedFactory;
            }
        }

        /// <summary>
        /// A set, so adding the same listener twice registers it once. Listeners must not add or
        /// remove themselves from inside a callback, because the set is enumerated directly while
        /// notifying.
        /// </summary>
        private HashSet<BucketFactoryChangeListener> changeListeners = new HashSet<BucketFactoryChangeListener>();

        private BucketFactory() {
        }

        /// <summary>
        /// Domain used for the FError that UpdateLocalMountPoint creates here; plist parse failures
        /// in NewBucket use Bucket's domain instead.
        /// </summary>
        public string GetErrorDomain() {
            return "BucketFactoryErrorDomain";
        }

        public void AddListener(BucketFactoryChangeListener l) {
            changeListeners.Add(l);
        }
        public void RemoveListener(BucketFactoryChangeListener l) {
            changeListeners.Remove(l);
        }

        /// <summary>
        /// Resolves the mount point of thePath first, so a path whose mount point cannot be found
        /// yields null before anything is written. The new bucket gets a fresh random UUID and is
        /// named after the last path component, e.g. "/data/Photos" gives "Photos". It is persisted
        /// immediately, and a failed save returns null rather than an unsaved bucket.
        /// </summary>
        public Bucket CreateBucket(Target theTarget, string theComputerUUID, string thePath, HashSet<string> theIgnoredPaths, Bucket.StorageType theStorageType, ref FError error) {
            string mountPoint = FileManager.SharedFileManager.GetMountPointForPath(thePath, ref error);
            if (mountPoint == null) {
                return null;
            }

            Bucket bucket = new Bucket(theTarget, Strings.StringWithRandomUUID(), Strings.GetLastPathComponent(thePath), theComputerUUID, thePath, theIgnoredPaths, mountPoint, theStorageType);
            if (!SaveBucket(bucket, ref error)) {
                return null;
            }
            return bucket;
        }

        /// <summary>
        /// Looks up the per-computer encryption password on the target, then defers to the overload
        /// that takes the password directly.
        /// </summary>
        public List<Bucket> GetBuckets(Target theTarget, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            string encryptionPassword = theTarget.GetEncryptionPasswordForComputerUUID(theComputerUUID, ref error);
            if (encryptionPassword == null) {
                return null;
            }
            return GetBuckets(theTarget, theComputerUUID, encryptionPassword, theTCD, ref error);
        }
        /// <summary>
        /// Opens its own connection and loads every bucket UUID listed for the computer. No UUIDs
        /// gives an empty list, not null.
        /// </summary>
        public List<Bucket> GetBuckets(Target theTarget, string theComputerUUID, string theEncryptionPassword, TargetConnectionDelegate theTCD, ref FError error) {
            List<Bucket> ret = new List<Bucket>();
            TargetConnection conn = TargetConnection.NewTargetConnection(theTarget, ref error);
            if (conn == null) {
                return null;
            }
            List<string> bucketUUIDs = conn.GetBucketUUIDs(theComputerUUID, false, theTCD, ref error);
            if (bucketUUIDs == null) {
                return null;
            }
            foreach (string bucketUUID in bucketUUIDs) {
                Bucket bucket = this.NewBucket(theTarget, conn, theComputerUUID, bucketUUID, theEncryptionPassword, ref error);
                if (bucket == null) {
                    // A bucket whose load fails with code -2 is skipped and the loop continues.
                    // Any other failure discards the buckets gathered so far and returns null.
                    if (error.Code == -2) {
                        continue;
                    }
                    return null;
                }
                ret.Add(bucket);
            }
            return ret;
        }

        /// <summary>
        /// Returns a bucket whose LocalMountPoint matches the current mount point of its LocalPath.
        /// It does not save anything, so a caller that wants the change kept must pass the result
        /// to SaveBucket.
        /// </summary>
        public Bucket UpdateLocalMountPoint(Bucket theBucket, TargetConnectionDelegate theTCD, ref FError error) {
            if (theBucket.LocalPath == null) {
                error = new FError(this.GetErrorDomain(), -1, "missing bucket local path");
                return null;
            }
            string localMountPoint = FileManager.SharedFileManager.GetMountPointForPath(theBucket.LocalPath, ref error);
            if (localMountPoint == null) {
                return null;
            }
            Bucket bucket = null;
            // If the stored mount point is missing or differs, a new Bucket is built with every
            // other field copied. Otherwise the same instance comes back, so callers can compare
            // references to see whether anything changed.
            if (theBucket.LocalMountPoint == null || !theBucket.LocalMountPoint.Equals(localMountPoint)) {
                log.Info("setting bucket's localMountPoint");
                bucket = new Bucket(theBucket.Target, theBucket.BucketUUID, theBucket.BucketName, theBucket.ComputerUUID, theBucket.LocalPath, localMountPoint, theBucket.BucketStorageType, theBucket.VaultName, theBucket.VaultCreatedDate, theBucket.PlistDeletedDate, theBucket.IgnoredRelativePaths, theBucket.BucketExcludeSet, theBucket.SkipDuringBackup, theBucket.SkipIfNotMounted);
            } else {
                bucket = theBucket;
            }
            return bucket;
        }

        private Bucket NewBucket(Target theTarget, TargetConnection theTargetConnection, string theComputerUUID, string theBucketUUID, string theEncryptionPassword, ref FError error) {
            // The encryptor is created before the plist is fetched, so an encryptor failure aborts
            // even if the stored plist is not encrypted.
            ObjectEncryptor objectEncryptor = ObjectEncryptor.NewObjectEncryptor(theTarget, theComputerUUID, Encoding.ASCII.GetBytes("BucketPL"), (TargetConnectionDelegate)null, ref error, theEncryptionPassword);
            if (objectEncryptor == null) {
                return null;
            }
            byte[] bucketData = theTargetConnection.GetBucketPlistData(theComputerUUID, theBucketUUID, false, null, ref error);
            if (bucketData == null) {
                return null;
            }

            // decrypt if encrypted:
            int prefixLength = 9;
            // Only blobs of at least nine bytes are checked for the nine-byte "encrypted" tag.
            // Shorter ones, and ones without the tag, go straight to XML parsing as plaintext.
            if (bucketData.Length < prefixLength) {
                prefixLength = bucketData.Length;
            }
            if (prefixLength >= 9) {
                using (MemoryStream targetStream = new MemoryStream(bucketData)) {
                    byte[] prefix = new byte[9];
                    targetStream.Read(prefix, 0, prefix.Length);
                    if (Encoding.UTF8.GetString(prefix).Equals("encrypted")) {
                        log.Debug("decrypting bucket plist; encrypted plist sha1=" + SHA1Hash.HashData(bucketData));
                        using (MemoryStream bucketPlist = new MemoryStream()) {
                            // Decrypts everything after the tag. For a 100-byte blob, that is
                            // offset 9 with length 91, written into a fresh buffer that then
                            // replaces bucketData.
                            if (!objectEncryptor.DecryptObjectIntoBuffer(targetStream, 9, targetStream.Length - 9, bucketPlist, ref error)) {
                                return null;
                            }
                            bucketData = bucketPlist.ToArray();
                        }
                    }
                }
            }
            // pass 1: convert to Dictionary
            DictNode dn = DictNode.DictNodeWithXMLData(bucketData, ref error);
            // The raw bytes are logged as text to aid diagnosis, and the parser's error is
            // replaced with code -23 naming both UUIDs.
            if (dn == null) {
                log.Debug("error parsing XML data into DictNode: " + error);
                string str = Encoding.UTF8.GetString(bucketData);
                log.Debug("invalid XML: " + str);
                error = new FError(Bucket.GetErrorDomain(), -23, theComputerUUID + " " + theBucketUUID + " not valid XML");
                return null;
            }

            // pass 2: convert Dictionary into Bucket
            return new Bucket(theTarget, dn);
        }

        /// <summary>
        /// The return value only says whether the check ran. The answer is in
        /// outCompleteHeadExists, which stays false unless the head commit loads and is complete.
        /// </summary>
        public bool CompleteHeadExistsForBucket(Bucket theBucket, ref bool outCompleteHeadExists, ref FError error) {
            outCompleteHeadExists = false;
            using (Repo repo = Repo.NewRepo(theBucket, null, null, null, ref error)) {
                if (repo == null) {
                    return false;
                }
                FError localError = null;
                BlobKey headBlobKey = repo.GetHeadBlobKey(ref localError);
                if (headBlobKey == null) {
                    // Head lookup uses a local error so that code -2 counts as a successful check
                    // reporting no complete head. Any other head error is passed back and the
                    // method returns false.
                    if (localError.Code == -2) {
                        outCompleteHeadExists = false;
                        return true;
                    }
                    error = localError;
                    return false;
                }
                Commit commit = repo.GetCommit(headBlobKey, ref error);
                if (commit == null) {
                    return false;
                }

                if (!commit.IsComplete) {
                    outCompleteHeadExists = false;
                    return true;
                }
                outCompleteHeadExists = true;
                return true;
            }
        }

        public bool SaveBucket(Bucket theBucket, ref FError error) {
            // Read before anything else and passed to SaveBucketPlistData, so a bucket stamped as
            // deleted is written with that flag set.
            bool plistWasDeleted = theBucket.PlistDeletedDate.HasValue;

            byte[] bucketData = theBucket.ToXMLData();

            string encryptionPassword = theBucket.Target.GetEncryptionPasswordForComputerUUID(theBucket.ComputerUUID, ref error);
            if (encryptionPassword == null) {
                return false;
            }

            ObjectEncryptor objectEncryptor = ObjectEncryptor.NewObjectEncryptor(theBucket.Target, theBucket.ComputerUUID, Encoding.ASCII.GetBytes("BucketPL"), (TargetConnectionDelegate)null, ref error);
            if (objectEncryptor == null) {
                return false;
            }

            using (MemoryStream bucketPlist = new MemoryStream(bucketData)) {
                using (MemoryStream encryptedPlist = new MemoryStream()) {
                    // Version 1 encryptors use the V1 path. Any other version writes a V2 object
                    // with no extra arguments.
                    if (objectEncryptor.EncryptionVersion == 1) {
                        if (!objectEncryptor.EncryptV1DataIntoBuffer(bucketPlist, 0, bucketPlist.Length, encryptedPlist, ref error)) {
                            return false;
                        }
                    } else {
                        if (!objectEncryptor.WriteV2EncryptedObjectFromDataIntoBuffer(bucketPlist, 0, bucketPlist.Length, null, null, encryptedPlist, ref error)) {
                            return false;
                        }
                    }
                    bucketData = encryptedPlist.ToArray();
                }
            }

            // Embed "encrypted" string in bucket plist so that it can be distinguished from unencrypted plists:
            byte[] taggedEncryptedBucketPlist = null;
            // Output is the UTF-8 bytes of "encrypted" followed by the ciphertext, which is
            // exactly the layout NewBucket checks for when loading.
            using (MemoryStream mStream = new MemoryStream()) {
                byte[] prefix = Encoding.UTF8.GetBytes("encrypted");
                mStream.Write(prefix, 0, prefix.Length);
                mStream.Write(bucketData, 0, bucketData.Length);
                taggedEncryptedBucketPlist = mStream.ToArray();
            }

            bool ret = true;
            TargetConnection conn = TargetConnection.NewTargetConnection(theBucket.Target, ref error);
            if (conn == null) {
                return false;
            }
            // Listeners are told only when the target reports the plist was saved. A failed save
            // notifies no one.
            ret = conn.SaveBucketPlistData(taggedEncryptedBucketPlist, theBucket.ComputerUUID, theBucket.BucketUUID, plistWasDeleted, null, ref error);
            if (ret) {
                foreach (BucketFactoryChangeListener listener in changeListeners) {
                    listener.BucketWasSaved(theBucket);
                }
            }
            return ret;
        }

        /// <summary>
        /// Glacier buckets take two calls to remove fully, while other buckets lose their plist in
        /// one call. Listeners are told of the deletion only after the relevant step succeeds.
        /// </summary>
        public bool DestroyBucket(Bucket theBucket, ref FError error) {
            TargetConnection conn = TargetConnection.NewTargetConnection(theBucket.Target, ref error);
            if (conn == null) {
                return false;
            }
            // On the first Glacier call, PlistDeletedDate is still unset. The plist is deleted
            // with the flag false, stamped with the current UTC time, and saved again. Because of
            // that stamp, SaveBucket writes it with the deleted flag and listeners get a save
            // notice before the delete notice.
            if (theBucket.BucketStorageType == Bucket.StorageType.Glacier) {
                if (!theBucket.PlistDeletedDate.HasValue) {
                    if (!conn.DeleteBucketPlistData(theBucket.ComputerUUID, theBucket.BucketUUID, false, null, ref error)) {
                        return false;
                    }
                    theBucket.PlistDeletedDate = DateTime.UtcNow;
                    if (!this.SaveBucket(theBucket, ref error)) {
                        return false;
                    }
                } else {
                    // When PlistDeletedDate is already set, only the plist delete is repeated,
                    // with the flag true, and the bucket is not saved again.
                    if (!conn.DeleteBucketPlistData(theBucket.ComputerUUID, theBucket.BucketUUID, true, null, ref error)) {
                        return false;
                    }
                }
            } else {
                if (!conn.DeleteBucketPlistData(theBucket.ComputerUUID, theBucket.BucketUUID, false, null, ref error)) {
                    return false;
                }
                // For non-Glacier buckets, this runs only after their plist delete succeeds.
                new BucketDataDeleter(theBucket, conn);
            }
            foreach (BucketFactoryChangeListener listener in changeListeners) {
                listener.BucketWasDeleted(theBucket);
            }
            return true;
        }
    }
}
