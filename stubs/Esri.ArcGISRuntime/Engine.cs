// Stand-in for the ArcGIS Runtime engine that the Android controls drive
// (RuntimeCoreNet.GeneratedWrappers): a view keeps its centre, scale, rotation, size and spatial
// reference, converts screen points to map points and back, answers identify requests from its
// layers and graphics, and raises the callbacks the controls subscribe to. It draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.GeoAnalysis;

namespace RuntimeCoreNet.GeneratedWrappers
{
    internal interface ICoreCallback_GeoView_NavigationChanged { void NavigationChanged(bool isNavigating); }
    internal interface ICoreCallback_GeoView_DrawStatusChanged { void DrawStatusChanged(CoreDrawStatus status); }
    internal interface ICoreCallback_GeoView_LayerViewStateChanged { void LayerViewStateChanged(CoreLayer coreLayer, CoreLayerViewState layerViewState); }
    internal interface ICoreCallback_GeoView_SpatialReferenceChanged { void SpatialReferenceChanged(); }
    internal interface ICoreCallback_GeoView_ViewpointChanged { void ViewpointChanged(); }
    internal interface ICoreCallback_GeoView_AttributionChanged { void AttributionChanged(); }
    internal interface ICoreCallback_GeoView_DrawRequested { void DrawRequested(); }
    internal interface ICoreCallback_MapView_RotationChanged { void RotationChanged(); }
    internal interface ICoreCallback_MapView_ScaleChanged { void ScaleChanged(); }
    internal interface ICoreCallback_SceneView_TotalMemoryRequestCallback { void TotalMemoryRequestCallback(); }

    internal enum CoreGraphicAPIType { OpenGL }

    internal enum CoreGraphicsHardwareResources { Unchanged, Release }

    internal enum CorePulseThread { Default }

    internal readonly struct CoreDrawStatus : IEquatable<CoreDrawStatus>
    {
        readonly DrawStatus status;

        CoreDrawStatus(DrawStatus status)
        {
            this.status = status;
        }

        public static CoreDrawStatus Completed => new CoreDrawStatus(DrawStatus.Completed);

        public static implicit operator DrawStatus(CoreDrawStatus status) => status.status;

        public static implicit operator CoreDrawStatus(DrawStatus status) => new CoreDrawStatus(status);

        public bool Equals(CoreDrawStatus other) => status == other.status;

        public override bool Equals(object obj) => obj is CoreDrawStatus other && Equals(other);

        public override int GetHashCode() => (int)status;

        public static bool operator ==(CoreDrawStatus left, CoreDrawStatus right) => left.Equals(right);

        public static bool operator !=(CoreDrawStatus left, CoreDrawStatus right) => !left.Equals(right);
    }

    internal static class CoreArcGISRuntimeEnvironment
    {
        public static CoreGraphicAPIType GraphicsAPI { get; private set; }

        public static string OpenglLibFilename { get; private set; }

        public static string EglLibFilename { get; private set; }

        public static void SetGraphicsAPI(CoreGraphicAPIType type) => GraphicsAPI = type;

        public static void SetCustomOpenglLibFilename(string filename) => OpenglLibFilename = filename;

        public static void SetCustomEglLibFilename(string filename) => EglLibFilename = filename;
    }

    /// <summary>The device the view renders on; nothing is rendered on this host.</summary>
    internal sealed class CoreDevice
    {
        CoreDevice()
        {
        }

        public static CoreDevice CreateOGL() => new CoreDevice();
    }

    internal class CoreColor
    {
    }

    internal sealed class CoreRGBColor : CoreColor
    {
        public CoreRGBColor(int alpha, int red, int green, int blue)
        {
            Alpha = alpha;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public int Alpha { get; }
        public int Red { get; }
        public int Green { get; }
        public int Blue { get; }
    }

    internal sealed class CoreDateTime
    {
        public CoreDateTime(DateTimeOffset value)
        {
            Value = value;
        }

        public DateTimeOffset Value { get; }

        public DateTimeOffset ToDateTime() => Value;
    }

    internal static class CoreConversions
    {
        public static CoreColor ToCore(this Color color) => new CoreRGBColor(color.A, color.R, color.G, color.B);

        public static CoreColor FromColorToCore(this Color color) => color.ToCore();

        public static Color FromCoreToColor(this CoreColor color) => color is CoreRGBColor rgb ? Color.FromArgb(rgb.Alpha, rgb.Red, rgb.Green, rgb.Blue) : Color.Empty;

        public static CoreDateTime ToCoreDateTime(this DateTimeOffset value, bool forceUtc) => new CoreDateTime(forceUtc ? value.ToUniversalTime() : value);
    }

