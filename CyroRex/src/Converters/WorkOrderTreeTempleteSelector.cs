/*
 * Picks a tree view row template by node depth: level 0 gets WorkOrderTreeNode1, level 1 gets
 * WorkOrderTreeNode2, and any other level gets WorkOrderTreeNode3.
 */
using CyroRex.Views.WorkOrderSummaryTreeTemplates;
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;

namespace CyroRex.Converters
{
    public class WorkOrderTreeTempleteSelector : DataTemplateSelector
    {
        public DataTemplate WorkOrderTreeNode1 { get; set; }
        public DataTemplate WorkOrderTreeNode2 { get; set; }
        public DataTemplate WorkOrderTreeNode3 { get; set; }

        /// <summary>
        /// Defaults build each template from its view type; the public setters let them be
        /// replaced.
        /// </summary>
        public WorkOrderTreeTempleteSelector()
        {
            WorkOrderTreeNode1 = new DataTemplate(typeof(WorkOrderTreeNode1));
            WorkOrderTreeNode2 = new DataTemplate(typeof(WorkOrderTreeNode2));
            WorkOrderTreeNode3 = new DataTemplate(typeof(WorkOrderTreeNode3));
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var node = item as TreeViewNode;
            // Items that are not a TreeViewNode get no template.
            if (node == null) return null;
            if (node.Level == 0)
                return WorkOrderTreeNode1;
            else if (node.Level == 1)
                return WorkOrderTreeNode2;
            return WorkOrderTreeNode3;
        }
    }
}
