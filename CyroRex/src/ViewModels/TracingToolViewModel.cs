/*
 * Holds the bindable state of a tracing tool for electric and gas networks: tab visibility and
 * colours, trace options, result collections and the items selected in them. Several selection
 * setters act on the map as well as storing a value, by flashing, zooming to or removing markers
 * for the chosen feature. The main tab index picks the tracing type and its zone cache, then
 * resets the tool and clears the trace. The gas sub-tab index picks the active map tool, and that
 * tool together with m_ClearMarkers decides whether choosing a squeeze or open valve item removes
 * its markers.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using CyroRex.Components;
using CyroRex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Newtonsoft.Json;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Symbology;
using static CyroRex.Components.EFEnums;
using System.IO.Compression;
using CyroRex.Interfaces;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        private INLogLogger Logger;

        private bool m_MissingLayerDisplayed = false;

        /// <summary>
        /// Written by SelectedTabIndex_Gas and read by name in the squeeze and open valve selection
        /// setters. Its value at the moment of selection decides whether a selection removes
        /// markers, because those setters compare m_activeTool.ToString() against fixed strings.
        /// </summary>
        private MapToolType m_activeTool;
        private Envelope m_TraceExtent;
        private GraphicsOverlay m_TracingToolGraphicsLayer;
        private GraphicsOverlay m_TempTracingToolGraphicsLayer;

        /// <summary>
        /// Set from SelectedTabIndex together with zoneGDBCache, so the two stay paired. Electric
        /// is the fallback for any index other than 0 or 1.
        /// </summary>
        private TracingType m_TracingType;
        private int m_traceTypeIndex;

        private bool m_ZoneDataLoaded;

        /// <summary>
        /// The electric option keys end in -ELECTRIC and the gas keys declared further down end in
        /// -GAS. The same kind of trace, such as downstream features, therefore gets a distinct key
        /// for each network.
        /// </summary>
        private const string m_ElectricDownstreamFeaturesName = "DOWNSTREAM_FEATURES-ELECTRIC";
        private const string m_ElectricDownstreamProtectiveDevicesName = "DOWNSTREAM_PROTECTIVE_DEVICES-ELECTRIC";
        private const string m_ElectricDownstreamAffectedCustomersName = "DOWNSTREAM_AFFECTED_CUSTOMERS-ELECTRIC";
        private const string m_ElectricUpstreamProtectiveDevicesName = "UPSTREAM_PROTECTIVE_DEVICES-ELECTRIC";
        /// <summary>
        /// The first-upstream device has its own key, separate from the full upstream protective
        /// device list, so the two are separate options.
        /// </summary>
        private const string m_ElectricFirstUpstreamProtectiveDeviceName = "FIRST_UPSTREAM_PROTECTIVE_DEVICE-ELECTRIC";

        private MapPoint m_LastMapPoint;
        private bool m_LastIdentifiedFeaturesHadEFZoneDevice;

        #region Custom Properties
        /// <summary>
        /// Like most properties here, the setter raises a change event only when the value differs.
        /// Assigning the same value again leaves bound views untouched.
        /// </summary>
        public bool ElectricTraceAssetsVisible
        {
            get
            {
                return _electricTraceAssetsVisible;
            }
            set
            {
                if (_electricTraceAssetsVisible != value)
                {
                    _electricTraceAssetsVisible = value;
                    OnPropertyChanged("ElectricTraceAssetsVisible");
                }
            }
        }
        private bool _electricTraceAssetsVisible;

        public bool GasTraceAssetsVisible
        {
            get
            {
                return _gasTraceAssetsVisible;
            }
            set
            {
                if (_gasTraceAssetsVisible != value)
                {
                    _gasTraceAssetsVisible = value;
                    OnPropertyChanged("GasTraceAssetsVisible");
                }
            }
        }
        private bool _gasTraceAssetsVisible;


        /// <summary>
        /// The comparison is by reference. Assigning a new collection instance notifies, but adding
        /// to or removing from the current collection relies on ObservableCollection's own change
        /// events.
        /// </summary>
        public ObservableCollection<object> FeatureAttributes
        {
            get { return _featureAttributes; }
            set
            {
                if (_featureAttributes != value)
                {
                    _featureAttributes = value;
                    OnPropertyChanged("FeatureAttributes");
                }
            }
        }

        /// <summary>
        /// The early return on reference equality works the same way as the if-blocks elsewhere:
        /// only a different collection instance raises the PropertyChanged event.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> IdentifyItems
        {
            get { return _identifyItems; }
            set
            {
                if (_identifyItems == value)
                    return;
                _identifyItems = value;
                OnPropertyChanged("IdentifyItems");
            }
        }

        /// <summary>
        /// The squeeze and open valve result lists follow the same rule. Their matching selection
        /// setters below are where markers get removed.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> SqueezeItems
        {
            get { return _squeezeItems; }
            set
            {
                if (_squeezeItems == value)
                    return;
                _squeezeItems = value;
                OnPropertyChanged("SqueezeItems");
            }
        }

        public ObservableCollection<EFHierarchicalResultItem> OpenValveItems
        {
            get { return _openValveItems; }
            set
            {
                if (_openValveItems == value)
                    return;
                _openValveItems = value;
                OnPropertyChanged("OpenValveItems");
            }
        }

        /// <summary>
        /// Selecting an identify item flashes its feature and disables flash-all for 3000 ms, then
        /// re-enables it. The side effects run on every assignment, even when the value is
        /// unchanged, so re-selecting the same item flashes it again.
        /// </summary>
        public EFHierarchicalResultItem SelectedIdentifyItem
        {
            get => _selectedIdentifyItem;
            set
            {
                if (_selectedIdentifyItem != value)
                {
                    _selectedIdentifyItem = value;
                    OnPropertyChanged("SelectedIdentifyItem");
                }
                // The null check reads through the getter, which returns the field that was just
                // assigned. It sees the new value even when the assignment above was skipped
                // because the value was unchanged.
                if (SelectedIdentifyItem != null)
                {
                    // A feature with no attributes is skipped silently. Flash-all keeps whatever
                    // enabled state it had.
                    if (SelectedIdentifyItem.Feature != null && SelectedIdentifyItem.Feature.Attributes.Count > 0)
                    {
                        Graphic feature = SelectedIdentifyItem.Feature;
                        // The description is built as layer name, a spaced dash and the item
                        // label. For example, layer "Poles" with label "12" gives "Poles - 12".
                        SelectedFeatureDescription = SelectedIdentifyItem.LayerName + " - " + SelectedIdentifyItem.ItemLabel;
                        // A failed flash only shows a toast. The re-enable timer below still runs,
                        // so flash-all comes back either way.
                        try
                        {
                            // Flash-all is switched off before the flash starts, so it stays
                            // unavailable while this single feature is highlighted. The timer
                            // below turns it back on.
                            FlashAllAssetCommand.IsEnabled = false;
                            EFUtils.FlashGraphic(SelectedIdentifyItem.Feature);
                        }
                        catch(Exception ex)
                        {
                            EFMessenger.toastMsg("Could not highlight device. Please try again...");
                        }
                        // Returning false from the timer callback makes it fire only once. Each
                        // selection starts its own timer, so a quick second selection can be
                        // re-enabled early by the first timer.
                        Device.StartTimer(TimeSpan.FromMilliseconds(3000), () => {
                            
                            // Device.StartTimer runs its callback on the UI thread, so the command
                            // can be changed here without marshalling.
                            FlashAllAssetCommand.IsEnabled = true;
                            return false;
                        });
                    }
                }
                else
                {
                    // Clearing the selection turns flash-all off with no timer. It stays off until
                    // another setter enables it, for example a new identify or asset selection.
                    FlashAllAssetCommand.IsEnabled = false;
                }
            }
        }
        private EFHierarchicalResultItem _selectedIdentifyItem;

        public EFHierarchicalResultItem SelectedSqueezeItem
        {
            get => _selectedSqueezeItem;
            set
            {
                if (_selectedSqueezeItem != value)
                {
                    _selectedSqueezeItem = value;
                    // The change event fires before the marker removal below, so bindings already
                    // see the new selection when the removal runs.
                    OnPropertyChanged("SelectedSqueezeItem");
                }
                // Markers are removed only when the active tool's name is exactly "Squeeze" and
                // m_ClearMarkers is set. Renaming the MapToolType member would silently stop this
                // branch from running.
                if (SelectedSqueezeItem != null && m_activeTool.ToString() == "Squeeze" && m_ClearMarkers == true)
                {
                    // LayerName must be non-null here, or ToString throws inside the setter.
                    RemoveSqueezeOpenValves(m_activeTool.ToString(), SelectedSqueezeItem.LayerName.ToString());
                }
            }
        }
        private EFHierarchicalResultItem _selectedSqueezeItem;

        public EFHierarchicalResultItem SelectedOpenValveItem
        {
            get => _selectedOpenValveItem;
            set
            {
                if (_selectedOpenValveItem != value)
                {
                    _selectedOpenValveItem = value;
                    OnPropertyChanged("SelectedOpenValveItem");
                }
                // Same rule as for squeezes, but the tool name must be exactly "OpenValve".
                if (SelectedOpenValveItem != null && m_activeTool.ToString()=="OpenValve" && m_ClearMarkers == true)
                {                    
                    // The tool name and the item's layer name are passed as strings. The removal
                    // therefore receives "OpenValve" as its tool name, just as the squeeze branch
                    // receives "Squeeze".
                    RemoveSqueezeOpenValves(m_activeTool.ToString(), SelectedOpenValveItem.LayerName.ToString());
                }
            }
        }
        private EFHierarchicalResultItem _selectedOpenValveItem;

        /// <summary>
        /// The CurrentBindable lists are separate instances from IdentifyItems, SqueezeItems and
        /// OpenValveItems. Assigning one of them does not touch the other, and each notifies only
        /// when a different instance is set.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> CurrentBindableIdentifyItems
        {
            get { return _currentBindableIdentifyItems; }
            set
            {
                if (_currentBindableIdentifyItems == value)
                    return;
                _currentBindableIdentifyItems = value;
                OnPropertyChanged("CurrentBindableIdentifyItems");
            }
        }

        public ObservableCollection<EFHierarchicalResultItem> CurrentBindableSqueezeItems
        {
            get { return _currentBindableSqueezeItems; }
            set
            {
                if (_currentBindableSqueezeItems == value)
                    return;
                _currentBindableSqueezeItems = value;
                OnPropertyChanged("CurrentBindableSqueezeItems");
            }
        }

        public ObservableCollection<EFHierarchicalResultItem> CurrentBindableOpenValveItems
        {
            get { return _currentBindableOpenValveItems; }
            set
            {
                if (_currentBindableOpenValveItems == value)
                    return;
                _currentBindableOpenValveItems = value;
                OnPropertyChanged("CurrentBindableOpenValveItems");
            }
        }

        /// <summary>
        /// Same reference rule as the other result lists. Unlike CurrentBindableAssetItems,
        /// assigning here does not recalculate the export state.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> AssetItems { 
            get { return _assetItems; }
            set {
                if (_assetItems == value) return;
                _assetItems = value;
                OnPropertyChanged("AssetItems");
            }
        }

        /// <summary>
        /// Selecting an asset zooms to it, flashes it and enables flash-all. Like the identify
        /// setter, the side effects run even when the value is unchanged.
        /// </summary>
        public EFHierarchicalResultItem SelectedAssetItem
        {
            get => _selectedAssetItem;
            set
            {
                if (_selectedAssetItem != value)
                {
                    _selectedAssetItem = value;
                    OnPropertyChanged("SelectedAssetItem");
                }
                // As in the identify setter, the getter returns the field just written. The map
                // actions below therefore run on every non-null assignment, repeated ones
                // included.
                if (SelectedAssetItem != null)
                {
                    // A feature with no attributes is skipped without zooming or flashing.
                    // Flash-all then keeps its previous state.
                    if (SelectedAssetItem.Feature != null && SelectedAssetItem.Feature.Attributes.Count > 0)
                    {
                        Graphic feature = SelectedAssetItem.Feature;
                        // Written into SelectedFeatureDescription, the same property the identify
                        // setter uses. Whichever selection happened last decides the text.
                        SelectedFeatureDescription = SelectedAssetItem.LayerName + " - " + SelectedAssetItem.ItemLabel;
                        if (SelectedAssetItem.Feature.Geometry != null)
                        {
                            // Polylines zoom to their extent, first expanded by the tracing
                            // ZoomFactor and then by the general buffer percent. Points only
                            // recenter without changing scale. Other geometry types, and null
                            // geometry, are flashed but not moved to.
                            if (SelectedAssetItem.Feature.Geometry.GeometryType == GeometryType.Polyline)
                            {
                                EnvelopeBuilder eb = new EnvelopeBuilder(SelectedAssetItem.Feature.Geometry.Extent);
                                // EnvelopeBuilder.Expand scales the extent about its centre by the
                                // given factor. With a factor of 2, a 100 by 50 extent becomes 200
                                // by 100 around the same point.
                                eb.Expand(ConfigManager.TracingToolSettings.ZoomFactor);
                                Envelope ext1 = eb.ToGeometry();
                                EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, ext1);
                            }
                            else if (SelectedAssetItem.Feature.Geometry.GeometryType == GeometryType.Point)
                            {
                                // The recenter is not awaited, so the flash below starts while the
                                // view may still be moving.
                                ApplicationManager.MainMapView.SetViewpointCenterAsync(SelectedAssetItem.Feature.Geometry as MapPoint);
                            }
                        }

                        EFUtils.FlashGraphic(SelectedAssetItem.Feature);
                        // Unlike the identify setter, flash-all is enabled here right away with no
                        // timer.
                        FlashAllAssetCommand.IsEnabled = true;
                    }
                }
                else
                {
                    // Clearing the asset selection disables flash-all immediately, matching the
                    // identify setter's null branch.
                    FlashAllAssetCommand.IsEnabled = false;
                }
            }
        }
        private EFHierarchicalResultItem _selectedAssetItem;
        /// <summary>
        /// The export state is recalculated only when a different collection instance is assigned.
        /// Changes inside the same collection do not trigger it.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> CurrentBindableAssetItems
        {
            get { return _currentBindableAssetItems; }
            set
            {
                if (_currentBindableAssetItems == value)
                    return;
                _currentBindableAssetItems = value;
                OnPropertyChanged("CurrentBindableAssetItems");
                // Runs after the change event, so the export state is computed once the new
                // collection is already in place and visible to bindings.
                SetExportEnableDisable();
            }
        }

        /// <summary>
        /// Filled by the identify and asset selection setters as layer name, dash and label. Only
        /// the equality check keeps an unchanged text from re-notifying.
        /// </summary>
        public string SelectedFeatureDescription
        {
            get
            {
                return _selectedFeatureDescription;
            }
            set
            {
                if (_selectedFeatureDescription != value)
                {
                    _selectedFeatureDescription = value;
                    OnPropertyChanged("SelectedFeatureDescription");
                }
            }
        }
        private string _selectedFeatureDescription;

        public string SelectedAssetDescription
        {
            get
            {
                return _selectedAssetDescription;
            }
            set
            {
                if (_selectedAssetDescription != value)
                {
                    _selectedAssetDescription = value;
                    OnPropertyChanged("SelectedAssetDescription");
                }
            }
        }
        private string _selectedAssetDescription;



        /// <summary>
        /// Switching the main tab always resets the tool and clears the trace, even when the same
        /// index is set again. Index 0 selects electric, index 1 selects gas, and any other index
        /// falls back to electric.
        /// </summary>
        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }
            set
            {
                // The equality check only controls the change event. The switch and the reset
                // below run for every assignment.
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    OnPropertyChanged("SelectedTabIndex");
                }

                // zoneGDBCache must point to the cache of the new tracing type before ResetTool
                // runs, so the reset works on the matching network.
                switch (_selectedTabIndex)
                {
                    // Index 0 pairs the electric type with the electric zone cache. Both fields
                    // are set together so that the type and the cache never disagree.
                    case 0:
                        {
                            m_TracingType = TracingType.Electric;
                            zoneGDBCache = electricZoneGDBCache;
                            break;
                        }
                    // Index 1 is the only index that selects gas. For example, a value of 2 falls
                    // through to the default branch and selects electric.
                    case 1:
                        {
                            m_TracingType = TracingType.Gas;
                            zoneGDBCache = gasZoneGDBCache;
                            break;
                        }
                    default:
                        {
                            m_TracingType = TracingType.Electric;
                            zoneGDBCache = electricZoneGDBCache;
                            break;
                        }
                }
                // These calls run after the type switch so the reset uses the newly selected type.
                ResetTool(true, true, true);
                ClearTrace();

            }
        }

        private int _selectedTabIndex;
        
        /// <summary>
        /// The values match the gas sub-tab indexes: Squeezes is 0, and OpenValves, following it,
        /// is 1.
        /// </summary>
        public enum TracingTypeGas { Squeezes = 0, OpenValves };

        private TracingTypeGas m_TracingTypeGas;
        private int m_squeezeIndex;
        private int m_openValveIndex;

        private const string m_GasAllFeaturesName = "ALL_FEATURES-GAS";
        private const string m_GasValvesOnlyName = "VALVES_ONLY-GAS";
        private const string m_GasPointFeaturesOnlyName = "POINT_FEATURES_ONLY-GAS";
        private const string m_GasPipesOnlyName = "PIPES_ONLY-GAS";
        private const string m_GasCustomersOnlyName = "CUSTOMERS_ONLY-GAS";

        private MapPoint m_startPoint;
        /// <summary>
        /// Gates marker removal in the squeeze and open valve selection setters. Its default is
        /// false, so removal stays off until it is set to true.
        /// </summary>
        private bool m_ClearMarkers;

        /// <summary>
        /// The gas sub-tab chooses the map tool: 0 adds squeezes, 1 adds open valves, and any other
        /// index falls back to squeezes. Unlike the main tab, switching here does not reset or
        /// clear anything.
        /// </summary>
        public int SelectedTabIndex_Gas
        {
            get
            {
                return _selectedTabIndex_Gas;
            }
            set
            {
                if (_selectedTabIndex_Gas != value)
                {
                    _selectedTabIndex_Gas = value;
                    OnPropertyChanged("SelectedTabIndex_Gas");
                }

                // The switch runs on every assignment, including repeats of the same index, so
                // m_activeTool is reset to the sub-tab's tool each time.
                switch (_selectedTabIndex_Gas)
                {
                    case 0:
                        {
                            m_TracingTypeGas = TracingTypeGas.Squeezes;
                            // m_activeTool becomes AddSqueeze. Its name, "AddSqueeze", is not the
                            // exact "Squeeze" that the squeeze selection setter compares against,
                            // so choosing this sub-tab alone does not enable marker removal on
                            // selection.
                            m_activeTool = MapToolType.AddSqueeze;
                            break;
                        }
                    case 1:
                        {
                            m_TracingTypeGas = TracingTypeGas.OpenValves;
                            // Likewise, AddOpenValve's name does not equal the "OpenValve" checked
                            // by the open valve selection setter.
                            m_activeTool = MapToolType.AddOpenValve;
                            break;
                        }
                    default:
                        {
                            m_TracingTypeGas = TracingTypeGas.Squeezes;
                            m_activeTool = MapToolType.AddSqueeze;
                            break;
                        }
                }
            }
        }

        private int _selectedTabIndex_Gas;

        /// <summary>
        /// Each section has a Tab flag and a Trace flag. These are independent properties with
        /// their own change events, and setting one does not change the other.
        /// </summary>
        public bool ElectricTabVisible
        {
            get
            {
                return _electricTabVisible;
            }
            set
            {
                if (_electricTabVisible != value)
                {
                    _electricTabVisible = value;
                    OnPropertyChanged("ElectricTabVisible");
                }
            }
        }
        private bool _electricTabVisible;

        public bool ElectricTraceVisible
        {
            get
            {
                return _electricTraceVisible;
            }
            set
            {
                if (_electricTraceVisible != value)
                {
                    _electricTraceVisible = value;
                    OnPropertyChanged("ElectricTraceVisible");
                }
            }
        }
        private bool _electricTraceVisible;

        public bool GasTabVisible
        {
            get
            {
                return _gasTabVisible;
            }
            set
            {
                if (_gasTabVisible != value)
                {
                    _gasTabVisible = value;
                    OnPropertyChanged("GasTabVisible");
                }
            }
        }
        private bool _gasTabVisible;

        public bool GasTraceVisible
        {
            get
            {
                return _gasTraceVisible;
            }
            set
            {
                if (_gasTraceVisible != value)
                {
                    _gasTraceVisible = value;
                    OnPropertyChanged("GasTraceVisible");
                }
            }
        }
        private bool _gasTraceVisible;

        /// <summary>
        /// The options and stop points sections follow the same Tab and Trace pairing as the
        /// electric and gas sections.
        /// </summary>
        public bool OptionsTabVisible
        {
            get
            {
                return _optionsTabVisible;
            }
            set
            {
                if (_optionsTabVisible != value)
                {
                    _optionsTabVisible = value;
                    OnPropertyChanged("OptionsTabVisible");
                }
            }
        }
        private bool _optionsTabVisible;

        public bool OptionsTraceVisible
        {
            get
            {
                return _optionsTraceVisible;
            }
            set
            {
                if (_optionsTraceVisible != value)
                {
                    _optionsTraceVisible = value;
                    OnPropertyChanged("OptionsTraceVisible");
                }
            }
        }
        private bool _optionsTraceVisible;

        public bool StopPointsTabVisible
        {
            get
            {
                return _stopPointsTabVisible;
            }
            set
            {
                if (_stopPointsTabVisible != value)
                {
                    _stopPointsTabVisible = value;
                    OnPropertyChanged("StopPointsTabVisible");
                }
            }
        }
        private bool _stopPointsTabVisible;

        public bool StopPointsTraceVisible
        {
            get
            {
                return _stopPointsTraceVisible;
            }
            set
            {
                if (_stopPointsTraceVisible != value)
                {
                    _stopPointsTraceVisible = value;
                    OnPropertyChanged("StopPointsTraceVisible");
                }
            }
        }
        private bool _stopPointsTraceVisible;

        public bool SqueezesVisible
        {
            get
            {
                return _squeezesVisible;
            }
            set
            {
                if (_squeezesVisible != value)
                {
                    _squeezesVisible = value;
                    OnPropertyChanged("SqueezesVisible");
                }
            }
        }

        public bool OpenValvesVisible
        {
            get
            {
                return _openValvesVisible;
            }
            set
            {
                if (_openValvesVisible != value)
                {
                    _openValvesVisible = value;
                    OnPropertyChanged("OpenValvesVisible");
                }
            }
        }
        private bool _openValvesVisible;



        /// <summary>
        /// The option list and the current option are separate properties. Replacing the list
        /// neither clears nor checks CurrentElectricTraceOption, so the current option can refer to
        /// an item that is not in the new list.
        /// </summary>
        public ObservableCollection<TraceOption> ElectricTraceOptions
        {
            get { return _electricTraceOptions; }
            set
            {
                if (_electricTraceOptions != value)
                {
                    _electricTraceOptions = value;
                    OnPropertyChanged("ElectricTraceOptions");
                }
            }
        }
        private ObservableCollection<TraceOption> _electricTraceOptions;

        /// <summary>
        /// Compared by reference, so selecting a different TraceOption instance with the same
        /// contents still notifies.
        /// </summary>
        public TraceOption CurrentElectricTraceOption
        {
            get
            {
                return _currentElectricTraceOption;
            }
            set
            {
                if (_currentElectricTraceOption != value)
                {
                    _currentElectricTraceOption = value;
                    OnPropertyChanged("CurrentElectricTraceOption");
                }
            }
        }
        private TraceOption _currentElectricTraceOption;

        /// <summary>
        /// The gas options follow the same rules as the electric ones: the list and the current
        /// option are set independently.
        /// </summary>
        public ObservableCollection<TraceOption> GasTraceOptions
        {
            get { return _gasTraceOptions; }
            set
            {
                if (_gasTraceOptions != value)
                {
                    _gasTraceOptions = value;
                    OnPropertyChanged("GasTraceOptions");
                }
            }
        }
        private ObservableCollection<TraceOption> _gasTraceOptions;

        public TraceOption CurrentGasTraceOption
        {
            get
            {
                return _currentGasTraceOption;
            }
            set
            {
                if (_currentGasTraceOption != value)
                {
                    _currentGasTraceOption = value;
                    OnPropertyChanged("CurrentGasTraceOption");
                }
            }
        }
        private TraceOption _currentGasTraceOption;



        /// <summary>
        /// Notifies only on change, like the visibility flags. It does not itself switch any tab.
        /// </summary>
        public bool TabControlEnabled
        {
            get
            {
                return _tabControlEnabled;
            }
            set
            {
                if (_tabControlEnabled != value)
                {
                    _tabControlEnabled = value;
                    OnPropertyChanged("TabControlEnabled");
                }
            }
        }
        private bool _tabControlEnabled;

        #endregion

        #region private members

        private int _assetItemsCount;
        /// <summary>
        /// A general list is kept alongside separate lists for electric and gas. Assigning one of
        /// these fields does not update the others.
        /// </summary>
        private List<string> CachedParticipatingLayerNames;
        private List<string> CachedParticipatingLayerNames_Electric;
        private List<string> CachedParticipatingLayerNames_Gas;
        private ObservableCollection<ZoneSubtype> _ZoneSubtypeItems;
        private ObservableCollection<TraceStopPoint> _addedStopPointList;
        private bool _allowStopPoints;
        #endregion
        #region public members
        /// <summary>
        /// All Asset Items
        /// </summary>
        public List<Tuple<string, string>> AssetList
        {
            get { return _assetList; }
            set
            {
                if (_assetList == value)
                    return;
                _assetList = value;
                OnPropertyChanged("AssetList");
            }
        }

        /// <summary>
        /// Holds a plain number. Nothing in this setter recomputes it from the asset collections,
        /// so it changes only when a value is assigned.
        /// </summary>
        public int AssetItemsCount
        {
            get
            {
                return _assetItemsCount;
            }
            set
            {
                if (_assetItemsCount != value)
                {
                    _assetItemsCount = value;
                    OnPropertyChanged("AssetItemsCount");
                }
            }
        }
        /// <summary>
        /// Sums ItemTotalCount over the top-level items only. For example, two groups with counts 3
        /// and 4 give 7, and an empty collection gives 0. A null collection throws.
        /// </summary>
        private int GetTotalItemCount(ObservableCollection<EFHierarchicalResultItem> items)
        {
            int itemCount = 0;
            foreach (EFHierarchicalResultItem item in items)
            {
                // Only ItemTotalCount of each top-level item is added. Children are never visited,
                // so each group's own total must already include them.
                itemCount = itemCount + item.ItemTotalCount;
            }
            return itemCount;
        }

        /// <summary>
        /// Export is off whenever the tracing settings are not loaded.
        /// </summary>
        public bool AllowResultExport
        {
            get
            {
                // Starts as false, so a missing settings object gives false rather than throwing.
                bool _value = false;
                if (ConfigManager.TracingToolSettings != null)
                {
                    _value = ConfigManager.TracingToolSettings.AllowResultExport;
                }
                return _value;
            }
        }

        public bool ResultExportEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// There is no equality check, so every assignment raises the change event and redraws or
        /// removes the results on the map.
        /// </summary>
        public bool DisplayTraceResultsInMap
        {
            get
            {
                return _DisplayTraceResultsInMap;
            }
            set
            {
                _DisplayTraceResultsInMap = value;
                OnPropertyChanged("DisplayTraceResultsInMap");
                // Called after the change event, so it reads the value just stored in
                // _DisplayTraceResultsInMap. Setting true twice redraws twice.
                ShowOrRemoveTraceResultsInMap();
            }
        }

        /// <summary>
        /// The tab colour setters only raise a change event when the colour actually differs.
        /// </summary>
        public Xamarin.Forms.Color ElectricTabColor
        {
            get
            {
                return _electricTabColor;
            }
            set
            {
                if (_electricTabColor != value)
                {
                    _electricTabColor = value;
                    OnPropertyChanged("ElectricTabColor");
                }
            }
        }

        public Xamarin.Forms.Color GasTabColor
        {
            get
            {
                return _gasTabColor;
            }
            set
            {
                if (_gasTabColor != value)
                {
                    _gasTabColor = value;
                    OnPropertyChanged("GasTabColor");
                }
            }
        }

        public Xamarin.Forms.Color OptionsTabColor
        {
            get
            {
                return _optionsTabColor;
            }
            set
            {
                if (_optionsTabColor != value)
                {
                    _optionsTabColor = value;
                    OnPropertyChanged("OptionsTabColor");
                }
            }
        }

        public Xamarin.Forms.Color StopPointsTabColor
        {
            get
            {
                return _stopPointsTabColor;
            }
            set
            {
                if (_stopPointsTabColor != value)
                {
                    _stopPointsTabColor = value;
                    OnPropertyChanged("StopPointsTabColor");
                }
            }
        }

        public Xamarin.Forms.Color SqueezesTabColor
        {
            get
            {
                return _squeezesTabColor;
            }
            set
            {
                if (_squeezesTabColor != value)
                {
                    _squeezesTabColor = value;
                    OnPropertyChanged("SqueezesTabColor");
                }
            }
        }

        public Xamarin.Forms.Color OpenValvesTabColor
        {
            get
            {
                return _openValvesTabColor;
            }
            set
            {
                if (_openValvesTabColor != value)
                {
                    _openValvesTabColor = value;
                    OnPropertyChanged("OpenValvesTabColor");
                }
            }
        }


        /// <summary>
        /// There is no equality check here. Each assignment notifies, but ShowZoneSubtypeItems does
        /// not get its own change event.
        /// </summary>
        public ObservableCollection<ZoneSubtype> ZoneSubtypeItems
        {
            get { return _ZoneSubtypeItems; }
            set
            {
                _ZoneSubtypeItems = value;
                OnPropertyChanged("ZoneSubtypeItems");
            }
        }

        /// <summary>
        /// The subtype picker shows only when settings allow subtype selection and there is more
        /// than one subtype, since a single choice needs no picker. If ZoneSubtypeItems is null
        /// while selection is allowed, this getter throws.
        /// </summary>
        public bool ShowZoneSubtypeItems
        {
            get
            {
                bool _value = false;
                // A missing settings object leaves the value false, so the count below is never
                // read and a null ZoneSubtypeItems cannot throw in that case.
                if (ConfigManager.TracingToolSettings != null)
                {
                    _value = ConfigManager.TracingToolSettings.AllowSubtypeSelection;
                }

                if (_value == true)
                {
                    // For example, two subtypes give true, while one subtype or an empty
                    // collection gives false.
                    _value = ZoneSubtypeItems.Count > 1 ? true : false;
                }
                return _value;
            }

        }





        /// <summary>
        /// There is no equality check, so every assignment notifies, even when the same list is set
        /// again.
        /// </summary>
        public ObservableCollection<TraceStopPoint> AddedStopPointList
        {
            get
            {
                return _addedStopPointList;
            }
            set
            {
                // Replacing the list does not copy its items; the property holds the assigned
                // instance itself.
                _addedStopPointList = value;
                OnPropertyChanged("AddedStopPointList");
            }
        }

        /// <summary>
        /// Notifies only when the value changes.
        /// </summary>
        public bool AllowStopPoints
        {
            get
            {
                return _allowStopPoints;
            }
            set
            {
                if (_allowStopPoints != value)
                {
                    _allowStopPoints = value;
                    OnPropertyChanged("AllowStopPoints");
                }
            }
        }

        #endregion
        #region private members

        private PathDerivationEngine PathDeriver;

        #endregion

    }
}
