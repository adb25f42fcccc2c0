using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
	public class BucketCommitter
	{
		  private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private BackupParamSet bps;
		private Bucket bucket;
		private TargetObjectSet s3ObjectSet;
		private TargetObjectSet s3GlacierObjectSet;
		private Committer committer;
		private ToDoFileWriter toDoFileWriter;
		/// <summary>
		/// Stays null until Commit reaches its last step; a failed final read sets it back to null.
		/// </summary>
		private Commit headCommit;

		public BucketCommitter(BackupParamSet theBPS, Bucket theBucket, TargetObjectSet theS3ObjectSet, TargetObjectSet theS3GlacierObjectSet, Committer theCommitter, ToDoFileWriter theToDoFileWriter)
		{
			bps = theBPS;
			bucket = theBucket;
			s3ObjectSet = theS3ObjectSet;
			s3GlacierObjectSet = theS3GlacierObjectSet;
			committer = theCommitter;
			toDoFileWriter = theToDoFileWriter;
		}

		public string GetErrorDomain()
		{
		  return "BucketCommitterErrorDomain";
		}

		public Bucket Bucket
		{
			get
			{
				return bucket;
			}
		}

		public Commit HeadCommit
		{
			get
			{
				return headCommit;
			}
		}

		public bool CalculateBytesToUpload(ref FError error)
		{
			Commit head_commit = null;
			BlobKey head_commit_key = null;
			bool ret = true;

			Repo r = Repo.newRepo(bucket, true, s3ObjectSet, s3GlacierObjectSet, committer, committer, true, ref error);
			if (r == null)
			{
				return false;
			}

			FError e2 = null;
			head_commit_key = r.GetHeadBlobKey(ref e2);
			if (head_commit_key == null)
			{
				// Code -2 from GetHeadBlobKey means there is no head yet, and only the code is
				// checked, not the domain. e2 keeps this expected case out of the caller's error,
				// which is set only on real failures.
				if (e2.Code != -2)
				{
					log.Error("failed to read head blob key for "+bucket+": "+e2);
					error = e2;
					return false;
				}
				log.Info("no current head for "+bucket.LocalPath);
			}
			else
			{
				log.Info("current head for "+bucket.LocalPath+": "+head_commit_key);
				head_commit = r.GetCommit(head_commit_key, ref e2);
				if (head_commit == null)
				{
					// A head key whose commit is missing (repo domain, code -2) is logged and
					// dropped, so the calculation runs as if there were no head.
					if (e2.IsErrorWithDomainAndCode(r.GetErrorDomain(), -2))
					{
						log.Error("head commit "+head_commit_key+" for "+bucket+" not found; proceeding without a head commit");
						head_commit_key = null;
					}
					else
					{
						log.Error("error reading head commit "+head_commit_key+" for "+bucket+": "+e2);
						error = e2;
						return false;
					}
				}
				else
				{
					log.Debug("found head commit "+head_commit_key);
				}
			}

			BlobKey tree_blob_key = null;
			if (head_commit != null)
			{
				tree_blob_key = head_commit.TreeBlobKey;
			}

			CommitCalculator cg = new CommitCalculator(r, head_commit, tree_blob_key, bucket, committer, toDoFileWriter);
			ret = cg.Calculate(ref error);

			return ret;
		}

		public bool Commit(ref FError error)
		{
			string mp = bucket.LocalMountPoint;
			if (mp != null)
			{
				bool isMountPointCurrentlyMounted = false;
				// When a mount point is set but absent, the bucket is skipped and true is returned
				// with no commit made.
				if (!WinFileManager.Instance.ItemExistsAtPath(mp, ref isMountPointCurrentlyMounted))
				{
					log.Info("mount point "+mp+" doesn't exist; skipping)");
					return true;
				}
				log.Debug(mp+" exists");
			}

			Repo r = Repo.newRepo(bucket, true, s3ObjectSet, s3GlacierObjectSet, committer, committer, true, ref error);
			if (r == null)
			{
				return false;
			}

			// Same head lookup as CalculateBytesToUpload, but writing into the caller's error.
			// newHeadCommitKey first holds the old head key and is then reused for the new one.
			BlobKey newHeadCommitKey = r.GetHeadBlobKey(ref error);
			Commit oldHeadCommit = null;
			if (newHeadCommitKey == null)
			{
				if (error.Code != -2)
				{
					log.Error("failed to read head blob key for "+bucket+": "+error);
					return false;
				}
				log.Info("no current head for "+bucket.LocalPath);
			}
			else
			{
				log.Info("current head of "+bucket.LocalPath+": "+newHeadCommitKey);
				oldHeadCommit = r.GetCommit(newHeadCommitKey, ref error);
				if (oldHeadCommit == null)
				{
					if (error.IsErrorWithDomainAndCode(r.GetErrorDomain(), -2))
					{
						log.Error("head Commit "+newHeadCommitKey+" for "+bucket+" not found; proceeding without a head Commit");
						newHeadCommitKey = null;
					}
					else
					{
						log.Error("error reading head Commit "+newHeadCommitKey+" for "+bucket+": "+error);
						return false;
					}
				}
				else
				{
					log.Info("found head commit "+newHeadCommitKey);
				}
			}

			CommitGenerator cg = new CommitGenerator(r, newHeadCommitKey, oldHeadCommit, bucket, committer);
			newHeadCommitKey = cg.GenerateCommit(ref error);
			if (newHeadCommitKey == null)
			{
				return false;
			}
			// Condensing is skipped for Glacier buckets and when the ThinBackups setting is off.
			if (bucket.BucketStorageType != Bucket.StorageType.Glacier && AppConfig.SharedAppConfig.ThinBackups)
			{
				newHeadCommitKey = CondenseCommits(r, newHeadCommitKey, ref error);
				if (newHeadCommitKey == null)
				{
					return false;
				}
			}

			log.Info(Bucket + ": backup: " + newHeadCommitKey);

			headCommit = r.GetCommit(newHeadCommitKey, ref error);
			if (headCommit == null)
			{
				return false;
			}

			return true;
		}

		private BlobKey CondenseCommits(Repo theRepo, BlobKey theHeadBlobKey, ref FError error)
		{
			BlobKey ret = theHeadBlobKey;
			bool condensedBackupRecordsAreValid = false;
			// The repo returns the commit keys to keep for this head and reports, through
			// condensedBackupRecordsAreValid, whether that list can be used. When it is false,
			// nothing is rewritten and the original head is returned.
			List<BlobKey> backupRecordBlobKeys = theRepo.GetCondensedBlobKeyListForHead(theHeadBlobKey, ref condensedBackupRecordsAreValid, ref error);
			if (backupRecordBlobKeys == null)
			{
				return null;
			}
			if (condensedBackupRecordsAreValid)
			{
				int origBackupRecordCount = backupRecordBlobKeys.Count;
				int condensedBackupRecordCount = 0;
				log.Info("condensing backups for "+bucket);
				ret = null;

				// Reverse so we start with the oldest backup record and add them to the Repo as Commits.
				backupRecordBlobKeys.Reverse();
				foreach (BlobKey key in backupRecordBlobKeys)
				{
					Commit oldBR = theRepo.GetCommit(key, ref error);
					if (oldBR == null)
					{
						log.Error("CondenseCommits: failed to read Commit "+key+": "+error);
						return null;
					}
					// Each kept commit is copied with ret as the second argument: null for the
					// oldest, then the key just written. Example: C3, C2, C1 reverse to C1, C2,
					// C3, giving N1 from C1 and null, N2 from C2 and N1, and N3 from C3 and N2; N3
					// becomes the head.
					Commit newBR = new Commit(oldBR, ret);
					ret = theRepo.PutCommit(newBR, ref error);
					if (ret == null)
					{
						return null;
					}
					condensedBackupRecordCount++;
				}

				// The head moves only after every copy was written; an earlier failure returns
				// null without calling SetHeadBlobKey.
				if (!theRepo.SetHeadBlobKey(ret, true, ref error))
				{
					return null;
				}
				log.Debug("condensed backups for "+bucket+" from "+theHeadBlobKey+"("+origBackupRecordCount+" commits) to "+ret+" (" + condensedBackupRecordCount + " commits)");
			}
			return ret;
		}
	}
}
