/*
 * Checks one directory of a backup record against the disk and yields the next items to validate.
 * GetNextValidateItems loads the stored tree by its blob key; if that fails it returns null with
 * an error, and deletes the tree from the repo unless the load error code is -2. A tree whose only
 * child is "." is a single-file record and yields one NodeValidateItem for the path itself.
 * Otherwise each disk entry that also has a node in the tree yields a TreeValidateItem for
 * directories or a NodeValidateItem for the rest, and entries present on only one side yield
 * nothing.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace Selrinor
{
	public class TreeValidateItem : ValidateItem
	{
		private string path;
		private BlobKey treeBlobKey;
		private bool traverseReparsePoint;
		
		public TreeValidateItem(string thePath, BlobKey theTreeBlobKey, bool doTraverseReparsePoint) {
			this.path = thePath;
			this.treeBlobKey = theTreeBlobKey;
			this.traverseReparsePoint = doTraverseReparsePoint;
		}
		
		public string GetErrorDomain() {
			return "TreeValidateItemErrorDomain";
		}
		
		/// <summary>
		/// Returns null on any failure, and an empty list when a reparse point is skipped because
		/// traversal is off.
		/// </summary>
		public List<ValidateItem> GetNextValidateItems(Repo theRepo, ref FError error) {
			FError tempErr = null;
			Tree tree = theRepo.GetTree(this.treeBlobKey, ref tempErr);
			if (tree == null) {
				error = new FError(this.GetErrorDomain(), -1, "Error loading directory metadata from backup record: " + tempErr.Description);
				if (tempErr.Code == -2) {
					TreeValidateItem.log.Debug("tree " + this.treeBlobKey.SHA1 + " not found");
				} else {
					TreeValidateItem.log.Debug("deleting broken tree: " + this.treeBlobKey.SHA1);
					FError error2 = null;
					if (!theRepo.DeleteTree(this.treeBlobKey, ref error2)) {
						TreeValidateItem.log.Error("failed to delete broken tree " + this.treeBlobKey.SHA1 + ": " + error2.Description);
					}
				}
				return null;
			}
			
			List<ValidateItem> ret = new List<ValidateItem>();
			
			Stat stat = FileManager.SharedFileManager.GetStat(this.path, ref error);
			// The stat is taken before the branch, and both branches return null with the stat
			// error when the path is missing on disk.
			if (tree.ChildNodeNames.Count == 1 && tree.ChildNodeNames[0].Equals(".")) {
				if (stat == null) {
					return null;
				}
				NodeValidateItem nvi = new NodeValidateItem(this.path, stat, ".", tree.GetChildNodeWithName("."));
				ret.Add(nvi);
			} else {
				if (stat == null) {
					return null;
				}
				if (stat.IsReparsePoint && !traverseReparsePoint) {
					log.Info("skipping ReparsePoint " + path);
					return ret;
				}
				
				List<Stat> diskStats = FileManager.SharedFileManager.ListDirectory(this.path, ref error);
				if (diskStats == null) {
					if (stat.IsReparsePoint) {
						log.Info("skipping ReparsePoint " + path);
					}
					return null;
				}
				
				// Some files may have the same name - seen with AFP
				Dictionary<string, Stat> diskStatDict = new Dictionary<string, Stat>();
				// The first entry with a given name is kept, and later duplicates are logged and
				// dropped.
				foreach (Stat diskStat in diskStats) {
					if (diskStatDict.ContainsKey(diskStat.Name)) {
						log.Warn("multiple entries named '" + diskStat.Name + "'");
						log.Debug("stats found at " + this.path + ":");
						foreach (Stat st in diskStats) {
							log.Debug("stat: " + st);
						}
						continue;
					}
					diskStatDict.Add(diskStat.Name, diskStat);
				}
				
				List<string> diskStatNames = new List<string>(diskStatDict.Keys);
				foreach (string diskStatName in diskStatNames) {
					string childPath = this.path + "/" + diskStatName;
					Stat childStat = diskStatDict[diskStatName];
					
					Node treeNode = tree.GetChildNodeWithName(diskStatName);
					if (treeNode != null) {
						if (treeNode.IsTree) {
							// A stored directory that is no longer a directory on disk is logged
							// and skipped instead of failing the whole walk.
							if (!childStat.IsDirectory) {
								log.Info(this.path + " in the backup record is a directory but on disk is not a directory");
								continue;
							}
							
							// Child trees are validated with reparse-point traversal off.
							TreeValidateItem tvi = new TreeValidateItem(childPath, treeNode.TreeBlobKey, false);
							ret.Add(tvi);
						} else {
							NodeValidateItem nvi = new NodeValidateItem(childPath, childStat, diskStatName, treeNode);
							ret.Add(nvi);
						}
					}
				}
			}
			return ret;
		}
		
		public string GetPath() {
			return this.path;
		}
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
