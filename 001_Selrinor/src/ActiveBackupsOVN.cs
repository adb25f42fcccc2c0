/*
 * Keeps a non-selectable "Backup" node in the outline tree whose children are one ActiveBackupOVN
 * per active backup plan, held both in _children and as child tree nodes. Set rebuilds every child
 * from the plans, storage locations and latest activities it is given. BackupPlanWasAdded and
 * BackupPlanWasModified then apply single changes, and ActivityDidUpdate passes progress to the
 * child whose plan id matches. BackupPlanWithUUID searches the same children by plan UUID and
 * storage location.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Selrinor {
    public class ActiveBackupsOVN : OutlineViewNode {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private MainWindowController _mwc;
        private BufferedTreeView _sourceTreeView;
        /// <summary>
        /// Kept alongside _treeNode.Nodes: every add, remove or clear in this class touches both,
        /// so a child object and its tree node come and go together.
        /// </summary>
        private List<OutlineViewNode> _children;
        private TreeNode _treeNode;

        public ActiveBackupsOVN(MainWindowController theMWC, BufferedTreeView theSourceTreeView) {
            _mwc = theMWC;
            _sourceTreeView = theSourceTreeView;
            
            _children = new List<OutlineViewNode>();
            // Uses the Dots icon for both the normal and the selected image. Tag points back to
            // this object so code holding only the TreeNode can reach it.
            _treeNode = new TreeNode("Backup", TreeViewIcon.Dots.Index, TreeViewIcon.Dots.Index);
            _treeNode.Tag = this;
        }
        
        public void ActivityDidUpdate(Activity theActivity) {
            // Activities with no plan id are ignored. Otherwise only the first child with that
            // plan id gets the update: an activity for plan 7 reaches the ActiveBackupOVN whose
            // PlanDbId is 7, and the loop stops there.
            if (theActivity.BackupPlanDbId != null) {
                foreach (OutlineViewNode ovn in _children) {
                    // as yields null for children of any other type, and those children are
                    // skipped.
                    ActiveBackupOVN abOVN = ovn as ActiveBackupOVN;
                    if (abOVN != null) {
                        if (abOVN.BackupPlan.PlanDbId.Value == theActivity.BackupPlanDbId.Value) {
                            abOVN.ActivityDidUpdate(theActivity);
                            break;
                        }
                    }
                }
            }
        }
        
        public void RemoveAllChildren() {
            _treeNode.Nodes.Clear();
            _children.Clear();
        }
        
        /// <summary>
        /// Replaces every child, and inactive plans get no node. Failures are caught per plan, so
        /// one bad plan is logged and the rest still appear. A plan whose StorageLocationDbId is
        /// not a key of theStorageLocationsByDbId throws on the lookup below and is skipped this
        /// way.
        /// </summary>
        public void Set(List<BackupPlan> theBackupPlans, Dictionary<long, StorageLocation> theStorageLocationsByDbId, Dictionary<long, Activity> theLatestBackupActivityByPlanDbId) {
            // Remove any children that may already exist.
            _children.Clear();
            _treeNode.Nodes.Clear();
            
            // Create a child for each active backup plan.
            foreach (BackupPlan bp in theBackupPlans) {
                if (bp.Active) {
                    try {
                        StorageLocation sl = theStorageLocationsByDbId[bp.StorageLocationDbId.Value];
                        Activity latestActivity = null;
                        // A plan with no recorded activity gets a null latestActivity instead of
                        // failing the dictionary lookup.
                        if (theLatestBackupActivityByPlanDbId.ContainsKey(bp.PlanDbId.Value)) {
                            latestActivity = theLatestBackupActivityByPlanDbId[bp.PlanDbId.Value];
                        }
                        ActiveBackupOVN abovn = new ActiveBackupOVN(_mwc, _sourceTreeView, sl, bp, latestActivity);
                        _children.Add(abovn);
                        _treeNode.Nodes.Add(abovn.GetTreeNode());
                    } catch (Exception e) {
                        log.Error("exception creating ActiveBackupOVN: " + e.Message);
                        log.Debug(e.ToString());
                    }
                }
            }
        }
        
        /// <summary>
        /// Appends the new child, expands the parent so it shows, and makes the child the main
        /// window's selection.
        /// </summary>
        public void BackupPlanWasAdded(BackupPlan theBackupPlan, StorageLocation theSL, Activity theLatestActivity) {
            Program.CheckForMainThread();
            ActiveBackupOVN abovn = new ActiveBackupOVN(_mwc, _sourceTreeView, theSL, theBackupPlan, theLatestActivity);
            _children.Add(abovn);
            _treeNode.Nodes.Add(abovn.GetTreeNode());
            _treeNode.Expand();
            _mwc.SelectedOVN = abovn;
        }
        
        public void BackupPlanWasModified(BackupPlan theBackupPlan, StorageLocation theSL) {
            Program.CheckForMainThread();
            // Linear search. After the loop, index equals _children.Count when no child has the
            // plan's id, and the check below turns that into abovn == null.
            int index = 0;
            for (index = 0; index < _children.Count; index++) {
                OutlineViewNode ovn = _children[index];
                if (ovn is ActiveBackupOVN) {
                    if ((ovn as ActiveBackupOVN).BackupPlan.PlanDbId.Value == theBackupPlan.PlanDbId.Value) {
                        break;
                    }
                }
            }
            
            ActiveBackupOVN abovn = null;
            if (index != _children.Count) {
                abovn = _children[index] as ActiveBackupOVN;
            }
            
            // There are four cases. A plan not shown that is now active is added with no latest
            // activity; one not shown and inactive is left alone. A shown active plan has its plan
            // object replaced. A shown inactive plan is removed from both lists and the selection
            // is cleared.
            if (abovn == null) {
                // It's not yet active, but it may have just been enabled.
                if (theBackupPlan.Active) {
                    BackupPlanWasAdded(theBackupPlan, theSL, null);
                }
            } else {
                if (theBackupPlan.Active) {
                    // Just update the backup plan.
                    abovn.BackupPlan = theBackupPlan;
                } else {
                    // The backup was disabled. Remove it.
                    _children.RemoveAt(index);
                    _treeNode.Nodes.Remove(abovn.GetTreeNode());
                    _mwc.SelectedOVN = null;
                }
            }
        }
        
        /// <summary>
        /// Returns the first child's plan that matches both the UUID and the storage location id,
        /// or null if none does.
        /// </summary>
        public BackupPlan BackupPlanWithUUID(string thePlanUUID, long theStorageLocationDbId) {
            foreach (OutlineViewNode ovn in _children) {
                if (ovn is ActiveBackupOVN) {
                    ActiveBackupOVN abovn = ovn as ActiveBackupOVN;
                    if (abovn.BackupPlan.PlanUUID.Equals(thePlanUUID)) {
                        if (abovn.BackupPlan.StorageLocationDbId.Value == theStorageLocationDbId) {
                            return abovn.BackupPlan;
                        }
                    }
                }
            }
            return null;
        }
        
        #region OutlineViewNode
        public void DidCollapse() {
        }
        
        public void DidExpand(MainWindowController theMWC) {
        }
        
        public TreeNode GetTreeNode() {
            return _treeNode;
        }
        
        /// <summary>
        /// The group node itself can never be selected, and its expand, collapse and select hooks
        /// do nothing.
        /// </summary>
        public bool IsSelectable() {
            return false;
        }
        
        public void WasSelected() {
        }
        
        public void WillExpand() {
        }
        
        public void DidExpand() {
        }
        
        public void WillCollapse() {
        }
        #endregion
    }
}
