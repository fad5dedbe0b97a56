// Stand-in for ArcGIS Runtime's Xamarin.Forms map view: a Forms view that holds the Android map
// view and hands it every call, property and event, as the Forms renderer does on a device.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using NativeMapView = Esri.ArcGISRuntime.UI.Controls.MapView;
using NativeInputEventArgs = Esri.ArcGISRuntime.UI.Controls.GeoViewInputEventArgs;
using FormsPoint = Xamarin.Forms.Point;
using FormsView = Xamarin.Forms.View;
using BindableObject = Xamarin.Forms.BindableObject;
using BindableProperty = Xamarin.Forms.BindableProperty;
using MeasureSpec = Android.Views.View.MeasureSpec;
using MeasureSpecMode = Android.Views.MeasureSpecMode;
using PointF = Android.Graphics.PointF;

namespace Esri.ArcGISRuntime.Xamarin.Forms
{
    /// <summary>Input on the map view: where on the screen, in device-independent units, and where on the map.</summary>
    public class GeoViewInputEventArgs : EventArgs
    {
        internal GeoViewInputEventArgs(FormsPoint position, MapPoint location)
        {
            Position = position;
            Location = location;
        }

        public FormsPoint Position { get; }

        public MapPoint Location { get; }

        public bool Handled { get; set; }
    }

    public class MapView : FormsView
    {
        public static readonly BindableProperty MapProperty = BindableProperty.Create(nameof(Map), typeof(Map), typeof(MapView), null,
            propertyChanged: (b, o, n) => ((MapView)b).NativeView.Map = (Map)n);

        public static readonly BindableProperty GraphicsOverlaysProperty = BindableProperty.Create(nameof(GraphicsOverlays), typeof(GraphicsOverlayCollection), typeof(MapView), null,
            propertyChanged: (b, o, n) => ((MapView)b).NativeView.GraphicsOverlays = (GraphicsOverlayCollection)n,
            defaultValueCreator: b => ((MapView)b).NativeView.GraphicsOverlays);

        public static readonly BindableProperty InteractionOptionsProperty = BindableProperty.Create(nameof(InteractionOptions), typeof(MapViewInteractionOptions), typeof(MapView), null,
            propertyChanged: (b, o, n) => ((MapView)b).NativeView.InteractionOptions = (MapViewInteractionOptions)n,
            defaultValueCreator: b => ((MapView)b).NativeView.InteractionOptions);

        public static readonly BindableProperty IsAttributionTextVisibleProperty = BindableProperty.Create(nameof(IsAttributionTextVisible), typeof(bool), typeof(MapView), true,
            propertyChanged: (b, o, n) => ((MapView)b).NativeView.IsAttributionTextVisible = (bool)n);

        public static readonly BindableProperty BackgroundGridProperty = BindableProperty.Create(nameof(BackgroundGrid), typeof(BackgroundGrid), typeof(MapView), null,
            propertyChanged: (b, o, n) => ((MapView)b).NativeView.BackgroundGrid = (BackgroundGrid)n,
            defaultValueCreator: b => ((MapView)b).NativeView.BackgroundGrid);

        public MapView()
        {
            // The stub makes its Android map view here, with the application context, and keeps
            // that one view for its whole life, so every property, call and event goes straight to
            // it; the public Forms class gets its native view through a platform renderer instead.
            NativeView = new NativeMapView(Android.App.Application.Context);
            NativeView.InteractionOptions = new MapViewInteractionOptions();
            NativeView.GeoViewTapped += (s, e) => Raise(GeoViewTapped, e);
            NativeView.GeoViewDoubleTapped += (s, e) => Raise(GeoViewDoubleTapped, e);
            NativeView.ViewpointChanged += (s, e) => ViewpointChanged?.Invoke(this, e);
            NativeView.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            NativeView.LayerViewStateChanged += (s, e) => LayerViewStateChanged?.Invoke(this, e);
        }

        /// <summary>The Android map view this view shows.</summary>
        internal NativeMapView NativeView { get; }

        /// <summary>Device-independent units to the device's pixels.</summary>
        static float Density => Android.Content.Res.Resources.System.DisplayMetrics.Density;

        public event EventHandler<GeoViewInputEventArgs> GeoViewTapped;

        public event EventHandler<GeoViewInputEventArgs> GeoViewDoubleTapped;

        public event EventHandler ViewpointChanged;

        public event EventHandler NavigationCompleted;

        public event EventHandler<LayerViewStateChangedEventArgs> LayerViewStateChanged;

        public Map Map
        {
            get => (Map)GetValue(MapProperty);
            set => SetValue(MapProperty, value);
        }

        public GraphicsOverlayCollection GraphicsOverlays
        {
            get => (GraphicsOverlayCollection)GetValue(GraphicsOverlaysProperty);
            set => SetValue(GraphicsOverlaysProperty, value);
        }

