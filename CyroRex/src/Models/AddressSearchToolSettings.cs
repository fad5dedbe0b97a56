namespace CyroRex.Models
{
    /// <summary>
    /// There are no defaults here. Numbers start at 0, strings at null and Visible at false until
    /// configuration sets them.
    /// </summary>
    public class AddressSearchToolSettings
    {
        /// <summary>
        /// Minimum distance between multiple address hits for a composite address search.
        /// A composite address search is a search that uses multiple parts of an address, 
        /// ie. house number, street name, city, etc.
        /// </summary>
        public int ReverseGeocodeTolerance { get; set; }

        /// <summary>
        /// Zoom scale after a successful search.
        /// </summary>
        public double ZoomScale { get; set; }

        /// <summary>
        /// Driving directions will be stored in this relative filepath.
        /// </summary>
        public string DrivingDirectionsFile { get; set; }

        /// <summary>
        /// Relative path to image files.
        /// </summary>
        public string RouteImagesLocation { get; set; }

        public bool Visible { get; set; }
    }
}
