/*
 * Holds the pieces of a Street View request as strings, each defaulting when not configured.
 */
using CyroRex.Models.Base;

namespace CyroRex.Models
{
    public class GoogleStreetViewToolSettings : ConfigurationSettingsBase
    {
        public string BasePath { get; set; } = "http://maps.google.com/maps?q=&amp;layer=c&amp;cbll=";
        public string cbpPath { get; set; } = "&cbp=";
        /// <summary>
        /// The angles, zoom, pitch and panorama values are kept as text.
        /// </summary>
        public string RotationAngle { get; set; } = "11";
        public string TiltAngle { get; set; } = "0";
        public string ZoomLevel { get; set; } = "0";
        public string Pitch { get; set; } = "0";
        public string PanoramaId { get; set; } = "0";

    }
}
