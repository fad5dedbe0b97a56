/*
 * Holds settings for a work order type: a string-keyed display field map, a flag for adding
 * features to completed work, and units text.
 */
using System.Collections.Generic;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderTypeSettings
    {
        public Dictionary<string, string> DisplayField { get; set; }

        public bool CanAddWorkFeatureToCompletedWork { get; set; }
        public string Units { get; set; }
    }
}
