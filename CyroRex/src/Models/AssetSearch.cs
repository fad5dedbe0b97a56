/*
 * Holds one configured asset search: its name, label, schema and layer, and the fields it
 * searches, with no behaviour of its own.
 */
using System.Collections.Generic;

namespace CyroRex.Models
{
    /// <summary>
    /// Asset Search
    /// </summary>
    public class AssetSearch
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Schema { get; set; }
        public string Layer { get; set; }
        public GenericAssetSearch GenericAssetSearch { get; set; }
        public List<AssetSearchField> AssetSearchFields { get; set; }
    }
}
