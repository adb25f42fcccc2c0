/*
 * Estimates how many bytes one bucket will upload and records which directories must be rescanned.
 * Calculate wraps DoCalculate, which resumes from a saved statusV2.plist when one can be read, and
 * otherwise walks the bucket's local path. The walk compares each file and directory with the
 * previous commit's tree, reports new bytes to the delegate, appends paths to both to-do writers
 * and marks changed directories in ChangedDirsFile. At the end it saves the changed directories
 * and writes the byte total to the status plist, so a later run can resume. During the walk the
 * delegate is polled for pause requests, and a failed calculation deletes the in-progress
 * directory.
 */
namespace Selrinor
{
	using System;
	using System.Security.Cryptography;
	using Pri.LongPath;
	using System.Reflection;
	using log4net;

	public class CommitCalculator
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Repo repo;
		private Commit oldCommit;
		/// <summary>
		/// May be null, in which case there is no old tree and every entry compares as new.
		/// </summary>
		private BlobKey oldTreeBlobKey;
		private Bucket bucket;
		private CommitCalculatorDelegate commitCalculatorDelegate;
		private ToDoFileWriter mainToDoFileWriter;
		private string statusPlistPath;
		private DictNode statusPlist;
		/// <summary>
		/// Running byte estimate: either loaded from the status plist on resume or grown through
		/// AddUploadBytes during a fresh walk.
		/// </summary>
		private UInt64 total;
		private ToDoFileWriter bucketToDoFileWriter;
		private ChangedDirsFile changedDirsFile;
		/// <summary>
		/// Seconds since the reference date at the last pause poll; it starts at 0, so the first
		/// PauseIfNecessary call always polls.
		/// </summary>
		private double lastPauseCheck;

		public CommitCalculator(Repo theRepo, Commit theOldCommit, BlobKey theOldTreeBlobKey, Bucket theBucket, CommitCalculatorDelegate theCommitCalculatorDelegate, ToDoFileWriter theToDoFileWriter)
		{
			this.repo = theRepo;
			this.oldCommit = theOldCommit;
			this.oldTreeBlobKey = theOldTreeBlobKey;
			this.bucket = theBucket;
			this.commitCalculatorDelegate = theCommitCalculatorDelegate;
			this.mainToDoFileWriter = theToDoFileWriter;
			changedDirsFile = new ChangedDirsFile(repo.Bucket);
			statusPlist = new DictNode();
			// The existence of this file is what DoCalculate treats as a resumable,
			// already-finished estimate for this bucket.
			statusPlistPath = InProgress.InProgressDirForTargetUUIDAndComputerUUID(repo.Bucket.Target.UUID, repo.Bucket.ComputerUUID) + "/" + repo.Bucket.BucketUUID + "/statusV2.plist";
			// Per-bucket to-do log, separate from the passed-in main writer; on resume its
			// contents are copied into the main one.
			bucketToDoFileWriter = new ToDoFileWriter(repo.Bucket);
		}

		public string GetErrorDomain()
		{
			return "CommitCalculatorErrorDomain";
		}

		/// <summary>
		/// On failure it removes the in-progress directory returned by
		/// InProgressDirForTargetUUIDAndComputerUUID, which holds the status plist, so the next run
		/// does a fresh walk instead of resuming. Removal problems are only logged.
		/// </summary>
		public bool Calculate(ref FError error)
		{
			FError internalError = null;
			bool ret = DoCalculate(ref internalError);
			if (!ret)
			{
				log.Debug("calculate error for " + this.bucket + ": " + internalError);
				// Copied out before internalError is reused by RemoveItemAtPath, so the caller
				// sees the calculation error rather than a cleanup error.
				error = internalError;
				string inProgressDir = InProgress.InProgressDirForTargetUUIDAndComputerUUID(repo.Bucket.Target.UUID, repo.Bucket.ComputerUUID);
				log.Debug("calculate failed; deleting bucket inprogress dir " + inProgressDir);
				try
				{
					if (WinFileManager.Instance.ItemExistsAtPath(inProgressDir) && !WinFileManager.Instance.RemoveItemAtPath(inProgressDir, ref internalError))
					{
						log.Error("failed to remove in progress dir: " + internalError);
					}
				}
				catch (Exception e)
				{
					log.Error("failed to delete " + inProgressDir + ": " + e.Message);
				}
			}
			return ret;
		}

