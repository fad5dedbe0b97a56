/*
 * Turns fused-location results into PositionEventArgs events. When the location client delivers a
 * batch, its first location is raised with the current local time and App.IsSleeping. Nothing is
 * raised for an empty batch or for a null first entry.
 */
using Android.Gms.Location;
using Android.Locations;
using System;
using System.Linq;

namespace CyroRex
{
    public class FusedLocationProviderCallBack : LocationCallback
    {
        public event EventHandler<PositionEventArgs> LocationCallbackEventHandler;

        public FusedLocationProviderCallBack() { }

        public override void OnLocationAvailability(LocationAvailability locationAvailability)
        {
            base.OnLocationAvailability(locationAvailability);
        }

        public override void OnLocationResult(LocationResult result)
        {
            if (result.Locations.Any()) {
                Location location = result.Locations.First();
                if (location != null) {
                    // Only the first location of a batch is reported. The arguments go longitude
                    // first, then latitude.
                    LocationCallbackEventHandler?.Invoke(this, new PositionEventArgs(DateTime.Now,
                    location.Longitude,
                    location.Latitude,
                    location.Accuracy,
                    location.Speed,
                    location.Bearing,
                    App.IsSleeping));
                }
            }
            base.OnLocationResult(result);
        }
    }
}
