/*
 * Builds a backup commit for one bucket. It walks the bucket's local path into a tree of nodes,
 * reusing the previous head's data blob keys where a file still matches and chunk-uploading the
 * rest through the repo. It then stores the trees and a commit and makes that commit the head.
 * Control runs from GenerateCommit through the recursive tree builders to PutRegularFile,
 * PutFileStream and repo.PutData, which calls back into this object as its DataTransferDelegate
 * with byte counts. The namedTrees stack mirrors the directory currently being walked, so
 * CommitNamedTrees can save an incomplete commit part way through. Pause checks and free-space
 * checks are interleaved with the walk.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using System.IO;
using Pri.LongPath;
using DirectoryInfo = Pri.LongPath.DirectoryInfo;
using FileInfo = Pri.LongPath.FileInfo;

namespace Selrinor
{
	public class CommitGenerator : DataTransferDelegate
	{
		/// <summary>
		/// The backup fails with an error when the target reports fewer free bytes than this,
		/// checked before starting and before every intermediate save; the unit is decimal, so
		/// 999,999,999 bytes fails.
		/// </summary>
		private const ulong MINIMUM_FREE_SPACE_ON_TARGET = 1000000000UL; // 1GB
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Repo repo;
		/// <summary>
		/// Together with oldHead, the previous head; both are cleared when its tree cannot be read,
		/// so the backup then continues as if there were no earlier commit.
		/// </summary>
		private BlobKey oldHeadBlobKey;
		private Commit oldHead;
		private Bucket bucket;
		private CommitGeneratorDelegate commitGeneratorDelegate;
		/// <summary>
		/// Failures gathered during the walk; the whole list goes into every commit written,
		/// intermediate ones included.
		/// </summary>
		private List<CommitFailedFile> commitFailedFiles;
		/// <summary>
		/// Stack of the trees from the bucket root down to the directory being populated; every
		/// push has a matching pop, and CommitNamedTrees reads it to save partial progress.
		/// </summary>
		private List<NamedTree> namedTrees;
		/// <summary>
		/// Bytes of the current file reported so far by upload callbacks; PutFileStream compares it
		/// with chunk boundaries to report bytes that were not sent.
		/// </summary>
		private ulong bytesProcessedThisFile;
		private ulong bytesSent;
		/// <summary>
		/// Zeroed before each PutData, so DataTransferDidFail subtracts only the failed request's
		/// bytes.
		/// </summary>
		private ulong bytesSentThisRequest;
		/// <summary>
		/// Seconds since the reference date of the last pause check; it starts at 0, so the first
		/// PauseIfNecessary call always asks the delegate.
		/// </summary>
		private double lastPauseCheck;

		public CommitGenerator(Repo theRepo, BlobKey theHeadBlobKey, Commit theHead, Bucket theBucket, CommitGeneratorDelegate theDelegate)
		{
			repo = theRepo;
			oldHeadBlobKey = theHeadBlobKey;
			oldHead = theHead;
			bucket = theBucket;
			commitGeneratorDelegate = theDelegate;
			
			namedTrees = new List<NamedTree>();
			commitFailedFiles = new List<CommitFailedFile>();
		}

		public string GetErrorDomain() {
			return "CommitGeneratorErrorDomain";
		}
		/// <summary>
		/// Returns null with error set when generation fails, but the status plist under the
		/// in-progress directory is removed either way; a failure to remove it is only logged.
		/// </summary>
		public BlobKey GenerateCommit(ref FError error)
		{
			BlobKey ret = DoGenerateCommit (ref error);
			string inProgressPath = InProgress.InProgressDirForTargetUUIDAndComputerUUID (repo.Bucket.Target.UUID, repo.Bucket.ComputerUUID) + "/" + repo.Bucket.BucketUUID + "/statusV2.plist";
			log.Debug ("commit generation complete; deleting status plist " + inProgressPath);
			if (WinFileManager.Instance.ItemExistsAtPath (inProgressPath)) {
				FError myerr = null;
				if (!WinFileManager.Instance.RemoveItemAtPath (inProgressPath, ref myerr)) {
					log.Error ("error deleting " + inProgressPath + ": " + myerr);
				}
			}

			return ret;
		}
		/// <summary>
		/// Upload callback from repo.PutData: all three counters grow by the same count, and the
		/// delegate's verdict on the progress is handed back to the transfer.
		/// </summary>
		public bool DataTransferDidUploadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error) 
		{
			bytesSentThisRequest += theCount;
			bytesSent += theCount;
			bytesProcessedThisFile += theCount;
			
			return commitGeneratorDelegate.CommitGeneratorAddedProgress(theCount, false, ref theHTTPThrottle, ref error);
		}
		/// <summary>
		/// Downloads are not counted toward progress and never stop the transfer.
		/// </summary>
		public bool DataTransferDidDownloadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error) 
		{
			return true;
		}
		public void DataTransferDidFail()
		{
			bytesSent -= bytesSentThisRequest;
		}

		/// <summary>
		/// Order: free space, status message, old tree, path type, new tree, progress update, final
		/// commit; any step returning false or null ends generation with error set by that step.
		/// </summary>
		private BlobKey DoGenerateCommit(ref FError error)
		{
			// Check if we have enough free space.
			if (!CheckFreeSpace(ref error)) {
				return null;
			}
			
			// Update display.
			if (!commitGeneratorDelegate.CommitGeneratorStatusMessageDidChange("Backing up " + bucket.BucketName + " to " + bucket.Target.EndpointDisplayName, ref error)) {
				return null;
			}

			// Generate a new Tree and tree BlobKey
			log.Debug("generating tree BlobKey for " + bucket);

			// A missing or unreadable old tree is not fatal: with no old nodes to compare, every
			// file goes through PutRegularFile, and the parent search in CommitNamedTrees starts
			// from null.
			Tree oldTree = null;
			if (oldHead != null) {
				FError myerr = null;
				oldTree = repo.GetTree(oldHead.TreeBlobKey, ref myerr);
				if (oldTree == null) {
					log.Error ("error reading old tree " + oldHead.TreeBlobKey + ": " + myerr.Description);
					oldHeadBlobKey = null;
					oldHead = null;
				}
			}
			
			string windowsPath = Strings.GetWindowsPath(bucket.LocalPath, ref error);
			if (windowsPath == null) {
				return null;
			}
			
			// The bucket path can be a folder or a single file, and this decides the shape of the
			// tree built below.
			bool isDir = false;
			try {
				FileAttributes attrs = Pri.LongPath.File.GetAttributes(windowsPath);
				isDir = (attrs & FileAttributes.Directory) == FileAttributes.Directory;	
			} catch (Exception e) {
				log.Error ("error getting attributes of " + windowsPath + ": " + e.Message);
				error = new FError (GetErrorDomain (), -1, e.Message);
				return null;
			}
			
			Tree newTree = null;
			if (isDir) {
				newTree = NewTreeForPath (bucket.LocalPath, oldTree, ref error);
			} else {
				newTree = NewSingleFileTreeForPath(bucket.LocalPath, oldTree, ref error);
			}
			if (newTree == null) {
				return null;
			}
			
			// Update display.
			HTTPThrottle throttle = null;
			if (!commitGeneratorDelegate.CommitGeneratorAddedProgress (0, true, ref throttle, ref error)) {
				return null;
			}

			// The root tree is pushed only for the final CommitNamedTrees call and popped
			// afterwards whatever the result; the recursive walk has already popped its own
			// entries, so the stack holds just this one and its key becomes the commit's tree.
			NamedTree nt = new NamedTree (Strings.GetLastPathComponent (bucket.LocalPath), newTree);
			namedTrees.Add (nt);
			
			log.Debug ("committing named trees one last time");
			
			BlobKey ret = CommitNamedTrees (true, ref error);
			
			namedTrees.RemoveAt(namedTrees.Count - 1);
			
			log.Debug ("returning commit key " + ret);
			
			return ret;
		}

		/// <summary>
		/// A single-file bucket is stored as a tree whose only child is named "."; the old child of
		/// that name is the reuse candidate.
		/// </summary>
		private Tree NewSingleFileTreeForPath(string thePath, Tree theOldTree, ref FError error)
		{
			Node oldNode = null;
			if (theOldTree != null) {
				oldNode = theOldTree.GetChildNodeWithName(".");
			}
			
			Node newNode = GetNewNodeForOldNode(oldNode, thePath, ref error);
			if (newNode == null) {
				return null;
			}
			
			// GetNewNodeForOldNode checks the path's attributes again, so this still works if the
			// path has turned into a folder since DoGenerateCommit looked.
			MutableTree ret = new MutableTree();
			ret.SetChildNode(".", newNode);
			return ret;
		}

		/// <summary>
		/// Converts the path and opens a DirectoryInfo; an exception from the constructor becomes
		/// an FError with code -1.
		/// </summary>
		private Tree NewTreeForPath(string theDirectory, Tree theOldTree, ref FError error) {
			string windowsPath = Strings.GetWindowsPath (theDirectory, ref error);
			if (windowsPath == null) {
				return null;
			}
			
			DirectoryInfo dirInfo = null;
			try {
				dirInfo = new DirectoryInfo (windowsPath);
			} catch (Exception e) {
				error = new FError (GetErrorDomain (), -1, "Failed to get directory info for " + windowsPath + ": " + e.Message);
				return null;
			}
			
			return NewTreeForPath (theDirectory, theOldTree, dirInfo, ref error);
		}
		/// <summary>
		/// The new tree is given the old tree's children by name, so a child whose new node fails
		/// (not an abort) keeps whatever entry the tree already holds for that name.
		/// </summary>
		private Tree NewTreeForPath(string theDirectory, Tree theOldTree, DirectoryInfo dirInfo, ref FError error) {
			Dictionary<string, Node> oldNodeDict = new Dictionary<string, Node>();
			if (theOldTree != null) {
				foreach (string nodeName in theOldTree.ChildNodeNames) {
					// Dictionary.Add throws ArgumentException if the old tree lists the same name
					// twice.
					oldNodeDict.Add (nodeName, theOldTree.GetChildNodeWithName (nodeName));
				}
			}
			MutableTree ret = new MutableTree(dirInfo, oldNodeDict);
			if (!PopulateMutableTree (ret, theDirectory, dirInfo, theOldTree, ref error)) {
				return null;
			}
			return ret;
		}

		/// <summary>
		/// EnteredPath and LeftPath bracket the whole subtree, recursion included, so the bucket
		/// sees nested enter/leave pairs; LeftPath runs whether population returns true or false.
		/// </summary>
		private bool PopulateMutableTree(MutableTree theMutableTree, string theDirectory, DirectoryInfo theDirInfo, Tree theOldTree, ref FError error)
		{
			bucket.EnteredPath (theDirectory);
			bool ret = DoPopulateMutableTree (theMutableTree, theDirectory, theDirInfo, theOldTree, ref error);
			bucket.LeftPath (theDirectory);
			return ret;
		}
		/// <summary>
		/// Both listings are attempted before deciding, and either failing sends control to the
		/// reparse-point check.
		/// </summary>
		private bool DoPopulateMutableTree(MutableTree theMutableTree, string theDirectory, DirectoryInfo theDirInfo, Tree theOldTree, ref FError error)
		{
			// blow off symlinks
			
			FileInfo[] files = null;
			DirectoryInfo[] dirs = null;
			bool ret = true;
			try {
				dirs = theDirInfo.GetDirectories();
			} catch (Exception e) {
				log.Error ("exception getting directory list for " + theDirectory + ": " + e);
				error = new FError (GetErrorDomain (), -1, e.Message);
				ret = false;
			}
			try {
				files = theDirInfo.GetFiles();
			} catch (Exception e) {
				log.Error ("exception getting file list for " + theDirectory + ": " + e);
				error = new FError (GetErrorDomain (), -1, e.Message);
				ret = false;
			}

			// When a listing fails and the directory is a reparse point, it is kept as an empty
			// tree and success is returned; otherwise the listing error is returned.
			if (!ret) {
				// This may be a (broken) symlink.
				try {
					if ((theDirInfo.Attributes & FileAttributes.ReparsePoint) != 0) {
						log.Warn ("skipping ReparsePoint " + theDirectory);
						theMutableTree.ClearChildNodes ();
						return true;
					} else {
						return false;
					}
				} catch (Exception e) {
					log.Error ("exception getting attributes for " + theDirectory + ": " + e);
					error = new FError (GetErrorDomain (), -1, e.Message);
					return false;
				}
			} else {
				// Names actually on disk now, used to drop children carried over from the old
				// tree.
				HashSet<string> realBaseNames = new HashSet<string> ();
				foreach (FileInfo fileInfo in files) {
					realBaseNames.Add (fileInfo.Name);
				}
				foreach (DirectoryInfo subDir in dirs) {
					realBaseNames.Add (subDir.Name);
				}
				
				// Prune ghost nodes.
				foreach (string nodeName in theMutableTree.ChildNodeNames) {
					string childPath = Strings.GetStringByAppendingPathComponent (theDirectory, nodeName);
					if (!realBaseNames.Contains (nodeName)) {
						// It's a ghost. The file was deleted since the last commit.
						log.Debug (childPath + " from previous backup does not exist; dropping");
						theMutableTree.RemoveChildForNodeName (nodeName);
					} else if (bucket.GetStateForPath(childPath, false) == Bucket.State.EXCLUDED) {
						log.Debug (childPath + " from previous backup is now excluded; dropping");
						theMutableTree.RemoveChildForNodeName (nodeName);
					}
				}

				// Pushed before any child is processed so an intermediate save can place this
				// partial tree at its position in the path.
				NamedTree nt = new NamedTree(Strings.GetLastPathComponent(theDirectory), theMutableTree);
				namedTrees.Add (nt);
				
				// Files are handled before subdirectories; each iteration may block in
				// PauseIfNecessary while a pause is in effect.
				foreach (FileInfo fileInfo in files) {
					
					if (!PauseIfNecessary (ref error)) {
						ret = false;
						break;
					}
					
					string childBaseName = fileInfo.Name;
					string childPath = Strings.GetStringByAppendingPathComponent(theDirectory, childBaseName);

					// These two paths are skipped silently: no failure is recorded, and continue
					// also skips the save check for this entry.
					if (childPath.Equals (UserLibrary.GetArqUserLibraryPath ())) {
						log.Info ("skipping " + childPath);
						continue; // Skip Arq's user library.
					}
					if (childPath.Equals("/dev")) {
						log.Info ("skipping " + childPath);
						continue;
					}

					// Only an abort request stops the loop and is copied to error; any other
					// failure is recorded in commitFailedFiles and the walk goes on.
					if (bucket.GetStateForPath(childPath, false) != Bucket.State.EXCLUDED) {
						
						FError myerr = null;
						Node oldNode = (theOldTree == null) ? null : theOldTree.GetChildNodeWithName(childBaseName);
						Node newNode = NewFileNodeForOldNode(oldNode, childPath, fileInfo, ref myerr);
						if (newNode == null) {
							if (myerr.Code == FError.ERROR_ABORT_REQUESTED) {
								// Backup aborted by user.
								error = myerr;
								ret = false;
								break;
							} else {
								FError ignore = null;
								string windowsPath = Strings.GetWindowsPath (childPath, ref ignore);
								// The failure is recorded under the Windows form of the path when
								// conversion works, otherwise under the original path.
								CommitFailedFile failedFile = new CommitFailedFile (windowsPath != null ? windowsPath : childPath, myerr.Description);
								commitFailedFiles.Add (failedFile);
							}
						} else {
							theMutableTree.SetChildNode(childBaseName, newNode);
						}
					}
					
					// The delegate decides when to save; a save checks free space and then writes
					// an incomplete commit of the stack as it stands, and either failing ends this
					// directory with false.
					if (commitGeneratorDelegate.CommitGeneratorShouldSaveTrees ()) {
						if (!CheckFreeSpace(ref error)) {
							ret = false;
							break;
						}
						if (CommitNamedTrees (false, ref error) == null) {
							ret = false;
							break;
						}
					}
				}
				
				// Same pattern as the file loop, but each child recurses through
				// NewDirectoryNodeForOldNode, which pushes and pops its own stack entry.
				foreach (DirectoryInfo subDir in dirs) {
					
					if (!PauseIfNecessary (ref error)) {
						ret = false;
						break;
					}
					
					string childBaseName = subDir.Name;
					string childPath = Strings.GetStringByAppendingPathComponent(theDirectory, childBaseName);

					if (childPath.Equals (UserLibrary.GetArqUserLibraryPath ())) {
						log.Info ("skipping " + childPath);
						continue; // Skip Arq's user library.
					}
					if (childPath.Equals("/dev")) {
						log.Info ("skipping " + childPath);
						continue;
					}

					if (bucket.GetStateForPath(childPath, false) != Bucket.State.EXCLUDED) {
					
						FError myerr = null;
						Node oldNode = (theOldTree == null) ? null : theOldTree.GetChildNodeWithName(childBaseName);
						Node newNode = NewDirectoryNodeForOldNode(oldNode, childPath, subDir, ref myerr);
						if (newNode == null) {
							if (myerr.Code == FError.ERROR_ABORT_REQUESTED) {
								// Backup aborted.
								error = myerr;
								ret = false;
								break;
							} else {
								FError ignore = null;
								string windowsPath = Strings.GetWindowsPath (childPath, ref ignore);
								CommitFailedFile failedFile = new CommitFailedFile (windowsPath != null ? windowsPath : childPath, myerr.Description);
								commitFailedFiles.Add (failedFile);
							}
						} else {
							theMutableTree.SetChildNode(childBaseName, newNode);
						}
					}
					
					if (commitGeneratorDelegate.CommitGeneratorShouldSaveTrees ()) {
						if (!CheckFreeSpace(ref error)) {
							ret = false;
							break;
						}
						if (CommitNamedTrees (false, ref error) == null) {
							ret = false;
							break;
						}
					}
				}
				// Pops even after a break, keeping the stack balanced with the push above.
				namedTrees.RemoveAt(namedTrees.Count - 1);
				return ret;
			}
		}

		/// <summary>
		/// An unreadable old subtree is logged and treated as absent, so the subdirectory is
		/// rebuilt with no reuse; the new subtree is stored with PutTree and the returned node
		/// carries its key and aggregate size.
		/// </summary>
		private Node NewDirectoryNodeForOldNode(Node theOldNode, string thePath, DirectoryInfo dirInfo, ref FError error)
		{
			Node ret = null;
			Tree oldTree = null;
			
			if (theOldNode != null && theOldNode.IsTree) {
				FError myerr = null;
				oldTree = repo.GetTree(theOldNode.TreeBlobKey, ref myerr);
				if (oldTree == null) {
					log.Error ("error reading old tree " + theOldNode.TreeBlobKey + ": " + myerr);
				}
			}
			
			BlobKey treeBlobKey = null;
			ulong aggregateUncompressedDataSize = 0;
			
			Tree newTree = NewTreeForPath(thePath, oldTree, dirInfo, ref error);
			if (newTree == null) {
				log.Debug ("NewTreeForPath failed for " + thePath + ": " + error);
				return null;
			}
			
			treeBlobKey = repo.PutTree (newTree, ref error);
			if (treeBlobKey == null) {
				return null;
			}
			aggregateUncompressedDataSize = newTree.AggregateUncompressedDataSize;
			
			ret = new MutableNode (treeBlobKey, false, aggregateUncompressedDataSize);
			
			return ret;
		}

		/// <summary>
		/// Data is reused only when the old node matches the file info and every old data blob key
		/// is still in the repo; otherwise the whole file is uploaded.
		/// </summary>
		private Node NewFileNodeForOldNode(Node theOldNode, string thePath, FileInfo fileInfo, ref FError error)
		{
			Node ret = null;
			List<BlobKey> dataBlobKeys = null;
			ulong uncompressedDataSize = 0;
			try {
				// The current length is used unless the old data is reused, in which case the old
				// node's recorded size replaces it.
				uncompressedDataSize = (ulong)fileInfo.Length;
			} catch (Exception e) {
				error = new FError (GetErrorDomain (), -1, "error getting file info for " + thePath + ": " + e.Message);
				return null;
			}
			
			if (theOldNode != null && theOldNode.DataMatchesFileInfo(fileInfo)) {
				log.Debug ("last modified date matches backup record for " + thePath);
				bool ok = false;
				if (theOldNode != null) {
					// ok starts false and is only set by the repo lookups, so a matching old node
					// with no data blob keys still leads to a re-upload; with keys k1 and k2 where
					// k2 is missing, the loop stops at k2 and the file is uploaded again.
					foreach (BlobKey one in theOldNode.DataBlobKeys) {
						if (!repo.ContainsBlobForBlobKey(ref ok, one, ref error)) {
							return null;
						}
						if (!ok) {
							log.Warn (one + " from oldNode for " + thePath + " is missing! re-uploading " + thePath);
							break;
						}
					}
					if (ok) {
						dataBlobKeys = theOldNode.DataBlobKeys;
						uncompressedDataSize = theOldNode.UncompressedDataSize;
					}
				}
			} else {
				log.Debug ("last modified date doesn't match backup record for " + thePath);
			}
			
			if (dataBlobKeys == null) {
				// Reached only when dataBlobKeys is null, so PutRegularFile is always given null
				// existing keys here.
				dataBlobKeys = PutRegularFile(thePath, fileInfo, dataBlobKeys, ref error);
				if (dataBlobKeys == null) {
					return null;
				}
			}
			ret = new MutableNode(dataBlobKeys, uncompressedDataSize, fileInfo);
			return ret;
		}
		
		/// <summary>
		/// Each pass may wait out a pause, opens a new stream and uploads from the first byte;
		/// success ends the loop, error -14 (the pause error from PutFileStream) starts another
		/// pass, and any other error is copied to error. If PauseIfNecessary fails, the loop ends
		/// with null and its error.
		/// </summary>
		private List<BlobKey> PutRegularFile(string thePath, FileInfo info, List<BlobKey> existingBlobKeys, ref FError error)
		{
			log.Debug ("putting " + thePath + " (" + info.Length + " bytes) in repo");
			List<BlobKey> ret = null;
			while (true) {
				if (!PauseIfNecessary (ref error)) {
					break;
				}
				FError myerr = null;
				// An open failure writes straight to error and returns null without retrying.
				FileStream stream = WinFileManager.Instance.CreateFileInputStream(thePath, ref error);
				if (stream == null) {
					return null;
				}
				using (stream) {
					using (stream) {
						ret = PutFileStream (thePath, stream, (ulong)info.Length, true, existingBlobKeys, ref myerr);
					}
					if (ret != null) {
						break;
					}
					// PutFileStream returns null if pause is requested. Otherwise there was an error.
					// If it's not because of a pause, break.
					if (!myerr.IsErrorWithDomainAndCode (GetErrorDomain (), -14)) {
						error = myerr;
						break;
					}
				}
				// If pause is requested, wait and re-upload (possibly from where we left off).
				log.Debug ("PutRegularFile(" + thePath + "): pause was requested");
			}
			return ret;
		}

		/// <summary>
		/// Splits the stream into chunks with SynchronousChunker and stores each one through
		/// PutData, asking the delegate about a pause before every chunk; the returned keys follow
		/// chunk order, and any failure makes the result null.
		/// </summary>
		private List<BlobKey> PutFileStream(string filename, FileStream stream, ulong length, bool compress, List<BlobKey> existingBlobKeys, ref FError error)
		{
			List<BlobKey> ret = new List<BlobKey>();
			ulong processedBytes = 0;
			ulong skippedBytes = 0;
			
			bytesProcessedThisFile = 0;

			Chunker chunker = new SynchronousChunker(stream, length, compress);
			while (true) {
				
				bool pauseRequested = false;
				string pauseExplanation = null;
				if (!commitGeneratorDelegate.CommitGeneratorPauseRequested(ref pauseRequested, ref pauseExplanation, ref error)) {
					ret = null;
					break;
				}
				if (pauseRequested) {
					log.Debug ("pause requested; aborting upload");
					// PutRegularFile watches for this domain and code -14 to reopen the file and
					// upload it again.
					error = new FError (GetErrorDomain (), -14, "pause requested");
					ret = null;
					break;
				}
				
				if (!chunker.HasMoreChunks()) {
					break;
				}
				Chunk nextChunk = chunker.GetNextChunk(ref error);
				if (nextChunk == null) {
					ret = null;
					break;
				}
				ulong chunkLength = nextChunk.UncompressedLength;
				log.Debug("found chunk " + ret.Count + " (" + chunkLength + " bytes) for " + filename);
				bool isCompressed = compress;
				BlobKey result = PutData(nextChunk.Data, isCompressed, existingBlobKeys, ref error);
				
				if (result == null) {
					ret = null;
					break;
				}
				ret.Add(result);
				
				// Bytes of the chunk that the upload callbacks did not report are sent to the
				// delegate as progress and counted as skipped: for a 1000-byte chunk with 200
				// bytes reported, 800 is added.
				if (bytesProcessedThisFile < processedBytes + chunkLength) {
					ulong diff = (processedBytes + chunkLength) - bytesProcessedThisFile;

					HTTPThrottle unusedThrottle = null;
					if (!commitGeneratorDelegate.CommitGeneratorAddedProgress (diff, false, ref unusedThrottle, ref error)) {
						ret = null;
						break;
					}
					skippedBytes += diff;
				}
				processedBytes += chunkLength;
				// Resetting to the chunk boundary drops any overshoot: callbacks totalling 1100
				// for a 1000-byte chunk add no extra progress, and the next chunk is measured from
				// 1000.
				bytesProcessedThisFile = processedBytes;
			}
			
			// Logged only for a successful upload with new keys; for example, 800 bytes skipped of
			// 4000 gives "20.0%".
			if (ret != null && skippedBytes > 0 && existingBlobKeys == null) {
				// We skipped some data. This is normal when we're resuming a backup.
				double pct = 100.0 * (double)skippedBytes / (double)length;
				log.Debug ("skipped uploading " + skippedBytes + " of " + length + " bytes (" + pct.ToString("F1") + "%)");
			}
			
			return ret;
		}
		
		/// <summary>
		/// Passing this object lets the repo report bytes through DataTransferDidUploadBytes and
		/// failures through DataTransferDidFail.
		/// </summary>
		private BlobKey PutData(byte[] theData, bool isCompressed, List<BlobKey> theExistingBlobKeys, ref FError error)
		{
			bytesSentThisRequest = 0;
			return repo.PutData(theData, isCompressed, this, theExistingBlobKeys, ref error);
		}
		
		/// <summary>
		/// Saves the stack from the innermost tree outward. For the stack [root, "Work", "Drafts"],
		/// Drafts is saved as K1; a new tree built from Work gets child "Drafts" pointing to K1 and
		/// is saved as K2; a new tree built from root gets "Work" pointing to K2 and is saved as
		/// K3, which becomes the commit's tree. The trees still being filled are not changed.
		/// </summary>
		private BlobKey CommitNamedTrees(bool isComplete, ref FError error)
		{
			log.Debug ("CommitNamedTrees: committing trees");
			
			string nameInTree = null;
			BlobKey treeBlobKey = null;
			if (namedTrees.Count == 0) {
				throw new Exception("must be at least 1 named tree");
			}
			
			List<NamedTree> unsavedNamedTrees = new List<NamedTree> (namedTrees);
			
			// Works on a copy of the list, so the stack used by the walk keeps its entries.
			while (unsavedNamedTrees.Count > 0) {
				NamedTree nt = unsavedNamedTrees [unsavedNamedTrees.Count - 1];
				unsavedNamedTrees.RemoveAt (unsavedNamedTrees.Count - 1);
				
				MutableTree tree = new MutableTree (nt.Tree);
				if (nameInTree != null) {
					Node newNode = new MutableNode(treeBlobKey, false, tree.AggregateUncompressedDataSize);
					tree.SetChildNode (nameInTree, newNode);
				}
				
				nameInTree = nt.Name;
				treeBlobKey = repo.PutTree(tree, ref error);
				if (treeBlobKey == null) {
					return null;
				}
				log.Debug ("CommitNamedTrees: saved tree " + unsavedNamedTrees.Count + ": " + treeBlobKey);
			}
			
			log.Debug ("CommitNamedTrees: oldHeadBlobKey = " + oldHeadBlobKey);
			
			BlobKey ret = null;
			
			// If the old head is complete and its tree is the same as the current tree,
			// then just keep the current head.
			if (oldHeadBlobKey != null && oldHead != null && oldHead.IsComplete && oldHead.TreeBlobKey.Equals(treeBlobKey)) {
				log.Debug ("CommitNamedTrees: replace incomplete head " + oldHeadBlobKey + " with " + ret);
				ret = oldHeadBlobKey;
				if (!repo.SetHeadBlobKey(ret, false, ref error)) {
					return null;
				}
				log.Debug("CommitNamedTrees: tree didn't change; just set head blob key to " + ret);
				
			} else {
			
				// Only the final call from DoGenerateCommit passes true; saves during the walk
				// write incomplete commits.
				if (isComplete) {
					// Update the UI.
					log.Info ("CommitNamedTrees: finishing backup of " + bucket.BucketName);
					if (!commitGeneratorDelegate.CommitGeneratorStatusMessageDidChange("Finishing backup of " + bucket.BucketName, ref error)) {
						return null;
					}
				}
				
				log.Debug ("CommitNamedTrees: looking for last complete Commit");
				// The parent is the nearest complete commit: for head I2 (incomplete) with parent
				// I1 (incomplete) and then C0 (complete), the parent is C0; with none complete it
				// is null, and a commit that cannot be loaded ends the call.
				BlobKey lastCompleteCommitBlobKey = oldHeadBlobKey;
				Commit lastCompleteCommit;
				while (lastCompleteCommitBlobKey != null) {
					log.Debug ("CommitNamedTrees: loading Commit " + lastCompleteCommitBlobKey);
					lastCompleteCommit = repo.GetCommit(lastCompleteCommitBlobKey, ref error);
					if (lastCompleteCommit == null) {
						log.Error ("failed to get " + lastCompleteCommitBlobKey + ": " + error);
						return null;
					}
					if (lastCompleteCommit.IsComplete) {
						break;
					}
					lastCompleteCommitBlobKey = lastCompleteCommit.ParentCommitBlobKey;
				}
				
				log.Debug ("CommitNamedTrees: last complete commit: " + lastCompleteCommitBlobKey);

				string escapedLocalPath = Uri.EscapeDataString(bucket.LocalPath);
				escapedLocalPath = escapedLocalPath.Replace ("%2f", "/");
				escapedLocalPath = escapedLocalPath.Replace ("%2F", "/");
				string url = "file://" + Uri.EscapeDataString(Computer.GetName()) + escapedLocalPath;
				
				string message = isComplete ? "complete Commit" : "incomplete Commit (in progress)";
				Commit commit = new Commit(Environment.UserName, 
				                           message, 
				                           lastCompleteCommitBlobKey, 
				                           treeBlobKey, 
				                           url, 
				                           DateTime.UtcNow, 
				                           commitFailedFiles, 
				                           false, 
				                           isComplete, 
				                           bucket.ToXMLData());
				
				ret = repo.PutCommit(commit, ref error);
				if (ret == null) {
					log.Error ("putCommit failed: " + error);
					return null;
				}
				
				// The head always moves to the new commit, so an interrupted backup leaves its
				// latest incomplete commit as the head.
				if (!repo.SetHeadBlobKey(ret, false, ref error)) {
					log.Error ("commitNamedTrees: setHeadBlobKey failed");
					return null;
				}
				log.Debug("CommitNamedTrees: just set head blob key to " + ret);
			}
			return ret;
		}

		/// <summary>
		/// Used for the single-file bucket: directories are rebuilt through NewTreeForPath and
		/// stored with PutTree, and files reuse old keys under the same rule as
		/// NewFileNodeForOldNode; any exception becomes an FError with code -1.
		/// </summary>
		private Node GetNewNodeForOldNode(Node oldNode, string path, ref FError error) {
			Node ret = null;
			
			log.Debug ("newNodeForOldNode: " + oldNode + " path:" + path);
			
			string windowsPath = Strings.GetWindowsPath(path, ref error);
			if (windowsPath == null) {
				return null;
			}
			try {
				FileAttributes attrs = Pri.LongPath.File.GetAttributes(windowsPath);
				if ((attrs & FileAttributes.Directory) == FileAttributes.Directory) {
					Tree oldTree = null;
					if (oldNode != null && oldNode.IsTree) {
						FError myerr = null;
						oldTree = repo.GetTree(oldNode.TreeBlobKey, ref myerr);
						if (oldTree == null) {
							log.Error ("error reading old tree " + oldNode.TreeBlobKey + ": " + myerr);
						}
					}
					
					BlobKey treeBlobKey = null;
					ulong aggregateUncompressedDataSize = 0;
					
					Tree newTree = NewTreeForPath (path, oldTree, ref error);
					if (newTree == null) {
						log.Error ("newTreeForPathAndOldTree failed: " + error);
						return null;
					}

					treeBlobKey = repo.PutTree (newTree, ref error);
					if (treeBlobKey == null) {
						log.Error ("putTree failed: " + error);
						return null;
					}
					aggregateUncompressedDataSize = newTree.AggregateUncompressedDataSize;

					ret = new MutableNode (treeBlobKey, false, aggregateUncompressedDataSize);
				} else {
					List<BlobKey> dataBlobKeys = null;
					FileInfo fileInfo = new FileInfo(windowsPath);
					ulong uncompressedDataSize = (ulong)fileInfo.Length;
					if (oldNode != null && oldNode.DataMatchesFileInfo(fileInfo)) {
						bool ok = false;
						// For the S3 storage type, matching old keys are taken without asking the
						// repo, so missing blobs are not detected on this path.
						if (bucket.BucketStorageType == Bucket.StorageType.S3) {
							// A "folder" may have an Arq backup set in it. In that case we 
							// don't expect to see TreeBlobKeys/BlobKeys from the old backup.
							// Just assume it's ok.
							ok = true;
						} else {
							foreach (BlobKey one in oldNode.DataBlobKeys) {
								if (!repo.ContainsBlobForBlobKey(ref ok, one, ref error)) {
									return null;
								}
								if (!ok) {
									log.Warn (one + " from oldNode for " + path + " is missing! re-uploading " + path);
									break;
								}
							}
						}
						if (ok && oldNode != null) {
							dataBlobKeys = oldNode.DataBlobKeys;
						}
					}
					
					if (dataBlobKeys == null) {
						dataBlobKeys = PutRegularFile(path, fileInfo, dataBlobKeys, ref error);
						if (dataBlobKeys == null) {
							return null;
						}
					}
					// The node's size here is always the file's current length, even when old keys
					// are reused.
					ret = new MutableNode (dataBlobKeys, uncompressedDataSize, fileInfo);
				}
			} catch (Exception e) {
				error = new FError (GetErrorDomain (), -1, e.Message);
				return null;
			}
			return ret;
		}

		/// <summary>
		/// Asks the delegate at most once every 2 seconds (calls at 10.0 and 11.5 check once, 12.1
		/// checks again); while paused it polls every 1000 ms, shows the explanation once and
		/// restores the backup message when the pause ends. It returns false only when a delegate
		/// call fails.
		/// </summary>
		private bool PauseIfNecessary(ref FError error) {
			double now = Dates.TimeIntervalSinceReferenceDate (DateTime.UtcNow);
			bool tooSoon = (now - lastPauseCheck) < 2.0;
			if (!tooSoon) {
				lastPauseCheck = now;
				
				bool logged = false;
				for (;;) {
					bool pauseRequested = false;
					string pauseExplanation = null;
					if (!commitGeneratorDelegate.CommitGeneratorPauseRequested(ref pauseRequested, ref pauseExplanation, ref error)) {
						return false;
					}
					if (!pauseRequested) {
						// Reset status.
						if (logged && !commitGeneratorDelegate.CommitGeneratorStatusMessageDidChange(
							"Backing up " + bucket.BucketName + " to " + bucket.Target.EndpointDisplayName, ref error)) {
							return false;
						}
						break;
					}
					if (!logged) {
						logged = true;
						log.Info ("backup calculation paused");
						if (!commitGeneratorDelegate.CommitGeneratorStatusMessageDidChange(pauseExplanation, ref error)) {
							return false;
						}
					}
					System.Threading.Thread.Sleep(1000);
				}
			}
			return true;
		}
		
		/// <summary>
		/// Opens a new connection on every call; a null byte count means the query failed, and
		/// error keeps whatever FreeBytesAtPath put there.
		/// </summary>
		private bool CheckFreeSpace(ref FError error) {
			TargetConnection conn = TargetConnectionFactory.SharedFactory.NewConnection(bucket.Target);
			ulong? freeBytes = conn.FreeBytesAtPath(bucket.Target.Endpoint.AbsolutePath, repo.TargetConnectionDelegate, ref error);
			if (freeBytes == null) {
				return false;
			}
			if (freeBytes < MINIMUM_FREE_SPACE_ON_TARGET) {
				error = new FError(GetErrorDomain(), -1, "Not enough free space at " + bucket.Target.EndpointDisplayName);
				return false;
			}
			return true;
		}
	}
}
