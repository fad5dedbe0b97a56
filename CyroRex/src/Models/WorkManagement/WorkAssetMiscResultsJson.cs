/*
 * Wraps a list of spatial scan results, each a data-contract record of a feature class name, an
 * integer distance and a found flag; the list starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyroRex.Models.WorkManagement
{
    public class WorkAssetMiscResultsJson
    {
        public List<SpatialScanResult> SpatialScanResults = new List<SpatialScanResult>();
    }

    [DataContract]
    public class SpatialScanResult
    {
        [DataMember]
        public string FeatureClass { get; set; }
        [DataMember]
        public int Distance { get; set; }
        [DataMember]
        public bool Found { get; set; }
    }
}
