// Stand-in for ArcGIS Runtime's location display: it starts and stops its data source, keeps the
// last location, and pans (and for navigation turns) the map view to each new one; its symbols
// are kept, not drawn.
using System;
using System.Drawing;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Symbology;
using RuntimeCoreNet.GeneratedWrappers;

namespace Esri.ArcGISRuntime.UI
{
    public class LocationDisplay
    {
        readonly CoreMapView view;
        LocationDataSource dataSource;
        bool isEnabled;
        bool zoomed;
        LocationDisplayAutoPanMode autoPanMode;

        internal LocationDisplay(CoreMapView view)
        {
            this.view = view;
        }

        public event EventHandler<Esri.ArcGISRuntime.Location.Location> LocationChanged;

        /// <summary>The source of locations; a new one is started in place of the old while the display is enabled.</summary>
        public LocationDataSource DataSource
        {
            get => dataSource;
            set
            {
                if (dataSource == value)
                    return;
                var old = dataSource;
                if (old != null)
                    old.LocationChanged -= OnLocationChanged;
                dataSource = value;
                if (isEnabled)
                {
                    _ = old?.StopAsync();
                    Start();
                }
            }
        }

        /// <summary>Starts or stops the data source.</summary>
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (value)
                {
                    Start();
                }
                else if (dataSource != null)
                {
                    dataSource.LocationChanged -= OnLocationChanged;
                    _ = dataSource.StopAsync();
                }
            }
        }

        public bool Started => dataSource != null && dataSource.IsStarted;

        public LocationDisplayAutoPanMode AutoPanMode
        {
            get => autoPanMode;
            set
            {
                autoPanMode = value;
                if (Location != null)
                    Pan();
            }
        }

        public Esri.ArcGISRuntime.Location.Location Location { get; private set; }

        /// <summary>The last location in the map's spatial reference.</summary>
        public MapPoint MapLocation => Location?.Position == null || view.SpatialReference == null ? Location?.Position : (MapPoint)GeometryEngine.Project(Location.Position, view.SpatialReference);

        /// <summary>The scale the map zooms to at the first location after the display starts, when it pans.</summary>
        public double InitialZoomScale { get; set; } = 10000;

        public bool ShowPingAnimationSymbol { get; set; }

        public Symbol DefaultSymbol { get; set; } = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, Color.FromArgb(255, 0, 122, 194), 14);

        public Symbol AcquiringSymbol { get; set; } = new SimpleMarkerSymbol(SimpleMarkerSymbolStyle.Circle, Color.Gray, 14);

        internal static LocationDisplay CreateFromCore(LocationDisplay core) => core;

        async void Start()
        {
            var source = dataSource;
            if (source == null)
                return;
            zoomed = false;
            source.LocationChanged -= OnLocationChanged;
            source.LocationChanged += OnLocationChanged;
            try
            {
                await source.StartAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                source.LocationChanged -= OnLocationChanged;
                if (source == dataSource)
                    isEnabled = false;
            }
        }

        void OnLocationChanged(object sender, Esri.ArcGISRuntime.Location.Location location)
        {
            Location = location;
            if (location?.Position != null && view.SpatialReference != null)
            {
                if (!zoomed && autoPanMode != LocationDisplayAutoPanMode.Off && InitialZoomScale > 0)
                {
                    zoomed = true;
                    view.SetViewpointCenterAsync(MapLocation, InitialZoomScale);
                }
                else
                {
                    Pan();
                }
            }
            LocationChanged?.Invoke(this, location);
        }

        /// <summary>
        /// Recenter brings the location back to the centre once it leaves the view; navigation keeps
        /// it at the centre with the course up.
        /// </summary>
        void Pan()
        {
            var location = MapLocation;
            if (location == null || view.SpatialReference == null)
                return;
            switch (autoPanMode)
            {
                case LocationDisplayAutoPanMode.Recenter:
                    var visible = view.VisibleArea;
                    if (visible != null && !GeometryEngine.Within(location, visible))
                        view.SetViewpointCenterAsync(location);
                    break;
                case LocationDisplayAutoPanMode.Navigation:
                case LocationDisplayAutoPanMode.CompassNavigation:
                    view.SetViewpoint(new CoreViewpoint(location, view.Scale, Location.Course));
                    break;
            }
        }
    }
}
