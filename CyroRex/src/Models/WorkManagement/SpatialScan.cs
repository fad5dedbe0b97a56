/*
 * Holds one serializable scan rule: a feature class, a field and value to match, a distance with a
 * units string, and a message text, each marked DataMember.
 */
using System.Runtime.Serialization;

namespace CyroRex.Models.WorkManagement
{
    [DataContract]
    public class SpatialScan : NotifyBase 
    {

        #region Constructors
        public SpatialScan() : base(string.Empty) { }
        #endregion

        #region Properties

        [DataMember]
        public string FeatureClass { get; set; }

        [DataMember]
        public string Field { get; set; }

        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Whole numbers only; the unit travels separately as free text in Units and is not checked
        /// here.
        /// </summary>
        [DataMember]
        public int Distance { get; set; }

        [DataMember]
        public string Units { get; set; }

        [DataMember]
        public string NotifyMessage { get; set; }

        #endregion
    }
}