    internal struct CoreCoordinate2D
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    internal readonly struct CoreInsets
    {
        public CoreInsets(double left, double right, double top, double bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Right { get; }
        public double Top { get; }
        public double Bottom { get; }
    }

    internal sealed class CoreImage
    {
        public CoreImage(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    internal sealed class CoreArray : List<object>
    {
        public CoreArray(IEnumerable<object> items) : base(items)
        {
        }
    }

    /// <summary>An engine operation; this engine finishes each one before it returns it.</summary>
    internal class CoreTask
    {
        protected readonly Task<object> task;

        internal CoreTask(Task<object> task)
        {
            this.task = task;
        }

        public static CoreTask FromResult(object result) => new CoreTask(Task.FromResult(result));

        public async Task<T> AsTask<T>(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return (T)await task.ConfigureAwait(false);
        }
    }

    internal sealed class CoreTask<T> : CoreTask
    {
        internal CoreTask(Task<T> task) : base(task.ContinueWith(t => (object)t.Result, TaskContinuationOptions.ExecuteSynchronously))
        {
        }

        public Task<T> AsTask() => AsTask<T>();
    }

    internal sealed class CoreLayer
    {
        static long next;

        public long InstanceId { get; } = Interlocked.Increment(ref next);
    }

    internal sealed class CoreLayerViewState
    {
        public CoreLayerViewState(LayerViewStatus status, Exception error)
        {
            Status = status;
            Error = error;
        }

        public LayerViewStatus Status { get; }

        public Exception Error { get; }
    }

    internal sealed class CoreViewpoint
    {
        public CoreViewpoint(Esri.ArcGISRuntime.Geometry.Geometry targetGeometry, double targetScale, double rotation)
        {
            TargetGeometry = targetGeometry;
            TargetScale = targetScale;
            Rotation = rotation;
        }

        public Esri.ArcGISRuntime.Geometry.Geometry TargetGeometry { get; }

        public double TargetScale { get; }

        public double Rotation { get; }
    }

    internal sealed class CoreIdentifyLayerResult
    {
        public CoreIdentifyLayerResult(ILayerContent layerContent, IReadOnlyList<GeoElement> geoElements, Exception error)
            : this(layerContent, geoElements, new List<CoreIdentifyLayerResult>(), error)
        {
        }

        public CoreIdentifyLayerResult(ILayerContent layerContent, IReadOnlyList<GeoElement> geoElements, IReadOnlyList<CoreIdentifyLayerResult> sublayerResults, Exception error)
        {
            LayerContent = layerContent;
            GeoElements = geoElements;
            SublayerResults = sublayerResults;
            Error = error;
        }

        public ILayerContent LayerContent { get; }

        public IReadOnlyList<GeoElement> GeoElements { get; }

        public IReadOnlyList<CoreIdentifyLayerResult> SublayerResults { get; }

        public Exception Error { get; }
    }

    internal sealed class CoreIdentifyGraphicsOverlayResult
    {
        public CoreIdentifyGraphicsOverlayResult(GraphicsOverlay graphicsOverlay, IReadOnlyList<Graphic> graphics)
        {
            GraphicsOverlay = graphicsOverlay;
            Graphics = graphics;
        }

        public GraphicsOverlay GraphicsOverlay { get; }

        public IReadOnlyList<Graphic> Graphics { get; }
    }

    internal sealed class CoreBackgroundGrid
    {
        public CoreBackgroundGrid(CoreColor color, CoreColor gridLineColor, double gridLineWidth, double gridSize)
        {
            Color = color;
            GridLineColor = gridLineColor;
            GridLineWidth = gridLineWidth;
            GridSize = gridSize;
        }

        public CoreColor Color { get; }
        public CoreColor GridLineColor { get; }
        public double GridLineWidth { get; }
        public double GridSize { get; }
        public bool IsVisible { get; set; } = true;
    }

    /// <summary>
    /// What map and scene views share: a view of the plane seen from its centre at a scale and
    /// rotation, a size in pixels at a screen scale, and the engine's callbacks.
    /// </summary>
    internal abstract class CoreGeoView
    {
        const double MetersPerInch = 0.0254;
        const double DipsPerInch = 96;
        const double MetersPerDegree = 111319.49079327357;

        readonly object gate = new object();
        ICoreCallback_GeoView_NavigationChanged navigationChanged;
        ICoreCallback_GeoView_DrawStatusChanged drawStatusChanged;
        ICoreCallback_GeoView_LayerViewStateChanged layerViewStateChanged;
        ICoreCallback_GeoView_SpatialReferenceChanged spatialReferenceChanged;
        ICoreCallback_GeoView_ViewpointChanged viewpointChanged;
        ICoreCallback_GeoView_AttributionChanged attributionChanged;
        ICoreCallback_GeoView_DrawRequested drawRequested;
        CoreViewpoint pendingViewpoint;
        bool isInteracting;
        bool paused = true;
        SpatialReference spatialReference;

        protected CoreGeoView(float scaleFactor)
        {
            ScreenScale = scaleFactor;
        }

        protected double CenterX { get; private set; }
        protected double CenterY { get; private set; }

        public double Scale { get; private set; } = 1e8;

        public double Rotation { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public float ScreenScale { get; private set; }

        public SpatialReference SpatialReference => spatialReference;

        public string AttributionText { get; protected set; } = string.Empty;

        public bool IsAttributionTextVisible { get; set; } = true;

        public CoreDrawStatus DrawStatus { get; private set; } = Esri.ArcGISRuntime.UI.DrawStatus.Completed;

        /// <summary>
        /// Always false in this stub, unlike a real GeoView, whose IsNavigating is true while the
        /// view is panning, zooming or animating.
        /// </summary>
        public bool IsNavigating => false;

        public bool IsInteracting
        {
            get => isInteracting;
            set
            {
                if (isInteracting == value)
                    return;
                isInteracting = value;
                navigationChanged?.NavigationChanged(value);
            }
        }

        public bool IsWrapAroundEnabled => WrapAroundMode == WrapAroundMode.EnabledWhenSupported && SpatialReference?.Wkid == 3857;

        public WrapAroundMode WrapAroundMode { get; set; } = WrapAroundMode.EnabledWhenSupported;

        public GraphicsOverlayCollection GraphicsOverlays { get; set; } = new GraphicsOverlayCollection();

        public GraphicsOverlay SketchOverlay { get; set; }

        public SelectionProperties SelectionProperties { get; set; } = new SelectionProperties();

        public TimeExtent TimeExtent { get; set; }

        /// <summary>Map units per device-independent pixel at the current scale.</summary>
        public double UnitsPerDIP => Scale * MetersPerInch / DipsPerInch / (SpatialReference?.IsGeographic == true ? MetersPerDegree : 1);

        double UnitsPerPixel => UnitsPerDIP / ScreenScale;

        /// <summary>The layers shown, top-most first.</summary>
        protected abstract IEnumerable<Layer> VisibleLayers { get; }

        /// <summary>The extent to show when nothing else is asked for.</summary>
        protected abstract Envelope FullExtent { get; }

        protected Envelope ExtentOf(IEnumerable<Layer> layers)
        {
            return layers?.Select(l => l.FullExtent).Where(e => e != null && !e.IsEmpty)
                .Select(e => (Envelope)GeometryEngine.Project(e, SpatialReference))
                .Aggregate((Envelope)null, (a, e) => a == null ? e : GeometryEngine.CombineExtents(a, e));
        }

        public void SetNavigationChangedCallback(ICoreCallback_GeoView_NavigationChanged callback) => navigationChanged = callback;
        public void SetDrawStatusChangedCallback(ICoreCallback_GeoView_DrawStatusChanged callback) => drawStatusChanged = callback;
        public void SetLayerViewStateChangedCallback(ICoreCallback_GeoView_LayerViewStateChanged callback) => layerViewStateChanged = callback;
        public void SetSpatialReferenceChangedCallback(ICoreCallback_GeoView_SpatialReferenceChanged callback) => spatialReferenceChanged = callback;
        public void SetViewpointChangedCallback(ICoreCallback_GeoView_ViewpointChanged callback) => viewpointChanged = callback;
        public void SetAttributionChangedCallback(ICoreCallback_GeoView_AttributionChanged callback) => attributionChanged = callback;
        public void SetDrawRequestedCallback(ICoreCallback_GeoView_DrawRequested callback) => drawRequested = callback;

        public void SetScreenScale(float scale)
        {
            ScreenScale = scale;
        }

        public void Resize(int width, int height)
        {
            Width = width;
            Height = height;
            if (pendingViewpoint != null)
                Apply(pendingViewpoint);
            else
                Changed(false, false);
        }

        public void HasValidSize()
        {
            RequestDraw();
        }

        public bool IsPaused() => paused;

        public void Pause(CoreDevice device, CoreGraphicsHardwareResources resources) => paused = true;

        public void Resume(CoreDevice device) => paused = false;

        /// <summary>A frame's tick: draws are requested when something changed; nothing animates on this host.</summary>
        public void Pulse()
        {
            if (DrawStatus == Esri.ArcGISRuntime.UI.DrawStatus.InProgress)
                RequestDraw();
        }

        public void Draw(CoreDevice device)
        {
            SetDrawStatus(Esri.ArcGISRuntime.UI.DrawStatus.Completed);
        }

        protected void SetDrawStatus(DrawStatus status)
        {
            if (DrawStatus == status)
                return;
            DrawStatus = status;
            drawStatusChanged?.DrawStatusChanged(status);
        }

        protected void RequestDraw()
        {
            SetDrawStatus(Esri.ArcGISRuntime.UI.DrawStatus.InProgress);
            drawRequested?.DrawRequested();
        }

        protected void SetSpatialReference(SpatialReference value)
        {
            if (Equals(spatialReference, value))
                return;
            spatialReference = value;
            spatialReferenceChanged?.SpatialReferenceChanged();
        }

        protected void RaiseLayerViewState(Layer layer)
        {
            layerViewStateChanged?.LayerViewStateChanged(layer.CoreLayer, ViewState(layer));
        }

        static CoreLayerViewState ViewState(Layer layer)
        {
            var status = layer.LoadStatus == LoadStatus.FailedToLoad ? LayerViewStatus.Error
                : layer.LoadStatus != LoadStatus.Loaded ? LayerViewStatus.Loading
                : !layer.IsVisible ? LayerViewStatus.NotVisible
                : LayerViewStatus.Active;
            return new CoreLayerViewState(status, layer.LoadError);
        }

        protected void RaiseAttributionChanged(string text)
        {
            AttributionText = text;
            attributionChanged?.AttributionChanged();
        }

        protected abstract Layer FindLayer(CoreLayer coreLayer);

        public CoreLayerViewState GetLayerViewState(CoreLayer coreLayer)
        {
            var layer = FindLayer(coreLayer);
            return layer == null ? null : ViewState(layer);
        }

        #region Viewpoint

        public CoreViewpoint GetCurrentViewpoint(ViewpointType viewpointType)
        {
            if (SpatialReference == null)
                return null;
            if (viewpointType == ViewpointType.BoundingGeometry)
                return new CoreViewpoint(VisibleArea?.Extent, double.NaN, Rotation);
            return new CoreViewpoint(new MapPoint(CenterX, CenterY, SpatialReference), Scale, Rotation);
        }

        public void SetViewpoint(CoreViewpoint viewpoint)
        {
            Apply(viewpoint);
        }

        public CoreTask SetViewpointAsync(CoreViewpoint viewpoint) => Done(Apply(viewpoint));

        /// <summary>
        /// The duration is ignored in this stub, which jumps straight to the viewpoint, unlike a
        /// real view, which animates to it over the given seconds.
        /// </summary>
        public CoreTask SetViewpointAsync(CoreViewpoint viewpoint, float durationSeconds) => Done(Apply(viewpoint));

        /// <summary>
        /// Both the duration and the animation curve are ignored here; the real view eases to the
        /// viewpoint along the curve over the duration.
        /// </summary>
        public CoreTask SetViewpointAsync(CoreViewpoint viewpoint, float durationSeconds, AnimationCurve curve) => Done(Apply(viewpoint));

        public CoreTask SetBookmarkAsync(Bookmark bookmark) => Done(Apply(bookmark.Viewpoint?.CoreViewpoint));

        public CoreTask SetViewpointCenterAsync(MapPoint center) => SetViewpointCenterAsync(center, Scale);

        public CoreTask SetViewpointCenterAsync(MapPoint center, double scale) => Done(Apply(new CoreViewpoint(center, scale, Rotation)));

        public CoreTask SetViewpointScaleAsync(double scale) => Done(SpatialReference != null && Apply(new CoreViewpoint(new MapPoint(CenterX, CenterY, SpatialReference), scale, Rotation)));

        public CoreTask SetViewpointRotationAsync(double angleDegrees) => Done(SpatialReference != null && Apply(new CoreViewpoint(new MapPoint(CenterX, CenterY, SpatialReference), Scale, angleDegrees)));

        public CoreTask SetViewpointGeometryAsync(Esri.ArcGISRuntime.Geometry.Geometry geometry) => SetViewpointGeometryAsync(geometry, 0);

        public CoreTask SetViewpointGeometryAsync(Esri.ArcGISRuntime.Geometry.Geometry geometry, double padding)
        {
            if (SpatialReference == null || Width == 0 || Height == 0)
                return Done(Apply(new CoreViewpoint(geometry, double.NaN, Rotation)));
            return Done(Fit(geometry, padding, Rotation));
        }

        /// <summary>Nothing animates on this host: each viewpoint change is complete when it returns.</summary>
        public void StopAnimations()
        {
            IsInteracting = false;
        }

        static CoreTask Done(bool result) => CoreTask.FromResult(result);

        /// <summary>Shows a viewpoint now, or as soon as the view has a size and a spatial reference.</summary>
        protected bool Apply(CoreViewpoint viewpoint)
        {
            if (viewpoint?.TargetGeometry == null)
                return false;
            if (SpatialReference == null || Width == 0 || Height == 0)
            {
                pendingViewpoint = viewpoint;
                return false;
            }
            pendingViewpoint = null;
            if (viewpoint.TargetGeometry is MapPoint center)
            {
                var projected = (MapPoint)GeometryEngine.Project(center, SpatialReference);
                SetView(projected.X, projected.Y, double.IsNaN(viewpoint.TargetScale) || viewpoint.TargetScale <= 0 ? Scale : viewpoint.TargetScale, viewpoint.Rotation);
                return true;
            }
            return Fit(viewpoint.TargetGeometry, 0, viewpoint.Rotation);
        }

        bool Fit(Esri.ArcGISRuntime.Geometry.Geometry geometry, double padding, double rotation)
        {
            var extent = GeometryEngine.Project(geometry, SpatialReference)?.Extent;
            if (extent == null || extent.IsEmpty)
                return false;
            double width = Math.Max(1, Width / ScreenScale - 2 * padding);
            double height = Math.Max(1, Height / ScreenScale - 2 * padding);
            double unitsPerDip = Math.Max(extent.Width / width, extent.Height / height);
            double scale = unitsPerDip <= 0 ? Scale : unitsPerDip * DipsPerInch / MetersPerInch * (SpatialReference.IsGeographic ? MetersPerDegree : 1);
            var c = extent.GetCenter();
            SetView(c.X, c.Y, scale, rotation);
            return true;
        }

        /// <summary>A scale within the limits of what the view shows; the plain view has none.</summary>
        protected virtual double ClampScale(double scale) => scale;

        protected void SetView(double x, double y, double scale, double rotation)
        {
            scale = ClampScale(scale);
            bool scaleChanged = scale != Scale;
            bool rotationChanged = rotation != Rotation;
            CenterX = x;
            CenterY = y;
            Scale = scale;
            Rotation = ((rotation % 360) + 360) % 360;
            Changed(scaleChanged, rotationChanged);
        }

        /// <summary>Centres the view on its full extent once it has a size and a spatial reference.</summary>
        protected void ShowFullExtent()
        {
            var extent = FullExtent;
            if (extent != null && !extent.IsEmpty)
                Apply(new CoreViewpoint(extent, double.NaN, 0));
        }

        protected virtual void Changed(bool scaleChanged, bool rotationChanged)
        {
            viewpointChanged?.ViewpointChanged();
            if (!IsInteracting)
                navigationChanged?.NavigationChanged(false);
            RequestDraw();
        }

        #endregion

        #region Screen and map

        public MapPoint ScreenToLocation(CoreCoordinate2D screen)
        {
            if (SpatialReference == null || Width == 0 || Height == 0)
                return null;
            double dx = (screen.X - Width / 2.0) * UnitsPerPixel;
            double dy = (Height / 2.0 - screen.Y) * UnitsPerPixel;
            double angle = Rotation * Math.PI / 180;
            return new MapPoint(CenterX + dx * Math.Cos(angle) + dy * Math.Sin(angle), CenterY - dx * Math.Sin(angle) + dy * Math.Cos(angle), SpatialReference);
        }

        public CoreCoordinate2D LocationToScreen(MapPoint location)
        {
            if (SpatialReference == null || Width == 0 || Height == 0)
                return new CoreCoordinate2D { X = double.NaN, Y = double.NaN };
            var p = (MapPoint)GeometryEngine.Project(location, SpatialReference);
            double mx = p.X - CenterX, my = p.Y - CenterY;
            double angle = Rotation * Math.PI / 180;
            double dx = mx * Math.Cos(angle) - my * Math.Sin(angle);
            double dy = mx * Math.Sin(angle) + my * Math.Cos(angle);
            return new CoreCoordinate2D { X = Width / 2.0 + dx / UnitsPerPixel, Y = Height / 2.0 - dy / UnitsPerPixel };
        }

        public Polygon VisibleArea
        {
            get
            {
                if (SpatialReference == null || Width == 0 || Height == 0)
                    return null;
                var corners = new[] { (0, 0), (Width, 0), (Width, Height), (0, Height) }
                    .Select(c => ScreenToLocation(new CoreCoordinate2D { X = c.Item1, Y = c.Item2 }));
                return new Polygon(corners, SpatialReference);
            }
        }

        /// <summary>The area around a screen point within a tolerance in device-independent pixels.</summary>
        Envelope Around(CoreCoordinate2D screen, double tolerance)
        {
            var point = ScreenToLocation(screen);
            if (point == null)
                return null;
            double d = Math.Max(tolerance, 0.5) * UnitsPerDIP;
            return new Envelope(point.X - d, point.Y - d, point.X + d, point.Y + d, SpatialReference);
        }

        #endregion

        #region Interaction

        public void InteractionDrag(double deltaX, double deltaY)
        {
            var center = ScreenToLocation(new CoreCoordinate2D { X = Width / 2.0 - deltaX, Y = Height / 2.0 - deltaY });
            if (center != null)
                SetView(center.X, center.Y, Scale, Rotation);
        }

        /// <summary>A fling travels as far as a quarter second at its velocity.</summary>
        public void InteractionFlingAnimated(double velocityX, double velocityY)
        {
            InteractionDrag(velocityX / 4, velocityY / 4);
        }

        public void InteractionZoomToScale(double scale, CoreCoordinate2D anchor)
        {
            scale = ClampScale(scale);
            var before = ScreenToLocation(anchor);
            if (before == null)
                return;
            Scale = scale;
            var after = ScreenToLocation(anchor);
            SetView(CenterX + before.X - after.X, CenterY + before.Y - after.Y, scale, Rotation);
        }

        public void InteractionZoomInAnimated(CoreCoordinate2D anchor, double factor)
        {
            InteractionZoomToScale(Scale / factor, anchor);
        }

        public void InteractionZoomOutAnimated(CoreCoordinate2D anchor, double factor)
        {
            InteractionZoomToScale(Scale * factor, anchor);
        }

        public void InteractionRotate(double angle, CoreCoordinate2D anchor)
        {
            var before = ScreenToLocation(anchor);
            if (before == null)
                return;
            Rotation = angle;
            var after = ScreenToLocation(anchor);
            SetView(CenterX + before.X - after.X, CenterY + before.Y - after.Y, Scale, angle);
        }

        #endregion

        #region Identify

        public CoreTask<CoreIdentifyGraphicsOverlayResult> IdentifyGraphicsOverlay(GraphicsOverlay overlay, CoreCoordinate2D screen, double tolerance, bool returnPopupsOnly, int maximumResults = int.MaxValue)
        {
            return new CoreTask<CoreIdentifyGraphicsOverlayResult>(Task.FromResult(Identify(overlay, Around(screen, tolerance), returnPopupsOnly, maximumResults)));
        }

        public CoreTask<CoreArray> IdentifyGraphicsOverlays(CoreCoordinate2D screen, double tolerance, bool returnPopupsOnly, int maximumResultsPerOverlay = int.MaxValue)
        {
            var area = Around(screen, tolerance);
            var results = GraphicsOverlays.Reverse().Where(o => o.IsVisible)
                .Select(o => Identify(o, area, returnPopupsOnly, maximumResultsPerOverlay))
                .Where(r => r.Graphics.Count > 0);
            return new CoreTask<CoreArray>(Task.FromResult(new CoreArray(results)));
        }

        CoreIdentifyGraphicsOverlayResult Identify(GraphicsOverlay overlay, Envelope area, bool returnPopupsOnly, int maximumResults)
        {
            // When only pop-ups are asked for, this stub finds no graphics at all, unlike a real
            // view, which returns the hit graphics that have pop-ups enabled.
            var hits = area == null || returnPopupsOnly ? new List<Graphic>() : overlay.Graphics.Reverse()
                .Where(g => g.IsVisible && g.Geometry != null && GeometryEngine.Intersects(GeometryEngine.Project(g.Geometry, SpatialReference), area))
                .Take(maximumResults)
                .ToList();
            return new CoreIdentifyGraphicsOverlayResult(overlay, hits);
        }

        public CoreTask<CoreIdentifyLayerResult> IdentifyLayer(CoreLayer coreLayer, CoreCoordinate2D screen, double tolerance, bool returnPopupsOnly, int maximumResults = int.MaxValue)
        {
            var layer = FindLayer(coreLayer);
            return new CoreTask<CoreIdentifyLayerResult>(Identify(layer, Around(screen, tolerance), returnPopupsOnly, maximumResults));
        }

        public CoreTask<CoreArray> IdentifyLayers(CoreCoordinate2D screen, double tolerance, bool returnPopupsOnly, int maximumResultsPerLayer = int.MaxValue)
        {
            var area = Around(screen, tolerance);
            async Task<CoreArray> All()
            {
                var results = new List<object>();
                foreach (var layer in VisibleLayers)
                {
                    var result = await Identify(layer, area, returnPopupsOnly, maximumResultsPerLayer).ConfigureAwait(false);
                    if (result.GeoElements.Count > 0 || result.SublayerResults.Count > 0 || result.Error != null)
                        results.Add(result);
                }
                return new CoreArray(results);
            }
            return new CoreTask<CoreArray>(All());
        }

        static async Task<CoreIdentifyLayerResult> Identify(Layer layer, Envelope area, bool returnPopupsOnly, int maximumResults)
        {
            // As with graphics overlays, asking for pop-ups only gives an empty result here,
            // whereas a real view returns the layer's elements that have pop-ups.
            if (layer == null || area == null || returnPopupsOnly)
                return new CoreIdentifyLayerResult(layer, new List<GeoElement>(), null);
            if (layer is GroupLayer group)
            {
                // A group answers through its visible layers, one sublayer result for each that found something.
                var sublayerResults = new List<CoreIdentifyLayerResult>();
                foreach (var child in group.Layers.Reverse().Where(l => l.IsVisible))
                {
                    var result = await Identify(child, area, false, maximumResults).ConfigureAwait(false);
                    if (result.GeoElements.Count > 0 || result.SublayerResults.Count > 0 || result.Error != null)
                        sublayerResults.Add(result);
                }
                return new CoreIdentifyLayerResult(layer, new List<GeoElement>(), sublayerResults, null);
            }
            try
            {
                return new CoreIdentifyLayerResult(layer, await layer.IdentifyAsync(area, maximumResults).ConfigureAwait(false), null);
            }
            catch (Exception error)
            {
                return new CoreIdentifyLayerResult(layer, new List<GeoElement>(), error);
            }
        }

        #endregion

        public CoreTask<CoreImage> ExportImageAsync()
        {
            // The image is always a blank PNG of the view's size in this stub, unlike a real view,
            // which exports what it has rendered.
            return new CoreTask<CoreImage>(Task.Run(() => new CoreImage(RuntimeImage.BlankPng(Width, Height))));
        }
    }

    internal sealed class CoreMapView : CoreGeoView
    {
        Map map;
        ICoreCallback_MapView_RotationChanged rotationChanged;
        ICoreCallback_MapView_ScaleChanged scaleChanged;

        public CoreMapView(int isHighDpiWidth, int isHighDpiHeight, float scaleFactor, CorePulseThread pulseThread) : base(scaleFactor)
        {
            LocationDisplay = new LocationDisplay(this);
        }

        public Map Map
        {
            get => map;
            set
            {
                map = value;
                SetSpatialReference(null);
                if (value != null)
                    _ = ShowMapAsync(value);
            }
        }

        public CoreInsets ViewInsets { get; set; }

        public ViewLabelProperties Labeling { get; set; } = new ViewLabelProperties();

        public LocationDisplay LocationDisplay { get; }

        public CoreBackgroundGrid BackgroundGrid { get; set; }

        public Grid Grid { get; set; }

        public bool MagnifierEnabled { get; set; }

        public bool AllowMagnifierToPanMap { get; set; }

        public bool IsMagnifierShown { get; private set; }

        public CoreImage MagnifierMask { get; private set; }

        public CoreImage MagnifierImage { get; private set; }

        public void SetRotationChangedCallback(ICoreCallback_MapView_RotationChanged callback) => rotationChanged = callback;

        public void SetScaleChangedCallback(ICoreCallback_MapView_ScaleChanged callback) => scaleChanged = callback;

        public void SetMagnifierImages(CoreImage mask, CoreImage image, int width, int height)
        {
            MagnifierMask = mask;
            MagnifierImage = image;
        }

        public void ShowMagnifierWithOffsetAt(CoreCoordinate2D position)
        {
            IsMagnifierShown = MagnifierEnabled;
            if (IsMagnifierShown && AllowMagnifierToPanMap && (position.X < 0 || position.Y < 0 || position.X > Width || position.Y > Height))
                InteractionDrag(position.X < 0 ? 1 : position.X > Width ? -1 : 0, position.Y < 0 ? 1 : position.Y > Height ? -1 : 0);
            RequestDraw();
        }

        public void HideMagnifier()
        {
            IsMagnifierShown = false;
            RequestDraw();
        }

        protected override IEnumerable<Layer> VisibleLayers => map == null ? Enumerable.Empty<Layer>() : map.OperationalLayers.Reverse().Where(l => l.IsVisible);

        protected override Envelope FullExtent => ExtentOf(map?.AllLayers);

        protected override Layer FindLayer(CoreLayer coreLayer) => map?.AllLayers.FirstOrDefault(l => l.CoreLayer == coreLayer);

        /// <summary>The map's scale limits, where it has them.</summary>
        protected override double ClampScale(double scale)
        {
            if (map != null && map.MinScale > 0 && scale > map.MinScale)
                scale = map.MinScale;
            if (map != null && map.MaxScale > 0 && scale < map.MaxScale)
                scale = map.MaxScale;
            return scale;
        }

        /// <summary>Loads the map, takes its spatial reference and shows its initial viewpoint or full extent.</summary>
        async Task ShowMapAsync(Map value)
        {
            try
            {
                await value.LoadAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            if (map != value)
                return;
            foreach (var layer in value.AllLayers)
                RaiseLayerViewState(layer);
            if (value.LoadStatus != LoadStatus.Loaded)
                return;
            SetSpatialReference(value.SpatialReference);
            RaiseAttributionChanged(string.Join(", ", value.AllLayers.Select(l => l.Attribution).Where(a => !string.IsNullOrEmpty(a)).Distinct()));
            if (value.InitialViewpoint != null)
                Apply(value.InitialViewpoint.CoreViewpoint);
            else
                ShowFullExtent();
        }

        protected override void Changed(bool scaleChanged, bool rotationChanged)
        {
            base.Changed(scaleChanged, rotationChanged);
            if (scaleChanged)
                this.scaleChanged?.ScaleChanged();
            if (rotationChanged)
                this.rotationChanged?.RotationChanged();
        }
    }

    /// <summary>A camera over the plane: its location is the view's centre and its height sets the scale.</summary>
    internal sealed class CoreCamera : IDisposable
    {
        public CoreCamera(MapPoint location, double heading, double pitch)
        {
            Location = location;
            Heading = heading;
            Pitch = pitch;
        }

        public MapPoint Location { get; }

        public double Heading { get; }

        public double Pitch { get; }

        public void Dispose()
        {
        }
    }

    internal readonly struct CoreScreenPointWithVisibility
    {
        public CoreScreenPointWithVisibility(CoreCoordinate2D screenPoint, LocationVisibility visibility)
        {
            ScreenPoint = screenPoint;
            Visibility = visibility;
        }

        public CoreCoordinate2D ScreenPoint { get; }

        public LocationVisibility Visibility { get; }
    }

    internal sealed class CoreSceneView : CoreGeoView
    {
        /// <summary>A camera height of one metre shows the plane at a scale of 1:1,000.</summary>
        const double ScalePerMetre = 1000;

        Scene scene;
        CoreCoordinate2D origin;
        double pitch;

        public CoreSceneView(int isHighDpiWidth, int isHighDpiHeight, float scaleFactor, CorePulseThread pulseThread) : base(scaleFactor)
        {
        }

        public Scene Scene
        {
            get => scene;
            set
            {
                scene = value;
                SetSpatialReference(value == null ? null : SpatialReferences.WebMercator);
                foreach (var layer in value?.AllLayers ?? Enumerable.Empty<Layer>())
                    RaiseLayerViewState(layer);
                ShowFullExtent();
            }
        }

        public AnalysisOverlayCollection AnalysisOverlays { get; set; } = new AnalysisOverlayCollection(null);

        public ImageOverlayCollection ImageOverlays { get; set; } = new ImageOverlayCollection();

        public CameraController CameraController { get; set; } = new GlobeCameraController();

        public AtmosphereEffect AtmosphereEffect { get; set; } = AtmosphereEffect.HorizonOnly;

        public SpaceEffect SpaceEffect { get; set; } = SpaceEffect.Stars;

        public LightingMode SunLighting { get; set; } = LightingMode.NoLight;

        public CoreDateTime SunTime { get; set; } = new CoreDateTime(new DateTimeOffset(DateTime.UtcNow.Date.AddHours(12)));

        public CoreColor AmbientLightColor { get; set; } = Color.FromArgb(255, 220, 220, 220).ToCore();

        public double FieldOfView { get; private set; } = 60;

        public double FieldOfViewDistortionRatio { get; private set; } = 1;

        public ulong TotalMemory { get; private set; }

        public void SetTotalMemoryCallback(ICoreCallback_SceneView_TotalMemoryRequestCallback callback)
        {
            callback?.TotalMemoryRequestCallback();
        }

        public void SetTotalMemory(ulong bytes) => TotalMemory = bytes;

        public void SetFieldOfView(double angle) => FieldOfView = angle;

        public void SetFieldOfViewAndDistortionRatio(double angle, double distortionRatio)
        {
            FieldOfView = angle;
            FieldOfViewDistortionRatio = distortionRatio;
        }

        public void SetFieldOfViewFromLensIntrinsics(float xFocalLength, float yFocalLength, float xPrincipal, float yPrincipal, float xImageSize, float yImageSize, DeviceOrientation deviceOrientation)
        {
            bool portrait = deviceOrientation == DeviceOrientation.Portrait || deviceOrientation == DeviceOrientation.ReversePortrait;
            double size = portrait ? yImageSize : xImageSize;
            double focal = portrait ? yFocalLength : xFocalLength;
            FieldOfView = 2 * Math.Atan(size / (2 * focal)) * 180 / Math.PI;
            FieldOfViewDistortionRatio = xFocalLength / yFocalLength;
        }

        public CoreCamera GetCurrentViewpointCamera()
        {
            if (SpatialReference == null)
                return null;
            return new CoreCamera(new MapPoint(CenterX, CenterY, Scale / ScalePerMetre, SpatialReference), Rotation, pitch);
        }

        public void SetViewpointCamera(CoreCamera camera)
        {
            if (camera?.Location == null)
                return;
            pitch = camera.Pitch;
            var location = SpatialReference == null ? camera.Location : (MapPoint)GeometryEngine.Project(camera.Location, SpatialReference);
            Apply(new CoreViewpoint(location, camera.Location.HasZ ? Math.Max(1, camera.Location.Z) * ScalePerMetre : Scale, camera.Heading));
        }

        public CoreTask<bool> SetViewpointCameraAsync(CoreCamera camera)
        {
            SetViewpointCamera(camera);
            return new CoreTask<bool>(Task.FromResult(camera?.Location != null));
        }

        public CoreTask<bool> SetViewpointCameraAsync(CoreCamera camera, float durationSeconds) => SetViewpointCameraAsync(camera);

        public MapPoint ScreenToBaseSurface(CoreCoordinate2D screen) => ScreenToLocation(screen);

        public CoreTask<MapPoint> ScreenToLocationAsync(CoreCoordinate2D screen) => new CoreTask<MapPoint>(Task.FromResult(ScreenToLocation(screen)));

        public new CoreScreenPointWithVisibility LocationToScreen(MapPoint location)
        {
            var screen = base.LocationToScreen(location);
            bool onScreen = screen.X >= 0 && screen.Y >= 0 && screen.X <= Width && screen.Y <= Height;
            // Only Visible or NotOnScreen comes back here; a real scene view also reports points
            // hidden by the surface or elevation.
            return new CoreScreenPointWithVisibility(screen, onScreen ? LocationVisibility.Visible : LocationVisibility.NotOnScreen);
        }

        public void InteractionSetOrigin(CoreCoordinate2D position) => origin = position;

        public void InteractionUpdatePanOrigin(double deltaX, double deltaY) => InteractionDrag(deltaX, deltaY);

        public void InteractionUpdateRotateAroundOrigin(double heading, double pitchDelta)
        {
            pitch = Math.Max(0, Math.Min(90, pitch + pitchDelta));
            InteractionRotate(Rotation + heading, origin);
        }

        public void InteractionUpdateZoomToOrigin(double factor)
        {
            if (factor > 0)
                InteractionZoomToScale(Scale / factor, origin);
        }

        /// <summary>Flicks end at once on this host; there is no momentum to start or cancel.</summary>
        public void InteractionActivateFlick()
        {
            IsInteracting = false;
        }

        public void InteractionCancelFlick()
        {
            IsInteracting = false;
        }

        protected override IEnumerable<Layer> VisibleLayers => scene == null ? Enumerable.Empty<Layer>() : scene.OperationalLayers.Reverse().Where(l => l.IsVisible);

        protected override Envelope FullExtent => ExtentOf(scene?.AllLayers);

        protected override Layer FindLayer(CoreLayer coreLayer) => scene?.AllLayers.FirstOrDefault(l => l.CoreLayer == coreLayer);
    }
}
