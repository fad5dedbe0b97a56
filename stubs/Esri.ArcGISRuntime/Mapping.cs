// Stand-in for ArcGIS Runtime's mapping API: loadable maps, scenes and layers, viewpoints and
// bookmarks. Layers hold what they show; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using RuntimeCoreNet.GeneratedWrappers;

namespace Esri.ArcGISRuntime
{
    public enum LoadStatus
    {
        Loaded,
        Loading,
        FailedToLoad,
        NotLoaded
    }

    public interface ILoadable
    {
        LoadStatus LoadStatus { get; }

        Exception LoadError { get; }

        Task LoadAsync();
    }

    /// <summary>Loads once, through <see cref="OnLoadAsync"/>; a failed load can be retried.</summary>
    public abstract class Loadable : ILoadable, INotifyPropertyChanged
    {
        Task loading;

        public LoadStatus LoadStatus { get; private set; } = LoadStatus.NotLoaded;

        public Exception LoadError { get; private set; }

        public event EventHandler<LoadStatusEventArgs> LoadStatusChanged;

        public event EventHandler Loaded;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Task LoadAsync()
        {
            lock (this)
            {
                // In this stub LoadAsync starts a fresh load when the previous one failed, while
                // in ArcGIS Runtime a failed load stays failed until RetryLoadAsync is called, and
                // this stub has no RetryLoadAsync.
                if (loading == null || LoadStatus == LoadStatus.FailedToLoad)
                    loading = Load();
                return loading;
            }
        }

        async Task Load()
        {
            SetStatus(LoadStatus.Loading, null);
            try
            {
                await OnLoadAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                SetStatus(LoadStatus.FailedToLoad, error);
                throw;
            }
            SetStatus(LoadStatus.Loaded, null);
            Loaded?.Invoke(this, EventArgs.Empty);
        }

        void SetStatus(LoadStatus status, Exception error)
        {
            LoadError = error;
            LoadStatus = status;
            LoadStatusChanged?.Invoke(this, new LoadStatusEventArgs(status));
            OnPropertyChanged(nameof(LoadStatus));
        }

        protected virtual Task OnLoadAsync() => Task.CompletedTask;
    }

    public sealed class LoadStatusEventArgs : EventArgs
    {
        internal LoadStatusEventArgs(LoadStatus status)
        {
            Status = status;
        }

        public LoadStatus Status { get; }
    }

    public sealed class TimeExtent
    {
        public TimeExtent(DateTimeOffset startTime, DateTimeOffset endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTimeOffset StartTime { get; }

        public DateTimeOffset EndTime { get; }

        internal TimeExtent CoreTimeExtent => this;

        internal static TimeExtent CreateFromCore(TimeExtent core) => core;
    }
}

namespace Esri.ArcGISRuntime.Mapping
{
    public interface ILayerContent
    {
        string Name { get; }

        bool IsVisible { get; set; }

        IReadOnlyList<ILayerContent> SublayerContents { get; }
    }

    public abstract class Layer : Loadable, ILayerContent
    {
        bool isVisible = true;

        internal CoreLayer CoreLayer { get; } = new CoreLayer();

        public string Name { get; set; } = string.Empty;

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Description { get; set; }

        public string Attribution { get; protected set; }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public double Opacity { get; set; } = 1;

        public double MinScale { get; set; }

        public double MaxScale { get; set; }

        public virtual Envelope FullExtent => null;

        /// <summary>The layers or sublayers this layer holds; a plain layer holds none.</summary>
        public virtual IReadOnlyList<ILayerContent> SublayerContents { get; } = new List<ILayerContent>();

        /// <summary>A new, unloaded layer of the same source, with this one's properties.</summary>
        public Layer Clone()
        {
            var clone = CreateClone();
            clone.Name = Name;
            clone.Id = Id;
            clone.Description = Description;
            clone.IsVisible = IsVisible;
            clone.Opacity = Opacity;
            clone.MinScale = MinScale;
            clone.MaxScale = MaxScale;
            return clone;
        }

        /// <summary>A new layer of this one's type and source.</summary>
        internal virtual Layer CreateClone()
        {
            throw new NotSupportedException(GetType().Name + " cannot be cloned.");
        }

