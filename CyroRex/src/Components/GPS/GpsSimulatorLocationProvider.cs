/*
 * Simulated GPS feed that walks from the configured start point. Starting publishes the start
 * location and begins a one-second timer. Each tick moves the last position by a distance derived
 * from the new and previous speeds, along a course of 5 degrees, with a randomly drifting
 * accuracy, and publishes the result. Stopping saves the last position as the next start when it
 * is flagged last known.
 */
using System;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.UI;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using System.Linq;
using System.Timers;

namespace CyroRex.Components.GPS
{
    public class GpsSimulatorLocationProvider : LocationDataSource
    {            
        /// <summary>
        /// Static, so every instance draws from one shared random sequence.
        /// </summary>
        private static Random _randomizer = new Random();
        private Location _oldPosition;
        private Timer _timer;
        public GpsSimulatorLocationProvider()
        {
            // OnStartAsync publishes a start location without storing it, so the walk itself
            // begins from the seed the first tick creates here.
            _oldPosition = null;

            StartLatitude = ConfigManager.GPSSettings.SimulatorStartLatitude;
            StartLongitude = ConfigManager.GPSSettings.SimulatorStartLongitude;
            _timer = new Timer(1000);
            _timer.Elapsed += timer_Tick;
        }

        private void timer_Tick(object sender, object e)
        {
            if (this._oldPosition == null)
            {
                _oldPosition = new Location(
                    new MapPoint(StartLongitude, StartLatitude, SpatialReferences.Wgs84), 20, 0, 0, true);

                // Posted to the main thread because timer ticks run on a pool thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = (Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode) Enum.Parse(typeof(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode), ConfigManager.GPSSettings.AutoPanMode));
            }

            // Positions come in at some interval (generally 1 second).
            var timeElapsed = TimeSpan.FromSeconds(1);

            // Speed: 1.2-2.8 meters/second is a normal walking pace
            // http://en.wikipedia.org/wiki/Walking#Jogging_and_running
            var velocity = 1.2;
            var heading = ((_randomizer.NextDouble() * 30) - 15) + _oldPosition.Course;

            // Pluck an angle out of the air, go with it.
            while (heading < 0)
                heading += 360;
            while (heading >= 360)
                heading -= 360;

            heading = 5;

            // Assuming we're traveling on
            // this heading for the entire duration of the speed, compute the new
            // position from the last position and the heading/duration/speed.
            var distanceMoved = ((velocity + _oldPosition.Velocity) * 0.5) * timeElapsed.TotalSeconds;

            // Accuracy moves by up to ±50 m per tick and is clamped to 20–500 m. For example, 20
            // plus a draw of -40 gives -20, which is raised to 20.
            var accuracy = Math.Min(500, Math.Max(20, (_oldPosition.HorizontalAccuracy + (_randomizer.NextDouble() * 100) - 50)));

            // The step is the mean of 1.2 m/s and the previous speed, over one second. From the
            // seed, whose speed is 0, that is 0.6 m, and 1.2 m on each later tick.
            var newPos = new Location(
                GeometryEngine.MoveGeodetic(new[] { _oldPosition.Position }, distanceMoved, LinearUnits.Meters, heading, AngularUnits.Degrees, GeodeticCurveType.Geodesic).First(),
                    accuracy, velocity, heading, false);

            // Ticked positions are flagged not last known, so once a tick has run, OnStopAsync
            // saves nothing.
            _oldPosition = newPos;

            
            if (newPos != null)
            {
                this.UpdateLocation(newPos);
            }
        }

        /// <summary>
        /// Publishes a location without changing the position that the ticks continue from.
        /// </summary>
        public void SetLocation(Location location)
        {
            UpdateLocation(location);
        }

        public double StartLatitude { get; set; }

        public double StartLongitude { get; set; }

        protected override async Task OnStartAsync()
        { 
            this.UpdateLocation(
                new Location(
                        new MapPoint(ConfigManager.GPSSettings.SimulatorStartLongitude, ConfigManager.GPSSettings.SimulatorStartLatitude, SpatialReferences.Wgs84), 20, 0, 0, true)
            );

            ApplicationManager.MainMapView.LocationDisplay.AutoPanMode = (Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode)Enum.Parse(typeof(Esri.ArcGISRuntime.UI.LocationDisplayAutoPanMode), ConfigManager.GPSSettings.AutoPanMode);
            _timer.Start();
        }

        protected override async Task OnStopAsync()
        {
            _timer.Stop();
            if (this._oldPosition != null && this._oldPosition.IsLastKnown)
            {
                ConfigManager.GPSSettings.SimulatorStartLatitude = this._oldPosition.Position.Y;
                ConfigManager.GPSSettings.SimulatorStartLongitude = this._oldPosition.Position.X;
            }
        }
    }
}
