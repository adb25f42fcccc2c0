/*
 * Shows the contents of one backup record in a tree view and starts restores from it. Set installs
 * a record: it saves the outgoing record's expanded paths, builds or reuses a cached root
 * DisplayNode, wires lazy child loading into the TreeListView and re-expands any saved paths. When
 * a node is expanded, LoadChildrenForDisplayNode fetches its children and merges this record's
 * tree with the previous record's, so items present only in the previous record still appear.
 * Restore sends the selected item and a chosen destination to the agent API. For Arq 5 records,
 * Set first loads the root tree on a background thread behind a modal progress window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BrightIdeasSoftware;
using log4net;
using Newtonsoft.Json.Linq;

using Environment = System.Environment;
using MethodBase = System.Reflection.MethodBase;

namespace Selrinor
{
    public class BackupRecordController
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initialized with an empty delegate so the event can be raised without a null check.
        /// </summary>
        public event EventHandler RestoreEnabledChanged = delegate {};

        private MainWindowController _mwc;
        private BackupRecord _backupRecord;
        private BackupRecord _previousBackupRecord;
        private StorageLocation _storageLocation;
        private string _encryptionPassword;
        private bool _isActiveBackupPlan;

        private TreeListView _treeListView;
        private string _backupPlanUUID;
        private string _backupFolderUUID;
        private bool _restoreEnabled;
        private DisplayNode _selectedDisplayNode;
        private LoadingWindowController _loadingWindowController;

        public string Title { get; set; }
        /// <summary>
        /// True from the start of a background Arq 5 tree load until its outcome is handled on the
        /// UI thread.
        /// </summary>
        public bool CachingPackIndexes { get; set; }

        /// <summary>
        /// The setter raises RestoreEnabledChanged only when the value actually changes.
        /// </summary>
        public bool RestoreEnabled
        {
            get
            {
                return _restoreEnabled;
            }
            set
            {
                if (_restoreEnabled != value)
                {
                    _restoreEnabled = value;
                    RestoreEnabledChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Any non-null selection enables restore, and setting null disables it.
        /// </summary>
        public DisplayNode SelectedDisplayNode
        {
            get
            {
                return _selectedDisplayNode;
            }
            set
            {
                if (_selectedDisplayNode != value)
                {
                    _selectedDisplayNode = value;
                    RestoreEnabled = (_selectedDisplayNode != null);
                }
            }
        }

        // Root DisplayNodes (and their loaded children) per backup record, keyed by
        // StorageLocation.DbId|BackupPlanUUID|BackupFolderUUID|CreationDateTicks.
        private Dictionary<String, System.Collections.Generic.List<DisplayNode>> _rootDisplayNodesByCacheKey = new Dictionary<String, System.Collections.Generic.List<DisplayNode>>();

        // Relative paths of the nodes that were expanded in each cached record's tree, keyed by
        // the same cache key. Snapshotted in Set() before it overwrites _currentRootDisplayNodes.
        private Dictionary<String, HashSet<String>> _expandedRelativePathsByCacheKey = new Dictionary<String, HashSet<String>>();

        // The tree currently installed on the TreeListView.
        private System.Collections.Generic.List<DisplayNode> _currentRootDisplayNodes;

        public BackupRecordController(MainWindowController theMWC, TreeListView theTreeListView)
        {
            _mwc = theMWC;
            _treeListView = theTreeListView;
        }

        public void Set(BackupRecord theBackupRecord, BackupRecord thePreviousBackupRecord, StorageLocation theSL, String theEncryptionPassword, Boolean theIsActiveBackupPlan)
        {
            // Snapshot the expanded relative paths of the current record's tree (if any) before
            // it is replaced.
            String prevKey = CacheKeyForBackupRecord(_backupRecord, _storageLocation);
            // The outgoing record's expansion is captured with the old _backupRecord and
            // _storageLocation, so this must happen before they are overwritten below. On the
            // first call _backupRecord is null, prevKey is null, and nothing is saved.
            if (prevKey != null && _currentRootDisplayNodes != null)
            {
                HashSet<String> expandedPaths = new HashSet<String>();
                CollectExpandedRelativePaths(_currentRootDisplayNodes, expandedPaths);
                _expandedRelativePathsByCacheKey[prevKey] = expandedPaths;
            }

            _backupRecord = theBackupRecord;
            _previousBackupRecord = thePreviousBackupRecord;
            _storageLocation = theSL;
            _encryptionPassword = theEncryptionPassword;
            _isActiveBackupPlan = theIsActiveBackupPlan;

            DateTime creationDate = _backupRecord.CreationDateUtc;
            bool complete = _backupRecord.IsComplete;
            // localPath only names the root of a newly built tree; a tree taken from the cache
            // keeps the root name it was built with.
            String localPath = null;
            if (_backupRecord.LocalPath != null)
            {
                localPath = _backupRecord.LocalPath;
                if (_backupRecord.ComputerOSType == ComputerOSType.kComputerOSTypeWindows)
                {
                    // For records made on Windows, the stored path is converted with
                    // GetWindowsPath. If the conversion returns null, the stored path is used
                    // unchanged.
                    FError convertError = null;
                    String convertedPath = Strings.GetWindowsPath(_backupRecord.LocalPath, ref convertError);
                    if (convertedPath != null)
                    {
                        localPath = convertedPath;
                    }
                }
            }
            else
            {
                localPath = "";
                if (_backupRecord.VolumeName != null)
                {
                    // Without a local path, the root is named from the volume name plus the
                    // record's relative path with forward slashes turned into backslashes. With no
                    // volume name either, the root name is empty.
                    localPath = _backupRecord.VolumeName + ":" + _backupRecord.RelativePath().Replace('/', '\\');
                }
            }
            _backupPlanUUID = _backupRecord.BackupPlanUUID;
            _backupFolderUUID = _backupRecord.BackupFolderUUID;
            // Example: an incomplete record with two errors is titled "backup: <short local date
            // and time> (in progress) (2 errors)"; a single error gives "(1 error)".
            Title = "backup: " + creationDate.ToLocalTime().ToString("g");
            if (!complete)
            {
                Title += " (in progress)";
            }
            int errorCount = _backupRecord.BackupRecordErrors.Count;
            if (errorCount > 0)
            {
                Title = Title + " (" + errorCount.ToString() + " error" + (errorCount == 1 ? "" : "s") + ")";
            }

            // Cache hit: reuse the previously built DisplayNode tree for this record.
            String cacheKey = CacheKeyForBackupRecord(_backupRecord, _storageLocation);
            // A null key (no record, no storage location or no DbId) disables both the cache and
            // the expansion restore, so such a record gets a new tree on every Set.
            List<DisplayNode> rootDisplayNodes = null;
            bool fromCache = false;
            if (cacheKey != null && _rootDisplayNodesByCacheKey.TryGetValue(cacheKey, out rootDisplayNodes))
            {
                fromCache = true;
            }
            else
            {
                Node backupRecordNode = _backupRecord.Node;
                Node previousRecordNode = (_previousBackupRecord != null ? _previousBackupRecord.Node : null);
                BlobKey arq5TreeBlobKey = _backupRecord.Arq5TreeBlobKey;
                BlobKey arq5PreviousTreeBlobKey = (_previousBackupRecord != null ? _previousBackupRecord.Arq5TreeBlobKey : null);
                rootDisplayNodes = new List<DisplayNode>();
                // The root is marked as the initial backup when there is no previous record. Its
                // relative path is "/", and every child path is built from it.
                rootDisplayNodes.Add(new DisplayNode(localPath, complete, _previousBackupRecord == null, null, "/", backupRecordNode != null ? backupRecordNode.Deleted : false, backupRecordNode, previousRecordNode, arq5TreeBlobKey, arq5PreviousTreeBlobKey, null, null));

                if (cacheKey != null)
                {
                    _rootDisplayNodesByCacheKey[cacheKey] = rootDisplayNodes;
                }
            }

            _currentRootDisplayNodes = rootDisplayNodes;

            _treeListView.SelectedIndices.Clear();
            _treeListView.SetObjects(rootDisplayNodes);
            // Both getters are reassigned on every Set. They run later, at expansion time, with
            // whatever plan, folder, location and password this controller holds then.
            _treeListView.CanExpandGetter = (x) => { DisplayNode dn = x as DisplayNode; return dn != null && !dn.IsLeaf; };
            // Children are fetched once and stored on the DisplayNode, which is the object the
            // cache keeps. On failure an alert is shown and an empty list is returned, while
            // dn.Children stays null, so the next expansion tries again.
            _treeListView.ChildrenGetter = (x) =>
            {
                DisplayNode dn = x as DisplayNode;
                if (dn.Children == null)
                {
                    FError error = null;
                    dn.Children = this.LoadChildrenForDisplayNode(dn, ref error);
                    if (dn.Children == null)
                    {
                        String errDesc = "(missing error information)";
                        if (error != null && error.Description != null)
                        {
                            errDesc = error.Description;
                        }
                        AlertWindowController wc = new AlertWindowController("Error", errDesc);
                        wc.ShowModalDialog(MainForm.Shared, null);
                        return new List<DisplayNode>();
                    }
                }
                return dn.Children;
            };

            // Going through the property also disables restore and raises RestoreEnabledChanged if
            // restore was enabled.
            SelectedDisplayNode = null;

            // Restore the previous expansion state (if any) for this record.
            if (cacheKey != null)
            {
                HashSet<String> expandedPaths;
                if (_expandedRelativePathsByCacheKey.TryGetValue(cacheKey, out expandedPaths))
                {
                    if (expandedPaths.Count > 0)
                    {
                        foreach (DisplayNode dn in rootDisplayNodes)
                        {
                            RestoreExpansion(dn, expandedPaths);
                        }
                    }
                }
            }

            // The Arq 5 load runs only for a newly built tree; a cache hit skips it. The thread
            // starts before the modal window is shown, and its completion is posted with
            // BeginInvoke, so the window is hidden from the UI thread.
            if (fromCache == false && _backupRecord.Arq5TreeBlobKey != null)
            {
                // Load the Arq 5 tree now, while showing a modal progress window.
                CachingPackIndexes = true;
                new Thread(new ThreadStart(() => { LoadArq5TreeBlobKey(_backupRecord.Arq5TreeBlobKey); })).Start();
                _loadingWindowController = new LoadingWindowController(MainForm.Shared, "Caching pack indexes");
                _loadingWindowController.ShowModalDialog();
            }
        }

        /// <summary>
        /// Example: DbId 7, plan "P", folder "F" and creation ticks 1000 give "7|P|F|1000". Null
        /// UUIDs become empty strings, and the invariant culture keeps the numbers free of locale
        /// formatting.
        /// </summary>
        String CacheKeyForBackupRecord(BackupRecord theBR, StorageLocation theSL)
        {
            if (theBR == null || theSL == null || theSL.DbId == null)
            {
                return null;
            }
            return String.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", theSL.DbId.Value, theBR.BackupPlanUUID ?? "", theBR.BackupFolderUUID ?? "", theBR.CreationDateUtc.Ticks);
        }

        /// <summary>
        /// Descends only into expanded nodes, so a path is recorded only when the node and all of
        /// its ancestors in the walk are expanded. Subtrees that are loaded but collapsed are
        /// ignored.
        /// </summary>
        private void CollectExpandedRelativePaths(List<DisplayNode> dns, HashSet<String> paths)
        {
            if (dns == null)
            {
                return;
            }
            foreach (DisplayNode dn in dns)
            {
                if (_treeListView.IsExpanded(dn))
                {
                    paths.Add(dn.RelativePath);
                    if (dn.Children != null)
                    {
                        CollectExpandedRelativePaths(dn.Children, paths);
                    }
                }
            }
        }
        
        /// <summary>
        /// Mirrors CollectExpandedRelativePaths: a node whose path is not in the set stops the
        /// descent. Children is read after Expand so that children fetched by the expansion are
        /// walked as well.
        /// </summary>
        private void RestoreExpansion(DisplayNode dn, HashSet<String> expandedPaths)
        {
            if (!expandedPaths.Contains(dn.RelativePath))
            {
                return;
            }
            _treeListView.Expand(dn);
            if (dn.Children != null)
            {
                foreach (DisplayNode child in dn.Children)
                {
                    RestoreExpansion(child, expandedPaths);
                }
            }
        }
        
        public void ShowErrors()
        {
            // Uses whichever record the last Set installed.
            BackupRecordErrorsWindowController wc = new BackupRecordErrorsWindowController(MainForm.Shared, _backupRecord, null, null);
            wc.ShowModalDialog();
        }

        /// <summary>
        /// Does nothing without a selection. Otherwise, after the user picks a destination and
        /// confirms, it builds restoreParams and destinationParams and calls Restore or
        /// Arq5Restore. The selection is read when the dialog completes, not when Restore is
        /// called.
        /// </summary>
        public void Restore()
        {
            FError myError = null;
            if (this.SelectedDisplayNode != null)
            {
                SelectRestoreDestinationWindowController wc = new SelectRestoreDestinationWindowController(MainForm.Shared);
                wc.ShowModalDialogWithCompletionHandler((response) =>
                {
                    if (response == ModalResponse.OK)
                    {
                        Dictionary<string, object> restoreParams = new Dictionary<string, object>();
                        // A selection with a current-format Node restores by record path. A
                        // selection with Arq 5 data restores by folder UUID, creation date and the
                        // record's root tree key. selectedRelativePath is sent in both cases.
                        if (this.SelectedDisplayNode.Node != null)
                        {
                            restoreParams["backupRecordRelativePath"] = _backupRecord.RelativePath();
                        }
                        else if (this.SelectedDisplayNode.Arq5TreeBlobKey != null || this.SelectedDisplayNode.Arq5Node != null)
                        {
                            restoreParams["bucketUUID"] = _backupRecord.BackupFolderUUID;
                            Dictionaries.SetDate(restoreParams, "restoreFromDate", _backupRecord.CreationDateUtc);
                            restoreParams["rootTreeBlobKey"] = _backupRecord.Arq5TreeBlobKey.ToJSON();
                        }
                        else
                        {
                            AlertWindowController awc = new AlertWindowController("Error", "Unexpected selection -- no node to restore");
                            awc.ShowModalDialog(MainForm.Shared, null);
                            return;
                        }
                        restoreParams["storageLocationId"] = _storageLocation.DbId.Value;
                        restoreParams["planUUID"] = _backupPlanUUID;
                        Dictionaries.SetIfNotNil(restoreParams, "encryptionPassword", _encryptionPassword);
                        restoreParams["selectedRelativePath"] = _selectedDisplayNode.RelativePath;
                        restoreParams["overwriteExistingFiles"] = wc.Overwrite;
                        Dictionary<string, object> destinationParams = new Dictionary<string, object>();
                        if (wc.RestoreDestinationType == RestoreDestinationType.Desktop)
                        {
                            // Desktop restore appends the last component of the selected name to
                            // the desktop folder, both as Unix-style paths. Names containing
                            // backslashes, such as a Windows root name, are converted first; if
                            // the conversion fails, the name is used as it is.
                            String desktop = Strings.GetUnixPathForWindowsPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ref myError);
                            if (desktop == null)
                            {
                                AlertWindowController awc = new AlertWindowController("Error", myError.Description);
                                awc.ShowModalDialog(MainForm.Shared, null);
                                return;
                            }
                            String path = _selectedDisplayNode.Name;
                            if (path.Contains("\\"))
                            {
                                path = Strings.GetUnixPathForWindowsPath(path, ref myError);
                                if (path == null)
                                {
                                    path = _selectedDisplayNode.Name;
                                }
                            }
                            String absPath = Strings.GetStringByAppendingPathComponent(desktop, Strings.GetLastPathComponent(path));
                            destinationParams["restoreOption"] = "desktop";
                            destinationParams["path"] = absPath;
                        }
                        else if (wc.RestoreDestinationType == RestoreDestinationType.OriginalLocation)
                        {
                            // Original location joins the record's LocalPath with the selected
                            // item's relative path.
                            String absPath = Strings.GetStringByAppendingPathComponent(_backupRecord.LocalPath, _selectedDisplayNode.RelativePath);
                            destinationParams["restoreOption"] = "original";
                            destinationParams["path"] = absPath;
                        }
                        else
                        {
                            // Copies the chosen folder's JSON into destinationParams, which must
                            // therefore contain a "path" string. The selected item's last name
                            // component is then appended to that path.
                            Dictionary<string, object> temp = wc.SelectedFolderNode.ToJSON();
                            foreach (string key in temp.Keys)
                            {
                                destinationParams[key] = temp[key];
                                destinationParams["restoreOption"] = "other";
                            }
                            String lastPathComponent = Strings.GetLastPathComponent(_selectedDisplayNode.Name);
                            String path = Strings.GetStringByAppendingPathComponent(destinationParams["path"] as string, lastPathComponent);
                            destinationParams["path"] = path;
                        }
                        restoreParams["destinationParams"] = destinationParams;
                        restoreParams["requestorUserName"] = Environment.UserName;
                        Activity activity = null;
                        // Uses the same Node test as above, so Arq 5 selections go to Arq5Restore.
                        if (this.SelectedDisplayNode.Node != null)
                        {
                            activity = ArqAgentAPI.Shared.Restore(restoreParams, ref myError);
                        }
                        else
                        {
                            activity = ArqAgentAPI.Shared.Arq5Restore(restoreParams, ref myError);
                        }
                        if (activity == null)
                        {
                            AlertWindowController awc = new AlertWindowController("Error", myError.Description);
                            awc.ShowModalDialog(MainForm.Shared, null);
                            return;
                        }
                        // Posted to the UI thread so the main window switches to the new restore
                        // activity.
                        MainForm.Shared.BeginInvoke(
                            (Action)(() =>
                            {
                                _mwc.SelectActivity(activity);
                            })
                        );
                    }
                });
            }
        }

        void LoadArq5TreeBlobKey(BlobKey theArq5TreeBlobKey)
        {
            FError myError = null;
            // Runs on the background thread and blocks until the API returns. Everything after it
            // is posted to the UI thread, which hides the loading window and clears
            // CachingPackIndexes before checking for failure.
            Arq5Tree arq5Tree = ArqAgentAPI.Shared.Arq5Tree(theArq5TreeBlobKey,
                                                            _backupPlanUUID,
                                                            _backupFolderUUID,
                                                            _storageLocation.DbId.Value,
                                                            _encryptionPassword,
                                                            ref myError);
            MainForm.Shared.BeginInvoke(
                (Action)(() =>
                {
                    _loadingWindowController.HideModalDialog();
                    CachingPackIndexes = false;
                    if (arq5Tree == null)
                    {
                        // On an invalid password the user is prompted, and the entered password is
                        // stored whatever the response. On OK the same load restarts with a new
                        // loading window; this repeats until the load succeeds, fails with a
                        // different error or the prompt is not confirmed.
                        if (myError != null && myError.Code == FError.ERROR_INVALID_PASSWORD)
                        {
                            EnterEncryptionPasswordWindowController wc = new EnterEncryptionPasswordWindowController(MainForm.Shared);
                            wc.ShowModalWindowWithCompletionHandler((response) =>
                            {
                                _encryptionPassword = wc.EncryptionPassword;
                                if (response == ModalResponse.OK)
                                {
                                    CachingPackIndexes = true;
                                    new Thread(new ThreadStart(() => { LoadArq5TreeBlobKey(_backupRecord.Arq5TreeBlobKey); })).Start();
                                    _loadingWindowController = new LoadingWindowController(MainForm.Shared, "Caching pack indexes");
                                    _loadingWindowController.ShowModalDialog();
                                }
                            });
                        }
                        else
                        {
                            // Other failures show the error's description, or a placeholder text
                            // when no error object came back.
                            String desc = "(missing error information)";
                            if (myError != null)
                            {
                                desc = myError.Description;
                            }
                            AlertWindowController awc = new AlertWindowController("Error", desc);
                            awc.ShowModalDialog(MainForm.Shared, null);
                        }
                    }
                })
            );
        }

        /// <summary>
        /// Returns null with error set when this node's own tree fails to load. A previous tree
        /// that fails to load is only logged and treated as absent, so the listing is built without
        /// that comparison data.
        /// </summary>
        List<DisplayNode> LoadChildrenForDisplayNode(DisplayNode theDN, ref FError error)
        {
            FError previousError = null;
            Tree previousTree = null;
            if (theDN.PreviousNode != null && theDN.PreviousNode.TreeBlobLoc != null)
            {
                previousTree = ArqAgentAPI.Shared.Tree(theDN.PreviousNode.TreeBlobLoc, _backupPlanUUID, _storageLocation.DbId.Value, _encryptionPassword, ref previousError);
                if (previousTree == null)
                {
                    log.Error("failed to load previous tree " + theDN.PreviousNode.TreeBlobLoc + ": " + previousError);
                }
            }
            Arq5Tree previousArq5Tree = null;
            if (theDN.PreviousArq5TreeBlobKey != null)
            {
                previousArq5Tree = ArqAgentAPI.Shared.Arq5Tree(theDN.PreviousArq5TreeBlobKey, _backupPlanUUID, _backupFolderUUID, _storageLocation.DbId.Value, _encryptionPassword, ref previousError);
                if (previousArq5Tree == null)
                {
                    log.Error("failed to load previous Arq 5 tree " + theDN.PreviousArq5TreeBlobKey + ": " + previousError);
                }
            }

            List<DisplayNode> children = new List<DisplayNode>();
            HashSet<String> seenNames = new HashSet<string>();
            // The current-format Node is used first, then the Arq 5 key. With neither, only names
            // from the previous record are listed.
            if (theDN.Node != null)
            {
                Tree tree = ArqAgentAPI.Shared.Tree(theDN.Node.TreeBlobLoc, _backupPlanUUID, _storageLocation.DbId.Value, _encryptionPassword, ref error);
                if (tree == null)
                {
                    return null;
                }
                foreach (String childNodeName in tree.ChildNodeNames)
                {
                    seenNames.Add(childNodeName);
                    Node node = tree.ChildNodeWithName(childNodeName);
                    Node previousNode = (previousTree != null ? previousTree.ChildNodeWithName(childNodeName) : null);
                    BlobKey arq5BlobKey = null;
                    Arq5Node arq5PreviousNode = null;
                    
                    // If the same-named child in the previous Arq 5 tree is a folder (IsTree), its
                    // first data blob key is passed where the root receives the previous Arq 5
                    // tree key. Otherwise the previous Arq 5 node itself is passed, which is null
                    // when the name is absent.
                    if (previousArq5Tree != null)
                    {
                        if (previousArq5Tree.GetChildNodeWithName(childNodeName) != null && previousArq5Tree.GetChildNodeWithName(childNodeName).IsTree)
                        {
                            arq5BlobKey = previousArq5Tree.GetChildNodeWithName(childNodeName).DataBlobKeys[0];
                        }
                        else
                        {
                            arq5PreviousNode = previousArq5Tree.GetChildNodeWithName(childNodeName);
                        }
                    }

                    DisplayNode dn = new DisplayNode(childNodeName, theDN.BackupRecordIsComplete, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent(theDN.RelativePath, childNodeName), node.Deleted, node, previousNode, null, arq5BlobKey, null, arq5PreviousNode);
                    children.Add(dn);
                }
            }
            else if (theDN.Arq5TreeBlobKey != null)
            {
                Arq5Tree arq5Tree = ArqAgentAPI.Shared.Arq5Tree(theDN.Arq5TreeBlobKey, _backupPlanUUID, _backupFolderUUID, _storageLocation.DbId.Value, _encryptionPassword, ref error);
                if (arq5Tree == null)
                {
                    return null;
                }
                foreach (String childNodeName in arq5Tree.ChildNodeNames)
                {
                    seenNames.Add(childNodeName);
                    Arq5Node node = arq5Tree.GetChildNodeWithName(childNodeName);
                    BlobKey arq5BlobKey = null;
                    // An Arq 5 folder's subtree key is the first entry of its DataBlobKeys; for
                    // files arq5BlobKey stays null.
                    if (node.IsTree)
                    {
                        arq5BlobKey = node.DataBlobKeys[0];
                    }
                    Arq5Node arq5PreviousNode = null;
                    if (previousArq5Tree != null)
                    {
                        arq5PreviousNode = previousArq5Tree.GetChildNodeWithName(childNodeName);
                    }
                    BlobKey arq5PreviousBlobKey = null;
                    if (arq5PreviousNode != null && arq5PreviousNode.IsTree)
                    {
                        arq5PreviousBlobKey = arq5PreviousNode.DataBlobKeys[0];
                    }
                    // Arq 5 children are never marked deleted and carry no current-format nodes.
                    DisplayNode dn = new DisplayNode(childNodeName, theDN.BackupRecordIsComplete, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent(theDN.RelativePath, childNodeName), false, null, null, arq5BlobKey, arq5PreviousBlobKey, node, arq5PreviousNode);
                    children.Add(dn);
                }
            }

            // Names found only in the previous record are appended, marked complete and not
            // deleted, with no current node. The previous Arq 5 tree is consulted for such names
            // only when no previous current-format tree was loaded.
            if (previousTree != null)
            {
                foreach (String childNodeName in previousTree.ChildNodeNames)
                {
                    if (!seenNames.Contains(childNodeName))
                    {
                        DisplayNode dn = new DisplayNode(childNodeName, true, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent(theDN.RelativePath, childNodeName), false, null, (previousTree != null ? previousTree.ChildNodeWithName(childNodeName) : null), null, null, null, null);
                        children.Add(dn);
                    }
                }
            }
            else if (previousArq5Tree != null)
            {
                foreach (String childNodeName in previousArq5Tree.ChildNodeNames)
                {
                    if (!seenNames.Contains(childNodeName))
                    {
                        BlobKey arq5BlobKey = null;
                        Arq5Node arq5PreviousNode = null;
                        if (previousArq5Tree.GetChildNodeWithName(childNodeName).IsTree)
                        {
                            arq5BlobKey = previousArq5Tree.GetChildNodeWithName(childNodeName).DataBlobKeys[0];
                        }
                        else
                        {
                            arq5PreviousNode = previousArq5Tree.GetChildNodeWithName(childNodeName);
                        }
                        DisplayNode dn = new DisplayNode(childNodeName, true, theDN.IsInitialBackupRecord, theDN.DiskIdentifier, Strings.GetStringByAppendingPathComponent(theDN.RelativePath, childNodeName), false, null, null, null, arq5BlobKey, null, arq5PreviousNode);
                        children.Add(dn);
                    }
                }
            }

            // Non-leaf items sort before leaves, then by name using an ordinal, case-insensitive
            // comparison. For example, folder "Z" and files "b" and "A" sort as "Z", "A", "b".
            children.Sort((DisplayNode x, DisplayNode y) =>
            {
                if ((!x.IsLeaf && y.IsLeaf))
                {
                    return -1;
                }
                else if ((x.IsLeaf && !y.IsLeaf))
                {
                    return 1;
                }
                else
                {
                    return String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
                }
            });

            return children;
        }
    }
}