        /// <summary>Loads layers one after another; a layer's failure stays with that layer.</summary>
        internal static async Task LoadAllAsync(IEnumerable<Layer> layers)
        {
            foreach (var layer in layers.ToList())
            {
                try
                {
                    await layer.LoadAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>This layer and, for a layer holding others, those layers and theirs, parents first.</summary>
        internal IEnumerable<Layer> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in SublayerContents.OfType<Layer>())
            {
                foreach (var layer in child.SelfAndDescendants())
                    yield return layer;
            }
        }

        /// <summary>The elements of this layer in an area of the view; a layer without elements has none.</summary>
        internal virtual Task<IReadOnlyList<GeoElement>> IdentifyAsync(Envelope area, int maximumResults)
        {
            return Task.FromResult<IReadOnlyList<GeoElement>>(new List<GeoElement>());
        }
    }

    public class LayerCollection : ObservableCollection<Layer>
    {
        /// <summary>The layer with an id, or null.</summary>
        public Layer this[string id] => this.FirstOrDefault(l => l.Id == id);
    }

    public class Basemap : Loadable
    {
        public LayerCollection BaseLayers { get; } = new LayerCollection();

        public LayerCollection ReferenceLayers { get; } = new LayerCollection();

        public string Name { get; set; }

        /// <summary>The topographic basemap: a layer of Esri's world topographic map service.</summary>
        public static Basemap CreateTopographic()
        {
            var basemap = new Basemap { Name = "Topographic" };
            basemap.BaseLayers.Add(new ArcGISTiledLayer(new Uri("https://services.arcgisonline.com/ArcGIS/rest/services/World_Topo_Map/MapServer")));
            return basemap;
        }

        /// <summary>Loads its layers; a layer that fails to load leaves the basemap loaded, as in a map.</summary>
        protected override Task OnLoadAsync() => Layer.LoadAllAsync(BaseLayers.Concat(ReferenceLayers));
    }

    public class Map : Loadable
    {
        SpatialReference spatialReference;

        public Map()
        {
        }

        public Map(SpatialReference spatialReference)
        {
            this.spatialReference = spatialReference;
        }

        public Map(Basemap basemap)
        {
            Basemap = basemap;
        }

        internal Map CoreMap => this;

        public Basemap Basemap { get; set; }

        public LayerCollection OperationalLayers { get; } = new LayerCollection();

        /// <summary>Base layers, operational layers and reference layers, bottom first.</summary>
        public IReadOnlyList<Layer> AllLayers => (Basemap?.BaseLayers ?? Enumerable.Empty<Layer>())
            .Concat(OperationalLayers)
            .Concat(Basemap?.ReferenceLayers ?? Enumerable.Empty<Layer>())
            .ToList();

        public Viewpoint InitialViewpoint { get; set; }

        /// <summary>The scale at which symbols and labels show at their own size; 0 for none.</summary>
        public double ReferenceScale { get; set; }

        /// <summary>The smallest scale (most zoomed out) the map is shown at; 0 for no limit.</summary>
        public double MinScale { get; set; }

        /// <summary>The largest scale (most zoomed in) the map is shown at; 0 for no limit.</summary>
        public double MaxScale { get; set; }

        /// <summary>The transportation networks the map's data holds: those of its mobile map package's routing files; other maps hold none.</summary>
        public IReadOnlyList<TransportationNetworkDataset> TransportationNetworks { get; internal set; } = new List<TransportationNetworkDataset>();

        /// <summary>Clears the selection of every feature layer of the map, in groups too.</summary>
        public void ClearSelection()
        {
            foreach (var layer in AllLayers.SelectMany(l => l.SelfAndDescendants()).OfType<FeatureLayer>())
                layer.ClearSelection();
        }

        /// <summary>The map's own, or that of its first layer with an extent, or Web Mercator.</summary>
        public SpatialReference SpatialReference => spatialReference
            ?? AllLayers.Select(l => l.FullExtent?.SpatialReference).FirstOrDefault(s => s != null)
            ?? SpatialReferences.WebMercator;

        protected override async Task OnLoadAsync()
        {
            if (Basemap != null)
                await Basemap.LoadAsync().ConfigureAwait(false);
            await Layer.LoadAllAsync(OperationalLayers).ConfigureAwait(false);
            spatialReference = SpatialReference;
        }
    }

    public class Scene : Loadable
    {
        internal Scene CoreScene => this;

        public LayerCollection OperationalLayers { get; } = new LayerCollection();

        public IReadOnlyList<Layer> AllLayers => OperationalLayers.ToList();
    }

