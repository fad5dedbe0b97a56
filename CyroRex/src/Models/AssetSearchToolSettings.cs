using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    /// <summary>
    /// ZoomScale is an int here but a double in AddressSearchToolSettings. ExclusionFields entries
    /// are read as Field elements.
    /// </summary>
    public class AssetSearchToolSettings
    {
        /// <summary>
        /// Visibility of tool
        /// </summary>
        public bool Visible { get; set; }
        /// <summary>
        /// Zoomscale after search.
        /// </summary>
        public int ZoomScale { get; set; }
        /// <summary>
        /// Max Records to be returned from a search
        /// </summary>
        public int MaxRecords { get; set; }
        /// <summary>
        /// Uncertainty factor for composite address search
        /// </summary>
        public int ReverseGeocodeTolerance { get; set; }
        /// <summary>
        /// List of Searches
        /// </summary>
        public List<AssetSearch> AssetSearches { get; set; }

        /// <summary>
        /// Fields to omit from search.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "Field")]
        public List<string> ExclusionFields { get; set; }

        /// <summary>
        /// The initializer keeps this true when configuration leaves it out.
        /// </summary>
        public bool IsAlphabeticalSort { get; set; } = true;
    }
}
