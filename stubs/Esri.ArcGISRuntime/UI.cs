// Stand-in for ArcGIS Runtime's UI API: graphics overlays, callouts, images and the view options
// the Android controls read. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using RuntimeCoreNet.GeneratedWrappers;
using SkiaSharp;

namespace Esri.ArcGISRuntime.UI
{
    public enum DrawStatus
    {
        InProgress,
        Completed
    }

    public sealed class DrawStatusChangedEventArgs : EventArgs
    {
        internal DrawStatusChangedEventArgs(DrawStatus status)
        {
            Status = status;
        }

        public DrawStatus Status { get; }
    }

    public enum WrapAroundMode
    {
        EnabledWhenSupported,
        Disabled
    }

    public enum LocationVisibility
    {
        Visible,
        NotOnScreen,
        HiddenByBaseSurface,
        HiddenByElevation
    }

    public enum WheelZoomDirection
    {
        Default,
        Reverse,
        Inverted = Reverse
    }

    public enum AnimationCurve
    {
        Linear,
        EaseInOutCubic
    }

    public enum AtmosphereEffect
    {
        None,
        HorizonOnly,
        Realistic
    }

    public enum SpaceEffect
    {
        Stars,
        Transparent
    }

    public enum LightingMode
    {
        NoLight,
        Light,
        LightAndShadows
    }

    public enum DeviceOrientation
    {
        Portrait,
        LandscapeRight,
        ReversePortrait,
        LandscapeLeft
    }

    public enum DeviceType
    {
        Touch,
        Mouse,
        Pen
    }

    public enum GraphicsRenderingMode
    {
        Static,
        Dynamic
    }

    public enum LocationDisplayAutoPanMode
    {
        Off,
        Recenter,
        Navigation,
        CompassNavigation
    }

    public interface IDeviceIndependentPointingDevice
    {
        DeviceType Type { get; }
    }

    public interface IGeoViewInputEventArgs
    {
        DeviceType DeviceType { get; }

        Point Position { get; }

        int PointerID { get; }

        int PointerCount { get; }
    }

    public interface IGeoViewManipulationInputEventArgs : IGeoViewInputEventArgs
    {
    }

    internal interface IGeoView
    {
        event EventHandler<IGeoViewInputEventArgs> GeoViewTapped;

        event EventHandler<IGeoViewInputEventArgs> GeoViewDoubleTapped;

        event EventHandler<IGeoViewInputEventArgs> DragCompleted;
    }

    internal interface IMapView : IGeoView
    {
        GraphicsOverlay SketchOverlay { get; }

        SpatialReference SpatialReference { get; }

        double MapRotation { get; }

        bool IsWrapAroundEnabled { get; }

        event EventHandler<IGeoViewManipulationInputEventArgs> MapViewPointerMoving;

        event EventHandler<IDeviceIndependentPointingDevice> MapViewPointerReleased;

        void RefreshSketchOverlay();

        double GetScaleFactor();

        MapPoint ScreenToLocation(float x, float y);

        Task<IdentifyGraphicsOverlayResult> IdentifyGraphicsOverlayAsync(GraphicsOverlay overlay, float x, float y, double tolerance, bool popupsOnly, int maximumResults);
    }

    public class MapViewInteractionOptions
    {
        public bool IsEnabled { get; set; } = true;
        public bool CanPan { get; set; } = true;
        public bool CanZoom { get; set; } = true;
        public bool CanRotate { get; set; } = true;
        public bool CanMouseWheelZoom { get; set; } = true;
        public bool IsFlickEnabled { get; set; } = true;
        public bool IsMagnifierEnabled { get; set; } = true;
        public bool AllowMagnifierToPan { get; set; } = true;
        public bool ResetRotation { get; set; } = true;
        public double SnapToNorthThreshold { get; set; } = 5;
        public double ZoomFactor { get; set; } = 2;
        public WheelZoomDirection WheelZoomDirection { get; set; }

        public bool IsPanEnabled
        {
            get => CanPan;
            set => CanPan = value;
        }

        public bool IsZoomEnabled
        {
            get => CanZoom;
            set => CanZoom = value;
        }

        public bool IsRotateEnabled
        {
            get => CanRotate;
            set => CanRotate = value;
        }
    }

    public class SceneViewInteractionOptions
    {
        public bool IsEnabled { get; set; } = true;
        public bool CanZoom { get; set; } = true;
        public bool CanMouseWheelZoom { get; set; } = true;
        public bool IsFlickEnabled { get; set; } = true;
        public double ZoomFactor { get; set; } = 2;
        public WheelZoomDirection WheelZoomDirection { get; set; }
    }

    public class SelectionProperties
    {
        public Color Color { get; set; } = Color.Cyan;

        internal SelectionProperties CoreSelectionProperties => this;

