/*
 * Keeps backup data on one target within its budget when enforcing, and otherwise only cleans up
 * unreferenced objects; both modes finish by asking Fark to delete unreferenced objects.
 * NewBudgetEnforcer runs Init, which measures the packset sizes, builds the usage calculator and
 * loads one commit list per S3 or S3Glacier folder. Go then feeds commits into the calculator
 * newest-first, stops once the budget is exceeded, rewrites each trimmed commit chain, adds every
 * legacy-glacier commit and triggers deletion. A commit list's Index counts how many of its newest
 * commits are being kept. Target changes arrive through the listener callbacks, which set
 * stopEnforcingBudget; Go and the retry callback check that flag between steps.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Selrinor {
	public class BudgetEnforcer : TargetFactoryChangeListener, TargetConnectionDelegate, RepoDelegate, DeleteDelegate, IDisposable {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// DidDelete compares this with the difference of two Dates.TimeIntervalSinceReferenceDate
		/// readings, so progress messages during deletion are spaced at least this far apart.
		/// </summary>
		private static double DELETE_STATUS_UPDATE_INTERVAL = 5.0;

		/// <summary>
		/// Only DidFinishDeleting takes this lock, so concurrent calls of it write their log lines
		/// one at a time.
		/// </summary>
		private Object delegateMessageLock = new Object();
		
		private BackupParamSet bps;
		private bool enforceBudget;
		/// <summary>
		/// The delegate is held through a WeakReference, so this object does not keep it alive;
		/// every call reads Target and casts it back.
		/// </summary>
		private WeakReference fsd;
		/// <summary>
		/// True when the target endpoint matches no AWS S3 region; Go then reads the budget in GB
		/// instead of dollars.
		/// </summary>
		private bool useBudgetGB;
		/// <summary>
		/// These are the aggregate sizes measured under the packsets and glacier packsets paths in
		/// Init, and they are passed to the calculator.
		/// </summary>
		private UInt64 s3PacksSize;
		private UInt64 s3GlacierPacksSize;
		private S3UsageCalculator calculator;
		private List<Bucket> legacyGlacierBuckets;
		/// <summary>
		/// Holds S3 and S3Glacier buckets only, empty ones included; every other bucket goes to
		/// legacyGlacierBuckets.
		/// </summary>
		private Dictionary<string,Bucket> budgetBucketsByBucketUUID;
		/// <summary>
		/// A bucket gets a commit list here only if it has a head commit, so a key in
		/// budgetBucketsByBucketUUID may be missing here; Go iterates these keys.
		/// </summary>
		private Dictionary<string,CommitList> commitListsByBucketUUID;
		/// <summary>
		/// The listener callbacks set this when the target is deleted or its budget is disabled;
		/// nothing in this class clears it, so later Go calls return at once.
		/// </summary>
		private bool stopEnforcingBudget;
		/// <summary>
		/// Starts at 0, so the first DidDelete call posts a status.
		/// </summary>
		private double lastDeleteStatusUpdate;

		/// <summary>
		/// If any Init step fails, this returns null with error set; the half-built instance is
		/// disposed so that its TargetFactory listener registration is removed.
		/// </summary>
		public static BudgetEnforcer NewBudgetEnforcer(BackupParamSet theBPS, bool doEnforceBudget, FileScannerDelegate theFSD, ref FError error) {
			BudgetEnforcer enforcer = new BudgetEnforcer();
			if (enforcer.Init(theBPS, doEnforceBudget, theFSD, ref error) == null) {
				enforcer.Dispose();
				return null;
			}
			return enforcer;
		}

		private BudgetEnforcer() {
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		~BudgetEnforcer() {
			Dispose(false);
		}
		/// <summary>
		/// The target listener and the calculator are released only on explicit Dispose; the
		/// finalizer path frees nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
            if (disposing) {
                TargetFactory.SharedTargetFactory.RemoveListener(this);
                this.calculator?.Dispose();
                this.calculator = null;
            }
		}
		
		/// <summary>
		/// Returns this on success, or null at the first failure; the listener is registered before
		/// any network call, which is why a failed Init still needs Dispose.
		/// </summary>
		private BudgetEnforcer Init(BackupParamSet theBPS, bool doEnforceBudget, FileScannerDelegate theFSD, ref FError error) {
			this.bps = theBPS;
			this.enforceBudget = doEnforceBudget;
			this.fsd = new WeakReference(theFSD);
			this.useBudgetGB = AWSRegion.GetAWSRegionWithS3Endpoint(this.bps.Target.Endpoint) == null;
			this.budgetBucketsByBucketUUID = new Dictionary<string,Bucket>();
			this.commitListsByBucketUUID = new Dictionary<string,CommitList>();
			this.legacyGlacierBuckets = new List<Bucket>();
			
			// Listen for target changes.
			TargetFactory.SharedTargetFactory.AddListener(this);

			// Get S3 and S3Glacier packsets sizes.
			TargetConnection conn = TargetConnection.NewTargetConnection(this.bps.Target, ref error);
			if (conn == null) {
				return null;
			}
			// Example: endpoint path P and computer UUID C give "P/C/packsets" here and
			// "P/glacier/C/packsets" below.
			string packsetsPath = Uris.GetPath(this.bps.Target.Endpoint) + "/" + this.bps.ComputerUUID + "/packsets";	// No trailing slash.
			if (!conn.GetAggregateSizeOfItemAtPath(ref this.s3PacksSize, packsetsPath, this, ref error)) {
				return null;
			}
			string glacierPacksetsPath = Uris.GetPath(this.bps.Target.Endpoint) + "/glacier/" + this.bps.ComputerUUID + "/packsets";	// No trailing slash.
			if (!conn.GetAggregateSizeOfItemAtPath(ref this.s3GlacierPacksSize, glacierPacksetsPath, this, ref error)) {
				return null;
			}
			
			this.calculator = S3UsageCalculator.NewS3UsageCalculator(this.bps, this.s3PacksSize, this.s3GlacierPacksSize, this.fsd.Target as FileScannerDelegate, ref error);
			if (this.calculator == null) {
				return null;
			}
			
			// This is called once, before Go adds any commit to the calculator.
			if (!this.calculator.ClearReferenceCounts(ref error)) {
				return null;
			}
			
			List<Bucket> buckets = BucketFactory.SharedFactory.GetBuckets(this.bps.Target, this.bps.ComputerUUID, (TargetConnectionDelegate)this, ref error);
			if (buckets == null) {
				return null;
			}
			foreach (Bucket theBucket in buckets) {
				// Only S3 and S3Glacier buckets count toward the budget; any other storage type is
				// logged as legacy-glacier and kept for Go's final pass.
				if (theBucket.BucketStorageType == Bucket.StorageType.S3 || theBucket.BucketStorageType == Bucket.StorageType.S3Glacier) {
					budgetBucketsByBucketUUID.Add(theBucket.BucketUUID, theBucket);

					// The repo is disposed at the end of each iteration, also when the loop
					// continues.
					using (Repo repo = Repo.NewRepo(theBucket, this, null, null, ref error)) {
						if (repo == null) {
							return null;
						}
						FError repoError = null;
						BlobKey commitBlobKey = repo.GetHeadBlobKey(ref repoError);
						if (commitBlobKey == null) {
							// FILE_NOT_FOUND in the repo's domain means the bucket has no commits
							// yet: it stays in budgetBucketsByBucketUUID but gets no commit list.
							// Any other error aborts Init.
							if (repoError.IsErrorWithDomainAndCode(repo.GetErrorDomain(), (int)FError.FILE_NOT_FOUND)) {
								continue;	// Empty bucket.
							}
							error = repoError;
							return null;
						}
						CommitList theCommitList = CommitList.NewCommitList(commitBlobKey, repo, ref error);
						if (theCommitList == null) {
							return null;
						}
						this.commitListsByBucketUUID.Add(theBucket.BucketUUID, theCommitList);
					}
				} else {
					log.Debug("budget enforcer skipping legacy-glacier folder " + theBucket.BucketName);
					this.legacyGlacierBuckets.Add(theBucket);
				}
			}
			
			return this;
		}
		
		/// <summary>
		/// Returns true without doing anything once stopEnforcingBudget is set. Otherwise it loads
		/// the object cache, keeps every folder's newest commit, adds more commits newest-first
		/// across folders, rewrites trimmed lists, adds legacy-glacier commits and deletes
		/// unreferenced objects. Returns false with error set when a step fails.
		/// </summary>
		public bool Go(ref FError error) {
			if (this.stopEnforcingBudget) {
				log.Info("budget no longer enabled; stopping budget enforcement");
				return true;
			}
			HTTPThrottle throttle = null;

			string listStatusMessage = (this.enforceBudget ? "Enforce budget" : "Object cleanup") + ": Caching the list of objects at " + this.bps.Target.EndpointDisplayName;
			(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog(listStatusMessage + "\n");
			if (!(this.fsd.Target as FileScannerDelegate).FileScannerStatusDidChange(listStatusMessage, null, 0, false, 0, 0, ref throttle, ref error)) {
				return false;
			}

			if (!this.calculator.EnsureCacheIsLoadedForObjectsDirectories(ref error)) {
				return false;
			}

			double budgetDollars = this.bps.Target.BudgetDollars;
			string budgetDollarsString = "$" + budgetDollars.ToString("N2");
			// With useBudgetGB this variable holds gigabytes, and the result of GetTotalDollars is
			// compared against it as is.
			if (this.useBudgetGB) {
				budgetDollars = this.bps.Target.BudgetGB;
				budgetDollarsString = budgetDollars + " GB";
			}
			// Cleanup mode, or a disabled budget, gets a limit of 1e9, so the cost comparisons
			// below practically never trip.
			if (!this.enforceBudget || !this.bps.Target.BudgetEnabled) {
				budgetDollars = 1000000000;	// 1 billion dollars.
			}

			if (this.enforceBudget) {
				log.Info("starting budget enforcement");
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Enforcing " + budgetDollarsString + " budget on backup data at " + this.bps.Target.EndpointDisplayName + "\n");
			}
			else {
				log.Info("starting object cleanup");
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Starting cleanup of unreferenced objects at " + this.bps.Target.EndpointDisplayName + "\n");
			}

			log.Info("calculating S3 and S3Glacier usage");
			if (this.enforceBudget) {
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Calculating aggregate size of newest backup record of all folders\n");
			}
			else {
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Finding objects for all backup records of all folders\n");
			}

			log.Info("calculating usage");

			// Add the *first* commit's SHA1s to the calculator.
			// This ensures the 1st commit's objects are not deleted.
			string calculatingNewestMessage = (this.enforceBudget ? "Enforce budget: Calculating aggregate size of" : "Object cleanup: Finding objects for") + " newest backup record of all folders at " + this.bps.Target.EndpointDisplayName;
			(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog(calculatingNewestMessage + "\n");
			this.calculator.SetStatusMessage(calculatingNewestMessage);
			// Each folder's newest commit is kept unconditionally. Any failure here aborts Go, a
			// missing pack index included; in the later loop such commits are dropped instead.
			foreach (string bucketUUID in this.commitListsByBucketUUID.Keys) {
				if (this.stopEnforcingBudget) {
					break;
				}
				Bucket theBucket = this.budgetBucketsByBucketUUID[bucketUUID];
				log.Debug("theBucket = " + theBucket.ToString());

				CommitList commitList = this.commitListsByBucketUUID[bucketUUID];
				log.Debug("commitList = " + commitList.ToString());
				log.Debug("commitList.Count = " + commitList.Count);
				if (commitList.Count > 0) {
					// Moving Index from 0 to 1 marks the newest commit as kept, so
					// FindNextNewestCommit starts each folder at its second commit.
					commitList.IncrementIndex();
					BlobKey newestCommitBlobKey = commitList.NewestBlobKey;
					log.Debug("newestCommitBlobKey = " + newestCommitBlobKey);
					FError err1 = null;
					if (!this.calculator.AddSHA1sFromCommitBlobKey(newestCommitBlobKey, theBucket, ref err1)) {
						if (err1.IsErrorWithDomainAndCode(S3UsageCalculator.GetErrorDomain(), (int)S3UsageCalculator.ERR_MISSING_PACK_INDEX_FILE_FOR_PACK_FILE)) {
							log.Error("missing object for head commit " + newestCommitBlobKey + " in " + theBucket.ToString() + ": " + err1);
						}
						error = err1;
						return false;
					}

					// If first commit fails budget test because it *alone* is over budget, stop everything here.
					using (Repo repo = Repo.NewRepo(theBucket, null, null, null, ref error)) {
						if (repo == null) {
							return false;
						}
						Commit newestCommit = repo.GetCommit(newestCommitBlobKey, ref error);
						if (newestCommit == null) {
							return false;
						}
                        if (this.enforceBudget) {
							string bucketLocalPath = Strings.GetWindowsPath(theBucket.LocalPath, ref error);
							if (bucketLocalPath == null) {
								return false;
							}
							(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Keeping backup record " + newestCommit.CreationDateUtc + " UTC of " + bucketLocalPath + "\n");
						}
					}
				}
			}
			// This is the cost of one record per folder. If it is already over the limit while
			// enforcing, the loop is skipped and each non-empty list keeps only its newest commit.
			double dollarsCost = 0;
			if (!this.calculator.GetTotalDollars(ref dollarsCost, ref error)) {
				return false;
			}

			int numCommitsAdded = 0;
			if (this.enforceBudget && dollarsCost > budgetDollars) {
				log.Info("1 backup version per folder is already over budget; budget=" + budgetDollars + ", actual=" + dollarsCost);
				if (this.enforceBudget) {
					(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Total size of 1 backup record of each folder is over budget\n");
				}
			}
			else {
				string calculatingMessage = (this.enforceBudget ? "Enforce budget: Calculating size of" : "Object cleanup: Finding objects for") + " additional backup records at " + this.bps.Target.EndpointDisplayName;
				this.calculator.SetStatusMessage(calculatingMessage);
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog(calculatingMessage + "\n");

				bool success = true;
				// Each pass adds the newest remaining commit across all folders. Example: folder
				// A's next record is dated 10:00 and folder B's 12:00, so B's is added first; if
				// that pushes the cost over the limit, B's Index is stepped back, the loop ends,
				// and A's 10:00 record is not kept either.
				while (true) {
					// Pause if necessary.
					if (!PauseIfNecessary(ref error)) {
						success = false;
						break;
					}

					if (this.stopEnforcingBudget) {
						log.Info("budget no longer enabled; stopping budget enforcement");
						break;
					}

					// Find the next commit (any folder), with the most-recent date.
					string theBucketUUID = null;
					BlobKey newestCommitBlobKey = null;
					CommitList theSelectedCommitList = null;
					if (!this.FindNextNewestCommit(ref newestCommitBlobKey, ref theBucketUUID, ref theSelectedCommitList, ref error)) {
						success = false;
						break;
					}
					// A null key means every list's Index has reached its Count.
					if (newestCommitBlobKey == null) {
						// No more commits.
						if (this.enforceBudget) {
							(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Total size of all backups is under budget\n");
						}
						log.Info("no more commits to add; budget not reached");
						break;
					}

					log.Debug("adding commit " + newestCommitBlobKey + " from bucket " + theBucketUUID + " to calculator");
					numCommitsAdded++;

					// Add the commit's blob SHA1s to the current SHA1s.
					FError err = null;
					// A missing pack index is not fatal here: that commit and all older ones of
					// the folder are dropped from its list, and the loop moves on. Any other error
					// ends Go with false.
					if (!this.calculator.AddSHA1sFromCommitBlobKey(newestCommitBlobKey, this.budgetBucketsByBucketUUID[theBucketUUID], ref err)) {
						if (!err.IsErrorWithDomainAndCode(S3UsageCalculator.GetErrorDomain(), (int)S3UsageCalculator.ERR_MISSING_PACK_INDEX_FILE_FOR_PACK_FILE)) {
							error = err;
							success = false;
							break;
						}
						log.Error("missing object for commit " + newestCommitBlobKey + " in bucket " + theBucketUUID + ": " + err);
						if (this.enforceBudget) {
							(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Missing object for backup record " + newestCommitBlobKey.SHA1 + " of " + budgetBucketsByBucketUUID[theBucketUUID].LocalPath + "\n");
							(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Dropping backup record " + newestCommitBlobKey.SHA1 + " and all older backup records of " + budgetBucketsByBucketUUID[theBucketUUID].LocalPath + "\n");
						}
						log.Info("ignoring Commit " + newestCommitBlobKey + " and all older commits for bucket " + theBucketUUID);
						this.commitListsByBucketUUID[theBucketUUID].DropCommitBlobKeyAndAllOlder(newestCommitBlobKey);
						continue;
					}
					
					// Only enforcement checks the cost after each commit; cleanup mode keeps
					// adding until every commit of every folder is in the calculator.
					if (this.enforceBudget) {
						if (!this.calculator.GetTotalDollars(ref dollarsCost, ref error)) {
							success = false;
							break;
						}
						log.Info("with addition of commit, cost is " + dollarsCost);

						if (dollarsCost > budgetDollars) {
							log.Info("addition of commit " + newestCommitBlobKey + " exceeds budget of " + budgetDollars);

							(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Budget exceeded; dropping older backup records\n");

							// This undoes FindNextNewestCommit's IncrementIndex, so the commit
							// that broke the budget is not counted as kept when the list is
							// rewritten.
							theSelectedCommitList.DecrementIndex();

							// Don't subtract it from the calculator (we're done).
							break;
						}
					}

					if (this.enforceBudget) {
						Commit commit = this.calculator.GetCommit(this.budgetBucketsByBucketUUID[theBucketUUID], newestCommitBlobKey, ref error);
						if (commit == null) {
							success = false;
							break;
						}
						string bucketLocalPath = Strings.GetWindowsPath(this.budgetBucketsByBucketUUID[theBucketUUID].LocalPath, ref error);
						if (bucketLocalPath == null) {
							success = false;
							break;
						}
						(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Keeping backup record " + commit.CreationDateUtc + " of " + bucketLocalPath + "\n");
					}
				}
				if (!success) {
					return false;
				}
			}

			// Lists are rewritten only after the loop, so no commit list is rewritten when an
			// earlier step of Go fails.
			if (this.enforceBudget) {
				// Write new lists.
				foreach (string theBucketUUID in this.commitListsByBucketUUID.Keys) {
					CommitList theCommitList = this.commitListsByBucketUUID[theBucketUUID];
					if (!this.RewriteCommitList(theCommitList, this.budgetBucketsByBucketUUID[theBucketUUID], ref error)) {
						return false;
					}
				}
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Finished budget enforcement on backup data at " + this.bps.Target.EndpointDisplayName + "\n");
			}

			// The flag is checked again here, so a target deleted or disabled during the run skips
			// the legacy commits and the deletion.
			if (this.stopEnforcingBudget) {
				log.Info("budget no longer enabled; stopping budget enforcement");
				return true;
			}

			// Add legacy-glacier commits to the packsets.
			// There are no packs in the legacy-glacier folders, but these commits must be kept for now so the user can restore files from them, 
			// or maybe we'll figure out how to migrate them.
			foreach (Bucket bucket in this.legacyGlacierBuckets) {
				using (Repo repo = Repo.NewRepo(bucket, this, null, null, ref error)) {
					if (repo == null) {
						return false;
					}
					FError err = null;
					BlobKey commitBlobKey = repo.GetHeadBlobKey(ref err);
					if (commitBlobKey == null) {
						if (!err.IsErrorWithDomainAndCode(repo.GetErrorDomain(), (int)FError.FILE_NOT_FOUND)) {
							error = err;
							return false;
						}
						continue;	// Empty bucket.
					}
					CommitList theCommitList = CommitList.NewCommitList(commitBlobKey, repo, ref error);
					if (theCommitList == null) {
						return false;
					}
					foreach (BlobKey aCommitBlobKey in theCommitList.CommitBlobKeys) {
						if (!calculator.AddSHA1sFromCommitBlobKey(aCommitBlobKey, bucket, ref error)) {
							return false;
						}
					}
				}
			}

			// This runs only after every kept commit is in the calculator.
			if (!this.RemoveUnreferencedObjects(ref error)) {
				return false;
			}

			log.Info("finished deleting unreferenced objects");
			
			return true;
		}
		
		/// <summary>
		/// Builds a Fark for the same target and computer and returns the result of its
		/// DeleteUnreferencedObjects, passing this instance as the progress delegate.
		/// </summary>
		private bool RemoveUnreferencedObjects(ref FError error) {
			Fark fark = Fark.NewFark(this.bps.Target, this.bps.ComputerUUID, null, this.fsd.Target as FileScannerDelegate, ref error);
			if (fark == null) {
				return false;
			}
			return fark.DeleteUnreferencedObjects(this, ref error);
		}

		// Returns false on error, true if no error.
		private bool PauseIfNecessary(ref FError error) {
			bool paused = false;
			while (true) {
				bool doPause = false;
				string pauseMessage = null;
				int nextPauseCheckDelaySeconds = 0;
				
				if (!(this.fsd.Target as FileScannerDelegate).FileScannerPauseWasRequested(ref doPause, ref pauseMessage, ref nextPauseCheckDelaySeconds, ref error)) {
					return false;
				}
				
				if (!doPause) {
					break;
				}
				
				if (!paused) {
					paused = true;
					log.Info("budget enforcement paused");
				}

				// Wait 1 second before checking again.
				Thread.Sleep(1000);
			}
			return true;
		}

		// Out commitBlobKey set to null if done.
		private bool FindNextNewestCommit(ref BlobKey commitBlobKey, ref string outBucketUUID, ref CommitList theSelectedCommitList, ref FError error) {
			commitBlobKey = null;
			outBucketUUID = null;
			DateTime newestDate = DateTime.MinValue;
			string newestCommitBucketUUID = null;
			BlobKey newestCommitBlobKey = null;
			CommitList commitList = null;

			// Find the newest commit among the top-of-stack for each bucket.
			foreach (string bucketUUID in this.commitListsByBucketUUID.Keys) {
				CommitList aCommitList = this.commitListsByBucketUUID[bucketUUID];
				// When Index equals Count, every commit of this folder has been taken.
				if (aCommitList.Index < aCommitList.Count) {
					BlobKeyCommitPair blobKeyCommitPair = aCommitList.GetBlobKeyCommitPairAtIndex(aCommitList.Index);
					DateTime creationDate = blobKeyCommitPair.Commit.CreationDateUtc;
					if (bucketUUID == null || newestDate < creationDate) {
						commitList = aCommitList;
						newestDate = creationDate;
						newestCommitBucketUUID = bucketUUID;
						newestCommitBlobKey = blobKeyCommitPair.BlobKey;
					}
				}
			}

			if (newestCommitBlobKey == null) {
				return true;
			}

			// Only the winning list advances; the others keep their candidate for the next call.
			commitList.IncrementIndex();
			commitBlobKey = newestCommitBlobKey;
			outBucketUUID = newestCommitBucketUUID;
			theSelectedCommitList = commitList;
			return true;
		}

		// The last commit pushed onto the list is the oldest commit being kept.
		// Build the list starting from the oldest kept commit, so that the file pointers will be correct.
		private bool RewriteCommitList(CommitList theCommitList, Bucket theBucket, ref FError error) {
			// Don't rewrite if no commits were removed for this bucket.
			if (theCommitList.Index >= theCommitList.Count && !theCommitList.HadMissingBlobs) {
				// Every commit was kept and the list reports no missing blobs, so the chain on the
				// target is left as is.
				log.Info("no change to commit list for bucket " + theBucket.BucketUUID);
				return true;
			}
			using (Repo repo = Repo.NewRepo(theBucket, this, this, null, ref error)) {
				if (repo == null) {
					return false;
				}

				BlobKey newHeadBlobKey = null;
				List<BlobKeyCommitPair> newCommitPairs = new List<BlobKeyCommitPair>();

				// Walks the kept commits from the oldest (Index-1) to the newest (0), re-creating
				// each with the new key of the one before as its parent. Example: with Index 3,
				// commit 2 is written with a null parent, then commit 1 on top of it, then commit
				// 0, whose new key becomes the head; commits from 3 on are no longer reachable
				// from it.
				if (theCommitList.Index > 0) {
					for (int i = theCommitList.Index - 1; i >= 0; i--) {
						Commit currentIndexCommit = theCommitList.GetBlobKeyCommitPairAtIndex(i).Commit;
						// Each commit must be written before the next, because its returned key
						// becomes the next commit's parent.
						Commit newCommit = new Commit(currentIndexCommit, newHeadBlobKey);
						newHeadBlobKey = repo.PutCommit(newCommit, ref error);
						if (newHeadBlobKey == null) {
							return false;
						}
						BlobKeyCommitPair newPair = new BlobKeyCommitPair(newHeadBlobKey, newCommit);
						newCommitPairs.Insert(0, newPair);
					}
				}

				// This stays null only when Index is 0, meaning no commit is kept, and the head is
				// then left unchanged.
				if (newHeadBlobKey != null) {
					string bucketLocalPath = Strings.GetWindowsPath(theBucket.LocalPath, ref error);
					if (bucketLocalPath == null) {
						return false;
					}
					string when = "backup record";
					// Index 1 gives "backup record"; higher counts give "backup records".
					if (theCommitList.Index > 1) {
						when = "backup records";
					}
					string msg = "Changing backup record list from " + theCommitList.Count + " backup records to " + theCommitList.Index + " " + when + " of " + bucketLocalPath;
					(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog(msg + "\n");
					log.Info(msg);
					// The head moves only after the whole new chain is written, so it never points
					// at a partly written chain.
					if (!repo.SetHeadBlobKey(newHeadBlobKey, true, ref error)) {
						return false;
					}
				}
				else {
					(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Not changing backup record list of " + theBucket.LocalPath + "\n");
					log.Info("did not rewrite commits for bucket " + theBucket.BucketUUID);
				}
			}
			return true;
		}

		#region TargetFactoryChangeListener
		public void TargetFactoryTargetListWasRefreshed(List<Target> theSortedTargets) {
		}

		public void TargetFactoryTargetWasAdded(Target theTarget) {
		}

		/// <summary>
		/// A matching UUID means this run's target: the replacement is stored into bps, and a
		/// disabled budget stops the run at its next check.
		/// </summary>
		public void TargetFactoryWasUpdatedFromTo(Target theExisting, Target theUpdated) {
			if (theUpdated.UUID.Equals(this.bps.Target.UUID)) {
				// This sets the Target globally.
				this.bps.Target = theUpdated;	
				if (!theUpdated.BudgetEnabled) {
					log.Info("budget no longer enabled; stop enforcing");
					this.stopEnforcingBudget = true;
				}
			}
		}

		public void TargetFactoryTargetWasDeleted(Target theTarget) {
			if (theTarget.UUID.Equals(this.bps.Target.UUID)) {
				log.Info("target was deleted; stop enforcing");
				this.stopEnforcingBudget = true;
			}
		}
		#endregion TargetFactoryChangeListener

		#region TargetConnectionDelegate
		/// <summary>
		/// While stopping, a transient error gets a USER_ABORTED error and no retry, so a stalled
		/// request ends the run; otherwise the file scanner delegate decides.
		/// </summary>
		public bool TargetConnectionShouldRetryOnTransientError(ref FError error) {
			if (this.stopEnforcingBudget) {
				error = new FError("BudgetEnforcerErrorDomain", (int)FError.USER_ABORTED, "abort requested");
				return false;
			}
			return (this.fsd.Target as FileScannerDelegate).TargetConnectionShouldRetryOnTransientError(ref error);
		}
		#endregion TargetConnectionDelegate

		#region RepoDelegate
		/// <summary>
		/// RepoDelegate calls are passed through unchanged to the file scanner delegate.
		/// </summary>
		public void RepoHeadBlobKeyDidChange(Repo theRepo, BlobKey theFromBlobKey, BlobKey theToBlobKey, bool rewrite) {
			(this.fsd.Target as FileScannerDelegate).RepoHeadBlobKeyDidChange(theRepo, theFromBlobKey, theToBlobKey, rewrite);
		}

		public void RepoHeadBlobKeyWasDeleted(Repo theRepo) {
			(this.fsd.Target as FileScannerDelegate).RepoHeadBlobKeyWasDeleted(theRepo);
		}
		#endregion RepoDelegate

		#region DeleteDelegate
		/// <summary>
		/// Posts a status only when there is something to delete, and returns false only when the
		/// delegate fails.
		/// </summary>
		public bool WillDelete(long total, ref FError error) {
			if (total > 0) {
				HTTPThrottle throttle = null;
				string msg = "Deleting " + total + " unreferenced object" + (total == 1 ? "" : "s") + " at " + this.bps.Target.EndpointDisplayName;
				if (!(this.fsd.Target as FileScannerDelegate).FileScannerStatusDidChange(msg, null, 0, false, 0, 0, ref throttle, ref error)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Example: with the last update at 100 and an interval of 5, a call at 103 posts nothing
		/// and one at 106 posts; the call where count equals total always posts. The timestamp is
		/// taken after the delegate returns.
		/// </summary>
		public bool DidDelete(long count, long total, ref FError error) {
			double now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
			if (now - this.lastDeleteStatusUpdate > DELETE_STATUS_UPDATE_INTERVAL || count == total) {
				string countMessage = "Deleted " + count + " of " + total + " unreferenced object" + (total == 1 ? "" : "s") + " at " + this.bps.Target.EndpointDisplayName;
				log.Debug(countMessage);
				HTTPThrottle throttle2 = null;
				if (!(this.fsd.Target as FileScannerDelegate).FileScannerStatusDidChange(countMessage, null, 0, false, 0, 0, ref throttle2, ref error)) {
					return false;
				}
				this.lastDeleteStatusUpdate = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
			}
			return true;
		}

		/// <summary>
		/// A total of 0 reports that nothing unreferenced was found, and a total of 1 uses the
		/// singular "object".
		/// </summary>
		public void DidFinishDeleting(long total) {
			lock (this.delegateMessageLock) {
				string s = null;
				if (total == 0) {
					s = "No unreferenced objects found at " + this.bps.Target.EndpointDisplayName + "\n";
				}
				else {
					s = "Deleted " + total + " unreferenced object" + (total == 1 ? "" : "s") + " at " + this.bps.Target.EndpointDisplayName + "\n";
				}
				(this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog(s);
			}
		}
		#endregion DeleteDelegate
	}
}
