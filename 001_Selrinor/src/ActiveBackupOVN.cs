/*
 * Wraps one backup plan as a tree-view node whose icon reflects the plan's latest activity. The
 * constructor builds the TreeNode, named after the plan with a " (managed)" suffix for managed
 * plans, and points its Tag back at this object. ActivityDidUpdate swaps in a newer activity and
 * refreshes the icon through SetTreeNodeIcon. Setting BackupPlan renames the node. Both paths
 * invalidate the shared source tree view so it repaints.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Selrinor
{
    public class ActiveBackupOVN : OutlineViewNode
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        MainWindowController _mwc;
        BufferedTreeView _sourceTreeView;
        StorageLocation _storageLocation;
        Activity _activity;
        TreeNode _treeNode;
        BackupPlan _backupPlan;

        public ActiveBackupOVN(MainWindowController theMWC, BufferedTreeView theSourceTreeView, StorageLocation theSL, BackupPlan theBackupPlan, Activity theLatestActivity)
        {
            _mwc = theMWC;
            _sourceTreeView = theSourceTreeView;
            _storageLocation = theSL;
            _backupPlan = theBackupPlan;
            _activity = theLatestActivity;

            // The checks run in priority order: no activity, then errors, then aborted, then
            // unfinished, else success. For example, an activity with ErrorCount 2 that was also
            // aborted shows an exclamation icon, because errors are tested first.
            TreeViewIcon icon = TreeViewIcon.CheckCircle;
            if (_activity == null)
            {
                icon = TreeViewIcon.MinusCircle;
            }
            else if (_activity.ErrorCount > 0)
            {
                icon = _activity.MaxErrorSeverity == ActivityErrorSeverity.High ? TreeViewIcon.ExclamationCircle : TreeViewIcon.ExclamationCircleOrange;
            }
            else if (_activity.Aborted)
            {
                icon = TreeViewIcon.MinusCircle;
            }
            else if (!_activity.FinishedDateUtc.HasValue)
            {
                icon = TreeViewIcon.PlayCircle;
            }

            string name = this.BackupPlan.Name;
            if (this.BackupPlan.Managed)
            {
                name += " (managed)";
            }
            _treeNode = new TreeNode(name, icon.Index, icon.Index);
            // Tag points back to this object, so code holding only the TreeNode can reach the plan
            // and its activity.
            _treeNode.Tag = this;

            this.SetTreeNodeIcon();
        }


        /// <summary>
        /// The node keeps only the activity passed here, and the icon is recomputed from it at
        /// once.
        /// </summary>
        public void ActivityDidUpdate(Activity theActivity)
        {
            _activity = theActivity;
            this.SetTreeNodeIcon();
        }

        public BackupPlan BackupPlan
        {
            get
            {
                return _backupPlan;
            }
            set
            {
                // The setter reads _treeNode, which the constructor creates, so the node text
                // stays in step with the plan name.
                _backupPlan = value;
                string name = _backupPlan.Name;
                if (_backupPlan.Managed)
                {
                    name += " (managed)";
                }
                _treeNode.Text = name;
                _sourceTreeView.Invalidate();
            }
        }


        #region OutlineViewNode

        /// <summary>
        /// The expand, collapse and selection callbacks below have empty bodies, so this node
        /// reacts to none of them.
        /// </summary>
        public void DidCollapse()
        {
        }


        public void DidExpand(MainWindowController theMWC)
        {
        }


        public TreeNode GetTreeNode()
        {
            return _treeNode;
        }


        public bool IsSelectable()
        {
            return true;
        }


        public void WasSelected()
        {
        }


        public void WillExpand()
        {
        }


        public void DidExpand()
        {
        }


        public void WillCollapse()
        {
        }


        #endregion

        #region private
        /// <summary>
        /// Repeats the constructor's priority rules. Image indices are written only when they
        /// change, but the view is invalidated on every call.
        /// </summary>
        private void SetTreeNodeIcon()
        {
            TreeViewIcon icon = TreeViewIcon.CheckCircle;
            if (_activity == null)
            {
                icon = TreeViewIcon.MinusCircle;
            }
            else if (_activity.ErrorCount > 0)
            {
                icon = _activity.MaxErrorSeverity == ActivityErrorSeverity.High ? TreeViewIcon.ExclamationCircle : TreeViewIcon.ExclamationCircleOrange;
            }
            else if (_activity.Aborted)
            {
                icon = TreeViewIcon.MinusCircle;
            }
            else if (!_activity.FinishedDateUtc.HasValue)
            {
                icon = TreeViewIcon.PlayCircle;
            }

            if (_treeNode.ImageIndex != icon.Index)
            {
                _treeNode.ImageIndex = icon.Index;
                _treeNode.SelectedImageIndex = icon.Index;
            }
            _sourceTreeView.Invalidate();
        }
        #endregion
    }
}
