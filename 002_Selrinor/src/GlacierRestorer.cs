/*
 * Restores a backup from Glacier-class storage to a local destination: it asks for archives and S3
 * objects to be made retrievable, waits until they are ready, then downloads the data and writes
 * the files. Restore runs the whole job. SetUp builds the AWS clients, repo, commit and root tree,
 * and creates an SNS topic with an SQS queue subscribed to it. CalculateSizes and
 * FindNeededGlacierPacks then total the work and collect the needed packs. Finally a polling loop
 * paces retrieval requests in timed rounds, turns queue notices into per-archive status files,
 * downloads packs and restores items. The three item lists are work queues taken from the head,
 * with each item's children inserted at the front, so the tree is walked depth-first. Every
 * counter change is reported to a weakly held delegate, and a true return from any delegate
 * callback is treated as a cancel request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading;

namespace Selrinor {
	public class GlacierRestorer : Restorer, TargetConnectionDelegate, IDisposable {
        #region private constants
        /// <summary>
        /// Logger named after the declaring type, found through reflection, so the name stays
        /// correct if the class is renamed.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

	    /// <summary>
	    /// Number of 3-second sleeps made when the loop in Restore made no progress, giving 6
	    /// seconds of waiting per idle pass.
	    /// </summary>
	    private const int SLEEP_CYCLES = 2;
		/// <summary>
		/// Retry count passed to every glacier.GetData download.
		/// </summary>
		private const int MAX_GLACIER_RETRIES = 10;
        /// <summary>
        /// Maximum number of messages asked for in one SQS receive call.
        /// </summary>
        private const int MAX_QUEUE_MESSAGES_TO_READ = 10;
        /// <summary>
        /// Number of days an S3 Glacier object stays readable after repo.RestoreObject is asked to
        /// restore it.
        /// </summary>
        private const int RESTORE_DAYS = 10;
        #endregion

        #region instance variables
        /// <summary>
        /// Supplies the bucket, tier, destination path, commit and tree keys, optional node name
        /// and download rate for this job.
        /// </summary>
        private RestorerParamSet paramSet;
	    /// <summary>
	    /// The delegate is held weakly, so the caller must keep its own reference to it for the
	    /// whole run; every callback reaches it through grd.Target.
	    /// </summary>
	    private WeakReference grd;

        /// <summary>
        /// Packs that still have to be downloaded and cached; Restore removes each one from the
        /// head once its data is on disk.
        /// </summary>
        private readonly List<GlacierPack> glacierPacksToDownload = new List<GlacierPack>();
        /// <summary>
        /// Depth-first work queue for CalculateSizes.
        /// </summary>
        private readonly List<CalculateItem> calculateItems = new List<CalculateItem>();
        /// <summary>
        /// Depth-first work queue for RequestMoreGlacierItems, worked through a round's byte quota
        /// at a time.
        /// </summary>
        private readonly List<GlacierRequestItem> glacierRequestItems = new List<GlacierRequestItem>();
        /// <summary>
        /// Depth-first work queue of files and directories to write; the job finishes when it and
        /// glacierPacksToDownload are both empty.
        /// </summary>
        private readonly List<RestoreItem> restoreItems = new List<RestoreItem>();
        /// <summary>
        /// Needed packs keyed by pack SHA1; it prevents the same pack from being added twice, and
        /// GetDataForBlobKey finds cached pack data here.
        /// </summary>
        private readonly Dictionary<string, GlacierPack> requestedGlacierPacksBySHA1 = new Dictionary<string, GlacierPack>();

	    /// <summary>
	    /// Random per-job identifier that names the SNS topic, the SQS queue and the status
	    /// directory, keeping concurrent jobs apart.
	    /// </summary>
	    private string jobUUID;
	    private SNS sns;
        private SQS sqs;
	    private S3Service s3;
	    private GlacierService glacier;
        private GlacierPackSet glacierPackSet;
	    private Repo repo;
	    private Commit commit;
	    private string commitDescription;
	    private Tree rootTree;
	    private Node rootNode;
	    private string topicArn;
	    private Uri queueUri;
        private string queueArn;
        private string subscriptionArn;
        /// <summary>
        /// Byte quota for one request round, derived in the constructor from the download rate and
        /// the round length.
        /// </summary>
        private ulong bytesToRequestPerRound;
        /// <summary>
        /// Earliest UTC time at which the next request round may begin; each completed round moves
        /// it forward by requestRoundSeconds.
        /// </summary>
        private DateTime dateToResumeRequesting;
        /// <summary>
        /// Archive ids that already have a retrieval job, so RequestBlobKey starts at most one job
        /// per archive.
        /// </summary>
        private readonly HashSet<string> requestedArchiveIds = new HashSet<string>();
        /// <summary>
        /// Directory of empty marker files, one per destination path to skip; the timestamp suffix
        /// gives each restorer its own directory.
        /// </summary>
        private string skipFilesRoot;
        private int requestRoundSeconds;
		private int roundsCompleted;
        /// <summary>
        /// Bytes requested in the current round; it is reset to zero when it reaches
        /// bytesToRequestPerRound.
        /// </summary>
        private ulong bytesRequestedThisRound;
        private ulong bytesRequested;
        private ulong totalBytesToRequest;
		private ulong bytesTransferred;
		private ulong totalBytesToTransfer;
        #endregion

        /// <summary>
        /// Chooses the round length from the retrieval tier and derives the per-round quota. For
        /// example, Standard (the default branch) gives 14400 seconds, and at 500,000 bytes/s that
        /// is 7,200,000,000 bytes per round.
        /// </summary>
        public GlacierRestorer(RestorerParamSet theParamSet, GlacierRestorerDelegate theGRD) {
            paramSet = theParamSet;
            grd = new WeakReference(theGRD);
		    switch (paramSet.Tier) {
		        case GlacierRetrievalTier.Bulk:
		            // Bulk rounds last 6 hours (21600 s), Expedited rounds 60 s; any other tier
		            // falls to the 4-hour default.
		            requestRoundSeconds = 3600 * 6;
                    break;
                case GlacierRetrievalTier.Expedited:
                    requestRoundSeconds = 60;
                    break;
                default:
                    requestRoundSeconds = 3600 * 4;
                    break;
		    }
            // Multiplied in ulong, so a download rate of 0 gives a zero quota.
            bytesToRequestPerRound = paramSet.DownloadBytesPerSecond * (ulong)requestRoundSeconds;
            // Set to now so the first round can start on the first pass of the loop in Restore.
            dateToResumeRequesting = DateTime.UtcNow;
            skipFilesRoot = UserLibrary.GetArqUserLibraryPath() + "/Cache/RestoreJobSkipFiles/" +
                            Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
		    jobUUID = System.Guid.NewGuid().ToString();
		}

	    /// <summary>
	    /// Runs the whole restore and returns true on success; on failure or cancel it returns
	    /// false with error set. The phases run in a fixed order: SetUp, size calculation, pack
	    /// discovery, pack retrieval jobs, then the polling loop. Each phase depends on state the
	    /// previous one filled in.
	    /// </summary>
	    public bool Restore(ref FError error) {
	        if (!SetUp(ref error)) {
	            return false;
	        }
            var calculateMessage = "Calculating sizes";
            // Only the progress text depends on whether the destination exists; CalculateSizes
            // makes the same check to choose its own path.
            if (FileManager.SharedFileManager.ItemExistsAtPath(paramSet.DestinationPath)) {
                calculateMessage = "Comparing existing files to backup data";
            }
            if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange(calculateMessage)) {
                error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                return false;
            }
	        if (!CalculateSizes(ref error)) {
	            return false;
	        }
            if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Assembling list of needed pack files")) {
                error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                return false;
            }
            if (!FindNeededGlacierPacks(ref error)) {
	            return false;
	        }
            if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Requesting Glacier pack files be made downloadable")) {
                error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                return false;
            }
	        // A retrieval job is started for every needed pack up front, with no regard to the
	        // round quota. Their sizes also count toward bytesRequestedThisRound, so a large pack
	        // total can use up the first round at once.
	        foreach (var glacierPack in requestedGlacierPacksBySHA1.Values) {
	            if (glacier.InitiateRetrievalJob(paramSet.Bucket.VaultName, glacierPack.ArchiveId, 
                    paramSet.Tier, topicArn, this, ref error) == null) {
                    return false;
                }
	            if (!AddToBytesRequested(glacierPack.PackSize, ref error)) {
	                return false;
	            }
	        }
			// b records whether the last step made progress: true after a download or a finished
			// restore item, false when data was not yet available. A false value makes the next
			// pass read the queue and makes this pass sleep.
			var b = false;
	        var ret = true;
	        do {
	            // Closes a round once its quota is used. For example, with a 1,000,000-byte quota
	            // and 2,500,000 bytes of packs, the first pass sets roundsCompleted to 1, resets
	            // the round counter and pushes the resume time one round ahead, so no further
	            // requests go out until that time passes.
	            if (bytesRequestedThisRound >= bytesToRequestPerRound) {
					roundsCompleted += 1;
                    bytesRequestedThisRound = 0;
	                dateToResumeRequesting = dateToResumeRequesting.AddSeconds(requestRoundSeconds);
	            }

				// Requires 90% of every completed round except the latest to be downloaded before
				// more is requested. For example, with a 1,000,000-byte quota and roundsCompleted
				// 3, the value is 1,000,000 × 2 × 0.9 = 1,800,000; with one round completed it is
				// 0.
				var minimumBytesTransferred = roundsCompleted == 0 ? 0 : (ulong)((double)bytesToRequestPerRound * (roundsCompleted - 1) * .9);

                // Requests resume only when quota is left in this round, downloads are keeping up,
                // and the resume time has strictly passed.
                if (bytesRequestedThisRound < bytesToRequestPerRound && bytesTransferred >= minimumBytesTransferred && DateTime.UtcNow.CompareTo(dateToResumeRequesting) > 0) {
                    if (glacierRequestItems.Count > 0 && (grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Requesting Glacier items be made downloadable")) {
                        error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                        return false;
                    }
	                if (!RequestMoreGlacierItems(ref error)) {
	                    ret = false;
	                    break;
	                }
	            }
	            // The queue is polled only after a pass with no progress, or on the first pass.
	            // While downloads or restores keep succeeding, the work continues without the cost
	            // of a queue call.
	            if (!b) {
                    log.Debug("reading queue");
	                if (!ReadQueue(ref error)) {
	                    ret = false;
	                    break;
	                }
	            }
	            // Both work lists are empty, so everything has been restored. A false return from
	            // the delegate ends the loop with success; a true return is a cancel.
	            if (glacierPacksToDownload.Count == 0 && restoreItems.Count == 0) {
                    log.Debug("finished requesting");
	                if (!(grd.Target as GlacierRestorerDelegate).GlacierRestorerDidFinishRequesting()) {
	                    break;
	                }
	                error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
	                ret = false;
	                break;
	            }
	            // Packs are all downloaded before any restore item is tried, because restore items
	            // can need packed objects that GetDataForBlobKey reads from the pack cache.
	            if (glacierPacksToDownload.Count > 0) {
	                var firstGlacierPack = glacierPacksToDownload[0];
	                FError myError = null;
	                // The returned string is the retrieval job id saved from the queue notice, and
	                // it is passed on to glacier.GetData. A GlacierObjectNotAvailableYet error
	                // only means the pack is not ready yet.
	                var packFilePath = GetCompletedJobId(firstGlacierPack.ArchiveId, ref myError);
	                if (packFilePath == null) {
	                    if (myError.Code != NSErrorCode.GlacierObjectNotAvailableYet) {
	                        error = myError;
	                        ret = false;
	                        break;
	                    }
	                    log.Debug(firstGlacierPack + " not available yet");
	                    // The pack stays at the head of the list, so it is retried after the sleep
	                    // and the next queue read.
	                    b = false;
	                } else {
                        log.Debug("downloading " + firstGlacierPack);
                        if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Downloading pack file")) {
                            error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                            return false;
                        }
                        using (var data = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
	                        if (!glacier.GetData(paramSet.Bucket.VaultName, packFilePath, MAX_GLACIER_RETRIES, data, this, ref error)) {
	                            ret = false;
	                            break;
	                        }
	                        b = true;
	                        if (!AddToBytesTransferred((ulong)data.Length, ref error)) {
	                            ret = false;
	                            break;
	                        }
	                        // Writes the whole pack to the disk cache, where GetDataForBlobKey
	                        // later reads individual objects by offset.
	                        if (!firstGlacierPack.CachePackDataToDisk(data, 0, data.Length, ref error)) {
	                            ret = false;
	                            break;
	                        }
	                        log.Debug("downloaded " + firstGlacierPack);
	                        glacierPacksToDownload.Remove(firstGlacierPack);
	                        b = true;
	                    }
	                }
	            } else {
	                FError myError = null;
	                var firstRestoreItem = restoreItems[0];
	                // Set before the attempt so that both success and a reported non-cancel
	                // failure move on to the next item.
	                b = true;
                    log.Debug("attempting to restore " + firstRestoreItem);
                    // A conversion error stays in myError and is not checked here; the path is
                    // used only for the progress text.
                    var windowsPath = Strings.GetWindowsPath(firstRestoreItem.Path, ref myError);
                    if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Restoring " + windowsPath)) {
                        error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                        return false;
                    }
	                if (!firstRestoreItem.Restore(this, ref myError)) {
	                    // The item waits for its data: b becomes false, so the item stays at the
	                    // head and is tried again after the sleep.
	                    if (myError.Code == NSErrorCode.GlacierObjectNotAvailableYet) {
                            log.Debug("glacier object not available yet");
	                        b = false;
	                    } else {
	                        // Only a cancel in this class's error domain stops the job. Other
	                        // errors are passed to the delegate for this path, and the restore
	                        // goes on.
	                        if (myError.IsErrorWithDomainAndCode(GetErrorDomain(), NSErrorCode.Cancelled)) {
	                            error = myError;
	                            ret = false;
	                            break;
	                        }
	                        (grd.Target as GlacierRestorerDelegate).GlacierRestorerErrorMessageDidOccurForPath(myError.Description, firstRestoreItem.Path);
	                    }
	                }
	                // Replaces the head item with its children so the walk stays depth-first. For
	                // example, [A, B] where A yields [A1, A2] becomes [A1, A2, B].
	                if (b) {
	                    var nextItems = firstRestoreItem.GetNextItems(repo, ref error);
	                    if (nextItems == null) {
	                        ret = false;
	                        break;
	                    }
	                    restoreItems.RemoveAt(0);
	                    if (nextItems.Count > 0) {
	                        restoreItems.InsertRange(0, nextItems);
	                    }
	                }
	            }
	            if (!b) {
                    if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Waiting for objects to become downloadable")) {
                        error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                        return false;
                    }
                    log.Debug("sleeping");
	                // Reporting a zero-byte change on each cycle gives the delegate a chance to
	                // cancel during the wait. A cancel leaves ret false, which ends the do-while.
	                for (int i = 0; i < SLEEP_CYCLES; i++) {
	                    if (!AddToBytesTransferred(0, ref error)) {
	                        ret = false;
	                        break;
	                    }
	                    Thread.Sleep(1000 * 3);
	                }
	            }
	        } while (ret);
	        return ret;
	    }

        /// <summary>
        /// Domain of every FError made here; Restore also uses it to tell a cancel apart from other
        /// item errors.
        /// </summary>
        public string GetErrorDomain() {
            return "RestorerErrorDomain";
        }

        /// <summary>
        /// Makes the data behind one blob key retrievable and counts its size toward bytes
        /// requested; a null key returns true at once. Plain S3 keys are treated as S3 Glacier. A
        /// standalone Glacier archive gets one retrieval job per archive id. Glacier keys without
        /// an archive id are skipped here, because FindNeededGlacierPacks already handled their
        /// packs.
        /// </summary>
        public bool RequestBlobKey(BlobKey theBlobKey, ref FError error) {
	        if (theBlobKey == null) {
	            return true;
	        }
            if (theBlobKey.StorageType == Bucket.StorageType.S3) {
                theBlobKey = theBlobKey.MakeCopyWithStorageType(Bucket.StorageType.S3Glacier);
            }
            if (theBlobKey.StorageType == Bucket.StorageType.S3Glacier) {
                ulong size = 0;
                bool contains = false;
                // The cached size is what gets counted, so this must run before RestoreObject.
                if (!repo.ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref size, ref error)) {
                    return false;
                }
                if (!contains) {
                    // A missing object is only logged, and the call still succeeds.
                    log.Error("repo does not contain " + theBlobKey);
                } else {
                    bool alreadyRestored = false;
                    // alreadyRestored is filled in but not used; the size is counted in either
                    // case.
                    if (!repo.RestoreObject(theBlobKey, RESTORE_DAYS, paramSet.Tier,
                            ref alreadyRestored, ref error)) {
                        return false;
                    }
                    if (!AddToBytesRequested(size, ref error)) {
                        return false;
                    }
                }
	            return true;
	        }
	        if (theBlobKey.ArchiveId != null) {
	            if (!requestedArchiveIds.Contains(theBlobKey.ArchiveId)) {
                    if (glacier.InitiateRetrievalJob(paramSet.Bucket.VaultName, theBlobKey.ArchiveId, paramSet.Tier, topicArn, this, ref error) == null) {
                        return false;
                    }
	                requestedArchiveIds.Add(theBlobKey.ArchiveId);
	                log.Debug("requested " + theBlobKey);
	            }
	            // The archive size is counted on every call, even when the job was already started
	            // by an earlier call for the same archive.
	            if (!AddToBytesRequested(theBlobKey.ArchiveSize, ref error)) {
	                return false;
	            }
	        }
	        return true;
	    }

	    /// <summary>
	    /// Reports a blob's size. Glacier keys take it from the key's ArchiveSize. All others use
	    /// the repo cache lookup, starting from zero, and a missing entry is logged but still
	    /// returns true.
	    /// </summary>
	    public bool GetSizeOfBlob(ref ulong theSize, BlobKey theBlobKey, ref FError error) {
	        if (theBlobKey.StorageType == Bucket.StorageType.Glacier) {
	            theSize = theBlobKey.ArchiveSize;
	            return true;
	        }
	        theSize = 0;
	        var contains = false;
            if (!repo.ContainsBlobInCacheForBlobKey(ref contains, theBlobKey, ref theSize, ref error)) {
                return false;
            }
            if (!contains) {
                log.Error("repo does not contain " + theBlobKey + "!");
            }
	        return true;
	    }

        /// <summary>
        /// True when SkipFile created a marker for this path during CalculateSizes. The path is
        /// appended to skipFilesRoot with no separator added.
        /// </summary>
        public bool ShouldSkipFile(string thePath) {
            var skipFilePath = skipFilesRoot + thePath;
            return FileManager.SharedFileManager.ItemExistsAtPath(skipFilePath);
        }

        /// <summary>
        /// Fills theOutBuffer with a blob's readable bytes. S3 and S3 Glacier keys are read through
        /// the repo and uncompressed. Packed Glacier objects are read from the cached pack at their
        /// index offset. Standalone archives are downloaded from their completed job. The last two
        /// paths are then decrypted into theOutBuffer.
        /// </summary>
        public bool GetDataForBlobKey(BlobKey theBlobKey, MemoryStream theOutBuffer, ref FError error) {
            if (theBlobKey.StorageType == Bucket.StorageType.S3) {
                theBlobKey = theBlobKey.MakeCopyWithStorageType(Bucket.StorageType.S3Glacier);
            }
            if (theBlobKey.StorageType == Bucket.StorageType.S3Glacier) {
                using (var encrypted = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                    if (!repo.GetData(theBlobKey, encrypted, ref error)) {
                        return false;
                    }
                    // Clears leftover content so the output holds only this blob.
                    theOutBuffer.SetLength(0);
                    if (!MemoryStreams.UncompressAllBytesIntoBuffer(encrypted, theBlobKey.CompressionType, theOutBuffer, ref error)) {
                        return false;
                    }
                    // For S3 objects the uncompressed length is what counts as transferred.
                    if (!AddToBytesTransferred((ulong)theOutBuffer.Length, ref error)) {
                        return false;
                    }
                }
                return true;
            }
	        var ret = true;
            using (var encrypted = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                if (theBlobKey.ArchiveId == null) {
                    var entry = glacierPackSet.GetPackIndexEntry(theBlobKey.SHA1, this, ref error);
                    if (entry == null) {
                        return false;
                    }
                    // Only packs collected by FindNeededGlacierPacks have cached data. An object
                    // whose pack was not collected ends in a Generic error.
                    if (!requestedGlacierPacksBySHA1.ContainsKey(entry.PackId.PackSHA1)) {
                        error = new FError(GetErrorDomain(), NSErrorCode.Generic, "no GlacierPack for packSHA1 " + entry.PackId.PackSHA1);
                        return false;
                    }
                    ret = requestedGlacierPacksBySHA1[entry.PackId.PackSHA1].GetCachedDataForObjectAtOffset(entry.Offset, encrypted, ref error);
                } else {
	                // Returns GlacierObjectNotAvailableYet until the queue has reported this
	                // archive's job done, so the calling restore item can be retried.
	                var jobOutputFilePath = GetCompletedJobId(theBlobKey.ArchiveId, ref error);
                    if (jobOutputFilePath == null) {
                        return false;
                    }
                    ret = glacier.GetData(paramSet.Bucket.VaultName, jobOutputFilePath, MAX_GLACIER_RETRIES, encrypted, this, ref error);
                    // For archives the downloaded, still encrypted length is what counts as
                    // transferred.
                    if (ret && !AddToBytesTransferred((ulong)encrypted.Length, ref error)) {
                        return false;
                    }
                }
                if (ret) {
                    ret = repo.DecryptIntoBuffer(encrypted, 0, encrypted.Length, theOutBuffer, ref error);
                }
                return ret;
            }
        }
        #region TargetConnectionDelegate
        /// <summary>
        /// Every transient error is retried.
        /// </summary>
        public bool TargetConnectionShouldRetryOnTransientError(ref FError error) {
            return true;
        }
        #endregion

        #region IDisposable
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Only repo is released here; it is set to null so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (repo != null) {
                    repo.Dispose();
                    repo = null;
                }
            }
        }

        #region private
        /// <summary>
        /// Builds every service and object the job needs, in dependency order, and creates the
        /// notification path. Retrieval jobs publish to the SNS topic, and the topic delivers to
        /// the SQS queue that ReadQueue drains. Queue permission is granted to the topic before
        /// subscribing, so deliveries can be accepted. Finally it seeds each work list with one
        /// root item.
        /// </summary>
        private bool SetUp(ref FError error) {
            var secret = paramSet.Bucket.Target.GetSecret(ref error);
            if (secret == null) {
                return false;
            }
            var region = AWSRegion.GetAWSRegionWithS3Endpoint(paramSet.Bucket.Target.Endpoint);
            if (region == null) {
                error = new FError(GetErrorDomain(), NSErrorCode.Generic, "unknown AWS region for " + paramSet.Bucket.Target.Endpoint);
                return false;
            }
            // The SNS and SQS clients use the endpoint's user info as the access key and the
            // target's secret as its secret.
            sns = new SNS(paramSet.Bucket.Target.Endpoint.UserInfo, secret, region, true);
	        sqs = new SQS(paramSet.Bucket.Target.Endpoint.UserInfo, secret, region, true);
            s3 = MakeS3Service(paramSet.Bucket.Target, ref error);
            if (s3 == null) {
                return false;
            }
	        var authProvider = new GlacierAuthorizationProvider(paramSet.Bucket.Target.Endpoint.UserInfo, secret);
	        glacier = new GlacierService(authProvider, region);

            // The pack set looks up which pack holds a given object SHA1; it uses the last path
            // component of the endpoint and the bucket UUID with a "-glacierblobs" suffix.
            glacierPackSet = new GlacierPackSet(paramSet.Bucket.Target, s3, glacier, paramSet.Bucket.VaultName,
                Strings.GetLastPathComponent(Uris.GetPath(paramSet.Bucket.Target.Endpoint)), paramSet.Bucket.ComputerUUID, paramSet.Bucket.BucketUUID + "-glacierblobs");
	        repo = Repo.NewRepo(paramSet.Bucket, this, null, null, ref error);
            if (repo == null) {
                return false;
            }
	        commit = repo.GetCommit(paramSet.CommitBlobKey, ref error);
            if (commit == null) {
                return false;
            }
	        // Local time, formatted month/day/two-digit year with a 12-hour clock, such as
	        // 03/07/21, 02:15 PM.
	        commitDescription = commit.CreationDateUtc.ToLocalTime().ToString("MM/dd/yy, hh:mm tt");

	        rootTree = repo.GetTree(paramSet.TreeBlobKey, ref error);
	        if (rootTree == null) {
	            return false;
	        }
            if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Creating SNS topic and SQS queue")) {
                error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                return false;
            }
            topicArn = sns.CreateTopic(jobUUID + "_topic", ref error);
	        if (topicArn == null) {
	            return false;
	        }
	        queueUri = sqs.CreateQueue(jobUUID + "_queue", ref error);
	        if (queueUri == null) {
	            return false;
	        }
            queueArn = sqs.GetQueueArnForQueueUri(queueUri, ref error);
            if (queueArn == null) {
                return false;
            }
	        if (!sqs.SetSendMessagePermissionToQueueForSource(queueUri, queueArn, topicArn, ref error)) {
	            return false;
	        }
	        subscriptionArn = sns.SubscribeQueueToTopic(queueArn, topicArn, ref error);
	        if (subscriptionArn == null) {
	            return false;
	        }

	        if (paramSet.NodeName != null) {
	            rootNode = rootTree.GetChildNodeWithName(paramSet.NodeName);
                // When the root tree's only child is named ".", that child is used whatever
                // NodeName says.
                if (Enumerable.SequenceEqual(rootTree.ChildNodeNames, new List<string> {"."})) {
                    rootNode = rootTree.GetChildNodeWithName(".");
                }
	            if (rootNode == null) {
	                // A missing node ends SetUp with an exception rather than an FError.
	                throw new Exception("node can't be nil");
	            }
                // With a node name, the restore starts at that node, and the destination path
                // stands for the node itself.
                calculateItems.Add(new CalculateItem(paramSet.DestinationPath, rootNode));
                glacierRequestItems.Add(new GlacierRequestItem(paramSet.DestinationPath, rootNode));
                restoreItems.Add(new RestoreItem(paramSet.DestinationPath, rootTree, rootNode));
	        } else {
                calculateItems.Add(new CalculateItem(paramSet.DestinationPath, rootTree));
                glacierRequestItems.Add(new GlacierRequestItem(paramSet.DestinationPath, rootTree));
                restoreItems.Add(new RestoreItem(paramSet.DestinationPath, rootTree));
	        }
            return true;
	    }

	    /// <summary>
	    /// Builds an S3 client for the target, refusing SFTP, Google Drive and Dropbox targets.
	    /// </summary>
	    private S3Service MakeS3Service(Target theTarget, ref FError error) {
	        if (theTarget.TargetType == TargetType.SFTP
                || theTarget.TargetType == TargetType.GoogleDrive
                || theTarget.TargetType == TargetType.Dropbox) {
	            error = new FError(GetErrorDomain(), NSErrorCode.Generic, "cannot create S3 service for endpoint " + theTarget.Endpoint);
	            return null;
	        }
            var secret = theTarget.GetSecret(ref error);
		    if (secret == null) {
                return null;
            }
            var region = AWSRegion.GetAWSRegionWithS3Endpoint(theTarget.Endpoint);
		    var auth = S3AuthorizationProviderFactory.GetProvider(theTarget.Endpoint, theTarget.Endpoint.UserInfo, secret, theTarget.AWSRequestSignatureVersion, region.RegionName);

		    var withPort = "";
		    if (!theTarget.Endpoint.IsDefaultPort) {
		        withPort = ":" + theTarget.Endpoint.Port;
		    }
		    var serviceEndpoint = new Uri(theTarget.Endpoint.Scheme + "://" + theTarget.Endpoint.Host + withPort);
		    return new S3Service(auth, serviceEndpoint);
	    }

	    /// <summary>
	    /// Adds the expected work to both the request and transfer totals. If the destination
	    /// already exists, the whole uncompressed size of the node or tree is added in one step, no
	    /// item walk runs and no skip markers are made. Otherwise the calculate items are walked
	    /// depth-first.
	    /// </summary>
	    private bool CalculateSizes(ref FError error) {
	        if (FileManager.SharedFileManager.ItemExistsAtPath(paramSet.DestinationPath)) {
	            ulong uds = 0;
	            if (rootNode != null) {
	                uds = rootNode.UncompressedDataSize;
	            } else {
	                uds = rootTree.AggregateUncompressedDataSize;
	            }
	            if (!AddToTotalBytesToRequest(uds, ref error)) {
	                return false;
	            }
	            if (!AddToTotalBytesToTransfer(uds, ref error)) {
	                return false;
	            }
	            return true;
	        }
	        var ret = true;
	        while (calculateItems.Count > 0) {
	            var item = calculateItems[0];
                if (!item.Calculate(repo, this, ref error)) {
                    ret = false;
                    break;
                }
                // Files an item marks to skip get marker files, which ShouldSkipFile and
                // FindNeededGlacierPacksForNode check later.
                foreach (var fileToSkip in item.FilesToSkip) {
                    SkipFile(fileToSkip);
                }
                var bytes = item.BytesToTransfer;
                if (!AddToTotalBytesToRequest(bytes, ref error)) {
                    ret = false;
                    break;
                }
                if (!AddToTotalBytesToTransfer(bytes, ref error)) {
                    ret = false;
                    break;
                }
                calculateItems.RemoveAt(0);
                var nextItems = item.NextItems;
                if (nextItems.Count > 0) {
                    calculateItems.InsertRange(0, nextItems);
                }
	        }
	        return ret;
	    }

        /// <summary>
        /// Creates an empty marker file for a path. Failures are logged rather than returned, so a
        /// missing marker only means the file is restored.
        /// </summary>
        private void SkipFile(string thePath) {
            var skipFilePath = skipFilesRoot + thePath;
            FError myError = null;
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(skipFilePath, ref myError)) {
                log.Error("error creating parent dir for " + skipFilePath + ": " + myError);
                return;
            }
            if (!FileManager.SharedFileManager.TouchFile(skipFilePath, ref myError)) {
                log.Error("error touching " + skipFilePath + ": " + myError);
            }
            log.Debug("skip file " + thePath);
        }

	    /// <summary>
	    /// Walks the tree being restored and collects every pack that holds a needed object,
	    /// starting from the same node SetUp chose. It then makes the download list a copy of the
	    /// collected packs.
	    /// </summary>
	    private bool FindNeededGlacierPacks(ref FError error) {
            log.Debug("finding needed glacier packs");
	        if (paramSet.NodeName != null) {
	            var node = rootTree.GetChildNodeWithName(paramSet.NodeName);
	            if (Enumerable.SequenceEqual(rootTree.ChildNodeNames, new List<string> {"."})) {
	                node = rootTree.GetChildNodeWithName(".");
	            }
	            if (node == null) {
	                error = new FError(GetErrorDomain(), NSErrorCode.Generic, "node can't be null");
	                return false;
	            }
	            if (node.IsTree) {
	                var nodeTree = repo.GetTree(node.TreeBlobKey, ref error);
	                if (nodeTree == null) {
	                    return false;
	                }
	                if (!FindNeededGlacierPacksForTree(nodeTree, paramSet.DestinationPath, ref error)) {
	                    return false;
	                }
	            } else if (!FindNeededGlacierPacksForNode(node, paramSet.DestinationPath, ref error)) {
	                return false;
	            }
	        } else {
	            if (!FindNeededGlacierPacksForTree(rootTree, paramSet.DestinationPath, ref error)) {
	                return false;
	            }
	        }
	        glacierPacksToDownload.Clear();
	        glacierPacksToDownload.AddRange(requestedGlacierPacksBySHA1.Values);
            log.Debug("found " + requestedGlacierPacksBySHA1.Count + " needed glacier packs");
	        return true;
	    }
	    /// <summary>
	    /// Checks the tree's own xattrs and ACL, then recurses into subtrees and file nodes,
	    /// building each child's destination path. It stops at the first error.
	    /// </summary>
	    private bool FindNeededGlacierPacksForTree(Tree theTree, string thePath, ref FError error) {
            log.Debug("requesting glacier packs for tree xattrs " + theTree.XattrsBlobKey);
	        if (!FindNeededGlacierPackForBlobKey(theTree.XattrsBlobKey, ref error)) {
	            return false;
	        }
            log.Debug("requesting glacier packs for tree acl " + theTree.AclBlobKey);
	        if (!FindNeededGlacierPackForBlobKey(theTree.AclBlobKey, ref error)) {
	            return false;
	        }
	        var ret = true;
	        foreach (var theChildNodeName in theTree.ChildNodeNames) {
	            var childNode = theTree.GetChildNodeWithName(theChildNodeName);
	            var childPath = Strings.GetStringByAppendingPathComponent(thePath, theChildNodeName);
	            if (childNode.IsTree) {
	                Tree childTree = repo.GetTree(childNode.TreeBlobKey, ref error);
	                if (childTree == null) {
	                    ret = false;
	                    break;
	                }
	                if (!FindNeededGlacierPacksForTree(childTree, childPath, ref error)) {
	                    ret = false;
	                    break;
	                }
	            } else {
	                if (!FindNeededGlacierPacksForNode(childNode, childPath, ref error)) {
	                    ret = false;
	                    break;
	                }
	            }
	        }
	        return ret;
	    }

	    /// <summary>
	    /// Xattrs and ACL blobs are always checked; data blobs are skipped for files marked to
	    /// skip.
	    /// </summary>
	    private bool FindNeededGlacierPacksForNode(Node theNode, string thePath, ref FError error) {
	        if (!FindNeededGlacierPackForBlobKey(theNode.XAttrsBlobKey, ref error)) {
	            return false;
	        }
	        if (!FindNeededGlacierPackForBlobKey(theNode.AclBlobKey, ref error)) {
	            return false;
	        }
	        var ret = true;
	        if (!ShouldSkipFile(thePath)) {
	            foreach (var theBlobKey in theNode.DataBlobKeys) {
	                if (!FindNeededGlacierPackForBlobKey(theBlobKey, ref error)) {
	                    ret = false;
	                    break;
	                }
	            }
	        }
	        return ret;
	    }

	    /// <summary>
	    /// Only Glacier keys without an archive id are stored inside packs, so every other key
	    /// returns true unchanged. Each new pack adds its size to both totals once and is keyed by
	    /// pack SHA1.
	    /// </summary>
	    private bool FindNeededGlacierPackForBlobKey(BlobKey theBlobKey, ref FError error) {
	        if (theBlobKey != null && theBlobKey.StorageType == Bucket.StorageType.Glacier && theBlobKey.ArchiveId == null) {
	            var sha1 = theBlobKey.SHA1;	            
	            FError myError = null;
                var glacierPackIndex = glacierPackSet.GetGlacierPackIndexForObjectSHA1(sha1, this, ref myError);
	            if (glacierPackIndex == null) {
	                // An object not listed in any pack index is only logged, and the walk
	                // continues.
	                if (myError.Code == NSErrorCode.NotFound) {
	                    log.Error("object SHA1 " + sha1 + " not found in any glacier pack index");
	                } else {
	                    error = myError;
	                    return false;
	                }
	            } else {
	                if (!requestedGlacierPacksBySHA1.ContainsKey(glacierPackIndex.PackId.PackSHA1)) {
                        var archiveId = glacierPackIndex.GetArchiveId(ref error);
                        if (archiveId == null) {
                            return false;
                        }
	                    ulong packSize = 0;
                        if (!glacierPackIndex.GetPackSize(ref packSize, ref error)) {
                            return false;
                        }
                        log.Debug("need glacier pack SHA1 " + glacierPackIndex.PackId.PackSHA1 + " archiveId " + archiveId);
	                    if (!AddToTotalBytesToRequest(packSize, ref error)) {
	                        return false;
	                    }
	                    if (!AddToTotalBytesToTransfer(packSize, ref error)) {
	                        return false;
	                    }
	                    var newGlacierPack = new GlacierPack(paramSet.Bucket.Target,
	                        Strings.GetLastPathComponent(Uris.GetPath(paramSet.Bucket.Target.Endpoint)), paramSet.Bucket.ComputerUUID,
	                        paramSet.Bucket.BucketUUID, glacierPackIndex.PackId.PackSHA1, archiveId, packSize);
	                    requestedGlacierPacksBySHA1.Add(glacierPackIndex.PackId.PackSHA1, newGlacierPack);
	                }
	            }
	        }
	        return true;
	    }

	    /// <summary>
	    /// Receives batches from the queue until one comes back empty, turning each notice into a
	    /// status file through ProcessMessage.
	    /// </summary>
	    private bool ReadQueue(ref FError error) {
	        var ret = true;
	        while (true) {
	            var result = sqs.ReceiveMessages(queueUri, MAX_QUEUE_MESSAGES_TO_READ, ref error);
	            if (result == null) {
	                // A failed receive with this XML DTD error is retried after 5 seconds with no
	                // retry limit; any other receive error ends the read with false.
	                if (error.Description.Contains("Expected DTD markup was not found.")) {
                        log.Debug("got XML error probably because parser couldn't download the DTD at the moment; ignoring");
                        Thread.Sleep(1000 * 5);
	                    continue;
	                }
	                ret = false;
	                break;
	            }
                log.Debug("got " + result.Messages.Count + " from queue");
	            if (result.Messages.Count == 0) {
	                break;
	            }

                if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerMessageDidChange("Processing message queue")) {
                    error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                    return false;
                }
	            foreach (var message in result.Messages) {
	                if (!ProcessMessage(message, ref error)) {
	                    ret = false;
	                    break;
	                }
	            }
	        }
	        return ret;
	    }

	    private bool ProcessMessage(SQSMessage theMessage, ref FError error) {
	        try {
	            // The queue body is the SNS envelope, and its Message field is itself a JSON
	            // string, so it is parsed twice to reach ArchiveId, JobId and Completed.
	            JToken messageJson = JToken.Parse(JToken.Parse(theMessage.Body)["Message"].Value<string>());
	            var archiveId = messageJson["ArchiveId"].Value<string>();
	            var jobId = messageJson["JobId"].Value<string>();
                if (!messageJson["Completed"].Value<bool>()) {
                    error = new FError(GetErrorDomain(), NSErrorCode.Generic, "Completed must be true");
                    return false;                    
	            }
	            log.Info("archiveId " + archiveId + " is now available");
                // The status file is saved before the message is deleted, so a failed save leaves
                // the message in the queue to be read again.
                if (!SaveCompletedJob(jobId, archiveId, ref error)) {
	                return false;
	            }
                // Delete the message.
	            FError myError = null;
                // A failed delete is only logged; the archive is already recorded.
                if (!sqs.DeleteMessage(queueUri, theMessage.ReceiptHandle, ref myError)) {
                    log.Error("error deleting message " + theMessage.ReceiptHandle + " from queue " + queueUri + ": " + myError);
	            }
	            return true;
	        } catch(Exception e) {
	            log.Debug("exception while processing SQS message: " + e);
	            error = new FError(GetErrorDomain(), NSErrorCode.Generic, e.Message);
	            return false;
	        }
	    }

	    /// <summary>
	    /// Works through glacierRequestItems depth-first until the round quota is reached or the
	    /// list is empty. bytesRequestedThisRound must rise during the requests for the quota to
	    /// stop the loop.
	    /// </summary>
	    private bool RequestMoreGlacierItems(ref FError error) {
	        var ret = true;
	        while (bytesRequestedThisRound < bytesToRequestPerRound && glacierRequestItems.Count > 0) {
	            var moreItems = glacierRequestItems[0].Request(this, repo, ref error);
	            if (moreItems == null) {
	                ret = false;
	                break;
	            }
	            glacierRequestItems.RemoveAt(0);
	            if (moreItems.Count > 0) {
	                glacierRequestItems.InsertRange(0, moreItems);
	            }
	        }
	        return ret;
	    }

	    /// <summary>
	    /// Reads the job id that SaveCompletedJob stored for an archive. A missing or empty status
	    /// file gives null with a GlacierObjectNotAvailableYet error, which callers treat as "wait
	    /// and retry".
	    /// </summary>
	    private string GetCompletedJobId(string theArchiveId,  ref FError error) {
	        string ret = null;

            var statusPath = GetStatusPathForArchiveId(theArchiveId);
            if (FileManager.SharedFileManager.ItemExistsAtPath(statusPath)) {
                using (var data = new MemoryStream()) {
                    if (!FileManager.SharedFileManager.GetContentsOfFile(statusPath, data, ref error)) {
                        return null;
                    }
	                var jobIdData = data.ToArray();
	                if (jobIdData.Length > 0) {
	                    ret = UTF8Encoding.UTF8.GetString(jobIdData);
	                }
                }
            }
	        if (ret == null) {
	            error = new FError(GetErrorDomain(), NSErrorCode.GlacierObjectNotAvailableYet, "object not available for archive " + theArchiveId);
	        }
	        return ret;
	    }

	    /// <summary>
	    /// Records that an archive's retrieval job is done by writing its job id, UTF-8 encoded, to
	    /// the archive's status path. The write goes through the temp directory.
	    /// </summary>
	    private bool SaveCompletedJob(string theJobId, string theArchiveId, ref FError error) {
            var path = GetStatusPathForArchiveId(theArchiveId);
            var bytes = UTF8Encoding.UTF8.GetBytes(theJobId);
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error)
                || !FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), bytes, path, ref error)) {
                return false;
            }
            return true;
	    }

	    /// <summary>
	    /// Status files are split by the first two characters of the archive id under a
	    /// per-computer, per-job directory. For example, archive id XY12 maps to .../XY/12, so the
	    /// id must be at least two characters long.
	    /// </summary>
	    private string GetStatusPathForArchiveId(string theArchiveId) {
	        return UserLibrary.GetArqUserLibraryPath() + "/Cache/RestoreJobData/" + 
                paramSet.Bucket.ComputerUUID + "/" + jobUUID + "/" + theArchiveId.Substring(0, 2) + "/" + theArchiveId.Substring(2);
	    }

	    /// <summary>
	    /// Adds to both the job-wide and this-round request counters. Only the job-wide total is
	    /// reported, and a true return from the delegate becomes a cancel.
	    /// </summary>
	    private bool AddToBytesRequested(ulong length, ref FError error) {
	        bytesRequested += length;
	        bytesRequestedThisRound += length;
	        if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerBytesRequestedDidChange(bytesRequested)) {
	            error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
	            return false;
	        }
	        return true;
	    }

	    /// <summary>
	    /// Grows the expected request total, which CalculateSizes and
	    /// FindNeededGlacierPackForBlobKey feed; a true return from the delegate becomes a cancel.
	    /// </summary>
	    private bool AddToTotalBytesToRequest(ulong length, ref FError error) {
	        totalBytesToRequest += length;
            if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerTotalBytesToRequestDidChange(totalBytesToRequest)) {
                error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
                return false;
            }
	        return true;
	    }

	    /// <summary>
	    /// Grows the downloaded byte count that the pacing check in Restore compares with
	    /// minimumBytesTransferred; a true return from the delegate becomes a cancel.
	    /// </summary>
	    private bool AddToBytesTransferred(ulong length, ref FError error) {
	        bytesTransferred += length;
	        if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerBytesTransferredDidChange(bytesTransferred)) {
	            error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
	            return false;
	        }
	        return true;
	    }

	    /// <summary>
	    /// Grows the expected transfer total, kept beside totalBytesToRequest; a true return from
	    /// the delegate becomes a cancel.
	    /// </summary>
	    private bool AddToTotalBytesToTransfer(ulong length, ref FError error) {
	        totalBytesToTransfer += length;
	        if ((grd.Target as GlacierRestorerDelegate).GlacierRestorerTotalBytesToTransferDidChange(totalBytesToTransfer)) {
	            error = new FError(GetErrorDomain(), NSErrorCode.Cancelled, "cancel requested");
	            return false;
	        }
	        return true;
	    }
	    #endregion
	}
}
