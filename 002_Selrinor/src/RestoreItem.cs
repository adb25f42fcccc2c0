/*
 * Carries one step of restoring a backed-up tree to disk. Restore performs the step chosen by the
 * constructor, and GetNextItems then returns the steps that follow it. A tree item expands into
 * one item per child (subtree or file) plus a closing ApplyTree item. A file item writes its first
 * data blob, is followed by one RestoreFileData item per further blob, and ends with ApplyNode,
 * which sets timestamps. Restore changes dataBlobKeyIndex and errorOccurred and GetNextItems reads
 * them, so GetNextItems gives the right follow-up only after Restore has run on the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor
{
	public class RestoreItem
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Selects the step that Restore and GetNextItems perform. The public constructors create
		/// only RestoreTree, RestoreNode and RestoreFileData; ApplyNode and ApplyTree come from
		/// GetNextItems through the private constructor.
		/// </summary>
		private enum RestoreAction
		{
			RestoreTree = 1,
			RestoreNode = 2,
			ApplyNode = 3,
			ApplyTree = 4,
			RestoreFileData = 5,
		};

		private string path;
		private Tree tree;
		private Node node;
		private RestoreAction restoreAction;
		/// <summary>
		/// Set when a blob fails with any error other than not-downloadable; GetNextItems then
		/// skips the remaining blobs and goes straight to ApplyNode.
		/// </summary>
		private bool errorOccurred;
		/// <summary>
		/// Index into node.DataBlobKeys of the next blob to write. It starts at 0 for a RestoreNode
		/// item and advances by one per written blob. It is forced to the blob count when a file is
		/// skipped or fails, so no further blob items are produced.
		/// </summary>
		private int dataBlobKeyIndex;

		public RestoreItem(string thePath, Tree theTree)
		{
			this.path = thePath;
			this.tree = theTree;
			this.restoreAction = RestoreAction.RestoreTree;
		}
		public RestoreItem(string thePath, Tree theTree, Node theNode)
		{
			this.path = thePath;
			this.tree = theTree;
			this.node = theNode;
			this.restoreAction = RestoreAction.RestoreNode;
		}
		public RestoreItem(string thePath, Tree theTree, Node theNode, int theDataBlobKeyIndex)
		{
			this.path = thePath;
			this.tree = theTree;
			this.node = theNode;
			this.dataBlobKeyIndex = theDataBlobKeyIndex;
			this.restoreAction = RestoreAction.RestoreFileData;
		}
		private RestoreItem(string thePath, Tree theTree, Node theNode, RestoreAction theRestoreAction)
		{
			this.path = thePath;
			this.tree = theTree;
			this.node = theNode;
			this.restoreAction = theRestoreAction;
		}

		public string Path
		{
			get
			{
				return this.path;
			}
		}

		public string GetErrorDomain()
		{
			return "RestoreItemErrorDomain";
		}

		public bool Restore(Restorer theRestorer, ref FError error)
		{
			bool ret = false;

			switch (restoreAction)
			{
				case RestoreAction.RestoreTree:
					ret = RestoreTree(theRestorer, ref error);
					break;

				case RestoreAction.RestoreNode:
					ret = RestoreNode(theRestorer, ref error);
					break;

				case RestoreAction.ApplyNode:
					ret = ApplyNode(theRestorer, ref error);
					break;

				case RestoreAction.ApplyTree:
					ret = ApplyTree(theRestorer, ref error);
					break;

				case RestoreAction.RestoreFileData:
					ret = RestoreFileData(theRestorer, ref error);
					break;

				default:
					// The enum is private and every value has a case, so this branch matters only
					// if a value is added without a case here.
					error = new FError(GetErrorDomain(), -1, "unknown restore action");
					break;
			}

			return ret;
		}

		public List<RestoreItem> GetNextItems(Repo theRepo, ref FError error)
		{
			List<RestoreItem> ret = null;

			switch (restoreAction)
			{
				case RestoreAction.RestoreTree:
					ret = GetNextItemsForTree(theRepo, ref error);
					break;

				case RestoreAction.RestoreNode:
				case RestoreAction.RestoreFileData:
					// Worked case, a file with 3 blob keys: the RestoreNode item writes blob 0
					// (index 1), so 3 > 1 yields a RestoreFileData item at 1. That item writes
					// blob 1 and the next one starts at 2. After blob 2 the index is 3, 3 > 3
					// fails, and an ApplyNode item ends the chain. A not-downloadable failure
					// leaves the index unchanged, so the same blob is offered again.
					if (!errorOccurred && node.DataBlobKeys.Count > dataBlobKeyIndex)
					{
						RestoreItem nextitem = new Selrinor.RestoreItem(path, tree, node, dataBlobKeyIndex);
						ret = new List<RestoreItem>();
						ret.Add(nextitem);
					}
					else
					{
						ret = new List<RestoreItem>();
						// Also reached when errorOccurred is set or a skipped file moved the index
						// to the count; ApplyNode then returns true if no file is left at the
						// path.
						ret.Add(new RestoreItem(path, tree, node, RestoreAction.ApplyNode));
					}
					break;

				// Apply steps end their chain, so they return an empty list rather than null; null
				// from this method means the tree expansion failed.
				case RestoreAction.ApplyTree:
					ret = new List<RestoreItem>();
					break;

				case RestoreAction.ApplyNode:
					ret = new List<RestoreItem>();
					break;

				default:
					throw new Exception("unknown restore action");
			}

			return ret;
		}
		private List<RestoreItem> GetNextItemsForTree(Repo theRepo, ref FError error)
		{
			List<RestoreItem> ret = new List<RestoreItem>();
			foreach (string childNodeName in tree.ChildNodeNames)
			{
				// Rejects empty, ".", ".." and any name containing '/' or '\\', so each child path
				// is exactly one level below path; a child named "x/y" or ".." stops the whole
				// expansion.
				if (!IsSinglePathComponent(childNodeName))
				{
					error = new FError(GetErrorDomain(), -1, "invalid node name in " + path + ": " + childNodeName);
					// An invalid name or an unreadable subtree discards the items already built
					// and returns null with error set.
					ret = null;
					break;
				}
				Node childNode = tree.GetChildNodeWithName(childNodeName);
				string childPath = Strings.GetStringByAppendingPathComponent(path, childNodeName);

				if (childNode.IsTree)
				{
					Tree childTree = theRepo.GetTree(childNode.TreeBlobKey, ref error);
					if (childTree == null)
					{
						ret = null;
						break;
					}

					RestoreItem nextItem = new Selrinor.RestoreItem(childPath, childTree);
					ret.Add(nextItem);
				}
				else
				{
					RestoreItem nextitem = new Selrinor.RestoreItem(childPath, tree, childNode);
					ret.Add(nextitem);
				}
			}
			if (ret == null)
			{
				return null;
			}

			// Appended after every child item; node is null because ApplyTree reads only the tree.
			RestoreItem applyNextItem = new Selrinor.RestoreItem(path, tree, null, RestoreAction.ApplyTree);
			ret.Add(applyNextItem);
			return ret;
		}
		private static bool IsSinglePathComponent(string theName)
		{
			return !string.IsNullOrEmpty(theName)
				&& theName != "."
				&& theName != ".."
				&& theName.IndexOf('/') < 0
				&& theName.IndexOf('\\') < 0;
		}
		private bool RestoreTree(Restorer theRestorer, ref FError error)
		{
			bool itemExists = false;
			if (FileManager.SharedFileManager.ItemExistsAtPath(path, ref itemExists))
			{
				if (!itemExists)
				{
					if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error))
					{
						return false;
					}
				}
			}
			else
			{
                        if (!FileManager.SharedFileManager.CreateDirectory(path, true, ref error))
				{
					return false;
				}
			}
			return true;
		}
		private bool RestoreNode(Restorer theRestorer, ref FError error)
		{
			// Skipped files stay in place here; CreateFile then only logs the skip.
			if (FileManager.SharedFileManager.ItemExistsAtPath(path) && !theRestorer.ShouldSkipFile(path))
			{
				log.Info("removing " + path + " because it's in the way");
				if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error))
				{
					return false;
				}
			}
			if (!CreateFile(node, theRestorer, ref error))
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Sets the directory's modification and creation times from the tree and leaves a time of
		/// 0 or less alone. A setter that returns false is only logged, so unlike ApplyNode a date
		/// failure does not fail the item; only a path conversion failure or an exception does.
		/// </summary>
		private bool ApplyTree(Restorer theRestorer, ref FError error)
		{
			string windowsPath = Strings.GetWindowsPath(path, ref error);
			if (windowsPath == null)
			{
				return false;
			}

			if (tree.Mtime_sec > 0)
			{
				try
				{
					DateTime mtime = Dates.UtcDateWithTimeIntervalSince1970(tree.Mtime_sec);
					if (!FileManager.SharedFileManager.SetLastWriteTimeUtc(path, mtime, ref error))
					{
						log.Error(error);
					}
				}
				catch (Exception ex)
				{
					error = new FError(GetErrorDomain(), -1, "exception setting modification date on " + windowsPath + ": " + ex.Message);
					return false;
				}
			}

			if (tree.Ctime_sec > 0)
			{
				try
				{
					DateTime ctime = Dates.UtcDateWithTimeIntervalSince1970(tree.Ctime_sec);
					if (!FileManager.SharedFileManager.SetCreationTimeUtc(path, ctime, ref error))
					{
						log.Error(error);
					}
				}
				catch (Exception ex)
				{
					error = new FError(GetErrorDomain(), -1, "exception setting modification date on " + windowsPath + ": " + ex.Message);
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Wraps DoRestoreFileData and decides whether the blob can be retried. When the error code
		/// equals FError.ERROR_NOT_DOWNLOADABLE nothing changes, so GetNextItems offers the same
		/// index again. Any other error moves the index to the blob count and sets errorOccurred,
		/// so only ApplyNode follows.
		/// </summary>
		private bool RestoreFileData(Restorer theRestorer, ref FError error)
		{
			if (!DoRestoreFileData(theRestorer, ref error))
			{
				if (error.Code == FError.ERROR_NOT_DOWNLOADABLE)
				{
					log.Debug("object #" + dataBlobKeyIndex + " not available yet");
				}
				else
				{
					dataBlobKeyIndex = node.DataBlobKeys.Count;
					errorOccurred = true;
					log.Debug("doRestoreFileData failed: " + error);
				}
				return false;
			}

			return true;
		}
		private bool DoRestoreFileData(Restorer theRestorer, ref FError error)
		{
			log.Debug("restoring blob #" + dataBlobKeyIndex + " of " + path);

			BlobKey blobKey = node.DataBlobKeys[dataBlobKeyIndex];

			// Only the starting capacity of the two MemoryStreams, which grow past it. Each whole
			// blob is held in memory, first compressed and then decompressed, before it is
			// written.
			const int initSize = 6000000;
			using (MemoryStream completeDataBlobData = new MemoryStream(initSize))
			{
				if (!theRestorer.GetDataForBlobKey(blobKey, completeDataBlobData, ref error))
				{
					if (error.Code == FError.ERROR_NOT_DOWNLOADABLE)
					{
						// Rewraps the not-downloadable case in this class's domain with code -24
						// and returns before the cleanup below, so data already written for
						// earlier blobs stays on disk.
						error = new FError(GetErrorDomain(), -24, blobKey.SHA1 + " not downloadable");
						return false;
					}

					// Delete incomplete destination file because otherwise we might think we're done the next time we try to restore it.
					if (FileManager.SharedFileManager.ItemExistsAtPath(path))
					{
						FError deleteError = null;
						if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref deleteError))
						{
							log.Error("failed to delete incomplete file " + path + ": " + deleteError);
						}
					}
					return false;
				}

                using (MemoryStream plaintextInput = new MemoryStream(initSize))
                {
                    // Decompresses with the blob's own compression type; on failure the partial
                    // file is removed, as after a download failure.
                    if (!MemoryStreams.UncompressAllBytesIntoBuffer(completeDataBlobData, blobKey.CompressionType, plaintextInput, ref error))
                    {
                        if (FileManager.SharedFileManager.ItemExistsAtPath(path))
                        {
                            FError deleteError = null;
                            if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref deleteError))
                            {
                                log.Error("failed to delete incomplete file " + path + ": " + deleteError);
                            }
                            else
                            {
                                log.Info("deleted incomplete file " + path);
                            }
                        }
                        return false;
                    }

                    bool success = true;
                    // Mode Node.S_IFLNK (120000) marks a symbolic link; its decompressed data is the
                    // UTF-8 link target, not file content.
                    if (node.Mode == Node.S_IFLNK)
                    {
                        try
                        {
                            string linkDestPath = System.Text.Encoding.UTF8.GetString(plaintextInput.ToArray());
                            if (!ReparsePoint.Create(path, linkDestPath, ref error))
                            {
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            error = new FError(GetErrorDomain(), -1, "error creating reparse point " + path + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        // Every blob of the file is written to this same path, in index order.
                        FileStream fileOutputStream = FileManager.SharedFileManager.CreateFileOutputStream(path, true, ref error);
                        if (fileOutputStream == null)
                        {
                            success = false;
                        }
                        else
                        {
                            using (fileOutputStream)
                            {
                                try
                                {
                                    if (!Streams.CopyFromStreamToStream(plaintextInput, 0, plaintextInput.Length, fileOutputStream, ref error))
                                    {
                                        return false;
                                    }

                                    fileOutputStream.Flush();
                                    fileOutputStream.Close();
                                }
                                catch (Exception ex)
                                {
                                    success = false;
                                    error = new FError(GetErrorDomain(), -1, "error writing to " + path + ": " + ex.Message);
                                }
                            }
                        }
                    }

                    if (!success)
                    {
                        // Delete incomplete destination file because otherwise we might think we're done the next time we try to restore it.
                        if (FileManager.SharedFileManager.ItemExistsAtPath(path))
                        {
                            FError deleteError = null;
                            if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref deleteError))
                            {
                                log.Error("failed to delete incomplete file " + path + ": " + deleteError);
                            }
                        }
                        return false;
                    }

                    // Advanced only after a successful write, so the log line shows the 1-based
                    // count of blobs done, for example "appended blob 2 of 3".
                    dataBlobKeyIndex++;
                    log.Debug("appended blob " + dataBlobKeyIndex + " of " + node.DataBlobKeys.Count + " (" + plaintextInput.Length + " bytes) to " + path);

                    if (dataBlobKeyIndex >= node.DataBlobKeys.Count)
                    {
                        // Timestamps are applied as soon as the last blob lands; the ApplyNode
                        // item that GetNextItems then returns sets them again.
                        if (!ApplyNode(theRestorer, ref error))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
        }
        /// <summary>
        /// Sets the file's modification and creation times from the node, skipping values of 0 or
        /// less. A missing file (skipped, never written, or deleted after a failure) counts as
        /// success with nothing to apply. Unlike ApplyTree, any setter failure fails the item.
        /// </summary>
        private bool ApplyNode(Restorer theRestorer, ref FError error)
		{
			bool itemExists = FileManager.SharedFileManager.ItemExistsAtPath(path);
			if (!itemExists)
			{
				log.Debug(path + " was not restored");
				return true;
			}

			string windowsPath = Strings.GetWindowsPath(path, ref error);
			if (windowsPath == null)
			{
				return false;
			}

			if (node.Mtime_sec > 0)
			{
				try
				{
					DateTime mtime = Dates.UtcDateWithTimeIntervalSince1970(node.Mtime_sec);
					if (!FileManager.SharedFileManager.SetLastWriteTimeUtc(path, mtime, ref error))
					{
						return false;
					}
				}
				catch (Exception ex)
				{
					error = new FError(GetErrorDomain(), -1, "exception setting modification date on " + windowsPath + ": " + ex.Message);
					return false;
				}
			}

			if (node.Ctime_sec > 0)
			{
				try
				{
					DateTime ctime = Dates.UtcDateWithTimeIntervalSince1970(node.Ctime_sec);
					if (!FileManager.SharedFileManager.SetCreationTimeUtc(path, ctime, ref error))
					{
						return false;
					}
				}
				catch (Exception ex)
				{
					error = new FError(GetErrorDomain(), -1, "exception setting modification date on " + windowsPath + ": " + ex.Message);
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Prepares the path for one file and writes its first data. Parent directories are made
		/// even when the file is skipped, and an existing item is deleted, with a failed delete
		/// only logged. A non-empty file then gets blob 0, and an empty one is created by
		/// TouchFile.
		/// </summary>
		private bool CreateFile(Node theNode, Restorer theRestorer, ref FError error)
		{
			bool skipRestoringFile = theRestorer.ShouldSkipFile(path);

			// Create directory structure
			if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error))
			{
				return false;
			}

			if (!skipRestoringFile)
			{
				// Delete file (if it exists as such).
				if (FileManager.SharedFileManager.ItemExistsAtPath(path))
				{
					FError removeError = null;
					if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref removeError))
					{
						log.Error("failed to delete existing file " + path + ": " + removeError);
					}
				}

				if (node.UncompressedDataSize > 0)
				{
					if (!RestoreFileData(theRestorer, ref error))
					{
						return false;
					}
				}
				else
				{
					if (!FileManager.SharedFileManager.TouchFile(path, ref error))
					{
						return false;
					}
				}
			}
			else
			{
				log.Info("skipped restoring " + path);
				// Moving the index to the count makes GetNextItems return ApplyNode directly, with
				// no blob items.
				dataBlobKeyIndex = node.DataBlobKeys.Count;
			}

			return true;
		}

		public override string ToString()
		{
			return "RestoreItem(" + path + ")";
		}
	}
}
