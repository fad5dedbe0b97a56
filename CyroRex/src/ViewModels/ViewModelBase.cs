/*
 * Abstract base for tool view models that wires each instance into the application's event and
 * memory-tracking infrastructure. The constructor records the instance in MemoryCheck and
 * subscribes the abstract config-loaded and tool-changed handlers to EFEventManager. Dispose(true)
 * removes those handlers and the map tap handler, and the finalizer removes the MemoryCheck
 * record. Between those points it offers bindable busy and cancel state and guarded map-tap
 * subscription. It also places pins on a graphics overlay, strips Z values and routes exceptions
 * either to the user or to the log.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using System;
using System.Threading;
using System.Threading.Tasks;
using static CyroRex.Components.EFEnums;
using Xamarin.Forms;
using CyroRex.Events;
using CyroRex.Components;
using CyroRex.Utils;
using CyroRex.Models;

namespace CyroRex.ViewModels
{
    public abstract class ViewModelBase : NotifyBase, IDisposable
    {
        /// <summary>
        /// Paired with the runtime type name as the key under which MemoryCheck records this
        /// instance on creation and in the finalizer.
        /// </summary>
        string _InstanceName = string.Empty;
        public CancellationTokenSource Canceller;
        private bool _isSubscribedToMapViewTapped = false;
        /// <summary>
        /// Never assigned here; a derived class must create it and add it to the map before calling
        /// StickPinOnMap.
        /// </summary>
        protected GraphicsOverlay _graphicsOverlay;

        bool _showCancel;
        bool _isBusy;
        string _busyContent = string.Empty;
        object _currentViewModel;

        // To detect redundant calls
        private bool isDisposed = false;

        // Log
        private static Interfaces.INLogLogger nlogLogger = DependencyService.Get<Interfaces.INLogManager>().GetLog();

        /// <summary>
        /// Because the handlers are abstract, each subscription binds to the derived override. The
        /// handlers are live as soon as this constructor returns, before the derived constructor
        /// body runs.
        /// </summary>
        public ViewModelBase(string instanceName = "") : base("") {
            _InstanceName = instanceName;            
            ApplicationManager.MemoryCheck.AddInstance(this.GetType().Name, _InstanceName);
            EFEventManager.evConfigLoaded += EFEventManager_evConfigLoaded;
            EFEventManager.evMapToolChanged += EFEventManager_evMapToolChanged;
            EFEventManager.evEFToolChanged += EFEventManager_evEFToolChanged;
        }
        /// <summary>
        /// Default does nothing; derived tools override it and turn delivery on and off with
        /// SubscribeToMapViewTappedEvent.
        /// </summary>
        protected virtual void MainMapView_GeoViewTapped(object sender, GeoViewInputEventArgs e) { }

        public bool ShowCancel
        {
            get
            {
                return this._showCancel;
            }

            set
            {
                if (_showCancel != value)
                {
                    _showCancel = value;
                    OnPropertyChanged(nameof(ShowCancel));
                }
            }
        }

        public string BusyContent
        {
            get
            {
                return this._busyContent;
            }

            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged(nameof(BusyContent));
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                return this._isBusy;
            }

            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        public object CurrentViewModel
        {
            get
            {
                return _currentViewModel;
            }

            set
            {
                if (_currentViewModel != value)
                {
                    _currentViewModel = value;
                    OnPropertyChanged(nameof(CurrentViewModel));
                }
            }
        }
        /// <summary>
        /// Prevents subscribing to an event already subscribed to.
        /// </summary>
        /// <param name="isEnabled"></param>
        protected void SubscribeToMapViewTappedEvent(bool isEnabled)
        {
            // Disabling always removes the handler, which is harmless if it was not attached.
            // Enabling attaches only when the flag says it is not already attached, so repeated
            // enables add it once.
            if (isEnabled == false)
            {
                ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
            }
            else if (_isSubscribedToMapViewTapped == false)
            {
                ApplicationManager.MainMapView.GeoViewTapped += MainMapView_GeoViewTapped;
            }
            // The flag records the last requested state, which is what the next enable call
            // checks.
            _isSubscribedToMapViewTapped = isEnabled;
        }
        protected void AsyncCommandException(Exception ex, bool showMessage = false, string friendlyMessage = "An Async Exception was thrown") {
            AsyncException(ex, showMessage, friendlyMessage);
        }
        /// <summary>
        /// With showMessage the exception is shown to the user and logged; otherwise it is only
        /// written to the NLog logger at error level with the friendly message.
        /// </summary>
        protected void AsyncException(Exception ex, bool showMessage = false, string friendlyMessage = "An Async Exception was thrown") {            
            if (showMessage) {
                EFMessenger.ShowAndLogExceptions(ex, friendlyMessage);
            }
            else {
                nlogLogger.Error(ex, friendlyMessage);
            }
        }
        public abstract void EFEventManager_evConfigLoaded(object sender, EventArgs e);
        public abstract void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e);
        public abstract void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e);
        public abstract void SetTool();
        public abstract void UnsetTool();

        /// <summary>
        /// Projects the point into the main map's spatial reference and gives it a 48 by 48 picture
        /// marker from the "coordinate" graphic. It then adds the pin to _graphicsOverlay and
        /// returns it so the caller can move or remove it later.
        /// </summary>
        protected async Task<Graphic> StickPinOnMap(Geometry mapPoint)
        {
            // The geometry type should be MapPoint and its SpatialReference same as MapView.SpatialReference
            // Create the geometry.
            var pinLocation = GeometryEngine.Project(mapPoint, ApplicationManager.MainMap.SpatialReference);

            // Create the graphic.
            var symbol = await EFUtils.GetPointLocationPictureMarkerSymbol(UrlScheme.FindGraphic("coordinate"), 48, 48);
            var graphic = new Graphic
            {
                Symbol = symbol,
                Geometry = pinLocation
            };

            // Add the graphic to the graphics overlay.
            _graphicsOverlay.Graphics.Add(graphic);

            // Return the new graphic
            return graphic;
        }

        /// <summary>
        /// Geometries without Z come back unchanged. Points are rebuilt from X and Y only,
        /// polylines are rebuilt from their parts, and every other type, such as polygons, is
        /// returned as is.
        /// </summary>
        protected static Geometry RemoveZValueIfExists(Geometry originalGeometry)
        {
            if (!originalGeometry.HasZ)
            {
                return originalGeometry;
            }
            switch (originalGeometry.GeometryType)
            {
                case GeometryType.Point:
                    MapPoint mapPoint = (MapPoint)originalGeometry;
                    return new MapPoint(mapPoint.X, mapPoint.Y, originalGeometry.SpatialReference);
                case GeometryType.Polyline:
                    return new Polyline(((Multipart)originalGeometry).Parts, originalGeometry.SpatialReference);
                default:
                    return originalGeometry;
            }
        }
        
        /// <summary>
        /// Caps a badge count at two characters: 3 gives "3", 9 gives "9" and 10 or more gives
        /// "9+".
        /// </summary>
        public string SetOverlayCountText (int count) {
            if(count < 10) {
                return count.ToString();
            }
            else {
                return "9+";
            }
        }

        /// <summary>
        /// Queues the action on the UI thread and returns at once, so the action runs later and its
        /// exceptions do not reach the caller.
        /// </summary>
        protected void RunAsyncTask(Action anAction) {
            Device.BeginInvokeOnMainThread(anAction);
        }

        public string ToolText { get; set; }

        public bool IsHidden { get; set; } = false;

        public bool IsRequired { get; set; } = false;

        #region IDisposable Members

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.

        /// <summary>
        /// Finalizer for ViewModelBase
        /// </summary>
        ~ViewModelBase()
        {
            try
            {
                // Dispose does not suppress finalization, so this still runs after a Dispose call.
                // Any failure is swallowed because an exception escaping a finalizer ends the
                // process.
                ApplicationManager.MemoryCheck.RemoveInstance(this.GetType().Name, _InstanceName);
            }
            catch(Exception)
            {
                // do nothing
            }
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) below.
            Dispose(true);
        }

        /// <summary>
        /// The isDisposed guard makes repeated calls no-ops. Handlers are removed only when
        /// disposing is true, since the finalizer passes false.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.isDisposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
                    // While these handlers are attached the static EFEventManager events hold a
                    // reference to this object, so it becomes collectable only after this removal.
                    EFEventManager.evConfigLoaded -= EFEventManager_evConfigLoaded;
                    EFEventManager.evMapToolChanged -= EFEventManager_evMapToolChanged;
                    EFEventManager.evEFToolChanged -= EFEventManager_evEFToolChanged;
                }

                // Note disposing has been done.
                isDisposed = true;
            }
        }
        #endregion
    }
}
