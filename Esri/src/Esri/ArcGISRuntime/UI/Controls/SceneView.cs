using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Esri.ArcGISRuntime.Internal;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using RuntimeCoreNet.GeneratedWrappers;
using PointF = Android.Graphics.PointF;

namespace Esri.ArcGISRuntime.UI.Controls
{
  [global::Android.Runtime.Register("Esri.ArcGISRuntime.UI.Controls.SceneView")]
  public class SceneView : GeoView, ICoreCallback_GeoView_DrawRequested, ICoreCallback_SceneView_TotalMemoryRequestCallback
  {
    #region Constants

    /// <summary>
    /// Maximum percentage of available device memory to allocate for a scene.
    /// </summary>
    private const float MaxMemoryFactor = 0.45f;

    #endregion Constants

    #region Static members

    private static long s_memoryLimit = 0;

    // Following previous scene memory limit (Android N), we would like to detect a device memory small enough for
    // us to use more than the minimum this low-end device can allocate. We found (through experiments) that devices
    // with 1GB of allocatable memory would be sufficient for a better experience of observing such big data.
    private static long s_minMemoryLimit = 256 * 1024L * 1024L; // 256MB
    private const long MinimumOptimalMemoryLimit = 1024 * 1024L * 1024L; // 1GB

    /// <summary>
    /// Gets or sets the memory budget for scene in bytes.
    /// </summary>
    public static long MemoryLimit
    {
      get
      {
        // Zero means the limit is unset, so the first read works it out from the device. The
        // setter rejects anything under 256MB, so a set value is never zero.
        if (s_memoryLimit == 0)
        {
          InitializeMemoryLimit();
        }
        return s_memoryLimit;
      }
      set
      {
        // Only values under the 256MB floor throw. There is no upper bound here.
        if (value < s_minMemoryLimit)
        {
          throw new ArgumentOutOfRangeException("MemoryLimit", Esri.ArcGISRuntime.Properties.Resources.GetString("SceneView_MemoryLimit_TooLow")); //$NON-NLS-1$
        }

        s_memoryLimit = value;
      }
    }

    private static void InitializeMemoryLimit()
    {
      var ar = Android.App.Application.Context.GetSystemService(Android.Content.Context.ActivityService) as Android.App.ActivityManager;

      var mi = new Android.App.ActivityManager.MemoryInfo();

      ar.GetMemoryInfo(mi);

      const long MB = 1024L * 1024L; // FYI, the available memory may not be the value of the power of 2
      long availableMemory = ar.LargeMemoryClass * MB;
      // TotalMem is in bytes, while LargeMemoryClass is in megabytes and must be scaled by MB.
      long totalMemoryByFactor = (long)(MaxMemoryFactor * mi.TotalMem);

      // If the large memory class is over 1GB, it is used as is. Otherwise the limit is 45% of
      // total device memory, capped at 1GB. Example: 2GB total gives 0.45 × 2048MB, about 922MB.
      if (availableMemory > MinimumOptimalMemoryLimit)
      {
        s_memoryLimit = availableMemory;
      }
      else
      {
        // Depending on the device, memory limit would fluctuate too much.
        if (totalMemoryByFactor < MinimumOptimalMemoryLimit)
        {
          s_memoryLimit = totalMemoryByFactor;
        }
        else
        {
          s_memoryLimit = MinimumOptimalMemoryLimit;
        }
      }
    }

    #endregion Static members

    #region Properties

    /// <summary>
    /// Keeps track of the current interaction options of the SceneView.
    /// Cannot be null.
    /// </summary>
    private SceneViewInteractionOptions CurrentInteractionOptions { get; set; } = new SceneViewInteractionOptions();

    #endregion

    #region Constructors

    /// <summary>
    /// Create a new instance of a SceneView. This version is used when creating a SceneView from Xamarin Designer.
    /// </summary>
    public SceneView(Context context)
      : base(CreateCoreSceneView(), context)
    {
      Initialize();
    }

    /// <summary>
    /// Create a new instance of a SceneView. This version is called by Android when creating a view from XML and/or in a style.
    /// </summary>
    public SceneView(Context context, IAttributeSet attr)
      : base(CreateCoreSceneView(), context, attr)
    {
      Initialize();
    }

    internal async override void OglInit()
    {
      CreateCoreDevice();

      LayoutParameters = LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent,
        ViewGroup.LayoutParams.MatchParent);

      _sceneGlView = new SceneGLSurfaceView(CoreReference, CoreDevice, DeviceInteractionHandler, Context);
      _sceneGlView.SurfaceSizeChanged += (o, e) => OnSurfaceSizeChanged(e.OldSize.Width, e.OldSize.Height, e.NewSize.Width, e.NewSize.Height);
      _sceneGlView.Loaded += (o, e) => OnLoaded();
      _sceneGlView.Unloaded += (o, e) => OnUnloaded();

