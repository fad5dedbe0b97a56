/*
 * Holds geocoding and routing settings: locator sources, a routing geodatabase and network name,
 * candidate limits, and one configurable text value for each kind of driving maneuver.
 */
namespace CyroRex.Models
{
    public class LocationStallionSettings
    {
        public string LocatorHolderMMPK { get; set; }
        public string NetworkDataDirectory { get; set; }
        public string LocalLocator { get; set; }
        public string OnlineLocator { get; set; }
        public string RoutingGeodatabase { get; set; }
        public string RoutingNetworkName { get; set; }

        /// <summary>
        /// Search limits for geocoding: lowest accepted score, most candidates returned, and the
        /// tolerance for reverse geocoding.
        /// </summary>
        public int MinScore { get; set; }
        public int MaxLocations { get; set; }
        public int ReverseGeocodeTolerance { get; set; }

        /// <summary>
        /// One value per maneuver kind, in a right-hand set and a left-hand set, plus stop, end,
        /// straight and roundabout.
        /// </summary>
        public string Depart { get; set; }
        public string Turn_right { get; set; }
        public string Ramp_right { get; set; }
        public string Fork_right { get; set; }
        public string Bear_right { get; set; }
        public string Keep_right { get; set; }

        public string Turn_left { get; set; }
        public string Ramp_left { get; set; }
        public string Fork_left { get; set; }
        public string Bear_left { get; set; }
        public string Keep_left { get; set; }

        public string Stop { get; set; }

        public string End { get; set; }

        public string Straight { get; set; }

        public string Roundabout { get; set; }
    }
}