        public MapViewInteractionOptions InteractionOptions
        {
            get => (MapViewInteractionOptions)GetValue(InteractionOptionsProperty);
            set => SetValue(InteractionOptionsProperty, value);
        }

        public bool IsAttributionTextVisible
        {
            get => (bool)GetValue(IsAttributionTextVisibleProperty);
            set => SetValue(IsAttributionTextVisibleProperty, value);
        }

        public BackgroundGrid BackgroundGrid
        {
            get => (BackgroundGrid)GetValue(BackgroundGridProperty);
            set => SetValue(BackgroundGridProperty, value);
        }

        public SketchEditor SketchEditor => NativeView.SketchEditor;

        public LocationDisplay LocationDisplay => NativeView.LocationDisplay;

        public WrapAroundMode WrapAroundMode => NativeView.WrapAroundMode;

        public SpatialReference SpatialReference => NativeView.SpatialReference;

        public Polygon VisibleArea => NativeView.VisibleArea;

        public double MapScale => NativeView.MapScale;

        public double UnitsPerPixel => NativeView.UnitsPerPixel;

        public bool IsNavigating => NativeView.IsNavigating;

        public MapPoint ScreenToLocation(FormsPoint screenPoint) => NativeView.ScreenToLocation(ToNative(screenPoint));

        public FormsPoint LocationToScreen(MapPoint location) => FromNative(NativeView.LocationToScreen(location));

        public Viewpoint GetCurrentViewpoint(ViewpointType viewpointType) => NativeView.GetCurrentViewpoint(viewpointType);

        public Task<bool> SetViewpointAsync(Viewpoint viewpoint) => NativeView.SetViewpointAsync(viewpoint);

        public Task<bool> SetViewpointAsync(Viewpoint viewpoint, TimeSpan duration) => NativeView.SetViewpointAsync(viewpoint, duration);

        public Task<bool> SetViewpointCenterAsync(MapPoint center) => NativeView.SetViewpointCenterAsync(center);

        public Task<bool> SetViewpointRotationAsync(double angleDegrees) => NativeView.SetViewpointRotationAsync(angleDegrees);

        public Task<RuntimeImage> ExportImageAsync() => NativeView.ExportImageAsync();

        public Task<IReadOnlyList<IdentifyLayerResult>> IdentifyLayersAsync(FormsPoint screenPoint, double tolerance, bool returnPopupsOnly, long maximumResultsPerLayer)
        {
            return NativeView.IdentifyLayersAsync(ToNative(screenPoint), tolerance, returnPopupsOnly, maximumResultsPerLayer);
        }

        public Task<IdentifyLayerResult> IdentifyLayerAsync(Layer layer, FormsPoint screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults, CancellationToken cancellationToken)
        {
            return NativeView.IdentifyLayerAsync(layer, ToNative(screenPoint), tolerance, returnPopupsOnly, maximumResults, cancellationToken);
        }

        public Task<IdentifyGraphicsOverlayResult> IdentifyGraphicsOverlayAsync(GraphicsOverlay graphicsOverlay, FormsPoint screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults)
        {
            return NativeView.IdentifyGraphicsOverlayAsync(graphicsOverlay, ToNative(screenPoint), tolerance, returnPopupsOnly, maximumResults);
        }

        /// <summary>Lays the Android view out at this view's size in the device's pixels, so the map gets a size.</summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // A zero or negative size skips the layout, so the Android view keeps its last size.
            if (width <= 0 || height <= 0)
                return;
            // The sizes are rounded to whole pixels: at a density of 2, a 360 by 640.3 allocation
            // lays the Android view out at 720 by 1281 pixels.
            int pixelWidth = (int)Math.Round(width * Density);
            int pixelHeight = (int)Math.Round(height * Density);
            NativeView.Measure(MeasureSpec.MakeMeasureSpec(pixelWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(pixelHeight, MeasureSpecMode.Exactly));
            NativeView.Layout(0, 0, pixelWidth, pixelHeight);
        }

        /// <summary>Raises a Forms input event for the Android view's, and hands back whether it was handled.</summary>
        void Raise(EventHandler<GeoViewInputEventArgs> handler, NativeInputEventArgs e)
        {
            // With no subscriber, no Forms arguments are built, so Handled stays as the Android
            // view set it.
            if (handler == null)
                return;
            var args = new GeoViewInputEventArgs(FromNative(e.Position), e.Location) { Handled = e.Handled };
            handler(this, args);
            e.Handled = args.Handled;
        }

        static PointF ToNative(FormsPoint point) => new PointF((float)(point.X * Density), (float)(point.Y * Density));

        static FormsPoint FromNative(PointF point) => new FormsPoint(point.X / Density, point.Y / Density);
    }
}