      // The await returns control to Initialize before the surface view is added. The callbacks
      // and properties there are wired up before this method finishes.
      var openGLVersion = await Internal.OpenGLVersionFinder.GetOpenGLVersionAsync(this);

      // Set EGL/OpenGL library names - this is an alternative to using the EXPORT and LD_PRELOAD flags
      // with sked-skia. Using the environment flags causes unstable behaviour on some Android devices
      // which we are seeing on the low-end tablet devices. Generic names are used (libEGL.so and
      // libGLESv2.so) to ensure any library version could be found.
      if (!s_openGLLibNamesInitialized)
      {
        CoreArcGISRuntimeEnvironment.SetCustomOpenglLibFilename($"libGLESv{openGLVersion}.so");
        CoreArcGISRuntimeEnvironment.SetCustomEglLibFilename("libEGL.so");
        s_openGLLibNamesInitialized = true;
      }

      _sceneGlView.OglInit(openGLVersion, GeoView.UseDefaultEGLConfigChooser());

      AddViewInternal(_sceneGlView);

      base.OglInit();
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
    {
      base.OnMeasure(widthMeasureSpec, heightMeasureSpec);

      if (Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode)
      {
        return;
      }

      var maxWidth = 0;
      var maxHeight = 0;
      for (int i = 0; i < this.ChildCount; i++)
      {
        if (this.GetChildAt(i) is Android.Opengl.GLSurfaceView)
        {
          MeasureChild(GetChildAt(i), widthMeasureSpec, heightMeasureSpec);
          maxWidth = System.Math.Max(maxWidth, GetChildAt(i).MeasuredWidth);
          maxHeight = System.Math.Max(maxHeight, GetChildAt(i).MeasuredHeight);
        }
      }

      // The size asked for is the largest measured child plus the padding. ResolveSize then fits it
      // to the parent's measure spec.
      maxWidth += this.PaddingLeft + this.PaddingRight;
      maxHeight += this.PaddingTop + this.PaddingBottom;

      var widthAndState = ResolveSize(maxWidth, widthMeasureSpec);
      var heightAndState = ResolveSize(maxHeight, heightMeasureSpec);

      // Current View measured dimensions. The values are packed with MEASURED_STATE_MASK.
      // This is meant to be called by onMeasure() and nothing else.
      this.SetMeasuredDimension(widthAndState, heightAndState);
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
    {
      base.OnLayout(changed, left, top, right, bottom);

      if (Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode)
      {
        return;
      }

      for (int i = 0; i < this.ChildCount; i++)
      {
        View child = this.GetChildAt(i);
        if (child is Android.Opengl.GLSurfaceView)
        {
          // The GL surface is placed inside the padding, at its measured size.
          child.Layout(this.PaddingLeft, this.PaddingTop,
            this.PaddingLeft + child.MeasuredWidth,
            this.PaddingTop + child.MeasuredHeight);
        }
      }
    }
    #region Geospatial Helpers

    void ICoreCallback_GeoView_DrawRequested.DrawRequested()
    {
      ((ICoreCallback_GeoView_DrawRequested)this._sceneGlView)?.DrawRequested();
    }

    void ICoreCallback_SceneView_TotalMemoryRequestCallback.TotalMemoryRequestCallback()
    {
      // The core asks for the budget through this callback, which also triggers the lazy
      // initialization of MemoryLimit.
      this.CoreReference.SetTotalMemory((ulong)MemoryLimit);
    }

    internal RuntimeCoreNet.GeneratedWrappers.CoreSceneView CoreReference => this.CoreGeoView as RuntimeCoreNet.GeneratedWrappers.CoreSceneView;

    private static RuntimeCoreNet.GeneratedWrappers.CoreSceneView CreateCoreSceneView()
    {
      // Check for design-time instance, IsInEditMode alone didn't work.
      if (global::Android.App.Application.Context == null)
      {
        Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode = true;
        return null;
      }

      var isHighDpi = 0;
      var scalingFactor = GeoView.GetInitialDpi() / 96.0f;
      CorePulseThread phant = 0;
      return new RuntimeCoreNet.GeneratedWrappers.CoreSceneView(isHighDpi, isHighDpi, scalingFactor, phant);
    }
    #endregion

    [Obsolete("Use SceneView(context) overload instead")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public SceneView() : base(CreateCoreSceneView())
    {
      Initialize();
    }
    #endregion

    /// <summary>
    /// Initialize the designer view or start the runtime instance.
    /// </summary>
    private void Initialize()
    {
      if (Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode)
      {
        InitializeDesignTime();
        return;
      }

      // Set up the OpenGL surface view.
      this.OglInit();

      // Wire up the callbacks.
      this.CoreReference.SetDrawRequestedCallback(this);
      // registers interest in receiving SetTotalMemory() requests
      this.CoreReference.SetTotalMemoryCallback(this);

      // these properties need to be initialized without raising PropertyChanged event
      var sunTime = this.CoreReference.SunTime.ToDateTime();
      var ambientLightColor = this.CoreReference.AmbientLightColor.FromCoreToPlatformColor();
      var analysisOverlays = new Esri.ArcGISRuntime.UI.GeoAnalysis.AnalysisOverlayCollection(this.CoreReference.AnalysisOverlays);
      var imageOverlays = Esri.ArcGISRuntime.UI.ImageOverlayCollection.CreateFromCore(CoreReference.ImageOverlays);

      this.SunTime = sunTime;
      this.AmbientLightColor = ambientLightColor;
      this.AnalysisOverlays = analysisOverlays;
      this.ImageOverlays = imageOverlays;

      InitializeCameraController();
    }

    internal override void ResizeCoreView(int width, int height)
    {
      this.CoreReference.Resize(width, height);
    }

    internal override System.Drawing.Size GetCoreViewSize()
    {
      return new System.Drawing.Size(this.CoreReference.Width, this.CoreReference.Height);
    }

    internal override Layer FindLayerByCoreLayer(CoreLayer coreLayer)
    {
      if (coreLayer == null)
        return null;

      var s = this.Scene;
      if (s == null)
        return null;

      // Layers are matched by core instance id, not by wrapper reference.
      return s.AllLayers.FirstOrDefault(l => l.CoreLayer.InstanceId == coreLayer.InstanceId);
    }

    /// <summary>
    /// Given a screen point, returns the corresponding map point.
    /// </summary>
    /// <param name="screenPoint">Screen point to convert</param>
    public MapPoint ScreenToBaseSurface(PointF screenPoint)
    {
      // Screen points are converted to draw-surface coordinates before they reach the core, and
      // the results are converted back.
      return MapPoint.CreateFromCore(CoreReference.ScreenToBaseSurface(TransformToDrawSurface(screenPoint)));
    }

    /// <summary>
    /// Checks the visibility of the given location and translates the location to a screen coordinate.
    /// </summary>
    /// <param name="location">Location to translate to screen coordinate</param>
    /// <returns>Screen coordinate for location</returns>
    public PointF LocationToScreen(MapPoint location)
    {
      LocationVisibility visibility;
      return this.LocationToScreen(location, out visibility);
    }

    /// <summary>
    /// Checks the visibility of the given location and translates the location to a screen coordinate.
    /// </summary>
    /// <param name="location">Location to translate to screen coordinate</param>
    /// <param name="visibility">Out parameter for visibility</param>
    /// <returns>Screen coordinate for location</returns>
    public PointF LocationToScreen(MapPoint location, out LocationVisibility visibility)
    {
      if (location == null)
      {
        throw new ArgumentNullException("location");
      }

      var screenPointWithVisibility = CoreReference.LocationToScreen(location.CorePoint);
      visibility = screenPointWithVisibility.Visibility;
      return TransformFromDrawSurface(screenPointWithVisibility.ScreenPoint);
    }

    public async Task<MapPoint> ScreenToLocationAsync(PointF screenPoint)
    {
      return await CoreReference.ScreenToLocationAsync(TransformToDrawSurface(screenPoint)).AsTask().ConfigureAwait(false) as MapPoint;
    }
    /// <summary>
    /// Set the virtual field of view.
    /// </summary>
    /// <param name="angle">Field of view angle.</param>
    public void SetFieldOfView(double angle)
    {
      this.CoreReference.SetFieldOfView(angle);
      this.OnPropertyChanged("FieldOfView");
      this.OnPropertyChanged("FieldOfViewDistortionRatio");
    }

    /// <summary>
    /// Set the field of view with vertical angle and distortion ratio.
    /// </summary>
    /// <param name="angle">vertical angle of the field of view.</param>
    /// <param name="distortionRatio">ratio between screen coordinates spacing and world coordinates spacing: usually value of 1.</param>
    public void SetFieldOfView(double angle, double distortionRatio)
    {
      this.CoreReference.SetFieldOfViewAndDistortionRatio(angle, distortionRatio);
      this.OnPropertyChanged("FieldOfView");
      this.OnPropertyChanged("FieldOfViewDistortionRatio");
    }

    /// <summary>
    /// Set the field of view from lens intrinsic parameters.
    /// </summary>
    /// <param name="xFocalLength">x focal length of the view.</param>
    /// <param name="yFocalLength">y focal length of the view.</param>
    /// <param name="xPrincipal">main point x (optical center).</param>
    /// <param name="yPrincipal">main point y (optical center).</param>
    /// <param name="xImageSize">x image size.</param>
    /// <param name="yImageSize">y image size.</param>
    /// <param name="deviceOrientation">device orientation.</param>
    public void SetFieldOfView(float xFocalLength, float yFocalLength, float xPrincipal, float yPrincipal, float xImageSize, float yImageSize, Esri.ArcGISRuntime.UI.DeviceOrientation deviceOrientation)
    {
      this.CoreReference.SetFieldOfViewFromLensIntrinsics(xFocalLength, yFocalLength, xPrincipal, yPrincipal, xImageSize, yImageSize, deviceOrientation);
      this.OnPropertyChanged("FieldOfView");
      this.OnPropertyChanged("FieldOfViewDistortionRatio");
    }

    #region Mouse/Touch Operations

    internal override bool OnGeoViewDoubleTapped(PointF screenLocation, DeviceIndependentPointingDevice device)
    {
      if (this.SpatialReference == null)
      {
        return false; // no spatial reference to work with
      }

      var handled = base.OnGeoViewDoubleTapped(screenLocation, device);

      if (!handled && this.CurrentInteractionOptions.CanZoom)
      {
        // A double tap with Control held zooms out instead of in.
        if (this.DeviceInteractionHandler.IsModifierKeyPressed("Control"))
        {
          this.CoreReference.InteractionZoomOutAnimated(TransformToDrawSurface(screenLocation), this.CurrentInteractionOptions.ZoomFactor);
        }
        else
        {
          this.CoreReference.InteractionZoomInAnimated(TransformToDrawSurface(screenLocation), this.CurrentInteractionOptions.ZoomFactor);
        }

        handled = true;
      }

      return handled;
    }

    internal override bool OnGeoViewTwoFingerTap(PointF screenLocation)
    {
      if (this.SpatialReference == null || !this.CurrentInteractionOptions.CanZoom)
      {
        return false; // no spatial reference to work with
      }

      this.CoreReference.InteractionZoomOutAnimated(TransformToDrawSurface(screenLocation), this.CurrentInteractionOptions.ZoomFactor);

      return true;
    }

    internal override bool OnGeoViewPointerDown()
    {
      // Any new touch stops an ongoing flick before other handling runs.
      this.CoreReference.InteractionCancelFlick();

      return base.OnGeoViewPointerDown();
    }

    internal override bool OnGeoViewPointerWheel(PointF screenLocation, double rollAmount, DeviceIndependentPointingDevice device)
    {
      if (this.SpatialReference == null || !this.CurrentInteractionOptions.CanMouseWheelZoom || rollAmount == 0)
      {
        return false; // no spatial reference to work with
      }

      // Reflect the scroll direction if the corresponding option is checked
      if (this.CurrentInteractionOptions.WheelZoomDirection == WheelZoomDirection.Reverse)
      {
        rollAmount = -rollAmount;
      }

      // A roll of a whole notch or more makes one animated zoom step. Rolls between -1 and 1 go to
      // the continuous zoom around a fixed origin.
      if (rollAmount >= 1)
      {
        this.CoreReference.InteractionZoomInAnimated(TransformToDrawSurface(screenLocation), this.CurrentInteractionOptions.ZoomFactor);
      }
      else if (rollAmount <= -1)
      {
        this.CoreReference.InteractionZoomOutAnimated(TransformToDrawSurface(screenLocation), this.CurrentInteractionOptions.ZoomFactor);
      }
      else
      {
        // The check compares references, not coordinates, so a new PointF instance at the same
        // spot also resets the origin.
        if (!this._isOriginSet || (object)_lastWheelLocation != (object)screenLocation)
        {
          this.CoreReference.InteractionSetOrigin(TransformToDrawSurface(screenLocation));
          _lastWheelLocation = screenLocation;
          _isOriginSet = true;
        }
        // A fractional wheel roll becomes a continuous zoom. Example: with a ZoomFactor of 2 and a
        // rollAmount of 0.5, the zoom is 2.5^0.5, about 1.58.
        this.CoreReference.InteractionUpdateZoomToOrigin(System.Math.Pow(this.CurrentInteractionOptions.ZoomFactor + 0.5, rollAmount));
      }

      return true;
    }

    internal override bool OnGeoViewManipulationDelta(PointF origin, PointF screenLocation, double translateX, double translateY, double scale, double rotation, bool isFlick, DeviceIndependentPointingDevice device)
    {
      if (this.SpatialReference == null)
      {
        return false; // no spatial reference to work with
      }

      // A flick only starts inertia, and only if the options allow it. It is never reported as
      // handled.
      if (isFlick)
      {
        if (this.CurrentInteractionOptions.IsFlickEnabled)
        {
          this.CoreReference.InteractionActivateFlick();
        }

        return false;
      }

      // If the current pointer count for the last incoming delegate message differs from the one coming in,
      // then set the origin to the incoming delegate message.
      if (_currentPointerCount != device.PointerCount)
      {
        this.CoreReference.InteractionSetOrigin(TransformToDrawSurface(origin));
        _isOriginSet = true;

        // Reset the current multi-touch manipulation type tracking any time there is a change between
        // 1 finger and multiple fingers (where any of them goes away).
        // Once a type is set, keep it - ensures smooth manipulations.
        if ((_currentPointerCount == 1) || (device.PointerCount == 1))
        {
          _currentMultitouchType = MultitouchManipulationType.None;
          _cumulativeTranslationX = 0;
          _cumulativeTranslationY = 0;
          _cumulativeRotation = 0;
          _cumulativeZoomFactor = 0;
        }

        _currentPointerCount = device.PointerCount;
      }

      // A scale of 0 is treated like 1, meaning no pinch. Nothing counts as manipulated while
      // interaction is disabled.
      var manipulated = ((translateX != 0 || translateY != 0 || rotation != 0 || ((scale != 1) && (scale != 0))) &&
                         this.CurrentInteractionOptions.IsEnabled);

      if (manipulated)
      {
        // If an origin has not been set, set one.
        if (!this._isOriginSet)
        {
          // Only set the origin if it is the first delta of the gesture.
          this.CoreReference.InteractionSetOrigin(TransformToDrawSurface(origin));
          this._isOriginSet = true;
        }

        this.CoreReference.IsInteracting = true;

        if (device.PointerCount > 1)
        {
          // MULTITOUCH
          // Only update _currentMultitouchType if there's been a change in the manipulation type
          GetCurrentMultitouchManipulationType(origin, translateX, translateY, scale, rotation);

          // The gesture is not reported as handled until the buffered deltas cross a threshold.
          if (_currentMultitouchType == MultitouchManipulationType.None)
          {
            // Method was called with small deltas across all data points and we don't have
            // enough information to determine the manipulation type.
            return false;
          }

          if (translateX != 0 || translateY != 0)
          {
            switch (_currentMultitouchType)
            {
              case MultitouchManipulationType.RotatePinchZoom:
                if (this.CurrentInteractionOptions.CanZoom)
                {
                  // Offset the pan origin rather than performing the control directly, cumulative values will be used
                  // in another multitouch event to finalize pan.
                  this.CoreReference.InteractionUpdatePanOrigin(translateX + _cumulativeTranslationX, translateY + _cumulativeTranslationY);
                }
                break;

              case MultitouchManipulationType.HeadingPitch:
                // The vertical translation is converted into a pitch change, relative to a height of 480.
                double coordHeight = 480;
                double factor = translateY / coordHeight * -90;
                this.CoreReference.InteractionUpdateRotateAroundOrigin(0, factor);
                break;

              case MultitouchManipulationType.None:
                break;
            }
          }

          // Two-finger twisting line manipulations supersede the translate pan option.
          if (rotation != 0)
          {
            if (_currentMultitouchType == MultitouchManipulationType.RotatePinchZoom)
            {
              // Offset the rotation rather than performing the control directly, when translation ends the rotation will match that.
              this.CoreReference.InteractionUpdateRotateAroundOrigin(rotation + _cumulativeRotation, 0);
            }
          }

          if (scale != 1 && scale != 0)
          {
            if (_currentMultitouchType == MultitouchManipulationType.RotatePinchZoom)
            {
              if (this.CurrentInteractionOptions.CanZoom)
              {
                this.CoreReference.InteractionUpdateZoomToOrigin(scale + _cumulativeZoomFactor);
              }
            }
          }

          // The buffered deltas are used only by the first call after the type is decided. They
          // are cleared here so later deltas are applied once and not again.
          _cumulativeTranslationX = 0;
          _cumulativeTranslationY = 0;
          _cumulativeRotation = 0;
          _cumulativeZoomFactor = 0;
        }
        else
        {
          if (translateX != 0 || translateY != 0)
          {
            // Pointer button operations
            switch(device.PointingDeviceButton)
            {
              case DeviceIndependentPointingDevice.Button.Middle:
                break;
              case DeviceIndependentPointingDevice.Button.Right:
                // One full heading turn takes 2000 units of horizontal drag, and 180 degrees of
                // pitch takes 1500 units of vertical drag. Example: translateX = 500 gives a
                // heading of -90.
                double heading = -1 * 2 * 180 * (translateX / 2000d);
                double pitch = -1 * 180 * (translateY / 1500d);
                this.CoreReference.InteractionUpdateRotateAroundOrigin(heading, pitch);
                break;
              default:
                this.CoreReference.InteractionUpdatePanOrigin(translateX, translateY);
                break;
            }
          }
        }
      }

      return manipulated;
    }

    private void GetCurrentMultitouchManipulationType(PointF screenLocation, double translateX, double translateY, double scale, double rotation)
    {
      // If the type has been set once, don't overridden it to maintain a smooth control
      if (_currentMultitouchType != MultitouchManipulationType.None)
      {
        return;
      }

      _cumulativeTranslationX += translateX;
      _cumulativeTranslationY += translateY;
      // Scale deltas are incremental around 1, so the difference from 1 is accumulated.
      _cumulativeZoomFactor += scale - 1;
      _cumulativeRotation += rotation;

      double zoomFactorThreshold = 0.06;
      double rotationAngleThreshold = 6;
      double centerTranslationThreshold = 25;

      centerTranslationThreshold *= (float)GeoView.GetScaleFactor();

      // Zoom or rotation is checked first, so a gesture that crosses both a pinch or twist
      // threshold and the translation threshold becomes RotatePinchZoom. Example: a cumulative
      // scale offset of 0.07 beats any amount of translation.
      if ((System.Math.Abs(_cumulativeZoomFactor) > zoomFactorThreshold) || (System.Math.Abs(_cumulativeRotation) > rotationAngleThreshold))
      {
          _currentMultitouchType = MultitouchManipulationType.RotatePinchZoom;
      }
      else if (System.Math.Abs(_cumulativeTranslationX + _cumulativeTranslationY) > centerTranslationThreshold)
      {
          _currentMultitouchType = MultitouchManipulationType.HeadingPitch;
      }

      if (_currentMultitouchType != MultitouchManipulationType.None && !_isOriginSet)
      {
        this.CoreReference.InteractionSetOrigin(TransformToDrawSurface(screenLocation));
        _isOriginSet = true;

        // The cumulative zoom was summed as offsets from 1, so adding 1 turns it back into a scale
        // factor. When it is passed on as "scale + _cumulativeZoomFactor", the scale deltas
        // buffered before the type was decided are folded into the first pinch zoom applied.
        _cumulativeZoomFactor++;
      }
    }

    internal override void OnGeoViewManipulationComplete(PointF screenLocation, DeviceIndependentPointingDevice device)
    {
      // All gesture state is reset, so the next gesture starts with no origin and no type.
      this.CoreReference.IsInteracting = false;
      _isOriginSet = false;
      _currentMultitouchType = MultitouchManipulationType.None;
      _cumulativeTranslationX = 0;
      _cumulativeTranslationY = 0;
      _cumulativeRotation = 0;
      _cumulativeZoomFactor = 0;

      base.OnGeoViewManipulationComplete(screenLocation, device);
    }

    #endregion

    /// <summary>
    /// Sets the viewpoint camera of this view to the given camera. This is equivalent to setting the point camera
    /// property.
    /// </summary>
    /// <param name="camera">The camera</param>
    public void SetViewpointCamera(Camera camera)
    {
      if (camera == null)
      {
        throw new ArgumentNullException("camera");
      }

      this.CoreReference.SetViewpointCamera(camera.CoreCamera);
    }

    /// <summary>
    /// Sets the viewpoint camera of this view to the given camera asynchronously. This cancels
    /// any other animation occuring.
    /// </summary>
    /// <returns>
    /// Returns whether or not the operation completed successfully. If the operation is canceled, a <c>TaskCanceledException</c> is thrown.
    /// </returns>
    /// <param name="camera">Camera to set to the view</param>
    public Task<bool> SetViewpointCameraAsync(Camera camera)
    {
      if (camera == null)
      {
        throw new ArgumentNullException("camera");
      }

      return this.CoreReference.SetViewpointCameraAsync(camera.CoreCamera).AsTask();
    }

    /// <summary>
    /// Sets the viewpoint camera of this view to the given camera asynchronously. This cancels
    /// any other animation occuring.
    /// </summary>
    /// <returns>
    /// Returns whether or not the operation completed successfully. If the operation is canceled, a <c>TaskCanceledException</c> is thrown.
    /// </returns>
    /// <param name="camera">Camera to set to the view</param>
    /// <param name="duration">Duration of the animation</param>
    public Task<bool> SetViewpointCameraAsync(Camera camera, TimeSpan duration)
    {
      if (camera == null)
      {
        throw new ArgumentNullException("camera");
      }

      return this.CoreReference.SetViewpointCameraAsync(camera.CoreCamera, (float)duration.TotalSeconds).AsTask();
    }

    public override void CancelSetViewpointOperations()
    {
      this.DeviceInteractionHandler?.CancelFlick();

      // Cancel animated operations by setting the camera since this is the fire and forget
      // versions of the asynchronous setViewpointCameraAsync methods.
      if (this.CoreReference != null)
      {
        try
        {
          // Setting the current camera again stops any animated viewpoint change. The exception is
          // swallowed when there is no camera to read.
          using (
            var currentCamera =
              this.CoreReference.GetCurrentViewpointCamera())
          {
            this.CoreReference.SetViewpointCamera(currentCamera);
          }
        }
        catch (System.Exception)
        {
          // There is no reliable way of checking if there is an existing interaction.
          // This protects against an exception if there is one.
        }
      }

    }

    #region Protected Members

    internal override void OnRaiseViewpointChanged()
    {
      base.OnRaiseViewpointChanged();
      OnPropertyChanged("Camera");
    }

    #endregion

    private void UpdateCoreSceneOnScenePropertyChanged(Scene oldScene, Scene newScene)
    {
      // Do not change the scene in design mode. This will result in an Exception.
      if (!Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode)
      {
        if (newScene != null)
        {
          try
          {
            this.CoreReference.Scene = newScene.CoreScene;
          }

          catch
          {
            throw;
          }
        }
        else
        {
          this.CoreReference.Scene = null;
        }
      }
    }

    #region SceneView Public Properties

    private Scene _scene;

    /// <summary>
    /// Gets or sets the Scene being displayed in the view.
    /// </summary>
    [TypeConverter(typeof(SceneConverter))]
    public Scene Scene
    {
      get
      {
        return _scene;
      }

      set
      {
        // if the current scene doesn't match the new scene, update the core scene
        if (_scene != value)
        {
          UpdateCoreSceneOnScenePropertyChanged(_scene, value);
          _scene = value;
          OnPropertyChanged("Scene");
        }
      }
    }

    private Esri.ArcGISRuntime.UI.GeoAnalysis.AnalysisOverlayCollection _analysisOverlays;

    /// <summary>
    /// Gets or sets the analysis overlays currently visible in this SceneView.
    /// </summary>
    public Esri.ArcGISRuntime.UI.GeoAnalysis.AnalysisOverlayCollection AnalysisOverlays
    {
      get
      {
        return _analysisOverlays;
      }

      set
      {
        var oldValue = _analysisOverlays;
        if (_analysisOverlays != value)
        {
          _analysisOverlays = value;

          OnAnalysisOverlaysChanged(this, value, oldValue);
        }
      }
    }

    private static void OnAnalysisOverlaysChanged(SceneView sceneView, Esri.ArcGISRuntime.UI.GeoAnalysis.AnalysisOverlayCollection newOverlays, Esri.ArcGISRuntime.UI.GeoAnalysis.AnalysisOverlayCollection oldOverlays)
    {
      if (Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode)
      {
        return;
      }

      // update core
      if (sceneView.CoreReference.AnalysisOverlays != newOverlays?.CoreReference)
      {
        sceneView.CoreReference.AnalysisOverlays = newOverlays?.CoreReference;
      }

      // raise property changed
      sceneView.OnPropertyChanged("AnalysisOverlays");
    }

    private ImageOverlayCollection _imageOverlays;
    /// <summary>
    /// Gets or sets the image overlays currently visible in this SceneView.
    /// </summary>
    public ImageOverlayCollection ImageOverlays
    {
      get
      {
        return _imageOverlays;
      }

      set
      {
        var oldValue = _imageOverlays;
        if (_imageOverlays != value)
        {
          _imageOverlays = value;
          OnImageOverlaysPropertyChanged(this, value, oldValue);
        }
      }
    }

    private static void OnImageOverlaysPropertyChanged(SceneView sceneView, ImageOverlayCollection newImageOverlays, ImageOverlayCollection oldImageOverlays)
    {
      // Do not change the image overlays in design mode.
      if (Esri.ArcGISRuntime.Internal.DesignTime.IsDesignMode)
      {
        return;
      }

      // update core
      if (sceneView.CoreReference.ImageOverlays != newImageOverlays?.CoreReference)
      {
        sceneView.CoreReference.ImageOverlays = newImageOverlays?.CoreReference;
      }

      // raise property changed
      sceneView.OnPropertyChanged("ImageOverlays");
    }

    /// <summary>
    /// Gets the current viewpoint camera of the scene view.
    /// </summary>
    public Camera Camera
    {
      get
      {
        var cameraCore = CoreReference.GetCurrentViewpointCamera();
        return Camera.CreateFromCore(cameraCore);
      }
    }

    /// <summary>
    ///  Gets the field of view value currently set on the camera.
    /// </summary>
    public double FieldOfView => CoreReference.FieldOfView;

    /// <summary>
    ///  Gets the lens distortion factor of the camera's virtual field of view.
    /// </summary>
    public double FieldOfViewDistortionRatio => CoreReference.FieldOfViewDistortionRatio;

    private CameraController _cameraController;
    /// <summary>
    /// Gets or sets the camera controller, which controls the viewpoint camera in space.
    /// </summary>
    public CameraController CameraController
    {
      get
      {
        return _cameraController;
      }

      set
      {
        // A null value is replaced with a GlobeCameraController, so the core always has a
        // controller.
        value = value ?? new GlobeCameraController();
        CoreReference.CameraController = value.CoreCameraController;
        // keep a reference to CameraController for garbage collection
        _cameraController = value;
        OnPropertyChanged("CameraController");
      }
    }

    private void InitializeCameraController()
    {
      _cameraController = CameraController.CreateFromCore(CoreReference.CameraController);
    }

    /// <summary>
    /// Gets or sets the atmosphere effect of the scene view.
    /// </summary>
    public AtmosphereEffect AtmosphereEffect
    {
      get { return CoreReference.AtmosphereEffect; }
      set
      {
        CoreReference.AtmosphereEffect = value;
        OnPropertyChanged("AtmosphereEffect");
      }
    }

    /// <summary>
    /// Gets or sets the lighting mode on the scene.
    /// </summary>
    public LightingMode SunLighting
    {
      get
      {
        return CoreReference.SunLighting;
      }
      set
      {
        CoreReference.SunLighting = value;
        OnPropertyChanged("SunLighting");
      }
    }

    /// <summary>
    /// Gets or sets the sun's time coordinates.
    /// </summary>
    public DateTimeOffset SunTime
    {
      get { return CoreReference.SunTime.ToDateTime(); }
      set
      {
        //force coordinates to be in UTC
        CoreReference.SunTime = value.ToCoreDateTime(forceUtc: true);
        OnPropertyChanged("SunTime");
      }
    }

    /// <summary>
    /// Gets or sets an ambient light directed from (0, 1, 0) towards the origin.
    /// </summary>
    public Color AmbientLightColor
    {
      get { return CoreReference.AmbientLightColor.FromCoreToColor(); }
      set
      {
        CoreReference.AmbientLightColor = value.FromColorToCore();
        OnPropertyChanged("AmbientLightColor");
      }
    }

    /// <summary>
    /// Gets or sets the space effect of the scene view.
    /// </summary>
    public SpaceEffect SpaceEffect
    {
      get { return CoreReference.SpaceEffect; }
      set
      {
        CoreReference.SpaceEffect = value;

        // A transparent space effect requires a transparent surface; otherwise the surface is opaque.
        _sceneGlView.Holder.SetFormat(value == SpaceEffect.Transparent ? Android.Graphics.Format.Transparent : Android.Graphics.Format.Opaque);

        OnPropertyChanged("SpaceEffect");
      }
    }

    private SceneViewInteractionOptions _interactionOptions;

    /// <summary>
    /// The interaction options for the SceneView. If no options are present a "default" version will
    /// be returned.
    /// </summary>
    public SceneViewInteractionOptions InteractionOptions
    {
      get { return _interactionOptions; }
      set
      {
        _interactionOptions = value;
        // A null value is stored as is for the getter, but the interaction code always gets a
        // non-null options object.
        this.CurrentInteractionOptions = value ?? new SceneViewInteractionOptions();
        OnPropertyChanged("InteractionOptions");
      }
    }

    #endregion

    #region Private members

    private static bool s_openGLLibNamesInitialized = false;

    private SceneGLSurfaceView _sceneGlView;
    private PointF _lastWheelLocation;
    private double _currentPointerCount;
    private bool _isOriginSet;
    private MultitouchManipulationType _currentMultitouchType;
    private double _cumulativeZoomFactor;
    private double _cumulativeRotation;
    private double _cumulativeTranslationX;
    private double _cumulativeTranslationY;

    private enum MultitouchManipulationType
    {
      /// <summary>
      /// Indeterminate.
      /// </summary>
      None,

      /// <summary>
      /// Indicates heading and pitch changes to the camera origin.
      /// </summary>
      HeadingPitch,

      /// <summary>
      /// Indicates camera rotation, tilt and zoom changes to a map unit anchored by the two fingers.
      /// </summary>
      RotatePinchZoom
    };
    #endregion
  }
}
