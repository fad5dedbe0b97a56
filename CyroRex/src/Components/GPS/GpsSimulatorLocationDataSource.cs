/*
 * Simulates a GPS receiver that code can place, turn and move. Start(speed) runs a one-second
 * timer that advances the current location along its course by speed meters per tick using
 * geodesic movement, and the public setters change the location directly. Every change goes
 * through SetLocation, which publishes to the location display, raises LocationChanged and keeps
 * the location as the base for the next step. The app's stop-GPS event also stops the timer, and
 * Dispose detaches both handlers.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using CyroRex.Events;
using CyroRex.Components;
using System;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;

namespace CyroRex.Components.GPS
{
    public class GpsSimulatorLocationDataSource : LocationDataSource, IDisposable
    {
        private Timer _movementTimer;
        /// <summary>
        /// Meters moved per tick, set by Start. It stays 0 until Start is called.
        /// </summary>
        private double _movementSpeed;
        private const double DEFAULT_ACCURACY = 20;
        private const double DEFAULT_SPEED = 1;
        private const double DEFAULT_HEADING = 0;

        public event EventHandler<PositionEventArgs> LocationChanged;

        private Location _currentLocation;
        public Location CurrentLocation { get { return _currentLocation; } }

        public GpsSimulatorLocationDataSource()
        {
            // While this is null, the first tick seeds the position from StartLatitude and
            // StartLongitude, and OnStartAsync seeds it from the configured start.
            _currentLocation = null;

            StartLatitude = ConfigManager.GPSSettings.SimulatorStartLatitude;
            StartLongitude = ConfigManager.GPSSettings.SimulatorStartLongitude;

            _movementTimer = new Timer(1000);
            _movementTimer.Elapsed += timer_Tick;
            EFEventManager.evStopGPS += OnStopGPS;
        }

        private void timer_Tick(object sender, object e)
        {
            if (this._currentLocation == null)
            {
                _currentLocation = new Location(
                    new MapPoint(StartLongitude, StartLatitude, SpatialReferences.Wgs84), DEFAULT_ACCURACY, DEFAULT_SPEED, DEFAULT_HEADING, true);

                // Timer ticks run on a pool thread, so the auto-pan change on the map view is
                // posted to the main thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = (Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode) Enum.Parse(typeof(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode), ConfigManager.GPSSettings.AutoPanMode));
            }

            var course = _currentLocation.Course;

            // Course is brought into [0, 360). For example, -30 becomes 330 and 725 becomes 5.
            while (course < 0)
                course += 360;
            while (course >= 360)
                course -= 360;
            var speed = _movementSpeed;

            // The new point lies speed meters from the old one along the normalized course and is
            // flagged as not last known.
            var path = new Location(
                GeometryEngine.MoveGeodetic(new[] { _currentLocation.Position }, speed, LinearUnits.Meters, course, AngularUnits.Degrees, GeodeticCurveType.Geodesic).First(),
                    DEFAULT_ACCURACY, _movementSpeed, course, false);

            SetLocation(path);

        }

        private void SetLocation(Location location)
        {
            UpdateLocation(location);

            var Loc = new PositionEventArgs(DateTime.Now, location.Position.X, location.Position.Y, location.HorizontalAccuracy, location.Velocity, location.Course, App.IsSleeping);
            LocationChanged?.Invoke(this, Loc);

            // The location is stored after listeners are notified, so LocationChanged handlers
            // still see the previous value in CurrentLocation.
            _currentLocation = location;
        }

        public double StartLatitude { get; set; }

        public double StartLongitude { get; set; }

        protected override async Task OnStartAsync()
        {
            if (this._currentLocation == null)
            {
                _currentLocation = new Location(
                    new MapPoint(ConfigManager.GPSSettings.SimulatorStartLongitude, ConfigManager.GPSSettings.SimulatorStartLatitude, SpatialReferences.Wgs84), DEFAULT_ACCURACY, DEFAULT_SPEED, DEFAULT_HEADING, true);
            }

            // A location already held, for example one set with SetCoordinates before starting, is
            // republished instead of the configured start.
            SetLocation(_currentLocation);

            ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = (Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode)Enum.Parse(typeof(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode), ConfigManager.GPSSettings.AutoPanMode);
        }

        protected override async Task OnStopAsync()
        {
            // Only a location flagged last known is saved as the next start. In this class that
            // means the initial seed or one from SetCoordinates.
            if (this._currentLocation != null && this._currentLocation.IsLastKnown)
            {
                ConfigManager.GPSSettings.SimulatorStartLatitude = this._currentLocation.Position.Y;
                ConfigManager.GPSSettings.SimulatorStartLongitude = this._currentLocation.Position.X;
            }
        }


       
        public void SetCoordinates(double longitude, double latitude)
        {
            var location = new Location(
                    new MapPoint(longitude, latitude, SpatialReferences.Wgs84), DEFAULT_ACCURACY, DEFAULT_SPEED, DEFAULT_HEADING, true);

            SetLocation(location);
        }


        public void SetHeading(double heading)
        {
            // Needs a current location to exist. The heading replaces the course outright and the
            // position stays put.
            var location = new Location(
                   _currentLocation.Position, DEFAULT_ACCURACY, DEFAULT_SPEED, heading, false);

            SetLocation(location);
        }

        public void ChangeHeading(double heading)
        {
            // The argument is a turn relative to the current course and is not wrapped here. For
            // example, 350 plus 20 stores 370, which the next tick reduces to 10.
            var course = _currentLocation.Course + heading;

            var location = new Location(
                   _currentLocation.Position, DEFAULT_ACCURACY, DEFAULT_SPEED, course, false);

            SetLocation(location);
        }

        public void MoveVector(double heading, double distance)
        {
            // The step runs along the current course plus heading, but the stored course stays the
            // current one, so the simulator is displaced without turning.
            var course = _currentLocation.Course + heading;

            var path = GeometryEngine.MoveGeodetic(new[] { _currentLocation.Position }, distance, 
                LinearUnits.Meters, course, AngularUnits.Degrees, GeodeticCurveType.Geodesic).First();

            SetLocation(new Location(path,
                    DEFAULT_ACCURACY, _movementSpeed, _currentLocation.Course, false));
        }


        public void Start(double speed)
        {
            _movementSpeed = speed;
            _movementTimer.Start();
        }

        public void Stop()
        {
            _movementTimer.Stop();
        }

        private void OnStopGPS(object sender, EventArgs e)
        {
            this.Stop();
        }

        public void Dispose()
        {
            _movementTimer.Elapsed -= timer_Tick;
            EFEventManager.evStopGPS -= OnStopGPS;
        }
    }

}
