/*
 * Data holder with a master geodatabase dictionary, lists of available and removed incremental
 * files, and an int-to-double dictionary.
 */
using System.Collections.Generic;
#pragma warning disable IDE0060 // Remove unused parameter
namespace CyroRex.Components.IncrementalData
{
    public class ServerFileTrackingData
    {
        public Dictionary<string, object> MasterGeodatabase { get; set; }
        public List<IncramentalFile> AvailableIncrementalFiles { get; set; }
        public List<IncramentalFile> RemovedIncrementalFiles { get; set; }

        public Dictionary<int, double> LayerServerGens { get; set; }
    }
}
#pragma warning restore IDE0060 // Remove unused parameter
