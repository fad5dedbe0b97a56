// Stand-in for ArcGIS Runtime's routing. A routing file is a plain text list of its networks, one a
// line: the network's name and its directions distance units (Imperial or Metric), separated by a
// comma. A route goes through its stops in their order, each leg the straight line between them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;

namespace Esri.ArcGISRuntime
{
    public enum UnitSystem
    {
        Imperial,
        Metric
    }
}

namespace Esri.ArcGISRuntime.Tasks.NetworkAnalysis
{
    public enum DirectionManeuverType
    {
        Depart,
        Stop,
        Straight,
        BearLeft,
        BearRight,
        TurnLeft,
        TurnRight,
        SharpLeft,
        SharpRight,
        ForkLeft,
        ForkRight,
        RampLeft,
        RampRight,
        Roundabout
    }

    public enum DirectionMessageType
    {
    }

    public sealed class DirectionMessage
    {
        internal DirectionMessage(DirectionMessageType type, string text)
        {
            Type = type;
            Text = text;
        }

        public DirectionMessageType Type { get; }

        public string Text { get; }
    }

    public sealed class DirectionManeuver
    {
        internal DirectionManeuver(DirectionManeuverType maneuverType, string directionText, Geometry.Geometry geometry)
        {
            ManeuverType = maneuverType;
            DirectionText = directionText;
            Geometry = geometry;
        }

        public DirectionManeuverType ManeuverType { get; }

        public string DirectionText { get; }

        public Geometry.Geometry Geometry { get; }
    }

    public sealed class Route
    {
        internal Route(string routeName, double totalLength, IReadOnlyList<DirectionManeuver> directionManeuvers)
        {
            RouteName = routeName;
            TotalLength = totalLength;
            DirectionManeuvers = directionManeuvers;
        }

        public string RouteName { get; }

        public double TotalLength { get; }

        public IReadOnlyList<DirectionManeuver> DirectionManeuvers { get; }
    }

    public sealed class RouteResult
    {
        internal RouteResult(IReadOnlyList<Route> routes)
        {
            Routes = routes;
        }

        public IReadOnlyList<Route> Routes { get; }
    }

    public class Stop
    {
        public Stop(MapPoint geometry)
        {
            Geometry = geometry;
        }

        internal MapPoint Geometry { get; }
    }

    public sealed class RouteParameters
    {
        readonly List<Stop> stops = new List<Stop>();

        internal RouteParameters()
        {
        }

        public SpatialReference OutputSpatialReference { get; set; }

        public bool ReturnDirections { get; set; }

        public UnitSystem DirectionsDistanceUnits { get; set; }

        internal IReadOnlyList<Stop> Stops => stops;

        public void SetStops(IEnumerable<Stop> stops)
        {
            this.stops.Clear();
            this.stops.AddRange(stops);
        }
    }

    public sealed class RouteTaskInfo
    {
        internal RouteTaskInfo(UnitSystem directionsDistanceUnits)
        {
            DirectionsDistanceUnits = directionsDistanceUnits;
        }

        public UnitSystem DirectionsDistanceUnits { get; }
    }

    /// <summary>A named network in a geodatabase.</summary>
    public sealed class TransportationNetworkDataset
    {
        internal TransportationNetworkDataset(string geodatabasePath, string name)
        {
            GeodatabasePath = geodatabasePath;
            Name = name;
        }

        internal string GeodatabasePath { get; }

        internal string Name { get; }
    }

    /// <summary>Solves routes on a transportation network dataset; it loads by reading the network from its routing file.</summary>
    public sealed class RouteTask : Loadable
    {
        readonly TransportationNetworkDataset network;

        RouteTask(TransportationNetworkDataset network)
        {
            this.network = network;
        }

        /// <summary>What the network says of itself, set when it loads.</summary>
        public RouteTaskInfo RouteTaskInfo { get; private set; }

        public static Task<RouteTask> CreateAsync(string geodatabasePath, string networkName)
        {
            return CreateAsync(new TransportationNetworkDataset(geodatabasePath, networkName));
        }

        public static async Task<RouteTask> CreateAsync(TransportationNetworkDataset network)
        {
            var task = new RouteTask(network);
            await task.LoadAsync().ConfigureAwait(false);
            return task;
        }

        protected override Task OnLoadAsync()
        {
            string[] line = File.ReadAllLines(network.GeodatabasePath).Select(l => l.Split(',')).FirstOrDefault(l => l[0].Trim() == network.Name);
            if (line == null || line.Length != 2 || !Enum.TryParse(line[1].Trim(), out UnitSystem units))
                return Task.FromException(new ArcGISException($"The network '{network.Name}' in {network.GeodatabasePath} cannot be opened: the file names no such network with its units."));
            RouteTaskInfo = new RouteTaskInfo(units);
            return Task.CompletedTask;
        }

        public Task<RouteParameters> CreateDefaultParametersAsync() => Task.FromResult(new RouteParameters { DirectionsDistanceUnits = RouteTaskInfo.DirectionsDistanceUnits });

        /// <summary>
        /// The route through the stops in their order: each leg is the straight line between its
        /// stops, with its length along the geodesic in the units asked (miles or metres); the
        /// maneuvers are a Depart at the first stop, a Straight along each leg and a Stop at each
        /// later stop. The route's total length is in the network's units.
        /// </summary>
        public Task<RouteResult> SolveRouteAsync(RouteParameters routeParameters)
        {
            var stops = routeParameters.Stops.Select(s => (MapPoint)GeometryEngine.Project(s.Geometry, routeParameters.OutputSpatialReference)).ToList();
            if (stops.Count < 2)
                return Task.FromException<RouteResult>(new ArcGISException("A route needs at least two stops."));
            var maneuvers = new List<DirectionManeuver> { new DirectionManeuver(DirectionManeuverType.Depart, "Start at stop 1", stops[0]) };
            double meters = 0;
            for (int i = 1; i < stops.Count; i++)
            {
                var leg = new Polyline(new[] { stops[i - 1], stops[i] });
                double legMeters = GeometryEngine.LengthGeodetic(leg, LinearUnits.Meters, GeodeticCurveType.Geodesic);
                meters += legMeters;
                maneuvers.Add(new DirectionManeuver(DirectionManeuverType.Straight, $"Go straight {Length(legMeters, routeParameters.DirectionsDistanceUnits)} to stop {i + 1}", leg));
                maneuvers.Add(new DirectionManeuver(DirectionManeuverType.Stop, $"Arrive at stop {i + 1}", stops[i]));
            }
            var route = new Route($"Stop 1 - Stop {stops.Count}", LinearUnit.FromMeters(meters, Unit(RouteTaskInfo.DirectionsDistanceUnits)), routeParameters.ReturnDirections ? maneuvers : new List<DirectionManeuver>());
            return Task.FromResult(new RouteResult(new[] { route }));
        }

        static LinearUnit Unit(UnitSystem units) => units == UnitSystem.Imperial ? LinearUnits.Miles : LinearUnits.Meters;

        static string Length(double meters, UnitSystem units)
        {
            return LinearUnit.FromMeters(meters, Unit(units)).ToString("0.00", CultureInfo.InvariantCulture) + (units == UnitSystem.Imperial ? " mi" : " m");
        }
    }
}
