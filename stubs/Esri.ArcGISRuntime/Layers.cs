// Stand-in for ArcGIS Runtime's layer types: group layers, layers of map image, tile and vector
// tile services or local tile packages, raster layers and the sublayers identify results name.
// Services are not reached from this host: a layer of a service fails to load as an unreachable
// service would; a local package loads when its file opens as the zip archive a package is.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Rasters;

namespace Esri.ArcGISRuntime.Mapping
{
    /// <summary>Where layers get their data: a service, which this host does not reach, or a local package.</summary>
    internal static class LayerSource
    {
        internal static Exception Unreachable(Uri uri)
        {
            return new HttpRequestException("Unable to connect to " + uri + ": the service could not be reached.");
        }

        /// <summary>Opens a local package, a zip archive of tiles and their description, or fails as a service would.</summary>
        internal static Task LoadPackageAsync(Uri source)
        {
            if (source == null)
                return Task.FromException(new InvalidOperationException("The layer has no source."));
            if (!source.IsFile)
                return Task.FromException(Unreachable(source));
            return Task.Run(() =>
            {
                using (var package = ZipFile.OpenRead(source.LocalPath))
                {
                    if (package.Entries.Count == 0)
                        throw new InvalidDataException(source.LocalPath + " is an empty package.");
                }
            });
        }
    }

    public class GroupLayer : Layer
    {
        public LayerCollection Layers { get; } = new LayerCollection();

        public override IReadOnlyList<ILayerContent> SublayerContents => Layers;

        public override Envelope FullExtent => Layers.Select(l => l.FullExtent).Where(e => e != null && !e.IsEmpty)
            .Aggregate((Envelope)null, (a, e) => a == null ? e : GeometryEngine.CombineExtents(a, e));

        protected override Task OnLoadAsync() => LoadAllAsync(Layers);

        internal override Layer CreateClone()
        {
            var clone = new GroupLayer();
            foreach (var layer in Layers)
                clone.Layers.Add(layer.Clone());
            return clone;
        }
    }

    public class ArcGISTiledLayer : Layer
    {
        public ArcGISTiledLayer(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; }

        protected override Task OnLoadAsync() => LayerSource.LoadPackageAsync(Source);

        internal override Layer CreateClone() => new ArcGISTiledLayer(Source);
    }

    public class ArcGISVectorTiledLayer : Layer
    {
        public ArcGISVectorTiledLayer(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; }

        protected override Task OnLoadAsync() => LayerSource.LoadPackageAsync(Source);

        internal override Layer CreateClone() => new ArcGISVectorTiledLayer(Source);
    }

    /// <summary>A layer of a map image service, which draws on the server; there is no local form of it.</summary>
    public class ArcGISMapImageLayer : Layer
    {
        public Uri Source { get; set; }

        public TimeSpan RefreshInterval { get; set; }

        protected override Task OnLoadAsync()
        {
            return Task.FromException(Source == null ? new InvalidOperationException("The layer has no source.") : LayerSource.Unreachable(Source));
        }

        internal override Layer CreateClone() => new ArcGISMapImageLayer { Source = Source, RefreshInterval = RefreshInterval };
    }

    /// <summary>One layer of a map image service, as its service describes it.</summary>
    public class ArcGISMapImageSublayer : ILayerContent
    {
        internal ArcGISMapImageSublayer(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsVisible { get; set; } = true;

        public IReadOnlyList<ILayerContent> SublayerContents { get; } = new List<ILayerContent>();
    }

    /// <summary>One class of the annotation an annotation layer shows.</summary>
    public class AnnotationSublayer : ILayerContent
    {
        internal AnnotationSublayer(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsVisible { get; set; } = true;

        public IReadOnlyList<ILayerContent> SublayerContents { get; } = new List<ILayerContent>();
    }

    public class RasterLayer : Layer
    {
        readonly Raster raster;

        public RasterLayer(Raster raster)
        {
            this.raster = raster;
        }

        protected override Task OnLoadAsync() => raster.LoadAsync();

        internal override Layer CreateClone() => new RasterLayer(raster);
    }
}