		private bool DoCalculate(ref FError error)
		{
			try
			{
				if (WinFileManager.Instance.ItemExistsAtPath(statusPlistPath))
				{
					statusPlist = DictNode.DictNodeWithContentsOfXMLFile(statusPlistPath, ref error);
					if (statusPlist != null)
					{
						// The whole saved total is reported to the delegate in one call, as if
						// those bytes had just been found.
						total = (ulong)statusPlist.IntegerNodeForKey("total").LongValue();
						if (!commitCalculatorDelegate.CommitCalculatorAddedUploadBytes(total, ref error))
						{
							return false;
						}
						log.Info("resuming backup of " + bucket.BucketName + ": " + total + " bytes");

						// A failed copy leaves the main to-do log short but still returns true.
						if (!CopyToDoFile(ref error))
						{
							log.Error("error copying bucket to do log to main to do log: " + error);
							// not fatal
						}

						return true;
					}
					else
					{
						// Error reading plist.
						log.Error("error reading " + statusPlistPath + ": " + error);
					}
				}
			}
			catch (Exception e)
			{
				// An exception, or a plist that fails to parse, falls through to a full
				// calculation instead of failing.
				log.Error("error reading " + statusPlistPath + ": " + e.Message);
			}

			// Clear old ToDo file data, in case we need to do a full backup.
			if (!bucketToDoFileWriter.Truncate(ref error))
			{
				return false;
			}

			if (!commitCalculatorDelegate.CommitCalculatorStatusMessageDidChange("Estimating upload size to " + bucket.Target.EndpointDisplayName + " for " + bucket.BucketName, ref error))
			{
				return false;
			}

            log.Info("estimating upload size to " + bucket.Target.EndpointDisplayName + " for " + bucket);

            Tree oldTree = null;
            if (this.oldTreeBlobKey != null)
            {
                oldTree = this.repo.GetTree(this.oldTreeBlobKey, ref error);
                if (oldTree == null)
                {
                    return false;
                }
            }

            // The previous commit is incomplete, so the root is marked changed regardless of what
            // the comparison finds.
            if (this.oldCommit != null && this.oldCommit.IsComplete == false)
            {
                // This commit didn't complete, so add all the dirs back in so walk through all of them.
                this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
            }

            // A denied root is skipped entirely, but the checks after this block can still mark it
            // changed.
            if (this.bucket.GetStateForPath(this.bucket.LocalPath, false) != BackupState.Folder.State.Deny)
            {
                WinFileInfo info = WinFileManager.Instance.GetWinFileInfo(this.bucket.LocalPath, ref error);
                if (info == null)
                {
                    return false;
                }

                // The bucket path is a single file; the old tree stores it as a child named ".".
                if (!WinFileManager.Instance.FileIsDirectory(this.bucket.LocalPath))
                {
                    Node node = null;
                    if (oldTree != null)
                    {
                        node = oldTree.GetChildNodeWithName(".");
                    }
                    if (this.bucket.BucketStorageType == Bucket.StorageType.Glacier && !this.GlacierPackBlobsExistForNodeAndPath(node, this.bucket.LocalPath))
                    {
                        this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
                    }

                    // A matching node with TreeVersion other than 18 marks the path changed, but
                    // bytes are added only when the data differs. For example, data matches and
                    // version is 17: the path is marked and nothing is added to total.
                    if (node == null || !node.DataMatchesWinFileInfo(info) || node.TreeVersion != 18)
                    {
                        this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
                        if ((node == null || !node.DataMatchesWinFileInfo(info)) && !this.AddUploadBytes((ulong)info.Length, ref error))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // For Glacier, any missing ACL, xattrs or data blob under the old tree forces
                    // a rescan from the root.
                    if (this.bucket.BucketStorageType == Bucket.StorageType.Glacier && !this.GlacierPackBlobsExistForTreeAndPath(oldTree, this.bucket.LocalPath))
                    {
                        this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
                    }
                    if (!this.CalculateDir(this.bucket.LocalPath, oldTree, ref error))
                    {
                        return false;
                    }
                }
            }
            else
            {
                log.Info(this.bucket.LocalPath + " not selected in backup config; skipping");
            }

            // Any one of these conditions marks the root changed even if the walk found no
            // differences: no previous commit, different bucket XML, commit version not 10, or
            // earlier failed files.
            if (this.oldCommit == null)
            {
                log.Debug("no previous commit; scanning all dirs in " + this.bucket.LocalPath);
                this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
            }
            else if (this.oldCommit.BucketXMLData.Equals(bucket.ToXMLData()) == false)
            {
                log.Debug("config changed; re-scanning " + this.bucket.LocalPath);
                this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
            }
            else if (this.oldCommit.CommitVersion != 10)
            {
                log.Debug("commit is an obsolete version; re-scanning " + this.bucket.LocalPath);
                this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
            }
            else if (this.oldCommit.CommitFailedFiles.Count > 0)
            {
                // Retry paths that failed.
                this.changedDirsFile.AddChangedDir(this.bucket.LocalPath);
            }

            // The plist is written after the changed dirs are saved, so a saved total only follows
            // a walk whose changed-dir list was stored.
            if (!this.changedDirsFile.Save(ref error))
            {
                return false;
            }

            log.Info("bytes to upload for " + bucket.BucketName + ": " + total);

            this.statusPlist.PutLong("total", (long)total);
            if (!this.statusPlist.WriteXMLToFile(this.statusPlistPath, ref error))
            {
                return false;
            }

            return true;
		}

		/// <summary>
		/// LeftPath still runs after an exception, because the catch turns it into an FError with
		/// code -1 instead of rethrowing.
		/// </summary>
		private bool CalculateDir(string thePath, Tree theTree, ref FError error)
		{
			bucket.EnteredPath(thePath);
			bool ret = false;
			try
			{
				ret = DoCalculateDir(thePath, theTree, ref error);
			}
			catch (Exception e)
			{
				error = new FError(GetErrorDomain(), -1, e.Message);
			}
			bucket.LeftPath(thePath);
			return ret;
		}

		/// <summary>
		/// Files are handled before subdirectories. Subdirectories recurse through CalculateDir
		/// with their own old subtree, or null when none exists.
		/// </summary>
		private bool DoCalculateDir(string thePath, Tree theTree, ref FError error)
		{
			string winPath = Strings.GetWindowsPath(thePath, ref error);
			if (winPath == null)
			{
				return false;
			}

			Pri.LongPath.DirectoryInfo dirInfo = null;
			try
			{
				dirInfo = new Pri.LongPath.DirectoryInfo(winPath);
			}
			catch (Exception e)
			{
				error = new FError(GetErrorDomain(), -1, "Failed to get directory info for " + winPath + ": " + e.ToString());
				return false;
			}

			WinFileInfo dirWinFileInfo = WinFileManager.Instance.GetWinFileInfo(thePath, ref error);
			if (dirWinFileInfo == null)
			{
				return false;
			}

			// The directory itself is marked changed when there is no old tree, its ctime differs,
			// or the tree version is not 18.
			if (theTree == null || !theTree.CtimeMatchesDirectoryInfo(dirWinFileInfo) || theTree.TreeVersion != 18)
			{
				changedDirsFile.AddChangedDir(thePath);
			}

			bool ret = true;

			Pri.LongPath.FileInfo[] files = null;
			try
			{
				files = dirInfo.GetFiles();
			}
			catch (Exception e)
			{
				// e.g. UnauthorizedAccessException e.g. for Desktop/.Trash
				// Don't treat it like an error, or the whole backup job errors out.
				// Just skip this dir.
				log.Error("skipping size calculation for " + thePath + ": " + e.Message);
				// An unreadable directory counts as success, and its subdirectories are not
				// visited either.
				return true;
			}
			foreach (Pri.LongPath.FileInfo file in files)
			{
				string name = file.Name;

				// Checked before each entry; a delegate failure stops this loop and makes the
				// whole walk fail.
				if (!this.PauseIfNecessary(ref error))
				{
					ret = false;
					break;
				}

				Node childNode = null;
				if (theTree != null)
				{
					childNode = theTree.GetChildNodeWithName(name);
				}
				string childPath = Strings.GetStringByAppendingPathComponent(thePath, name);
				// The app's own library path and /dev are never counted.
				if (childPath.Equals(UserLibrary.GetArqUserLibraryPath()))
				{
					log.Info("skipping " + childPath);
				}
				else if (childPath.Equals("/dev"))
				{
					log.Info("skipping " + childPath);
				}
				else if (bucket.GetStateForPath(childPath, false) != BackupState.Folder.State.Deny)
				{
					// The outer test decides whether the directory is marked; the inner one
					// decides whether bytes are counted. With data matching and version 18 the
					// ctime is never looked at. With data matching, version 17 and a different
					// ctime, the directory is marked and the file size is added.
					if (childNode == null || !childNode.DataMatchesFileInfo(file) || childNode.TreeVersion != 18)
					{
						changedDirsFile.AddChangedDir(thePath);

						if (childNode == null || !childNode.DataMatchesFileInfo(file) || !childNode.CtimeMatchesFileInfo(file))
						{
							ulong fileSize = 0;
							try
							{
								fileSize = (ulong)file.Length;
								// Bytes are counted before the path goes to the to-do logs; a
								// delegate failure here ends the walk.
								if (!AddUploadBytes(fileSize, ref error))
								{
									ret = false;
									break;
								}

								// Append to ToDo file.
								if (!bucketToDoFileWriter.AppendPath(childPath, fileSize, ref error))
								{
									log.Error("error writing to bucket todo log: " + error);
									// not fatal
								}
								// The same path and size go to both the bucket and main logs; a
								// write failure is only logged.
								if (!mainToDoFileWriter.AppendPath(childPath, fileSize, ref error))
								{
									log.Error("error writing to main todo log: " + error);
									// not fatal
								}
							}
							catch (System.IO.FileNotFoundException fnfe)
							{
								// Sometimes a file is either there or not.
								log.Warn(childPath + ": " + fnfe.Message);
							}
						}
					}
				}
			}

			// Unlike GetFiles, an exception here is not caught locally; it reaches CalculateDir's
			// catch and fails the calculation.
			Pri.LongPath.DirectoryInfo[] dirs = dirInfo.GetDirectories();
			foreach (Pri.LongPath.DirectoryInfo childDir in dirs)
			{
				string name = childDir.Name;

				if (!this.PauseIfNecessary(ref error))
				{
					ret = false;
					break;
				}

				Node childNode = null;
				if (theTree != null)
				{
					childNode = theTree.GetChildNodeWithName(name);
				}

				string childPath = Strings.GetStringByAppendingPathComponent(thePath, name);

				BackupState.Folder.State childState = bucket.GetStateForPath(childPath, false);

				if (childState != BackupState.Folder.State.Deny)
				{
					Tree childTree = null;
					if (childNode != null)
					{
						if (childNode.IsTree)
						{
							// Failing to load a child's old tree is fatal, unlike a missing child
							// node, which simply gives a null tree.
							childTree = repo.GetTree(childNode.TreeBlobKey, ref error);
							if (childTree == null)
							{
								ret = false;
								break;
							}
						}
					}

					// If the recursive call adds any changed dirs, the parent is marked as well,
					// so changes propagate up to the root. Example: count 3 before, child adds
					// one, 4 > 3, thePath is added.
					int changedDirsCount = changedDirsFile.ChangedDirsCount;
					if (!CalculateDir(childPath, childTree, ref error))
					{
						ret = false;
						break;
					}

					if (changedDirsFile.ChangedDirsCount > changedDirsCount)
					{
						changedDirsFile.AddChangedDir(thePath);
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// total is raised before the delegate is called, so it includes these bytes even when the
		/// delegate returns false.
		/// </summary>
		private bool AddUploadBytes(UInt64 count, ref FError error)
		{
			total += count;
			return commitCalculatorDelegate.CommitCalculatorAddedUploadBytes(count, ref error);
		}

		/// <summary>
		/// Returns true only when every ACL, xattrs and data blob of this tree and all its
		/// descendants is present. A null tree or any lookup error gives false, which callers treat
		/// as needing a rescan, and such errors are only logged.
		/// </summary>
		private bool GlacierPackBlobsExistForTreeAndPath(Tree theTree, string thePath)
		{
			FError e = null;
			if (theTree == null)
			{
				return false;
			}
			if (theTree.AclBlobKey != null)
			{
				bool ret = false;
				if (!repo.ContainsBlobForBlobKey(ref ret, theTree.AclBlobKey, ref e))
				{
					log.Error("error checking whether repo contains acl blob " + theTree.AclBlobKey + " for tree: " + e);
					return false;
				}
				if (!ret)
				{
					log.Debug("missing acl blob " + theTree.AclBlobKey + " for " + thePath + "; will re-upload");
					return false;
				}
			}
			if (theTree.XattrsBlobKey != null)
			{
				bool ret = false;
				if (!repo.ContainsBlobForBlobKey(ref ret, theTree.XattrsBlobKey, ref e))
				{
					log.Error("error checking whether repo contains xattrs blob " + theTree.XattrsBlobKey + " for tree: " + e);
					return false;
				}
				if (!ret)
				{
					log.Debug("missing xattrs blob " + theTree.XattrsBlobKey + " for " + thePath + "; will re-upload");
					return false;
				}
			}

			bool bRet = true;
			foreach (string name in theTree.ChildNodeNames)
			{
				Node node = theTree.GetChildNodeWithName(name);
				string childPath = Strings.GetStringByAppendingPathComponent(thePath, name);
				if (node.IsTree)
				{
					Tree childTree = repo.GetTree(node.TreeBlobKey, ref e);
					if (childTree == null)
					{
						log.Error("error getting tree " + node.TreeBlobKey + " to check for missing blobs");
						bRet = false;
						break;
					}
					// The first subtree with a missing blob ends the scan; child trees are not
					// passed to the node check below.
					bRet = GlacierPackBlobsExistForTreeAndPath(childTree, childPath);
					if (bRet)
					{
						continue;
					}
					break;
				}

				if (!this.GlacierPackBlobsExistForNodeAndPath(node, childPath))
				{
					bRet = false;
					break;
				}
			}

			return bRet;
		}

		/// <summary>
		/// Node-level counterpart of the tree check: a null node or any absent or unverifiable blob
		/// returns false.
		/// </summary>
		private bool GlacierPackBlobsExistForNodeAndPath(Node theNode, string thePath)
		{
			FError e = null;
			if (theNode == null)
			{
				return false;
			}
			if (theNode.AclBlobKey != null)
			{
				bool ret = false;
				if (!this.repo.ContainsBlobForBlobKey(ref ret, theNode.AclBlobKey, ref e))
				{
					log.Error("error checking whether repo contains acl blob " + theNode.AclBlobKey + " for node: " + e);
					return false;
				}
				if (!ret)
				{
					log.Debug("missing acl blob " + theNode.AclBlobKey + " for " + thePath + "; will re-upload");
					return false;
				}
			}
			if (theNode.XAttrsBlobKey != null)
			{
				bool ret = false;
				if (!this.repo.ContainsBlobForBlobKey(ref ret, theNode.XAttrsBlobKey, ref e))
				{
					log.Error("error checking whether repo contains xattrs blob " + theNode.XAttrsBlobKey + " for node: " + e);
					return false;
				}
				if (!ret)
				{
					log.Debug("missing xattrs blob " + theNode.XAttrsBlobKey + " for " + thePath + "; will re-upload");
					return false;
				}
			}

			// Every data blob must be present; the first missing one ends the check.
			foreach (BlobKey blobKey in theNode.DataBlobKeys)
			{
				bool ret = false;
				if (!this.repo.ContainsBlobForBlobKey(ref ret, blobKey, ref e))
				{
					log.Error("error checking whether repo contains " + blobKey + ": " + e);
					return false;
				}
				if (!ret)
				{
					log.Debug(blobKey + " missing for " + thePath + "; will re-upload");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Used only when resuming: the whole bucket to-do file is read into memory and appended to
		/// the main writer.
		/// </summary>
		private bool CopyToDoFile(ref FError error)
		{
			string ToDoFilePath = ToDoFileWriter.GetPathForBucket(bucket);
			byte[] data = Streams.SlurpFile(ToDoFilePath, ref error);
			if (data == null)
			{
				return false;
			}

			if (!mainToDoFileWriter.AppendData(data, ref error))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Polls the delegate at most once per 2 seconds. While paused, it shows the pause message
		/// once, sleeps 1 second between polls, and restores the estimating message after the
		/// pause. It returns false only when a delegate call fails.
		/// </summary>
		private bool PauseIfNecessary(ref FError error)
		{
			double ti = Dates.TimeIntervalSinceReferenceDate(System.DateTime.UtcNow);

			if (ti - lastPauseCheck >= 2.0f)
			{
				lastPauseCheck = ti;

				bool shownPause = false;
				while (true)
				{
					bool isPaused = false;
					string pauseMessage = null;
					if (!commitCalculatorDelegate.CommitCalculatorPauseRequested(ref isPaused, ref pauseMessage, ref error))
					{
						return false;
					}
					if (!isPaused)
					{
						if (shownPause)
						{
							if (!commitCalculatorDelegate.CommitCalculatorStatusMessageDidChange("Estimating upload size to " + bucket.Target.EndpointDisplayName + " for " + bucket.BucketName, ref error))
							{
								return false;
							}
						}
						break;
					}

					if (!shownPause)
					{
						shownPause = true;
						log.Info("backup calculation paused");
						if (!commitCalculatorDelegate.CommitCalculatorStatusMessageDidChange(pauseMessage, ref error))
						{
							return false;
						}
					}

					System.Threading.Thread.Sleep(1000);
				}
			}

			return true;
		}
	}
}
