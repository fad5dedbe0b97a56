// Stand-in for Syncfusion's tree view engine: a node of the tree, whose level is its depth.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Syncfusion.TreeView.Engine
{
    public class TreeViewNode
    {
        TreeViewNode parentNode;

        public TreeViewNode()
        {
            ChildNodes = new ChildNodeCollection(this);
        }

        /// <summary>Adding a node here makes this node its parent.</summary>
        public IList<TreeViewNode> ChildNodes { get; }

        /// <summary>0 for a root node, one more than its parent's for any other.</summary>
        public int Level => parentNode == null ? 0 : parentNode.Level + 1;

        sealed class ChildNodeCollection : Collection<TreeViewNode>
        {
            readonly TreeViewNode owner;

            public ChildNodeCollection(TreeViewNode owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, TreeViewNode item)
            {
                item.parentNode = owner;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, TreeViewNode item)
            {
                this[index].parentNode = null;
                item.parentNode = owner;
                base.SetItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].parentNode = null;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (var item in this)
                    item.parentNode = null;
                base.ClearItems();
            }
        }
    }
}
