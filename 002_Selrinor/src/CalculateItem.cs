/*
 * Counts the bytes a restore would fetch for one backup item and records whether the matching
 * local file can be left alone. An item wraps either a Tree or a Node. Calculate on a tree item
 * queues one node item per child. On a directory node item it loads the tree and queues a tree
 * item for the same path, and on a file node item it adds blob sizes from the Restorer. The caller
 * walks NextItems and sums BytesToTransfer and FilesToSkip itself, because each item records only
 * its own.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
	public class CalculateItem {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private string path;
		private Tree tree;
		private Node node;
		private Stat info;
		/// <summary>
		/// Holds at most this item's own path, added when the local file is not older than the
		/// node.
		/// </summary>
		private HashSet<string> filesToSkip = new HashSet<string>();
		private List<CalculateItem> nextItems = new List<CalculateItem>();
		/// <summary>
		/// The sum of this item's xattr and ACL blob sizes, plus its data blob sizes unless the
		/// file is skipped.
		/// </summary>
		private UInt64 bytesToTransfer;

		public CalculateItem(string thePath, Tree theTree) {
			this.path = thePath;
			this.tree = theTree;
		}

		public CalculateItem(string thePath, Node theNode) {
			this.path = thePath;
			this.node = theNode;
		}

		public HashSet<string> FilesToSkip {
			get { return this.filesToSkip; }
		}

		public List<CalculateItem> NextItems {
			get { return this.nextItems; }
		}

		public UInt64 BytesToTransfer {
			get { return this.bytesToTransfer; }
		}

		public bool Calculate(Repo theRepo, Restorer theRestorer, ref FError error) {
			if (this.tree != null) {
				if (!this.AddBlobKeyToBytesToTransfer(this.tree.XattrsBlobKey, theRestorer, ref error)) {
					return false;
				}
				if (!this.AddBlobKeyToBytesToTransfer(this.tree.AclBlobKey, theRestorer, ref error)) {
					return false;
				}
				foreach (string childNodeName in this.tree.ChildNodeNames) {
					Node childNode = this.tree.GetChildNodeWithName(childNodeName);
					string childPath = Strings.GetStringByAppendingPathComponent(this.path, childNodeName);
					this.nextItems.Add(new CalculateItem(childPath, childNode));
				}
			}
			else {
				// A node item must carry a node; the error uses code -1 in the restorer's domain.
				if (this.node == null) {
					error = new FError(theRestorer.GetErrorDomain(), -1, "node may not be null if tree is null");
					return false;
				}
				if (this.node.IsTree) {
					Tree childTree = theRepo.GetTree(this.node.TreeBlobKey, ref error);
					if (childTree == null) {
						return false;
					}
					this.nextItems.Add(new CalculateItem(this.path, childTree));
				}
				else {
					if (!this.AddBlobKeyToBytesToTransfer(this.node.XAttrsBlobKey, theRestorer, ref error)) {
						return false;
					}
					if (!this.AddBlobKeyToBytesToTransfer(this.node.AclBlobKey, theRestorer, ref error)) {
						return false;
					}

					// File.
					// If file exists, leave it be if modified dates are the same.
					bool statSucceeded = true;
					FError statErr = null;
					// A missing local file (FILE_NOT_FOUND, checked by code only, in any domain)
					// means all data blobs are counted; any other stat error fails Calculate.
					this.info = FileManager.SharedFileManager.GetStat(this.path, ref statErr);
					if (this.info == null) {
						if (statErr.Code != (int)FError.FILE_NOT_FOUND) {
							error = statErr;
							return false;
						}
						statSucceeded = false;
					}
					// Example: node mtime 1000 s plus 500000000 ns gives 1000.5. A local file
					// written at 1000.5 or later is skipped, while one written at 1000.2 has its
					// data counted.
					if (statSucceeded && !this.FileIsOlderThanNode()) {
						this.filesToSkip.Add(this.path);
					}
					else {
						foreach (BlobKey blobKey in this.node.DataBlobKeys) {
							if (!this.AddBlobKeyToBytesToTransfer(blobKey, theRestorer, ref error)) {
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		private bool AddBlobKeyToBytesToTransfer(BlobKey theBlobKey, Restorer theRestorer, ref FError error) {
			// Absent xattr or ACL keys add nothing.
			if (theBlobKey == null) {
				return true;
			}
			FError sizeError = null;
			UInt64 size = 0;
			if (!theRestorer.GetSizeOfBlob(ref size, theBlobKey, ref sizeError)) {
				// A blob the restorer cannot find counts as 0 bytes instead of failing.
				if (sizeError.IsErrorWithDomainAndCode(theRestorer.GetErrorDomain(), (int)FError.FILE_NOT_FOUND)) {
					size = 0;
				}
				else {
					error = sizeError;
					return false;
				}
			}
			this.bytesToTransfer += size;
			return true;
		}

		private bool FileIsOlderThanNode() {
			double nodeTime = this.node.Mtime_sec + (this.node.Mtime_nsec / 1000000000.0);
			return Dates.TimeIntervalSince1970(this.info.LastWriteTimeUtc) < nodeTime;
		}
	}
}