    public enum ViewpointType
    {
        CenterAndScale,
        BoundingGeometry
    }

    public class Viewpoint
    {
        internal Viewpoint(CoreViewpoint core)
        {
            CoreViewpoint = core;
        }

        public Viewpoint(MapPoint center, double scale) : this(new CoreViewpoint(center, scale, 0))
        {
        }

        public Viewpoint(MapPoint center, double scale, double rotation) : this(new CoreViewpoint(center, scale, rotation))
        {
        }

        public Viewpoint(double latitude, double longitude, double scale) : this(new MapPoint(longitude, latitude, SpatialReferences.Wgs84), scale)
        {
        }

        public Viewpoint(Geometry.Geometry targetExtent) : this(new CoreViewpoint(targetExtent, double.NaN, 0))
        {
        }

        internal CoreViewpoint CoreViewpoint { get; }

        public Geometry.Geometry TargetGeometry => CoreViewpoint.TargetGeometry;

        public double TargetScale => CoreViewpoint.TargetScale;

        public double Rotation => CoreViewpoint.Rotation;

        internal static Viewpoint CreateFromCore(CoreViewpoint core) => core == null ? null : new Viewpoint(core);
    }

    public class Bookmark
    {
        public Bookmark()
        {
        }

        public Bookmark(string name, Viewpoint viewpoint)
        {
            Name = name;
            Viewpoint = viewpoint;
        }

        public string Name { get; set; }

        public Viewpoint Viewpoint { get; set; }

        internal Bookmark CoreBookmark => this;
    }

    [Flags]
    public enum LayerViewStatus
    {
        Active = 1,
        NotVisible = 2,
        OutOfScale = 4,
        Loading = 8,
        Error = 16
    }

    public sealed class LayerViewState
    {
        LayerViewState(LayerViewStatus status, Exception error)
        {
            Status = status;
            Error = error;
        }

        public LayerViewStatus Status { get; }

        public Exception Error { get; }

        internal static LayerViewState CreateFromCore(CoreLayerViewState core) => core == null ? null : new LayerViewState(core.Status, core.Error);
    }

    public sealed class LayerViewStateChangedEventArgs : EventArgs
    {
        internal LayerViewStateChangedEventArgs(Layer layer, LayerViewState layerViewState)
        {
            Layer = layer;
            LayerViewState = layerViewState;
        }

        public Layer Layer { get; }

        public LayerViewState LayerViewState { get; }
    }

    public sealed class IdentifyLayerResult
    {
        IdentifyLayerResult(CoreIdentifyLayerResult core)
        {
            LayerContent = core.LayerContent;
            GeoElements = core.GeoElements;
            SublayerResults = core.SublayerResults.Select(CreateFromCore).ToList();
            Error = core.Error;
        }

        public ILayerContent LayerContent { get; }

        public IReadOnlyList<GeoElement> GeoElements { get; }

        public IReadOnlyList<IdentifyLayerResult> SublayerResults { get; }

        public Exception Error { get; }

        internal static IdentifyLayerResult CreateFromCore(CoreIdentifyLayerResult core) => core == null ? null : new IdentifyLayerResult(core);
    }

    internal sealed class IdentifyLayerResultList : List<IdentifyLayerResult>
    {
        public IdentifyLayerResultList(CoreArray core) : base(core.Cast<CoreIdentifyLayerResult>().Select(IdentifyLayerResult.CreateFromCore))
        {
        }
    }

    public sealed class MapConverter : TypeConverter
    {
    }

    public sealed class SceneConverter : TypeConverter
    {
    }
}

namespace Esri.ArcGISRuntime.UI
{
    public sealed class Camera
    {
        internal Camera(CoreCamera core)
        {
            CoreCamera = core;
        }

        /// <summary>
        /// This stub drops the roll argument and gives Camera no Roll property, unlike ArcGIS
        /// Runtime's Camera, which keeps the roll it is given.
        /// </summary>
        public Camera(MapPoint location, double heading, double pitch, double roll) : this(new CoreCamera(location, heading, pitch))
        {
        }

        internal CoreCamera CoreCamera { get; }

        public MapPoint Location => CoreCamera.Location;

        public double Heading => CoreCamera.Heading;

        public double Pitch => CoreCamera.Pitch;

        internal static Camera CreateFromCore(CoreCamera core) => core == null ? null : new Camera(core);
    }
}
