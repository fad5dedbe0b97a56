/*
 * Names a geofence layer, its tolerance (10 by default) and a warning field.
 */
namespace CyroRex.Models
{
    public class GeoFenceLayer
    {
        public string Name { get; set; }
        public double Tolerance { get; set; } = 10;
        public string WarningField { get; set; }
    }
}
