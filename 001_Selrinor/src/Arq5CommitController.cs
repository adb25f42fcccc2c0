/*
 * Shows one backup record as a lazily expanded tree in a TreeListView and starts restores from it.
 * Set must be called first. It stores the bucket, commit, previous commit, plan, storage location
 * and password, builds a single root DisplayNode and installs the expand and children callbacks.
 * It then blocks on a modal loading dialog while a background thread fetches the root tree. Each
 * expansion makes LoadChildrenForDisplayNode fetch that node's tree and its counterpart from the
 * previous commit and merge them into child nodes. Restore turns the selected node and a chosen
 * destination into a parameter dictionary that a worker thread sends to the agent.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;
using BrightIdeasSoftware;
using System.Threading;

namespace Selrinor {
	public class Arq5CommitController {
		private MainWindowController _mwc;
		private TreeListView _treeListView;
		private JObject _bucketJSON;
		private JObject _commitJSON;
		private Selrinor5Commit _commit;
		/// <summary>
		/// Null when there is no earlier commit; the root is then flagged as the initial backup
		/// record and carries no previous tree key.
		/// </summary>
		private JObject _previousCommitJSON;
		private string _planUUID;
		private StorageLocation _storageLocation;
		private string _encryptionPassword;
		private LoadingWindowController _loadingWindowController;

		public string Title {
			get;
			private set;
		}
		public bool CachingPackIndexes {
			get;
			set;
		}
		
		private bool _restoreEnabled;
		public bool RestoreEnabled {
			get {
				return _restoreEnabled;
			}
			set {
				// The event fires only on an actual change, so assigning the same value again
				// raises nothing.
				if (_restoreEnabled != value) {
					_restoreEnabled = value;
					RestoreEnabledChanged.Invoke (this, new EventArgs ());
				}
            }
		}
		/// <summary>
		/// Starts with an empty delegate so the Invoke in the RestoreEnabled setter works even when
		/// nothing has subscribed.
		/// </summary>
		public event EventHandler RestoreEnabledChanged = delegate { };
		
		private DisplayNode _selectedDisplayNode;
		public DisplayNode SelectedDisplayNode {
			get {
				return _selectedDisplayNode;
            }
			set {
				if (_selectedDisplayNode != value) {
					_selectedDisplayNode = value;
					// Restore is enabled exactly while a node is selected; assigning null disables
					// it.
					RestoreEnabled = _selectedDisplayNode != null;
                }
            }
		}
		
		public Arq5CommitController (MainWindowController theMWC, TreeListView theTreeListView) {
			_mwc = theMWC;
			_treeListView = theTreeListView;
		}
		
		public void Set (JObject theBucketJSON, JObject theCommitJSON, JObject thePreviousCommitJSON,
			string thePlanUUID, StorageLocation theSL, string theEncryptionPassword) {

			_bucketJSON = theBucketJSON;
			_commitJSON = theCommitJSON;
			_previousCommitJSON = thePreviousCommitJSON;
			_planUUID = thePlanUUID;
			_storageLocation = theSL;
			_encryptionPassword = theEncryptionPassword;
			
			_commit = new Selrinor5Commit (_commitJSON);
			// For example, a complete commit with two failed files gets "Backup: <local short date
			// and time> (2 errors)", and one failure gives "(1 error)". An incomplete commit gets
			// " (in progress)" before the error count.
			Title = "Backup: " + _commit.CreationDateUtc.ToLocalTime().ToString ("g");
			if (!_commit.IsComplete) {
				Title += " (in progress)";
            }
			int numErrors = _commit.CommitFailedFiles.Count;
			if (numErrors > 0) {
				Title += " (" + numErrors.ToString () + " error" + ((numErrors == 1)? "": "s") + ")";
            }
			
			// Stays null without a previous commit, so the root has nothing to compare against.
			BlobKey prevTreeBlobKey = null;
			if (_previousCommitJSON != null) {
				Selrinor5Commit prevCommit = new Selrinor5Commit (_previousCommitJSON);
				prevTreeBlobKey = prevCommit.TreeBlobKey;
            }
			
			string displayName = JObjects.StringValue (_bucketJSON, "LocalPath");
			string mp = JObjects.StringValue (_bucketJSON, "LocalMountPoint");
			if (mp != null) {
				// When the mount point is two characters starting with "/", LocalPath is converted
				// with Strings.GetWindowsPath. If that conversion returns null, the raw LocalPath
				// is used instead.
				if (mp.Length == 2 && mp.StartsWith ("/")) {
					FError error = null;
					displayName = Strings.GetWindowsPath (displayName, ref error);
					if (displayName == null) {
						displayName = JObjects.StringValue (_bucketJSON, "LocalPath");
                    }
                }
            }
			
			List<DisplayNode> rootNodes = new List<DisplayNode> ();
			rootNodes.Add (new DisplayNode (displayName, _commit.IsComplete, _previousCommitJSON == null, null, "/", false, null, null, 
				_commit.TreeBlobKey, prevTreeBlobKey, null, null));
			// The selection is cleared before the rows are replaced, so no selected index refers
			// to the previous record's rows.
			_treeListView.SelectedIndices.Clear ();
			_treeListView.SetObjects (rootNodes);
			
			// A node can be expanded whenever it is not a leaf; its children are only loaded when
			// the view asks for them.
			_treeListView.CanExpandGetter = delegate (object x) {
				DisplayNode dn = x as DisplayNode;
				return dn != null && !dn.IsLeaf;
			};
			// Children are fetched once and cached on the node. On failure an alert is shown and
			// an empty list is returned, but Children stays null, so the next expansion tries
			// again.
			_treeListView.ChildrenGetter = delegate (object x) {
				DisplayNode dn = x as DisplayNode;
				if (dn.Children == null) {
					FError error = null;
					dn.Children = LoadChildrenForDisplayNode (dn, ref error);
					if (dn.Children == null) {
						string desc = "(missing error information)";
						if (error != null && error.Description != null) {
							desc = error.Description;
                        }
						new AlertWindowController ("Error", desc).ShowModalDialog (MainForm.Shared, null);
						return new List<DisplayNode> ();
                    }
                }
				return dn.Children;
			};

			// Clearing the selection also sets RestoreEnabled to false, which raises
			// RestoreEnabledChanged if it was true.
			SelectedDisplayNode = null;

			// CachingPackIndexes stays true until the callback posted by LoadTreeBlobKey clears
			// it. That callback runs on the UI thread, so it can only execute once this method
			// reaches the loading dialog's message loop, after _loadingWindowController is
			// assigned. ShowModalDialog blocks here until the callback hides the dialog.
			CachingPackIndexes = true;
			new Thread (new ThreadStart (delegate() {
				LoadTreeBlobKey (_commit.TreeBlobKey);
            })).Start ();
			_loadingWindowController = new LoadingWindowController (MainForm.Shared, "Caching pack indexes");
			_loadingWindowController.ShowModalDialog ();
        }
		
		public void ShowErrors() {
			// Requires Set to have run, because it uses the commit parsed there.
			new BackupRecordErrorsWindowController (MainForm.Shared, null, null, _commit).ShowModalDialog ();
		}

		public void Restore () {
			// Does nothing without a selection; every step below runs only after the destination
			// dialog returns OK.
			if (SelectedDisplayNode != null) {
				SelectRestoreDestinationWindowController wc = new SelectRestoreDestinationWindowController (MainForm.Shared);
				wc.ShowModalDialogWithCompletionHandler (delegate(ModalResponse response) {
					if (response == ModalResponse.OK) {
						Dictionary<string, object> p = new Dictionary<string, object> ();
						// Requires the storage location to have a DbId; .Value throws if it has
						// none.
						p["storageLocationId"] = _storageLocation.DbId.Value;
						p["planUUID"] = JObjects.StringValue (_bucketJSON, "ComputerUUID");
						p["bucketUUID"] = JObjects.StringValue (_bucketJSON, "BucketUUID");
						Dictionaries.SetDate (p, "restoreFromDate", JObjects.DateValue (_commitJSON, "creationDate"));
						// Always the commit's root tree key, whichever node is selected; the
						// selection travels separately as selectedRelativePath.
						p["rootTreeBlobKey"] = _commitJSON["treeBlobKey"].ToObject<Dictionary<string, object>> ();
						Dictionaries.SetIfNotNil (p, "encryptionPassword", _encryptionPassword);
						p["selectedRelativePath"] = _selectedDisplayNode.RelativePath;
						p["overwriteExistingFiles"] = wc.Overwrite;
													
						Dictionary<string, object> dest = new Dictionary<string, object> ();
						string lastPathComponent = _selectedDisplayNode.Name;
						// For the root node, Name is the display path built in Set. It is
						// converted to a Unix-style path so that only its last component names the
						// restored item; if the conversion fails, the full Name is kept.
						if (_selectedDisplayNode.RelativePath.Equals ("/")) {
							FError error = null;
							string path = Strings.GetUnixPathForWindowsPath (_selectedDisplayNode.Name, ref error);
							if (path != null) {
								lastPathComponent = Strings.GetLastPathComponent (path);
							}
						}
						// Desktop restores go to the desktop folder, converted to a Unix-style
						// path, plus lastPathComponent. A failed conversion shows the error and
						// abandons the restore.
						if (wc.RestoreDestinationType == RestoreDestinationType.Desktop) {
							FError error = null;
							string desktopPath = Strings.GetUnixPathForWindowsPath (Environment.GetFolderPath (Environment.SpecialFolder.Desktop), ref error);
							if (desktopPath == null) {
								new AlertWindowController ("Error", error.Description).ShowModalDialog (MainForm.Shared, null);
								return;
							}
							string destinationPath = Strings.GetStringByAppendingPathComponent (desktopPath, lastPathComponent);
							dest["restoreOption"] = "desktop";
							dest["path"] = destinationPath;
						} else if (wc.RestoreDestinationType == RestoreDestinationType.OriginalLocation) {
							// Restore to original location.
							string destinationPath = Strings.GetStringByAppendingPathComponent (JObjects.StringValue (_bucketJSON, "LocalPath"),
								SelectedDisplayNode.RelativePath);
							// Appending the node's relative path to the bucket's LocalPath places
							// the item where it was backed up.
							dest["restoreOption"] = "original";
							dest["path"] = destinationPath;
						} else {
							// Destination is another folder.
							Dictionary<string, object> destJSON = wc.SelectedFolderNode.ToJSON ();
							// Every key of the selected folder's JSON is copied into dest, which
							// must include a string "path"; that path then gets lastPathComponent
							// appended.
							foreach (string key in destJSON.Keys) {
								dest[key] = destJSON[key];
								dest["restoreOption"] = "other";
							}
							string destinationPath = Strings.GetStringByAppendingPathComponent (dest["path"] as string, lastPathComponent);
							dest["path"] = destinationPath;
						}
						p["destinationParams"] = dest;
						p["requestorUserName"] = Environment.UserName;
						
						// Same pattern as Set: the agent call runs on a worker thread, its result
						// comes back through BeginInvoke, and the loading dialog blocks the UI
						// until that callback hides it.
						LoadingWindowController loadingWC = new LoadingWindowController (MainForm.Shared, "Starting restore job...");
						new System.Threading.Thread (new ThreadStart (delegate() {
							FError error = null;
							Activity activity = null;
							// Both agent calls receive the same dictionary; which call is used
							// depends only on whether the selected node has a Node.
							if (SelectedDisplayNode.Node != null) {
                                activity = ArqAgentAPI.Shared.Restore(p, ref error);
                            } else {
                                activity = ArqAgentAPI.Shared.Arq5Restore(p, ref error);
                            }

							MainForm.Shared.BeginInvoke (new Action (delegate() {
								loadingWC.HideModalDialog ();
								// On success the main window selects the new activity; otherwise
								// the agent's error is shown.
								if (activity != null) {
									_mwc.SelectActivity (activity);
                                } else {
									new AlertWindowController ("Error", error.Description).ShowModalDialog (MainForm.Shared, null);
                                }
							}));
						})).Start ();
						loadingWC.ShowModalDialog ();
                    }
				});
            }
		}

		/// <summary>
		/// Its only effects are hiding the loading dialog, clearing CachingPackIndexes and, when no
		/// tree comes back, showing an alert; the fetched tree itself is not kept.
		/// </summary>
		private void LoadTreeBlobKey(BlobKey theArq5TreeBlobKey) {
			// this is a background thread!
			FError error = null;
			Arq5Tree tree = ArqAgentAPI.Shared.Arq5Tree (_commit.TreeBlobKey, _planUUID, JObjects.StringValue (_bucketJSON, "BucketUUID"), 
				_storageLocation.DbId.Value, _encryptionPassword, ref error);
			// UI state is touched only inside BeginInvoke, because the agent call above runs off
			// the UI thread.
			MainForm.Shared.BeginInvoke (new Action (delegate() {
				_loadingWindowController.HideModalDialog ();
				CachingPackIndexes = false;
				if (tree == null) {
					// That didn't work.
					string desc = "(missing error information)";
					if (error != null) {
						desc = error.Description;
                    }
					new AlertWindowController ("Error", desc).ShowModalDialog (MainForm.Shared, null);
					return;
				}
			}));
        }

		// runs in background thread
		private List<DisplayNode> LoadChildrenForDisplayNode (DisplayNode theDN, ref FError error) {
			// Merges a node's current tree with its tree from the previous commit. Every current
			// child is listed with its same-named predecessor, if there is one. Then every
			// previous child that is no longer present is added. Returns null, with error set, if
			// either tree fails to load.
			Arq5Tree prevTree = null;
			// The previous tree is loaded first, so a failure there returns before the current
			// tree is requested.
			if (theDN.PreviousArq5TreeBlobKey != null) {
				prevTree = ArqAgentAPI.Shared.Arq5Tree (theDN.PreviousArq5TreeBlobKey, _planUUID, JObjects.StringValue (_bucketJSON, "BucketUUID"),
					_storageLocation.DbId.Value, _encryptionPassword, ref error);
				if (prevTree == null) {
					return null;
                }
			}

			List<DisplayNode> children = new List<DisplayNode> ();
			// Records the names of current children, so that the second loop can pick out entries
			// that exist only in the previous commit.
			HashSet<string> seenNames = new HashSet<string> ();
			if (theDN.Arq5TreeBlobKey != null) {
				Arq5Tree tree = ArqAgentAPI.Shared.Arq5Tree (theDN.Arq5TreeBlobKey, _planUUID, JObjects.StringValue (_bucketJSON, "BucketUUID"), 
					_storageLocation.DbId.Value, _encryptionPassword, ref error);
				if (tree == null) {
					return null;
				}
								
				foreach (string nodeName in tree.ChildNodeNames) {
					seenNames.Add (nodeName);
					
					Arq5Node node = tree.GetChildNodeWithName (nodeName);
					// For a tree node, its first data blob key is the child tree's key; other
					// nodes get null.
					BlobKey blobKey = (node.IsTree ? node.DataBlobKeys[0] : null);

					// The predecessor is matched by exact name, and its tree key goes with the
					// child so the child can be compared again when it is expanded.
					Arq5Node prevNode = (prevTree != null) ? prevTree.GetChildNodeWithName (nodeName) : null;
					BlobKey prevTreeBlobKey = (prevNode != null && prevNode.IsTree ? prevNode.DataBlobKeys[0] : null);
					
					string displayNodeName = nodeName;
					// A child named "." is shown under the last path component of the bucket's
					// LocalPath.
					if (nodeName.Equals (".")) {
						displayNodeName = Strings.GetLastPathComponent (JObjects.StringValue (_bucketJSON, "LocalPath"));	
                    }
					children.Add (new DisplayNode (displayNodeName, theDN.BackupRecordIsComplete, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, 
						Strings.GetStringByAppendingPathComponent (theDN.RelativePath, nodeName), 
						false, null, null, blobKey, prevTreeBlobKey, node, prevNode));
				}
			}
			// Entries found only in the previous tree get the completion flag true and no current
			// tree key. A tree keeps its old key in the previous-key slot so it can still be
			// browsed; any other entry is passed as the node object. For example, if the previous
			// tree has a and b and the current tree only a, b is added here.
			if (prevTree != null) {
				foreach (string nodeName in prevTree.ChildNodeNames) {
					if (!seenNames.Contains (nodeName)) {
						BlobKey blobKey = null;
						Arq5Node missingNode = null;
						if (prevTree.GetChildNodeWithName (nodeName).IsTree) {
							blobKey = prevTree.GetChildNodeWithName (nodeName).DataBlobKeys[0];
						} else {
							missingNode = prevTree.GetChildNodeWithName (nodeName);
						}
						children.Add (new DisplayNode (nodeName, true, theDN.IsInitialBackupRecord, 
							theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent (theDN.RelativePath, nodeName), false, null, null, null, blobKey,
							null, missingNode));
                    }
                }
            }
			// Non-leaf nodes sort before leaves, and each group is ordered by name with case
			// ignored; for example, "b", "Apps" and "c" among leaves become "Apps", "b", "c".
			children.Sort (delegate (DisplayNode x, DisplayNode y) {
				if (x.IsLeaf && !y.IsLeaf) {
					return 1;
                }
				if (!x.IsLeaf && y.IsLeaf) {
					return -1;
                }
				return String.Compare (x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            });
			return children;
        }
	}
}
