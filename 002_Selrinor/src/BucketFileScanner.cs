/*
 * Backs up one bucket's local path into its repository. BackUp resolves the mount point and opens
 * a BackupVolume. DoBackUp loads the previous head commit and its last complete ancestor.
 * DoDoBackUp then scans depth-first through a queue of scan items and writes a new commit and head
 * key. Chunk data is either uploaded inline or placed on an upload queue that UploadQueueReader
 * workers drain, reporting back through the delegate-callback region; WaitForUploadQueueToClear
 * joins those workers before any tree or commit that depends on the data is saved. Files that
 * failed, were in use or changed during upload collect in filesToRescan and are re-read afterwards
 * through a VSS-enabled volume and patched into the root tree. Status, pause and CPU throttling
 * all go through the FileScannerDelegateMux.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Reflection;
using System.Web;
using Selrinor;

namespace Selrinor {
	public class BucketFileScanner : IDisposable {
		/// <summary>
		/// Seconds that must pass between two free-space queries in CheckFreeSpace; inside that
		/// window the last successful check stands.
		/// </summary>
		private const int MAX_FREE_SPACE_CHECK_INTERVAL = 900;
		/// <summary>
		/// Minimum free bytes (1,000,000,000) the target must report, or CheckFreeSpace fails with
		/// a not-enough-space error.
		/// </summary>
		private const int MINIMUM_FREE_SPACE_ON_TARGET = 1000000000;

		/// <summary>
		/// Worker count handed to the mux and to each UploadQueueReader; WaitForUploadQueueToClear
		/// also waits on workerThreadSemaphore exactly this many times.
		/// </summary>
		private const int NUM_WORKER_THREADS = 4;
		/// <summary>
		/// CommitNamedTrees writes an in-progress commit only when both this byte threshold and the
		/// time threshold below have been exceeded since the previous one.
		/// </summary>
		private const int MIN_SCANNED_BETWEEN_COMMITS = 1000000000; // 1 gb
		private const double MIN_SECONDS_BETWEEN_COMMITS = 900.0; // 15 minutes
		/// <summary>
		/// Also the minimum spacing, in seconds, between pause polls in PauseIfNecessary.
		/// </summary>
		private const double STATUS_SEND_MIN_INTERVAL = 2.0; // seconds
		/// <summary>
		/// For non-local targets, the minimum time between starting to put the final commit and
		/// moving the head key; DoDoBackUp sleeps for whatever part of it remains.
		/// </summary>
		private const double MIN_WAIT_SECONDS_BEFORE_RESETTING_HEAD_BLOB_KEY = 30.0;

		static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

		readonly object statusMessageLock = new object ();
		readonly object currentDirectoryLock = new object ();
		/// <summary>
		/// Guarded by locking the list itself; every item added here is matched by one
		/// queueSemaphore release so GetNextItem never takes a permit without an item.
		/// </summary>
		readonly List<UploadQueueItem> uploadQueue = new List<UploadQueueItem> ();
		readonly Semaphore queueSemaphore = new Semaphore (0, int.MaxValue, "queue semaphore");
		/// <summary>
		/// Used only on the scanning thread; children are inserted at the front, so scanning runs
		/// depth-first.
		/// </summary>
		readonly List<ScanItem> scanItemQueue = new List<ScanItem> ();

		/// <summary>
		/// Both set by BackUp; PutRegularFile reads files through backupVolume, so scanning must
		/// happen inside BackUp.
		/// </summary>
		string mountPointWindowsPath = null;
		BackupVolume backupVolume = null;

		Bucket bucket;
		string queuePath;
		FileScanner fileScanner;
		FileScannerDelegateMux fsdMux;
		bool saveUploadItemsToLog;
		bool thinBackups;
		Repo repo;
		double lastPauseCheck;
		double lastFreeSpaceCheck;
		/// <summary>
		/// Each upload worker releases it once when it finishes (UploadQueueWorkerDidFinish).
		/// </summary>
		Semaphore workerThreadSemaphore;
		string windowsLocalPath;
		/// <summary>
		/// Head key read at the start of the run; the no-changes path restores it if an in-progress
		/// commit replaced it meanwhile.
		/// </summary>
		BlobKey previousHeadBlobKey;
		Commit previousHead;
		Tree previousRootTree;
		/// <summary>
		/// Key of the newest complete commit, used as the parent of both in-progress and final
		/// commits; stays null when no complete commit exists.
		/// </summary>
		BlobKey previousCompleteHeadBlobKey;
		bool createNewCommit;
		/// <summary>
		/// Shared by the scanning thread and upload workers; every access locks the list itself,
		/// and paths are kept unique.
		/// </summary>
		List<string> filesToRescan;
		string statusMessage;
		string currentDirectory;
		ulong scanned;
		/// <summary>
		/// Set only once the scan finishes with no files left to rescan; reported in each status
		/// update.
		/// </summary>
		bool scanComplete;
		ulong uploaded;
		ulong totalToUpload;
		/// <summary>
		/// Bytes that failed to upload; with totalToRescan it is subtracted from the outstanding
		/// amount in the backpressure loop so those bytes do not hold the scanner back.
		/// </summary>
		ulong totalFailedToUpload;
		ulong totalToRescan;
		/// <summary>
		/// Percentage; 100 disables the per-file sleeps in FileWasScanned. It is passed to the
		/// chunker and can be updated by the pause poll in the upload backpressure loop.
		/// </summary>
		int cpuUsage;
		long filesScanned;
		long filesScannedAtLastSleep;
		/// <summary>
		/// Stack of trees for the directories currently being scanned, outermost first, maintained
		/// through PushNamedTree and PopNamedTree.
		/// </summary>
		List<NamedTree> namedTrees;
		double lastNamedTreesCommitTimeInterval;
		ulong lastNamedTreesCommitScanned;
		double lastStatusSentTime;
		ChangedDirSet changedDirSet;
		UploadQueueReader uploadQueueReader;
		/// <summary>
		/// Scratch streams reused for every chunk, so a chunk must be fully hashed, queued or
		/// uploaded before the next chunk overwrites fileDataBuffer.
		/// </summary>
		MemoryStream fileDataBuffer = null;
		MemoryStream compressedDataBuffer = null;
		MemoryStream encryptedDataBuffer = null;
		ulong totalSkipped = 0;
		/// <summary>
		/// Database handed to each scan item while it is processed; released in Dispose.
		/// </summary>
		FilesToRescanDB ftrdb;

		/// <summary>
		/// Only sets up state; no repository is opened until BackUp runs. The upload queue path is
		/// per bucket UUID, and the named-tree commit clock starts now, so the first in-progress
		/// commit comes at least 15 minutes into the scan.
		/// </summary>
		public BucketFileScanner (Bucket theBucket, FileScanner theFileScanner, FileScannerDelegate theFSD, bool theSaveUploadItemsToLog, bool theThinBackups) {
			bucket = theBucket;
			queuePath = UserLibrary.GetArqUserLibraryPath () + "/upload_queues/" + theBucket.BucketUUID;
			fileScanner = theFileScanner;
			fsdMux = new FileScannerDelegateMux (theFSD, NUM_WORKER_THREADS);
			saveUploadItemsToLog = theSaveUploadItemsToLog;
			thinBackups = theThinBackups;
			workerThreadSemaphore = new Semaphore (0, int.MaxValue, "worker thread semaphore");
			filesToRescan = new List<string> ();
			namedTrees = new List<NamedTree> ();
			lastNamedTreesCommitTimeInterval = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			changedDirSet = new ChangedDirSet ();
			cpuUsage = 100;

			fileDataBuffer = new MemoryStream (Streams.STANDARD_LOH_BUFFER_SIZE);
			compressedDataBuffer = new MemoryStream (Streams.STANDARD_LOH_BUFFER_SIZE);
			encryptedDataBuffer = new MemoryStream (Streams.STANDARD_LOH_BUFFER_SIZE);
			ftrdb = new FilesToRescanDB (theBucket.Target.UUID, "backup");
		}

		public string GetErrorDomain () {
			return "BucketFileScannerErrorDomain";
		}

		public string GetQueuePath () {
			return queuePath;
		}

		public Repo GetRepo () {
			return repo;
		}

		public Bucket GetBucket () {
			return bucket;
		}

		/// <summary>
		/// Throttles scanning when cpuUsage is below 100: the thread sleeps 100 ms each time more
		/// than cpuUsage*5 files have been scanned since the last sleep. With cpuUsage 50 it sleeps
		/// once every 251 files.
		/// </summary>
		public void FileWasScanned () {
			filesScanned++;
			if (cpuUsage < 100 && filesScanned - filesScannedAtLastSleep > (cpuUsage * 5)) {
				Thread.Sleep (100);
				filesScannedAtLastSleep = filesScanned;
			}
		}

		/// <summary>
		/// Scan items push a directory's tree on entry and pop it on exit; CommitNamedTrees reads
		/// this stack, and DoDoBackUp requires it to be empty when the scan ends.
		/// </summary>
		public void PushNamedTree (NamedTree theNamedTree) {
			namedTrees.Add (theNamedTree);
		}

		public void PopNamedTree () {
			// Popping an empty stack makes RemoveAt(-1) throw ArgumentOutOfRangeException, so
			// calls must stay balanced with pushes.
			namedTrees.RemoveAt (namedTrees.Count - 1);
		}

		public bool FileScannerShouldContinue () {
			return fsdMux.FileScannerShouldContinue ();
		}

		public void AddToScanned (/*unsigned long*/ulong theValue) {
			scanned += theValue;
		}

		/// <summary>
		/// Entry point for one backup run: it refreshes the bucket's mount point, opens the backup
		/// volume, runs DoBackUp and then tears down the volume and upload queue state. Failures
		/// are reported through the mux rather than thrown.
		/// </summary>
		public void BackUp () {
			log.Info ("backing up " + bucket.LocalPath);
			FError error = null;
			FError localError = null;

			// Update the bucket's mount point, if necessary, to account for moved drives, etc.
			if (FileManager.SharedFileManager.ItemExistsAtPath (bucket.LocalPath)) {
				FError updateError = null;
				Bucket updatedBucket = BucketFactory.SharedFactory.UpdateLocalMountPoint (bucket, fsdMux, ref updateError);
				// A failed mount-point update is reported and logged, but the backup goes on with
				// the bucket as it was.
				if (updatedBucket == null) {
					fsdMux.FileScannerErrorWasAdded (updateError, null, ref localError);
					fsdMux.FileScannerDelegateAddToLog ("Failed to update mount point for " + Strings.GetWindowsPath (bucket.LocalPath, ref updateError) + ": " + updateError.Description);
				} else {
					bucket = updatedBucket;
				}
			}

			mountPointWindowsPath = Strings.GetWindowsPath (bucket.LocalMountPoint, ref error);
			// Without a Windows path for the mount point no BackupVolume can be opened, so the run
			// ends here.
			if (mountPointWindowsPath == null) {
				fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
				return;
			}
			// The first pass opens the volume without VSS; DoDoBackUp reopens it with VSS before
			// rescanning in-use files.
			backupVolume = new BackupVolume (mountPointWindowsPath, false);

			DoBackUp ();

			backupVolume.Dispose ();
			backupVolume = null;

			// Clears leftovers (for example after an early return) so a later run starts with an
			// empty queue and a fresh reader.
			uploadQueue.Clear ();
			if (uploadQueueReader != null) {
				uploadQueueReader.Stop ();
				uploadQueueReader = null;
			}
		}

		public void Dispose () {
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Releases the repository, the three chunk buffers and the rescan database; the backup
		/// volume is released by BackUp itself.
		/// </summary>
		protected virtual void Dispose (bool disposing) {
			if (disposing) {
				if (repo != null) {
					repo.Dispose ();
					repo = null;
				}
				if (fileDataBuffer != null) {
					fileDataBuffer.Dispose ();
					fileDataBuffer = null;
				}
				if (compressedDataBuffer != null) {
					compressedDataBuffer.Dispose ();
					compressedDataBuffer = null;
				}
				if (encryptedDataBuffer != null) {
					encryptedDataBuffer.Dispose ();
					encryptedDataBuffer = null;
				}
				if (ftrdb != null) {
					ftrdb.Dispose ();
					ftrdb = null;
				}
			}
		}

		/// <summary>
		/// Validates the local path, opens the repository and works out the previous head and last
		/// complete commit. It then runs DoDoBackUp between the delegate's start and finish
		/// callbacks and logs totals. Every failure before the scan is reported and ends the run.
		/// </summary>
		void DoBackUp () {
			FError error = null;
			FError localError = null;
			windowsLocalPath = Strings.GetWindowsPath (bucket.LocalPath, ref localError);

			// A bucket on an unmounted volume is skipped quietly when it is set to
			// SkipIfNotMounted, rather than reported as missing.
			if (bucket.LocalMountPoint != null && !FileManager.SharedFileManager.ItemExistsAtPath (bucket.LocalMountPoint) && bucket.SkipIfNotMounted == true) {
				log.Info ("mount point " + bucket.LocalMountPoint + " for path " + windowsLocalPath + " does not exist; skipping");
				fsdMux.FileScannerDelegateAddToLog ("Skipping " + windowsLocalPath + " because mount point " + bucket.LocalMountPoint + " does not exist\n");
				return;
			}

			if (!FileManager.SharedFileManager.ItemExistsAtPath (bucket.LocalPath)) {
				error = new FError (GetErrorDomain (), -1, windowsLocalPath + " not found");
				fsdMux.FileScannerErrorWasAdded (error, bucket.LocalPath, ref localError);
				return;
			}

			SetStatusMessage ("Backing up " + windowsLocalPath + " to " + bucket.Target.EndpointDisplayName);
			if (!SendStatus (true, ref error)) {
				log.Error ("error sending status: " + error);
				return;
			}

			DateTime startTime = DateTime.UtcNow;
			fsdMux.FileScannerDelegateAddToLog ("\nBackup session for " + windowsLocalPath + " started on " + DateTime.UtcNow.ToLocalTime () + "\n");

			repo = Repo.NewRepo (bucket, fsdMux, fsdMux, null, ref error);
			if (repo == null) {
				fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
				return;
			}
			previousHeadBlobKey = repo.GetHeadBlobKey (ref error);
			// A null head key with the not-found code (-2) means this is a first backup, which is
			// logged and allowed; any other read error ends the run.
			if (previousHeadBlobKey == null) {
				if (error.Code != -2) {
					// We expect not-found errors on initial backups.
					log.Error ("failed to read head blob key for " + bucket.ToString () + ": " + error);
					fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
					return;
				} else {
					fsdMux.FileScannerDelegateAddToLog ("No existing backup record found for " + windowsLocalPath + "\n");
				}
			} else {
				previousHead = repo.GetCommit (previousHeadBlobKey, ref error);
				if (previousHead == null) {
					// If the head commit is missing, it is reported and previousHeadBlobKey is
					// cleared; previousHead stays null, so the run proceeds as a first backup.
					if (error.Code == -2) {
						log.Warn ("previous head commit " + previousHeadBlobKey.SHA1 + " not found");
						fsdMux.FileScannerErrorWasAdded (new FError (GetErrorDomain (), -2, "Most recent backup record not found."), null, ref localError);
						previousHeadBlobKey = null;
					} else {
						log.Error ("failed to read head commit " + previousHeadBlobKey.SHA1 + ": " + error);
						fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
						fsdMux.FileScannerDelegateAddToLog ("Failed to read current backup record. Contact support@backup-vendor.example for assistance.\n");
						return;
					}
				}
			}

			if (previousHead != null) {
				fsdMux.FileScannerDelegateAddToLog ("Found " + (previousHead.IsComplete ? "completed" : "in-progress") + " backup record for " + windowsLocalPath + "\n");
				previousRootTree = repo.GetTree (previousHead.TreeBlobKey, ref error);
				if (previousRootTree == null) {
					fsdMux.FileScannerDelegateAddToLog ("Failed to read root tree for last complete backup record. Contact support@backup-vendor.example for assistance.\n");
					return;
				}
				// Walks parent links back from an in-progress head to the newest complete commit.
				// For heads C3 (incomplete) → C2 (incomplete) → C1 (complete), the result is C1.
				// If no complete ancestor exists, the loop ends with null.
				if (!previousHead.IsComplete) {
					BlobKey commitBlobKey = previousHead.ParentCommitBlobKey;
					while (commitBlobKey != null) {
						Commit commit = repo.GetCommit (commitBlobKey, ref error);
						if (commit == null) {
							log.Error ("failed to read previous commit " + commitBlobKey.SHA1 + ": " + error);
							fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
							fsdMux.FileScannerDelegateAddToLog ("Failed to read last complete backup record. Contact support@backup-vendor.example for assistance.\n");
							return;
						}
						if (commit.IsComplete) {
							break;
						}
						commitBlobKey = commit.ParentCommitBlobKey;
					}
					previousCompleteHeadBlobKey = commitBlobKey;
				} else {
					previousCompleteHeadBlobKey = previousHeadBlobKey;
				}
			}

			fsdMux.FileScannerWillStartBackingUpBucket (bucket.BucketUUID, bucket.Target.UUID);

			// The mux collects errors across buckets, so the count for this bucket is the
			// difference before and after the scan.
			int errorCountBeforeBackup = fsdMux.ErrorsWithPaths.Count;
			DoDoBackUp ();
			int errorCountForThisBucket = fsdMux.ErrorsWithPaths.Count - errorCountBeforeBackup;
			log.Debug ("errorCountForThisBucket: " + errorCountForThisBucket);
			
			DateTime endTime = DateTime.UtcNow;
			fsdMux.FileScannerDidFinishBackingUpBucket (bucket, startTime, endTime, scanned, uploaded, createNewCommit, errorCountForThisBucket);
			fsdMux.FileScannerDelegateAddToLog ("Scanned " + ByteSize.GetDescriptionForSize (scanned));
			if (scanned == 0) {
				fsdMux.FileScannerDelegateAddToLog (" bytes");
			}
			fsdMux.FileScannerDelegateAddToLog ("\n");
			fsdMux.FileScannerDelegateAddToLog ("Uploaded " + ByteSize.GetDescriptionForSize (uploaded));
			if (uploaded == 0) {
				fsdMux.FileScannerDelegateAddToLog (" bytes");
			}
			fsdMux.FileScannerDelegateAddToLog ("\n");
			fsdMux.FileScannerDelegateAddToLog ("Backup session for " + windowsLocalPath + " ended on " + DateTime.UtcNow.ToLocalTime () + "\n\n");
		}

		/// <summary>
		/// Scans the bucket into a fresh MutableTree and waits for queued uploads. It rescans
		/// in-use or changed files through VSS and then decides whether a new commit is needed.
		/// When one is, it writes the commit (optionally thinning history) and moves the head key;
		/// otherwise it undoes any in-progress head left by CommitNamedTrees.
		/// </summary>
		void DoDoBackUp () {
			FError error = null;
			FError localError = null;

			HashSet<string> newChangedDirs = new HashSet<string> ();
			// Seeds the changed-directory set with just the bucket's own path before scanning.
			newChangedDirs.Add (bucket.LocalPath);
			changedDirSet.SetChangedDirs (newChangedDirs);

			// Scan local path and put modified data in repo
			MutableTree updatedMutableRoot = new MutableTree ();

			BlobKey previousRootTreeBlobKey = null;
			// With no previous head, the scan items get a null previous tree key and treat
			// everything as new.
			if (previousHead != null) {
				previousRootTreeBlobKey = previousHead.TreeBlobKey;
			}

			TreeScanItem tsi = null;
			Stat st = FileManager.SharedFileManager.GetStat (bucket.LocalPath, ref error);
			if (st == null) {
				fsdMux.FileScannerErrorWasAdded (error, bucket.LocalPath, ref localError);
				return;
			}
			// A directory bucket and a single-file bucket use different TreeScanItem forms; their
			// results are looked up differently below.
			if (st.IsDirectory) {
				tsi = new TreeScanItem (this, bucket.LocalPath, previousRootTreeBlobKey, updatedMutableRoot, true);
			} else {
				tsi = new TreeScanItem (this, bucket.LocalPath, previousRootTreeBlobKey, updatedMutableRoot, true, true);
			}
			scanItemQueue.Add (tsi);
			ProcessScanItemQueue ();

			// All queued chunk uploads must finish before the root tree key can be used in a
			// commit.
			if (!WaitForUploadQueueToClear (ref error)) {
				fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
				return;
			}
			BlobKey updatedRootTreeBlobKey = null;
			if (st.IsDirectory) {
				// A directory scan leaves its tree under its last path component, e.g. bucket path
				// "/C/Data/Docs" yields a child named "Docs" in updatedMutableRoot.
				Node rootNode = updatedMutableRoot.GetChildNodeWithName (Strings.GetLastPathComponent (bucket.LocalPath));
				if (rootNode == null || !rootNode.IsTree) {
					log.Debug ("failed to find root tree in scan result; rootNode=" + rootNode + "; node names=" + updatedMutableRoot.ChildNodeNames);
					// A generic error is added only when nothing else was reported, since an
					// earlier error usually explains the missing root.
					if (fsdMux.FileScannerDelegateErrorCount () == 0) {
						log.Error ("failed to find root tree in scan result");
						error = new FError (GetErrorDomain (), -1, "Failed to find root tree in scan result. Please contact support@backup-vendor.example for assistance.");
						fsdMux.FileScannerErrorWasAdded (error, bucket.LocalPath, ref localError);
					}
					return;
				}
				updatedRootTreeBlobKey = rootNode.TreeBlobKey;
			} else {
				// A single file ends up as a non-tree child named "."; the wrapping tree itself is
				// stored and becomes the root.
				Node singleFileNode = updatedMutableRoot.GetChildNodeWithName (".");
				if (singleFileNode == null || singleFileNode.IsTree) {
					log.Debug ("failed to find root tree in scan result; rootNode=" + singleFileNode + "; node names=" + updatedMutableRoot.ChildNodeNames);
					if (fsdMux.FileScannerDelegateErrorCount () == 0) {
						log.Error ("failed to find root tree in scan result");
						error = new FError (GetErrorDomain (), -1, "Failed to find root tree in scan result. Please contact support@backup-vendor.example for assistance.");
						fsdMux.FileScannerErrorWasAdded (error, bucket.LocalPath, ref localError);
					}
					return;
				}
				updatedRootTreeBlobKey = repo.PutTree (updatedMutableRoot, ref error);
				if (updatedRootTreeBlobKey == null) {
					log.Error ("failed to save new tree for single file " + bucket.LocalPath + ": " + error.ToString ());
					fsdMux.FileScannerErrorWasAdded (error, bucket.LocalPath, ref localError);
					return;
				}
			}

			if (updatedRootTreeBlobKey == null) {
				log.Error ("failed to create new tree: " + error);
				fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
				return;
			}

			// A non-empty stack means a push without a matching pop, so the tree state cannot be
			// trusted for a commit.
			if (namedTrees.Count > 0) {
				error = new FError (GetErrorDomain (), -1, "doBackUp(): namedTrees must be empty");
				fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
				return;
			}

			String bucketURL = "file://" + HttpUtility.UrlEncode (Computer.GetName ()) + bucket.LocalPath;
			double timeBeforePuttingCommit = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);

			if (filesToRescan.Count == 0) {
				scanComplete = true;
			}
			// Even when the status update fails, the upload workers are still joined before
			// returning.
			if (!SendStatus (true, ref error)) {
				log.Error ("error sending status: " + error);
				if (!WaitForUploadQueueToClear (ref error)) {
					fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
					return;
				}
				return;
			}
			if (!WaitForUploadQueueToClear (ref error)) {
				fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
				return;
			}

			// Files that failed the first pass are reread from a VSS snapshot where possible.
			backupVolume.Dispose ();
			backupVolume = new BackupVolume (mountPointWindowsPath, /*shouldTryVSS*/true);

			if (filesToRescan.Count > 0) {
				fsdMux.FileScannerDelegateAddToLog ("Uploading files that were modified or in use.\n");
				foreach (string path in filesToRescan) {
					// Each rescanned path yields a new root key that feeds the next iteration; one
					// failure ends the run without a commit.
					updatedRootTreeBlobKey = PutModifiedPathInTree (path, updatedRootTreeBlobKey, ref error);
					if (updatedRootTreeBlobKey == null) {
						if (!fsdMux.FileScannerErrorWasAdded (error, path, ref localError)) {
							log.Error ("FileScannerErrorWasAdded returned false: " + localError);
						}
						return;
					}
				}
			}

			SetStatusMessage ("Finishing backup of " + windowsLocalPath + " to " + bucket.Target.EndpointDisplayName + "\n");
			if (!SendStatus (true, ref error)) {
				log.Error ("error sending status: " + error);
				return;
			}

			// Must succeed before the commit is written; on failure the head stays where it was.
			if (!repo.CommitPacksIfNecessary (ref error)) {
				if (!fsdMux.FileScannerErrorWasAdded (error, null, ref localError)) {
					log.Error ("FileScannerErrorWasAdded returned false: " + localError);
				}
				return;
			}

			createNewCommit = false;
			// A new commit is needed for a first backup, an incomplete previous head, a changed
			// root tree, earlier failed files that need recording again, or any error in this run.
			if (previousHead == null || !previousHead.IsComplete || !previousHead.TreeBlobKey.Equals (updatedRootTreeBlobKey) || previousHead.CommitFailedFiles.Count > 0 || fsdMux.ErrorsWithPaths.Count > 0) {
				createNewCommit = true;
			}
			if (createNewCommit) {
				HashSet<string> errorPaths = new HashSet<string> ();
				List<CommitFailedFile> commitFailedFiles = new List<CommitFailedFile> ();
				// Keeps one CommitFailedFile per distinct path; the first error seen for a path
				// supplies its description, and errors without a path are left out.
				foreach (FError fe in fsdMux.ErrorsWithPaths) {
					string path = fe.UserInfo.GetString ("ArqItemPath");
					if (path != null && !errorPaths.Contains (path)) {
						errorPaths.Add (path);
						CommitFailedFile cff = new CommitFailedFile (path, fe.Description);
						commitFailedFiles.Add (cff);
					}
				}
				if (errorPaths.Count > 0) {
					// Remove the original path from the new tree and try to create a new Commit.
					updatedRootTreeBlobKey = GetTreeBlobKeyWithErrorPathsRemoved (errorPaths, updatedRootTreeBlobKey, ref error);
					if (updatedRootTreeBlobKey == null) {
						if (!fsdMux.FileScannerErrorWasAdded (error, null, ref localError)) {
							log.Error ("FileScannerErrorWasAdded returned false: " + localError);
						}
						return;
					}
				}

				// The commit's parent is the last complete commit, so in-progress commits written
				// during the scan drop out of the history chain.
				Commit updatedCommit = new Commit (Environment.UserName, "complete", previousCompleteHeadBlobKey, updatedRootTreeBlobKey, bucketURL, DateTime.UtcNow, commitFailedFiles, false, true, bucket.ToXMLData (), BackupApp.AppVersion);
				BlobKey updatedCommitBlobKey = repo.PutCommit (updatedCommit, ref error);
				if (updatedCommitBlobKey == null) {
					fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
					return;
				}
				// Captured before thinning and passed to SetHeadBlobKey to flag a bucket that had
				// no complete backup before.
				bool previousCompleteHeadBlobKeyWasNil = (previousCompleteHeadBlobKey == null);
					
				// "Thin" existing backups
				if (thinBackups) {
					updatedCommitBlobKey = CondenseCommitsWithHeadBlobKey (updatedCommitBlobKey, ref error);
					if (updatedCommitBlobKey == null) {
						fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
						return;
					}
				}

				// Example: if putting the commit took 12.4 s, diff is 12.4, wait becomes (int)17.6
				// = 17, and the thread sleeps 17 s. The log line is skipped when wait is 1 or
				// less.
				if (bucket.Target.TargetType != TargetType.Local) {
					double timeAfterPuttingCommit = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
					double diff = timeAfterPuttingCommit - timeBeforePuttingCommit;
					if (diff < MIN_WAIT_SECONDS_BEFORE_RESETTING_HEAD_BLOB_KEY) {
						int wait = (int)(MIN_WAIT_SECONDS_BEFORE_RESETTING_HEAD_BLOB_KEY - diff);
						if (wait > 1) {
							log.Info ("waiting " + wait + " seconds to avoid latency issues");
							fsdMux.FileScannerDelegateAddToLog ("Waiting " + wait + " seconds to avoid latency issues\n");
						}
						Thread.Sleep (wait * 1000);
					}
				}

				if (!repo.SetHeadBlobKey (updatedCommitBlobKey, previousCompleteHeadBlobKeyWasNil, ref error)) {
					fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
					return;
				}
			} else {
				log.Info ("no changes to files; not creating a new backup record");
				string path = Strings.GetWindowsPath (bucket.LocalPath, ref error);
				if (path == null) {
					log.Error ("error determing windows path for " + bucket.LocalPath + ": " + error);
				} else {
					fsdMux.FileScannerDelegateAddToLog ("No changes to files found. Not saving a new backup record for " + path + "\n");
				}
				BlobKey currentHeadBlobKey = repo.GetHeadBlobKey (ref error);
				if (currentHeadBlobKey == null) {
					log.Error ("failed to read current head blobkey: " + error.Description);
					fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
					return;
				}
				
				Commit currentHead = repo.GetCommit (currentHeadBlobKey, ref error);
				if (currentHead == null) {
					log.Error ("failed to read current head: " + error.Description);
					fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
					return;
				}
				
				if (!currentHead.IsComplete) {
					// We incomplete new Commits, so dump this latest one.
					// Go back to the original previousHeadBlobKey, which is what we'll set the disk-cached head blob key back to.
					log.Debug ("dumping in-progress backup record; switching back to previous head commit " + previousHeadBlobKey.SHA1);
					if (!repo.SetHeadBlobKey (previousHeadBlobKey, true, ref error)) {
						log.Error ("failed to reset head blob key from in-progress commit to parent commit: " + error.Description);
						fsdMux.FileScannerErrorWasAdded (error, null, ref localError);
						return;
					}
				}
			}
		}

		void SetStatusMessage (string msg) {
			lock (statusMessageLock) {
				statusMessage = msg;
			}
		}

		public void SetCurrentDirectory (string dir) {
			lock (currentDirectoryLock) {
				currentDirectory = dir;
			}
		}

		/// <summary>
		/// Takes items from the front of scanItemQueue until it is empty; children each item
		/// produces are inserted at the front, giving depth-first order. An abort stops the loop.
		/// The in-use code (-30) is only logged, other failures are reported, and a failed
		/// NodeScanItem path is queued once for rescan.
		/// </summary>
		void ProcessScanItemQueue () {
			FError localError = null;
			while (scanItemQueue.Count > 0) {
				ScanItem si = scanItemQueue [0];
				scanItemQueue.RemoveAt (0);
				FError error = null;
				if (!si.Process (fsdMux, ftrdb, ref error)) {
					if (error.Code == FError.ERROR_ABORT_REQUESTED) {
						log.Debug ("abort requested; not processing remaining scan queue items");
						break;
					} else if (error.Code == -30) {
						log.Debug ("file in use (will try VSS later): " + si.GetPath ());
					} else {
						log.Error ("error processing " + si + ": " + error);
						fsdMux.FileScannerErrorWasAdded (error, si.GetPath (), ref localError);
					}
					if (si is NodeScanItem) {
						lock (filesToRescan) {
							if (!filesToRescan.Contains (si.GetPath ())) {
								log.Debug ("scanner: file " + si.GetPath () + " had error and will be rescanned: " + error);
								filesToRescan.Add (si.GetPath ());
							}
						}
					}
				}
				List<ScanItem> itemsToInsert = si.GetItemsToInsertInFrontOfQueue ();
				if (itemsToInsert.Count > 0) {
					scanItemQueue.InsertRange (0, itemsToInsert);
					log.Debug ("added " + itemsToInsert.Count + " ScanItems from " + si + " to front of queue; ScanItem queue is now " + scanItemQueue.Count + " entries");
				}
			}
		}

		#region UploadQueueReaderDelegate callbacks
		/// <summary>
		/// Called by upload workers: blocks until AddToQueue releases a permit, then takes the
		/// oldest item. An empty queue despite a permit is logged and null is returned.
		/// </summary>
		public UploadQueueItem GetNextItem () {
			log.Debug ("waiting on queueSemaphore");
			queueSemaphore.WaitOne ();
			log.Debug ("waited on queueSemaphore");
			log.Debug ("about to lock on uploadQueue");
			UploadQueueItem ret = null;
			lock (uploadQueue) {
				if (uploadQueue.Count == 0) {
					log.Error ("uploadQueue is empty");
				} else {
					ret = uploadQueue [0];
					uploadQueue.RemoveAt (0);
					log.Debug ("removed item from uploadQueue; now queue size =" + uploadQueue.Count);
				}
			}
			log.Debug ("released lock on uploadQueue");
			return ret;
		}

		/// <summary>
		/// Bytes for a path that is pending rescan go to totalToRescan instead of uploaded, since
		/// that file will be read again; only counted bytes trigger a throttled status update.
		/// </summary>
		public bool UploadQueueDidProcessItem (UploadQueueItem uqi, ref FError error) {
			bool needToRescan = false;
			lock (filesToRescan) {
				needToRescan = filesToRescan.Contains (uqi.Path);
			}
			if (!needToRescan) {
				if (saveUploadItemsToLog) {
					FError localError = null;
					string winPath = Strings.GetWindowsPath (uqi.Path, ref localError);
					if (winPath == null) {
						log.Error ("failed to get windows path for " + uqi.Path + ": " + localError.ToString ());
						winPath = uqi.Path;
					}
					fsdMux.FileScannerDelegateAddToLog ("Uploaded " + winPath + " bytes " + uqi.Offset + "-" + (uqi.Offset + uqi.Length) + " (" + ByteSize.GetDescriptionForSize (uqi.Length) + ")\n");
				}
				uploaded += uqi.Length;
				log.Debug ("added " + uqi.Length + " to uploaded: " + uploaded + "; path=" + uqi.Path);
				if (!SendStatus (false, ref error)) {
					return false;
				}
			} else {
				totalToRescan += uqi.Length;
				log.Debug ("not updating status; we have to rescan " + uqi.Path);
			}

			return true;
		}

		/// <summary>
		/// Failed bytes count toward totalFailedToUpload. In-use failures (-30) are not reported as
		/// errors, and any failure with a path except an abort queues the file for rescan.
		/// </summary>
		public bool UploadQueueWorkerDidFailToProcessItem (UploadQueueItem uqi, FError theWorkerError, ref FError error) {
			totalFailedToUpload += uqi.Length;
			if (theWorkerError.Code != -30) {
				if (!fsdMux.FileScannerErrorWasAdded (theWorkerError, uqi.Path, ref error)) {
					return false;
				}
			}
			if (uqi.Path != null && theWorkerError.Code != FError.ERROR_ABORT_REQUESTED) {
				lock (filesToRescan) {
					if (!filesToRescan.Contains (uqi.Path)) {
						log.Debug ("file " + uqi.Path + " had error and will be rescanned: " + (theWorkerError != null ? theWorkerError.Description : "(unknown error)"));
						filesToRescan.Add (uqi.Path);
					}
				}
			}
			if (!SendStatus (false, ref error)) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// A file that changed while its chunks were being uploaded is queued once for rescan.
		/// </summary>
		public void UploadQueueItemWasModified (UploadQueueItem uqi) {
			lock (filesToRescan) {
				if (!filesToRescan.Contains (uqi.Path)) {
					log.Info (uqi.Path + " was modified; need to re-scan");
					filesToRescan.Add (uqi.Path);
				}
			}
		}

		/// <summary>
		/// One release per worker; WaitForUploadQueueToClear counts these to know every worker has
		/// ended.
		/// </summary>
		public void UploadQueueWorkerDidFinish () {
			workerThreadSemaphore.Release ();
		}
		#endregion

		/// <summary>
		/// Replaces or removes one file in an existing root tree and rewrites every ancestor tree.
		/// For bucket "/C/data" and path "/C/data/a/b/f.txt", components are "/", "a", "b"; the
		/// walk records the root tree with name "a" and tree a with name "b", then edits f.txt in
		/// tree b. It then saves b′, a′ and root′, returning the new root key.
		/// </summary>
		BlobKey PutModifiedPathInTree (string thePath, BlobKey theOriginalTreeBlobKey, ref FError error) {
			string relativePath = thePath;
			string scanPath = Strings.GetStringByDeletingTrailingSlash (bucket.LocalPath);
			// With a bucket at "/" the path is already relative to the bucket, so nothing is
			// stripped.
			if (!scanPath.Equals ("/")) {
				relativePath = thePath.Substring (scanPath.Length);
			}
			string parentRelativePath = Strings.GetStringByDeletingLastPathComponent (relativePath);

			BlobKey originalTreeBlobKey = theOriginalTreeBlobKey;
			log.Debug ("putting modified path " + thePath + " into tree");
			log.Debug ("relativePath = " + relativePath);
			log.Debug ("parentRelativePath = " + parentRelativePath);
			log.Debug ("original tree = " + originalTreeBlobKey);

			// Parallel lists.
			List<Tree> pathAncestors = new List<Tree> ();
			List<string> pathAncestorNames = new List<string> ();

			List<string> pathComponents = new List<string> ();
			pathComponents.Add ("/");
			pathComponents.AddRange (Strings.GetPathComponents (parentRelativePath));
			for (int i = 0; i < pathComponents.Count; i++) {
				string component = pathComponents [i];
				if (i == 0) {
					// The first component in the relative path will be "/" because the parentRelativePath is expected to be absolute.
					if (!component.Equals ("/")) {
						// This shouldn't happen unless relative paths have changed.
						error = new FError (GetErrorDomain (), -1, "unexpected path component at index 0 of " + parentRelativePath + ": " + component);
						return null;
					}
				} else {
					log.Debug ("looking for path component " + component + " in tree " + originalTreeBlobKey);
					Tree currentTree = repo.GetTree (originalTreeBlobKey, ref error);
					if (currentTree == null) {
						return null;
					}
					pathAncestors.Add (currentTree);
					pathAncestorNames.Add (component);
					Node node = currentTree.GetChildNodeWithName (component);
					// Every directory on the path must already exist as a tree node; otherwise the
					// patch fails and the caller ends the run.
					if (node == null) {
						error = new FError (GetErrorDomain (), -1, "unable to find node for " + component);
						return null;
					}
					if (!node.IsTree) {
						error = new FError (GetErrorDomain (), -1, "node " + component + " isn't a tree");
						return null;
					}
					originalTreeBlobKey = node.TreeBlobKey;
				}
			}
			Tree parentTree = repo.GetTree (originalTreeBlobKey, ref error);
			if (parentTree == null) {
				return null;
			}
			string fileName = Strings.GetLastPathComponent (relativePath);
			List<BlobKey> dataBlobKeys = null;
			FError localError = null;
			Stat st = FileManager.SharedFileManager.GetStat (thePath, ref localError);
			// A file that vanished, cannot be stat'ed, is not a regular file or fails to upload
			// leaves dataBlobKeys null and is removed from its parent tree below.
			if (st == null) {
				if (localError.Code == -2) {
					log.Debug (thePath + " no longer exists");
				} else {
					log.Error ("failed to get statistics for " + thePath + ": " + localError.Description);
				}
			} else {
				if (st.IsDirectory || st.IsReparsePoint) {
					log.Error ("unexpected non-regular-file: " + thePath); // shouldn't happen...
				} else {
					// Uploads inline rather than queueing, since the new tree is saved right after
					// and needs the data stored.
					dataBlobKeys = PutRegularFile (thePath, false /*queueItemsForLater*/, ref error);
					if (dataBlobKeys == null) {
						// Not sure if this ever happens anymore, but just in case...
						log.Error ("error backing up modified file " + thePath + ": " + error.Description);
						FError fe = null;
						fsdMux.FileScannerErrorWasAdded (error, thePath, ref fe);
					}
				}
			}
			MutableTree updatedTree = new MutableTree (parentTree);
			if (dataBlobKeys != null) {
				MutableNode modifiedFileNode = new MutableNode (dataBlobKeys, st.Length, st);
				updatedTree.SetChildNode (fileName, modifiedFileNode);
			} else {
				updatedTree.RemoveChildForNodeName (fileName);
			}

			// Saves trees bottom-up: each saved subtree becomes a child node in its recorded
			// ancestor, which is saved on the next pass or by the final PutTree.
			while (pathAncestors.Count > 0) {
				BlobKey updatedTreeBlobKey = repo.PutTree (updatedTree, ref error);
				if (updatedTreeBlobKey == null) {
					return null;
				}
				Node updatedTreeNode = new MutableNode (updatedTreeBlobKey, updatedTree.ContainsMissingItems, updatedTree.AggregateUncompressedDataSize);
				Tree ancestor = pathAncestors.Last<Tree> ();
				pathAncestors.RemoveAt (pathAncestors.Count - 1);
				string ancestorName = pathAncestorNames [pathAncestorNames.Count - 1];
				pathAncestorNames.RemoveAt (pathAncestorNames.Count - 1);
				if (ancestor.GetChildNodeWithName (ancestorName) == null) {
					error = new FError (GetErrorDomain (), -1, "no Node found for lastPathComponent " + ancestorName);
					return null;
				}
				updatedTree = new MutableTree (ancestor);
				updatedTree.SetChildNode (ancestorName, updatedTreeNode);
			}

			return repo.PutTree (updatedTree, ref error);
		}

		/// <summary>
		/// Saves an in-progress commit from the current named-tree stack once both thresholds have
		/// passed, so a long scan can resume from partial results. It builds from the innermost
		/// tree outward, setting each saved child into its parent, and ends with the outermost
		/// tree's key as the commit's root. Returns true without work when a threshold is not met.
		/// </summary>
		public bool CommitNamedTrees (ref FError error) {
			if ((scanned - lastNamedTreesCommitScanned) > MIN_SCANNED_BETWEEN_COMMITS && (Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow) - lastNamedTreesCommitTimeInterval) > MIN_SECONDS_BETWEEN_COMMITS) {

				// Make sure there are no pack files before committing.
				if (!WaitForUploadQueueToClear (ref error)) {
					return false;
				}

				string childName = null;
				BlobKey childBlobKey = null;
				List<NamedTree> tempNamedTrees = new List<NamedTree> (namedTrees);
				while (tempNamedTrees.Count > 0) {
					NamedTree namedTree = tempNamedTrees [tempNamedTrees.Count - 1];
					tempNamedTrees.RemoveAt (tempNamedTrees.Count - 1);
					MutableTree mutableTree = new MutableTree (namedTree.Tree);
					if (childName != null) {
						Node childNode = new MutableNode (childBlobKey, false, mutableTree.AggregateUncompressedDataSize);
						mutableTree.SetChildNode (childName, childNode);
					}
					childName = namedTree.Name;
					childBlobKey = repo.PutTree (mutableTree, ref error);
					if (childBlobKey == null) {
						return false;
					}
					log.Debug ("saved tree " + tempNamedTrees.Count + ": " + childBlobKey);
				}

				string bucketURL = "file://" + HttpUtility.UrlEncode (Computer.GetName ()) + bucket.LocalPath;
				Commit commit = new Commit (Environment.UserName, "incomplete Commit (in progress)", previousCompleteHeadBlobKey, childBlobKey, bucketURL, DateTime.UtcNow, new List<CommitFailedFile> (), false, false, bucket.ToXMLData (), BackupApp.AppVersion);
				BlobKey commitBlobKey = repo.PutCommit (commit, ref error);
				if (commitBlobKey == null) {
					return false;
				}
				if (!repo.SetHeadBlobKey (commitBlobKey, false, ref error)) {
					return false;
				}
				log.Debug ("commitNamedTrees: just set head blob key to " + commitBlobKey);
				// Both thresholds restart from here, so the next in-progress commit needs another
				// full interval of bytes and time.
				lastNamedTreesCommitScanned = scanned;
				lastNamedTreesCommitTimeInterval = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			}

			return true;
		}

		/// <summary>
		/// Stores the final target path of a link as one data chunk, uploaded inline, and returns
		/// it as a one-key list.
		/// </summary>
		public List<BlobKey> PutLink (string thePath, ref FError error) {
			string destPath = ReparsePoint.GetFinalPathName (thePath, ref error);
			if (destPath == null) {
				return null;
			}
			// A symlink can contain 32767-byte UTF-16 paths, which could expand into UTF-8 as up to 131068 bytes.
			byte[] destPathUTF8Bytes = Encoding.UTF8.GetBytes (destPath);
			fileDataBuffer.SetLength (0);
			fileDataBuffer.Write (destPathUTF8Bytes, 0, destPathUTF8Bytes.Length);
			BlobKey dataBlobKey = UploadFileDataBufferFromFile (thePath, 0, false, ref error);
			return new List<BlobKey> () {
				dataBlobKey
			};
		}

		/// <summary>
		/// Reads a file through the backup volume and stores its chunks, retrying on two
		/// conditions. An in-use error (-30) on an inline upload reopens the file with VSS, and a
		/// pause error (-14) loops back to PauseIfNecessary, which blocks while paused. Any other
		/// failure ends with null and sets error.
		/// </summary>
		public List<BlobKey> PutRegularFile (string thePath, bool queueItemsForLater, ref FError error) {
			log.Debug ("putting " + thePath + " in repo");

			// Chunk the file
			List<BlobKey> blobKeys = null;
			bool shouldTryVSS = false;
			while (PauseIfNecessary (ref error)) {
				FileStream fileStream = backupVolume.CreateFileInputStream (thePath, shouldTryVSS, ref error);
				if (fileStream == null) {
					log.Error ("CreateFileInputStream failed: " + error.Description);
					return null;
				}
				using (fileStream) {
					FError fileError = null;
					blobKeys = PutFileStream (thePath, fileStream, queueItemsForLater, ref fileError);
					if (blobKeys != null) {
						break;
					}
					if (fileError.Code == -30 && !queueItemsForLater) {
						// File is in use. Try on backup volume clone next time.
						shouldTryVSS = true;
						continue;
					}
					log.Error ("PutFileStream failed: " + fileError);
					if (!fileError.IsErrorWithDomainAndCode (GetErrorDomain (), -14)) {
						error = fileError;
						break;
					}
					log.Debug ("PutRegularFile(" + thePath + "): pause was requested");
				}
			}
			if (blobKeys != null) {
				log.Debug ("DoPutRegularFile returning " + blobKeys.Count + " dataBlobKeys");
			}
			return blobKeys;
		}

		/// <summary>
		/// Splits the stream into chunks and, for each one, checks for a pause, adds its size to
		/// scanned, sends a throttled status and stores it. Keys come back in file order. Offsets
		/// accumulate, so after a first chunk of 300,000 bytes the second is recorded at offset
		/// 300,000. Any failure discards the whole list.
		/// </summary>
		List<BlobKey> PutFileStream (string thePath, FileStream stream, bool queueItemsForLater, ref FError error) {
			List<BlobKey> dataBlobKeys = new List<BlobKey> ();
			SynchronousChunker chunker = new SynchronousChunker (stream);
			ulong databaseItemOffset = 0;
			while (true) {
				bool pauseRequested = false;
				string pauseReason = null;
				int cpuUsageValue = 100;
				if (!fsdMux.FileScannerPauseWasRequested (ref pauseRequested, ref pauseReason, ref cpuUsageValue, ref error)) {
					log.Error ("FileScannerPauseWasRequested failed");
					dataBlobKeys = null;
					break;
				}
				if (pauseRequested) {
					log.Debug ("pause requested; aborting upload");
					// The -14 code tells PutRegularFile to wait out the pause and read the file
					// again from the start.
					error = new FError (GetErrorDomain (), -14, "pause requested");
					dataBlobKeys = null;
					break;
				}
				bool gotChunk = false;
				if (!chunker.HasMoreChunks (ref gotChunk, ref error)) {
					dataBlobKeys = null;
					break;
				}
				if (!gotChunk) {
					// Done.
					log.Debug ("no more chunks for " + thePath);
					break;
				}
				fileDataBuffer.SetLength (0);
				log.Debug ("getting next chunk of " + thePath);
				if (!chunker.GetNextChunk (cpuUsage, fileDataBuffer, ref error)) {
					log.Debug ("GetNextChunk failed");
					dataBlobKeys = null;
					break;
				}
				log.Debug ("got next chunk: " + fileDataBuffer.Length + " bytes");
				scanned += (ulong)fileDataBuffer.Length;
				if (!SendStatus (false, ref error)) {
					log.Debug ("SendStatus failed");
					dataBlobKeys = null;
					break;
				}

				BlobKey dataBlobKey = UploadFileDataBufferFromFile (thePath, databaseItemOffset, queueItemsForLater, ref error);
				if (dataBlobKey == null) {
					dataBlobKeys = null;
					break;
				}
				dataBlobKeys.Add (dataBlobKey);
				databaseItemOffset += (ulong)fileDataBuffer.Length;
			}

			return dataBlobKeys;
		}

		/// <summary>
		/// Derives the blob key for the chunk in fileDataBuffer. For encryptor version 1 the data
		/// is compressed and then encrypted, and the key comes from the encrypted bytes; otherwise
		/// the key comes from the plain data. Chunks the cache already holds are only counted as
		/// skipped. New chunks are queued or uploaded inline.
		/// </summary>
		BlobKey UploadFileDataBufferFromFile (string thePath, ulong theOffset, bool queueItemsForLater, ref FError error) {
			BlobKey blobKey = null;
			if (repo.ObjectEncryptorVersion == 1) {
				compressedDataBuffer.SetLength (0);
				if (!MemoryStreams.CompressIntoBuffer (fileDataBuffer, 0, fileDataBuffer.Length, Repo.DefaultBlobKeyCompressionType, compressedDataBuffer, ref error)) {
					return null;
				}
				encryptedDataBuffer.SetLength (0);
				if (!repo.EncryptV1DataIntoBuffer (compressedDataBuffer, 0, compressedDataBuffer.Length, encryptedDataBuffer, ref error)) {
					return null;
				}
				blobKey = repo.GetBlobKeyForV1Data (encryptedDataBuffer, 0, encryptedDataBuffer.Length, Repo.DefaultBlobKeyCompressionType);
			} else {
				blobKey = repo.GetBlobKeyForV2Data (fileDataBuffer, 0, fileDataBuffer.Length, Repo.DefaultBlobKeyCompressionType);
			}
			bool containsData = false;
			bool found = false;
			if (!repo.ContainsBlobInCacheForBlobKey (ref containsData, blobKey, ref found, ref error)) {
				return null;
			}
			if (containsData) {
				totalSkipped += (ulong)fileDataBuffer.Length;
				log.Debug ("repo already contains data for bytes " + theOffset + "-" + (theOffset + (ulong)fileDataBuffer.Length) + "; total skipped=" + totalSkipped);
			} else {
				totalToUpload += (ulong)fileDataBuffer.Length;
				if (queueItemsForLater) {
					// The queue item records only path, offset, length and key; fileDataBuffer is
					// reused for the next chunk.
					UploadQueueItem uqi = UploadQueueItem.NewFileChunk (thePath, theOffset, (ulong)fileDataBuffer.Length, blobKey);
					if (!AddToQueue (uqi, ref error)) {
						return null;
					}

					// But don't let the queue get more than a few pack files ahead...
					bool waited = false;
					// Backpressure: outstanding bytes are totalToUpload minus uploaded, failed and
					// rescan bytes. With 900 MB to upload and 300 MB done, 600 MB exceeds the
					// 500,000,000-byte limit, so the scanner sleeps one second at a time while
					// checking for pause and abort.
					while (totalToUpload > uploaded && totalToUpload - uploaded - totalFailedToUpload - totalToRescan > (100000000 * 5)) {
						if (!waited) {
							log.Debug ("waiting for uploads to catch up before adding to queue");
							waited = true;
						}
						Thread.Sleep (1000);
						bool pauseRequested = false;
						string pauseMessage = null;
						if (!fsdMux.FileScannerPauseWasRequested (ref pauseRequested, ref pauseMessage, ref cpuUsage, ref error)) {
							return null;
						}
						if (pauseRequested) {
							log.Debug ("pause requested; aborting upload of " + thePath);
							error = new FError (GetErrorDomain (), -14, "pause requested");
							return null;
						}
						if (!fsdMux.FileScannerShouldContinue ()) {
							error = new FError (GetErrorDomain (), FError.ERROR_ABORT_REQUESTED, "file scanner abort requested");
							return null;
						}
					}
					if (waited) {
						log.Debug ("resuming adding to queue");
					}
				} else {
					bool blobWasUploaded = false;
					if (repo.ObjectEncryptorVersion == 1) {
						// Version 1 uploads the already encrypted buffer; version 2 passes the
						// plain data plus the two scratch buffers for the repository to use.
						if (!repo.PutBlobKeyAndV1CompressedEncryptedData (blobKey, encryptedDataBuffer, 0, encryptedDataBuffer.Length, ref blobWasUploaded, fsdMux, ref error)) {
							return null;
						}
					} else {
						if (!repo.PutBlobKeyAndV2Data (blobKey, fileDataBuffer, 0, fileDataBuffer.Length, compressedDataBuffer, encryptedDataBuffer, ref blobWasUploaded, fsdMux, ref error)) {
							return null;
						}
					}
					uploaded += (ulong)fileDataBuffer.Length;
					if (uploaded > totalToUpload) {
						log.Debug ("uploaded " + uploaded + " is greater than totalToUpload " + totalToUpload);
					}

					if (!SendStatus (false, ref error)) {
						blobKey = null; // Signal failure.
					}
				}
			}
			return blobKey;
		}

		/// <summary>
		/// Queries the target's free bytes at most once per interval; the timestamp advances only
		/// after a passing check, so a failure is retried on the next call.
		/// </summary>
		public bool CheckFreeSpace (ref FError error) {
			double timeInterval = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			if (timeInterval - lastFreeSpaceCheck > MAX_FREE_SPACE_CHECK_INTERVAL) {
				TargetConnection conn = TargetConnection.NewTargetConnection (bucket.Target, ref error);
				if (conn == null) {
					return false;
				}
				UInt64 free = 0;
				if (!conn.GetFreeBytesAtPath (ref free, Uris.GetPath (bucket.Target.Endpoint), fsdMux, ref error)) {
					return false;
				}
				if (free < MINIMUM_FREE_SPACE_ON_TARGET) {
					error = new FError (GetErrorDomain (), -1, "Not enough free space at " + bucket.Target.EndpointDisplayName);
					return false;
				}
				lastFreeSpaceCheck = timeInterval;
			}

			return true;
		}

		/// <summary>
		/// Polls for a pause at most once every two seconds; while paused it sleeps in one-second
		/// steps. It sends the pause message once and restores the backing-up status when the pause
		/// ends. Returns false only if polling or a status update fails.
		/// </summary>
		public bool PauseIfNecessary (ref FError error) {
			double timeInterval = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			if (timeInterval - lastPauseCheck >= STATUS_SEND_MIN_INTERVAL) {
				lastPauseCheck = timeInterval;
				bool didSendPauseStatus = false;
				while (true) {
					bool pauseRequested = false;
					string pauseMessage = null;
					HTTPThrottle temp = null;
					int cpuUsageValue = 100;
					if (!fsdMux.FileScannerPauseWasRequested (ref pauseRequested, ref pauseMessage, ref cpuUsageValue, ref error)) {
						return false;
					}
					if (!pauseRequested) {
						if (didSendPauseStatus) {
							// Reset status message.
							if (!fsdMux.FileScannerStatusDidChange ("Backing up " + windowsLocalPath + " to " + bucket.Target.EndpointDisplayName, currentDirectory, scanned, scanComplete, uploaded, totalToUpload, ref temp, ref error)) {
								return false;
							}
						}
						break;
					}
					if (!didSendPauseStatus) {
						didSendPauseStatus = true;
						log.Info ("backup calculation paused");
						if (!fsdMux.FileScannerStatusDidChange (pauseMessage, null, scanned, scanComplete, uploaded, totalToUpload, ref temp, ref error)) {
							return false;
						}
					}
					Thread.Sleep (1000);
				}
			}
			return true;
		}

		bool AddToQueue (UploadQueueItem theItem, ref FError error) {
			log.Debug ("about to lock on uploadQueue");
			lock (uploadQueue) {
				// Adding and releasing inside the same lock keeps the semaphore count in step with
				// the list.
				uploadQueue.Add (theItem);
				log.Debug ("added item to uploadQueue; current queue size = " + uploadQueue.Count);
				queueSemaphore.Release ();
				log.Debug ("released queueSemaphore");
			}
			log.Debug ("released lock on uploadQueue");

			// Send status, but if it fails it's not the end of the world...
			FError soErr = null;
			SendStatus (false, ref soErr);

			// The reader and its workers start lazily on the first queued item and are dropped
			// again by WaitForUploadQueueToClear.
			if (uploadQueueReader == null) {
				log.Debug ("creating upload queue reader");
				uploadQueueReader = new UploadQueueReader (this, repo, fsdMux, NUM_WORKER_THREADS);
			}

			return true;
		}

		/// <summary>
		/// Joins the upload workers: it queues a sentinel, then waits for one finish release per
		/// worker. It drops the reader so the next AddToQueue starts fresh workers, and checks that
		/// nothing is left queued. Returns true at once when no reader was started.
		/// </summary>
		bool WaitForUploadQueueToClear (ref FError error) {
			if (uploadQueueReader == null) {
				log.Debug ("no upload queue to clear");
				return true;
			}

			log.Info ("waiting for upload queue to clear");
			UploadQueueItem sentinelItem = UploadQueueItem.NewSentinelItem ();
			if (!AddToQueue (sentinelItem, ref error)) {
				return false;
			}

			for (int i = 0; i < NUM_WORKER_THREADS; i++) {
				workerThreadSemaphore.WaitOne ();
			}

			uploadQueueReader = null;
			log.Debug ("finished waiting on worker threads to complete");

			// Sanity check: queue should be empty...
			log.Debug ("about to lock on uploadQueue");
			lock (uploadQueue) {
				if (uploadQueue.Count > 0) {
					error = new FError (GetErrorDomain (), -1, "uploadQueue not empty");
					FError localError = null;
					bool pauseRequested = false;
					string pauseMessage = null;
					int cpuUsageValue = 0;
					// The pause poll replaces the not-empty error only when the poll itself fails.
					if (!fsdMux.FileScannerPauseWasRequested (ref pauseRequested, ref pauseMessage, ref cpuUsageValue, ref localError)) {
						error = localError;
					}
					return false;
				}
			}
			log.Debug ("released lock on uploadQueue");
			return true;
		}

		/// <summary>
		/// Sends counters and the current message to the mux at most once per
		/// STATUS_SEND_MIN_INTERVAL unless immediate is set; when throttled it returns true without
		/// sending.
		/// </summary>
		public bool SendStatus (bool immediate, ref FError error) {
			bool ret = true;
			double timeInterval = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			if (immediate || timeInterval - lastStatusSentTime > STATUS_SEND_MIN_INTERVAL) {
				HTTPThrottle temp = null;
				ret = fsdMux.FileScannerStatusDidChange (statusMessage, currentDirectory, scanned, scanComplete, uploaded, totalToUpload, ref temp, ref error);
				lastStatusSentTime = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			}

			return ret;
		}

		/// <summary>
		/// Removes each error path from the tree in turn, feeding each resulting key into the next
		/// removal; the first failure returns null. Paths are made relative by cutting off the
		/// bucket's local path prefix.
		/// </summary>
		BlobKey GetTreeBlobKeyWithErrorPathsRemoved (HashSet<string> theErrorPaths, BlobKey theTreeBlobKey, ref FError error) {
			BlobKey ret = theTreeBlobKey;
			foreach (string currentErrorPath in theErrorPaths) {
				string relativePath = currentErrorPath.Substring (bucket.LocalPath.Length);
				ret = GetTreeBlobKeyFromTreeBlobKeyWithPathRemoved (ret, relativePath, ref error);
				if (ret == null) {
					break;
				}
			}
			return ret;
		}

		/// <summary>
		/// Recursively removes one relative path and returns the key of the rewritten tree. For
		/// "/a/b/f" it strips the leading slash, descends into "a" with "/b/f", then into "b" with
		/// "/f", and removes "f" there. Each parent gets a node built from the reread child tree's
		/// flags and size. A missing or non-tree component leaves that level unchanged.
		/// </summary>
		BlobKey GetTreeBlobKeyFromTreeBlobKeyWithPathRemoved (BlobKey theTreeBlobKey, string theRelativePath, ref FError error) {
			Tree theTree = repo.GetTree (theTreeBlobKey, ref error);
			if (theTree == null) {
				return null;
			}
			if (theRelativePath.StartsWith ("/")) {
				theRelativePath = theRelativePath.Substring (1);
			}
			int nextSlashIndex = theRelativePath.IndexOf ("/");
			MutableTree ret = new MutableTree (theTree);
			if (nextSlashIndex < 0) {
				ret.RemoveChildForNodeName (theRelativePath);
			} else {
				string component = theRelativePath.Substring (0, nextSlashIndex);
				Node childNode = theTree.GetChildNodeWithName (component);
				if (childNode != null && childNode.IsTree) {
					string subPath = theRelativePath.Substring (nextSlashIndex);
					BlobKey newTreeBlobKey = GetTreeBlobKeyFromTreeBlobKeyWithPathRemoved (childNode.TreeBlobKey, subPath, ref error);
					if (newTreeBlobKey == null) {
						return null;
					}
					Tree newTree = repo.GetTree (newTreeBlobKey, ref error);
					if (newTree == null) {
						return null;
					}
					MutableNode newNode = new MutableNode (newTreeBlobKey, newTree.ContainsMissingItems, newTree.AggregateUncompressedDataSize);
					ret.SetChildNode (component, newNode);
				} else {
					log.Debug ("skipping removing " + theRelativePath + " from tree"); // shouldn't happen...
				}
			}
			return repo.PutTree (ret, ref error);
		}

		/// <summary>
		/// Asks the repository for the thinned list of commits from the given head; when thinning
		/// is needed it rewrites them oldest-first, re-parenting each copy onto the previously
		/// written one. The last key written becomes the new head. When no thinning is needed, the
		/// head passes through unchanged.
		/// </summary>
		BlobKey CondenseCommitsWithHeadBlobKey (BlobKey theHeadBlobKey, ref FError error) {
			BlobKey ret = theHeadBlobKey;
			bool needToCondense = false;
			List<BlobKey> condensed = repo.GetCondensedBlobKeyListForHead (theHeadBlobKey, ref needToCondense, ref error);
			if (condensed == null) {
				return null;
			}
			if (needToCondense) {
				int totalCommitsBefore = condensed.Count;
				int totalCommitsAfter = 0;
				log.Debug ("condensing backups for " + bucket);
				ret = null;
				// Reversed so the oldest commit is written first with a null parent and every
				// later copy can point at its predecessor's new key.
				condensed.Reverse ();
				foreach (BlobKey blobKey in condensed) {
					Commit commit = repo.GetCommit (blobKey, ref error);
					if (commit == null) {
						return null;
					}
					Commit newCommit = new Commit (commit, ret);
					ret = repo.PutCommit (newCommit, ref error);
					if (ret == null) {
						return null;
					}
					totalCommitsAfter++;
				}
				if (totalCommitsBefore > totalCommitsAfter) {
					fsdMux.FileScannerDelegateAddToLog ("Thinned backup records from " + totalCommitsBefore + " to " + totalCommitsAfter + "\n");
				}
				log.Debug ("condensed backups for " + bucket + " from " + theHeadBlobKey + " (" + totalCommitsBefore + " commits) to " + ret + " (" + totalCommitsAfter + " commits)");
			}

			return ret;
		}
	}
}
