/*
 * Pairs a geodatabase path string with an ArcGIS Runtime SyncGeodatabaseJob.
 */
using Esri.ArcGISRuntime.Tasks.Offline;

namespace CyroRex.Models
{
    public class EpochSyncGeodatabaseJob
    {
        public string GeodatabasePath { get; set; }
        public SyncGeodatabaseJob SyncGeodatabaseJob { get; set; }
    }
}
