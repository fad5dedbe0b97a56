/*
 * Describes one configured map service, serialized with XmlSerializer attributes, and finds the
 * layers on a map that belong to it. GetExistingLayers is the entry point: it uppercases
 * ServiceType and sends each type to its own matcher, and each matcher scans the map's operational
 * layers, matching on layer Id equal to Label plus a source URL or geodatabase path. Mobile map
 * package services take a separate path: GetMMPKMapSpec resolves the package file and map index,
 * GetMobileMapPackageAsync opens the package once and caches it in OpenedMMPK, and GetDynamicScale
 * reports -1 for them.
 */
using CyroRex.Components;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CyroRex.Models
{
    public class MapService : NotifyBase
    {
        private bool _visible;

        /// <summary>
        /// Raises a change notice only when the value actually changes.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                if (_visible == value)
                {
                    return;
                }

                _visible = value;

                OnPropertyChanged("Visible");
            }
        }

        public string Label { get; set; }

        public string ServiceType { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// Serialized as one wrapping element with a Url child for each entry.
        /// </summary>
        [XmlArray()]
        [XmlArrayItem(ElementName = "Url")]
        public List<string> Urls { get; set; }

        public List<MapServiceDataSource> MapServiceDataSources { get; set; }

        private string _thumbnail;
        /// <summary>
        /// Stores only the part after the last slash, so "maps/icons/base.png" becomes "base.png";
        /// null or slash-free values are kept as given.
        /// </summary>
        public string Thumbnail
        {
            get
            {
                return _thumbnail;
            }
            set
            {
                //** Only keep the filename w/o the full URI.
                if (value != null && value.Contains('/'))
                {
                    _thumbnail = value.Substring(value.LastIndexOf('/') + 1);
                }
                else
                {
                    _thumbnail = value;
                }
            }
        }

        public string GdbPrefix { get; set; }
        public string MapLayerPrefix { get; set; }

        public bool Hybrid { get; set; }

        public string MobileMapPackage { get; set; }
        /// <summary>
        /// True whenever MobileMapPackage is non-empty. XmlSerializer writes only public properties
        /// that have both accessors, so the empty setter lets this value appear in output without
        /// ever being stored.
        /// </summary>
        public bool IsMobileMapPackage
        {
            get
            {
                if (!string.IsNullOrEmpty(this.MobileMapPackage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // The value is derived from MobileMapPackage, so an assigned value is ignored.
            }
        }

        /// <summary>
        /// Null or negative values fall back to map 0 in GetMMPKMapSpec.
        /// </summary>
        public int? MobileMapPackageMapIndex { get; set; }
        /// <summary>
        /// Cache filled by GetMobileMapPackageAsync; as an internal field it is skipped by
        /// XmlSerializer.
        /// </summary>
        internal MobileMapPackage OpenedMMPK;
        public float Alpha { get; set; }

        [XmlArray()]
        [XmlArrayItem(ElementName = "LocalLayerName")]
        public List<string> LocalLayerNames { get; set; }

        public double? NoData { get; set; }

        public bool TopLayer { get; set; }

        public int LayerId { get; set; }

        public string Layer { get; set; }

        public string Crs { get; set; }

        public string Format { get; set; }

        public bool CustomMapService { get; set; }

        public int CustomMapServiceId { get; set; }

        public string WebMapId { get; set; }

        public List<string> WebMapLayerNames { get; set; }

        public double DynamicScale { get; set; }

        public string DataDirectory { get; set; }
        public bool IsLocal { get; set; }
        public bool IsFromSyncableFeatureService { get; set; }
        
        public int RefreshInterval { get; set; }

        [XmlArray()]
        [XmlArrayItem(ElementName = "LayerDefinitionExpression")]
        public List<LayerDefinitionExpression> LayerDefinitionExpressions { get; set; }

        [XmlArray()]
        [XmlArrayItem(ElementName = "Relationship")]
        public List<EFRelationship> Relationships { get; set; }
        public MapService() : base("")
        { }

        /// <summary>
        /// Copies only Visible, Label, ServiceType, Thumbnail, Hybrid, Alpha, LayerId and IsLocal;
        /// Url, the lists and the package settings keep their defaults. Thumbnail holds no slash by
        /// then, so the setter leaves it unchanged.
        /// </summary>
        public MapService(MapService ms) : base("")
        {
            this.Visible = ms.Visible;
            this.Label = ms.Label;
            this.ServiceType = ms.ServiceType;
            this.Thumbnail = ms.Thumbnail;
            this.Hybrid = ms.Hybrid;
            this.Alpha = ms.Alpha;
            this.LayerId = ms.LayerId;
            this.IsLocal = ms.IsLocal;
        }

        /// <summary>
        /// Returns null when no package is set, which every caller here treats as a service that is
        /// not a mobile map package.
        /// </summary>
        public MMPKMapSpec GetMMPKMapSpec()
        {
            MMPKMapSpec mmpkMapSpec = null;
            if (!string.IsNullOrEmpty(this.MobileMapPackage))
            {
                mmpkMapSpec = new MMPKMapSpec();
                mmpkMapSpec.MMPKFile = Path.Combine(EFUtils.GetMMPKDirectory(), this.MobileMapPackage);

                // For example an index of 3 is used as is, while null or -1 selects map 0.
                if (this.MobileMapPackageMapIndex != null && this.MobileMapPackageMapIndex > -1)
                {
                    mmpkMapSpec.MMPKMapIndex = Convert.ToInt32(this.MobileMapPackageMapIndex);
                }
                else
                {
                    mmpkMapSpec.MMPKMapIndex = 0;
                }
            }
            return mmpkMapSpec;
        }

        /// <summary>
        /// Opens the package on first use and returns the cached instance afterward; with
        /// openIfNotOpen false it only returns whatever is already cached, which may be null.
        /// </summary>
        public async Task<MobileMapPackage> GetMobileMapPackageAsync(bool openIfNotOpen = true)
        {
            MMPKMapSpec mmpkMapSpec = GetMMPKMapSpec();
            // No open is attempted when the package is already cached, when there is no package
            // spec, or when the caller asked not to open.
            if (this.OpenedMMPK == null && mmpkMapSpec != null && openIfNotOpen)
            {
                string mmpkFile = mmpkMapSpec.MMPKFile;
                if (!String.IsNullOrEmpty(mmpkFile) && File.Exists(mmpkFile))
                {
                    try
                    {
                        // A failed open is swallowed and leaves OpenedMMPK null, so the method
                        // returns null and the next call tries again.
                        this.OpenedMMPK = await Esri.ArcGISRuntime.Mapping.MobileMapPackage.OpenAsync(mmpkFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return this.OpenedMMPK;
        }

        /// <summary>
        /// Mobile map package services always report -1; every other service reports its configured
        /// DynamicScale.
        /// </summary>
        public double GetDynamicScale()
        {
            double useDynamicScale = this.DynamicScale;
            MMPKMapSpec mmpkMapSpec = GetMMPKMapSpec();
            if (mmpkMapSpec != null)
            {
                useDynamicScale = -1;
            }
            return useDynamicScale;
        }


        /// <summary>
        /// Uses the main map view's current map.
        /// </summary>
        public IReadOnlyList<Layer> GetExistingLayers()
        {
            return GetExistingLayers(ApplicationManager.MainMapView.Map);
        }

        /// <summary>
        /// Returns an empty list for mobile map package services, for a null ServiceType, and for
        /// types not listed below.
        /// </summary>
        public IReadOnlyList<Layer> GetExistingLayers(Map aMap)
        {
            List<Layer> existingLayers = new List<Layer>();

            // The uppercased copy is local, so the property keeps its original casing while
            // matching becomes case-insensitive, for example "OnlineTiled" matches "ONLINETILED".
            string ServiceType = this.ServiceType;
            if (!string.IsNullOrEmpty(ServiceType))
            {
                ServiceType = ServiceType.ToUpper();
            }

            MMPKMapSpec mmpkMapSpec = GetMMPKMapSpec();
            if (mmpkMapSpec == null && ServiceType != null)
            {
                if (ServiceType.Equals("ONLINETILED"))
                {
                    existingLayers.AddRange(GetMyArcGISTiledLayers(aMap, this.Url));
                }
                else if (ServiceType.Equals("ONLINEDYNAMIC"))
                {
                    existingLayers.AddRange(GetMyArcGISMapImageLayers(aMap));
                }
                else if (ServiceType.Equals("ONLINEFEATURE"))
                {
                    existingLayers.AddRange(GetMyFeatureLayers(aMap, this.Url, this.Label));
                }
                else if (ServiceType.Equals("LOCALDYNAMIC"))
                {
                    existingLayers.AddRange(GetMyLocalDynamicLayers(aMap));
                }
                else if (ServiceType.Equals("LOCALFEATURE"))
                {
                    //** Check for the File Geodatabase directory
                    if (System.IO.File.Exists(this.Url))
                    {
                        // Finds the feature layers whose geodatabase path equals Url.
                        existingLayers.AddRange(GetIdentifyLayers(aMap, this.Url, "FEATURELAYER"));
                    }
                }
                else if (ServiceType.Equals("TILELAYER"))
                {
                    // Each data source adds both its tiled layers and its matching identify
                    // feature layers.
                    IReadOnlyList<MapServiceDataSource> mapServiceDataSources = GetMapServiceDataSources();
                    foreach (MapServiceDataSource mapServiceDataSource in mapServiceDataSources)
                    {
                        existingLayers.AddRange(GetMyArcGISTiledLayers(aMap, mapServiceDataSource.Url));
                        existingLayers.AddRange(GetIdentifyLayers(aMap, mapServiceDataSource.IdentifyGdb, mapServiceDataSource.IdentifyLayerType));
                    }
                }
                else if (ServiceType.Equals("VECTORTILELAYER"))
                {
                    IReadOnlyList<MapServiceDataSource> mapServiceDataSources = GetMapServiceDataSources();
                    foreach (MapServiceDataSource mapServiceDataSource in mapServiceDataSources)
                    {
                        existingLayers.AddRange(GetMyArcGISVectorTiledLayers(aMap, mapServiceDataSource.Url));
                        existingLayers.AddRange(GetIdentifyLayers(aMap, mapServiceDataSource.IdentifyGdb, mapServiceDataSource.IdentifyLayerType));
                    }
                }
            }
            return existingLayers.AsReadOnly();
        }

        /// <summary>
        /// Collects operational layers whose feature table comes from the geodatabase at gdbPath.
        /// </summary>
        protected IReadOnlyList<Layer> GetIdentifyLayers(Map aMap, string gdbPath, string layerType)
        {
            List<Layer> existingLayers = new List<Layer>();
            // Runs only for an existing file and a layer type of FEATURELAYER in any casing;
            // otherwise the list stays empty.
            if (!string.IsNullOrEmpty(gdbPath) && !string.IsNullOrEmpty(layerType) && System.IO.File.Exists(gdbPath) && "FEATURELAYER".Equals(layerType.ToUpper()))
            {
                foreach (Layer aLayer in aMap.OperationalLayers)
                {
                    string gdbFilePath = null;
                    try
                    {
                        // Layers that are not feature layers, or whose table does not come from a
                        // geodatabase, throw here and leave the path null, so they are skipped.
                        gdbFilePath = ((GeodatabaseFeatureTable)((FeatureLayer)aLayer).FeatureTable).Geodatabase.Path;
                    }
                    catch { }
                    // The path comparison ignores case.
                    if (!string.IsNullOrEmpty(gdbFilePath) && gdbFilePath.ToLower().Equals(gdbPath.ToLower()))
                    {
                        existingLayers.Add(aLayer);
                    }
                    continue;
                }
            }
            return existingLayers.AsReadOnly();
        }


        protected IReadOnlyList<Layer> GetMyLocalDynamicLayers(Map aMap)
        {
            List<Layer> existingLayers = new List<Layer>();

            string[] layersToTest = new string[0];

            foreach (string layerLabel in layersToTest)
            {
                if (!string.IsNullOrEmpty(layerLabel))
                {
                    Layer existingLayer = aMap.OperationalLayers[layerLabel];
                    if (existingLayer != null)
                    {
                        existingLayers.Add(existingLayer);
                    }
                }
            }
            return existingLayers.AsReadOnly();
        }

        /// <summary>
        /// Returns a copy, so a null MapServiceDataSources comes back as an empty list and callers
        /// cannot change the stored list through the result.
        /// </summary>
        public IReadOnlyList<MapServiceDataSource> GetMapServiceDataSources()
        {
            List<MapServiceDataSource> mapServiceDataSources = new List<MapServiceDataSource>();
            if (this.MapServiceDataSources != null)
            {
                mapServiceDataSources.AddRange(this.MapServiceDataSources);
            }
            return mapServiceDataSources.AsReadOnly();
        }
        /// <summary>
        /// A layer that is not an ArcGISTiledLayer fails the cast and stays null, which keeps it
        /// out of the result.
        /// </summary>
        protected IReadOnlyList<Layer> GetMyArcGISTiledLayers(Map aMap, string url)
        {
            List<Layer> existingLayers = new List<Layer>();
            foreach (Layer _layer in aMap.OperationalLayers)
            {
                ArcGISTiledLayer aLayer = null;
                try
                {
                    aLayer = (ArcGISTiledLayer)_layer;
                }
                catch
                {

                }
                ArcGISMapImageLayer aDynamicLayer = null;
                try
                {
                    aDynamicLayer = (ArcGISMapImageLayer)_layer;
                }
                catch
                {

                }
                // Needs an exact, case-sensitive Id match with Label and a source equal to the Uri
                // built from url; an empty url matches nothing.
                if (aLayer != null && aLayer.Id.Equals(this.Label) && !string.IsNullOrEmpty(url) && aLayer.Source.Equals(new Uri(url)))
                {
                    existingLayers.Add(aLayer);
                }
            }
            return existingLayers.AsReadOnly();
        }

        protected IReadOnlyList<Layer> GetMyArcGISVectorTiledLayers(Map aMap, string url)
        {
            List<Layer> existingLayers = new List<Layer>();
            foreach (Layer _layer in aMap.OperationalLayers)
            {
                ArcGISVectorTiledLayer aLayer = null;
                try
                {
                    aLayer = (ArcGISVectorTiledLayer)_layer;
                }
                catch
                {

                }
                ArcGISMapImageLayer aDynamicLayer = null;
                try
                {
                    aDynamicLayer = (ArcGISMapImageLayer)_layer;
                }
                catch
                {

                }
                if (aLayer != null && aLayer.Id.Equals(this.Label) && !string.IsNullOrEmpty(url) && aLayer.Source.Equals(new Uri(url)))
                {
                    existingLayers.Add(aLayer);
                }
            }
            return existingLayers.AsReadOnly();
        }

        /// <summary>
        /// Matches layers by Id equal to Label and a source equal to this service's own Url.
        /// </summary>
        protected IReadOnlyList<Layer> GetMyArcGISMapImageLayers(Map aMap)
        {
            List<Layer> existingLayers = new List<Layer>();
            foreach (Layer _layer in aMap.OperationalLayers)
            {
                ArcGISMapImageLayer aLayer = null;
                try
                {
                    aLayer = (ArcGISMapImageLayer)_layer;
                }
                catch
                {

                }
                if (aLayer != null && aLayer.Id.Equals(this.Label) && !string.IsNullOrEmpty(this.Url) && aLayer.Source.Equals(new Uri(this.Url)))
                {
                    existingLayers.Add(aLayer);
                }
            }
            return existingLayers.AsReadOnly();
        }

        /// <summary>
        /// Matches on Id equal to layerId; url only has to be non-empty, and the layer's source is
        /// not compared.
        /// </summary>
        protected IReadOnlyList<Layer> GetMyFeatureLayers(Map aMap, string url, string layerId)
        {
            List<Layer> existingLayers = new List<Layer>();
            foreach (Layer _layer in aMap.OperationalLayers)
            {
                FeatureLayer aLayer = null;
                try
                {
                    aLayer = (FeatureLayer)_layer;
                }
                catch
                {

                }
                ArcGISMapImageLayer aDynamicLayer = null;
                try
                {
                    //! Could be a sublayer under a Dynamic service
                    aDynamicLayer = (ArcGISMapImageLayer)_layer;
                }
                catch
                {

                }
                if (aLayer != null && aLayer.Id.Equals(layerId) && !string.IsNullOrEmpty(url))
                {
                    existingLayers.Add(aLayer);
                }
            }
            return existingLayers.AsReadOnly();
        }
    }
}
