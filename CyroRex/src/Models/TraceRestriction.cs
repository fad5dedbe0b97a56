/*
 * Holds a zone feature with three whitelists (integer ids grouped under string keys, render
 * polylines and bounding device features) and a split point. GetFullPolyline merges the whitelist
 * polylines into one.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;

using System.Collections.Generic;

namespace CyroRex.Models
{
    public class TraceRestriction
    {
        public Feature Zone;
        public Dictionary<string, List<int>> WhitelistZoneOIDs;
        public List<Polyline> ZoneRenderWhitelist;
        public List<Feature> WhitelistBoundingDevices;

        private MapPoint _SplitPoint;
        public MapPoint SplitPoint
        {
            get { return _SplitPoint; }
            set
            {
                _SplitPoint = value;
            }
        }

        /// <summary>
        /// All three whitelists start empty rather than null.
        /// </summary>
        public TraceRestriction(Feature aZone)
        {
            Zone = aZone;
            WhitelistZoneOIDs = new Dictionary<string, List<int>>();
            ZoneRenderWhitelist = new List<Polyline>();
            WhitelistBoundingDevices = new List<Feature>();
        }

        /// <summary>
        /// Returns one multipart polyline built from every curve-free whitelist entry, or null when
        /// the list is empty or every entry has curves.
        /// </summary>
        public Polyline GetFullPolyline()
        {
            Polyline polyline = null;
            PolylineBuilder builder = null;
            foreach(Polyline p in ZoneRenderWhitelist)
            {
                if(!p.HasCurves)
                {
                    // The first curve-free polyline seeds the builder and later ones add their
                    // parts; with three entries where the middle one has curves, the result holds
                    // the parts of the first and third.
                    if(builder == null)
                    {
                        builder = new PolylineBuilder(p);
                    }
                    else
                    {
                        builder.AddParts(p.Parts);
                    }
                        
                }
            }

            if(builder != null)
            {
                polyline = builder.ToGeometry();
            }

            return polyline;
        }
    }
}
