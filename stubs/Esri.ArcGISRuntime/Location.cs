// Stand-in for ArcGIS Runtime's location API: locations, and the data source base class that
// location providers extend and a location display starts, stops and listens to.
using System;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;

namespace Esri.ArcGISRuntime.Location
{
    public class Location
    {
        public Location(MapPoint position, double horizontalAccuracy, double velocity, double course, bool isLastKnown)
        {
            Position = position;
            HorizontalAccuracy = horizontalAccuracy;
            Velocity = velocity;
            Course = course;
            IsLastKnown = isLastKnown;
            Timestamp = DateTimeOffset.Now;
        }

        public MapPoint Position { get; }

        /// <summary>In metres.</summary>
        public double HorizontalAccuracy { get; }

        /// <summary>In metres per second.</summary>
        public double Velocity { get; }

        /// <summary>In degrees clockwise from north.</summary>
        public double Course { get; }

        public bool IsLastKnown { get; }

        public DateTimeOffset Timestamp { get; }
    }

    /// <summary>A source of locations: a provider starts and stops in its overrides and passes on each location it gets.</summary>
    public abstract class LocationDataSource
    {
        internal bool IsStarted { get; private set; }

        public event EventHandler<Location> LocationChanged;

        public async Task StartAsync()
        {
            if (IsStarted)
                return;
            await OnStartAsync().ConfigureAwait(false);
            IsStarted = true;
        }

        public async Task StopAsync()
        {
            if (!IsStarted)
                return;
            await OnStopAsync().ConfigureAwait(false);
            IsStarted = false;
        }

        protected abstract Task OnStartAsync();

        protected abstract Task OnStopAsync();

        protected void UpdateLocation(Location location)
        {
            LocationChanged?.Invoke(this, location);
        }
    }
}
