/*
 * Tree node for one storage location whose children are backup set nodes built from per-plan
 * summaries fetched from the agent. The children load lazily. A loading placeholder shows until
 * DidExpand fetches summaries on a worker thread, or until BackgroundLoadChildren fetches them on
 * the caller's thread; DidCollapse drops them again, so the next expand refetches. While
 * _loadingNode is non-null, the update methods ignore incoming events because there are no
 * children to patch. Once loaded, they route each event to the backup set with the matching UUID.
 * For Arq Premium locations the node also totals stored sizes in the background and shows the
 * total as a bracketed suffix on the title.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resources = Arq.Properties.Resources;
using System.Reflection;
using log4net;

namespace Selrinor
{
    internal class StorageLocationOVN : OutlineViewNode
    {
        public StorageLocationOVN(MainWindowController theMWC, StorageLocation theSL)
        {
            this._mwc = theMWC;

            // Same title rule as the StorageLocation setter. The title is built here because the
            // tree node must exist before the setter writes its text.
            string title = theSL.Name;
            if (theSL.Managed)
            {
                title += " (managed)";
            }

            TreeViewIcon icon = TreeViewIcon.TreeViewIconForProviderType(theSL.ProviderType);
            this._treeNode = new TreeNode(title, icon.Index, icon.Index);
            this._treeNode.Tag = this;

            // The placeholder gives the collapsed node an expand arrow and marks the children as
            // not loaded.
            this._loadingNode = new LoadingNode();
            this._treeNode.Nodes.Add(this._loadingNode.GetTreeNode());

            this.StorageLocation = theSL;
        }

        /// <summary>
        /// Blocking check of the token for OAuth-backed providers; other providers, or a null
        /// provider type, return true without a call. Returns false when the agent call fails or
        /// when the token is invalid, but only the invalid case starts the revoked-access flow,
        /// which is posted to the UI thread.
        /// </summary>
        public bool TestOAuthStorageLocation()
        {
            string pt = this._storageLocation.ProviderType;
            if (pt != null && (pt.Equals(ProviderType.DROPBOX)
                || pt.Equals(ProviderType.GOOGLE_DRIVE)
                || pt.Equals(ProviderType.GOOGLE_CLOUD_STORAGE)
                || pt.Equals(ProviderType.ONE_DRIVE)
                || pt.Equals(ProviderType.SHARE_POINT)
                || pt.Equals(ProviderType.PCLOUD)
                || pt.Equals(ProviderType.ARQ_PREMIUM)))
            {
                FError testError = null;
                FError transactionError = null;
                // DbId must have a value, because reading Value on an empty nullable throws.
                bool? ret = ArqAgentAPI.Shared.OAuthTokenIsValidForStorageLocationDbId(this._storageLocation.DbId.Value, ref testError, ref transactionError);
                // Null means the check itself failed, so transactionError, not testError, holds
                // the cause.
                if (ret == null)
                {
                    log.Error("error checking OAuth token validity: " + transactionError);
                    return false;
                }
                if (!(bool)ret)
                {
                    // The posted delegate reads these locals, so it uses the values from this
                    // moment even if the fields change before it runs.
                    StorageLocation sl = this._storageLocation;
                    TreeNode tn = this._treeNode;
                    FError err = testError;
                    MainForm.Shared.BeginInvoke(new System.Action(delegate() {
                        this._mwc.AccessWasRevokedForStorageLocation(sl, tn, err);
                    }));
                    return false;
                }
            }
			return true;
		}

        // getters and setters
        public List<OutlineViewNode> Children
        {
            // Null after DidCollapse until the children are loaded again.
            get { return this._children; }
        }

        public StorageLocation StorageLocation
        {
            get
            {
                return this._storageLocation;
            }
            // Rebuilding the title from the name drops any size suffix added by UpdateBadgeText
            // until the next size fetch.
            set
            {
                this._storageLocation = value;

                String title = this._storageLocation.Name;
                if (this._storageLocation.Managed)
                {
                    title += " (managed)";
                }
                this._treeNode.Text = title;
            }
        }

        // updates
        public void BackupSetWasDeleted(String theBackupSetUUID)
        {
            // Removes the first matching child and its tree node together, so both lists keep the
            // same order; a UUID with no match changes nothing.
            if (this._loadingNode == null)
            {
                for (int i = 0; i < this._children.Count; i++)
                {
                    // Every child is expected to be a BackupSetOVN; the cast yields null for
                    // anything else.
                    BackupSetOVN bsNode = this._children[i] as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(theBackupSetUUID))
                    {
                        this._treeNode.Nodes.Remove(bsNode.GetTreeNode());
                        this._children.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Marks the matching backup set as recovered instead of removing or rebuilding it.
        /// </summary>
        public void BackupSetWasRecovered(String theBackupSetUUID)
        {
            if (this._loadingNode == null)
            {
                foreach (OutlineViewNode node in this._children)
                {
                    BackupSetOVN bsNode = node as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(theBackupSetUUID))
                    {
                        bsNode.MarkAsRecovered();
                        break;
                    }
                }
            }
        }

        public void BackupRecordWasDeleted(String theBackupSetUUID, String theBackupFolderUUID, DateTime theCreationDateUtc)
        {
            if (this._loadingNode == null)
            {
                for (int i = 0; i < this._children.Count; i++)
                {
                    BackupSetOVN bsNode = this._children[i] as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(theBackupSetUUID))
                    {
                        // Only the matching set is told; it finds the record by folder UUID and
                        // creation date.
                        bsNode.BackupRecordWasDeletedForBackupFolderUUID(theBackupFolderUUID, theCreationDateUtc);
                        break;
                    }
                }
            }
        }

        public void BackupFolderWasDeleted(String theBackupSetUUID, String theBackupFolderUUID)
        {
            if (this._loadingNode == null)
            {
                for (int i = 0; i < this._children.Count; i++)
                {
                    BackupSetOVN bsNode = this._children[i] as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(theBackupSetUUID))
                    {
                        bsNode.BackupFolderWasDeletedForBackupFolderUUID(theBackupFolderUUID);
                        break;
                    }
                }
            }
        }

        public void BackupRecordWasCreated(JObject theJSON)
        {
            if (this._loadingNode == null)
            {
                // The record JSON names its plan, and that UUID is matched against each set's
                // UUID.
                String backupPlanUUID = JObjects.StringValue(theJSON, "backupPlanUUID");
                for (int i = 0; i < this._children.Count; i++)
                {
                    BackupSetOVN bsNode = this._children[i] as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(backupPlanUUID))
                    {
                        bsNode.BackupRecordWasCreatedWithJSON(theJSON);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adding a plan whose UUID is already shown is handled as a modification, so a duplicate
        /// add event does not create a second node.
        /// </summary>
        public void BackupPlanWasAdded(BackupPlan theBackupPlan, Activity theLatestActivity)
        {
            if (this._loadingNode == null)
            {
                bool isNew = true;
                String backupPlanUUID = theBackupPlan.PlanUUID;
                for (int i = 0; i < this._children.Count; i++)
                {
                    BackupSetOVN bsNode = this._children[i] as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(backupPlanUUID))
                    {
                        isNew = false;
                        bsNode.BackupPlanWasModified(theBackupPlan);
                        break;
                    }
                }
                if (isNew)
                {
                    // New sets go at the end of the list, not at the UUID-sorted position a fresh
                    // load would give them.
                    BackupSetOVN newBSNode = new BackupSetOVN(this._mwc, this._storageLocation, theBackupPlan);
                    this._children.Add(newBSNode);
                    this.GetTreeNode().Nodes.Add(newBSNode.GetTreeNode());
                }
            }
        }

        public void BackupPlanWasModified(BackupPlan theBackupPlan)
        {
            if (this._loadingNode == null)
            {
                String backupPlanUUID = theBackupPlan.PlanUUID;
                for (int i = 0; i < this._children.Count; i++)
                {
                    BackupSetOVN bsNode = this._children[i] as BackupSetOVN;
                    if (bsNode.BackupSetUUID.Equals(backupPlanUUID))
                    {
                        bsNode.BackupPlanWasModified(theBackupPlan);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only Arq Premium locations react. A finished delete always refreshes the stored size,
        /// while a backup activity refreshes it at most once per 60 seconds.
        /// </summary>
        public void ActivityDidUpdate(Activity theActivity)
        {
            if (!_storageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM))
                return;

            if (theActivity.ActivityType.Equals("delete"))
            {
                if (theActivity.FinishedDateUtc != null)
                {
                    FetchStoredSizeInBackground();
                }
            }

            if (theActivity.ActivityType.Equals("backup"))
            {
                // Example: if the last fetch was 30 seconds ago, this one is skipped; at 60
                // seconds or more, or with no fetch yet, it runs. Any fetch, including one after a
                // delete, restarts the 60-second window.
                if (!_lastFetchStoredSizeDate.HasValue || (DateTime.UtcNow - _lastFetchStoredSizeDate.Value).TotalSeconds >= 60)
                {
                    FetchStoredSizeInBackground();
                }
            }
        }

        public void FetchStoredSizeInBackground()
        {
            if (!_storageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM))
                return;

            // The timestamp is set before the worker starts, so the throttle counts from the
            // request even if the request later fails.
            _lastFetchStoredSizeDate = DateTime.UtcNow;
            // Read on the calling thread so the worker does not touch _storageLocation.
            long slDbId = _storageLocation.DbId.Value;

            new Thread(() =>
            {
                try
                {
                    FError error = null;
                    // Here the summaries are used only for their plan UUID keys.
                    JObject backupSummariesByPlanUUID = ArqAgentAPI.Shared.BackupSummariesByPlanUUIDForStorageLocationDbId(slDbId, ref error);
                    if (backupSummariesByPlanUUID == null)
                    {
                        log.Error("failed to fetch backup summaries for premium size: " + error);
                        return;
                    }
                    ulong total = 0;
                    foreach (JProperty p in backupSummariesByPlanUUID.Properties())
                    {
                        ArqAgentAPI agentAPI = ArqAgentAPI.Shared;
                        FError err = null;

                        JObject json = agentAPI.ArqPremiumStoredSize(p.Name, ref err);
                        // A plan whose size request fails is logged and left out, so the badge
                        // then shows a partial total.
                        if (json != null)
                        {
                            total += (ulong)json.Value<long>("totalStoredSize");
                        }
                        else
                        {
                            log.Error("failed to get stored size for plan " + p.Name + ": " + err);
                        }
                    }

                    // The badge is written on the UI thread.
                    MainForm.Shared.BeginInvoke(new Action(() =>
                    {
                        this.UpdateBadgeText(total);
                    }));
                }
                catch (Exception e)
                {
                    log.Error("Error fetching Arq Premium stored sizes: " + e.Message);
                }
            }).Start();
        }

        /// <summary>
        /// Rebuilds the whole title from the name each time, so repeated calls replace the suffix
        /// instead of stacking suffixes. Example: a managed location named Backups becomes "Backups
        /// (managed) [size]".
        /// </summary>
        public void UpdateBadgeText(ulong totalBytes)
        {
            string str = ByteSize.GetDescriptionForSize(totalBytes);
            string suffix = " [" + str + "]";

            string baseName = _storageLocation.Name;
            if (_storageLocation.Managed)
            {
                baseName += " (managed)";
            }

            _treeNode.Text = baseName + suffix;
        }

        /// <summary>
        /// Loads children on the calling thread and suits a non-UI thread, since it blocks in
        /// Invoke while the UI thread rebuilds the tree nodes. Returns true at once if the children
        /// are already loaded. On a failed fetch it returns false and leaves the placeholder in
        /// place, with the cause in error.
        /// </summary>
        public bool BackgroundLoadChildren(ref FError error)
        {
            if (this._loadingNode != null)
            {
                JObject json = this.Load(ref error);
                if (json == null)
                {
                    return false;
                }

                // Clearing the placeholder marks the node as loaded for the update methods and for
                // DidExpand.
                this._loadingNode = null;
                this._children = new List<OutlineViewNode>();
                List<String> backupPlanUUIDs = new List<String>(from p in json.Properties() select p.Name);
                // Sorting by plan UUID gives the same child order on every reload.
                backupPlanUUIDs.Sort();
                foreach (String backupPlanUUID in backupPlanUUIDs)
                {
                    JObject summaryJSON = json[backupPlanUUID] as JObject;
                    BackupSetOVN bsNode = new BackupSetOVN(this._mwc, this._storageLocation, backupPlanUUID, summaryJSON);
                    this._children.Add(bsNode);
                }
                MainForm.Shared.Invoke(new System.Action(delegate() {
                    this._treeNode.Nodes.Clear();
                    foreach (OutlineViewNode node in this._children)
                    {
                        this._treeNode.Nodes.Add(node.GetTreeNode());
                    }
                }));
            }
            return true;
        }

        // OutlineViewNode methods:
        public void DidCollapse()
        {
            // Discards the loaded children and restores the placeholder, so each expand fetches
            // fresh summaries and update events are ignored while the node is collapsed.
            this._treeNode.Nodes.Clear();
            this._children = null;
            this._loadingNode = new LoadingNode();
            this._treeNode.Nodes.Add(this._loadingNode.GetTreeNode());
        }
        public TreeNode GetTreeNode()
        {
            return this._treeNode;
        }
        public bool IsSelectable()
        {
            return true;
        }
        public void WasSelected() {}
        public void WillExpand() {}
        /// <summary>
        /// Fetches summaries on a worker thread and applies the result on the UI thread; a node
        /// that is already loaded does not fetch again.
        /// </summary>
        public void DidExpand()
        {
            if (this._loadingNode != null)
            {
                new Thread(delegate() {
                    FError error = null;
                    JObject summaries = this.Load(ref error);
                    MainForm.Shared.Invoke(new System.Action(delegate() {

                        try
                        {
                            if (summaries == null)
                            {
                                // A failed load collapses the node so the placeholder is not left
                                // open.
                                this._treeNode.Collapse();
                                // Google Cloud Storage 401 and access-denied errors become
                                // access-revoked errors, so they take the revoked-access path
                                // below rather than the generic error sheet.
                                if (error.IsErrorWithDomainAndCode(GoogleCloudStorageConstants.ErrorDomain, 401))
                                {
                                    error = new FError(GoogleCloudStorageConstants.ErrorDomain, FError.ERROR_ACCESS_REVOKED, "Google Cloud Storage access is invalid");
                                }
                                if (error.IsErrorWithDomainAndCode(GoogleCloudStorageConstants.ErrorDomain, FError.ERROR_ACCESS_DENIED))
                                {
                                    error = new FError(GoogleCloudStorageConstants.ErrorDomain, FError.ERROR_ACCESS_REVOKED, "Google Cloud Storage access has insufficient permission");
                                }
                                if (error.Code == FError.ERROR_ACCESS_REVOKED)
                                {
                                    this._mwc.AccessWasRevokedForStorageLocation(this._storageLocation, this._treeNode, error);
                                }
                                else
                                {
                                    this._mwc.ShowErrorSheetWithMessageTextAndInformativeText("Error", error.Description);
                                }
                            }
                            else
                            {
                                // Same build as BackgroundLoadChildren, but done entirely on the
                                // UI thread, adding each tree node as its child is created.
                                this._loadingNode = null;
                                this._treeNode.Nodes.Clear();
                                List<String> backupPlanUUIDs = new List<String>();
                                foreach (KeyValuePair<String, JToken> kvp in summaries)
                                {
                                    String backupPlanUUID = kvp.Key;
                                    backupPlanUUIDs.Add(backupPlanUUID);
                                }
                                backupPlanUUIDs.Sort();
                                this._children = new List<OutlineViewNode>();
                                foreach (String backupPlanUUID in backupPlanUUIDs)
                                {
                                    JObject summaryJSON = summaries[backupPlanUUID] as JObject;
                                    BackupSetOVN bsNode = new BackupSetOVN(this._mwc, this._storageLocation, backupPlanUUID, summaryJSON);
                                    this._children.Add(bsNode);
                                    this._treeNode.Nodes.Add(bsNode.GetTreeNode());
                                }
                                // Starts the size badge fetch after the children appear; for
                                // non-Premium locations it returns at once.
                                FetchStoredSizeInBackground();
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions inside the UI-thread handler are logged and not rethrown.
                            log.Error("DidExpand: " + e.Message);
						}
                    }));
                }).Start();
            }
        }
        public void WillCollapse() {}

        // privates
        private JObject Load(ref FError error)
        {
            // Blocking agent call that returns summaries keyed by plan UUID, or null with error
            // set.
            return ArqAgentAPI.Shared.BackupSummariesByPlanUUIDForStorageLocationDbId(this._storageLocation.DbId.Value, ref error);
        }
        
        private MainWindowController _mwc;
        
        private TreeNode _treeNode;
        private LoadingNode _loadingNode;
        
        private List<OutlineViewNode> _children;
        
        private StorageLocation _storageLocation;

        /// <summary>
        /// Null until the first size fetch, which lets the first backup activity fetch right away.
        /// </summary>
        private DateTime? _lastFetchStoredSizeDate;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