        internal static SelectionProperties CreateFromCore(SelectionProperties core) => core;
    }

    public class ViewLabelProperties
    {
        internal ViewLabelProperties CoreViewLabelProperties => this;

        internal static ViewLabelProperties CreateFromCore(ViewLabelProperties core) => core;
    }

    /// <summary>The grid shown where the map has no data; a change is announced so the view takes it up.</summary>
    public class BackgroundGrid : INotifyPropertyChanged
    {
        Color color = Color.FromArgb(255, 192, 192, 192);
        Color gridLineColor = Color.Black;

        public BackgroundGrid()
        {
        }

        public BackgroundGrid(Color color, Color gridLineColor, float gridLineWidth, float gridSize)
        {
            this.color = color;
            this.gridLineColor = gridLineColor;
            GridLineWidth = gridLineWidth;
            GridSize = gridSize;
        }

        public Color Color
        {
            get => color;
            set
            {
                color = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }

        public Color GridLineColor
        {
            get => gridLineColor;
            set
            {
                gridLineColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GridLineColor)));
            }
        }

        /// <summary>
        /// Line width and grid size are internal here and fixed at construction, whereas ArcGIS
        /// Runtime exposes both as public settable properties.
        /// </summary>
        internal double GridLineWidth { get; } = 0.1;

        internal double GridSize { get; } = 12;

        internal CoreBackgroundGrid CoreBackgroundGrid => new CoreBackgroundGrid(color.ToCore(), gridLineColor.ToCore(), GridLineWidth, GridSize);

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public abstract class Grid
    {
        internal Grid CoreGrid => this;
    }

    public class CalloutStyle
    {
    }

    public abstract class CameraController
    {
        internal CameraController CoreCameraController => this;

        internal static CameraController CreateFromCore(CameraController core) => core;
    }

    public class GlobeCameraController : CameraController
    {
    }

    public class ImageOverlayCollection : Collection<object>
    {
        internal ImageOverlayCollection CoreReference => this;

        internal static ImageOverlayCollection CreateFromCore(ImageOverlayCollection core) => core;
    }

    /// <summary>An image; its pixels are held as encoded bytes and decoded by the device's bitmaps.</summary>
    public class RuntimeImage
    {
        readonly byte[] bytes;

        public RuntimeImage(byte[] bytes)
        {
            this.bytes = bytes;
            using (var codec = SKCodec.Create(new SKMemoryStream(bytes)))
            {
                Width = codec?.Info.Width ?? 0;
                Height = codec?.Info.Height ?? 0;
            }
        }

        public double Width { get; }

        public double Height { get; }

        internal bool FlipByteOrder { get; set; }

        /// <summary>The image as its encoded bytes.</summary>
        public Task<System.IO.Stream> GetEncodedBufferAsync()
        {
            return Task.FromResult<System.IO.Stream>(new System.IO.MemoryStream(bytes, false));
        }

        public Task<Android.Graphics.Bitmap> ToImageSourceAsync()
        {
            return Task.Run(() => Android.Graphics.BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length));
        }

        internal static RuntimeImage CreateFromCore(CoreImage core, float dpi) => new RuntimeImage(core.Bytes);

        /// <summary>A transparent PNG of a size: what this host's renderer, which draws nothing, makes.</summary>
        internal static byte[] BlankPng(int width, int height)
        {
            using (var bitmap = new SKBitmap(Math.Max(1, width), Math.Max(1, height)))
            {
                bitmap.Erase(SKColors.Transparent);
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    return data.ToArray();
            }
        }
    }

    public class CalloutDefinition
    {
        public CalloutDefinition(string text)
        {
            Text = text;
        }

        public CalloutDefinition(string text, string detailText) : this(text)
        {
            DetailText = detailText;
        }

        public string Text { get; set; }

        public string DetailText { get; set; }

        public RuntimeImage Icon { get; set; }

        public RuntimeImage ButtonImage { get; set; }

        public Action<object> OnButtonClick { get; set; }

        public object Tag { get; set; }

        public double MaxWidth { get; set; } = double.NaN;

        public double LeaderOffsetX { get; set; }

        public double LeaderOffsetY { get; set; }

        public async Task SetIconFromSymbolAsync(Symbol symbol, float dpi)
        {
            Icon = await symbol.CreateSwatchAsync(dpi).ConfigureAwait(false);
        }
    }

    public class Graphic : GeoElement, INotifyPropertyChanged
    {
        public Graphic()
        {
        }

        public Graphic(Geometry.Geometry geometry)
        {
            Geometry = geometry;
        }

        public Graphic(Geometry.Geometry geometry, Symbol symbol) : this(geometry)
        {
            Symbol = symbol;
        }

        public Graphic(Geometry.Geometry geometry, IEnumerable<KeyValuePair<string, object>> attributes) : this(geometry)
        {
            foreach (var attribute in attributes)
                Attributes[attribute.Key] = attribute.Value;
        }

        public Graphic(Geometry.Geometry geometry, IEnumerable<KeyValuePair<string, object>> attributes, Symbol symbol) : this(geometry, attributes)
        {
            Symbol = symbol;
        }

        public Geometry.Geometry Geometry { get; set; }

        public IDictionary<string, object> Attributes { get; } = new Dictionary<string, object>();

        public Symbol Symbol { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsSelected { get; set; }

        public int ZIndex { get; set; }

        public GraphicsOverlay GraphicsOverlay { get; internal set; }

        /// <summary>
        /// No setter in this stub raises PropertyChanged, so changes to Geometry, Symbol,
        /// IsVisible, IsSelected or ZIndex go unannounced, unlike the ArcGIS Runtime Graphic, which
        /// notifies on property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class GraphicCollection : ObservableCollection<Graphic>
    {
        readonly GraphicsOverlay owner;

        internal GraphicCollection(GraphicsOverlay owner)
        {
            this.owner = owner;
        }

        public void AddRange(IEnumerable<Graphic> graphics)
        {
            foreach (var graphic in graphics.ToList())
                Add(graphic);
        }

        /// <summary>
        /// A graphic that already belongs to another overlay is taken over here without a check,
        /// whereas ArcGIS Runtime throws when an already owned graphic is added to a second
        /// overlay.
        /// </summary>
        protected override void InsertItem(int index, Graphic item)
        {
            item.GraphicsOverlay = owner;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].GraphicsOverlay = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var graphic in this)
                graphic.GraphicsOverlay = null;
            base.ClearItems();
        }
    }

    public class GraphicsOverlay
    {
        public GraphicsOverlay()
        {
            Graphics = new GraphicCollection(this);
        }

        public string Id { get; set; }

        public GraphicCollection Graphics { get; }

        public Renderer Renderer { get; set; }

        public bool IsVisible { get; set; } = true;

        public double Opacity { get; set; } = 1;

        public GraphicsRenderingMode RenderingMode { get; set; } = GraphicsRenderingMode.Dynamic;

        public bool IsPopupEnabled { get; set; }

        public Color SelectionColor { get; set; } = Color.Cyan;

        public IEnumerable<Graphic> SelectedGraphics => Graphics.Where(g => g.IsSelected).ToList();

        /// <summary>The extent of the overlay's graphics, in the first graphic's spatial reference; null without graphics.</summary>
        public Envelope Extent => Graphics.Select(g => g.Geometry).Where(g => g != null && !g.IsEmpty)
            .Aggregate((Envelope)null, (extent, g) => extent == null ? g.Extent : GeometryEngine.CombineExtents(extent, g));

        public void ClearSelection()
        {
            foreach (var graphic in Graphics)
                graphic.IsSelected = false;
        }

        internal GraphicsOverlay CoreGraphicsOverlay => this;

        internal static GraphicsOverlay CreateFromCore(GraphicsOverlay core) => core;
    }

    public class GraphicsOverlayCollection : ObservableCollection<GraphicsOverlay>
    {
        /// <summary>The overlay with an id, or null.</summary>
        public GraphicsOverlay this[string id] => this.FirstOrDefault(o => o.Id == id);

        internal GraphicsOverlayCollection CoreReference => this;

        internal static GraphicsOverlayCollection CreateFromCore(GraphicsOverlayCollection core, SynchronizationContext context) => core;
    }

    public sealed class IdentifyGraphicsOverlayResult
    {
        IdentifyGraphicsOverlayResult(CoreIdentifyGraphicsOverlayResult core)
        {
            GraphicsOverlay = core.GraphicsOverlay;
            Graphics = core.Graphics;
        }

        public GraphicsOverlay GraphicsOverlay { get; }

        public IReadOnlyList<Graphic> Graphics { get; }

        internal static IdentifyGraphicsOverlayResult CreateFromCore(CoreIdentifyGraphicsOverlayResult core) => core == null ? null : new IdentifyGraphicsOverlayResult(core);
    }

    internal sealed class IdentifyGraphicsOverlayResultList : List<IdentifyGraphicsOverlayResult>
    {
        public IdentifyGraphicsOverlayResultList(CoreArray core) : base(core.Cast<CoreIdentifyGraphicsOverlayResult>().Select(IdentifyGraphicsOverlayResult.CreateFromCore))
        {
        }
    }
}

namespace Esri.ArcGISRuntime.UI.GeoAnalysis
{
    public class AnalysisOverlayCollection : Collection<object>
    {
        internal AnalysisOverlayCollection(AnalysisOverlayCollection core)
        {
            CoreReference = core ?? this;
        }

        internal AnalysisOverlayCollection CoreReference { get; }
    }
}
