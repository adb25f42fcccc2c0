/*
 * Estimates the monthly storage cost of a backup target by walking commits and recording every
 * blob they reference. A scratch database under the bucket's cache directory is deleted and
 * recreated by Init. It holds each SHA-1 seen, so shared trees and blobs are visited once. Unseen
 * blobs get SetReferenceCountForBlobKey on a repo cached per bucket UUID. GetTotalDollars then
 * adds the pack sizes given at creation to the referenced-object totals from a fresh Fark and
 * prices the sum per region.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace Selrinor {
    public class S3UsageCalculator : IDisposable {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Minimum number of seconds between status reports sent from AddBlobKey.
        /// </summary>
        private static double STATUS_UPDATE_INTERVAL_SECONDS = 5; // 5 seconds
        private static readonly string ErrorDomain = "S3UsageCalculatorErrorDomain";
        /// <summary>
        /// Public alias of the shared missing-pack-index error code.
        /// </summary>
        public const int ERR_MISSING_PACK_INDEX_FILE_FOR_PACK_FILE = FError.ERROR_MISSING_PACK_INDEX;

        public static string GetErrorDomain() {
            return ErrorDomain;
        }

        /// <summary>
        /// Two-step creation: the constructor sets prices and paths, and Init opens the database.
        /// Returns null with error set if Init fails.
        /// </summary>
        public static S3UsageCalculator NewS3UsageCalculator(BackupParamSet theBPS, ulong theS3PacksSize, ulong theS3GlacierPacksSize, FileScannerDelegate theFSD, ref FError error) {
            return new S3UsageCalculator(theBPS, theS3PacksSize, theS3GlacierPacksSize, theFSD).Init(ref error);
        }

        #region Dispose
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, which releases nothing; repos and the database are closed
        /// only through Dispose().
        /// </summary>
        ~S3UsageCalculator() {
            this.Dispose(false);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Free other IDisposable objects.
                foreach (Repo repo in reposByBucketUUID.Values) {
                    repo.Dispose();
                }
                reposByBucketUUID.Clear();

                if (db != null) {
                    db.Dispose();
                    db = null;
                }
            }
        }
        #endregion

        #region private
        private S3UsageCalculator(BackupParamSet theBPS, ulong theS3PacksSize, ulong theS3GlacierPacksSize, FileScannerDelegate theFSD) {
            bps = theBPS;
            s3PacksSize = theS3PacksSize;
            s3GlacierPacksSize = theS3GlacierPacksSize;
            fsd = new WeakReference(theFSD);

            // Per-GB-month prices come from the region matching the target endpoint, using the IA
            // rate when the target uses S3 IA.
            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithS3Endpoint(bps.Target.Endpoint);
            if (awsRegion != null) {
                if (bps.Target.UseS3IA) {
                    s3DollarsPerGB = awsRegion.S3StorageDollarsPerGBMonthIA;
                } else {
                    s3DollarsPerGB = awsRegion.S3StorageDollarsPerGBMonthStandard;
                }

                s3GlacierDollarsPerGB = awsRegion.GlacierStorageDollarsPerGBMonth;
            } else {
                // We don't know what region we're in.
                s3DollarsPerGB = 1.0;
                // With an unknown region, standard storage is priced at a flat 1.0 per GB and
                // Glacier storage adds nothing.
                s3GlacierDollarsPerGB = 0.0;
            }

            string bucketUUID = bps.Target.UUID;
            // One scratch database per bucket UUID; it is created here but opened only by InitDB.
            dbPath = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + bucketUUID + "/referenced_sha1s.db";
            db = new HSDatabase(dbPath);
        }

        private S3UsageCalculator Init(ref FError error) {
            if (!InitDB(ref error)) {
                return null;
            }
            return this;
        }

        /// <summary>
        /// Makes sure the cache directory exists and removes any old database file, so the SHA-1
        /// set starts empty. It then opens the database and creates the single sha1s table, whose
        /// primary key keeps each SHA-1 unique.
        /// </summary>
        private bool InitDB(ref FError error) {
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(dbPath, ref error)) {
                return false;
            }

            // Delete the db at the start.
            if (FileManager.SharedFileManager.ItemExistsAtPath(dbPath) && !FileManager.SharedFileManager.RemoveItemAtPath(dbPath, ref error)) {
                return false;
            }

            if (!db.Open(ref error)) {
                return false;
            }
            if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS sha1s (sha1 TEXT NOT NULL PRIMARY KEY)")) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each of these public calls builds its own Fark for the target and computer, so nothing
        /// is kept between calls.
        /// </summary>
        public bool EnsureCacheIsLoadedForObjectsDirectories(ref FError error) {
            Fark fark = Fark.NewFark(bps.Target, bps.ComputerUUID, null, fsd.Target as FileScannerDelegate, ref error);
            if (fark == null) {
                return false;
            }
            return fark.EnsureCacheIsLoadedForObjectsDirectories(ref error);
        }

        public bool ClearReferenceCounts(ref FError error) {
            Fark fark = Fark.NewFark(bps.Target, bps.ComputerUUID, null, fsd.Target as FileScannerDelegate, ref error);
            if (fark == null) {
                return false;
            }
            return fark.ClearReferenceCounts(ref error);
        }

        /// <summary>
        /// Prefix for the progress messages that AddBlobKey sends to the file scanner delegate.
        /// </summary>
        public void SetStatusMessage(string msg) {
            statusMessage = msg;
        }

        /// <summary>
        /// Prices bytes in decimal gigabytes. For example, 40,000,000,000 standard bytes at 0.023
        /// per GB give 40 × 0.023 = 0.92, and the Glacier share, computed the same way, is added to
        /// it.
        /// </summary>
        public bool GetTotalDollars(ref double outTotalDollars, ref FError error) {
            Fark fark = Fark.NewFark(bps.Target, bps.ComputerUUID, null, fsd.Target as FileScannerDelegate, ref error);
            if (fark == null) {
                return false;
            }

            ulong standardObjectsTotalSize = 0;
            if (!fark.GetReferencedStandardObjectsTotalSize(ref standardObjectsTotalSize, ref error)) {
                return false;
            }

            ulong glacierObjectsTotalSize = 0;
            if (!fark.GetReferencedS3GlacierObjectsTotalSize(ref glacierObjectsTotalSize, ref error)) {
                return false;
            }

            ulong standardTotalBytes = s3PacksSize + standardObjectsTotalSize;
            ulong glacierTotalBytes = s3GlacierPacksSize + glacierObjectsTotalSize;
            double standardDollars = standardTotalBytes * s3DollarsPerGB / 1000000000;
            double glacierDollars = glacierTotalBytes * s3GlacierDollarsPerGB / 1000000000;

            outTotalDollars = standardDollars + glacierDollars;
            return true;
        }

        /// <summary>
        /// Repos come from the per-bucket cache, so repeated calls for one bucket reuse one repo.
        /// </summary>
        public Commit GetCommit(Bucket theBucket, BlobKey theCommitBlobKey, ref FError error) {
            Repo repo = RepoForBucket(theBucket, ref error);
            if (repo == null) {
                return null;
            }
            return repo.GetCommit(theCommitBlobKey, ref error);
        }

        /// <summary>
        /// Entry point per commit. It sets the reference count of the commit blob itself, loads the
        /// commit, then walks its tree. Repo error -2 on the commit becomes -13 (missing) in this
        /// class's domain, and other errors pass through unchanged.
        /// </summary>
        public bool AddSHA1sFromCommitBlobKey(BlobKey theCommitBlobKey, Bucket theBucket, ref FError error) {
            log.Debug("adding sha1s from commit blob key " + theCommitBlobKey);
            Repo repo = RepoForBucket(theBucket, ref error);
            if (repo == null) {
                return false;
            }

            if (!repo.SetReferenceCountForBlobKey(theCommitBlobKey, ref error)) {
                return false;
            }

            ulong compressedDataSize = 0;
            FError myError = null;
            Commit commit = repo.GetCommit(theCommitBlobKey, ref compressedDataSize, ref myError);
            if (commit == null) {
                if (myError.IsErrorWithDomainAndCode(repo.GetErrorDomain(), -2)) {
                    error = new FError(GetErrorDomain(), -13, "Commit " + theCommitBlobKey + " in bucket " + theBucket + " is missing");
                } else {
                    error = myError;
                }
                return false;
            }
            log.Debug("adding commit " + theCommitBlobKey + " of bucket " + theBucket + ": " + commit);

            BlobKey treeBlobKey = commit.TreeBlobKey;
            if (!AddTreeBlobKey(treeBlobKey, repo, ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A tree already in the SHA-1 table is skipped along with its whole subtree. Its SHA-1 is
        /// inserted only after the subtree walk succeeds, so a tree whose walk failed is not marked
        /// as done.
        /// </summary>
        private bool AddTreeBlobKey(BlobKey theTreeBlobKey, Repo theRepo, ref FError error) {
            bool contains = false;
            if (!DBContainsSHA1(ref contains, theTreeBlobKey.SHA1, ref error)) {
                return false;
            }
            if (!contains) {
                if (!DoAddTreeBlobKey(theTreeBlobKey, theRepo, ref error)) {
                    return false;
                }
                if (!AddSHA1ToDB(theTreeBlobKey.SHA1, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Records the tree's xattrs and ACL blobs, then each child. A subtree node must carry
        /// exactly one data key, the tree to recurse into. A file node contributes all its data
        /// blobs plus its own xattrs and ACL blobs. Repo error -40 on loading the tree is only
        /// logged and counts as success, while -2 becomes -13.
        /// </summary>
        private bool DoAddTreeBlobKey(BlobKey theTreeBlobKey, Repo theRepo, ref FError error) {
            ulong compressedDataSize = 0;
            FError myError = null;
            Tree tree = theRepo.GetTree(theTreeBlobKey, ref compressedDataSize, ref myError);
            if (tree == null) {
                if (myError.IsErrorWithDomainAndCode(theRepo.GetErrorDomain(), -40)) {
                    log.Warn(myError.Description);
                } else {
                    if (myError.IsErrorWithDomainAndCode(theRepo.GetErrorDomain(), -2)) {
                        error = new FError(GetErrorDomain(), -13, "Tree " + theTreeBlobKey + " in bucket " + theRepo.Bucket.BucketUUID + " is missing");
                    } else {
                        error = myError;
                    }
                    return false;
                }
            } else {
                if (!AddBlobKey(tree.XattrsBlobKey, theRepo, ref error)) {
                    return false;
                }
                if (!AddBlobKey(tree.AclBlobKey, theRepo, ref error)) {
                    return false;
                }

                // The first error among normal children stops the walk and is returned.
                bool success = true;
                foreach (string childNodeName in tree.ChildNodeNames) {
                    Node node = tree.GetChildNodeWithName(childNodeName);
                    List<BlobKey> dataBlobKeys = node.DataBlobKeys;
                    if (node.IsTree) {
                        if (dataBlobKeys.Count != 1) {
                            error = new FError(GetErrorDomain(), -1, "unexpected tree " + theTreeBlobKey + " node " + node + " has " + dataBlobKeys.Count + " (expected 1)");
                            success = false;
                            break;
                        }
                        if (!AddTreeBlobKey(dataBlobKeys[0], theRepo, ref error)) {
                            success = false;
                            break;
                        }
                    } else {
                        foreach (BlobKey dataBlobKey in dataBlobKeys) {
                            if (!AddBlobKey(dataBlobKey, theRepo, ref error)) {
                                success = false;
                                break;
                            }
                        }
                        if (!AddBlobKey(node.XAttrsBlobKey, theRepo, ref error)) {
                            success = false;
                            break;
                        }
                        if (!AddBlobKey(node.AclBlobKey, theRepo, ref error)) {
                            success = false;
                            break;
                        }
                    }
                    if (!success) {
                        break;
                    }
                }
                // Children listed as missing are walked even after an error above. Their failures
                // are only logged and never change success: -13 (missing object) at debug level,
                // other codes as errors.
                foreach (string missingChildNodeName in tree.MissingChildNodeNames) {
                    Node node = tree.GetMissingChildNodeWithName(missingChildNodeName);
                    if (node.IsTree) {
                        if (!AddTreeBlobKey(node.DataBlobKeys[0], theRepo, ref error)) {
                            log.Error("error trying to add blobs from missing-tree " + missingChildNodeName);
                        }
                    } else {
                        foreach (BlobKey dataBlobKey in node.DataBlobKeys) {
                            if (!AddBlobKey(dataBlobKey, theRepo, ref error)) {
                                if (error.Code != -13) {
                                    log.Error("error trying to add blob " + dataBlobKey + " from missing-node " + missingChildNodeName + ": " + error.Description);
                                } else {
                                    log.Debug("missing-object error trying to pend blob " + dataBlobKey + " from missing-node " + missingChildNodeName + ": " + error.Description);
                                }
                            }
                        }
                        if (!AddBlobKey(node.XAttrsBlobKey, theRepo, ref error)) {
                            if (error.Code != -13) {
                                log.Error("error trying to add xattrs blob " + node.XAttrsBlobKey + " from missing-node " + missingChildNodeName + ": " + error.Description);
                            } else {
                                log.Debug("missing-object error trying to pend xattrs blob " + node.XAttrsBlobKey + " from missing-node " + missingChildNodeName + ": " + error.Description);
                            }
                            log.Error("error trying to pend xattrs blob " + node.XAttrsBlobKey + " from missing-node " + missingChildNodeName);
                        }
                        if (!AddBlobKey(node.AclBlobKey, theRepo, ref error)) {
                            if (error.Code != -13) {
                                log.Error("error trying to add acl blob " + node.AclBlobKey + " from missing-node " + missingChildNodeName + ": " + error.Description);
                            } else {
                                log.Debug("missing-object error trying to add acl blob " + node.AclBlobKey + " from missing-node " + missingChildNodeName + ": " + error.Description);
                            }
                            log.Error("error trying to add acl blob " + node.AclBlobKey + " from missing-node " + missingChildNodeName);
                        }
                    }
                }

                return success;
            }
            return true;
        }

        /// <summary>
        /// Counts each blob once. Null keys, such as absent xattrs or ACLs, are ignored. An unseen
        /// SHA-1 gets its repo reference count set before it is added to the table.
        /// </summary>
        private bool AddBlobKey(BlobKey theBlobKey, Repo theRepo, ref FError error) {
            if (theBlobKey == null) {
                return true;
            }
            bool contains = false;
            if (!DBContainsSHA1(ref contains, theBlobKey.SHA1, ref error)) {
                return false;
            }
            if (!contains) {
                if (!theRepo.SetReferenceCountForBlobKey(theBlobKey, ref error)) {
                    return false;
                }
                if (!AddSHA1ToDB(theBlobKey.SHA1, ref error)) {
                    return false;
                }
            }

            double now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            // At most once per STATUS_UPDATE_INTERVAL_SECONDS, reports the table size:
            // statusMessage "Scanning" with 1 row gives "Scanning (1 object)", and with 2 rows
            // "Scanning (2 objects)". A false answer from the delegate aborts the walk.
            if (now - lastStatusUpdate > STATUS_UPDATE_INTERVAL_SECONDS) {
                long sha1Count = 0;
                if (!GetCountOfSHA1sInDB(ref sha1Count, ref error)) {
                    return false;
                }

                string msg = this.statusMessage + " (" + sha1Count + " object" + (sha1Count == 1 ? "" : "s") + ")";
                log.Debug(msg);
                HTTPThrottle throttle = null;
                if (!(fsd.Target as FileScannerDelegate).FileScannerStatusDidChange(msg, null, 0, false, 0, 0, ref throttle, ref error)) {
                    return false;
                }

                lastStatusUpdate = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            }

            return true;
        }

        /// <summary>
        /// Plain INSERT: the primary key rejects a duplicate, so callers check DBContainsSHA1
        /// first.
        /// </summary>
        private bool AddSHA1ToDB(string theSHA1, ref FError error) {
            List<object> args = new List<object>();
            args.Add(theSHA1);
            if (!db.ExecuteUpdate("INSERT INTO sha1s VALUES (?)", args)) {
                error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "insert into sha1s: " + db.LastErrorMessage);
                return false;
            }
            return true;
        }

        /// <summary>
        /// contains is true when the query returns at least one row.
        /// </summary>
        private bool DBContainsSHA1(ref bool contains, string theSHA1, ref FError error) {
            contains = false;
            List<object> args = new List<object>();
            args.Add(theSHA1);
            using (HSResultSet rs = db.ExecuteQuery("SELECT sha1 FROM sha1s WHERE sha1 = ?", args)) {
                if (rs == null) {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "select from sha1s: " + db.LastErrorMessage);
                    return false;
                }
                contains = rs.Next();
                return true;
            }
        }

        /// <summary>
        /// COUNT(*) yields exactly one row, read from column 0.
        /// </summary>
        private bool GetCountOfSHA1sInDB(ref long count, ref FError error) {
            List<object> args = new List<object>();
            using (HSResultSet rs = db.ExecuteQuery("SELECT COUNT(*) FROM sha1s", args)) {
                if (rs == null) {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "select count from sha1s: " + db.LastErrorMessage);
                    return false;
                }
                rs.Next();
                count = rs.GetLongForColumnIndex(0);
            }
            return true;
        }

        /// <summary>
        /// Repos are cached by bucket UUID and created with the file scanner delegate; Dispose
        /// closes every cached repo.
        /// </summary>
        private Repo RepoForBucket(Bucket theBucket, ref FError error) {
            Repo repo = null;
            if (reposByBucketUUID.ContainsKey(theBucket.BucketUUID)) {
                repo = reposByBucketUUID[theBucket.BucketUUID];
            } else {
                repo = Repo.NewRepo(theBucket, fsd.Target as FileScannerDelegate, null, null, ref error);
                if (repo == null) {
                    return null;
                }
                reposByBucketUUID.Add(theBucket.BucketUUID, repo);
            }
            return repo;
        }

        #endregion

        /// <summary>
        /// Inputs fixed at construction: target settings, per-GB prices, and the pack sizes that
        /// GetTotalDollars adds.
        /// </summary>
        private BackupParamSet bps;
        private double s3DollarsPerGB;
        private double s3GlacierDollarsPerGB;
        private ulong s3PacksSize;
        private ulong s3GlacierPacksSize;
        private WeakReference fsd;
        private Dictionary<string, Repo> reposByBucketUUID = new Dictionary<string, Repo>();

        private string dbPath;
        private HSDatabase db;

        /// <summary>
        /// statusMessage is the prefix set by SetStatusMessage; lastStatusUpdate is the time of the
        /// last report, in seconds as returned by Dates.TimeIntervalSinceReferenceDate.
        /// </summary>
        private string statusMessage;
        private double lastStatusUpdate;
    }
}
