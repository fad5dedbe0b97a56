/*
 * Holds a list of zone features with a zone reference type string.
 */
using Esri.ArcGISRuntime.Data;

using System.Collections.Generic;

namespace CyroRex.Models
{
    public class RetrievedZones
    {
        public List<Feature> ZoneFeatures { get; set; }
        public string ZoneRefType { get; set; }
    }
}
