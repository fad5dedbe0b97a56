using System;
using Esri.ArcGISRuntime.Data;

namespace CyroRex.Models.WorkManagement
{
    public static class WorkFeatureExtension
    {
        /// <summary>
        /// Returns the GlobalID of a work point, line or polygon feature, read from the global id
        /// field of the feature's own table.
        /// </summary>
        public static Guid WorkFeatureGuid(this Feature workFeature)
        {
            return (Guid)workFeature.Attributes[((ArcGISFeatureTable)workFeature.FeatureTable).GlobalIdField];
        }
    }
}
