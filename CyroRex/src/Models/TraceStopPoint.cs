/*
 * A trace stop at a map point, carrying an opaque DataContext and an optional nodal stop GlobalID.
 * Callers add zone, zone device and placed-on features through the Add methods, which drop repeats
 * because each collection is a HashSet. The Get methods return read-only copies. The order of
 * items in those copies follows set enumeration, so callers should not rely on it.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using System.Collections.Generic;

namespace CyroRex.Models
{
    public class TraceStopPoint
    {
        private object _DataContext;
        /// <summary>
        /// Repeats are judged by Feature's own equality and hashing.
        /// </summary>
        private HashSet<Feature> ZoneFeatures;
        private HashSet<Feature> ZoneDeviceFeatures;
        private HashSet<Feature> PlacedOnFeatures;
        public string StopPointName { get; set; }
        public MapPoint MapPoint { get; set; }
        /// <summary>
        /// Always true; there is no setter.
        /// </summary>
        public bool IsEnabled { get { return true; } }        
        public object DataContext { get { return _DataContext; } set { _DataContext = value; } }
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public string NodalStopGlobalID { get; set; }
        
        /// <summary>
        /// Every set is created here, so Get calls return empty lists rather than null before
        /// anything is added.
        /// </summary>
        public TraceStopPoint(MapPoint point, object dataContext)
        {
            StopPointName = "Stop Point";
            MapPoint = point;
            ZoneFeatures = new HashSet<Feature>();
            ZoneDeviceFeatures = new HashSet<Feature>();
            PlacedOnFeatures = new HashSet<Feature>();
            DataContext = dataContext;
        }

        /// <summary>
        /// Adding [A, B] and then [B, C] leaves three features. A null list throws when enumerated.
        /// </summary>
        public void AddPlacedOnFeatures(List<Feature> features)
        {            
            foreach (Feature feature in features)
            {
                PlacedOnFeatures.Add(feature);
            }
        }

        public void AddZones(List<Feature> zones)
        {
            foreach (Feature zone in zones)
            {
                ZoneFeatures.Add(zone);
            }
        }

        public void AddZoneDevices(List<Feature> zoneDevices)
        {
            foreach (Feature zoneDevice in zoneDevices)
            {
                ZoneDeviceFeatures.Add(zoneDevice);
            }
        }

        /// <summary>
        /// Each call builds a new list, so features added later do not appear in a list returned
        /// earlier.
        /// </summary>
        public IReadOnlyList<Feature> GetZones()
        {
            List<Feature> zones = new List<Feature>();
            foreach(Feature zone in ZoneFeatures)
            {
                zones.Add(zone);
            }
            return zones.AsReadOnly();
        }

        /// <summary>
        /// The same snapshot behavior as GetZones, over the zone device set.
        /// </summary>
        public IReadOnlyList<Feature> GetZoneDevices()
        {
            List<Feature> zoneDevices = new List<Feature>();
            foreach (Feature zoneDevice in ZoneDeviceFeatures)
            {
                zoneDevices.Add(zoneDevice);
            }
            return zoneDevices.AsReadOnly();
        }

        /// <summary>
        /// The same snapshot behavior as GetZones, over the placed-on set.
        /// </summary>
        public IReadOnlyList<Feature> GetPlacedOnFeatures()
        {
            List<Feature> placedOnFeatures = new List<Feature>();
            foreach(Feature placedOnFeature in PlacedOnFeatures)
            {
                placedOnFeatures.Add(placedOnFeature);
            }
            return placedOnFeatures.AsReadOnly();
        }
    }
}
