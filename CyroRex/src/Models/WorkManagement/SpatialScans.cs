/*
 * Groups SpatialScan entries with flags for notifying and capturing results; the list is a public
 * DataMember field created empty, so it serializes alongside the properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyroRex.Models.WorkManagement
{
    [DataContract]
    public class SpatialScans : NotifyBase
    {
        #region Constructors
        public SpatialScans() : base(string.Empty) { }
        #endregion

        #region Properties

        [DataMember]
        public bool NotifyUser { get; set; }

        [DataMember]
        public bool CaptureResults { get; set; }

        [DataMember]
        public List<SpatialScan> SpatialScan = new List<SpatialScan>();

        #endregion
    }
}
