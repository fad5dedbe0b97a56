/*
 * Keeps the list of basemap services and swaps the main map's base layers whenever the selected
 * basemap changes. The constructor registers the instance in ApplicationManager, listens for
 * connectivity changes and seeds one placeholder entry. The config-loaded handler then marks the
 * user signed in, replaces the list with the configured basemaps and selects the one flagged
 * visible. That selection runs through the CurrentBasemap setter into UpdateCurrentBasemap, which
 * reloads base layers from device files or service URLs. On its first completed run it clears
 * InitialLoad and raises the basemaps data-loaded event.
 */
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Models;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Mapping;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class BasemapsToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays true until the first UpdateCurrentBasemap call that passes the sign-in check
        /// finishes; while true, missing local files produce the download-tool warning instead of
        /// the plain one.
        /// </summary>
        public bool InitialLoad { get; set; } = true;
        /// <summary>
        /// Set only by the config-loaded handler; until then UpdateCurrentBasemap returns at once,
        /// so selections made before config loads never touch the map.
        /// </summary>
        private bool SignedIn { get; set; } = false;
        /// <summary>
        /// Mirrors the last IsConnectedChanged event and starts false, so online basemaps are
        /// refused until an event reports a connection.
        /// </summary>
        private bool m_IsConnected = false;

        #region Properties

        private ObservableCollection<MapService> _basemaps;
        /// <summary>
        /// Observable collection of runtime loaded basemap (MapService) objects.
        /// </summary>
        public ObservableCollection<MapService> Basemaps {
            get {
                return _basemaps;
            }
            set {
                if (_basemaps != value) {
                    _basemaps = value;
                    OnPropertyChanged(nameof(Basemaps));
                }
            }
        }
        private MapService _currentBasemap;
        /// <summary>
        /// The currently selected basemap.
        /// </summary>
        public MapService CurrentBasemap {
            get {
                return _currentBasemap;
            }
            set {

                // Only a changed, non-null value reloads layers, so assigning the current instance
                // again does nothing. Because UpdateCurrentBasemap is async void, the change
                // notification below fires before the layers finish loading.
                if (_currentBasemap != value) {
                    _currentBasemap = value;
                    if (_currentBasemap != null)
                    {
                        UpdateCurrentBasemap(CurrentBasemap);
                    }                    
                    OnPropertyChanged(nameof(CurrentBasemap));
                }
            }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Also stores this instance in ApplicationManager.BasemapsTool; the single placeholder
        /// entry is replaced by the configured list when config loads.
        /// </summary>
        public BasemapsToolViewModel() : base("") {
            ApplicationManager.BasemapsTool = this;
            EFEventManager.evIsConnectedChanged += EFEventManager_evIsConnectedChanged;
            var b = new MapService { Label = "ESRI World Topo", Thumbnail = "Basemap32.png" };
            Basemaps = new ObservableCollection<MapService>();
            Basemaps.Add(b);
        }
        #endregion
        #region Private Members
        /// <summary>
        /// Validates the chosen basemap, marks it as the only visible one, then rebuilds the main
        /// map's base layers from its data sources according to ServiceType and IsLocal.
        /// </summary>
        private async void UpdateCurrentBasemap(MapService ms) {
            // This return happens outside the try, so the finally block does not run and
            // InitialLoad stays true.
            if (!SignedIn) return;
            try
            {
                if (ms.MapServiceDataSources.Count == 0)
                {
                    await EFMessenger.warningMsg($"{ms.Label} basemap does not have data sources set in config file ...");                    
                    return;
                }
                if (!ms.IsLocal && !m_IsConnected)
                {
                    await EFMessenger.warningMsg($"Cannot access {ms.Label} basemap without an internet connection ...");
                    return;
                }
                    
                // The Visible flags record the selection; the config-loaded handler uses the same
                // flag to pick the starting basemap.
                Basemaps.ToList().ForEach(b => { b.Visible = false; });
                ms.Visible = true;

                // Local data source URLs are paths relative to the app's Basemap directory. The
                // existing base layers are cleared only when the first existing file is found, so
                // if no file exists the map keeps whatever it was showing.
                if (ms.IsLocal) {
                    var appDir = EFUtils.GetAppDirectory(nameof(Basemap));
                    bool somethingExists = false;
                    bool baseLayersCleared = false;
                    foreach (var dataSource in ms.MapServiceDataSources) {
                        Uri layerUri = new Uri(Path.Combine(appDir, dataSource.Url));
                        if (File.Exists(layerUri.LocalPath)) {
                            somethingExists = true;
                            if (!baseLayersCleared) {
                                ApplicationManager.MainMap.Basemap.BaseLayers.Clear();
                                baseLayersCleared = true;
                            }
                            // ServiceType is compared in upper case. A file whose type matches no
                            // case loads nothing but still counts as existing.
                            switch (ms.ServiceType.ToUpper()) {
                                case "TILELAYER":
                                    await EFUtils.LoadTileLayer(layerUri, EFEnums.LayerType.Basemap);
                                    break;
                                case "VECTORTILELAYER":
                                    await EFUtils.LoadVectorTileLayer(layerUri, EFEnums.LayerType.Basemap);
                                    break;
                                case "RASTERTILELAYER":
                                    await EFUtils.LoadRasterTileLayer(layerUri, EFEnums.LayerType.Basemap);
                                    break;
                            }
                        }
                    }
                    // A later selection with no files only warns, while the first load's message
                    // points the user to the Download Tool; either way no layers are changed.
                    if (!somethingExists && !InitialLoad) {
                        await EFMessenger.warningMsg($"No files for basemap {ms.Label} exist on device ...");
                    }
                    if (!somethingExists && InitialLoad) {
                        await EFMessenger.warningMsg($"No files for basemap {ms.Label} exist on device.  Please use Download Tool to download data packages ...");                        
                        return;
                    }
                }
                else {
                    // Update the map with the new basemap
                    ApplicationManager.MainMap.Basemap.BaseLayers.Clear();
                    // Online basemaps always clear the base layers first and then load each data
                    // source URL as an absolute Uri. A ServiceType matching no case leaves the map
                    // with no base layers.
                    switch (ms.ServiceType.ToUpper()) {
                        case "TILELAYER":
                            foreach (MapServiceDataSource mapServiceDataSource in ms.MapServiceDataSources) {
                                await EFUtils.LoadTileLayer(new Uri(mapServiceDataSource.Url), EFEnums.LayerType.Basemap);
                            }
                            break;
                        case "VECTORTILELAYER":
                            foreach (MapServiceDataSource mapServiceDataSource in ms.MapServiceDataSources) {
                                await EFUtils.LoadVectorTileLayer(new Uri(mapServiceDataSource.Url), EFEnums.LayerType.Basemap);
                            }
                            break;
                        case "RASTERTILELAYER":
                            foreach (MapServiceDataSource mapServiceDataSource in ms.MapServiceDataSources) {
                                await EFUtils.LoadRasterTileLayer(new Uri(mapServiceDataSource.Url), EFEnums.LayerType.Basemap);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown and logged rather than rethrown, because an async void method
                // has no caller that could observe it.
                EFMessenger.ShowAndLogExceptions(ex, "Error updating the current basemap.");                
            }
            finally
            {
                // Runs after success, after the early warning returns and after an exception
                // alike, so the first attempt past sign-in always ends the initial load and raises
                // AppDataLoaded for Basemaps exactly once.
                if (this.InitialLoad) {
                    this.InitialLoad = false;
                    EFEventManager.AppDataLoaded(this, AppDataLoadedEventArgs.DataType.Basemaps);
                }
            }
        }
        #endregion
        #region Events
        /// <summary>
        /// Disconnecting while an online basemap is current switches to the first local one. If
        /// none exists, FirstOrDefault gives null and the setter stores null without touching the
        /// map.
        /// </summary>
        private void EFEventManager_evIsConnectedChanged(object sender, IsConnectedChangedEventArgs e) {
            m_IsConnected = e.IsConnected;
            if ((Basemaps != null) && (e.IsConnected == false) && (CurrentBasemap != null) && (CurrentBasemap.IsLocal == false)) {
                CurrentBasemap = Basemaps.FirstOrDefault(b => b.IsLocal == true);
            }
        }
        #endregion
        #region Override Methods
        public override void SetTool() {
        }
        public override void UnsetTool() {
        }
        public override async void EFEventManager_evConfigLoaded(object sender, EventArgs e) {
            // Must be set before CurrentBasemap is assigned below, or the resulting
            // UpdateCurrentBasemap call would return without loading anything.
            SignedIn = true;
            try
            {
                Basemaps = new ObservableCollection<MapService>(ConfigManager.Basemaps.ToList());
                // Assigning here triggers UpdateCurrentBasemap through the setter; if no basemap
                // is flagged visible it becomes null and nothing loads.
                CurrentBasemap = Basemaps.FirstOrDefault(b => b.Visible); // Visible set through Desktop config file

                foreach(var basemap in Basemaps)
                {
                    // For basemaps with a data directory, each data source's IdentifyGdb file is
                    // loaded as identify feature layers. This happens only when the file exists
                    // and its IdentifyLayerType is FEATURELAYER, with the basemap's definition
                    // expressions applied.
                    if(basemap.DataDirectory != null)
                    {
                        var appDir = EFUtils.GetAppDirectory(basemap.DataDirectory);
                        if (string.IsNullOrEmpty(appDir))
                        {
                            // A basemap whose data directory resolves to an empty path is skipped
                            // after the warning; the other basemaps are still processed.
                            await EFMessenger.warningMsg($"Data path for {basemap.Label} not set in application config ...");                            
                            continue;
                        }
                        foreach (MapServiceDataSource dataSource in basemap.MapServiceDataSources)
                        {
                            Uri gdbTarget = new Uri(System.IO.Path.Combine(appDir, dataSource.IdentifyGdb));
                            if (File.Exists(gdbTarget.AbsolutePath) && dataSource.IdentifyLayerType.ToUpper() == "FEATURELAYER")
                            {
                                await EFUtils.LoadFeatureLayers(gdbTarget.AbsolutePath, basemap.Label, EFEnums.LayerLoadType.IdentifyLayer, basemap.LayerDefinitionExpressions);                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing the evConfigLoaded event in Basemap Tools.");                
            }
        } 
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e) { }
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e) { }
        #endregion
    }
}
