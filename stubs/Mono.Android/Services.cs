// Stand-in for Android.Animation, Android.App.ActivityManager, Android.Locations, Android.Speech.Tts
// and Google Play services' location API. This host has no location hardware: the fused provider
// takes requests and never reports a location.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Animation
{
    /// <summary>Raises Time about every frame (16 ms) on the main looper until cancelled.</summary>
    public class TimeAnimator : Java.Lang.Object
    {
        Timer timer;
        long started;

        public int RepeatCount { get; set; }

        public long CurrentPlayTime { get; set; }

        public event EventHandler<TimeEventArgs> Time;

        public void Start()
        {
            Cancel();
            started = Environment.TickCount64 - CurrentPlayTime;
            var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper);
            long last = Environment.TickCount64;
            timer = new Timer(_ => handler.Post(() =>
            {
                long now = Environment.TickCount64;
                CurrentPlayTime = now - started;
                Time?.Invoke(this, new TimeEventArgs(CurrentPlayTime, now - last));
                last = now;
            }), null, 16, 16);
        }

        public void Cancel()
        {
            timer?.Dispose();
            timer = null;
        }

        public class TimeEventArgs : EventArgs
        {
            public TimeEventArgs(long totalTime, long deltaTime)
            {
                TotalTime = totalTime;
                DeltaTime = deltaTime;
            }

            public long TotalTime { get; }

            public long DeltaTime { get; }
        }
    }
}

namespace Android.App
{
    /// <summary>Memory figures of this host.</summary>
    public class ActivityManager : Java.Lang.Object
    {
        /// <summary>
        /// Fixed at 512 here, while Android reports the device's large-heap limit in megabytes.
        /// </summary>
        public int LargeMemoryClass => 512;

        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            var info = GC.GetGCMemoryInfo();
            outInfo.TotalMem = info.TotalAvailableMemoryBytes;
            outInfo.AvailMem = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
        }

        public class MemoryInfo : Java.Lang.Object
        {
            public long TotalMem { get; set; }

            public long AvailMem { get; set; }
        }
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Accuracy { get; set; }
        public float Speed { get; set; }
        public float Bearing { get; set; }
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Error = -1,
        Success = 0
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    /// <summary>Play services are present on this device.</summary>
    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Android.Content.Context context)
        {
            return ConnectionResult.Success;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            // Only ServiceMissing counts as resolvable here, while Play services also treats codes
            // such as an update being required as resolvable.
            return errorCode == ConnectionResult.ServiceMissing;
        }

        public string GetErrorString(int errorCode)
        {
            // Every non-zero code reads as SERVICE_MISSING here, unlike Play services, which names
            // each code.
            return errorCode == ConnectionResult.Success ? "SUCCESS" : "SERVICE_MISSING";
        }
    }
}

namespace Android.Gms.Location
{
    public class LocationRequest : Java.Lang.Object
    {
        public const int PriorityHighAccuracy = 100;

        public int Priority { get; private set; }

        public long Interval { get; private set; }

        public long FastestInterval { get; private set; }

        public LocationRequest SetPriority(int priority)
        {
            Priority = priority;
            return this;
        }

        public LocationRequest SetInterval(long millis)
        {
            Interval = millis;
            return this;
        }

        public LocationRequest SetFastestInterval(long millis)
        {
            FastestInterval = millis;
            return this;
        }
    }

    public class LocationAvailability : Java.Lang.Object
    {
        public bool IsLocationAvailable { get; internal set; }
    }

    public class LocationResult : Java.Lang.Object
    {
        /// <summary>
        /// Never set, so it is always null here, where Play services gives the list of fixes.
        /// </summary>
        public IList<Android.Locations.Location> Locations { get; }
    }

    public class LocationCallback : Java.Lang.Object
    {
        public virtual void OnLocationAvailability(LocationAvailability locationAvailability)
        {
        }

        public virtual void OnLocationResult(LocationResult result)
        {
        }
    }

    /// <summary>This host has no location hardware: callbacks that ask for updates get no fix, and location is unavailable.</summary>
    public class FusedLocationProviderClient : Java.Lang.Object
    {
        public FusedLocationProviderClient(Android.App.Activity activity)
        {
        }

        public Task RequestLocationUpdatesAsync(LocationRequest request, LocationCallback callback, Android.OS.Looper looper)
        {
            return Task.CompletedTask;
        }

        public Task RemoveLocationUpdatesAsync(LocationCallback callback)
        {
            return Task.CompletedTask;
        }

        public Task<LocationAvailability> GetLocationAvailabilityAsync()
        {
            return Task.FromResult(new LocationAvailability { IsLocationAvailable = false });
        }
    }
}
