/*
 * Contract for starting and stopping location updates and requesting always authorization. It also
 * reports the authorization status and raises LocationChanged with new positions.
 */
using System;

namespace CyroRex.Interfaces
{
    public interface ILocationManager
    {
        string LocationAuthorizationStatus { get; set; }

        void Start(bool isUsedInTheBackground, bool isCurrentlyRecordingGPSCoords);
        void Stop();
        void RequestAlwaysAuthorization();
        event EventHandler<PositionEventArgs> LocationChanged;
    }
}
