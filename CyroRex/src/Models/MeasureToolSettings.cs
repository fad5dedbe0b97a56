using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    /// <summary>
    /// Settings for the measure tool: visibility, azimuth display, reverse geocode tolerance and
    /// the list of available units.
    /// </summary>
    public class MeasureToolSettings
    {
        public bool Visible { get; set; }
        public int ReverseGeocodeTolerance { get; set; }
        public bool ShowAzimuth { get; set; }
        public List<MeasureObject> MeasureObjects { get; set; }
    }
}
