/*
 * Turns the operational-layer configuration into layers on the shared main map and runs a layer
 * panel that drills from map services to their layers, group sublayers and annotation sublayers.
 * When the app-data-loaded event reports the operational-layer config, each configured service
 * gets a PropertyChanged subscription and its layers are added. Saved visibility is then restored,
 * and the operational-layers notification is raised once. After that, a change to a service's
 * Visible property flows through MapService_PropertyChanged into ToggleLayerVisibility and
 * HandleDynamicLayers; the dynamic-layer step also runs for every service after a navigation that
 * changes the map scale. Visibility is saved to, and removed from, a named user preference as a
 * list keyed by composite ids. The config-loaded handler subscribes to navigation and
 * set-visibility events, so those paths are live only after it has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyroRex.Commanding;
using CyroRex.Events;
using CyroRex.Components;
using CyroRex.Utils;
using CyroRex.Models;
using CyroRex.Interfaces;
using static CyroRex.Components.EFEnums;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Tasks;
using Esri.ArcGISRuntime.Security;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class AddDataToolViewModel : ViewModelBase
    {
        #region properties

        /// <summary>
        /// Key of the named user preference that holds the visibility list; SaveVisibility,
        /// RemovePreference and LoadOperationalLayerState all read or write under this one key.
        /// </summary>
        private const string USER_DEAFULT_LAYER_VISIBILITIES = "userDefaultLayerVisibilities";

        /// <summary>
        /// Logger used for the trace and info messages written while saved visibility is restored.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\jdoe.DEV-PC\\source\\repos\\work\\EpochField_Mobile\\EFCloud\\EFCloud.Shared\\ViewModels\\AddDataToolViewModel.cs");

        /// <summary>
        /// Silences the "no files" warnings. A set-visibility event sets it just before changing a
        /// service's Visible, and MapService_PropertyChanged clears it in its finally, so it covers
        /// only that one change.
        /// </summary>
        private bool _suppressNoDataMessage;
        /// <summary>
        /// Map scale seen after the last navigation; all services are re-run through
        /// HandleDynamicLayers only when the new scale differs from this value.
        /// </summary>
        private double _currentMapScale;

        /// <summary>
        /// True until the first operational-layer config load finishes. While it is true,
        /// AddLayerToMap gives no "no files" warning; the finally in the app-data handler clears it
        /// so the loaded notification is raised only once.
        /// </summary>
        public bool  m_InitialLoad = true;

        public bool _mapsVisible;
        /// <summary>
        /// Panel state is held by four flags: service list, layer list, annotation list and back
        /// buttons. The navigation methods set them together; each setter raises PropertyChanged
        /// only when the value really changes.
        /// </summary>
        public bool MapsVisible
        {
            get { return _mapsVisible; }
            set
            {
                if (_mapsVisible != value)
                {
                    _mapsVisible = value;
                    OnPropertyChanged("MapsVisible");
                }
            }
        }

        public bool _layersVisible;
        /// <summary>
        /// Shows the layer list for the selected service or group; turned off by BackToMaps and
        /// while annotation sublayers are shown.
        /// </summary>
        public bool LayersVisible
        {
            get { return _layersVisible; }
            set
            {
                if(_layersVisible != value)
                {
                    _layersVisible = value;
                    OnPropertyChanged("LayersVisible");
                }
            }
        }

        private bool _annotationsVisible;
        /// <summary>
        /// Shows the annotation sublayer list; LoadGroupLayers turns it on when a group holds
        /// annotation sublayers.
        /// </summary>
        public bool AnnotationsVisible
        {
            get { return _annotationsVisible; }
            set
            {
                if (_annotationsVisible != value)
                {
                    _annotationsVisible = value;
                    OnPropertyChanged("AnnotationsVisible");
                }
            }
        }

        private bool _backButtonsVisible;
        /// <summary>
        /// Shows the back buttons whenever the panel is below the map-service level.
        /// </summary>
        public bool BackButtonsVisible
        {
            get { return _backButtonsVisible; }
            set
            {
                if (_backButtonsVisible != value)
                {
                    _backButtonsVisible = value;
                    OnPropertyChanged("BackButtonsVisible");
                }
            }
        }

        private MapService _SelectedLayer;
        /// <summary>
        /// Service whose layers are listed. LoadLayers sets it, BackToMaps clears it, and both
        /// drill-down methods read it to warn when the service itself is hidden.
        /// </summary>
        public MapService SelectedLayer
        {
            get { return _SelectedLayer; }
            set {
                if(_SelectedLayer != value)
                {
                    _SelectedLayer = value;
                    OnPropertyChanged("SelectedLayer");
                }
            }
        }

        private ObservableCollection<LayerWrapper> _layers = new ObservableCollection<LayerWrapper>();
        /// <summary>
        /// Layers for the current drill-down level; LoadLayers and BackToPreviousLayers swap in a
        /// whole new collection, while LoadGroupLayers fills a fresh one item by item.
        /// </summary>
        public ObservableCollection<LayerWrapper> Layers
        {
            get { return _layers; }
            set
            {
                if (_layers != value)
                {
                    _layers = value;
                    OnPropertyChanged("Layers");
                }
            }
        }

        private ObservableCollection<LayerWrapperAnnotations> _annotationSublayers = new ObservableCollection<LayerWrapperAnnotations>();
        /// <summary>
        /// Annotation sublayers of the opened group; LoadGroupLayers appends to it and the back
        /// methods clear it when leaving the annotation view.
        /// </summary>
        public ObservableCollection<LayerWrapperAnnotations> AnnotationSublayers
        {
            get { return _annotationSublayers; }
            set
            {
                if (_annotationSublayers != value)
                {
                    _annotationSublayers = value;
                    OnPropertyChanged("AnnotationSublayers");
                }
            }
        }

        /// <summary>
        /// Opens the local geodatabase files that AddLayerToMap reads feature tables from.
        /// </summary>
        private EFLocalGDBStallion _localGDBStallion = new EFLocalGDBStallion();

        private Esri.ArcGISRuntime.Mapping.Layer _SelectedFeatureOrGroupLayer;
        /// <summary>
        /// Setter raises no change notification; in this class the value is only cleared, by
        /// BackToMaps.
        /// </summary>
        public Esri.ArcGISRuntime.Mapping.Layer SelectedFeatureOrGroupLayer
        {
            get { return _SelectedFeatureOrGroupLayer; }
            set { _SelectedFeatureOrGroupLayer = value; }
        }

        private List<IEnumerable<LayerWrapper>> _PreviousLayers = new List<IEnumerable<LayerWrapper>>();
        /// <summary>
        /// Stack of earlier layer levels: LoadGroupLayers pushes the current list before it drills
        /// into a group, and BackToPreviousLayers pops the last one; with nothing left, going back
        /// returns to the service list.
        /// </summary>
        public List<IEnumerable<LayerWrapper>> PreviousLayers
        {
            get
            {
                return _PreviousLayers;
            }

            set
            {
                if (_PreviousLayers != value)
                {
                    _PreviousLayers = value;
                    OnPropertyChanged("PreviousLayers");
                }
            }
        }

        /// <summary>
        /// When set, HandleDynamicLayers returns at once and leaves scale-based switching to
        /// another tool; its finally still raises DynamicLayersHandled.
        /// </summary>
        public bool IsAnotherToolHandlingDynamicLayers;
        /// <summary>
        /// Visibility entries for saving and restoring; loaded from the preference in
        /// LoadOperationalLayerState and rebuilt from scratch by SaveVisibility.
        /// </summary>
        private List<MapLayerVisibility> MapLayerVisibililtyList { get; set; } = new List<MapLayerVisibility>();

        private ObservableCollection<MapService> _operationalLayers;
        /// <summary>
        /// Configured map services, copied from ConfigManager when the config has loaded; each one
        /// is subscribed to in the app-data handler.
        /// </summary>
        public ObservableCollection<MapService> OperationalLayers
        {
            get { return _operationalLayers; }
            set
            {
                if (_operationalLayers != value)
                {
                    _operationalLayers = value;
                    OnPropertyChanged("OperationalLayers");
                }
            }
        }
        #endregion

        #region constructors

        /// <summary>
        /// Registers this instance as the application's add-data tool and listens for app data;
        /// subscriptions that need the map view wait for the config-loaded handler.
        /// </summary>
        public AddDataToolViewModel() : base("")
        {
            ApplicationManager.AddDataTool = this;
            WireCommands();
            EFEventManager.evAppDataLoaded += EFEventManager_evAppDataLoaded;
        }
        #endregion

        #region commands
        public RelayCommand ItemTappedCommand { get; private set; }
        public RelayCommand SaveVisibilityCommand { get; private set; }
        public RelayCommand RemovePreferenceCommand { get; private set; }
        public RelayCommand LoadLayersCommand { get; private set; }
        public RelayCommand LoadGroupLayersCommand { get; private set; }
        public RelayCommand BackToMapsCommand { get; private set; }
        public RelayCommand BackToPreviousLayersCommand { get; private set; }

        /// <summary>
        /// Creates every panel command, each enabled from the start.
        /// </summary>
        private void WireCommands()
        {
            //
            // toggle the visibility
            //
            ItemTappedCommand = new RelayCommand(ItemTapped)
            {
                IsEnabled = true
            };
            SaveVisibilityCommand = new RelayCommand(SaveVisibility)
            {
                IsEnabled = true
            };
            LoadLayersCommand = new RelayCommand(LoadLayers)
            {
                IsEnabled = true
            };
            LoadGroupLayersCommand = new RelayCommand(LoadGroupLayers)
            {
                IsEnabled = true
            };

            BackToMapsCommand = new RelayCommand(BackToMaps)
            {
                IsEnabled = true
            };
            BackToPreviousLayersCommand = new RelayCommand(BackToPreviousLayers)
            {
                IsEnabled = true
            };
            RemovePreferenceCommand = new RelayCommand(RemovePreference)
            {
                IsEnabled = true
            };
        }

        /// <summary>
        /// Drills from a map service into its top-level map layers. Only services that name a
        /// mobile map package act; others leave the panel unchanged. It lists map layers whose Id
        /// equals the service label case-insensitively, in reverse of the map's collection order.
        /// </summary>
        private void LoadLayers(object parameter)
        {
            try
            {
                // The cast throws if the parameter is not a MapService; the catch below reports
                // it.
                MapService ms = (MapService)parameter;
                if (!string.IsNullOrEmpty(ms.MobileMapPackage))
                {
                    this.MapsVisible = false;
                    this.AnnotationsVisible = false;
                    this.LayersVisible = true;
                    this.BackButtonsVisible = true;
                    this.SelectedLayer = ms;
                    // The warning is informational only; the layer list still loads for a hidden
                    // service.
                    if(this.SelectedLayer != null && this.SelectedLayer.Visible == false)
                    {
                        EFMessenger.infoMsg($"Toggle the map {this.SelectedLayer.Label} to toggle individual layers");
                    }
                    // Example: label "Parcels" matches Ids "PARCELS" and "parcels" but not
                    // "Parcels|true".
                    var layers = ApplicationManager.MainMapView.Map.OperationalLayers.Where(l => l.Id.ToUpper() == ms.Label.ToUpper()).ToList();
                    if (layers != null)
                    {
                        // Reversed so the layer added to the map last is listed first.
                        layers.Reverse();
                        List<LayerWrapper> wrappers = new List<LayerWrapper>();
                        foreach (Layer layer in layers)
                        {
                            wrappers.Add(new LayerWrapper { Layer = layer });
                        }
                        // Replacing the collection lets the bound list get one property change
                        // instead of many item changes.
                        this.Layers = new ObservableCollection<LayerWrapper>(wrappers);
                    }
                }
            } catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error loading layers.");
            }
        }

        /// <summary>
        /// Returns to the service list: clears annotation entries if they were showing, hides the
        /// layer and annotation views and the back buttons, and drops both selections.
        /// </summary>
        private void BackToMaps(object parameter)
        {
            try
            {
                if (this.AnnotationsVisible)
                {
                    this.AnnotationSublayers.Clear();
                }
                this.LayersVisible = false;
                this.BackButtonsVisible = false;
                this.AnnotationsVisible = false;
                this.MapsVisible = true;
                this.SelectedLayer = null;
                this.SelectedFeatureOrGroupLayer =    null;
            } catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error going back to maps.");
            }
        }

        /// <summary>
        /// Pops one drill-down level: restores the last saved list, calls
        /// UpdateGroupLayerVisibility on each restored wrapper, removes that level, and switches
        /// from the annotation view back to the layer view if needed. With an empty stack it falls
        /// back to BackToMaps.
        /// </summary>
        private void BackToPreviousLayers(object parameter)
        {
            try
            {
                if (this.PreviousLayers.Any())
                {
                    // Any() was checked just above, so LastOrDefault returns a saved level here.
                    this.Layers = new ObservableCollection<LayerWrapper>(this.PreviousLayers.LastOrDefault());
                    foreach (var Layer in this.Layers)
                    {
                        // Children may have been toggled on the deeper level, so each wrapper is
                        // refreshed before the level is shown again.
                        Layer.UpdateGroupLayerVisibility();
                    }
                    // Removes the level just restored so the next back step goes one level higher.
                    this.PreviousLayers.Remove(this.PreviousLayers.LastOrDefault());
                    if (this.AnnotationsVisible == true)
                    {
                        this.AnnotationSublayers.Clear();
                        this.LayersVisible = true;
                        this.AnnotationsVisible = false;
                    }
                }
                else
                {
                    this.BackToMaps(null);
                }
            } catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error going back to previous layers.");
            }
        }

        /// <summary>
        /// Drills into a group layer. Groups with one sublayer item or none leave the panel as it
        /// is. Otherwise the current list is pushed, Layer items become the new layer list, and
        /// annotation sublayers are appended to the annotation list. The view flags are set per
        /// item, so a group mixing both kinds ends in the view of its last item.
        /// </summary>
        private void LoadGroupLayers(object parameter)
        {
            try
            {
                if (this.SelectedLayer != null && this.SelectedLayer.Visible == false)
                {
                    EFMessenger.infoMsg($"Toggle the map {this.SelectedLayer.Label} to toggle individual layers");
                }
                // The cast throws for a non-LayerWrapper parameter; the catch below reports it.
                LayerWrapper Layer = (LayerWrapper)parameter;
                // Example: a group with 1 sublayer does nothing; a group with 3 pushes the current
                // level and lists the 3.
                if (Layer.Layer.SublayerContents.Count > 1)
                {
                    // Pushed before Layers is replaced, so BackToPreviousLayers can return to this
                    // exact list.
                    this.PreviousLayers.Add(this.Layers);
                    this.Layers = new ObservableCollection<LayerWrapper>();
                    foreach (var layer in Layer.Layer.SublayerContents)
                    {
                        if (layer is Layer)
                        {
                            this.LayersVisible = true;
                            this.BackButtonsVisible = true;
                            this.AnnotationsVisible = false;

                            LayerWrapper wrap = new LayerWrapper();
                            Esri.ArcGISRuntime.Mapping.Layer Lyr = (Esri.ArcGISRuntime.Mapping.Layer)layer;

                            wrap.Layer = Lyr;
                            // The new wrapper's group visibility is refreshed before it is shown.
                            wrap.UpdateGroupLayerVisibility();
                            this.Layers.Add(wrap);
                        }
                        else if (layer is AnnotationSublayer)
                        {
                            this.LayersVisible = false;
                            this.BackButtonsVisible = true;
                            this.AnnotationsVisible = true;

                            LayerWrapperAnnotations wrap = new LayerWrapperAnnotations();
                            AnnotationSublayer Lyr = (AnnotationSublayer)layer;

                            wrap.Layer = Lyr;
                            // Not cleared here; BackToMaps and BackToPreviousLayers empty it when
                            // leaving the annotation view.
                            this.AnnotationSublayers.Add(wrap);
                        }
                    }
                }
            } catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error loading group layers.");
            }
        }
        #endregion

        /// <summary>
        /// Builds the map layers once the operational-layer config has been loaded. Other data
        /// types are ignored; the call that loaded the config raises the one-time notification in
        /// finally, once it has added the layers.
        /// </summary>
        private async void EFEventManager_evAppDataLoaded(object sender, AppDataLoadedEventArgs e)
        {
            try
            {
                // Other data types skip straight to finally, which checks the same type, so they
                // never raise the loaded notification.
                if (e.LoadedDataType == AppDataLoadedEventArgs.DataType.OperationalLayersConfig)
                {
                    // Takes a snapshot of the configured services as the panel's service list.
                    OperationalLayers = new ObservableCollection<MapService>(ConfigManager.OperationalLayers.ToList());
                    if (OperationalLayers.Count > 0)
                    {
                        // Services are added from the last configured to the first.
                        foreach (MapService ms in OperationalLayers.Reverse())
                        {
                            // Subscribed before loading so that later Visible changes, including
                            // those made by the restore step, toggle the map layers.
                            ms.PropertyChanged += MapService_PropertyChanged;
                            await AddLayerToMap(ms, LayerLoadType.MapServiceLayer);

                            // Identify layers are a second pass, run only when at least one data
                            // source names an identify geodatabase.
                            Boolean loadIdentify = false;
                            foreach (var msds in ms.MapServiceDataSources)
                            {
                                if (!String.IsNullOrEmpty(msds.IdentifyGdb))
                                {
                                    loadIdentify = true;
                                }
                            }
                            if (loadIdentify)
                            {
                                await AddLayerToMap(ms, LayerLoadType.IdentifyLayer);
                            }
                        }
                    }

                    // Runs after all services are on the map, because map-layer entries are
                    // matched by their position and name.
                    LoadOperationalLayerState();
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing App Data Loaded event.");
            }
            finally
            {
                // In finally so dependents are notified even when loading threw, and only on the
                // first config load.
                if(m_InitialLoad && e.LoadedDataType == AppDataLoadedEventArgs.DataType.OperationalLayersConfig)
                {
                    m_InitialLoad = false;
                    EFEventManager.AppDataLoaded(this, AppDataLoadedEventArgs.DataType.OperationalLayers);
                }
            }
        }

        /// <summary>
        /// Adds the map layers for one service. For local services in the MapServiceLayer pass, it
        /// loads tile files per data source by ServiceType and feature tables from geodatabases
        /// whose names match the prefix, or the mobile map package when a map spec exists. The
        /// IdentifyLayer pass loads identify geodatabases instead. Remote services become an online
        /// dynamic image layer or one tile layer per data-source URL. Errors are reported and not
        /// rethrown.
        /// </summary>
        public async Task AddLayerToMap(MapService ms, LayerLoadType lyrLoadType)
        {
            try
            {
                Uri uri = null;

                if (ms.IsLocal)
                {
                    Boolean somethingExists = false;

                    string appDir = EFUtils.GetAppDirectory(ms.DataDirectory);
                    // Without a data directory no file can be resolved, so the service is skipped
                    // with a warning.
                    if (String.IsNullOrEmpty(appDir))
                    {
                        await EFMessenger.warningMsg($"Data path for {ms.Label} not set in application config ...");
                        return;
                    }

                    switch (lyrLoadType)
                    {
                        case LayerLoadType.MapServiceLayer:
                            // No mobile-map-package spec means the service is built from loose
                            // files; otherwise the package branch below runs.
                            if(ms.GetMMPKMapSpec() == null)
                            {
                                //
                                // load raster
                                //
                                foreach (var msds in ms.MapServiceDataSources)
                                {
                                    // Example: app directory "/data/app" and Url "base.tpk"
                                    // resolve to "/data/app/base.tpk".
                                    uri = new Uri(Path.Combine(appDir, msds.Url));
                                    if (File.Exists(uri.LocalPath))
                                    {
                                        somethingExists = true;
                                        // A file that exists but has a service type not listed
                                        // still counts as found, though no layer is loaded for it.
                                        switch (ms.ServiceType.ToUpper())
                                        {
                                            case "TILELAYER":
                                                await EFUtils.LoadTileLayer(uri, LayerType.Operational, ms.Visible, ms.Label);
                                                break;
                                            case "VECTORTILELAYER":
                                                await EFUtils.LoadVectorTileLayer(uri, LayerType.Operational, ms.Visible, ms.Label);
                                                break;
                                            case "RASTERTILELAYER":
                                                await EFUtils.LoadRasterTileLayer(uri, LayerType.Operational, ms.Visible, ms.Label);
                                                break;
                                        }
                                    }
                                }

                                //
                                // load features
                                //
                                if (ms.LocalLayerNames != null && ms.LocalLayerNames.Count() > 0 && !String.IsNullOrEmpty(ms.GdbPrefix))
                                {
                                    string path = appDir;

                                    if (ms.IsFromSyncableFeatureService == true)
                                    {
                                        // Features from syncable services are read from the
                                        // portal-group subdirectory instead of the app directory.
                                        path = EFUtils.CreatePortalGroupSubdirectory(appDir);
                                    }

                                    if (!Directory.Exists(path))
                                    {
                                        // Thrown to the catch below, which reports it; nothing
                                        // further is loaded for this service.
                                        throw new Exception($"Directory {path} does not exist for {ms.Label} ...");
                                    }
                                    // Example: prefix "Roads" matches "Roads.geodatabase" and
                                    // "Roads_North.geodatabase".
                                    String pattern = $"{ms.GdbPrefix}*.geodatabase";
                                    String[] searchFiles = Directory.GetFiles(path, pattern);
                                    foreach (string geodatabasePath in searchFiles)
                                    {
                                        Geodatabase geodatabase = await _localGDBStallion.OpenGeodatabase(geodatabasePath);
                                        foreach (var localLayerName in ms.LocalLayerNames)
                                        {
                                            // Table names are compared case-insensitively, so
                                            // "roads" matches table "ROADS".
                                            GeodatabaseFeatureTable table = geodatabase.GeodatabaseFeatureTables.FirstOrDefault(t => t.TableName.ToUpper() == localLayerName.ToUpper());
                                            if (table != null)
                                            {
                                                somethingExists = true;
                                                var filename = Path.GetFileNameWithoutExtension(geodatabasePath);
                                                // Example: MapLayerPrefix "L_", file "Roads_North",
                                                // GdbPrefix "Roads" and layer "Center Line" give
                                                // "L__NorthCenterLine".
                                                var mapLayerName = ms.MapLayerPrefix + filename.Replace(ms.GdbPrefix, String.Empty) + localLayerName.Replace(" ", string.Empty);

                                                // Name is the service label so
                                                // ToggleLayerVisibility, which matches Name to the
                                                // label, finds this layer.
                                                FeatureLayer featureLayer = new FeatureLayer(table)
                                                {
                                                    Id = mapLayerName,
                                                    Name = ms.Label,
                                                    IsVisible = ms.Visible,
                                                    Opacity = ms.Alpha,
                                                    RenderingMode = FeatureRenderingMode.Static
                                                };
                                                // Registered for identify with the visibility it had
                                                // when added.
                                                ApplicationManager.IdentifiableLayers.Add(new IdentifiableLayer { ParentLayerName = ms.Label, InitialLayerVisibility = featureLayer.IsVisible, IdentifiableLayerName = featureLayer.Name, ServiceLayerName = table.LayerInfo.ServiceLayerName});
                                                ApplicationManager.MainMap.OperationalLayers.Add(featureLayer);
                                            }
                                        }
                                    }
                                }

                                // Stays quiet during the first load and when a set-visibility
                                // request asked for silence.
                                if(!somethingExists && !m_InitialLoad && !_suppressNoDataMessage)
                                {
                                    await EFMessenger.warningMsg($"No files for operational layer {ms.Label} exist on device ...");
                                }
                            }
                            else
                            {
                                // The package path needs both the package name and a map index.
                                if (!string.IsNullOrEmpty(ms.MobileMapPackage) && ms.MobileMapPackageMapIndex != null)
                                {
                                    await EFUtils.LoadMobileMapPackageMapLayers(ms);
                                }
                                else
                                {
                                    await EFMessenger.warningMsg($"Configuration for this layer is invalid - {ms.Label}.  Please contact your EpochField administrator ...");
                                }
                            }
                            break;
                        case LayerLoadType.IdentifyLayer:
                            // Tracks identify geodatabases already loaded, so one shared by
                            // several data sources is loaded once.
                            List<MapServiceDataSource> loadedDataSources = new List<MapServiceDataSource>();
                            foreach (var msds in ms.MapServiceDataSources)
                            {
                                if (String.IsNullOrEmpty(msds.IdentifyGdb))
                                {
                                    continue;
                                }
                                uri = new Uri(Path.Combine(appDir, msds.IdentifyGdb));
                                var loadedDataSource = loadedDataSources.FirstOrDefault(m => m.IdentifyGdb == msds.IdentifyGdb);
                                // Only identify sources of type FEATURELAYER are loaded; other
                                // types are skipped.
                                if (File.Exists(uri.AbsolutePath) && loadedDataSource == null && msds.IdentifyLayerType.ToUpper() == "FEATURELAYER")
                                {
                                    await EFUtils.LoadFeatureLayers(uri.AbsolutePath, ms.Label, lyrLoadType, ms.LayerDefinitionExpressions);
                                    loadedDataSources.Add(msds);
                                }
                            }
                            break;
                    }
                }
                else
                {
                    // Remote services: "ONLINEDYNAMIC" becomes a map image layer, and any other
                    // type is loaded as tile layers.
                    if (ms.ServiceType != null && ms.ServiceType.ToUpper().Equals("ONLINEDYNAMIC"))
                    {
                        // Id is the label so ToggleLayerVisibility and HandleDynamicLayers can
                        // find the layer.
                        var onlineLayer = new ArcGISMapImageLayer
                        {
                            Id = ms.Label,
                            Source = new Uri(ms.Url),
                            IsVisible = ms.Visible
                        };

                        if (ms.RefreshInterval > 0)
                        {
                            // RefreshInterval is in seconds: 30 becomes a TimeSpan of 00:00:30.
                            onlineLayer.RefreshInterval = new TimeSpan(0, 0, ms.RefreshInterval);
                        }

                        ApplicationManager.MainMapView.Map.OperationalLayers.Add(onlineLayer);
                    }
                    else
                    {
                        foreach (var msds in ms.MapServiceDataSources)
                        {
                            await EFUtils.LoadTileLayer(new Uri(msds.Url), LayerType.Operational, ms.Visible, ms.Label);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error adding layer to the map.");
            }
        }

        #region events

        /// <summary>
        /// Applies the service's Visible to every map layer whose Name equals the label or whose Id
        /// contains it, and turns on labels for feature layers being shown. If turning a service on
        /// finds no layers, it warns unless silenced and sets Visible back to false, which raises
        /// PropertyChanged and re-enters this path with false.
        /// </summary>
        private async Task ToggleLayerVisibility(MapService ms)
        {
            try
            {
                var serviceType = ms.ServiceType?.ToUpper();
                // Because the Id match uses Contains, ids built with a prefix or suffix around the
                // label are toggled too.
                var layers = ApplicationManager.MainMap.OperationalLayers.Where(l => l.Name == ms.Label || l.Id.Contains(ms.Label)).ToList();
                foreach(Layer layer in layers)
                {
                    layer.IsVisible = ms.Visible;
                    if (layer.IsVisible && layer is FeatureLayer)
                    {
                        ((FeatureLayer)layer).LabelsEnabled = true;
                    }
                }
                if (ms.Visible && layers.Count == 0)
                {
                    if (!this._suppressNoDataMessage)
                    {
                        await EFMessenger.warningMsg($"No files for operational layer {ms.Label} exist on device ...");
                    }
                    ms.Visible = false;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error toggling layer visibility.");
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Only flips Visible; the map is updated by the PropertyChanged subscription made when the
        /// service was loaded.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            MapService ms = (MapService)parameter;
            ms.Visible = !ms.Visible;
        }

        /// <summary>
        /// Reacts only to the Visible property, with the name compared case-insensitively.
        /// Visibility is toggled first so the dynamic-layer step sees the new state.
        /// </summary>
        private async void MapService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName.ToUpper() == "VISIBLE")
                {
                    await ToggleLayerVisibility((MapService)sender);
                    HandleDynamicLayers((MapService)sender);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing MapService_PropertyChanged event");
            }
            finally
            {
                // Clearing here limits a requested silence to a single Visible change.
                _suppressNoDataMessage = false;
            }
        }

        /// <summary>
        /// Runs after each navigation but does work only when the scale changed. Example: zooming
        /// from 5000 to 4000 re-checks all services; panning at 4000 does not.
        /// </summary>
        private void MainMapView_NavigationCompleted(object sender, EventArgs e)
        {
            try
            {
                if (ApplicationManager.MainMapView.MapScale != this._currentMapScale && OperationalLayers != null)
                {
                    foreach (var ms in OperationalLayers)
                    {
                        HandleDynamicLayers(ms);
                    }
                }
                this._currentMapScale = ApplicationManager.MainMapView.MapScale;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing MainMapView_NavigationCompleted event.");
            }
        }

        /// <summary>
        /// For services with a dynamic scale above zero, switches between dynamic layers and tiled
        /// layers by scale. Dynamic layers are those whose Id's first '|' segment equals the label,
        /// case-insensitively. When zoomed in past the threshold and the service is visible,
        /// flagged dynamic layers are shown and tiled ones hidden. When zoomed out, dynamic layers
        /// are hidden and tiled ones follow Visible.
        /// </summary>
        private void HandleDynamicLayers(MapService ms)
        {
            try
            {
                if (this.IsAnotherToolHandlingDynamicLayers)
                    return;
                if (ms.GetDynamicScale() > 0)
                {
                    var opLayers = new List<Esri.ArcGISRuntime.Mapping.Layer>();
                    try
                    {
                        // An exception while matching leaves the list empty, so no layer changes
                        // for this service.
                        opLayers = ApplicationManager.MainMap.OperationalLayers.Where(l => l.Id.Split('|')[0].ToUpper() == ms.Label.ToUpper()).ToList();
                    } catch { }

                    // A smaller scale number means zoomed in: with threshold 10000, scale 5000
                    // takes this branch and scale 20000 takes the else.
                    if (ApplicationManager.MainMapView.MapScale < ms.GetDynamicScale())
                    {
                        //
                        // should be dynamic
                        //
                        if (ms.Visible)
                        {
                            foreach (var lyr in opLayers)
                            {
                                // Example: Id "Parcels|true" is shown and "Parcels|false" is left
                                // as it is; a missing or non-boolean second segment throws into
                                // the outer catch.
                                if (Boolean.Parse(lyr.Id.Split('|')[1]) == true)
                                {
                                    if (lyr.IsVisible == false)
                                    {
                                        lyr.IsVisible = true;
                                    }
                                }
                                // Runs inside the dynamic-layer loop, so tiled layers are hidden
                                // only when at least one dynamic layer matched.
                                foreach (Layer l in EFUtils.GetMapLayersByName(ms.Label))
                                {
                                    if (l is ArcGISTiledLayer || l is ArcGISVectorTiledLayer)
                                    {
                                        l.IsVisible = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Service hidden: every matched dynamic layer is hidden no matter how
                            // it is flagged.
                            foreach (var lyr in opLayers)
                            {
                                lyr.IsVisible = false;
                            }
                        }
                    }
                    else
                    {
                        // Tiled layers are restored inside this loop, so they change only when
                        // dynamic layers matched.
                        foreach (var lyr in opLayers)
                        {
                            lyr.IsVisible = false;
                            try
                            {
                                foreach (Layer l in EFUtils.GetMapLayersByName(ms.Label))
                                {
                                    if (l is ArcGISTiledLayer || l is ArcGISVectorTiledLayer)
                                    {
                                        l.IsVisible = ms.Visible;
                                    }
                                }
                            } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error handling dynamic layer");
            }
            finally
            {
                // In finally so listeners are told after every call, including the early return
                // and failures.
                EFEventManager.DynamicLayersHandled(this, ms);
            }
        }

        /// <summary>
        /// Serves outside requests to show or hide a service, found by label first and then by
        /// MapLayerPrefix; names that match neither are ignored. Suppression is set before Visible
        /// because changing Visible runs the toggle path, which reads it.
        /// </summary>
        private void EFEventManager_evSetLayerVisibility(object sender, SetLayerVisibilityEventArgs e)
        {
            var l = OperationalLayers.FirstOrDefault(ms => ms.Label == e.LayerName);
            if (l != null)
            {
                this._suppressNoDataMessage = e.SuppressNoDataMessage;
                l.Visible = e.Visible;
                return;
            }
            else
            {
                l = OperationalLayers.FirstOrDefault(ms => ms.MapLayerPrefix == e.LayerName);
                if (l != null)
                {
                    this._suppressNoDataMessage = e.SuppressNoDataMessage;
                    l.Visible = e.Visible;
                    return;
                }
            }
        }

        /// <summary>
        /// Saves visibility as a preference. It asks for confirmation only when entries already
        /// exist, then rebuilds the list: one "MS_" entry per service, then one entry per map layer
        /// keyed by position and name, with sublayers added recursively. The list is stored as
        /// JSON.
        /// </summary>
        private async void SaveVisibility(object parameter)
        {
            try
            {
                bool overwrite = false;
                if (MapLayerVisibililtyList.Any())
                {
                    overwrite = await EFMessenger.yesNoMsg($"Are you sure you want to overwrite your saved layer visilibity preference?", "Overwrite saved preference");
                    if (!overwrite)
                    {
                        return;
                    }
                }
                MapLayerVisibililtyList.Clear();
                foreach (var item in OperationalLayers)
                {
                    // Example: service "Roads" is saved as "MS_Roads".
                    string uniqueLayerId = "MS_" + item.Label;
                    MapLayerVisibililtyList.Add(new MapLayerVisibility() { UniqueLayerId = uniqueLayerId, IsVisible = item.Visible });
                }

                foreach (var l in ApplicationManager.MainMapView.Map.OperationalLayers)
                {
                    // Example: the third map layer, named "Roads", is saved as "2_Roads";
                    // restoring finds it only if the map has the same layer order.
                    int index = ApplicationManager.MainMapView.Map.OperationalLayers.IndexOf(l);
                    string UniqueLayerId = string.Empty;
                    if (index < 0)
                        UniqueLayerId = $"{l.Id}_{l.Name}";
                    else
                        UniqueLayerId = $"{index}_{l.Name}";
                    if (!String.IsNullOrEmpty(UniqueLayerId))
                    {
                        MapLayerVisibililtyList.Add(new MapLayerVisibility() { UniqueLayerId = UniqueLayerId, IsVisible = l.IsVisible });
                    }
                    if (l.SublayerContents.Any())
                    {
                        // Sublayer ids extend this layer's id, so restore must use the same
                        // scheme.
                        SaveSubLayerVisibility(l, UniqueLayerId);
                    }
                }
                // Stored under the shared key, replacing any earlier list.
                BrameNexUserPrefs.Instance.SetNamedUserPreference(USER_DEAFULT_LAYER_VISIBILITIES, JToken.FromObject(MapLayerVisibililtyList), true);
                EFMessenger.toastMsg("Operational layer visibility saved to user preferences");
            }
            catch(Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Unable to save operational layer visibility");
            }
        }

        /// <summary>
        /// Adds entries for a layer's Layer-type sublayers, adding "_" plus the name at each level,
        /// for example "2_Roads_Highways_Ramps". Map image layers are skipped, along with their
        /// sublayers.
        /// </summary>
        private void SaveSubLayerVisibility(ILayerContent layer, string uniqueLayerId)
        {
            if (!(layer is ArcGISMapImageLayer))
            {
                foreach (Layer sl in layer.SublayerContents.OfType<Layer>())
                {
                    string UniqueLayerId = uniqueLayerId + "_" + sl.Name;
                    if (!String.IsNullOrEmpty(UniqueLayerId))
                    {
                        MapLayerVisibililtyList.Add(new MapLayerVisibility() { UniqueLayerId = UniqueLayerId, IsVisible = sl.IsVisible });
                    }
                    if (sl.SublayerContents.Any())
                    {
                        SaveSubLayerVisibility(sl, UniqueLayerId);
                    }
                }
            }
        }

        /// <summary>
        /// Restores saved visibility. Stored entries are appended to the list. "MS" entries set
        /// each service's Visible, which toggles its map layers through the subscription. Map-layer
        /// entries are matched by the same position-and-name ids used when saving, and sublayers
        /// are handled recursively.
        /// </summary>
        private void LoadOperationalLayerState()
        {
            nlogLogger.Trace("Entering LoadOperationalLayerState");
            try
            {
                var toke = BrameNexUserPrefs.Instance.GetNamedUserPreference(USER_DEAFULT_LAYER_VISIBILITIES, true);
                if (toke != null)
                {
                    // Extract the prefs from the JToken.
                    List<MapLayerVisibility> prefs = toke.ToObject<List<MapLayerVisibility>>();
                    MapLayerVisibililtyList.AddRange(prefs);
                }
                // Example: "MS_Roads" is stripped to "Roads" and matched to the service label.
                foreach (var msVisibility in MapLayerVisibililtyList.Where(w => w.UniqueLayerId.StartsWith("MS")))
                {
                    var operationalLayer = OperationalLayers.FirstOrDefault(f => f.Label == msVisibility.UniqueLayerId.Replace("MS_", string.Empty));
                    if (operationalLayer != null)
                    {
                        operationalLayer.Visible = msVisibility.IsVisible;
                    }
                }
                foreach (var ol in ApplicationManager.MainMapView.Map.OperationalLayers)
                {
                    {
                        // Rebuilds the id exactly as SaveVisibility does so saved entries can be
                        // matched.
                        int index = ApplicationManager.MainMapView.Map.OperationalLayers.IndexOf(ol);
                        string uniqueLayerId = string.Empty;
                        if (index < 0)
                            uniqueLayerId = $"{ol.Id}_{ol.Name}";
                        else
                            uniqueLayerId = $"{index}_{ol.Name}";
                        var operationalLayer = MapLayerVisibililtyList.FirstOrDefault(f => f.UniqueLayerId == uniqueLayerId);
                        if (operationalLayer != null)
                        {
                            // Only layers with a saved entry change; others keep their current
                            // visibility.
                            ol.IsVisible = operationalLayer.IsVisible;
                        }
                        if (ol.SublayerContents.Any())
                        {
                            ProcessOperationalStateSubLayers(ol.SublayerContents, uniqueLayerId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Could not load the operational layer visibility state from the user profile.");
            }
            nlogLogger.Trace("Exiting LoadOperationalLayerState");
        }


        /// <summary>
        /// Annotation and map-image sublayers are only logged. Every other item is treated as a
        /// Layer, its visibility is restored when an entry matches its extended id, and its own
        /// sublayers are handled the same way.
        /// </summary>
        private void ProcessOperationalStateSubLayers(IReadOnlyList<ILayerContent> subLayers, string parentLayerUniqueId)
        {
            nlogLogger.Trace("Entering ProcessOperationalStateSubLayers");
            foreach (var sl in subLayers)
            {
                if (sl is AnnotationSublayer)
                {
                    nlogLogger.Info($"Layer {sl.Name} is AnnotationSublayer.");
                }
                else if (sl is ArcGISMapImageSublayer)
                {
                    nlogLogger.Info($"Layer {sl.Name} is ArcGISMapImageSublayer.");
                }
                else
                {
                    // Content of any other non-Layer type makes this cast throw; the caller's
                    // catch reports it.
                    var layer = (Layer)sl;
                    string subLayerUniqueId = parentLayerUniqueId + "_" + layer.Name;
                    var operationalLayer = MapLayerVisibililtyList.FirstOrDefault(f => f.UniqueLayerId == subLayerUniqueId);
                    if (operationalLayer != null)
                    {
                        layer.IsVisible = operationalLayer.IsVisible;
                    }
                    if (layer.SublayerContents.Any())
                    {
                        ProcessOperationalStateSubLayers(layer.SublayerContents, subLayerUniqueId);
                    }
                }
            }
        }

        /// <summary>
        /// After confirmation, clears the list and stores it empty under the shared key, so the
        /// next restore finds no entries. Visibility on the map now is not changed.
        /// </summary>
        async void RemovePreference(object parameter)
        {
            bool remove = await EFMessenger.yesNoMsg($"Are you sure you want to delete your saved layer visilibity preference?", "Delete saved preference");
            if (!remove)
            {
                return;
            }
            MapLayerVisibililtyList.Clear();
            BrameNexUserPrefs.Instance.SetNamedUserPreference(USER_DEAFULT_LAYER_VISIBILITIES, JToken.FromObject(MapLayerVisibililtyList), true);
        }

        /// <summary>
        /// This tool needs no activation or deactivation work.
        /// </summary>
        public override void SetTool() { }
        public override void UnsetTool() { }

        /// <summary>
        /// Shows the service list once config has loaded, subscribes to navigation and
        /// set-visibility events (both need the main map view), and updates the splash text.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            this.MapsVisible = true;
            ApplicationManager.MainMapView.NavigationCompleted += MainMapView_NavigationCompleted;
            EFEventManager.evSetLayerVisibility += EFEventManager_evSetLayerVisibility;
            EFEventManager.SplashScreenTextChanged(null, "Loading map layers ...");
        }
       
        /// <summary>
        /// Map and tool changes need no handling here.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e) { }
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e) { }
        #endregion
    }
}
