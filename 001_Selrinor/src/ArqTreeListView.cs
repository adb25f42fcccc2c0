/*
 * Replaces the tree model of an ObjectListView TreeListView with a subclass that handles
 * collapsing a visible, expanded branch itself. It collapses the branch, rebuilds the flat list
 * and returns the model's row index.
 */
using BrightIdeasSoftware;

namespace Selrinor
{
    public class ArqTreeListView : TreeListView
    {
        public ArqTreeListView()
            : base()
        {
            // The factory is set before RegenerateTree, so the regenerated tree is a
            // FastCollapseTree.
            this.TreeFactory = (view) => { return new FastCollapseTree(view); };
            this.RegenerateTree();
        }

        class FastCollapseTree : Tree
        {
            public FastCollapseTree(TreeListView theTreeView) : base(theTreeView)
            {
            }

            public override int Collapse(object model)
            {
                // Collapse a visible, expanded branch directly and rebuild the list; otherwise defer to the base Tree.
                BrightIdeasSoftware.TreeListView.Branch br = this.GetBranch(model);
                if (br == null || !br.IsExpanded || !br.Visible)
                {
                    return base.Collapse(model);
                }
                int i = this.GetObjectIndex(model);
                // A negative index means the model is not in the displayed list, so the base Tree
                // handles it.
                if (i < 0)
                {
                    return base.Collapse(model);
                }
                br.Collapse();
                this.RebuildList();
                return i;
            }
        }
    }
}
