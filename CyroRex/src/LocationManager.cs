/*
 * Implements ILocationManager on Android and is registered with the Forms DependencyService.
 * Start(bool, bool) first checks Google Play Services, then asks for always-on location
 * permission; a grant creates the FusedLocationProviderClient. It then subscribes a callback and
 * requests periodic updates. Each callback position is relayed through Mgr_LocationsUpdated to
 * LocationChanged. mgr and locationCallback are shared state that Start sets and Stop reads, so
 * Stop has an effect only after Start has subscribed. The parameterless Start and
 * RequestAlwaysAuthorization do nothing.
 */
using Android.Gms.Common;
using Android.Gms.Location;
using CyroRex.Interfaces;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.LocationManager))]
namespace CyroRex
{
    public class LocationManager : Interfaces.ILocationManager
	{

        /// <summary>
        /// Resolved once, when the class is first used, so an INLogManager must already be
        /// registered with DependencyService by then.
        /// </summary>
        static Interfaces.INLogLogger nlogLogger = Xamarin.Forms.DependencyService.Get<Interfaces.INLogManager>().GetLog();

        /// <summary>
        /// Created only when permission is granted. While it is null, neither branch of Start runs.
        /// </summary>
        private FusedLocationProviderClient mgr;
        private FusedLocationProviderCallBack locationCallback;
        private LocationRequest locationRequest;

        /// <summary>
        /// After each permission attempt this holds the PermissionStatus name, for example
        /// "Granted" or "Denied".
        /// </summary>
        public string LocationAuthorizationStatus { get; set; } = "Unkown";
        private bool IsAuthorizedToTakeLocation { get; set; }

        public event EventHandler<PositionEventArgs> LocationChanged;

        public void RequestAlwaysAuthorization()
        { }

        /// <summary>
        /// The status is checked first, so the system dialog appears only when permission is not
        /// already granted. On refusal it shows a message, logs and returns false, but it keeps a
        /// client from an earlier grant. That case is how Start reaches its mgr != null &amp;&amp;
        /// !IsAuthorizedToTakeLocation branch.
        /// </summary>
        public async Task<bool> RequestAlwaysAuthorizationAsync() 
		{
            PermissionStatus permissionStatus = PermissionStatus.Unknown;
            permissionStatus = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            if (permissionStatus != PermissionStatus.Granted)
            {
                permissionStatus = await Permissions.RequestAsync<Permissions.LocationAlways>();
            }
            LocationAuthorizationStatus = permissionStatus.ToString();

            if (permissionStatus != PermissionStatus.Granted)
            {
                IsAuthorizedToTakeLocation = false;
                await Components.EFMessenger.infoMsg("Please check your location settings and adjust to give permission");
                nlogLogger.Info("Device permissions setting do not allow location");
                return false;
            }
            mgr = new FusedLocationProviderClient(Platform.CurrentActivity);
            // Past the early return the status is Granted, so this assigns true.
            IsAuthorizedToTakeLocation = permissionStatus.Equals(PermissionStatus.Granted);
            return IsAuthorizedToTakeLocation;
        }

		void Mgr_LocationsUpdated(object sender, PositionEventArgs e)
		{
            // Forwards each position unchanged, but with this manager as the sender instead of the
            // callback.
            LocationChanged?.Invoke(this, e);
		}

		public void Start()
		{ }

        /// <summary>
        /// Being async void, it hands control back to the caller at its first await, so callers
        /// cannot tell when updates have begun.
        /// </summary>
        public async void Start(bool IsUsedInTheBackground, bool IsCurrentlyRecordingGPSCoords)
        {
            if (!IsGooglePlayServicesInstalled()) {
                await Components.EFMessenger.infoMsg("Please install Google Play Services on this device in order to use the GPS");
                return;
            }

            // The returned bool is ignored. Which branch runs depends on mgr and
            // IsAuthorizedToTakeLocation, which this call sets.
            await RequestAlwaysAuthorizationAsync();

            if (mgr != null && IsAuthorizedToTakeLocation) {
                // Stop later uses this same instance to unsubscribe and to remove the updates.
                locationCallback = new FusedLocationProviderCallBack();
                locationCallback.LocationCallbackEventHandler += Mgr_LocationsUpdated;

                // Asks for a fix about every 60000 ms (one minute). Updates are accepted no faster
                // than every 30000 ms, even if other requests on the device produce them sooner.
                locationRequest = new LocationRequest()
                            .SetPriority(LocationRequest.PriorityHighAccuracy)
                            .SetInterval(60000)
                            .SetFastestInterval(30000);
                            
                await mgr.RequestLocationUpdatesAsync(locationRequest, locationCallback, null);
            }
            if (mgr != null && !IsAuthorizedToTakeLocation) {
                // re-attempt to obtain Always Location permission - we can only trigger the permission dialog while in the foreground.
                await RequestAlwaysAuthorizationAsync();
                await mgr.GetLocationAvailabilityAsync();

                locationRequest = new LocationRequest()
                            .SetPriority(100)
                            .SetInterval(60000)
                            .SetFastestInterval(30000);

                await mgr.RequestLocationUpdatesAsync(locationRequest, locationCallback, null);
            }
        }

		/// <summary>
		/// Does nothing unless Start has run the authorized branch first; otherwise locationCallback
		/// is null and it returns before the unsubscribe.
		/// </summary>
		public async void Stop() 
		{
            nlogLogger.Trace("Stop Updating event triggered");
            if (locationCallback == null) {
                return;
            }
            // Unsubscribing before removing updates means that any result still delivered is no
            // longer forwarded to LocationChanged.
            locationCallback.LocationCallbackEventHandler -= Mgr_LocationsUpdated;
            if (mgr == null) {
                return;
            }
            await mgr.RemoveLocationUpdatesAsync(locationCallback);
        }

        /// <summary>
        /// Returns true only for ConnectionResult.Success. Every other code returns false, and only
        /// user-resolvable codes are logged together with their error string.
        /// </summary>
        private bool IsGooglePlayServicesInstalled()
        {
            int queryResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Platform.CurrentActivity);
            if (queryResult == ConnectionResult.Success) {
                nlogLogger.Info("Google Play Services is installed on this device.");
                return true;
            }

            if (GoogleApiAvailability.Instance.IsUserResolvableError(queryResult)) {
                string errorString = GoogleApiAvailability.Instance.GetErrorString(queryResult);
                nlogLogger.Error("There is a problem with Google Play Services on this device: {0} - {1}", queryResult, errorString);
            }

            return false;
        }
    }
}
