/*
 * Pairs a title with a dictionary of feature attribute values keyed by name.
 */
using System.Collections.Generic;

namespace CyroRex.Models.WorkManagement
{
    public class WorkAssetSettings
    {
        public string Title { get; set; }
        public Dictionary<string, object> FeatureAttributes { get; set; }
    }
}
