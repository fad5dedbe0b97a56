// Stand-in for ArcGIS Runtime's routing. Route solving is not rebuilt: transportation network
// datasets are not read, so a route task fails to load and its requests fail.
using System.Collections.Generic;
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

    /// <summary>Solves routes on a transportation network dataset; it loads by reading the network.</summary>
    public sealed class RouteTask : Loadable
    {
        readonly TransportationNetworkDataset network;

        RouteTask(TransportationNetworkDataset network)
        {
            this.network = network;
        }

        /// <summary>What the network says of itself, read on load; no network loads, so it stays unset.</summary>
        public RouteTaskInfo RouteTaskInfo { get; }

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

        protected override Task OnLoadAsync() => Task.FromException(Unavailable());

        public Task<RouteParameters> CreateDefaultParametersAsync() => Task.FromException<RouteParameters>(Unavailable());

        public Task<RouteResult> SolveRouteAsync(RouteParameters routeParameters) => Task.FromException<RouteResult>(Unavailable());

        ArcGISException Unavailable()
        {
            return new ArcGISException($"The network '{network.Name}' in {network.GeodatabasePath} cannot be opened: transportation networks are not read on this host.");
        }
    }
}
