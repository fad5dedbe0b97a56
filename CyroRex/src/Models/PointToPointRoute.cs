/*
 * Holds one maneuver step of a computed route: its order key, maneuver type and text, location,
 * image path and stop number. Each step points to a shared EpochFieldRoute that carries the
 * route-wide data, which is the routing parameters, the route name, the total length and the
 * distance unit system, so steps from the same route can share one instance instead of repeating
 * it.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime;

namespace CyroRex.Models
{
    public class PointToPointRoute
    {
        public int Key { get; set; }
        public string ManeuverType { get; set; }
        public string ManeuverText { get; set; }
        public MapPoint MapPoint { get; set; }
        public string ImagePath { get; set; }
        public int StopNumber { get; set; }
        public EpochFieldRoute ParentRoute { get; set; }

        /// <summary>
        /// Assigns each argument to the property of the same role; sImagePath goes to ImagePath.
        /// </summary>
        public PointToPointRoute(int key, string maneuverType, string maneuverText, 
            MapPoint mapPoint, string sImagePath, int stopNumber, EpochFieldRoute parentRoute)
        {
            this.Key = key;
            this.ManeuverType = maneuverType;
            this.ManeuverText = maneuverText;
            this.MapPoint = mapPoint;
            this.ImagePath = sImagePath;
            this.StopNumber = stopNumber;
            this.ParentRoute = parentRoute;
        }

        public class EpochFieldRoute
        {
            public RouteParameters RouteParameters { get; set; }
            public string RouteName { get; set; }
            public double RouteTotalLength { get; set; }
            public UnitSystem RouteDistanceUnits { get; set; }
        }
    }
}
