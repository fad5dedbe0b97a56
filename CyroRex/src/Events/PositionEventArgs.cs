using System;
using Xamarin.Essentials;

namespace CyroRex.Events
{
    /// <summary>
    /// This does not derive from EventArgs. The isSleeping argument is accepted but not stored, so
    /// listeners cannot read it.
    /// </summary>
    public class PositionEventArgs
    {
        /// <summary>
        /// Last time position changed
        /// </summary>
        public DateTime DateTimePositionChanged { get; set; }

        /// <summary>
        /// Most recent latitude
        /// </summary>
        public double Latitude { get; set; }

        /// <summary>
        /// Most recent longitude
        /// </summary>
        public double Longitude { get; set; }

        /// <summary>
        /// populate args from given position object
        /// </summary>
        public PositionEventArgs(DateTime dateTimePositionChanged, double latitude, double longitude, bool isSleeping)
        {
            // The timestamp is stored as given, with no time zone conversion.
            DateTimePositionChanged = dateTimePositionChanged;
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
