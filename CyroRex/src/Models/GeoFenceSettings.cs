/*
 * Holds three geofence on/off flags (fence, text-to-speech, tolerance polygon) and a list of
 * GeoFenceLayer entries.
 */
using System.Collections.Generic;

namespace CyroRex.Models
{
    public class GeoFenceSettings
    {
        public bool GeoFenceMe { get; set; }
        public bool TextToSpeech { get; set; }
        public bool ShowTolerancePolygon { get; set; }
        public List<GeoFenceLayer> GeoFenceLayers { get; set; }
    }
}
