using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Opengl;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Internal;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using RuntimeCoreNet.GeneratedWrappers;
using Colors = System.Drawing.Color;

namespace Esri.ArcGISRuntime.UI.Controls
{
    /// <summary>
    /// Represents a view of a map within an application.
    /// </summary>
    [Register("Esri.ArcGISRuntime.UI.Controls.MapView")]
    public partial class MapView : GeoView, IMapView, ICoreCallback_GeoView_DrawRequested, ICoreCallback_MapView_RotationChanged, ICoreCallback_MapView_ScaleChanged
    {
        // View
        private MapGLSurfaceView _mapGlView;

        // Mouse gesture threshold for map rotation or other map interaction
        private const double ROTATIONTHRESHOLD = 5;
        private const double RESETROTATIONTHRESHOLD = 7.5;
        private const double SCALEROTATIONTHRESHOLD = 1.1;
        private double _totalRotation;
        private bool _hasExceededRotationThreshold;
        private bool _hasExceededScaleThreshold;
        private double _totalScale = 1;
        private bool _isMagnifierVisible;
        private object _thisLock = new object();

        private static bool s_openGLLibNamesInitialized = false;

        /// <summary>
        /// Constructs a new <code>MapView</code> with
        /// a given <see cref="Context"/>. This version is typically used when creating
        /// the view programmatically.
        /// </summary>
        /// <param name="context">The context for this view.</param>
        public MapView(Context context)
            : base(CreateCoreMapView(), context)
        {
            Initialize();
        }

        /// <summary>
        /// Constructs a new <code>MapView</code> with the given <see cref="Context"/>
        /// and attributes supplied in the <see cref="IAttributeSet"/>. This version is typically
        /// used when creating a View through a layout file.
        /// </summary>
        /// <param name="context">The context for this view.</param>
        /// <param name="attr">Attributes from the XML file.</param>
        public MapView(Context context, IAttributeSet attr)
            : base(CreateCoreMapView(), context, attr)
        {
            Initialize();
        }

