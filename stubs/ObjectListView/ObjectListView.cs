// A small stand-in for BrightIdeasSoftware's ObjectListView, written for this project: the original
// library is not served here. ObjectListView fills a Windows Forms ListView (Details view) with one
// row per model object, each column showing the model's property named by the column's AspectName.
// TreeListView adds expandable rows: its Tree keeps a Branch per model, asks CanExpandGetter and
// ChildrenGetter for the children, and lists the expanded branches indented under their parents.
// Only the members the app calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    public class OLVColumn : ColumnHeader
    {
        public string AspectName { get; set; }
        public bool FillsFreeSpace { get; set; }
        public bool IsEditable { get; set; } = true;
        public bool Sortable { get; set; } = true;

        /// <summary>The cell text: the model's AspectName property, or "" when there is none.</summary>
        public string GetStringValue(object theModel)
        {
            if (theModel == null || string.IsNullOrEmpty(AspectName)) {
                return "";
            }
            PropertyInfo property = theModel.GetType().GetProperty(AspectName);
            object value = property == null ? null : property.GetValue(theModel, null);
            return value == null ? "" : value.ToString();
        }
    }

    public class OLVListItem : ListViewItem
    {
        public OLVListItem(object theRowObject)
        {
            RowObject = theRowObject;
        }

        public object RowObject { get; private set; }
    }

    public class ToolTipShowingEventArgs : EventArgs
    {
        public int ColumnIndex { get; internal set; }
        public object Model { get; internal set; }
        public OLVListItem Item { get; internal set; }
        /// <summary>The tooltip to show; null or empty shows none.</summary>
        public string Text { get; set; }
    }

    public class ObjectListView : ListView, ISupportInitialize
    {
        public enum ColumnSelectBehaviour { None, InlineMenu, Submenu, ModelDialog }

        private List<object> objects = new List<object>();
        private readonly ToolTip cellToolTip = new ToolTip();
        private ListViewItem toolTipItem;
        private int toolTipColumn = -1;
        private bool resizingColumns;

        public ObjectListView()
        {
            View = View.Details;
            FullRowSelect = true;
        }

        public List<OLVColumn> AllColumns { get; } = new List<OLVColumn>();
        public bool CellEditUseWholeCell { get; set; }
        public bool SelectColumnsOnRightClick { get; set; }
        public ColumnSelectBehaviour SelectColumnsOnRightClickBehaviour { get; set; }
        /// <summary>Kept for the designer: this list always holds its rows itself.</summary>
        public new bool VirtualMode { get; set; }

        public event EventHandler<ToolTipShowingEventArgs> CellToolTipShowing;

        /// <summary>The one selected row, or null when none or several are selected.</summary>
        public OLVListItem SelectedItem
        {
            get { return SelectedItems.Count == 1 ? SelectedItems[0] as OLVListItem : null; }
        }

        public IList<object> Objects
        {
            get { return objects; }
        }

        public virtual void SetObjects(IEnumerable theObjects)
        {
            objects = theObjects == null ? new List<object>() : theObjects.Cast<object>().ToList();
            BuildList();
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
            ResizeFreeSpaceFillingColumns();
        }

        /// <summary>The rows to show, in order.</summary>
        protected virtual IEnumerable<object> DisplayedObjects()
        {
            return objects;
        }

        /// <summary>Text put before the first column's value (the tree's indent and expander).</summary>
        protected virtual string FirstColumnPrefix(object theModel)
        {
            return "";
        }

        /// <summary>Rebuilds every row from the models, keeping the selected model selected.</summary>
        protected void BuildList()
        {
            object selected = SelectedItem == null ? null : SelectedItem.RowObject;
            BeginUpdate();
            Items.Clear();
            foreach (object model in DisplayedObjects()) {
                OLVListItem item = new OLVListItem(model);
                for (int i = 0; i < Columns.Count; i++) {
                    OLVColumn column = Columns[i] as OLVColumn;
                    string text = column == null ? "" : column.GetStringValue(model);
                    if (i == 0) {
                        item.Text = FirstColumnPrefix(model) + text;
                    } else {
                        item.SubItems.Add(text);
                    }
                }
                Items.Add(item);
                if (selected != null && object.Equals(model, selected)) {
                    item.Selected = true;
                }
            }
            EndUpdate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ResizeFreeSpaceFillingColumns();
        }

        protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
        {
            base.OnColumnWidthChanged(e);
            ResizeFreeSpaceFillingColumns();
        }

        /// <summary>The columns marked FillsFreeSpace share the width the other columns leave.</summary>
        private void ResizeFreeSpaceFillingColumns()
        {
            if (resizingColumns || View != View.Details) {
                return;
            }
            List<ColumnHeader> fillers = Columns.Cast<ColumnHeader>().Where(c => c is OLVColumn && ((OLVColumn)c).FillsFreeSpace).ToList();
            if (fillers.Count == 0) {
                return;
            }
            int fixedWidth = Columns.Cast<ColumnHeader>().Where(c => !fillers.Contains(c)).Sum(c => c.Width);
            int free = ClientSize.Width - fixedWidth;
            resizingColumns = true;
            foreach (ColumnHeader column in fillers) {
                column.Width = Math.Max(60, free / fillers.Count);
            }
            resizingColumns = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ListViewHitTestInfo hit = HitTest(e.Location);
            int column = hit.Item == null || hit.SubItem == null ? -1 : hit.Item.SubItems.IndexOf(hit.SubItem);
            if (hit.Item == toolTipItem && column == toolTipColumn) {
                return;
            }
            toolTipItem = hit.Item;
            toolTipColumn = column;
            string text = null;
            if (hit.Item != null && column >= 0 && CellToolTipShowing != null) {
                ToolTipShowingEventArgs args = new ToolTipShowingEventArgs();
                args.ColumnIndex = column;
                args.Item = hit.Item as OLVListItem;
                args.Model = args.Item == null ? null : args.Item.RowObject;
                CellToolTipShowing(this, args);
                text = args.Text;
            }
            cellToolTip.SetToolTip(this, string.IsNullOrEmpty(text) ? null : text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                cellToolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class TreeListView : ObjectListView
    {
        public delegate bool CanExpandGetterDelegate(object theModel);
        public delegate IEnumerable ChildrenGetterDelegate(object theModel);
        public delegate Tree TreeFactoryDelegate(TreeListView theView);

        private const string INDENT = "    ";

        public TreeListView()
        {
            RegenerateTree();
        }

        public CanExpandGetterDelegate CanExpandGetter { get; set; }
        public ChildrenGetterDelegate ChildrenGetter { get; set; }
        public TreeFactoryDelegate TreeFactory { get; set; }
        protected Tree TreeModel { get; private set; }

        /// <summary>Makes a new Tree (through TreeFactory when set) holding the current roots.</summary>
        public virtual void RegenerateTree()
        {
            TreeModel = TreeFactory == null ? new Tree(this) : TreeFactory(this);
            TreeModel.SetRoots(Objects);
        }

        public override void SetObjects(IEnumerable theRoots)
        {
            List<object> roots = theRoots == null ? new List<object>() : theRoots.Cast<object>().ToList();
            TreeModel.SetRoots(roots);
            base.SetObjects(roots);
        }

        public bool IsExpanded(object theModel)
        {
            Branch br = TreeModel.GetBranch(theModel);
            return br != null && br.IsExpanded;
        }

        public void Expand(object theModel)
        {
            TreeModel.Expand(theModel);
        }

        public void Collapse(object theModel)
        {
            TreeModel.Collapse(theModel);
        }

        public void ToggleExpansion(object theModel)
        {
            if (IsExpanded(theModel)) {
                Collapse(theModel);
            } else {
                Expand(theModel);
            }
        }

        protected override IEnumerable<object> DisplayedObjects()
        {
            return TreeModel.VisibleBranches.Select(br => br.Model);
        }

        protected override string FirstColumnPrefix(object theModel)
        {
            Branch br = TreeModel.GetBranch(theModel);
            if (br == null) {
                return "";
            }
            string indent = string.Concat(Enumerable.Repeat(INDENT, br.Level));
            return indent + (!br.CanExpand ? "   " : br.IsExpanded ? "-  " : "+  ");
        }

        internal void RebuildRows()
        {
            BuildList();
        }

        /// <summary>A click on a row's indent and expander, or a double click, opens or closes it.</summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            ListViewHitTestInfo hit = HitTest(e.Location);
            OLVListItem item = hit.Item as OLVListItem;
            if (item == null || hit.SubItem == null || item.SubItems.IndexOf(hit.SubItem) != 0) {
                return;
            }
            Branch br = TreeModel.GetBranch(item.RowObject);
            if (br == null) {
                return;
            }
            int expanderRight = item.Bounds.Left + TextRenderer.MeasureText(FirstColumnPrefix(item.RowObject), Font).Width;
            if (e.X <= expanderRight) {
                ToggleExpansion(item.RowObject);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            OLVListItem item = HitTest(e.Location).Item as OLVListItem;
            if (item != null) {
                ToggleExpansion(item.RowObject);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            OLVListItem item = SelectedItem;
            if (item == null) {
                return;
            }
            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Add) {
                Expand(item.RowObject);
                e.Handled = true;
            } else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Subtract) {
                Collapse(item.RowObject);
                e.Handled = true;
            }
        }

        /// <summary>The branches of a TreeListView, one per model met so far.</summary>
        public class Tree
        {
            protected TreeListView treeView;
            private readonly Dictionary<object, Branch> branches = new Dictionary<object, Branch>();
            private List<Branch> roots = new List<Branch>();
            private List<Branch> visible = new List<Branch>();

            public Tree(TreeListView theTreeView)
            {
                treeView = theTreeView;
            }

            internal TreeListView TreeView
            {
                get { return treeView; }
            }

            internal IEnumerable<Branch> VisibleBranches
            {
                get { return visible; }
            }

            public void SetRoots(IEnumerable theRoots)
            {
                branches.Clear();
                roots = new List<Branch>();
                foreach (object model in theRoots) {
                    roots.Add(BranchFor(model, null));
                }
                visible = Flatten(roots);
            }

            internal Branch BranchFor(object theModel, Branch theParent)
            {
                Branch br;
                if (!branches.TryGetValue(theModel, out br)) {
                    br = new Branch(this, theModel, theParent);
                    branches[theModel] = br;
                }
                return br;
            }

            public Branch GetBranch(object theModel)
            {
                Branch br;
                return theModel != null && branches.TryGetValue(theModel, out br) ? br : null;
            }

            /// <summary>The model's row index, or -1 when it is not listed.</summary>
            public int GetObjectIndex(object theModel)
            {
                Branch br = GetBranch(theModel);
                return br == null ? -1 : visible.IndexOf(br);
            }

            public virtual int Expand(object theModel)
            {
                Branch br = GetBranch(theModel);
                if (br == null || !br.CanExpand) {
                    return -1;
                }
                br.Expand();
                RebuildList();
                return GetObjectIndex(theModel);
            }

            public virtual int Collapse(object theModel)
            {
                Branch br = GetBranch(theModel);
                if (br == null || !br.IsExpanded) {
                    return -1;
                }
                br.Collapse();
                RebuildList();
                return GetObjectIndex(theModel);
            }

            /// <summary>Lists the roots and every expanded branch's children again, and shows them.</summary>
            public void RebuildList()
            {
                visible = Flatten(roots);
                treeView.RebuildRows();
            }

            private static List<Branch> Flatten(List<Branch> theBranches)
            {
                List<Branch> ret = new List<Branch>();
                foreach (Branch br in theBranches) {
                    ret.Add(br);
                    if (br.IsExpanded) {
                        ret.AddRange(Flatten(br.ChildBranches));
                    }
                }
                return ret;
            }
        }

        public class Branch
        {
            private readonly Tree tree;

            internal Branch(Tree theTree, object theModel, Branch theParent)
            {
                tree = theTree;
                Model = theModel;
                ParentBranch = theParent;
                Level = theParent == null ? 0 : theParent.Level + 1;
                ChildBranches = new List<Branch>();
            }

            public object Model { get; private set; }
            public Branch ParentBranch { get; private set; }
            public int Level { get; private set; }
            public bool IsExpanded { get; private set; }
            public List<Branch> ChildBranches { get; private set; }

            public bool CanExpand
            {
                get { return tree.TreeView.CanExpandGetter != null && tree.TreeView.CanExpandGetter(Model); }
            }

            /// <summary>True when every branch above this one is expanded.</summary>
            public bool Visible
            {
                get { return ParentBranch == null || (ParentBranch.IsExpanded && ParentBranch.Visible); }
            }

            /// <summary>Asks ChildrenGetter for the children each time the branch opens.</summary>
            public void Expand()
            {
                if (!CanExpand) {
                    return;
                }
                List<Branch> children = new List<Branch>();
                IEnumerable models = tree.TreeView.ChildrenGetter == null ? null : tree.TreeView.ChildrenGetter(Model);
                if (models != null) {
                    foreach (object model in models) {
                        children.Add(tree.BranchFor(model, this));
                    }
                }
                ChildBranches = children;
                IsExpanded = true;
            }

            public void Collapse()
            {
                IsExpanded = false;
            }
        }
    }
}
