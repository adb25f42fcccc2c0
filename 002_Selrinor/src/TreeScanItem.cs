/*
 * Scans one directory, or a single-file root, during a backup and compares it with the tree stored
 * by the previous backup. Process first loads the old tree by its blob key. If that load fails,
 * the error goes to the delegate and the directory is scanned as if it had no earlier record.
 * ProcessDirectory builds a MutableTree seeded from the old tree's nodes and pushes it on the
 * scanner. It then reconciles the tree with the disk listing, queuing a TreeScanItem for each
 * subdirectory and a NodeScanItem for every other entry, with a TreeSaveScanItem for the new tree
 * appended after them.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using Selrinor;

namespace Selrinor
{
	public class TreeScanItem : ScanItem
	{
		private BucketFileScanner	bucketFileScanner;
		private string				path;
		private BlobKey				oldTreeBlobKey;
		private Tree				oldTree;
		/// <summary>
		/// Filled during Process and returned as-is by GetItemsToInsertInFrontOfQueue.
		/// </summary>
		private List<ScanItem>		itemsToPrependToQueue = new List<ScanItem>();
		/// <summary>
		/// Tree of the enclosing directory, handed on to the NodeScanItem or TreeSaveScanItem this
		/// item creates.
		/// </summary>
		private MutableTree			parentMutableTree;
		private bool				singleFileTree;
		private bool				traverseReparsePoint = true;
		
		/// <summary>
		/// A null theOldTreeBlobKey means there is no earlier record, so no child gets an old node
		/// to compare against.
		/// </summary>
		public TreeScanItem(BucketFileScanner theBFS, string thePath, BlobKey theOldTreeBlobKey, MutableTree theParentMutableTree, bool doTraverseReparsePoint) {
			this.bucketFileScanner = theBFS;
			this.path = thePath;
			this.oldTreeBlobKey = theOldTreeBlobKey;
			this.parentMutableTree = theParentMutableTree;
			this.singleFileTree = false;
			this.traverseReparsePoint = doTraverseReparsePoint;
		}
		// single-file contructor:
		public TreeScanItem(BucketFileScanner theBFS, string thePath, BlobKey theOldTreeBlobKey, MutableTree theParentMutableTree, bool doTraverseReparsePoint, bool theIsSingleFileTree) {
			this.bucketFileScanner = theBFS;
			this.path = thePath;
			this.oldTreeBlobKey = theOldTreeBlobKey;
			this.parentMutableTree = theParentMutableTree;
			this.traverseReparsePoint = doTraverseReparsePoint;
			this.singleFileTree = theIsSingleFileTree;
		}
		
		public string GetPath() {
			return this.path;
		}
		
		/// <summary>
		/// Returns false to stop the scan: when SendStatus reports an abort, when the delegate
		/// refuses an old-tree load error, or when the chosen scan fails. A load error with code
		/// -40 or -2, or one from the encryptor's domain, is rewrapped with a message naming the
		/// Windows path before it is passed to FileScannerErrorWasAdded.
		/// </summary>
		public bool Process(FileScannerDelegate theFSD, FilesToRescanDB theFTR, ref FError error) {
			if (!this.bucketFileScanner.SendStatus(false, ref error)) {
				// user wants to abort
				return false;
			}
			if (this.oldTreeBlobKey != null) {
				FError tempErr = null;
				FError tempErr2 = null;
				this.oldTree = this.bucketFileScanner.GetRepo().GetTree(this.oldTreeBlobKey, ref tempErr2);
				if (this.oldTree == null) {
					if (tempErr2.Code == -40 || tempErr2.Domain.Equals(ObjectEncryptor.GetErrorDomain()) || tempErr2.Code == -2) {
						tempErr = tempErr2;
						tempErr2 = new FError(tempErr.Domain, tempErr.Code, "Unable to load previous backup's directory data for " + Strings.GetWindowsPath(this.path, ref tempErr));
					}
					if (!theFSD.FileScannerErrorWasAdded(tempErr2, null, ref tempErr)) {
						return false;
					}
					
					TreeScanItem.log.Error("unable to read Tree " + this.oldTreeBlobKey.SHA1 + ": " + tempErr2.Description);
					
					// re-back-up everything in the tree, by making the oldtree null:
					this.oldTreeBlobKey = null;
				}
			}
			
			bool ret = true;
			if (this.singleFileTree) {
				// this is called for reparse points, because they have a custom bucket rule and can't have sibling files
				ret = this.ProcessSingleFile(ref error);
			} else {
				ret = this.ProcessDirectory(theFSD, ref error);
			}
			return ret;
		}
		public List<ScanItem> GetItemsToInsertInFrontOfQueue() {
			return this.itemsToPrependToQueue;
		}
		
		/// <summary>
		/// A single file is stored in its tree under the child name ".", so its old node is looked
		/// up under that name and reused by the NodeScanItem. This fails only when the file cannot
		/// be stat'ed.
		/// </summary>
		private bool ProcessSingleFile(ref FError error) {
			Node oldNode = null;
			if (this.oldTree != null) {
				oldNode = this.oldTree.GetChildNodeWithName(".");
			}
			
			Stat stat = FileManager.SharedFileManager.GetStat(this.path, ref error);
			if (stat == null) {
				return false;
			}
			
			NodeScanItem nsi = new NodeScanItem(this.bucketFileScanner, this.path, stat, this.parentMutableTree, ".", oldNode, true);
			this.itemsToPrependToQueue.Add(nsi);
			
			return true;
		}
		
		private bool ProcessDirectory(FileScannerDelegate theFSD, ref FError error) {
			TreeScanItem.log.Debug("scanning directory " + path);
			// Free space is checked before any tree is pushed, so a failure here leaves the
			// scanner's tree stack untouched.
			if (!this.bucketFileScanner.CheckFreeSpace(ref error)) {
				return false;
			}
			
			// Seeds the new tree with every node of the old tree, keyed by name, so unchanged
			// entries carry over; old trees below version 21 leave the new tree empty, though
			// children still get their old node at the per-child lookup.
			Dictionary<string, Node> dirNodes = new Dictionary<string, Node>();
			if (this.oldTree != null && this.oldTree.TreeVersion >= 21) {
				foreach (string oldName in this.oldTree.ChildNodeNames) {
					Node node = this.oldTree.GetChildNodeWithName(oldName);
					dirNodes.Add(oldName, node);
				}
			}
			
			Stat directoryStat = FileManager.SharedFileManager.GetStat(this.path, ref error);
			if (directoryStat == null) {
				return false;
			}
			
			// The tree is pushed and made the current directory before its children are processed,
			// and the TreeSaveScanItem is queued even when Process fails, after all child items.
			MutableTree mdt = new MutableTree(directoryStat, dirNodes);
			NamedTree nd = new NamedTree(Strings.GetLastPathComponent(this.path), mdt);		// GetLastPathComponent
			this.bucketFileScanner.PushNamedTree(nd);
			this.bucketFileScanner.SetCurrentDirectory(path);
			bool ret = this.Process(theFSD, mdt, directoryStat, ref error);
			TreeSaveScanItem treeSaveScanItem = new TreeSaveScanItem(this.bucketFileScanner, this.path, mdt, this.parentMutableTree);
			this.itemsToPrependToQueue.Add(treeSaveScanItem);
			
			return ret;			
		}
		
		/// <summary>
		/// Reconciles theMutableTree with the disk in three passes: drop names no longer on disk,
		/// drop names the bucket now excludes, then queue one scan item per remaining disk entry. A
		/// reparse point is emptied and counted as success when traversal is off or its listing
		/// fails; any other listing failure returns false with the error from ListDirectory.
		/// </summary>
		private bool Process(FileScannerDelegate theFSD, MutableTree theMutableTree, Stat theStat, ref FError error) {
			if (theStat.IsReparsePoint && !traverseReparsePoint) {
				log.Info("skipping ReparsePoint " + path);
				theMutableTree.ClearChildNodes();
				// Clears any error left by earlier calls, because skipping counts as success.
				error = null;
				return true;
			}
			List<Stat> children = FileManager.SharedFileManager.ListDirectory(this.path, ref error);
			if (children == null) {
				if (theStat.IsReparsePoint) {
					log.Info("skipping ReparsePoint " + path);
					theMutableTree.ClearChildNodes();
					return true;
				}
				return false;
			}
			
			// Some files may have the same name - seen with AFP
			Dictionary<string, Stat> childNameStatDict = new Dictionary<string, Stat>();
			// The first entry with a given name is kept; later duplicates are logged along with
			// the whole listing and dropped.
			foreach (Stat childStat in children) {
				if (childNameStatDict.ContainsKey(childStat.Name)) {
					log.Warn("multiple entries named '" + childStat.Name + "'");
					log.Debug("stats found at " + this.path + ":");
					foreach (Stat st in children) {
						log.Debug("stat: " + st);
					}
					continue;
				}
				childNameStatDict.Add(childStat.Name, childStat);
			}
			
			
			
			List<string> childStatNames = new List<string>(childNameStatDict.Keys);
			
			// we should remove MutableTree children which no longer exist in the filesystem.
			HashSet<string> mutableTreeChildNames = new HashSet<string>(theMutableTree.ChildNodeNames);
			foreach (string childStatName in childStatNames) {
				mutableTreeChildNames.Remove(childStatName);
			}
			foreach (string childName in mutableTreeChildNames) {
				theMutableTree.RemoveChildForNodeName(childName);
			}

			// remove child nodes which have been excluded
			foreach (string mutableTreeChildNodeName in theMutableTree.ChildNodeNames) {
				if (this.bucketFileScanner.GetBucket().GetStateForPath(Strings.GetStringByAppendingPathComponent(path, mutableTreeChildNodeName), false) == Bucket.PathState.Off) {
					theMutableTree.RemoveChildForNodeName(mutableTreeChildNodeName);
				}
			}
			
			bool ret = true;
			// Pause and abort checks run before each child. An abort sets error code -7 and stops,
			// while items already queued for earlier children stay in the list.
			foreach (string childStatName in childStatNames) {
				// periodically check if we need to pause
				if (!this.bucketFileScanner.PauseIfNecessary(ref error)) {
					ret = false;
					break;
				}
				if (!this.bucketFileScanner.FileScannerShouldContinue()) {
					// abort
					ret = false;
					error = new FError(this.bucketFileScanner.GetErrorDomain(), -7, "file scanner abort requested");
					break;
				}
				
				string childPath = Strings.GetStringByAppendingPathComponent(path, childStatName);
				Stat stat = childNameStatDict[childStatName];
				
				// Skipped entries are the app's own user library, anything the bucket turns off,
				// and three fixed system files on /C.
				bool skip = false;
				if (childPath.Equals(UserLibrary.GetArqUserLibraryPath())) {
					TreeScanItem.log.Debug("skipping " + UserLibrary.GetArqUserLibraryPath());
					skip = true;
				} else if (this.bucketFileScanner.GetBucket().GetStateForPath(childPath, false) == Bucket.PathState.Off) {
					TreeScanItem.log.Debug("skipping file excluded by user: " + childPath);
					skip = true;
				} else if (childPath.Equals("/C/pagefile.sys")) {
					// Skip Windows pagefile.sys and hiberfil.sys.
					skip = true;
				} else if (childPath.Equals("/C/hiberfil.sys")) {
					skip = true;
				} else if (childPath.Equals("/C/swapfile.sys")) {
					skip = true;
				}
				if (skip) {
					// Removing the name drops any node carried over from the old tree, so a
					// skipped entry is left out of the new tree.
					theMutableTree.RemoveChildForNodeName(childStatName);
					continue;
				}
				
				// Null when there is no old tree or the old tree has no entry with this name.
				Node oldNode = (this.oldTree == null) ? null : this.oldTree.GetChildNodeWithName(childStatName);
				
				// Only real directories become TreeScanItems, and they carry the old subtree's key
				// only if the old node was also a tree. Reparse-point directories go to
				// NodeScanItem like files, and child TreeScanItems are created with reparse-point
				// traversal off.
				if (stat.IsDirectory && !stat.IsReparsePoint) {
					BlobKey oldBlobKey = null;
					if (oldNode != null && oldNode.IsTree) {
						oldBlobKey = oldNode.TreeBlobKey;
					}
					TreeScanItem tsi = new TreeScanItem(this.bucketFileScanner, childPath, oldBlobKey, theMutableTree, false);
					this.itemsToPrependToQueue.Add(tsi);
				} else {
					NodeScanItem nsi = new NodeScanItem(this.bucketFileScanner, childPath, stat, theMutableTree, childStatName, oldNode, true);
					this.itemsToPrependToQueue.Add(nsi);
				}
			}
			
			return ret;
		}
		
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
