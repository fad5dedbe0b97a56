/*
 * Holds the tracing tool view model's working state and wires up its lifecycle. The constructor
 * creates the collections and path engine, builds every RelayCommand and registers the instance
 * with ApplicationManager. Tool-change events route to SetTool or UnsetTool. SetTool first checks
 * that the zone geodatabase file for the current tracing type exists, and only then switches the
 * map tool, fills the trace options, loads zone data and shows the tracing graphics layer.
 * ResetTool detaches the map tap handlers and clears selections, zones and squeeze and open valve
 * state. A tap handler removes squeeze and open valve graphics and drops their points from the
 * saved gas zones.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.IO;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Utils;
using Xamarin.Forms;
using static CyroRex.Components.EFEnums;
using CyroRex.Models;
using Esri.ArcGISRuntime.Tasks.Offline;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using CyroRex.Interfaces;
using Xamarin.Essentials;
using static CyroRex.Components.EFEnums;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        #region Members

        #region Private Members

        private EFLocalGDBStallion m_LocalGDBStallion = new EFLocalGDBStallion();
        private List<Feature> m_zones = new List<Feature>();
        private List<RelationshipItem> relationships = new List<RelationshipItem>();
        private ObservableCollection<SelectFromMultipleObject> m_AssetList =
            new ObservableCollection<SelectFromMultipleObject>();
        private SelectFromMultipleObject m_SelectedAsset = new SelectFromMultipleObject();

        /// <summary>
        /// Pairs a string with each GeoElement. ResetTool empties this list.
        /// </summary>
        private List<Tuple<string, GeoElement>> m_GeoElements =
            new List<Tuple<string, GeoElement>>();

        private List<Geometry> m_zonesGeom = new List<Geometry>();
        /// <summary>
        /// The squeeze and open valve GeoElement lists and the closed valve and bounding point
        /// lists are readonly, so each keeps its one instance for the life of the view model and
        /// can only be emptied in place.
        /// </summary>
        private readonly List<GeoElement> m_SqueezeItems = new List<GeoElement>();
        private readonly List<GeoElement> m_OpenValveItems = new List<GeoElement>();
        private List<MapPoint> m_SqueezePointList = new List<MapPoint>();
        private List<MapPoint> m_OpenValvePointList = new List<MapPoint>();
        private readonly List<MapPoint> m_ClosedValvePointList = new List<MapPoint>();
        private readonly List<MapPoint> m_boundingFeaturePointList = new List<MapPoint>();

        /// <summary>
        /// m_SqueezeList and m_OpenValveList are the selectable squeeze and open valve entries.
        /// ResetTool empties both.
        /// </summary>
        private ProcessedIdentifyLayer m_identifyLayer = new ProcessedIdentifyLayer();
        ObservableCollection<SelectFromMultipleObject> m_SqueezeList = new ObservableCollection<SelectFromMultipleObject>();
        ObservableCollection<SelectFromMultipleObject> m_OpenValveList = new ObservableCollection<SelectFromMultipleObject>();

        SelectFromMultipleObject m_SelectedAsset_Squeeze = new SelectFromMultipleObject();
        SelectFromMultipleObject m_SelectedAsset_OpenValve = new SelectFromMultipleObject();
        /// <summary>
        /// Gas zones saved by an integer key. Each gasSavedZone carries a mapPoints list, which
        /// ClearSqueezesOpenValves_OnMapViewTapped prunes when an open valve graphic is tapped,
        /// dropping any zone left with no points.
        /// </summary>
        private Dictionary<int, gasSavedZone> m_gasZones = new Dictionary<int, gasSavedZone>();
        private List<string> m_SelectedSqueezeItems = new List<string>();
        private ObservableCollection<object> _featureAttributes = new ObservableCollection<object>();
        private ObservableCollection<EFHierarchicalResultItem> _identifyItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _squeezeItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _openValveItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _currentBindableIdentifyItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _currentBindableSqueezeItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _currentBindableOpenValveItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _assetItems = new ObservableCollection<EFHierarchicalResultItem>();
        private ObservableCollection<EFHierarchicalResultItem> _currentBindableAssetItems = new ObservableCollection<EFHierarchicalResultItem>();
        private bool _squeezesVisible = true;
        private ZoneGeodatabaseCache zoneGDBCache = new ZoneGeodatabaseCache();
        private ZoneGeodatabaseCache electricZoneGDBCache = new ZoneGeodatabaseCache();
        private ZoneGeodatabaseCache gasZoneGDBCache = new ZoneGeodatabaseCache();

        #endregion Private Members

        #region Properties

        private List<Tuple<string, string>> _assetList = new List<Tuple<string, string>>();
        private bool _DisplayTraceResultsInMap = true;
        /// <summary>
        /// Tabs come in pairs, and one tab of each pair starts active: electric over gas, options
        /// over stop points, squeezes over open valves. DoesZoneGDBExist later sets the electric
        /// and gas colors again from m_TracingType.
        /// </summary>
        private Xamarin.Forms.Color _electricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
        private Xamarin.Forms.Color _gasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
        private Xamarin.Forms.Color _optionsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
        private Xamarin.Forms.Color _stopPointsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
        private Xamarin.Forms.Color _squeezesTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
        private Xamarin.Forms.Color _openValvesTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
        #endregion Properties

        #endregion Members

        #region Constructor

        /// <summary>
        /// Every command property is null until WireCommands runs here. ResetTool and
        /// DoesZoneGDBExist set IsEnabled on them and depend on this order. The logger comes from
        /// the INLogManager registered with the Xamarin DependencyService.
        /// </summary>
        public TracingToolViewModel() : base("")
        {
            Logger = DependencyService.Get<INLogManager>().GetLog();

            CachedParticipatingLayerNames = new List<String>();
            CachedParticipatingLayerNames_Electric = new List<String>();
            CachedParticipatingLayerNames_Gas = new List<String>();
            _ZoneSubtypeItems = new ObservableCollection<ZoneSubtype>();
            PathDeriver = new PathDerivationEngine();
            AddedStopPointList = new ObservableCollection<TraceStopPoint>();
            WireCommands();

            // Share this with ApplicationManager so statistics can be reflected on the main page
            ApplicationManager.TracingTool = this;
        }

        /// <summary>
        /// Each command has a private setter and is assigned only in WireCommands, so bindings see
        /// one instance per view model.
        /// </summary>
        public RelayCommand ElectricTabTappedCommand { get; private set; }
        public RelayCommand GasTabTappedCommand { get; private set; }
        public RelayCommand SqueezesTabTappedCommand { get; private set; }
        public RelayCommand OpenValvesTabTappedCommand { get; private set; }
        public RelayCommand ToggleDisplayTraceResultsCommand { get; private set; }
        public RelayCommand
            ItemTappedCommand
        { get; private set; }
        public RelayCommand AddTracePointCommand { get; private set; }
        public RelayCommand StartTraceCommand { get; private set; }
        public RelayCommand ZoomToTraceCommand { get; private set; }
        public RelayCommand ClearTraceCommand { get; private set; }
        public RelayCommand ExportResultsCommand { get; private set; }
        public RelayCommand ShowIdentifyItemChildrenCommand { get; private set; }
        public RelayCommand ShowAssetItemChildrenCommand { get; private set; }
        public RelayCommand BackToIdentifyItemParentCommand { get; private set; }
        public RelayCommand BackToAssetItemParentCommand { get; private set; }
        public RelayCommand IdentifyClearCommand { get; private set; }
        public RelayCommand BackToMainUICommand { get; private set; }
        public RelayCommand OpenResultDetailsModalCommand { get; private set; }
        public RelayCommand AddSqueezePointCommand { get; private set; }
        public RelayCommand RemoveSqueezePointCommand { get; private set; }
        public RelayCommand RemoveAllSqueezePointsCommand { get; private set; }
        public RelayCommand ZoomToSqueezesCommand { get; private set; }
        public RelayCommand HighlightSqueezeCommand { get; private set; }
        public RelayCommand AddOpenValvePointCommand { get; private set; }
        public RelayCommand RemoveOpenValvePointCommand { get; private set; }
        public RelayCommand RemoveAllOpenValvePointsCommand { get; private set; }
        public RelayCommand ZoomToOpenValvesCommand { get; private set; }
        public RelayCommand HighlightOpenValvesCommand { get; private set; }
        public RelayCommand UseInTraceCheckedCommand { get; private set; }
        public RelayCommand FlashAllAssetCommand { get; private set; }
        public RelayCommand OptionsTabTappedCommand { get; private set; }
        public RelayCommand StopPointsTabTappedCommand { get; private set; }
        public RelayCommand AddTraceStopPointCommand { get; private set; }
        public RelayCommand ClearTraceStopPointsCommand { get; private set; }
        public RelayCommand RemoveTraceStopPointCommand { get; private set; }

        /// <summary>
        /// Sets the starting enabled state of each command. Tab, identify and add-point commands
        /// start enabled. Commands that act on a trace, squeezes, open valves, stop points to
        /// clear, asset flashing or the asset parent start disabled. DoesZoneGDBExist and ResetTool
        /// switch some of them later.
        /// </summary>
        private void WireCommands()
        {
            ElectricTabTappedCommand = new RelayCommand(ElectricTabTapped) { IsEnabled = true};
            GasTabTappedCommand = new RelayCommand(GasTabTapped) { IsEnabled = true };
            SqueezesTabTappedCommand = new RelayCommand(SqueezesTabTapped) { IsEnabled = true };
            OpenValvesTabTappedCommand = new RelayCommand(OpenValvesTabTapped) { IsEnabled = true };
            OptionsTabTappedCommand = new RelayCommand(OptionsTabTapped) { IsEnabled = true };
            StopPointsTabTappedCommand = new RelayCommand(StopPointsTabTapped) { IsEnabled = true };
            ItemTappedCommand = new RelayCommand(ItemTapped) { IsEnabled = true };
            AddTracePointCommand = new RelayCommand(AddTracePoint) { IsEnabled = true };
            StartTraceCommand = new RelayCommand(StartTrace) { IsEnabled = false };
            ZoomToTraceCommand = new RelayCommand(ZoomToTrace) { IsEnabled = false };
            ClearTraceCommand = new RelayCommand(ClearTrace) { IsEnabled = false };
            ExportResultsCommand = new RelayCommand(ExportResults) { IsEnabled = false };
            ToggleDisplayTraceResultsCommand = new RelayCommand(ToggleDisplayTraceResults) { IsEnabled = true };
            ShowIdentifyItemChildrenCommand = new RelayCommand(ShowIdentifyItemChildren) { IsEnabled = true };
            ShowAssetItemChildrenCommand = new RelayCommand(ShowAssetItemChildren) { IsEnabled = true };
            BackToIdentifyItemParentCommand = new RelayCommand(BackToIdentifyItemParent) { IsEnabled = true };
            BackToAssetItemParentCommand = new RelayCommand(BackToAssetItemParent) { IsEnabled = false };
            IdentifyClearCommand = new RelayCommand(IdentifyClear) { IsEnabled = true };
            BackToMainUICommand = new RelayCommand(BackToMainUI) { IsEnabled = true };
            OpenResultDetailsModalCommand = new RelayCommand(OpenResultDetails) { IsEnabled = true };
            AddSqueezePointCommand = new RelayCommand(AddSqueezePoint) { IsEnabled = false };
            RemoveSqueezePointCommand = new RelayCommand(RemoveSqueezePoint) { IsEnabled = false };
            RemoveAllSqueezePointsCommand = new RelayCommand(RemoveAllSqueezePoints) { IsEnabled = false };
            ZoomToSqueezesCommand = new RelayCommand(ZoomToSqueezePoints) { IsEnabled = false };
            HighlightSqueezeCommand = new RelayCommand(HighlightSqueezePoints) { IsEnabled = false };
            AddOpenValvePointCommand = new RelayCommand(AddOpenValvePoint) { IsEnabled = false };
            RemoveOpenValvePointCommand = new RelayCommand(RemoveOpenValvePoint) { IsEnabled = false };
            RemoveAllOpenValvePointsCommand = new RelayCommand(RemoveAllOpenValvePoints) { IsEnabled = false };
            ZoomToOpenValvesCommand = new RelayCommand(ZoomToOpenValvePoints) { IsEnabled = false };
            HighlightOpenValvesCommand = new RelayCommand(HighlightOpenValvePoints) { IsEnabled = false };
            UseInTraceCheckedCommand = new RelayCommand(UseInTraceChecked) { IsEnabled = true };
            FlashAllAssetCommand = new RelayCommand(FlashAllAssets) { IsEnabled = false };
            AddTraceStopPointCommand = new RelayCommand(AddTraceStopPoint) { IsEnabled = true };
            ClearTraceStopPointsCommand = new RelayCommand(ClearTraceStopPoints) { IsEnabled = false };
            RemoveTraceStopPointCommand = new RelayCommand(RemoveTraceStopPoint) { IsEnabled = true };
        }

        #endregion

        #region EventManager

        #region Startup, Exit

        /// <summary>
        /// Runs when configuration finishes loading. It only acts when TracingToolSettings is
        /// present, and a null or empty FeatureIdColumnName is filled with "GLOBALID" so later code
        /// reading it gets a column name.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            if(ConfigManager.TracingToolSettings != null)
            {
                if(String.IsNullOrEmpty(ConfigManager.TracingToolSettings.FeatureIdColumnName))
                {
                    ConfigManager.TracingToolSettings.FeatureIdColumnName = "GLOBALID";
                }
            }
        }

        #endregion

        /// <summary>
        /// Any map tool change detaches the squeeze and open valve tap handlers, so map taps stop
        /// adding or clearing those points. Removing a handler that was never attached does
        /// nothing. SetTool and ResetTool raise MapToolChanged themselves.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            ApplicationManager.MainMapView.GeoViewTapped -= AddSqueezeOpenValvePoint_OnMapViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= ClearSqueezesOpenValves_OnMapViewTapped;
        }

        /// <summary>
        /// Only a switch to tracingTool activates this tool. Any other tool deactivates it through
        /// UnsetTool.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFTools.tracingTool)
            {
                SetTool();
            }
            else
            {
                UnsetTool();
            }
        }

        /// <summary>
        /// This is async void, so failures are caught here and shown through EFMessenger, and the
        /// finally block clears IsBusy on every path, including the early return. The steps run in
        /// order: tabs are set, the zone geodatabase is checked, the map tool becomes Tracing,
        /// options are filled, zone data is loaded, the graphics layer is fetched and shown, and
        /// stop point permission is read from config.
        /// </summary>
        public override async void SetTool()
        {
            try
            { 
                SetTraceTabs(); 
                // When the file is missing, the method stops before MapToolChanged is raised, so
                // the map tool stays as it was and only the disabled commands and the toast from
                // DoesZoneGDBExist remain.
                if (!(DoesZoneGDBExist()))
                    return;


                EFEventManager.MapToolChanged(this, MapToolType.Tracing);

                // Options are built only while both the electric and gas option lists are null.
                // Once either exists, later activations keep the current lists.
                if (ElectricTraceOptions == null && GasTraceOptions == null)
                    PopulateTraceOptionLists();

                // Zone data is awaited here whenever m_ZoneDataLoaded is false, before the
                // graphics layer is looked up.
                if (!m_ZoneDataLoaded)
                    await LoadZoneData();

                // The tool graphics layer is looked up by the name "TracingToolGraphics" on each
                // activation and made visible again. Until this line has run,
                // m_TracingToolGraphicsLayer can be null, which ResetTool and the tap handler rely
                // on.
                m_TracingToolGraphicsLayer = EFUtils.GetToolGraphicsLayer("TracingToolGraphics");
                m_TracingToolGraphicsLayer.IsVisible = true;
                // Raises the change notice so bindings re-read AllowResultExport now that the
                // graphics layer is in place.
                OnPropertyChanged("AllowResultExport");

                if (ConfigManager.TracingToolSettings != null)
                {
                    AllowStopPoints = ConfigManager.TracingToolSettings.AllowStopPoints;
                }
             }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Returns the tool to an empty state. All four map tap handlers are detached, selections
        /// and zone collections are cleared, and the squeeze and open valve indexes go back to 0.
        /// The three flags decide whether the asset list, the graphics plus stop points, and the
        /// zone feature layers are cleared as well. It ends by disabling the trace commands and
        /// switching the map to Pan.
        /// </summary>
        private void ResetTool(bool clearAssetList, bool clearGraphicsLayer, bool clearFeatureLayers)
        {
            ApplicationManager.MainMapView.GeoViewTapped -= AddTracePoint_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= AddSqueezeOpenValvePoint_OnMapViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= ClearSqueezesOpenValves_OnMapViewTapped;
            SelectedAssetDescription = string.Empty;
            AssetList = new List<Tuple<String, String>>();
            m_TraceExtent = null;
            // The selected asset becomes null rather than a new empty object, so code that reads
            // it after a reset must handle null.
            m_SelectedAsset = null;
            ClearZoneSubtypeItems(true);
            m_GeoElements.Clear();

            ClearIdentifyItems();
            ClearAssetItems();
            CurrentBindableSqueezeItems.Clear();
            CurrentBindableOpenValveItems.Clear();

            m_squeezeIndex = 0;
            m_openValveIndex = 0;
            m_SqueezePointList.Clear();
            m_OpenValvePointList.Clear();
            m_zones.Clear();
            m_gasZones.Clear();
            m_zonesGeom.Clear();
            m_SqueezeList.Clear();
            m_OpenValveList.Clear();


            if (clearAssetList)
                m_AssetList.Clear();
            // The graphics layer is null until SetTool has fetched it, so graphics and stop points
            // are cleared only when both the flag is set and the layer exists.
            if (clearGraphicsLayer && m_TracingToolGraphicsLayer != null)
            {
                m_TracingToolGraphicsLayer.Graphics.Clear();
                ClearTraceStopPoints();
            }
            
            if (clearFeatureLayers)
                ClearZoneFeatureLayers();
        
            StartTraceCommand.IsEnabled = false;
            ClearTraceCommand.IsEnabled = false;
            ZoomToTraceCommand.IsEnabled = false;
            // Raising MapToolChanged with Pan also runs evMapToolChanged in this class, which
            // detaches the squeeze and open valve tap handlers again.
            m_activeTool = MapToolType.Pan;
            EFEventManager.MapToolChanged(this, m_activeTool);

        }

        /// <summary>
        /// Detaches the trace point, stop point and squeeze-clearing tap handlers, but clears no
        /// graphics or state, so results remain when the tool is activated again. The squeeze and
        /// open valve add handler is detached by evMapToolChanged instead.
        /// </summary>
        public override void UnsetTool()
        {
            ApplicationManager.MainMapView.GeoViewTapped -= AddTracePoint_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
            ApplicationManager.MainMapView.GeoViewTapped -= ClearSqueezesOpenValves_OnMapViewTapped;
        }
        #region FileSystemHandling
        /// <summary>
        /// Expects ConfigManager.TracingToolSettings to be non-null. Any tracing type other than
        /// Electric uses the gas geodatabase; for example, with m_TracingType Gas, GasZoneGdb is
        /// chosen and the gas tab turns active. The file name is joined to the app directory
        /// resolved from DataDirectory, and an empty DataDirectory stops the check with a warning.
        /// </summary>
        private bool DoesZoneGDBExist()
        {
            string zoneGdb = string.Empty;
            if (m_TracingType == TracingType.Electric)
            {
                zoneGdb = ConfigManager.TracingToolSettings.ElectricZoneGdb;
                ElectricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                GasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
            }
            else
            {
                zoneGdb = ConfigManager.TracingToolSettings.GasZoneGdb;
                ElectricTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                GasTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
            }

            if (String.IsNullOrEmpty(ConfigManager.TracingToolSettings.DataDirectory))
            {
                EFMessenger.warningMsg($"DataDirectory not set in application config for TracingToolSettings");
                return false;
            }

            zoneGdb = System.IO.Path.Combine(EFUtils.GetAppDirectory(ConfigManager.TracingToolSettings.DataDirectory), zoneGdb);
            // A missing file disables adding trace points, the tab control and every trace,
            // squeeze, open valve and flash command, then shows a toast and returns false. Success
            // re-enables only adding trace points and the tab control; the other commands keep
            // whatever state they had.
            if (!File.Exists(zoneGdb))
            {
                AddTracePointCommand.IsEnabled = false;
                StartTraceCommand.IsEnabled = false;
                ZoomToTraceCommand.IsEnabled = false;
                ClearTraceCommand.IsEnabled = false;
                TabControlEnabled = false;
                AddSqueezePointCommand.IsEnabled = false;
                RemoveSqueezePointCommand.IsEnabled = false;
                RemoveAllSqueezePointsCommand.IsEnabled = false;
                ZoomToSqueezesCommand.IsEnabled = false;
                HighlightSqueezeCommand.IsEnabled = false;
                AddOpenValvePointCommand.IsEnabled = false;
                RemoveOpenValvePointCommand.IsEnabled = false;
                RemoveAllOpenValvePointsCommand.IsEnabled = false;
                ZoomToOpenValvesCommand.IsEnabled = false;
                HighlightOpenValvesCommand.IsEnabled = false;
                FlashAllAssetCommand.IsEnabled = false;
                EFMessenger.toastMsg("Zone geodatabase file not found...");
                return false;
            }
            AddTracePointCommand.IsEnabled = true;
            TabControlEnabled = true;
            return true;
        }
        #endregion
        #region Squeezes and Open Valves
        /// <summary>
        /// Identifies at most one graphic in the tracing graphics layer within a 10 pixel tolerance
        /// of the tap, returning graphics and not only popups. Graphics without a "LayerType"
        /// attribute are ignored.
        /// </summary>
        private async void ClearSqueezesOpenValves_OnMapViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                // identify the map tapped point
                var result = await ApplicationManager.MainMapView.IdentifyGraphicsOverlayAsync(m_TracingToolGraphicsLayer, e.Position, 10, false, 1);
                if (result.Graphics.Count > 0)
                {
                    var t =result.Graphics[0];
                    if (t != null)
                    {
                        if (!t.Attributes.ContainsKey("LayerType"))
                        {
                            return;
                        }
                        else
                        {
                            String LayerType = t.Attributes["LayerType"].ToString();
                            // A graphic that has "LayerType" but no "LayerName" throws
                            // KeyNotFoundException here, which the catch below reports.
                            RemoveSqueezeOpenValves(LayerType, t.Attributes["LayerName"].ToString());
                            if (LayerType == "OpenValve")
                            {
                                var geom = t.Geometry;
                                // The open valve point is rebuilt from the geometry's extent at
                                // XMax and YMax. For a point geometry the extent collapses to that
                                // point, so it can be matched against the saved zone points with
                                // GeometryEngine.Equals.
                                MapPoint openValveMapPoint = new MapPoint(geom.Extent.XMax, geom.Extent.YMax, geom.SpatialReference);
                                List<int> zoneKeysToRemove = new List<int>();

                                foreach (var zone in m_gasZones)
                                {
                                    zone.Value.mapPoints = zone.Value.mapPoints.Where(mp => !Esri.ArcGISRuntime.Geometry.GeometryEngine.Equals(openValveMapPoint, mp)).ToList();
                                    // For example, a zone holding points A and B keeps B after
                                    // valve A is tapped, while a zone holding only A becomes empty
                                    // and is marked for removal.
                                    if (zone.Value.mapPoints.Count() == 0)
                                        zoneKeysToRemove.Add(zone.Key);
                                }

                                // Keys are collected first and removed after the loop, because
                                // removing entries from a Dictionary while enumerating it throws
                                // InvalidOperationException.
                                foreach(var key in zoneKeysToRemove)
                                {
                                    m_gasZones.Remove(key);
                                }
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As an async void handler, nothing can propagate to the caller. Failures clear
                // IsBusy and are shown and logged here.
                IsBusy = false;
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        #endregion Squeezes and Open Valves

        #region Identify
        /// <summary>
        /// The command parameter must be a ZoneSubtype, and its UseInTrace flag is flipped on each
        /// call. A parameter of another type throws InvalidCastException and a null one throws
        /// NullReferenceException; both are caught and reported.
        /// </summary>
        private void UseInTraceChecked(object parameter)
        {
            try
            {
                var featureItem = (ZoneSubtype)parameter;
                featureItem.UseInTrace = !featureItem.UseInTrace;
            }
            catch(Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        #endregion Identify
        #endregion
    }
}
