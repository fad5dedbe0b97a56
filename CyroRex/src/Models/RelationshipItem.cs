/*
 * Groups the hierarchical result items related to one feature, identified by layer, object id,
 * layer URL and parent item.
 */
using CyroRex.Components;
using CyroRex.Utils;
using System.Collections.ObjectModel;

namespace CyroRex.Models
{
    public class RelationshipItem
    {
        public ObservableCollection<EFHierarchicalResultItem> Items { get; set; }

        public int LayerID { get; set; }

        public int ObjectID { get; set; }

        public string IdLayerUrl { get; set; }

        public int ParentItemId { get; set; }
    }
}