        internal override async void OglInit()
        {
            CreateCoreDevice();
            // The view fills its parent unless layout parameters were already supplied, for
            // example from a layout file.
            LayoutParameters = LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            _mapGlView = new MapGLSurfaceView(this.CoreReference, CoreDevice, this.DeviceInteractionHandler, Context);
            _mapGlView.SurfaceSizeChanged += (o, e) => OnSurfaceSizeChanged(e.OldSize.Width, e.OldSize.Height, e.NewSize.Width, e.NewSize.Height);
            _mapGlView.Loaded += (o, e) => OnLoaded();
            _mapGlView.Unloaded += (o, e) => OnUnloaded();

            // Awaiting here means the rest of the setup runs after the constructor has returned.
            // Initialize carries on with the core reference before the GL surface has been added.
            int glVersion = await OpenGLVersionFinder.GetOpenGLVersionAsync(this);

            // The GL library names are set only once per process, from the version found by the
            // first MapView. Later views reuse these names.
            if (!s_openGLLibNamesInitialized)
            {
                CoreArcGISRuntimeEnvironment.SetCustomOpenglLibFilename($"libGLESv{glVersion}.so");
                CoreArcGISRuntimeEnvironment.SetCustomEglLibFilename("libEGL.so");
                s_openGLLibNamesInitialized = true;
            }
            _mapGlView.OglInit(glVersion, UseDefaultEGLConfigChooser());

            AddViewInternal(_mapGlView);
            base.OglInit();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // widthMeasureSpec and heightMeasureSpec is a bit-mask containing the measured width and height. Refer to the docs for
            // more info: http://developer.xamarin.com/api/member/Android.Views.View.OnMeasure/p/System.Int32/System.Int32/
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            if (DesignTime.IsDesignMode)
                return;

            // Only the GL surface child is measured and laid out here. Other children are left to
            // the base class.
            for (int i = 0; i < ChildCount; i++)
            {
                if (GetChildAt(i) is GLSurfaceView)
                {
                    MeasureChild(GetChildAt(i), widthMeasureSpec, heightMeasureSpec);
                }
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            if (DesignTime.IsDesignMode)
                return;

            for (int i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                if (child is GLSurfaceView)
                {
                    // The surface is placed inside the padding at its measured size.
                    child.Layout(PaddingLeft, PaddingTop, PaddingLeft + child.MeasuredWidth, PaddingTop + child.MeasuredHeight);
                }
            }
        }

        void ICoreCallback_GeoView_DrawRequested.DrawRequested()
        {
            ((ICoreCallback_GeoView_DrawRequested)_mapGlView)?.DrawRequested();
        }

        void ICoreCallback_MapView_RotationChanged.RotationChanged()
        {
            OnPropertyChanged("MapRotation");
        }

        void ICoreCallback_MapView_ScaleChanged.ScaleChanged()
        {
            OnPropertyChanged("MapScale");
            OnPropertyChanged("UnitsPerPixel");
        }

        internal CoreMapView CoreReference => CoreGeoView as CoreMapView;

        private static CoreMapView CreateCoreMapView()
        {
            // With no application context, the view is taken to be running in a designer. No core
            // view is created, and design mode is turned on for the whole process.
            if (Application.Context == null)
            {
                DesignTime.IsDesignMode = true;
                return null;
            }
            int orientation = 0;
            // Core scale factor relative to 96 DPI. For example, a 480 DPI screen gives 5.
            var scaleFactor = GetInitialDpi() / 96f;
            var xamarinPulseThread = (CorePulseThread)0;
            return new CoreMapView(orientation, orientation, scaleFactor, xamarinPulseThread);
        }

        /// <summary>
        /// Constructs a new <code>MapView</code>.
        /// </summary>
        [Obsolete("Use MapView(context) overload instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public MapView()
            : base(CreateCoreMapView())
        {
            Initialize();
        }

        private MapViewInteractionOptions _CurrentInteractionOptions = new MapViewInteractionOptions();
        internal MapViewInteractionOptions CurrentInteractionOptions
        {
            get { return _CurrentInteractionOptions; }
            set { _CurrentInteractionOptions = value; }
        }

        /// <summary>
        /// In design mode there is no core view, so every core-dependent setup step is skipped.
        /// </summary>
        private void Initialize()
        {
            if (DesignTime.IsDesignMode)
            {
                InitializeDesignTime();
                return;
            }

            OglInit();
            // The draw callback is registered after OglInit has created the GL view, although the
            // draw forwarder tolerates a null view.
            CoreReference.SetDrawRequestedCallback(this);

            InitializeMagnifier();

            BackgroundGrid = new BackgroundGrid(Colors.FromArgb(255, 192, 192, 192), Colors.FromArgb(255, 0, 0, 0), 0.1f, 12.0f);

            CoreReference.SetScaleChangedCallback(this);
            CoreReference.SetRotationChangedCallback(this);

            SketchOverlay = new GraphicsOverlay();
            SketchEditor = new SketchEditor();
        }

        private void InitializeMagnifier()
        {
            using (Stream magnifierStream = typeof(MapView).GetTypeInfo().Assembly.GetManifestResourceStream("Esri.ArcGISRuntime.Esri.ArcGISRuntime.Magnifier.scale-200.png"))
            using (Stream maskStream = typeof(MapView).GetTypeInfo().Assembly.GetManifestResourceStream("Esri.ArcGISRuntime.Esri.ArcGISRuntime.MagnifierMask.scale-200.png"))
            {
                // Convert the file strams to byte[] arrays
                byte[] magnifierImageBytes = new byte[magnifierStream.Length];
                byte[] maskImageBytes = new byte[maskStream.Length];
                magnifierStream.Read(magnifierImageBytes, 0, magnifierImageBytes.Length);
                maskStream.Read(maskImageBytes, 0, maskImageBytes.Length);
                var maskImage = new CoreImage(maskImageBytes);
                var magnifierImage = new CoreImage(magnifierImageBytes);

                // The magnifier images are 141 by 141 pixels.
                CoreReference.SetMagnifierImages(maskImage, magnifierImage, 141, 141);
            }
        }

        internal override void ResizeCoreView(int width, int height)
        {
            CoreReference.Resize(width, height);
        }

        internal override System.Drawing.Size GetCoreViewSize()
        {
            return new System.Drawing.Size(CoreReference.Width, CoreReference.Height);
        }

        internal override Layer FindLayerByCoreLayer(CoreLayer coreLayer)
        {
            if (coreLayer == null)
                return null;
            Map map = Map;
            if (map == null)
                return null;
            // Layers are matched by core instance id rather than by reference, searching every
            // layer in the map. A null layer or map gives null.
            return map.AllLayers.FirstOrDefault(l => l.CoreLayer.InstanceId == coreLayer.InstanceId);
        }

        /// <summary>
        /// Converts a screen location to a location on the map
        /// </summary>
        /// <param name="screenPoint">Screen location, relatively to the current view.</param>
        /// <returns>A point on the map. This maybe null if the point does not intersect any surface.</returns>
        public MapPoint ScreenToLocation(PointF screenPoint)
        {
            // Screen coordinates are converted into draw-surface coordinates before the core is
            // queried. LocationToScreen does the reverse conversion.
            return MapPoint.CreateFromCore(CoreReference.ScreenToLocation(TransformToDrawSurface(screenPoint)), false, null);
        }

        /// <summary>
        /// Converts a <see cref="MapPoint"/> to its screen representation
        /// </summary>
        /// <param name="location">Point to convert.</param>
        /// <returns><see cref="PointF"/> which represents the same position as the source parameter.</returns>
        public PointF LocationToScreen(MapPoint location)
        {
            if (location == null)
                throw new ArgumentNullException("location");

            var mapPoint = CoreReference.LocationToScreen(location.CorePoint);
            return TransformFromDrawSurface(mapPoint);
        }

        /// <summary>
        /// Input handlers ignore gestures until a map is loaded and the core view has a size.
        /// </summary>
        private bool IsMapActive => Map != null && Map.LoadStatus == LoadStatus.Loaded && CoreViewHasSize;

        internal override bool OnGeoViewDoubleTapped(PointF screenLocation, DeviceIndependentPointingDevice device)
        {
            if (!IsMapActive)
            {
                return false;
            }

            var handled = base.OnGeoViewDoubleTapped(screenLocation, device);
            // Double tap zooms only for touch or the left button, and only if no base handler
            // claimed it. Holding Control zooms out instead of in.
            if (!handled && (device.PointingDeviceButton == DeviceIndependentPointingDevice.Button.None || device.PointingDeviceButton == DeviceIndependentPointingDevice.Button.Left)
                && CurrentInteractionOptions.CanZoom)
            {
                if (DeviceInteractionHandler.IsModifierKeyPressed("Control"))
                {
                    CoreReference.InteractionZoomOutAnimated(TransformToDrawSurface(screenLocation), CurrentInteractionOptions.ZoomFactor);
                }
                else
                {
                    CoreReference.InteractionZoomInAnimated(TransformToDrawSurface(screenLocation), CurrentInteractionOptions.ZoomFactor);
                }
                handled = true;
            }
            return handled;
        }

        internal override bool OnGeoViewTwoFingerTap(PointF screenLocation)
        {
            if (!IsMapActive || !CurrentInteractionOptions.CanZoom)
            {
                return false;
            }
            // A two-finger tap always zooms out around the tap point.
            CoreReference.InteractionZoomOutAnimated(TransformToDrawSurface(screenLocation), CurrentInteractionOptions.ZoomFactor);
            return true;
        }

        internal override bool OnGeoViewPointerWheel(PointF screenLocation, double rollAmount, DeviceIndependentPointingDevice device)
        {
            // A roll amount of 0 would not change the scale, so it is reported as unhandled.
            if (!IsMapActive || !CurrentInteractionOptions.CanMouseWheelZoom || rollAmount == 0)
            {
                return false;
            }

            if (CurrentInteractionOptions.WheelZoomDirection == WheelZoomDirection.Inverted)
            {
                rollAmount = -rollAmount; //invert the value to handle inverted zoom direction
            }

            // A full wheel notch (an absolute value of 1 or more) zooms one animated step. Smaller
            // fractional amounts, for example from a touchpad, zoom smoothly. With ZoomFactor 2
            // and rollAmount 0.5, the scale is divided by about 1.414.
            if (rollAmount >= 1)
            {
                CoreReference.InteractionZoomInAnimated(TransformToDrawSurface(screenLocation), CurrentInteractionOptions.ZoomFactor);
            }
            else if (rollAmount <= -1)
            {
                CoreReference.InteractionZoomOutAnimated(TransformToDrawSurface(screenLocation), CurrentInteractionOptions.ZoomFactor);
            }
            else
            {
                double currentScale = CoreReference.Scale;
                double newScale = currentScale / (Math.Pow(CurrentInteractionOptions.ZoomFactor, rollAmount));
                CoreReference.InteractionZoomToScale(newScale, TransformToDrawSurface(screenLocation));
            }
            return true;
        }

        internal override bool OnGeoViewManipulationDelta(PointF origin, PointF screenLocation, double translateX, double translateY, double scale, double rotation, bool isFlick, DeviceIndependentPointingDevice device)
        {
            if (!IsMapActive)
            {
                return false;
            }

            // Invoke event handler.
            var mapViewManipulationEventArgs = new GeoViewManipulationInputEventArgs(screenLocation, ScreenToLocation(screenLocation), device, scale, rotation, isFlick);
            _mapViewPointerMoving?.Invoke(this, mapViewManipulationEventArgs);

            if (_isMagnifierVisible)
            {
                // While the magnifier shows, any movement moves the magnifier instead of the map.
                // A flick closes it and hands the gesture back as unhandled.
                if (translateX != 0 || translateY != 0)
                {
                    if (isFlick)
                    {
                        // transition out of magnifier mode;
                        CoreReference.HideMagnifier();
                        _isMagnifierVisible = false;
                        return false;
                    }

                    // The magnifier follows the finger, so the map itself stays still.
                    CoreReference.ShowMagnifierWithOffsetAt(TransformToDrawSurface(screenLocation));
                    return true;
                }
            }

            // The sketch editor can claim pointer moves, for example while dragging a vertex, so
            // map navigation must not also react to them.
            if ((SketchEditor != null) && SketchEditor.DisableNavigationOnPointerMove)
            {
                return false;
            }

            // A scale of 0 is treated as no scale, the same as 1, so a delta that only carries a
            // zero scale does not count as handled. Nothing happens at all unless interaction is
            // enabled.
            bool isHandled = ((translateX != 0 || translateY != 0 || rotation != 0 || scale != 1 && scale != 0) && CurrentInteractionOptions.IsEnabled);

            if (isHandled)
            {
                // Mark the core as interacting only on the first handled delta.
                // OnGeoViewManipulationComplete clears the flag again.
                if (!CoreReference.IsInteracting)
                {
                    CoreReference.IsInteracting = true;
                }

                if (translateX != 0 || translateY != 0)
                {
                    if (CurrentInteractionOptions.CanPan)
                    {
                        // A flick with flicking disabled ends processing here and reports
                        // unhandled, so any rotation or zoom in the same delta is skipped.
                        if (isFlick && !CurrentInteractionOptions.IsFlickEnabled)
                        {
                            return false;
                        }
                        else if (isFlick && !DeviceInteractionHandler.SimulatesFlick)
                        {
                            CoreReference.InteractionFlingAnimated(translateX, translateY);
                        }
                        else if (device.PointingDeviceButton == DeviceIndependentPointingDevice.Button.None || device.PointingDeviceButton == DeviceIndependentPointingDevice.Button.Left)
                        {
                            CoreReference.InteractionDrag(translateX, translateY);
                        }
                    }
                }

                // A zero scale is skipped so the running product never collapses to 0 and stays
                // stuck.
                if (scale != 0)
                    _totalScale *= scale;

                // Pinch-scale factors are multiplied into a running total for the gesture. Once
                // the total leaves the band between 1/1.1 and 1.1 (about 0.909 to 1.1), the
                // gesture counts as a zoom for the rest of the gesture. For example, two deltas of
                // 1.05 give 1.1025, which crosses the threshold.
                _hasExceededScaleThreshold = _hasExceededScaleThreshold || (_totalScale > SCALEROTATIONTHRESHOLD || _totalScale < (1 / SCALEROTATIONTHRESHOLD));
                // Rotation is only accumulated while the gesture has not yet become a zoom, unless
                // rotation had already been unlocked. This keeps small finger twists during a
                // pinch from rotating the map, while a rotation that began first keeps working
                // after scaling.
                if (rotation != 0 && (!_hasExceededScaleThreshold || _hasExceededRotationThreshold))
                {
                    _totalRotation += rotation;
                    // Rotation only starts after more than 5 degrees in total, in either
                    // direction. The flag then stays set until the manipulation completes, so
                    // later small deltas keep rotating.
                    _hasExceededRotationThreshold = _hasExceededRotationThreshold || (Math.Abs(_totalRotation) > ROTATIONTHRESHOLD);

                    if (_hasExceededRotationThreshold && CurrentInteractionOptions.CanRotate)
                    {
                        // If the compound manipulation calls for rotation and the map can rotate, perform the incremental rotation.
                        // This ensures that the updated translateX and translateY are correct when computed next
                        if (!(LocationDisplay != null && LocationDisplay.IsEnabled &&
                            (LocationDisplay.AutoPanMode == LocationDisplayAutoPanMode.CompassNavigation || LocationDisplay.AutoPanMode == LocationDisplayAutoPanMode.Navigation)))
                        {
                            // The core rotation is set to the current rotation minus the delta, so
                            // the gesture's rotation sign is the opposite of the core's. Rotating
                            // here, before the zoom below, keeps the next translate deltas
                            // consistent with the new orientation.
                            CoreReference.InteractionRotate(CoreReference.Rotation - rotation, TransformToDrawSurface(screenLocation));
                        }
                    }
                }

                // Dividing the scale denominator by the pinch factor zooms in when fingers spread.
                // For example, scale 10000 with a factor of 2 gives 5000.
                if (scale != 1 && scale != 0 && CurrentInteractionOptions.CanZoom)
                {
                    CoreReference.InteractionZoomToScale(CoreReference.Scale / scale, TransformToDrawSurface(screenLocation));
                }
            }
            return isHandled;
        }

        internal override void OnGeoViewManipulationComplete(PointF screenLocation, DeviceIndependentPointingDevice device)
        {
            CoreReference.IsInteracting = false;

            bool wasMagnifierVisible = false;
            if (_isMagnifierVisible)
            {
                CoreReference.HideMagnifier();
                wasMagnifierVisible = true;
                _isMagnifierVisible = false;
            }

            // Snapping to north only applies when this gesture actually rotated the map and the
            // final angle is within the threshold of 0 or 360 degrees.
            if (_hasExceededRotationThreshold && CurrentInteractionOptions.ResetRotation &&
                (MapRotation < CurrentInteractionOptions.SnapToNorthThreshold || // If the map rotation is less than e.g. 5 degrees
                MapRotation > 360 - CurrentInteractionOptions.SnapToNorthThreshold)) // Or the map rotation is greater than e.g. 355 degrees
            {
                CoreReference.SetViewpointRotationAsync(0); // Reset map rotation        
            }

            // Reset the per-gesture totals so the next gesture starts at zero rotation and scale
            // 1, with both thresholds locked again.
            _totalRotation = 0;
            _totalScale = 1;
            _hasExceededScaleThreshold = _hasExceededRotationThreshold = false;

            // A drag that was running through the magnifier is reported as completed, so listeners
            // see the end of that drag.
            if (wasMagnifierVisible)
            {
                RaiseDragCompleted(new GeoViewInputEventArgs(screenLocation, ScreenToLocation(screenLocation), device));
            }

            _mapViewPointerReleased?.Invoke(this, device);

            base.OnGeoViewManipulationComplete(screenLocation, device);
        }

        internal override bool OnGeoViewHolding(PointF screenLocation, DeviceIndependentPointingDevice device)
        {
            if (!IsMapActive)
            {
                return false;
            }

            // The magnifier opens on hold only for touch input, and only when no base handler took
            // the hold.
            var handled = base.OnGeoViewHolding(screenLocation, device);
            if (!handled)
            {
                CoreReference.MagnifierEnabled = CurrentInteractionOptions.IsMagnifierEnabled;
                if (CurrentInteractionOptions.IsMagnifierEnabled && CurrentInteractionOptions.IsEnabled &&
                    device != null && device.Type == DeviceType.Touch)
                {
                    _isMagnifierVisible = true;
                    // The magnifier can pan the map only if panning is allowed overall.
                    CoreReference.AllowMagnifierToPanMap = CurrentInteractionOptions.AllowMagnifierToPan && CurrentInteractionOptions.CanPan;
                    CoreReference.ShowMagnifierWithOffsetAt(TransformToDrawSurface(screenLocation));
                    handled = true;
                }
            }
            return handled;
        }

        internal override bool OnGeoViewHoldEnded(PointF screenLocation, DeviceIndependentPointingDevice device)
        {
            // The magnifier is closed before the base handler runs, and the end of the drag is
            // raised.
            if (_isMagnifierVisible)
            {
                CoreReference.HideMagnifier();
                RaiseDragCompleted(new GeoViewInputEventArgs(screenLocation, ScreenToLocation(screenLocation), device));
                _isMagnifierVisible = false;
            }
            return base.OnGeoViewHoldEnded(screenLocation, device);
        }

        private const double ContinuousTranslateSpeed = 300;
        private const double ContinuousZoomSpeed = 2;
        bool isRepeatNavigating = false;
        internal override bool OnGeoViewKeyDown(string keyName, bool isRepeat, TimeSpan totalDuration, TimeSpan timeSinceLastRepeat, out bool startTracking)
        {
            startTracking = false;
            if (!IsMapActive)
            {
                return false;
            }

            // The first, non-repeat press of a navigation key only asks for key tracking. Movement
            // then happens on the repeated key-down events that follow.
            if (!isRepeat)
            {
                if ((CurrentInteractionOptions.CanPan && s_ContinuousPanKeys.Contains(keyName)) ||
                    (CurrentInteractionOptions.CanZoom && s_ContinuousZoomKeys.Contains(keyName)))
                {
                    return startTracking = true;
                }
            }

            //  Treat a keydown without isRepeat 
            //  as a navigation repeat if a navigation is already underway
            isRepeat = isRepeat || isRepeatNavigating;

            //  Default change values to no change
            double speedScale = ContinuousTranslateSpeed / 1000;
            double stepX = 0;
            double stepY = 0;
            double zoomStep = 0;
            bool keysHandled = false;

            //  Handle Zoom keys
            if (CurrentInteractionOptions.CanZoom)
            {
                if (DeviceInteractionHandler.IsKeyPressed("Add"))
                {
                    zoomStep = -ContinuousZoomSpeed;
                    keysHandled = true;
                }
                else if (DeviceInteractionHandler.IsKeyPressed("Subtract"))
                {
                    zoomStep = ContinuousZoomSpeed;
                    keysHandled = true;
                }
            }

            //  Handle Pan keys
            if (CurrentInteractionOptions.CanPan)
            {
                if (DeviceInteractionHandler.IsKeyPressed("Up"))
                {
                    // Opposite keys cancel each other out, and diagonal movement is possible
                    // because every direction is checked on its own.
                    stepY++;
                    keysHandled = true;
                }
                if (DeviceInteractionHandler.IsKeyPressed("Down"))
                {
                    stepY--;
                    keysHandled = true;
                }
                if (DeviceInteractionHandler.IsKeyPressed("Left"))
                {
                    stepX++;
                    keysHandled = true;
                }
                if (DeviceInteractionHandler.IsKeyPressed("Right"))
                {
                    stepX--;
                    keysHandled = true;
                }
            }

            //  Apply navigation updates
            if (keysHandled && isRepeat && (timeSinceLastRepeat.Ticks > 0))
            {
                double elapsedMilliseconds = timeSinceLastRepeat.TotalMilliseconds; ;
                if (elapsedMilliseconds > 0)
                {
                    if (stepX != 0 || stepY != 0)
                    {
                        double multiplier = speedScale * elapsedMilliseconds;
                        CoreReference.InteractionDrag(stepX * multiplier, stepY * multiplier);
                    }
                    if (zoomStep != 0)
                    {
                        // A zoom step of -2 per second with "Add" shrinks the scale. After 50 ms
                        // the factor is e^(-0.002*50), about 0.905, which zooms in by about 10%.
                        // The factor stays above zero however long the gap.
                        double scale = Math.Exp((zoomStep / 1000.0) * elapsedMilliseconds);
                        CoreReference.InteractionZoomToScale(scale * CoreReference.Scale, GetCenterOfView());
                    }
                    isRepeatNavigating = true;
                    CoreReference.IsInteracting = true;
                }
            }
            return keysHandled;
        }

        internal override bool OnGeoViewKeyUp(string keyName)
        {
            if (!IsMapActive)
            {
                return false;
            }

            bool recognized = (CurrentInteractionOptions.CanPan && s_ContinuousPanKeys.Contains(keyName)) ||
                              (CurrentInteractionOptions.CanZoom && s_ContinuousZoomKeys.Contains(keyName));
            if (recognized && isRepeatNavigating)
            {
                // Keyboard navigation only ends when no relevant pan or zoom key is still held.
                // This means releasing one of two held arrows keeps the map moving.
                if (!((CurrentInteractionOptions.CanZoom && s_ContinuousZoomKeys.Where(s => DeviceInteractionHandler.IsKeyPressed(s)).Any()) ||
                     (CurrentInteractionOptions.CanPan && s_ContinuousPanKeys.Where(s => DeviceInteractionHandler.IsKeyPressed(s)).Any())) && isRepeatNavigating)
                {
                    isRepeatNavigating = false;
                    CoreReference.IsInteracting = false;
                }
                // Releasing a recognized key while navigating is always reported as handled, even
                // if other keys keep navigation going.
                return recognized;
            }
            return base.OnGeoViewKeyUp(keyName);
        }

        private static string[] s_ContinuousPanKeys = new string[] { "Left", "Right", "Up", "Down" };
        private static string[] s_ContinuousZoomKeys = new string[] { "Add", "Subtract" };

        private CoreCoordinate2D GetCenterOfView()
        {
            var size = GetCoreViewSize();
            return TransformToDrawSurface(size.Width / 2.0, size.Height / 2.0);
        }

        /// <summary>
        /// Sets the current viewpoint to the specified value.
        /// </summary>
        /// <param name="viewpoint">The new viewpoint. Cannot be null.</param>
        /// <param name="duration">Optional time duration for the transition from current to new Viewpoint</param>
        /// <param name="animationCurve">Optional. The animation curve.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="viewpoint"/> is null.</exception> 
        public Task<bool> SetViewpointAsync(Viewpoint viewpoint, TimeSpan duration, AnimationCurve animationCurve)
        {
            if (viewpoint == null)
            {
                throw new ArgumentNullException("viewpoint");
            }

            // The duration is passed to the core in seconds as a float. For example, 500 ms
            // becomes 0.5.
            return SetViewpoint_Internal(() => CoreReference.SetViewpointAsync(viewpoint.CoreViewpoint, (float)duration.TotalSeconds, animationCurve));
        }

        /// <summary>
        /// Sets the current viewpoint center only (no scale or rotation.)
        /// </summary>
        /// <param name="center">The new viewpoint center. Cannot be null.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointCenterAsync(MapPoint center)
        {
            return SetViewpoint_Internal(() => CoreReference.SetViewpointCenterAsync(center.CorePoint));
        }

        /// <summary>
        /// Sets the current viewpoint center only, using lat/lon coordinates (no scale or rotation.)
        /// </summary>
        /// <param name="latitude">Latitude of the new center.</param>
        /// <param name="longitude">longitude of the new center.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointCenterAsync(double latitude, double longitude)
        {
            // MapPoint takes x, y, so longitude comes before latitude, both in WGS84.
            return SetViewpointCenterAsync(new MapPoint(longitude, latitude, SpatialReferences.Wgs84));
        }

        /// <summary>
        /// Sets the current viewpoint center and scale (no rotation.)
        /// </summary>
        /// <param name="center">The new viewpoint center. Cannot be null.</param>
        /// <param name="scale">The new viewpoint scale.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointCenterAsync(MapPoint center, double scale)
        {
            return SetViewpoint_Internal(() => CoreReference.SetViewpointCenterAsync(center.CorePoint, scale));
        }

        /// <summary>
        /// Sets the current viewpoint center and scale, using lat/lon coordinates (no rotation.)
        /// </summary>
        /// <param name="latitude">Latitude of the new center.</param>
        /// <param name="longitude">Longitude of the new center.</param>
        /// <param name="scale">The new viewpoint scale.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointCenterAsync(double latitude, double longitude, double scale)
        {
            return SetViewpointCenterAsync(new MapPoint(longitude, latitude, SpatialReferences.Wgs84), scale);
        }

        /// <summary>
        /// Sets the current viewpoint scale only (no center or rotation.)
        /// </summary>
        /// <param name="scale">The extent scale factor. For example, a factor of 2 makes objects appear twice as small.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointScaleAsync(double scale)
        {
            return SetViewpoint_Internal(() => CoreReference.SetViewpointScaleAsync(scale));
        }

        /// <summary>
        /// Sets the map rotation angle, in degrees.
        /// </summary>
        /// <param name="angleDegrees">Angle, in degrees.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointRotationAsync(double angleDegrees)
        {
            return SetViewpoint_Internal(() => CoreReference.SetViewpointRotationAsync(angleDegrees));
        }

        /// <summary>
        /// Sets the extent of the map to the envelope specified by <paramref name="boundingGeometry"/>.
        /// </summary>
        /// <param name="boundingGeometry">Envelope that must be within the map.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="boundingGeometry"/> is null.</exception>
        public Task<bool> SetViewpointGeometryAsync(Geometry.Geometry boundingGeometry)
        {
            //  Check for null GeometryEnvelope
            if (boundingGeometry == null)
                throw new ArgumentNullException("boundingGeometry");
            return SetViewpoint_Internal(() => CoreReference.SetViewpointGeometryAsync(boundingGeometry.CoreGeometry));
        }
        /// <summary>
        /// Sets the extent of the map to the envelope specified by <paramref name="boundingGeometry"/>, including a buffer margin.
        /// </summary>
        /// <param name="boundingGeometry">Envelope that must be within the map.</param>
        /// <param name="padding">Buffer distance around <paramref name="boundingGeometry"/>.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public Task<bool> SetViewpointGeometryAsync(Geometry.Geometry boundingGeometry, double padding)
        {
            if (boundingGeometry == null)
                throw new ArgumentNullException("boundingGeometry");
            return SetViewpoint_Internal(() => CoreReference.SetViewpointGeometryAsync(boundingGeometry.CoreGeometry, padding));
        }

        /// <summary>
        /// Stops any setViewpoint operations that are currently in progress.
        /// </summary>
        public override void CancelSetViewpointOperations()
        {
            // Both core animations and any running simulated flick are stopped.
            CoreReference?.StopAnimations();
            DeviceInteractionHandler?.CancelFlick();
        }

        internal override void OnRaiseViewpointChanged()
        {
            base.OnRaiseViewpointChanged();
            // The visible area depends on the viewpoint, so any viewpoint change also reports
            // VisibleArea as changed.
            OnPropertyChanged(nameof(VisibleArea));
        }

        #region EXPORTED PROPERTIES

        private Map _map;
        /// <summary>
        /// Gets or sets the <see cref="Map"/> to be displayed in the view.
        /// </summary>
        /// <value>The map.</value>
        /// <since>100.0.0</since>
        /// <remarks>
        /// Set this property to display a map in the view. Setting this property
        /// to null disables map rendering and will not cause an exception.
        /// </remarks>
        [TypeConverter(typeof(MapConverter))]
        public Map Map
        {
            get { return _map; }

            set
            {
                // Assigning the same map again does nothing and raises no event.
                if (_map != value)
                {
                    UpdateCoreMapOnMapPropertyChanged(_map, value);
                    _map = value;
                    OnPropertyChanged("Map");
                }
            }
        }

        private void UpdateCoreMapOnMapPropertyChanged(Map oldMap, Map newMap)
        {
            if (!DesignTime.IsDesignMode)
            {
                if (newMap != null)
                {
                    try
                    {
                        CoreReference.Map = newMap.CoreMap;
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    CoreReference.Map = null;
                }
            }
        }

        /// <summary>
        /// Gets the map scale.
        /// </summary>
        /// <since>100.0.0</since>
        public double MapScale
        {
            get { return CoreReference.Scale; }
        }

        /// <summary>
        /// Gets the current rotation of the map's vertical axis relative to the true north.
        /// </summary>
        /// <since>100.0.0</since>
        public double MapRotation
        {
            get { return CoreReference.Rotation; }
        }

        /// <summary>
        /// Gets the approximate units per pixel of the map display.
        /// </summary>
        /// <since>100.0.0</since>
        public double UnitsPerPixel
        {
            get { return CoreReference.UnitsPerDIP; }
        }

        /// <summary>
        /// Gets the actual (or accurate) extent of the current map viewpoint.
        /// </summary>
        /// <remarks>
        /// <p>
        /// The visible area differs from <see cref="Viewpoint">Viewpoint</see> because it
        /// takes into account the map rotation.
        /// </p>
        /// <p>
        /// The <see cref="VisibleArea">VisibleArea</see> will be <c>null</c> if the map isn't initialized,
        /// or if the <see cref="SpatialReference" /> is undefined.
        /// </p>
        /// </remarks>
        /// <since>100.0.0.0</since>
        public Polygon VisibleArea
        {
            get { return Polygon.CreateFromCore(CoreReference.VisibleArea, false, null); }
        }

        /// <summary>
        /// Gets or sets the <see cref="WrapAroundMode"/> for this MapView.
        /// </summary>
        /// <since>100.0.0</since>
        public WrapAroundMode WrapAroundMode
        {
            get { return CoreReference.WrapAroundMode; }
            set { CoreReference.WrapAroundMode = value; }
        }

        private ViewLabelProperties _lazyViewLabelProperties;
        private bool _lazyViewLabelPropertiesInitialized = false;
        /// <summary>
        /// Gets or sets advanced label and bubble options on a per-layer basis
        /// </summary>
        /// <since>100.0.0</since>
        public ViewLabelProperties Labeling
        {
            get
            {
                // The value is created on first use, with the shared lock so that only one
                // instance is made. Setting the property stores the value and marks it
                // initialized, so a set null stays null.
                return LazyInitializer.EnsureInitialized<ViewLabelProperties>(ref _lazyViewLabelProperties, ref _lazyViewLabelPropertiesInitialized, ref _thisLock, () =>
                            ViewLabelProperties.CreateFromCore(CoreReference.Labeling));
            }

            set
            {
                lock (_thisLock)
                {
                    CoreReference.Labeling = value?.CoreViewLabelProperties;
                    _lazyViewLabelProperties = value;
                    _lazyViewLabelPropertiesInitialized = true;
                }

                OnPropertyChanged("Labeling");
            }
        }

        private LocationDisplay _lazyLocationDisplay;
        private bool _lazyLocationDisplayInitialized = false;
        /// <summary>
        /// Exposes the <see cref="LocationDisplay"/> object that draws the location of
        /// the device within the map.
        /// </summary>
        /// <since>100.0.0</since>
        public LocationDisplay LocationDisplay
        {
            get
            {
                // LocationDisplay is created once on first access and then never replaced.
                return LazyInitializer.EnsureInitialized<LocationDisplay>(ref _lazyLocationDisplay, ref _lazyLocationDisplayInitialized, ref _thisLock, () =>
                           LocationDisplay.CreateFromCore(CoreReference.LocationDisplay));
            }
        }

        private BackgroundGrid _backgroundGrid;
        private WeakEventListener<MapView, object, PropertyChangedEventArgs> _backgroundGridWeakEventListener;
        /// <summary>
        /// Gets or sets the background grid properties.
        /// </summary>
        /// <since>100.0.0</since>
        public BackgroundGrid BackgroundGrid
        {
            get { return _backgroundGrid; }
            set
            {
                UpdateBackgroundGrid(_backgroundGrid, value);
                OnPropertyChanged("BackgroundGrid");
            }
        }

        private void UpdateBackgroundGrid(BackgroundGrid oldValue, BackgroundGrid newValue)
        {
            // A null grid gives the core an invisible placeholder grid instead of null.
            CoreReference.BackgroundGrid = newValue?.CoreBackgroundGrid ?? new CoreBackgroundGrid(Colors.Black.ToCore(), Colors.Black.ToCore(), 0, 10) { IsVisible = false };
            _backgroundGrid = newValue;

            // The listener on the old grid is detached before a new one is attached, so only the
            // current grid's changes reach the core.
            if (oldValue != null)
            {
                _backgroundGridWeakEventListener.Detach();
                _backgroundGridWeakEventListener = null;
            }
            if (newValue != null)
            {
                // A weak listener keeps the grid from holding this view alive.
                _backgroundGridWeakEventListener = new WeakEventListener<MapView, object, PropertyChangedEventArgs>(this);
                _backgroundGridWeakEventListener.OnEventAction = (instance, source, eventArgs) => BackgroundGrid_PropertyChanged(source);
                _backgroundGridWeakEventListener.OnDetachAction = (instance, weakEventListener) => newValue.PropertyChanged -= weakEventListener.OnEvent;
                newValue.PropertyChanged += _backgroundGridWeakEventListener.OnEvent;
            }
        }

        private void BackgroundGrid_PropertyChanged(object sender)
        {
            var value = sender as BackgroundGrid;
            // Changes made to the grid's properties are pushed to the core again.
            CoreReference.BackgroundGrid = value?.CoreBackgroundGrid;
        }

        private Grid _grid;
        /// <summary>
        /// Gets or sets the grid properties.
        /// </summary>
        /// <since>100.0.0</since>
        public Grid Grid
        {
            get { return _grid; }
            set
            {
                UpdateGrid(_grid, value);
                OnPropertyChanged("Grid");
            }
        }

        private void UpdateGrid(Grid oldValue, Grid newValue)
        {
            CoreReference.Grid = newValue?.CoreGrid;
            _grid = newValue;
        }

        private SketchEditor _sketchEditor;
        /// <summary>
        /// Gets or sets the <see cref="SketchEditor"/> instance.
        /// </summary>
        /// <remarks>
        /// <para>Sketch editor provides functionality to create new geometries and modify existing ones using this MapView.</para>
        /// <para>Use <see cref="SketchEditor"/> in conjunction with <see cref="SketchOverlay"/>: to define a temporary area for sketch editing operations.</para>
        /// <para>For complete documentation please check <see cref="SketchEditor"/> and <see cref="SketchOverlay"/> documentation.</para>
        /// </remarks>
        /// <since>100.0.0</since>
        public SketchEditor SketchEditor
        {
            get { return _sketchEditor; }
            set
            {
                // The previous editor is unlinked from this view before the new one is linked, so
                // only one editor points at this view.
                if (_sketchEditor != null)
                {
                    _sketchEditor.MapView = null;
                }

                _sketchEditor = value;

                if (_sketchEditor != null)
                {
                    _sketchEditor.MapView = this;
                }

                OnPropertyChanged("SketchEditor");
            }
        }

        private MapViewInteractionOptions _interactionOptions;
        /// <summary>
        /// Gets or sets the <see cref="MapView"/> interaction options.
        /// </summary>
        /// <since>100.0.0</since>
        public MapViewInteractionOptions InteractionOptions
        {
            get { return _interactionOptions; }
            set
            {
                _interactionOptions = value;
                // The stored options may be null, but the options used internally are never null
                // and fall back to defaults.
                CurrentInteractionOptions = value ?? new MapViewInteractionOptions();
                OnPropertyChanged("InteractionOptions");
            }
        }

        #endregion EXPORTED PROPERTIES

        #region INTERFACE IMPLEMENTATIONS
        void IMapView.RefreshSketchOverlay()
        {
            RefreshSketchOverlay();
        }

        double IMapView.GetScaleFactor()
        {
            return GetScaleFactor();
        }

        MapPoint IMapView.ScreenToLocation(float x, float y)
        {
            return ScreenToLocation(new PointF(x, y));
        }

        Task<IdentifyGraphicsOverlayResult> IMapView.IdentifyGraphicsOverlayAsync(GraphicsOverlay overlay, float x, float y, double tolerance, bool popups, int count)
        {
            return IdentifyGraphicsOverlayAsync(overlay, new PointF(x, y), tolerance, popups, count);
        }

        GraphicsOverlay IMapView.SketchOverlay
        {
            get { return SketchOverlay; }
        }

        SpatialReference IMapView.SpatialReference
        {
            get { return SpatialReference; }
        }

        double IMapView.MapRotation
        {
            get { return MapRotation; }
        }

        bool IMapView.IsWrapAroundEnabled
        {
            get { return IsWrapAroundEnabled; }
        }

        // Raise when map view pointer is moving.
        private EventHandler<IGeoViewManipulationInputEventArgs> _mapViewPointerMoving;
        /// <summary>
        /// The pointer-moving and pointer-released events are raised by the manipulation handlers
        /// for the sketch editor and other IMapView users.
        /// </summary>
        event EventHandler<IGeoViewManipulationInputEventArgs> IMapView.MapViewPointerMoving
        {
            add { _mapViewPointerMoving += value; }
            remove { _mapViewPointerMoving -= value; }
        }

        // Raise when map view pointer is released.
        private EventHandler<IDeviceIndependentPointingDevice> _mapViewPointerReleased;
        event EventHandler<IDeviceIndependentPointingDevice> IMapView.MapViewPointerReleased
        {
            add { _mapViewPointerReleased += value; }
            remove { _mapViewPointerReleased -= value; }
        }
        #endregion
    }
}
