/*
 * Manages a backup repository for one bucket. Commits and trees go into an encrypted trees pack
 * set. File blobs go into a blobs pack set or, when they reach the pack item size limit, into
 * unpacked storage reached through Fark. Reads try the pack sets first and fall back to Fark, and
 * writes check for an existing copy before storing. The head blob key names the newest commit:
 * SetHeadBlobKey commits both pack sets and reads the commit back before moving the head, then
 * polls until the store returns the new value. GetCondensedBlobKeyListForHead, DeleteCommit and
 * the Validate methods build on these reads and writes, and the validation methods keep a local
 * record of dates to limit how often stored blobs are rechecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Selrinor;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace Selrinor
{
    /// <summary>
    /// Acts as the activity listener for its own Fark and both pack sets, and forwards what they
    /// report to the RepoActivityListener given at creation. Instances come only from NewRepo,
    /// which returns null when any dependency fails to open.
    /// </summary>
    public class Repo : FarkActivityListener, PackSetActivityListener, IDisposable
    {
        /// <summary>
        /// Upper bound on head re-reads in SetHeadBlobKey. The counter is pre-incremented and
        /// compared with &gt;, so the loop gives up on the 21st check that does not return the
        /// expected key.
        /// </summary>
        private const int MAX_CONSISTENCY_TRIES = 20;

        /// <summary>
        /// DidValidateBlobKey treats a blob checked within this many days as still good. A blob
        /// last validated 100 days ago is skipped; one validated 200 days ago is checked again.
        /// </summary>
        private const int REVALIDATE_INTERVAL_DAYS = 180;

        /// <summary>
        /// Number of leading bytes fetched from an unpacked v2 object, so its IVs can be parsed
        /// without downloading the whole object.
        /// </summary>
        private const int ENCRYPTED_OBJECT_HEADER_LEN = 116;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        Bucket bucket = null;
        /// <summary>
        /// Both delegates are held through WeakReference, so the repo does not keep them alive.
        /// Target becomes null once they are collected, which is why each use tests it with is
        /// before calling it.
        /// </summary>
        WeakReference targetConnectionDelegate = null;
        WeakReference repoDelegate = null;
        /// <summary>
        /// Null is allowed; every forwarding method below checks it before calling.
        /// </summary>
        RepoActivityListener repoActivityListener = null;
        ObjectEncryptor encryptor = null;
        Fark fark = null;
        /// <summary>
        /// Holds both commits and trees. It is always created with S3 storage and its flag set to
        /// true, whatever the bucket's own storage type.
        /// </summary>
        SynchronousPackSet treesPackSet = null;
        /// <summary>
        /// Holds blobs shorter than PackSet.MaxPackItemSizeBytes; larger blobs are written straight
        /// to Fark.
        /// </summary>
        SynchronousPackSet blobsPackSet = null;
        /// <summary>
        /// Local record of when each SHA1 was last validated. DidValidateBlobKey reads it, and the
        /// private Validate methods write it after a successful check.
        /// </summary>
        ValidatedSHA1sDB validatedSHA1sDB = null;

        /// <summary>
        /// Private, so a Repo can only be obtained through NewRepo, which runs Init and checks its
        /// result.
        /// </summary>
        private Repo()
        {
        }

        public static BlobKey.BlobKeyCompressionType DefaultBlobKeyCompressionType
        {
            get
            {
                // The same LZ4 type that PutTree uses for every tree.
                return BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4;
            }
        }

        public static Repo NewRepo(Bucket theBucket, TargetConnectionDelegate theTCD, RepoDelegate theRepoDelegate, RepoActivityListener theActivityListener, ref FError error)
        {
            // Returns either a fully initialised repo or null with error set; no partly built
            // instance is handed out.
            return new Repo().Init(theBucket, theTCD, theRepoDelegate, theActivityListener, ref error);
        }

        Repo Init(Bucket theBucket, TargetConnectionDelegate theTCD, RepoDelegate theRepoDelegate, RepoActivityListener theActivityListener, ref FError error)
        {
            bucket = theBucket;
            targetConnectionDelegate = new WeakReference(theTCD);
            repoDelegate = new WeakReference(theRepoDelegate);
            repoActivityListener = theActivityListener;
            // Dependencies are built in order, and the first factory that returns null leaves its
            // error in error and makes Init return null. The encryptor is built first because both
            // pack sets take it, and Fark comes before the pack sets because they are built on it.
            // Each receives this as its listener.
            encryptor = ObjectEncryptor.NewObjectEncryptor(theBucket.Target, theBucket.ComputerUUID, theTCD, ref error);
            if (encryptor == null)
            {
                return null;
            }
            fark = Fark.NewFark(theBucket.Target, theBucket.ComputerUUID, this, theTCD, ref error);
            if (fark == null)
            {
                return null;
            }
            // The pack set is named from the bucket UUID plus "-trees", so every bucket gets its
            // own trees set.
            treesPackSet = SynchronousPackSet.NewSynchronousPackSet(fark, Bucket.StorageType.S3, bucket.BucketUUID + "-trees", encryptor, true, this, ref error);
            if (treesPackSet == null)
            {
                return null;
            }
            // A Glacier bucket keeps its blobs pack set under S3Glacier; any other storage type is
            // used unchanged. The same mapping is repeated wherever this class needs a storage
            // type for new blobs.
            Bucket.StorageType blobsStorageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;
            blobsPackSet = SynchronousPackSet.NewSynchronousPackSet(fark, blobsStorageType, bucket.BucketUUID + "-blobs", encryptor, false, this, ref error);
            if (blobsPackSet == null)
            {
                return null;
            }
            // Keyed by the target's UUID rather than the bucket's UUID.
            validatedSHA1sDB = ValidatedSHA1sDB.NewValidatedSHA1sDB(theBucket.Target.UUID, ref error);
            if (validatedSHA1sDB == null)
            {
                return null;
            }
            return this;
        }

        public string GetErrorDomain()
        {
            // Domain string for every FError this class creates. Callers match codes with
            // IsErrorWithDomainAndCode(GetErrorDomain(), ...).
            return "RepoErrorDomain";
        }
        public int ObjectEncryptorVersion {
            get
            {
                // A value of 1 selects the v1 write paths in PutCommit and PutTree; any other
                // value takes the v2 paths.
                return encryptor.EncryptionVersion;
            }
        }

        public Bucket Bucket
        {
            get
            {
                return this.bucket;
            }
        }

        public BlobKey GetHeadBlobKey(ref FError error)
        {
            // Fark's not-found error is rewritten to RepoBlobNotFound in this repo's domain.
            // SetHeadBlobKey relies on this to tell a bucket with no head yet from a real failure.
            // Other errors pass through unchanged, and the result is logged even when it is null.
            BlobKey ret = fark.GetHeadBlobKey(bucket.BucketUUID, ref error);
            if (ret == null && error.IsErrorWithDomainAndCode(fark.GetErrorDomain(), (int)FarkErrorCode.ObjectNotFound))
            {
                log.Debug("no head blob key found for " + bucket.BucketUUID);
                error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoBlobNotFound, "head blob key not found for bucket " + bucket.BucketUUID);
            }
            log.Debug("head blob key for " + bucket.BucketUUID + " = " + ret);
            return ret;
        }
        public Commit GetCommit(BlobKey theBlobKey, ref FError error)
        {
            ulong dataSize = 0;
            // Convenience overload that discards the decrypted size.
            return GetCommit(theBlobKey, ref dataSize, ref error);
        }
        /// <summary>
        /// Commits are read from the trees pack set, decrypted and parsed with no decompression
        /// step, which matches PutCommit storing them uncompressed. dataSize receives the decrypted
        /// length, so a commit whose plaintext is 2,048 bytes sets it to 2,048. It is left
        /// unchanged on any failure.
        /// </summary>
        public Commit GetCommit(BlobKey theBlobKey, ref ulong dataSize, ref FError error)
        {
            log.Debug("getting Commit " + theBlobKey.SHA1);
            using (MemoryStream encryptedData = new MemoryStream())
            {
                if (!treesPackSet.GetDataForSHA1(theBlobKey.SHA1, true, encryptedData, ref error))
                {
                    // Only the pack set's not-found code is translated to RepoBlobNotFound; other
                    // pack set errors reach the caller unchanged.
                    if (error.IsErrorWithDomainAndCode(treesPackSet.GetErrorDomain(), (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1))
                    {
                        error = new FError(GetErrorDomain(),
                            (int)RepoErrorCode.RepoBlobNotFound,
                            "backup record " + theBlobKey.SHA1 + " not found");
                    }
                    return null;
                }
                log.Debug("encrypted commit data: " + encryptedData.Length + " bytes");

                using (MemoryStream unencryptedData = new MemoryStream())
                {
                    if (!DecryptIntoBuffer(encryptedData, 0, encryptedData.Length, unencryptedData, ref error))
                    {
                        return null;
                    }
                    // Rewound so Commit.NewCommit parses from the first byte, wherever decryption
                    // left the position.
                    unencryptedData.Position = 0;
                    dataSize = (ulong)unencryptedData.Length;
                    return Commit.NewCommit(unencryptedData, ref error);
                }
            }
        }
        public Tree GetTree(BlobKey theBlobKey, ref FError error)
        {
            ulong dataSize = 0;
            // Convenience overload that discards the uncompressed size.
            return GetTree(theBlobKey, ref dataSize, ref error);
        }
        /// <summary>
        /// Trees take one more step than commits. After decryption, the bytes are uncompressed
        /// using the compression type stored in the BlobKey, so a key carrying the wrong type fails
        /// with RepoCompressionFailed. dataSize is the uncompressed length.
        /// </summary>
        public Tree GetTree(BlobKey theBlobKey, ref ulong dataSize, ref FError error)
        {
            log.Debug("getting tree " + theBlobKey.SHA1);
            using (MemoryStream encryptedData = new MemoryStream())
            {
                if (!treesPackSet.GetDataForSHA1(theBlobKey.SHA1, true, encryptedData, ref error))
                {
                    if (error.IsErrorWithDomainAndCode(treesPackSet.GetErrorDomain(), (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1))
                    {
                        error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoBlobNotFound, "tree " + theBlobKey.SHA1 + " not found");
                    }
                    return null;
                }

                using (MemoryStream compressedData = new MemoryStream())
                {
                    if (!DecryptIntoBuffer(encryptedData, 0, encryptedData.Length, compressedData, ref error))
                    {
                        // Keeps the decryptor's domain and code and adds the tree SHA1 to the
                        // front of the description.
                        error = new FError(error.Domain, error.Code, "unable to decrypt tree " + theBlobKey.SHA1 + ": " + error.Description);
                        return null;
                    }
                    using (MemoryStream decompressedData = new MemoryStream())
                    {
                        if (!MemoryStreams.UncompressAllBytesIntoBuffer(compressedData, theBlobKey.CompressionType, decompressedData, ref error))
                        {
                            error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoCompressionFailed, "unable to uncompress data for tree " + theBlobKey.SHA1 + ": " + error.Description);
                            return null;
                        }
                        // Rewound so Tree.NewTree reads from the start of the uncompressed bytes.
                        decompressedData.Position = 0;
                        dataSize = (ulong)decompressedData.Length;
                        return Tree.NewTree(decompressedData, ref error);
                    }
                }
            }
        }
        public bool ContainsBlobInCacheForBlobKey(ref bool contains, BlobKey theBlobKey, ref bool isPacked, ref FError error)
        {
            ulong dataSize = 0;
            // Overload for callers that only need isPacked.
            return ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref dataSize, ref isPacked, ref error);
        }
        public bool ContainsBlobInCacheForBlobKey(ref bool contains, BlobKey theBlobKey, ref ulong dataSize, ref FError error)
        {
            bool isPacked = false;
            // Overload for callers that only need the size; isPacked is discarded.
            return ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref dataSize, ref isPacked, ref error);
        }
        /// <summary>
        /// Answers in two parts. The return value says whether the lookup ran without error, and
        /// contains carries the answer. The blobs pack set is checked first, then Glacier keys,
        /// then Fark's cache. isPacked is only ever set to true here, so callers must start it at
        /// false.
        /// </summary>
        public bool ContainsBlobInCacheForBlobKey(ref bool contains, BlobKey theBlobKey, ref ulong dataSize, ref bool isPacked, ref FError error)
        {
            if (theBlobKey == null)
            {
                error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoInvalidParameter, "containsBlobForBlobKey: theBlobKey is null");
                return false;
            }
            // When found, the pack set fills in dataSize.
            if (!blobsPackSet.ContainsBlobForSHA1(ref contains, theBlobKey.SHA1, ref dataSize, ref error))
            {
                return false;
            }
            if (contains)
            {
                isPacked = true;
                return true;
            }
            // A Glacier key counts as present without any lookup. dataSize is left as the caller
            // passed it.
            if (theBlobKey.StorageType == Bucket.StorageType.Glacier)
            {
                // Can't tell whether it's there or not, so just return true.
                contains = true;
                return true;
            }

            // Unpacked objects are looked up in Fark by SHA1 and the key's own storage type, which
            // can differ from the bucket's.
            return fark.ContainsObjectInCache(ref contains, theBlobKey.SHA1, theBlobKey.StorageType, ref dataSize, ref error);
        }

        public bool ContainsBlobsInCacheForBlobKeys(ref bool contains, List<BlobKey> blobKeys, ref FError error)
        {
            // An empty list leaves contains true. The loop stops at the first key reported
            // missing, leaving contains false. A lookup error returns false, with contains holding
            // whatever the failed lookup left in it.
            contains = true;
            foreach (BlobKey bk in blobKeys)
            {
                bool isPacked = false;
                if (!ContainsBlobInCacheForBlobKey(ref contains, bk, ref isPacked, ref error))
                {
                    return false;
                }
                if (!contains)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// The object may be in the blobs pack set, the trees pack set, or unpacked in Fark, so
        /// each is tried in that order. Only a not-found result moves on to the next source; any
        /// other failure is returned at once. alreadyRestoredOrRestoring is whatever the successful
        /// call reported.
        /// </summary>
        public bool RestoreObject(BlobKey theBlobKey, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, ref FError error)
        {
            // Don't know whether it's in packset or not, so try restoring packset for SHA1 first.
            FError packSetError = null;
            if (!blobsPackSet.RestorePackForBlobWithSHA1(theBlobKey.SHA1, theDays, theTier, ref alreadyRestoredOrRestoring, ref packSetError))
            {
                // Only the error code is compared, not its domain. The same packSetError variable
                // is reused for the trees attempt below.
                if (packSetError.Code != (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1)
                {
                    error = packSetError;
                    return false;
                }
                if (!treesPackSet.RestorePackForBlobWithSHA1(theBlobKey.SHA1, theDays, theTier, ref alreadyRestoredOrRestoring, ref packSetError))
                {
                    if (packSetError.Code != (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1)
                    {
                        error = packSetError;
                        return false;
                    }
                    // Last resort: Fark restores the unpacked object using the key's own storage
                    // type, and its error is returned unchanged.
                    if (!fark.RestoreObjectForSHA1(theBlobKey.SHA1, theDays, theTier, theBlobKey.StorageType, ref alreadyRestoredOrRestoring, ref error))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public bool GetData(BlobKey theBlobKey, MemoryStream theOutBuffer, ref FError error)
        {
            // Glacier keys are refused, because their data cannot be read directly. Callers go
            // through RestoreObject for those.
            if (theBlobKey.StorageType == Bucket.StorageType.Glacier)
            {
                error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoInvalidParameter, "invalid method GetData for Glacier BlobKey");
                return false;
            }
            // The 6,000,000-byte initial capacity only pre-sizes the buffer; larger objects still
            // make it grow.
            using (MemoryStream encryptedObjectData = new MemoryStream(6 * 1000 * 1000))
            {
                // Lookup order is the blobs pack set with its flag false, then Fark, then the
                // blobs pack set again with its flag true. RepoBlobNotFound is reported only when
                // all three miss.
                if (!blobsPackSet.GetDataForSHA1(theBlobKey.SHA1, false, encryptedObjectData, ref error))
                {
                    if (error.IsErrorWithDomainAndCode(blobsPackSet.GetErrorDomain(), (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1))
                    {
                        if (!fark.GetDataForSHA1(theBlobKey.SHA1, theBlobKey.StorageType, encryptedObjectData, null, ref error))
                        {
                            // Fark's in-Glacier error becomes RepoBlobIsInGlacier, keeping Fark's
                            // description, so callers can tell an object that needs restoring from
                            // a missing one.
                            if (error.IsErrorWithDomainAndCode(fark.GetErrorDomain(), (int)FarkErrorCode.ObjectIsInGlacier))
                            {
                                error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoBlobIsInGlacier, error.Description);
                                return false;
                            }
                            else if (error.IsErrorWithDomainAndCode(fark.GetErrorDomain(), (int)FarkErrorCode.ObjectNotFound))
                            {
                                // Second attempt on the blobs pack set, passing true, the value
                                // the commit and tree reads use on the trees pack set.
                                if (!blobsPackSet.GetDataForSHA1(theBlobKey.SHA1, true, encryptedObjectData, ref error))
                                {
                                    if (error.IsErrorWithDomainAndCode(blobsPackSet.GetErrorDomain(), (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1))
                                    {
                                        log.Debug("object not found for " + theBlobKey);
                                        error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoBlobNotFound, "object not found for " + theBlobKey.SHA1);
                                    }
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // A pack set failure other than not-found is returned as is. Only an error
                        // that carries Fark's in-Glacier code is mapped to RepoBlobIsInGlacier.
                        if (error.IsErrorWithDomainAndCode(fark.GetErrorDomain(), (int)FarkErrorCode.ObjectIsInGlacier))
                        {
                            error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoBlobIsInGlacier, error.Description);
                            return false;
                        }
                        return false;
                    }
                }

                // Attempt to decrypt buffer.
                if (!DecryptIntoBuffer(encryptedObjectData, 0, encryptedObjectData.Length, theOutBuffer, ref error))
                {
                    // In both cases the method returns true, so the return value does not show
                    // whether theOutBuffer holds decrypted bytes or the stored bytes unchanged.
                    log.Debug("decrypt failed unexpectedly on " + encryptedObjectData.Length + "-byte buffer: " + error);

                    // Copy encrypted data to the buffer (back-compat).
                    encryptedObjectData.Position = 0;
                    // Copies the whole stored buffer, starting from the position reset just above.
                    if (!Streams.CopyFromStreamToStream(encryptedObjectData, encryptedObjectData.Length, theOutBuffer, ref error))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool SetHeadBlobKey(BlobKey theHeadBlobKey, bool rewrite, ref FError error)
        {
            log.Debug("entered setHeadBlobKey: " + theHeadBlobKey + " + rewrite: " + (rewrite ? "true" : "false"));
            if (theHeadBlobKey == null)
            {
                // A null key or an unstretched key is a programming error, so these throw rather
                // than return false.
                throw new Exception("theHeadBlobKey may not be null");
            }
            if (!theHeadBlobKey.StretchEncryptionKey)
            {
                throw new Exception("theHeadBlobKey must use stretched key");
            }

            FError myError = null;
            // A missing head is normal for a bucket with no backups yet, so only errors other than
            // RepoBlobNotFound stop the update. In that case oldHeadBlobKey stays null, and the
            // reflog entry and the delegate both see no old head.
            BlobKey oldHeadBlobKey = GetHeadBlobKey(ref myError);
            if (oldHeadBlobKey == null && !myError.IsErrorWithDomainAndCode(GetErrorDomain(), (int)RepoErrorCode.RepoBlobNotFound))
            {
                log.Error("error reading current headBlobKey: " + myError);
                error = myError;
                return false;
            }

            bool ret = true;
            // Nothing is written when the head already equals the new key. The delegate is still
            // notified below, with the old and new keys equal.
            if (oldHeadBlobKey == null || !oldHeadBlobKey.Equals(theHeadBlobKey))
            {
                // Both pack sets are committed, and the commit is read back through GetCommit,
                // before the head is written. The head is therefore only moved to a commit this
                // repo can already read from the trees pack set. A failure at any of these steps
                // leaves the old head in place.
                if (!treesPackSet.Commit(ref myError))
                {
                    log.Error("error committing trees pack set: " + myError);
                    error = myError;
                    return false;
                }
                if (!blobsPackSet.Commit(ref myError))
                {
                    log.Error("error committing blobs pack set: " + myError);
                    error = myError;
                    return false;
                }

                log.Debug("checking that Commit blob " + theHeadBlobKey.ToString() + " is available");
                Commit checkCommit = GetCommit(theHeadBlobKey, ref error);
                if (checkCommit == null)
                {
                    log.Error("in setHeadBlobKey, failed to read the blob " + theHeadBlobKey + ": " + error);
                    return false;
                }

                log.Info(this + ": setting head BlobKey " + theHeadBlobKey + "; complete=" + (checkCommit.IsComplete ? "yes" : "no"));
                // From here on the new head is stored in Fark. Later failures return false but do
                // not put the old head back.
                if (!fark.SetHeadBlobKey(theHeadBlobKey, bucket.BucketUUID, ref error))
                {
                    return false;
                }

                // The reflog entry is written after the head, and a failure is only logged.
                // myError is not copied into error, and the head change stands.
                if (!WriteReflogEntry(oldHeadBlobKey, theHeadBlobKey, rewrite, ref myError))
                {
                    log.Error("failed to write reflog entry: " + myError);
                    // Keep going.
                }

                // Confirm that the SHA1 we think is the head is actually the head, retrying in case
                // there's an eventual consistency delay
                int consistencyTries = 0;
                // The delay doubles from 2 seconds and is capped at 30: 2, 4, 8, 16, then 30 for
                // each later try. Giving up after the 21st failed check means about 540 seconds of
                // sleeping in total (2+4+8+16+17×30).
                double sleepTime = 2;
                while (true)
                {
                    // The sleep comes before the first read, so even a store that is consistent at
                    // once costs 2 seconds.
                    Thread.Sleep((int)(sleepTime * 1000));
                    sleepTime = sleepTime * 2;
                    if (sleepTime > 30)
                    {
                        sleepTime = 30;
                    }
                    BlobKey checkHeadBlobKey = GetHeadBlobKey(ref myError);
                    if (checkHeadBlobKey == null)
                    {
                        // Only the code is compared. GetHeadBlobKey has already mapped Fark's
                        // not-found error to RepoBlobNotFound. A missing head and a different head
                        // both fall through to the retry counter.
                        if (myError.Code == (int)RepoErrorCode.RepoBlobNotFound)
                        {
                            // Don't error here; retry
                        }
                        else
                        {
                            error = myError;
                            log.Error("error re-reading head blob key: " + myError);
                            ret = false;
                            break;
                        }
                    }
                    else if (checkHeadBlobKey.Equals(theHeadBlobKey))
                    {
                        log.Info("received head blob key matches expected " + theHeadBlobKey);
                        break;
                    }

                    if (++consistencyTries > Repo.MAX_CONSISTENCY_TRIES)
                    {
                        log.Error("received head BlobKey " + checkHeadBlobKey + " still doesn't match expected " + theHeadBlobKey + "; giving up");
                        error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoEventuallyConsistent, bucket.Target.EndpointDisplayName + " seems to be experiencing long eventual-consistency delays");
                        ret = false;
                        break;
                    }

                    // Translate "abort-requested" into a target conn delegate should abort request.
                    if (targetConnectionDelegate != null && targetConnectionDelegate.Target is TargetConnectionDelegate tcd && !tcd.TargetConnectionShouldRetryOnTransientError(ref error))
                    {
                        // Asked once per retry, after the counter check. When the target
                        // connection delegate is still alive and says not to retry, the loop ends
                        // with RepoAbortRequested.
                        error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoAbortRequested, "abort requested");
                        ret = false;
                        break;
                    }

                    log.Info("received head BlobKey " + checkHeadBlobKey + " doesn't match expected; retrying");
                }
                // Every loop exit except the matching-key one sets ret to false. The head already
                // written to Fark stays, and the delegate is not notified.
                if (!ret)
                {
                    return false;
                }
            }
            else
            {
                log.Debug("current head blob key already matches " + theHeadBlobKey);
            }

            // Notify delegate.
            if (repoDelegate.Target is RepoDelegate)
            {
                (repoDelegate.Target as RepoDelegate).RepoHeadBlobKeyDidChange(this, oldHeadBlobKey, theHeadBlobKey, rewrite);
            }

            return true;
        }
        public bool DeleteHeadBlobKey(ref FError error)
        {
            // Removes the head through Fark, then tells the delegate if it is still alive. The
            // commits themselves stay in the trees pack set.
            if (!fark.DeleteHeadBlobKey(bucket.BucketUUID, ref error))
            {
                return false;
            }

            // Notify delegate.
            if (repoDelegate.Target is RepoDelegate)
            {
                (repoDelegate.Target as RepoDelegate).RepoHeadBlobKeyWasDeleted(this);
            }

            return true;
        }
        /// <summary>
        /// Stores a commit in the trees pack set and returns its key. Commits are encrypted but not
        /// compressed, so the key records BlobKeyCompressionNone and GetCommit skips decompression.
        /// Unlike PutTree, there is no existence check: the data is passed to PutDataForSHA1 on
        /// every call.
        /// </summary>
        public BlobKey PutCommit(Commit theCommit, ref FError error)
        {
            if (theCommit == null)
            {
                error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoInvalidParameter, "putCommit: Commit may not be null!");
                return null;
            }

            using (MemoryStream uncompressedData = new MemoryStream())
            {
                if (!theCommit.WriteToStream(uncompressedData, ref error))
                {
                    return null;
                }

                string objectSHA1 = null;
                using (MemoryStream encryptedData = new MemoryStream())
                {
                    // Under v1 the SHA1 is taken over the ciphertext, so the bytes must be
                    // encrypted before the key is known.
                    if (encryptor.EncryptionVersion == 1)
                    {
                        if (!encryptor.EncryptV1DataIntoBuffer(uncompressedData, 0, uncompressedData.Length, encryptedData, ref error))
                        {
                            return null;
                        }
                        objectSHA1 = Strings.HexStringWithBytes(SHA1Hash.ComputeHash(encryptedData, 0, encryptedData.Length));
                    }
                    else
                    {
                        // Under v2 the SHA1 comes from the encryptor's hash of the plain bytes,
                        // computed before encryption. Null IVs are passed to the writer here,
                        // unlike the validation path, which supplies IVs read from a stored
                        // header.
                        objectSHA1 = Strings.HexStringWithBytes(encryptor.GetSHA1HashForV2Data(uncompressedData, 0, uncompressedData.Length));
                        if (!encryptor.WriteV2EncryptedObjectFromDataIntoBuffer(uncompressedData, 0, uncompressedData.Length, null, null, encryptedData, ref error))
                        {
                            return null;
                        }
                    }

                    // The pack set entry records the encryptor version next to the bytes.
                    if (!treesPackSet.PutDataForSHA1(encryptedData, 0, encryptedData.Length, objectSHA1, encryptor.EncryptionVersion, ref error))
                    {
                        return null;
                    }
                }

                // Commit keys always say S3, matching the trees pack set's storage type.
                return BlobKey.newBlobKey(objectSHA1, Bucket.StorageType.S3, true, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
            }
        }
        /// <summary>
        /// Stores a tree only when the trees pack set does not already hold its SHA1, and returns
        /// the key in both cases. Identical tree content therefore yields the same key and a single
        /// stored copy.
        /// </summary>
        public BlobKey PutTree(Tree theTree, ref FError error)
        {
            if (theTree == null)
            {
                error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoInvalidParameter, "putTree: Tree may not be null!");
                return null;
            }

            BlobKey ret = null;
            // Trees are always compressed with LZ4. GetTree reads the type back from the returned
            // key.
            const BlobKey.BlobKeyCompressionType compressionType = BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4;

            // The three scratch streams are pre-sized to 6,000,000 bytes each and disposed
            // together when the method returns.
            using (MemoryStream uncompressedData = new MemoryStream(6 * 1000 * 1000))
            {
                using (MemoryStream compressedData = new MemoryStream(6 * 1000 * 1000))
                {
                    using (MemoryStream encryptedData = new MemoryStream(6 * 1000 * 1000))
                    {
                        if (!theTree.WriteToStream(uncompressedData, ref error))
                        {
                            return null;
                        }

                        if (encryptor.EncryptionVersion == 1)
                        {
                            // SetLength(0) empties the freshly created buffers before use, the
                            // same way the reusable buffers are cleared elsewhere.
                            compressedData.SetLength(0);
                            if (!MemoryStreams.CompressIntoBuffer(uncompressedData, 0, uncompressedData.Length, compressionType, compressedData, ref error))
                            {
                                return null;
                            }

                            encryptedData.SetLength(0);
                            if (!EncryptV1DataIntoBuffer(compressedData, 0, compressedData.Length, encryptedData, ref error))
                            {
                                return null;
                            }

                            // Trees live in the trees pack set, so their keys say S3 whatever the
                            // bucket's storage type.
                            ret = GetBlobKeyForV1Data(encryptedData, 0, encryptedData.Length, compressionType, Bucket.StorageType.S3);
                        }
                        else
                        {
                            // The v2 key comes from the uncompressed bytes, so compression and
                            // encryption can wait until the pack set is known not to hold this
                            // SHA1. For an unchanged tree, both steps are skipped.
                            ret = GetBlobKeyForV2Data(uncompressedData, 0, uncompressedData.Length, compressionType, Bucket.StorageType.S3);
                        }

                        ulong dataSize = 0;
                        bool contains = false;
                        if (!treesPackSet.ContainsBlobForSHA1(ref contains, ret.SHA1, ref dataSize, ref error))
                        {
                            return null;
                        }
                        if (!contains)
                        {
                            // v1 data was already compressed and encrypted above to compute its
                            // key, so only v2 does that work here.
                            if (encryptor.EncryptionVersion != 1)
                            {
                                compressedData.SetLength(0);
                                if (!MemoryStreams.CompressIntoBuffer(uncompressedData, 0, uncompressedData.Length, compressionType, compressedData, ref error))
                                {
                                    return null;
                                }

                                encryptedData.SetLength(0);
                                if (!encryptor.WriteV2EncryptedObjectFromDataIntoBuffer(compressedData, 0, compressedData.Length, null, null, encryptedData, ref error))
                                {
                                    return null;
                                }
                            }
                            if (!treesPackSet.PutDataForSHA1(encryptedData, 0, encryptedData.Length, ret.SHA1, encryptor.EncryptionVersion, ref error))
                            {
                                return null;
                            }
                        }
                        return ret;
                    }
                }
            }
        }

        public bool EncryptV1DataIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error)
        {
            // Pass-through kept public so callers producing v1 blobs use the same encryptor as
            // this repo.
            return encryptor.EncryptV1DataIntoBuffer(stream, offset, length, theOutBuffer, ref error);
        }

        public BlobKey GetBlobKeyForV1Data(MemoryStream stream, long offset, long length, BlobKey.BlobKeyCompressionType theCompressionType)
        {
            // Uses the bucket's blob storage type, with Glacier mapped to S3Glacier, as the
            // default for the key.
            Bucket.StorageType storageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;
            return GetBlobKeyForV1Data(stream, offset, length, theCompressionType, storageType);
        }
        public BlobKey GetBlobKeyForV1Data(MemoryStream stream, long offset, long length, BlobKey.BlobKeyCompressionType theCompressionType, Bucket.StorageType theStorageType)
        {
            // The SHA1 covers exactly the bytes from offset to offset+length. PutTree passes the
            // encrypted form, so the key depends on the ciphertext.
            byte[] sha1Bytes = SHA1Hash.ComputeHash(stream, offset, length);
            return new BlobKey(sha1Bytes, theStorageType, true, theCompressionType);
        }
        public BlobKey GetBlobKeyForV2Data(MemoryStream stream, long offset, long length, BlobKey.BlobKeyCompressionType theCompressionType)
        {
            // Same Glacier-to-S3Glacier default as the v1 overload.
            Bucket.StorageType storageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;
            return GetBlobKeyForV2Data(stream, offset, length, theCompressionType, storageType);
        }
        public BlobKey GetBlobKeyForV2Data(MemoryStream stream, long offset, long length, BlobKey.BlobKeyCompressionType theCompressionType, Bucket.StorageType theStorageType)
        {
            // The SHA1 comes from the encryptor's v2 hash of the given bytes rather than a plain
            // SHA1, so it matches the keys PutCommit and PutTree produce under v2.
            byte[] sha1Bytes = encryptor.GetSHA1HashForV2Data(stream, offset, length);
            return new BlobKey(sha1Bytes, theStorageType, true, theCompressionType);
        }

        /// <summary>
        /// Stores bytes that are already compressed and encrypted under v1, unless
        /// ContainsBlobInCacheForBlobKey already reports them. Glacier keys always count as present
        /// there, so this method never stores them. A length below PackSet.MaxPackItemSizeBytes
        /// goes into the blobs pack set tagged version 1. A length equal to or above the limit goes
        /// to Fark.
        /// </summary>
        public bool PutBlobKeyAndV1CompressedEncryptedData(BlobKey theBlobKey, MemoryStream theCompressedEncryptedData, long offset, long length, ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            uploaded = false;
            bool contains = false;
            ulong dataSize = 0;
            if (!ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref dataSize, ref error))
            {
                return false;
            }
            if (!contains)
            {
                // Unpacked v1 blobs are written under the bucket's storage type, with Glacier
                // mapped to S3Glacier, not the key's own storage type.
                Bucket.StorageType blobStorageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;

                if ((ulong)length < PackSet.MaxPackItemSizeBytes)
                {
                    // Add to pack as normal blob
                    if (!blobsPackSet.PutDataForSHA1(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, 1, ref error))
                    {
                        return false;
                    }

                    log.Debug("add object to Repo (packed): " + theBlobKey);
                }
                else
                {
                    // Add to unpacked set
                    if (!fark.PutData(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                    {
                        return false;
                    }

                    log.Debug("add object to Repo: " + theBlobKey);
                }
            }
            else
            {
                log.Debug("repo already contains " + theBlobKey);
            }
            return true;
        }

        /// <summary>
        /// Compresses with the key's own compression type into the caller's buffer, then encrypts
        /// and stores through PutBlobKeyAndV2CompressedData. The caller owns both scratch buffers,
        /// and each is cleared with SetLength(0) before use so they can be reused across calls.
        /// Compression is skipped entirely when the blob already exists.
        /// </summary>
        public bool PutBlobKeyAndV2Data(BlobKey theBlobKey, MemoryStream theData, long offset, long length, MemoryStream theCompressedBuffer, MemoryStream theEncryptedBuffer, ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            bool ret = false;
            bool contains = false;
            ulong dataSize = 0;
            if (!ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref dataSize, ref error))
            {
                return false;
            }
            if (!contains)
            {
                theCompressedBuffer.SetLength(0);
                if (!MemoryStreams.CompressIntoBuffer(theData, offset, length, theBlobKey.CompressionType, theCompressedBuffer, ref error))
                {
                    return false;
                }

                if (!PutBlobKeyAndV2CompressedData(theBlobKey, theCompressedBuffer, 0, theCompressedBuffer.Length, theEncryptedBuffer, ref uploaded, theDTD, ref error))
                {
                    return false;
                }
            }
            else
            {
                log.Debug("repo already contains " + theBlobKey);
            }
            ret = true;
            return ret;
        }

        /// <summary>
        /// Encrypts the whole of theCompressedBuffer from position 0; the offset and length
        /// parameters are not read, so callers pass a buffer holding only the compressed blob. The
        /// size test uses the encrypted length: below PackSet.MaxPackItemSizeBytes the blob is
        /// packed, otherwise it goes to Fark under the bucket's blob storage type.
        /// </summary>
        private bool PutBlobKeyAndV2CompressedData(BlobKey theBlobKey, MemoryStream theCompressedBuffer, long offset, long length, MemoryStream theEncryptedBuffer, ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            theEncryptedBuffer.SetLength(0);
            if (!encryptor.WriteV2EncryptedObjectFromDataIntoBuffer(theCompressedBuffer, 0, theCompressedBuffer.Length, null, null, theEncryptedBuffer, ref error))
            {
                return false;
            }

            Bucket.StorageType blobStorageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;
            if ((ulong)theEncryptedBuffer.Length < PackSet.MaxPackItemSizeBytes)
            {
                // Add to pack as normal blob
                if (!blobsPackSet.PutDataForSHA1(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, encryptor.EncryptionVersion, ref error))
                {
                    return false;
                }

                log.Debug("added object to Repo (packed): " + theBlobKey);
            }
            else
            {
                // Add to unpacked set; this might be an archive - if so, pass Glacier.
                if (!fark.PutData(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                {
                    return false;
                }

                log.Debug("added object to Repo: " + theBlobKey);
            }
            return true;
        }
        /// <summary>
        /// Returns the commit keys to keep. These are every commit since the top of the current
        /// hour, the newest commit in each of the 24 hours before that, the newest in each of 30
        /// daily windows aligned to local midnight, the newest in each week back to the oldest
        /// commit, and the oldest commit itself. Keys are appended in that order with duplicates
        /// skipped, and modified reports whether the result differs from the current list.
        /// </summary>
        public List<BlobKey> GetCondensedBlobKeyListForHead(BlobKey theHeadBlobKey, ref bool modified, ref FError error)
        {
            log.Debug("getting condensed backup record list for " + theHeadBlobKey);
            modified = false;

            if (theHeadBlobKey == null)
            {
                throw new Exception("headBlobKey may not be null");
            }

            // Builds the chain of commits reachable from the head, reading each through this repo.
            CommitList commitList = CommitList.NewCommitList(theHeadBlobKey, this, ref error);
            if (commitList == null)
            {
                return null;
            }

            log.Debug("current commit list (" + commitList.Count + "):");
            for (int i = 0; i < commitList.Count; i++)
            {
                BlobKeyCommitPair bkcp = commitList.GetBlobKeyCommitPairAtIndex(i);
                log.Debug("commit " + bkcp.BlobKey.SHA1 + ": " + bkcp.Commit.CreationDateUtc + " UTC");
            }

            // Get the last commit date.
            // This used to be commitList.lastCommit.creationDate,
            // but even though the first commit that gets uploaded
            // is the first commit in the list, some files - bigger files -
            // may be uploaded after the third (fourth, fifth...) commit.
            // This way, the oldest commit's creation date should be fixed
            // even if it becomes a different commit in the commit list.
            DateTime oldestCommitDate = commitList.OldestCommit.CreationDateUtc;
            log.Debug("oldest commit date = " + oldestCommitDate + " UTC");

            List<BlobKey> existingCommitBlobKeys = commitList.CommitBlobKeys;
            if (existingCommitBlobKeys.Count == 0)
            {
                log.Debug("existing commit blob key list is empty");
            }
            else
            {
                log.Debug("existing commit blob key list: " + existingCommitBlobKeys.Count + " items; newest=" + existingCommitBlobKeys[0] + "; oldest=" + existingCommitBlobKeys.Last());
            }

            List<BlobKey> commitBlobKeys = new List<BlobKey>();

            // Same for each commit in the last hour.
            // Add any commits that are missing,
            // and note that some earlier hours may not need anything done to them
            // because commits for those hours still exist.
            DateTime now = DateTime.UtcNow;
            // Truncates now to the hour: at 14:37 UTC, hourAgo is 14:00 UTC on the same day, so
            // every commit from 14:00 to 14:37 is kept.
            DateTime hourAgo = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);

            commitBlobKeys.AddRange(commitList.ReverseChronoCommitBlobKeysBetweenUtcDates(hourAgo, now));
            log.Debug("added all backup records since the top of the hour (" + hourAgo + " UTC): " + commitBlobKeys.Count + " backup record" + (commitBlobKeys.Count == 1 ? "" : "s"));

            // What if the most recent commit is not in this hour?
            if (!commitBlobKeys.Contains(commitList.NewestBlobKey))
            {
                // Inserted first, so the newest commit is still kept, at index 0, when nothing
                // falls in the current hour.
                commitBlobKeys.Insert(0, commitList.NewestBlobKey);
                log.Debug("added current head backup record to front of list");
            }

            foreach (BlobKey bk in commitBlobKeys)
            {
                log.Debug("added this hour's commit to commit list: " + bk);
            }

            // Go from 1 hour ago, to 24 hours ago...
            for (int i = 0; i < 24; i++)
            {
                // Each pass covers the hour ending where the previous pass started. With hourAgo
                // at 14:00, the windows are 13:00–14:00, 12:00–13:00 and so on, 24 in all. The
                // last one ends at 14:00 the previous day, which is where hourAgo is left.
                DateTime earlierHour = hourAgo.AddHours(-1);
                Commit earlierHourCommit = null;
                // Only the newest commit in each window is kept; an empty window adds nothing.
                BlobKey earlierHourBlobKey = commitList.NewestCommitBlobKeyBetweenUtcDates(earlierHour, hourAgo, ref earlierHourCommit);
                if (earlierHourBlobKey == null)
                {
                    log.Debug("hourly " + earlierHour + " UTC - " + hourAgo + " UTC: no backup record found");
                }
                else
                {
                    if (commitBlobKeys.Contains(earlierHourBlobKey))
                    {
                        log.Debug("hourly " + earlierHour + " UTC - " + hourAgo + " UTC: already keeping " + earlierHourBlobKey.SHA1);
                    }
                    else
                    {
                        commitBlobKeys.Add(earlierHourBlobKey);
                        log.Debug("hourly " + earlierHour + " UTC - " + hourAgo + " UTC: keeping " + earlierHourBlobKey.SHA1);
                    }
                }
                hourAgo = earlierHour;
            }

            // Same for each commit in the last month, but one per day instead of one per hour.
            DateTime nextLaterCommitDay = hourAgo;
            // Default first daily window: the full 24 hours before where the hourly loop stopped.
            DateTime earlierCommitDay = nextLaterCommitDay.AddDays(-1);

            // Make sure earlierCommitDay is at the start of the day measured in local time.
            DateTime earlierCommitDayLocalDateTime = hourAgo.ToLocalTime();
            // The first daily window is shortened so later windows start at local midnight. In a
            // UTC+2 zone, hourAgo at 14:00 UTC is 16:00 local, so earlierCommitDay becomes local
            // midnight, which is 22:00 UTC the day before, and the first window spans 16 hours.
            // When hourAgo is already local midnight, the full 24-hour window is kept.
            if (earlierCommitDayLocalDateTime.Hour != 0)
            {
                DateTime localDateTime = new DateTime(earlierCommitDayLocalDateTime.Year, earlierCommitDayLocalDateTime.Month, earlierCommitDayLocalDateTime.Day, 0, 0, 0, DateTimeKind.Local);
                earlierCommitDay = localDateTime.ToUniversalTime();
            }

            // Thirty windows, each stepping back exactly 24 hours in UTC from the aligned start.
            // The newest commit in each is kept.
            for (int i = 0; i < 30; i++)
            {
                Commit earlierDayCommit = null;
                BlobKey earlierDayBlobKey = commitList.NewestCommitBlobKeyBetweenUtcDates(earlierCommitDay, nextLaterCommitDay, ref earlierDayCommit);
                if (earlierDayBlobKey == null)
                {
                    log.Debug("daily " + earlierCommitDay + " UTC - " + nextLaterCommitDay + " UTC: no backup record found");
                }
                else
                {
                    if (commitBlobKeys.Contains(earlierDayBlobKey))
                    {
                        log.Debug("daily " + earlierCommitDay + " UTC - " + nextLaterCommitDay + " UTC: already keeping " + earlierDayBlobKey.SHA1);
                    }
                    else
                    {
                        commitBlobKeys.Add(earlierDayBlobKey);
                        log.Debug("daily " + earlierCommitDay + " UTC - " + nextLaterCommitDay + " UTC: keeping " + earlierDayBlobKey.SHA1);
                    }
                }

                nextLaterCommitDay = earlierCommitDay;
                earlierCommitDay = nextLaterCommitDay.AddDays(-1);
            }

            // Same for each commit in the past N months, but one per week instead of one per day.
            // Start with a day that is Sunday on or before the last day above:
            DateTime nextLaterCommitWeek = nextLaterCommitDay;
            // Default first weekly window: the seven days before where the daily loop stopped.
            DateTime earlierCommitWeek = nextLaterCommitWeek.AddDays(-7);

            // Aligns the first weekly window to a Sunday, using the day of the week of the UTC
            // value. If the daily loop ends on a Wednesday (value 3), the window starts three days
            // earlier, on Sunday at the same UTC time, and is 3 days long. On a Sunday the full
            // 7-day default stands.
            int dayOfWeek = (int)nextLaterCommitDay.DayOfWeek; // 0 = Sunday
            if (dayOfWeek > 0)
            {
                earlierCommitWeek = nextLaterCommitDay.AddDays(0 - dayOfWeek);
            }

            // Runs at least once, and stops after the first window that starts before the oldest
            // commit's date. The window containing that date is therefore still examined. If the
            // oldest commit falls in the hourly or daily range, one weekly window is still checked
            // before the loop ends.
            while (true)
            {
                // Don't include earlierCommitWeek in the comparison
                // because we assume it's already been compared in the loop above.
                Commit earlierWeekCommit = null;
                BlobKey earlierWeekBlobKey = commitList.NewestCommitBlobKeyBetweenUtcDates(earlierCommitWeek, nextLaterCommitWeek, ref earlierWeekCommit);
                if (earlierWeekBlobKey == null)
                {
                    log.Debug("weekly " + earlierCommitWeek + " UTC - " + nextLaterCommitWeek + " UTC: no backup record found");
                }
                else
                {
                    if (commitBlobKeys.Contains(earlierWeekBlobKey))
                    {
                        log.Debug("weekly " + earlierCommitWeek + " UTC - " + nextLaterCommitWeek + " UTC: already keeping " + earlierWeekBlobKey.SHA1);
                    }
                    else
                    {
                        commitBlobKeys.Add(earlierWeekBlobKey);
                        log.Debug("weekly " + earlierCommitWeek + " UTC - " + nextLaterCommitWeek + " UTC: keeping " + earlierWeekBlobKey.SHA1);
                    }
                }

                if (earlierCommitWeek.CompareTo(oldestCommitDate) < 0)
                {
                    break;
                }
                nextLaterCommitWeek = earlierCommitWeek;
                earlierCommitWeek = nextLaterCommitWeek.AddDays(-7);
            }

            // Keep the oldest commit.
            // Fail-safe in case we got into a loop or for some reason the calculations above
            // don't include it.
            // Note that the oldest commit may change if the original oldest commit is deleted.
            if (!commitBlobKeys.Contains(commitList.OldestBlobKey))
            {
                log.Debug("adding oldest commit " + commitList.OldestBlobKey.SHA1);
                commitBlobKeys.Add(commitList.OldestBlobKey);
            }

            // SequenceEqual compares order as well as BlobKey equality, so the same keys in a
            // different order still count as modified.
            modified = !Enumerable.SequenceEqual(commitBlobKeys, existingCommitBlobKeys);

            if (modified)
            {
                log.Info("condensed from " + existingCommitBlobKeys.Count + " to " + commitBlobKeys.Count + " backup record");
            }
            else
            {
                log.Info("did not modify backup record list");
            }

            return commitBlobKeys;
        }

        /// <summary>
        /// Rebuilds the chain without theCommitBlobKey and moves the head to the rebuilt chain.
        /// With deleteSingle true, only that commit is removed and the commits on either side are
        /// relinked. With deleteSingle false, the chain is cut there: commits processed before the
        /// match, at higher indexes, are dropped, and the next one starts a new chain.
        /// </summary>
        public bool DeleteCommit(BlobKey theCommitBlobKey, bool deleteSingle, ref FError error)
        {
            BlobKey headBlobKey = GetHeadBlobKey(ref error);
            if (headBlobKey == null)
            {
                return false;
            }
            CommitList commitList = CommitList.NewCommitList(headBlobKey, this, ref error);
            if (commitList == null)
            {
                return false;
            }
            BlobKey commitBlobKeyToDelete = theCommitBlobKey;
            BlobKey newHeadBlobKey = null;
            if (commitList.Count > 0)
            {
                // Walks from the last index to the first, building each kept commit on the key
                // produced for the one before it. Example with indexes 0–3, deleting index 2: 3
                // becomes K3', index 2 is skipped, then 1 is built on K3' and 0 on K1'. With
                // deleteSingle false, the null reset means 1 starts fresh and 3 drops out.
                for (int i = commitList.Count - 1; i >= 0; i--)
                {
                    BlobKeyCommitPair bkcp = commitList.GetBlobKeyCommitPairAtIndex(i);
                    if (bkcp.BlobKey.Equals(commitBlobKeyToDelete))
                    {
                        if (!deleteSingle)
                        {
                            // Break the chain.
                            newHeadBlobKey = null;
                        }
                    }
                    else
                    {
                        // Every kept commit is stored again through PutCommit, and each new key is
                        // passed into the next commit built, so later commits must be rewritten
                        // too.
                        Commit replacementCommit = new Commit(bkcp.Commit, newHeadBlobKey);
                        newHeadBlobKey = PutCommit(replacementCommit, ref error);
                        if (newHeadBlobKey == null)
                        {
                            return false;
                        }
                    }
                }
            }
            // Null means no commit was rewritten after the last reset: the list was empty, held
            // only the deleted commit, or had it at index 0 with deleteSingle false. The head is
            // then deleted rather than moved.
            if (newHeadBlobKey == null)
            {
                if (!DeleteHeadBlobKey(ref error))
                {
                    return false;
                }
            }
            else
            {
                // Restore the HEAD file (rewriting it).
                if (!SetHeadBlobKey(newHeadBlobKey, true, ref error))
                {
                    return false;
                }
            }

            return true;
        }
        public bool ClearItemsDBCachesForPackSetsAndRefs(ref FError error)
        {
            // The pack sets reload their caches first; Fark's cached pack ids and bucket data for
            // them are then cleared, stopping at the first failure.
            treesPackSet.ReloadCache();
            blobsPackSet.ReloadCache();

            if (!fark.ClearCachedPackIdsForPackSet(treesPackSet.GetPackSetName(), treesPackSet.GetStorageType(), ref error))
            {
                return false;
            }
            if (!fark.ClearCachedPackIdsForPackSet(blobsPackSet.GetPackSetName(), blobsPackSet.GetStorageType(), ref error))
            {
                return false;
            }
            if (!fark.ClearBucketDataItemsDBCacheForBucketUUID(bucket.BucketUUID, ref error))
            {
                return false;
            }

            return true;
        }

        public bool ConsolidatePacks(ref FError error)
        {
            // The trees set is always consolidated; the blobs set only for S3 buckets, so Glacier
            // and other storage types leave their blobs packs as they are.
            if (!treesPackSet.Consolidate(ref error))
            {
                return false;
            }
            if (bucket.BucketStorageType == Bucket.StorageType.S3)
            {
                if (!blobsPackSet.Consolidate(ref error))
                {
                    return false;
                }
            }
            return true;
        }

        public bool DecryptIntoBuffer(MemoryStream encryptedStream, long offset, long length, MemoryStream theOutBuffer, ref FError error)
        {
            // Single decryption point for commit, tree, blob and validation reads; the encryptor
            // tells the object's version from its bytes.
            return encryptor.DecryptObjectIntoBuffer(encryptedStream, offset, length, theOutBuffer, ref error);
        }

        public bool CommitPacksIfNecessary(ref FError error)
        {
            // Trees are committed before blobs, and a trees failure stops the blobs commit.
            if (!treesPackSet.Commit(ref error))
            {
                return false;
            }
            if (!blobsPackSet.Commit(ref error))
            {
                return false;
            }
            return true;
        }

        public bool DidValidateBlobKeys(List<BlobKey> theBlobKeys)
        {
            // An empty list counts as validated. Otherwise every key must be within the
            // revalidation interval.
            foreach (BlobKey blobKey in theBlobKeys)
            {
                if (!DidValidateBlobKey(blobKey))
                {
                    return false;
                }
            }
            return true;
        }

        public bool DidValidateBlobKey(BlobKey theBlobKey)
        {
            // Compares the last validation date plus 180 days with the current UTC time. A blob
            // validated on 1 March is trusted until 28 August of the same year and rechecked after
            // that.
            DateTime lastValidatedDate = validatedSHA1sDB.GetLastValidatedDateForSHA1(theBlobKey.SHA1);
            DateTime lastValidatedDatePlusRevalidateInterval = lastValidatedDate.AddDays(Repo.REVALIDATE_INTERVAL_DAYS);

            DateTime nowUTC = DateTime.UtcNow;
            return lastValidatedDatePlusRevalidateInterval > nowUTC;
        }

        /// <summary>
        /// Uploads the blob when it is missing. Otherwise it checks the stored copy against the
        /// supplied v1 bytes and replaces it on mismatch, setting uploaded.
        /// </summary>
        public bool ValidateBlobKeyAndV1CompressedEncryptedData(BlobKey theBlobKey, MemoryStream theCompressedEncryptedData,
                                                                long offset, long length,
                                                                ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            bool contains = false;
            bool isPacked = false;
            // isPacked must start false, because the lookup only ever sets it to true.
            if (!ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref isPacked, ref error))
            {
                return false;
            }

            bool ret = true;
            if (!contains)
            {
                ret = PutBlobKeyAndV1CompressedEncryptedData(theBlobKey, theCompressedEncryptedData, offset, length, ref uploaded, theDTD, ref error);
            }
            else
            {
                ret = ValidateBlobKeyAndV1CompressedEncryptedData(theBlobKey, theCompressedEncryptedData, offset, length, isPacked, ref uploaded, theDTD, ref error);
            }
            return ret;
        }

        /// <summary>
        /// Skips blobs validated within the interval, and only logs for Glacier and S3Glacier keys,
        /// whose data is not read here. For other keys it compares the stored bytes with the
        /// supplied range: the packed copy by MD5, the unpacked copy by the checksum Fark reports.
        /// </summary>
        private bool ValidateBlobKeyAndV1CompressedEncryptedData(BlobKey theBlobKey, MemoryStream theCompressedEncryptedData,
                                                                 long offset, long length,
                                                                 bool isPacked, ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            Bucket.StorageType blobStorageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;
            if (DidValidateBlobKey(theBlobKey))
            {
                log.Debug("already validated " + theBlobKey.SHA1);
            }
            else if (theBlobKey.StorageType == Bucket.StorageType.Glacier)
            {
                log.Debug("blob " + theBlobKey.SHA1 + " is in glacier");
            }
            else if (theBlobKey.StorageType == Bucket.StorageType.S3Glacier)
            {
                if (isPacked)
                {
                    log.Debug("packed blob " + theBlobKey.SHA1 + " is in S3/Glacier");
                }
                else
                {
                    log.Debug("blob " + theBlobKey.SHA1 + " is in S3/Glacier");
                }
            }
            else
            {
                if (isPacked)
                {
                    using (MemoryStream packedData = new MemoryStream())
                    {
                        // Fetches the packed item so its MD5 can be compared with the supplied
                        // range. The two are expected to be byte-identical.
                        if (!blobsPackSet.GetDataForSHA1(theBlobKey.SHA1, true, packedData, ref error))
                        {
                            return false;
                        }

                        byte[] packedDataChecksum = MD5Hash.ComputeHash(packedData, 0, packedData.Length);
                        if (!MD5Hash.ComputeHash(theCompressedEncryptedData, offset, length).SequenceEqual(packedDataChecksum))
                        {
                            log.Warn("checksum of packed stored object for " + theBlobKey.SHA1 + " is incorrect; replacing stored object");

                            FError packSetError = null;
                            // The bad copy is removed before the replacement is added under the
                            // same SHA1. A failed delete keeps the pack set's error and stops.
                            if (!blobsPackSet.DeleteBlobForSHA1(theBlobKey.SHA1, ref packSetError))
                            {
                                error = packSetError;
                                log.Error("failed to delete packed blob " + theBlobKey.SHA1 + " with incorrect checksum: " + packSetError.Description);
                                return false;
                            }

                            if (!blobsPackSet.PutDataForSHA1(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, 1, ref error))
                            {
                                return false;
                            }
                            // This path records no validation date, so the blob is checked again
                            // on the next call.
                            uploaded = true;
                        }
                        else
                        {
                            // Only a matching packed copy records today's date.
                            validatedSHA1sDB.SetLastValidatedDateForSHA1(System.DateTime.UtcNow, theBlobKey.SHA1);
                        }
                    }
                }
                else
                {
                    // Fark returns the stored object's checksum as a prefixed string, and the
                    // prefix picks the algorithm used to hash the local bytes, for example "md5:"
                    // followed by a hex digest. Null means the lookup failed, with error set.
                    string objectMetadataString = fark.GetChecksumOfObject(theBlobKey.SHA1, theBlobKey.StorageType, ref error);
                    if (objectMetadataString == null)
                    {
                        return false;
                    }
                    if (objectMetadataString.StartsWith("md5:"))
                    {
                        // Substring drops the prefix ("md5:" is 4 characters). Both sides are
                        // lowercased, so the digest comparison ignores case.
                        string objectChecksum = objectMetadataString.Substring(4).ToLower();
                        string dataChecksum = Strings.HexStringWithBytes(MD5Hash.ComputeHash(theCompressedEncryptedData, offset, length)).ToLower();
                        if (!objectChecksum.Equals(dataChecksum))
                        {
                            log.Warn("md5 checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                            // A mismatch re-uploads the supplied range under the bucket's storage
                            // type, replacing the stored object.
                            if (!fark.PutData(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                            {
                                return false;
                            }
                            uploaded = true;
                        }
                    }
                    else if (objectMetadataString.StartsWith("dropbox:"))
                    {
                        // "dropbox:" is 8 characters; the local hash comes from Dropbox.HashData
                        // over the same range.
                        string objectChecksum = objectMetadataString.Substring(8).ToLower();
                        string dataChecksum = Dropbox.HashData(theCompressedEncryptedData, offset, length).ToLower();
                        if (!objectChecksum.Equals(dataChecksum))
                        {
                            log.Warn("dropbox checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                            if (!fark.PutData(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                            {
                                return false;
                            }
                            uploaded = true;
                        }
                    }
                    else if (objectMetadataString.StartsWith("sha1:"))
                    {
                        // "sha1:" is 5 characters; the local value is a plain SHA1 hex digest.
                        string objectChecksum = objectMetadataString.Substring(5).ToLower();
                        string dataChecksum = Strings.HexStringWithBytes(SHA1Hash.ComputeHash(theCompressedEncryptedData, offset, length)).ToLower();
                        if (!objectChecksum.Equals(dataChecksum))
                        {
                            log.Warn("sha1 checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                            if (!fark.PutData(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                            {
                                return false;
                            }
                            uploaded = true;
                        }
                    }
                    else if (objectMetadataString.StartsWith("quickXorHash:"))
                    {
                        // "quickXorHash:" is 13 characters. This digest is Base64 rather than hex,
                        // and both sides are still lowercased before comparing.
                        string objectChecksum = objectMetadataString.Substring(13).ToLower();
                        string dataChecksum = Bytes.EncodeBase64(QuickXorHash.ComputeHash(theCompressedEncryptedData, offset, length)).ToLower();
                        if (!objectChecksum.Equals(dataChecksum))
                        {
                            log.Warn("quickXorHash checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                            if (!fark.PutData(theCompressedEncryptedData, offset, length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                            {
                                return false;
                            }
                            uploaded = true;
                        }
                    }
                    else
                    {
                        {
                            log.Error("unknown checksum format for " + theBlobKey.SHA1 + ": " + objectMetadataString);
                            // An unknown prefix stops validation with an error instead of
                            // re-uploading.
                            error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoInvalidParameter, "unknown checksum format for " + theBlobKey.SHA1 + ": " + objectMetadataString);
                            return false;
                        }
                    }
                    // Reached after a match or a successful re-upload, so both record the date.
                    validatedSHA1sDB.SetLastValidatedDateForSHA1(System.DateTime.UtcNow, theBlobKey.SHA1);
                    log.Debug("validated blob " + theBlobKey.SHA1);
                }
            }
            return true;
        }

        /// <summary>
        /// The v2 counterpart of the v1 entry point. A missing blob is encrypted and stored; an
        /// existing one is re-encrypted with the stored object's IVs and compared byte for byte.
        /// </summary>
        public bool ValidateBlobKeyAndV2CompressedData(BlobKey theBlobKey, MemoryStream theCompressedBuffer, long offset, long length,
                                                       MemoryStream theEncryptedBuffer,
                                                       ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            bool contains = false;
            bool isPacked = false;
            if (!ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref isPacked, ref error))
            {
                return false;
            }

            bool ret = true;
            if (!contains)
            {
                ret = PutBlobKeyAndV2CompressedData(theBlobKey, theCompressedBuffer, offset, length, theEncryptedBuffer, ref uploaded, theDTD, ref error);
            }
            else
            {
                ret = ValidateBlobKeyAndV2CompressedData(theBlobKey, theCompressedBuffer, offset, length, isPacked, theEncryptedBuffer, ref uploaded, theDTD, ref error);
            }
            return ret;
        }

        /// <summary>
        /// Packed blobs are left alone. Only a blob absent from the blobs pack set has its
        /// reference count set in Fark, under the key's storage type.
        /// </summary>
        public bool SetReferenceCountForBlobKey(BlobKey theBlobKey, ref FError error)
        {
            bool contains = false;
            ulong dataSize = 0L;
            if (!blobsPackSet.ContainsBlobForSHA1(ref contains, theBlobKey.SHA1, ref dataSize, ref error))
            {
                return false;
            }
            if (!contains)
            {
                // Not in packset.  Check fark.
                if (!fark.SetReferenceCountForSHA1(theBlobKey.SHA1, theBlobKey.StorageType, ref error))
                {
                    return false;
                }
            }
            return true;
        }
        public bool DeleteTree(BlobKey theBlobKey, ref FError error)
        {
            // Trees live only in the trees pack set, so deleting one never involves Fark.
            return treesPackSet.DeleteBlobForSHA1(theBlobKey.SHA1, ref error);
        }

        /// <summary>
        /// v2 output depends on the IVs. To compare, the supplied compressed data is re-encrypted
        /// with the master and data IVs read from the stored object's header, which should
        /// reproduce the stored bytes exactly when the data is unchanged. The skip rules for
        /// recent, Glacier and S3Glacier keys match the v1 method.
        /// </summary>
        private bool ValidateBlobKeyAndV2CompressedData(BlobKey theBlobKey, MemoryStream theCompressedBuffer, long offset, long length,
                                                        bool isPacked,
                                                        MemoryStream theEncryptedBuffer,
                                                        ref bool uploaded, DataTransferDelegate theDTD, ref FError error)
        {
            Bucket.StorageType blobStorageType = bucket.BucketStorageType == Bucket.StorageType.Glacier ? Bucket.StorageType.S3Glacier : bucket.BucketStorageType;
            if (DidValidateBlobKey(theBlobKey))
            {
                log.Debug("already validated " + theBlobKey.SHA1);
            }
            else if (theBlobKey.StorageType == Bucket.StorageType.Glacier)
            {
                log.Debug("blob " + theBlobKey.SHA1 + " is in glacier");
            }
            else if (theBlobKey.StorageType == Bucket.StorageType.S3Glacier)
            {
                if (isPacked)
                {
                    log.Debug("packed blob " + theBlobKey.SHA1 + " is in S3/Glacier");
                }
                else
                {
                    log.Debug("blob " + theBlobKey.SHA1 + " is in S3/Glacier");
                }
            }
            else
            {
                if (isPacked)
                {
                    using (MemoryStream encryptedObjectData = new MemoryStream(6 * 1000 * 1000))
                    {
                        if (!blobsPackSet.GetDataForSHA1(theBlobKey.SHA1, true, encryptedObjectData, ref error))
                        {
                            return false;
                        }

                        byte[] masterIV = null;
                        byte[] encryptedObjectIV = null;
                        // Rewound so the header is parsed from the object's first byte.
                        encryptedObjectData.Position = 0;
                        if (!encryptor.GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(encryptedObjectData, ref masterIV, ref encryptedObjectIV, ref error))
                        {
                            return false;
                        }
                        theEncryptedBuffer.SetLength(0);
                        // Passing the stored IVs, instead of the null IVs used when first writing,
                        // is what makes the output comparable with the stored copy.
                        if (!encryptor.WriteV2EncryptedObjectFromDataIntoBuffer(theCompressedBuffer, offset, length, masterIV, encryptedObjectIV, theEncryptedBuffer, ref error))
                        {
                            return false;
                        }

                        // A mismatch replaces the packed item with the freshly encrypted bytes,
                        // which reuse the old IVs, tagged with the current encryptor version.
                        byte[] packedDataChecksum = MD5Hash.ComputeHash(encryptedObjectData, 0, encryptedObjectData.Length);
                        if (!MD5Hash.ComputeHash(theEncryptedBuffer, 0, theEncryptedBuffer.Length).SequenceEqual(packedDataChecksum))
                        {
                            log.Warn("checksum of packed stored object for " + theBlobKey.SHA1 + " is incorrect; replacing stored object");

                            FError packSetError = null;
                            if (!blobsPackSet.DeleteBlobForSHA1(theBlobKey.SHA1, ref packSetError))
                            {
                                error = packSetError;
                                log.Error("failed to delete packed blob " + theBlobKey.SHA1 + " with incorrect checksum: " + packSetError.Description);
                                return false;
                            }

                            if (!blobsPackSet.PutDataForSHA1(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, encryptor.EncryptionVersion, ref error))
                            {
                                return false;
                            }
                            uploaded = true;
                        }
                        else
                        {
                            // As in v1, only a match records today's date for a packed blob.
                            validatedSHA1sDB.SetLastValidatedDateForSHA1(System.DateTime.UtcNow, theBlobKey.SHA1);
                        }
                    }
                }
                else
                {
                    string objectMetadataString = fark.GetChecksumOfObject(theBlobKey.SHA1, theBlobKey.StorageType, ref error);
                    if (objectMetadataString == null)
                    {
                        return false;
                    }

                    // Get IVs.
                    using (MemoryStream encryptedObjectHeaderBuffer = new MemoryStream())
                    {
                        // Fetches only the header range so the IVs can be read without downloading
                        // the whole unpacked object.
                        if (!fark.GetDataWithRangeForSHA1(theBlobKey.SHA1, 0, Repo.ENCRYPTED_OBJECT_HEADER_LEN, theBlobKey.StorageType, encryptedObjectHeaderBuffer, null, ref error))
                        {
                            return false;
                        }

                        byte[] masterIV = null;
                        byte[] encryptedObjectIV = null;
                        if (!encryptor.GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(encryptedObjectHeaderBuffer, ref masterIV, ref encryptedObjectIV, ref error))
                        {
                            return false;
                        }

                        theEncryptedBuffer.SetLength(0);
                        if (!encryptor.WriteV2EncryptedObjectFromDataIntoBuffer(theCompressedBuffer, offset, length, masterIV, encryptedObjectIV, theEncryptedBuffer, ref error))
                        {
                            return false;
                        }

                        // Same prefix handling as v1, except the hash runs over the re-encrypted
                        // bytes in theEncryptedBuffer, and a mismatch uploads those bytes.
                        if (objectMetadataString.StartsWith("md5:"))
                        {
                            string objectChecksum = objectMetadataString.Substring(4).ToLower();
                            string dataChecksum = Strings.HexStringWithBytes(MD5Hash.ComputeHash(theEncryptedBuffer, 0, theEncryptedBuffer.Length)).ToLower();
                            if (!objectChecksum.Equals(dataChecksum))
                            {
                                log.Warn("md5 checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                                if (!fark.PutData(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                                {
                                    return false;
                                }
                                uploaded = true;
                            }
                        }
                        else if (objectMetadataString.StartsWith("dropbox:"))
                        {
                            string objectChecksum = objectMetadataString.Substring(8).ToLower();
                            string dataChecksum = Dropbox.HashData(theEncryptedBuffer, 0, theEncryptedBuffer.Length).ToLower();
                            if (!objectChecksum.Equals(dataChecksum))
                            {
                                log.Warn("dropbox checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                                if (!fark.PutData(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                                {
                                    return false;
                                }
                                uploaded = true;
                            }
                        }
                        else if (objectMetadataString.StartsWith("quickXorHash:"))
                        {
                            string objectChecksum = objectMetadataString.Substring(13).ToLower();
                            string dataChecksum = Bytes.EncodeBase64(QuickXorHash.ComputeHash(theEncryptedBuffer, 0, theEncryptedBuffer.Length)).ToLower();
                            if (!objectChecksum.Equals(dataChecksum))
                            {
                                log.Warn("quickXorHash checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                                if (!fark.PutData(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                                {
                                    return false;
                                }
                                uploaded = true;
                            }
                        }
                        else if (objectMetadataString.StartsWith("sha1:"))
                        {
                            string objectChecksum = objectMetadataString.Substring(5).ToLower();
                            string dataChecksum = Strings.HexStringWithBytes(SHA1Hash.ComputeHash(theEncryptedBuffer, 0, theEncryptedBuffer.Length)).ToLower();
                            if (!objectChecksum.Equals(dataChecksum))
                            {
                                log.Warn("sha1 checksum of stored object " + theBlobKey.SHA1 + " is incorrect; replacing stored object");
                                if (!fark.PutData(theEncryptedBuffer, 0, theEncryptedBuffer.Length, theBlobKey.SHA1, blobStorageType, theDTD, ref error))
                                {
                                    return false;
                                }
                                uploaded = true;
                            }
                        }
                        else
                        {
                            log.Error("unknown checksum format for " + theBlobKey.SHA1 + ": " + objectMetadataString);
                            error = new FError(GetErrorDomain(), (int)RepoErrorCode.RepoInvalidParameter, "unknown checksum format for " + theBlobKey.SHA1 + ": " + objectMetadataString);
                            return false;
                        }
                        // Reached after a match or a successful re-upload, so both record the
                        // date.
                        validatedSHA1sDB.SetLastValidatedDateForSHA1(System.DateTime.UtcNow, theBlobKey.SHA1);
                        log.Debug("validated blob " + theBlobKey.SHA1);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one reflog record through Fark for the bucket. The old-head fields are omitted
        /// when there was no previous head, and the new head and isRewrite are always present. An
        /// XML serialisation failure returns false with error set.
        /// </summary>
        private bool WriteReflogEntry(BlobKey theOldHeadBlobKey, BlobKey theNewHeadBlobKey, bool isRewrite, ref FError error)
        {
            DictNode dd = new DictNode();

            if (theOldHeadBlobKey != null)
            {
                dd.PutString("oldHeadSHA1", theOldHeadBlobKey.SHA1);
                dd.PutBoolean("oldHeadStretchKey", theOldHeadBlobKey.StretchEncryptionKey);
            }
            dd.PutString("newHeadSHA1", theNewHeadBlobKey.SHA1);
            dd.PutBoolean("newHeadStretchKey", theNewHeadBlobKey.StretchEncryptionKey);
            dd.PutBoolean("isRewrite", isRewrite);

            byte[] reflogBytes = dd.ToXMLData(ref error);
            if (reflogBytes == null)
            {
                return false;
            }
            return fark.PutReflogItem(reflogBytes, bucket.BucketUUID, ref error);
        }
        public void FarkActivity(string theActivity)
        {
            // Fark activity is forwarded unchanged. Without a listener it is dropped.
            if (repoActivityListener != null)
            {
                repoActivityListener.RepoActivity(theActivity);
            }
        }

        public void PackSetActivity(string theActivity)
        {
            // Pack set activity and warnings use the same listener, so callers see one stream of
            // activity.
            if (repoActivityListener != null)
            {
                repoActivityListener.RepoActivity(theActivity);
            }
        }
        public void PackSetActivityWarning(string theWarning)
        {
            if (repoActivityListener != null)
            {
                repoActivityListener.RepoActivityWarning(theWarning);
            }
        }
        public void PackSetActivityDidFinish()
        {
            if (repoActivityListener != null)
            {
                repoActivityListener.RepoActivityDidFinish();
            }
        }
        public bool PackSetActivityListenerRequestsAbort()
        {
            // With no listener there is nobody to ask, so no abort is requested.
            if (repoActivityListener != null)
            {
                return repoActivityListener.RepoActivityListenerRequestsAbort();
            }
            return false;
        }

        public void Dispose()
        {
            // Standard dispose pattern. SuppressFinalize is called even though this class declares
            // no finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Releases both pack sets and the validation database, and sets each field to null so
            // a second Dispose does nothing. Methods that use these fields then throw
            // NullReferenceException. Fark and the encryptor are not disposed here.
            if (disposing)
            {
                if (treesPackSet != null)
                {
                    treesPackSet.Dispose();
                    treesPackSet = null;
                }
                if (blobsPackSet != null)
                {
                    blobsPackSet.Dispose();
                    blobsPackSet = null;
                }
                if (validatedSHA1sDB != null)
                {
                    validatedSHA1sDB.Dispose();
                    validatedSHA1sDB = null;
                }
            }
        }
    }
}
