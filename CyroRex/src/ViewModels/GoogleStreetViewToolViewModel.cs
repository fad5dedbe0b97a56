/*
 * Turns a tap on the map into a Street View page opened in the browser. The launch command
 * subscribes a tap handler on the shared main map view and announces the tool change through the
 * event manager. The handler converts the tapped screen point to a WGS 84 latitude,longitude pair
 * and appends it, with camera values read from configuration, to a configured base address. The
 * tap subscription stays active across taps and is dropped only when the event manager reports a
 * different map tool or tool. Construction stores the instance on the application manager.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Plugin.Permissions;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Globalization;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Point = Xamarin.Forms.Point;
using Math = System.Math;
using static CyroRex.Components.EFEnums;

using Esri.ArcGISRuntime.Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class GoogleStreetViewToolViewModel : ViewModelBase
    {
        #region constructors
        public GoogleStreetViewToolViewModel() : base("")
        {
            WireCommands();
            ApplicationManager.GoogleStreetViewTool = this;
        }
        #endregion

        #region RelayCommands
        public RelayCommand LaunchGoogleStreetViewCommand { get; private set;}
        #endregion

        #region methods

        private void WireCommands()
        {
            // Enabled from creation; nothing in this class disables it.
            LaunchGoogleStreetViewCommand = new RelayCommand(LaunchGoogleStreetView)
            { IsEnabled = true };
        }

        public void LaunchGoogleStreetView(object parameter)
        {
            // Removes any earlier handler first, so repeated launches keep a single subscription.
            ApplicationManager.MainMapView.GeoViewTapped -= LaunchGoogleStreetView_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped += LaunchGoogleStreetView_GeoViewTapped;
            // The tool type sent here is the one EFEventManager_evMapToolChanged below keeps
            // subscribed.
            EFEventManager.MapToolChanged(this, MapToolType.LaunchGoogleStreetView);
        }

        /// <summary>
        /// Runs on every tap while subscribed, so each tap starts a new browser launch.
        /// </summary>
        private async void LaunchGoogleStreetView_GeoViewTapped(object sender, GeoViewInputEventArgs e) {
            // Check if we tapped before the map view was loaded.
            if (ApplicationManager.MainMapView.GetCurrentViewpoint(ViewpointType.CenterAndScale) == null) {
                // MapView not loaded, return without doing anything.
                return;
            }


            Point tapLocation = e.Position;
            // The result is in the map's own spatial reference; it's projected to WGS 84 below.
            MapPoint mapCenterPoint = ApplicationManager.MainMapView.ScreenToLocation(tapLocation);

            #region handle datelines and international date line wrap around
            if (ApplicationManager.MainMapView.WrapAroundMode == Esri.ArcGISRuntime.UI.WrapAroundMode.EnabledWhenSupported)
            {
                // With wrap-around on, a tap on a repeated copy of the world gives an x outside
                // the base extent; normalizing brings it back so the projected longitude stays
                // within ±180.
                mapCenterPoint = GeometryEngine.NormalizeCentralMeridian(mapCenterPoint) as MapPoint;
            }
            #endregion

            // WKID 4326 is geographic WGS 84, so Y is latitude and X is longitude in degrees, e.g.
            // 45.1234567, -93.7654321 becomes "45.123457,-93.765432".
            MapPoint mapCenterProjected = GeometryEngine.Project(mapCenterPoint, new SpatialReference(4326)) as MapPoint;

            // Six decimals is about 0.1 m. ToString uses the invariant culture, so the decimal
            // separator never collides with the "," between latitude and longitude.
            string coordinates = Math.Round(mapCenterProjected.Y, 6).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(mapCenterProjected.X, 6).ToString(CultureInfo.InvariantCulture);

            string basePath = ConfigManager.GoogleStreetViewToolSettings.BasePath;
            // Five configured values joined by commas in the order rotation, tilt, zoom, pitch,
            // panorama id, appended as they stand.
            string cbpPath = ConfigManager.GoogleStreetViewToolSettings.cbpPath + ConfigManager.GoogleStreetViewToolSettings.RotationAngle + "," + ConfigManager.GoogleStreetViewToolSettings.TiltAngle + "," + ConfigManager.GoogleStreetViewToolSettings.ZoomLevel + "," + ConfigManager.GoogleStreetViewToolSettings.Pitch + "," + ConfigManager.GoogleStreetViewToolSettings.PanoramaId;

            // The address is basePath, then the lat,lng pair, then the camera part;
            // SystemPreferred lets the platform use an in-app browser where it has one.
            await Browser.OpenAsync(basePath + coordinates + cbpPath, BrowserLaunchMode.SystemPreferred);
        }

        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            // Any other map tool detaches the handler, so taps stop opening the browser once the
            // user switches.
            if (e.ToolType != MapToolType.LaunchGoogleStreetView)
            {
                ApplicationManager.MainMapView.GeoViewTapped -= LaunchGoogleStreetView_GeoViewTapped;
            }
        }

        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool != EFTools.GoogleStreetViewTool)
            {
                ApplicationManager.MainMapView.GeoViewTapped -= LaunchGoogleStreetView_GeoViewTapped;
            }
        }

        public override void SetTool()
        {
            
        }

        public override void UnsetTool()
        {
            
        }

        #endregion
    }
}
