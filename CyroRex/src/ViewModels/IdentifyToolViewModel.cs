/*
 * Runs the map's identify tool, turning a tap or a dragged rectangle into a browsable tree of
 * results. A tap calls the map view's IdentifyLayersAsync, and a rectangle queries every feature
 * layer's table. Each hit is grouped into service, layer and feature items inside IdentifyItems.
 * CurrentBindableIdentifyItem holds the list on screen, and SelectedIdentifyItem the feature being
 * inspected. Choosing a feature fills FeatureAttributes, highlights and zooms to it, and enables
 * the route, hyperlink and flash commands. Tool-change events attach or detach the tap handler, so
 * identify only reacts while this tool is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Utils;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class IdentifyToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Only assigned when the config-loaded event fires, from the tool graphics layer named
        /// "IdentifyToolGraphicsLayer".
        /// </summary>
        private GraphicsOverlay m_GraphicsOverlay;
        private EFHierarchicalResultItem _selectedIdentifyItem;
        private int _totalItemCount;
        private bool _showRemoveHighlight;

        /// <summary>
        /// Replaced with a new empty list at the start of each tap or rectangle identify.
        /// </summary>
        private List<RelationshipItem> m_Relationships = new List<RelationshipItem>();
        /// <summary>
        /// Links found for the current selection by SetHyperlink; the Hyperlink command reads them
        /// by index.
        /// </summary>
        private List<Hyperlink> m_Hyperlinks = new List<Hyperlink>();
        /// <summary>
        /// Holds the highlight fill and line symbols built in SetTool and copied onto the sketch
        /// editor before a rectangle is drawn.
        /// </summary>
        private SketchStyle m_SketchStyle = new SketchStyle();
        /// <summary>
        /// Root of the whole result tree; the Process* methods fill it and ClearResults empties it.
        /// </summary>
        private ObservableCollection<EFHierarchicalResultItem> _identifyItems = new ObservableCollection<EFHierarchicalResultItem>();
        private string _selectedFeatureDescription = string.Empty;
        /// <summary>
        /// The level of the tree the user is looking at, either IdentifyItems itself or some item's
        /// SubItems collection.
        /// </summary>
        private ObservableCollection<EFHierarchicalResultItem> _currentBindableIdentifyItem = new ObservableCollection<EFHierarchicalResultItem>();
        /// <summary>
        /// The field/value rows for the selected feature, built by PopulateFeatureAttributes and
        /// also handed to the details modal.
        /// </summary>
        private ObservableCollection<object> _featureAttributes = new ObservableCollection<object>();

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
        /// Selecting an item refreshes the description, attributes, highlight, hyperlinks and map
        /// extent; null or attribute-less items only reset the commands.
        /// </summary>
        public EFHierarchicalResultItem SelectedIdentifyItem
        {
            get { return _selectedIdentifyItem; }
            set
            {
                try
                {
                    // Change notification only fires on a real change, but everything below runs
                    // on every assignment, so re-selecting the same feature flashes and zooms
                    // again.
                    if (_selectedIdentifyItem != value)
                    {
                        _selectedIdentifyItem = value;
                        OnPropertyChanged("SelectedIdentifyItem");
                    }

                    // Every feature-specific command is disabled first, so a null selection or a
                    // failure part way through leaves them off.
                    HyperlinkCommand.IsEnabled = false;
                    RouteAssetCommand.IsEnabled = false;
                    SelectedFeatureDescription = string.Empty;
                    FlashAllAssetCommand.IsEnabled = false;

                    // Items that are service or layer groupings have no Feature, so they skip all
                    // feature handling and only clear the description.
                    if (SelectedIdentifyItem != null && SelectedIdentifyItem.Feature != null && SelectedIdentifyItem.Feature.Attributes.Count > 0)
                    {
                        // Items built from map image sublayers have a null FeatureTable, so their
                        // description falls back to the stored LayerName.
                        if (SelectedIdentifyItem.FeatureTable != null)
                        {
                            SelectedFeatureDescription = EFUtils.StripLayersScalePrefix(SelectedIdentifyItem.FeatureTable.LayerInfo.ServiceLayerName) + " - " + SelectedIdentifyItem.ItemLabel;
                        }
                        else
                        {
                            SelectedFeatureDescription = EFUtils.StripLayersScalePrefix(SelectedIdentifyItem.LayerName) + " - " + SelectedIdentifyItem.ItemLabel;
                        }

                        PopulateFeatureAttributes(SelectedIdentifyItem);

                        try
                        {
                            // With stay-highlighted on, the highlight stays until the
                            // remove-highlight command, so that button is shown.
                            if (ConfigManager.IdentifyToolSettings.IsStayHighlighted)
                            {
                                EFUtils.FlashGraphic(SelectedIdentifyItem.Feature, ConfigManager.IdentifyToolSettings.IsStayHighlighted, true);
                                ShowRemoveHighlight = true;
                            }
                            else
                            {
                                EFUtils.FlashGraphic(SelectedIdentifyItem.Feature);
                            }
                        }
                        catch (Exception)
                        {
                            EFMessenger.toastMsg("Could not highlight device. Please try again...");
                        }

                        RouteAssetCommand.IsEnabled = true;
                        // Flash-all is re-enabled 3000 ms later; returning false makes the
                        // Xamarin.Forms timer run once instead of repeating.
                        Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(3000), () =>
                        {
                            FlashAllAssetCommand.IsEnabled = true;
                            return false;
                        });
                        SetHyperlink();
                        // Zooms to the feature's extent, padded by the configured buffer percent.
                        EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, SelectedIdentifyItem.Feature.Geometry.Extent);
                    }
                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error selecting identified item.", false);
                }
            }
        }

        public string SelectedFeatureDescription
        {
            get { return _selectedFeatureDescription; }
            set
            {
                if (_selectedFeatureDescription != value)
                {
                    _selectedFeatureDescription = value;
                    OnPropertyChanged("SelectedFeatureDescription");
                }
            }
        }

        /// <summary>
        /// Replacing this collection recomputes TotalItemCount; items added to the same collection
        /// later do not update the count.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> CurrentBindableIdentifyItem
        {
            get { return _currentBindableIdentifyItem; }
            set
            {
                if (_currentBindableIdentifyItem == value)
                    return;
                _currentBindableIdentifyItem = value;
                OnPropertyChanged("CurrentBindableIdentifyItem");
                TotalItemCount = GetTotalItemCount();
            }
        }

        /// <summary>
        /// Adds up ItemTotalCount of each item in the visible list, e.g. items with 3 and 5 give 8;
        /// an empty list gives 0.
        /// </summary>
        private int GetTotalItemCount()
        {
            int total = 0;
            foreach (EFHierarchicalResultItem item in CurrentBindableIdentifyItem)
            {
                total += item.ItemTotalCount;
            }
            return total;
        }

        public int TotalItemCount
        {
            get { return _totalItemCount; }
            set
            {
                if (_totalItemCount == value)
                    return;
                _totalItemCount = value;
                OnPropertyChanged("TotalItemCount");
            }
        }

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
        /// The identify tool never offers a cancel action, so this is fixed at false.
        /// </summary>
        public bool ShowCancel
        {
            get { return false; }
        }

        public bool ShowRemoveHighlight
        {
            get { return _showRemoveHighlight; }
            set
            {
                if (_showRemoveHighlight != value)
                {
                    _showRemoveHighlight = value;
                    OnPropertyChanged("ShowRemoveHighlight");
                }
            }
        }

        /// <summary>
        /// Registers this instance in ApplicationManager.IdentifyTool so other tools can reach it.
        /// </summary>
        public IdentifyToolViewModel() : base("")
        {
            ApplicationManager.IdentifyTool = this;
            // Commands must exist before anything assigns SelectedIdentifyItem, because its setter
            // sets their IsEnabled flags.
            WireCommands();
            IsBusy = false;
            BusyContent = "Loading Identify results ...";
            ShowRemoveHighlight = false;
        }

        public RelayCommand RouteAssetCommand { get; private set; }
        public RelayCommand ShowChildrenCommand { get; private set; }
        public RelayCommand BackToParentCommand { get; private set; }
        public RelayCommand ItemTappedCommand { get; private set; }
        public RelayCommand IdentifyClearCommand { get; private set; }
        public RelayCommand IdentifyRemoveHighlightCommand { get; private set; }
        public RelayCommand HyperlinkCommand { get; private set; }
        public RelayCommand OpenIdentifyDetailsModalCommand { get; set; }
        public RelayCommand FlashAllAssetCommand { get; private set; }
        public RelayCommand IdentifyByPolygonCommand { get; private set; }

        /// <summary>
        /// Route, hyperlink and flash-all start disabled; only a selected feature enables them.
        /// </summary>
        private void WireCommands()
        {
            RouteAssetCommand = new RelayCommand(RouteToAsset) { IsEnabled = false };
            ShowChildrenCommand = new RelayCommand(ShowChildren) { IsEnabled = true };
            BackToParentCommand = new RelayCommand(BackToParent) { IsEnabled = true };
            ItemTappedCommand = new RelayCommand(ItemTapped) { IsEnabled = true };
            IdentifyClearCommand = new RelayCommand(IdentifyClear) { IsEnabled = true };
            IdentifyRemoveHighlightCommand = new RelayCommand(RemoveHighlight) { IsEnabled = true };
            HyperlinkCommand = new RelayCommand(Hyperlink) { IsEnabled = false };
            OpenIdentifyDetailsModalCommand = new RelayCommand(OpenIdentifyDetailsModal) { IsEnabled = true };
            FlashAllAssetCommand = new RelayCommand(FlashAllAssets) { IsEnabled = false };
            IdentifyByPolygonCommand = new RelayCommand(FreehandPolySelect) { IsEnabled = true };
        }

        /// <summary>
        /// Makes sublayers visible for the identify so hidden layers that should be identifiable
        /// return results, and returns the ones it switched on so the caller can hide them again.
        /// </summary>
        private List<Layer> TurnOnIdentifiableLayers()
        {
            List<Layer> lyrsToTurnOff = new List<Layer>();
            // Only visible operational and basemap services are considered; Union drops any
            // service present in both lists.
            foreach (MapService ms in ApplicationManager.AddDataTool.OperationalLayers.Union(ApplicationManager.BasemapsTool.Basemaps).Where(o => o.Visible))
            {
                // A service is only handled when the map view's current MapScale value is larger
                // than the service's dynamic scale value.
                if (ApplicationManager.MainMapView.MapScale > ms.GetDynamicScale())
                {
                    foreach (IdentifiableLayer identifiableLayer in ApplicationManager.IdentifiableLayers.Where(i => i.ParentLayerName == ms.Label))
                    {
                        // The second argument joins the parent name and visibility flag with '|',
                        // e.g. "Electric" and true give "Electric|True".
                        List<Layer> mapLayers = EFUtils.GetMapLayerByNameAndId(identifiableLayer.IdentifiableLayerName,
                            identifiableLayer.ParentLayerName + "|" + identifiableLayer.InitialLayerVisibility.ToString());
                        if (mapLayers != null && mapLayers.Count > 0)
                        {
                            foreach (Layer mapLayer in mapLayers)
                            {
                                // Only layers flagged as initially visible that are hidden now are
                                // switched on and recorded; layers already visible are left alone
                                // so they stay on afterwards.
                                if (identifiableLayer.InitialLayerVisibility && !mapLayer.IsVisible)
                                {
                                    mapLayer.IsVisible = true;
                                    lyrsToTurnOff.Add(mapLayer);
                                }
                            }
                        }
                    }
                }
            }
            return lyrsToTurnOff;
        }

        /// <summary>
        /// Reports an empty result and picks the first list to show, drilling straight down when
        /// the tree has only one branch.
        /// </summary>
        private void ShowIdentifyOutcome()
        {
            int subItemCount = 0;
            foreach (EFHierarchicalResultItem item in IdentifyItems)
            {
                subItemCount += item.SubItems.Count;
            }
            // Counts second-level items across all roots, so roots that exist but hold no children
            // still produce the toast.
            if (subItemCount == 0)
            {
                EFMessenger.toastMsg("No identifiable features at that location ...");
            }

            switch (IdentifyItems.Count)
            {
                case 0:
                    EFMessenger.toastMsg("No identifiable features at that location ...");
                    break;
                // With one root, its children are shown; if that root has exactly one child, that
                // child's children are shown too. For example, one service with one layer opens
                // straight onto the feature list with the first feature selected.
                case 1:
                    ShowChildren(IdentifyItems[0].ItemId);
                    if (IdentifyItems[0].SubItems.Count == 1)
                    {
                        ShowChildren(IdentifyItems[0].SubItems[0].ItemId);
                    }
                    break;
                default:
                    CurrentBindableIdentifyItem = IdentifyItems;
                    break;
            }
        }

        /// <summary>
        /// Handles a map tap while the tool is active: clears the old results, identifies at the
        /// tapped point and files each hit into IdentifyItems.
        /// </summary>
        private async void MainMapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                IsBusy = true;
                BusyContent = "Identifying ...";
                ClearResults();
                m_Relationships = new List<RelationshipItem>();
                // Temporarily visible layers are hidden again right after the identify call
                // returns.
                List<Layer> lyrsToTurnOff = TurnOnIdentifiableLayers();

                // The third argument (popups only) is false so GeoElements are returned; tolerance
                // and the per-layer record limit come from settings.
                IReadOnlyList<IdentifyLayerResult> results = await ApplicationManager.MainMapView.IdentifyLayersAsync(e.Position,
                    ConfigManager.IdentifyToolSettings.Tolerance, false, ConfigManager.IdentifyToolSettings.MaxRecords);

                foreach (Layer layer in lyrsToTurnOff)
                {
                    layer.IsVisible = false;
                }

                if (results.Count > 0)
                {
                    foreach (IdentifyLayerResult result in results)
                    {
                        // Results from tiled layers and tiled sublayers are skipped.
                        if (!IsNotTiledLayer(result))
                            continue;

                        if (result.GeoElements.Count > 0)
                        {
                            Layer resultLayer = (Layer)result.LayerContent;
                            // A non-empty IdentifyLayers list acts as an allow-list of layer
                            // names; when it is empty, every layer is accepted.
                            if (ConfigManager.IdentifyToolSettings.IdentifyLayers.Count > 0)
                            {
                                if (ConfigManager.IdentifyToolSettings.IdentifyLayers.Contains(resultLayer.Name))
                                {
                                    // The group key is the part of the layer Id before the first
                                    // '|', e.g. "Electric|True" gives "Electric".
                                    ProcessIdentifyResult(result, resultLayer.Id.Split('|', StringSplitOptions.None)[0]);
                                }
                            }
                            else
                            {
                                ProcessIdentifyResult(result, resultLayer.Id.Split('|', StringSplitOptions.None)[0]);
                            }
                        }

                        // Sublayer results from map image services are only used when
                        // IdentifyDynamicLayers is on, with the same allow-list applied to
                        // sublayer names.
                        if (ConfigManager.IdentifyToolSettings.IdentifyDynamicLayers && result.SublayerResults.Count > 0)
                        {
                            Layer parentLayer = (Layer)result.LayerContent;
                            foreach (IdentifyLayerResult subResult in result.SublayerResults)
                            {
                                if (subResult.GeoElements.Count > 0)
                                {
                                    if (ConfigManager.IdentifyToolSettings.IdentifyLayers.Count > 0)
                                    {
                                        ArcGISMapImageSublayer sublayer = (ArcGISMapImageSublayer)subResult.LayerContent;
                                        if (ConfigManager.IdentifyToolSettings.IdentifyLayers.Contains(sublayer.Name))
                                        {
                                            // Unlike feature layers, the whole parent layer Id,
                                            // '|' suffix included, is used as the group key here.
                                            ProcessIdentifySubResult(subResult, parentLayer.Id);
                                        }
                                    }
                                    else
                                    {
                                        ProcessIdentifySubResult(subResult, parentLayer.Id);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClearResults();
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error processing GeoViewTapped in Identify tool.", false);
            }
            finally
            {
                IsBusy = false;
                ShowIdentifyOutcome();
            }
        }

        /// <summary>
        /// Compares the runtime type name of the layer content as a string; null content counts as
        /// not tiled.
        /// </summary>
        private bool IsNotTiledLayer(IdentifyLayerResult ilr)
        {
            bool isTiled = false;
            ILayerContent layerContent = ilr.LayerContent;
            if (layerContent != null)
            {
                string typeName = layerContent.GetType().Name;
                isTiled = "ArcGISTiledLayer".Equals(typeName) || "ArcGISTiledSublayer".Equals(typeName);
            }
            return !isTiled;
        }

        /// <summary>
        /// Lets the user drag a rectangle on the map and identifies every feature in it, pausing
        /// tap-identify while the shape is drawn.
        /// </summary>
        private async void FreehandPolySelect(object parameter)
        {
            try
            {
                // The tap handler is detached so taps made while sketching do not start a point
                // identify; the finally block reattaches it.
                ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.IdentifyByPolygon, "");
                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;

                Esri.ArcGISRuntime.Geometry.Geometry geometry = null;
                // If the sketch is cancelled or fails, the exception is swallowed and geometry
                // stays null, so nothing is queried.
                try
                {
                    geometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.Rectangle, false);
                }
                catch
                {
                }

                if (geometry != null)
                {
                    IsBusy = true;
                    BusyContent = "Identifying ...";
                    ClearResults();
                    m_Relationships = new List<RelationshipItem>();
                    List<Layer> lyrsToTurnOff = TurnOnIdentifiableLayers();

                    foreach (FeatureLayer layer in ApplicationManager.GetAllMapFeatureLayers())
                    {
                        // Each feature layer's table is queried with the sketched rectangle as the
                        // spatial filter; tables are queried one after another.
                        FeatureQueryResult queryResult = await layer.FeatureTable.QueryFeaturesAsync(new QueryParameters { Geometry = geometry });
                        // FeatureQueryResult is enumerable, so Count() walks the features to test
                        // for any hits.
                        if (queryResult.Count() > 0)
                        {
                            if (ConfigManager.IdentifyToolSettings.IdentifyLayers.Count > 0)
                            {
                                if (ConfigManager.IdentifyToolSettings.IdentifyLayers.Contains(layer.Name))
                                {
                                    // Uses the same '|' split as the tap path, and also passes the
                                    // layer's own name for grouping.
                                    ProcessIdentifyResultPolygon(queryResult, layer.Id.Split('|', StringSplitOptions.None)[0], layer.Name);
                                }
                            }
                            else
                            {
                                ProcessIdentifyResultPolygon(queryResult, layer.Id.Split('|', StringSplitOptions.None)[0], layer.Name);
                            }
                        }
                    }

                    foreach (Layer layer in lyrsToTurnOff)
                    {
                        layer.IsVisible = false;
                    }
                }
            }
            catch (TaskCanceledException tce)
            {
                EFMessenger.ShowAndLogExceptions<TaskCanceledException>(tce, "", false);
            }
            catch (Exception ex)
            {
                ClearResults();
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "Error selecting freehand polygon.", false);
            }
            finally
            {
                IsBusy = false;
                ShowIdentifyOutcome();
                // Restores plain Identify as the map tool; the map-tool handler only unsets this
                // tool for other tool types, so this keeps it active.
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Identify, "");
                ApplicationManager.MainMapView.GeoViewTapped += MainMapView_GeoViewTapped;
            }
        }

        /// <summary>
        /// Clears all flash graphics and hides the remove-highlight button.
        /// </summary>
        private void RemoveHighlight(object parameter)
        {
            EFUtils.ClearFlashGraphics();
            ShowRemoveHighlight = false;
        }

        /// <summary>
        /// Briefly flashes every item in the visible list, then locks the command for 3000 ms so it
        /// cannot be repeated at once.
        /// </summary>
        private void FlashAllAssets(object parameter)
        {
            try
            {
                try
                {
                    FlashAllAssetCommand.IsEnabled = false;
                    EFUtils.ClearFlashGraphics();
                    // Any stay-on highlight was just cleared, so the remove-highlight button is
                    // hidden to match.
                    if (ShowRemoveHighlight)
                    {
                        ShowRemoveHighlight = false;
                    }
                    foreach (EFHierarchicalResultItem item in CurrentBindableIdentifyItem)
                    {
                        // Items without a Feature, such as grouping items, are passed as they are;
                        // any failure ends up in the toast below.
                        EFUtils.FlashGraphic(item.Feature, false, false);
                    }
                }
                catch (Exception)
                {
                    EFMessenger.toastMsg("Could not highlight device. Please try again...");
                }

                Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(3000), () =>
                {
                    FlashAllAssetCommand.IsEnabled = true;
                    return false;
                });
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds a display graphic from a feature's geometry and attributes; if construction
        /// throws twice the error is swallowed and null is returned.
        /// </summary>
        private static Graphic CreateGraphic(Feature feature)
        {
            Graphic graphic = null;
            try
            {
                graphic = new Graphic(feature.Geometry, feature.Attributes);
            }
            catch (Exception)
            {
                try
                {
                    graphic = new Graphic(feature.Geometry, feature.Attributes);
                }
                catch (Exception)
                {
                }
            }
            return graphic;
        }

        /// <summary>
        /// Returns the parent's label for use as a sublabel, but blanks it when the label is
        /// exactly 32 characters long and made only of the letters a–g (either case) and digits.
        /// </summary>
        private static string GetSublabel(EFHierarchicalResultItem parentItem)
        {
            Regex hexPattern = new Regex("^[a-gA-G0-9]*$");
            string sublabel = parentItem.ItemLabel;
            // A 32-character label such as "0123456789abcdef0123456789ABCDEF" gives an empty
            // sublabel, while "Electric" is kept; null and empty labels are returned unchanged.
            if (sublabel != null && sublabel != string.Empty && hexPattern.IsMatch(sublabel) && sublabel.Length == 32)
            {
                sublabel = string.Empty;
            }
            return sublabel;
        }

        /// <summary>
        /// Turns one feature into a result item under layerItem, builds its decoded attribute sets
        /// and label, and attaches relationship placeholders as its children.
        /// </summary>
        private EFHierarchicalResultItem CreateFeatureItem(Feature feature, EFHierarchicalResultItem layerItem, string parentLyrName)
        {
            Graphic graphic = CreateGraphic(feature);
            // The cast requires the table to be a GeodatabaseFeatureTable; another table type
            // throws InvalidCastException, which the calling Process method catches and logs.
            GeodatabaseFeatureTable featureTable = (GeodatabaseFeatureTable)feature.FeatureTable;
            string displayFieldName = EFUtils.SafeGetDisplayFieldName(featureTable.LayerInfo, feature.FeatureTable);

            EFHierarchicalResultItem featureItem = new EFHierarchicalResultItem
            {
                LayerID = (int)featureTable.LayerInfo.ServiceLayerId,
                ObjectID = Convert.ToInt32(feature.Attributes[featureTable.ObjectIdField]),
                ItemSublabel = layerItem.ItemLabel,
                ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon,
                DisplayFieldName = displayFieldName,
                Feature = graphic,
                LayerName = featureTable.TableName,
                SubItems = new ObservableCollection<EFHierarchicalResultItem>(),
                ParentItemId = layerItem.ItemId,
                FeatureTable = featureTable,
                RealFeature = feature
            };

            // OriginalAttributes is built from the graphic's attributes in custom field order,
            // then subtype and coded-value decoding is run against it.
            featureItem.OriginalAttributes = EFUtils.CustomFieldOrdering(featureItem.LayerName, featureItem.Feature.Attributes);
            EFUtils.DecodeSubTypes(feature.FeatureTable, featureItem.OriginalAttributes);
            EFUtils.DecodeCodedValues(feature.FeatureTable, featureItem.OriginalAttributes);

            // The label is the display field's value, or "Null" when that field is missing or its
            // value is null.
            featureItem.ItemLabel = "Null";
            if (featureItem.OriginalAttributes.ContainsKey(displayFieldName))
            {
                featureItem.ItemLabel = featureItem.OriginalAttributes[displayFieldName] == null ? "Null" : featureItem.OriginalAttributes[displayFieldName].ToString();
            }

            // The alias view is built after decoding, so it is derived from the decoded
            // dictionary.
            featureItem.OriginalAliasAttributes = EFUtils.SetAttributeKeysToColumnName(featureTable, featureItem.OriginalAttributes);
            // Excluded fields are removed, ignoring case, from both the alias attributes and the
            // graphic's attributes; the two fallback sources in PopulateFeatureAttributes
            // therefore both lack them.
            foreach (string exclusionField in ConfigManager.IdentifyToolSettings.ExclusionFields)
            {
                EFUtils.DictionaryCaseInsensitiveDelete(featureItem.OriginalAliasAttributes, exclusionField);
                EFUtils.DictionaryCaseInsensitiveDelete(featureItem.Feature.Attributes, exclusionField);
            }

            layerItem.SubItems.Add(featureItem);
            // The feature's children are replaced with possible-relationship items; ShowChildren
            // later loads related features into an item whose children are empty.
            featureItem.SubItems = EFRelationships.GetPossibleRelationships(parentLyrName, featureTable.TableName, featureItem.ItemId, featureItem.RealFeature);
            return featureItem;
        }

        /// <summary>
        /// Files one feature-layer identify result into the tree, reusing existing service and
        /// layer items found by case-insensitive name.
        /// </summary>
        private void ProcessIdentifyResult(IdentifyLayerResult idRes, string parentLyrName)
        {
            try
            {
                bool parentExists = false;
                // Matching uses ToUpper on both sides, so "electric" and "ELECTRIC" share one
                // service item.
                EFHierarchicalResultItem parentItem = IdentifyItems.FirstOrDefault(i => i.LayerName.ToUpper() == parentLyrName.ToUpper());
                if (parentItem == null)
                {
                    parentItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = parentLyrName,
                        ItemIcon = ConfigManager.GeneralAppSettings.MapServiceIcon,
                        LayerName = parentLyrName,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                }
                else
                {
                    parentExists = true;
                }

                EFHierarchicalResultItem layerItem = parentItem.SubItems.FirstOrDefault(s => s.LayerName.ToUpper() == idRes.LayerContent.Name.ToUpper());
                if (layerItem == null)
                {
                    string sublabel = GetSublabel(parentItem);

                    string serviceLayerName = null;
                    // Only FeatureLayer content is handled; any other content type returns before
                    // anything is added to the tree.
                    if (idRes.LayerContent is FeatureLayer featureLayer)
                    {
                        serviceLayerName = (featureLayer.FeatureTable as GeodatabaseFeatureTable).LayerInfo.ServiceLayerName;
                    }
                    else
                    {
                        return;
                    }

                    layerItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = serviceLayerName,
                        ItemSublabel = sublabel,
                        ItemIcon = ConfigManager.GeneralAppSettings.FeatureClassIcon,
                        LayerName = idRes.LayerContent.Name,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                    // With parent grouping, layer items point to their service item, so
                    // BackToParent climbs to the service; without it they carry no parent id and
                    // behave as roots.
                    if (ConfigManager.IdentifyToolSettings.IncludeParentGrouping)
                    {
                        layerItem.ParentItemId = parentItem.ItemId;
                    }
                    parentItem.SubItems.Add(layerItem);
                }

                // Every GeoElement is cast to Feature; a non-feature element throws, and the catch
                // below logs it.
                foreach (GeoElement geoElement in idRes.GeoElements)
                {
                    CreateFeatureItem((Feature)geoElement, layerItem, parentLyrName);
                }

                // With grouping, a new service item is added once as a root. Without it, the layer
                // item itself is added to IdentifyItems, and the service item stays out of the
                // tree.
                if (ConfigManager.IdentifyToolSettings.IncludeParentGrouping)
                {
                    if (!parentExists)
                    {
                        IdentifyItems.Add(parentItem);
                    }
                }
                else
                {
                    IdentifyItems.Add(layerItem);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Does the same grouping as ProcessIdentifyResult for the rectangle query, using the
        /// supplied layer name instead of the identify result's content.
        /// </summary>
        private void ProcessIdentifyResultPolygon(FeatureQueryResult idRes, string parentLyrName, string lyrName)
        {
            try
            {
                bool parentExists = false;
                EFHierarchicalResultItem parentItem = IdentifyItems.FirstOrDefault(i => i.LayerName.ToUpper() == parentLyrName.ToUpper());
                if (parentItem == null)
                {
                    parentItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = parentLyrName,
                        ItemIcon = ConfigManager.GeneralAppSettings.MapServiceIcon,
                        LayerName = parentLyrName,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                }
                else
                {
                    parentExists = true;
                }

                EFHierarchicalResultItem layerItem = parentItem.SubItems.FirstOrDefault(s => s.LayerName.ToUpper() == lyrName.ToUpper());
                if (layerItem == null)
                {
                    string sublabel = GetSublabel(parentItem);

                    layerItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = EFUtils.StripLayersScalePrefix(lyrName),
                        ItemSublabel = sublabel,
                        ItemIcon = ConfigManager.GeneralAppSettings.FeatureClassIcon,
                        LayerName = lyrName,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                    if (ConfigManager.IdentifyToolSettings.IncludeParentGrouping)
                    {
                        layerItem.ParentItemId = parentItem.ItemId;
                    }
                    parentItem.SubItems.Add(layerItem);
                }

                foreach (Feature feature in idRes)
                {
                    CreateFeatureItem(feature, layerItem, parentLyrName);
                }

                if (ConfigManager.IdentifyToolSettings.IncludeParentGrouping)
                {
                    if (!parentExists)
                    {
                        IdentifyItems.Add(parentItem);
                    }
                }
                else
                {
                    IdentifyItems.Add(layerItem);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Files map-image sublayer hits into the tree, always grouped under a service item named
        /// by the full parent layer Id, whatever IncludeParentGrouping says.
        /// </summary>
        private void ProcessIdentifySubResult(IdentifyLayerResult subResult, string parentLayerName)
        {
            try
            {
                ArcGISMapImageSublayer subLayer = (ArcGISMapImageSublayer)subResult.LayerContent;
                bool parentExists = false;
                EFHierarchicalResultItem parentItem = IdentifyItems.FirstOrDefault(i => i.LayerName.ToUpper() == parentLayerName.ToUpper());
                if (parentItem == null)
                {
                    parentItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = parentLayerName,
                        ItemIcon = ConfigManager.GeneralAppSettings.MapServiceIcon,
                        LayerName = parentLayerName,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                }
                else
                {
                    parentExists = true;
                }

                EFHierarchicalResultItem layerItem = parentItem.SubItems.FirstOrDefault(s => s.LayerName.ToUpper() == subLayer.Name.ToUpper());
                if (layerItem == null)
                {
                    layerItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = subLayer.Name,
                        ItemSublabel = parentItem.ItemLabel,
                        ItemIcon = ConfigManager.GeneralAppSettings.FeatureClassIcon,
                        LayerName = subLayer.Name,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>(),
                        ParentItemId = parentItem.ItemId
                    };
                    parentItem.SubItems.Add(layerItem);
                }

                foreach (GeoElement geoElement in subResult.GeoElements)
                {
                    Feature feature = (Feature)geoElement;
                    Graphic graphic = new Graphic(feature.Geometry, feature.Attributes);
                    // Sublayer features must come from a ServiceFeatureTable for this cast to
                    // succeed.
                    ServiceFeatureTable featureTable = (ServiceFeatureTable)feature.FeatureTable;
                    string displayFieldName = EFUtils.SafeGetDisplayFieldName(featureTable.LayerInfo, featureTable);

                    EFHierarchicalResultItem featureItem = new EFHierarchicalResultItem
                    {
                        LayerID = (int)featureTable.LayerInfo.ServiceLayerId,
                        ObjectID = Convert.ToInt32(geoElement.Attributes[featureTable.ObjectIdField]),
                        ItemSublabel = layerItem.ItemLabel,
                        ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon,
                        DisplayFieldName = displayFieldName,
                        Feature = graphic,
                        LayerName = subLayer.Name,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>(),
                        ParentItemId = layerItem.ItemId,
                        FeatureTable = null,
                        RealFeature = feature
                    };

                    // Both dictionaries start as copies of the graphic's attributes, so removing
                    // excluded fields from one copy does not change the other.
                    featureItem.OriginalAliasAttributes = new Dictionary<string, object>(featureItem.Feature.Attributes);
                    featureItem.OriginalAttributes = new Dictionary<string, object>(featureItem.Feature.Attributes);
                    EFUtils.SetAttributeKeysToColumnName(featureTable, featureItem.OriginalAttributes);
                    featureItem.OriginalAttributes = EFUtils.CustomFieldOrdering(featureItem.LayerName, featureItem.Feature.Attributes);

                    featureItem.ItemLabel = "Null";
                    // Same labelling rule as CreateFeatureItem: the display field's value, or
                    // "Null" when it is missing or null.
                    if (featureItem.OriginalAttributes.ContainsKey(displayFieldName))
                    {
                        featureItem.ItemLabel = featureItem.OriginalAttributes[displayFieldName] == null ? "Null" : featureItem.OriginalAttributes[displayFieldName].ToString();
                    }

                    foreach (string exclusionField in ConfigManager.IdentifyToolSettings.ExclusionFields)
                    {
                        EFUtils.DictionaryCaseInsensitiveDelete(featureItem.OriginalAliasAttributes, exclusionField);
                        EFUtils.DictionaryCaseInsensitiveDelete(featureItem.Feature.Attributes, exclusionField);
                    }

                    layerItem.SubItems.Add(featureItem);
                }

                // These items are always rooted under their service item, so it is added once when
                // it was just created.
                if (!parentExists)
                {
                    IdentifyItems.Add(parentItem);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Opens an item's children, first fetching related features when it has none, and selects
        /// the first child; the parameter must convert to the item's integer id.
        /// </summary>
        public async void ShowChildren(object parameter)
        {
            try
            {
                int itemId = Convert.ToInt32(parameter.ToString());
                EFHierarchicalResultItem efhri = EFUtils.GetHierarchicalResultItemById(itemId, IdentifyItems);
                // An empty child list triggers a related-features lookup; if that also comes back
                // empty, a toast is shown and the current view is left as it is.
                if (efhri.SubItems == null || efhri.SubItems.Count() == 0)
                {
                    IsBusy = true;
                    BusyContent = "Loading related items ...";
                    // SubItems is set to null before the await, so the item has no children while
                    // the lookup is running.
                    efhri.SubItems = null;
                    efhri.SubItems = await EFRelationships.GetRelatedFeatures(efhri, IdentifyItems);
                    if (efhri.SubItems == null || efhri.SubItems.Count() == 0)
                    {
                        EFMessenger.toastMsg("No related items found ...");
                        return;
                    }
                }

                CurrentBindableIdentifyItem = efhri.SubItems;
                // Selecting the first child shows its attributes and zooms to it at once; indexing
                // is safe because the list was just checked to be non-empty.
                SelectedIdentifyItem = CurrentBindableIdentifyItem[0];
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
            finally
            {
                // The finally also runs on the early return above, so the busy indicator is always
                // cleared.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Shows the list that contains the item with the given id, i.e. its parent's children, or
        /// the roots when the item has no parent or is not found.
        /// </summary>
        public void BackToParent(object parameter)
        {
            try
            {
                EFHierarchicalResultItem item = EFUtils.GetHierarchicalResultItemById(Convert.ToInt32(parameter.ToString()), IdentifyItems);
                // A ParentItemId of 0 marks a root item, so the root list is shown.
                if (item == null || item.ParentItemId == 0L)
                {
                    CurrentBindableIdentifyItem = IdentifyItems;
                }
                else
                {
                    item = EFUtils.GetHierarchicalResultItemById(item.ParentItemId, IdentifyItems);
                    CurrentBindableIdentifyItem = item.SubItems;
                }

                // The first entry of the new list is selected, but only when the list is not
                // empty.
                if (CurrentBindableIdentifyItem.Count() > 0)
                {
                    SelectedIdentifyItem = CurrentBindableIdentifyItem[0];
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        private void IdentifyClear(object parameter)
        {
            ClearResults();
        }

        /// <summary>
        /// Resets the tree, highlights, commands and attribute panel to the empty state before a
        /// new identify or on user request.
        /// </summary>
        private void ClearResults()
        {
            try
            {
                EFUtils.ClearFlashGraphics();
                IdentifyItems.Clear();
                SelectedFeatureDescription = string.Empty;
                RouteAssetCommand.IsEnabled = false;
                HyperlinkCommand.IsEnabled = false;
                FlashAllAssetCommand.IsEnabled = false;
                // A new collection is assigned instead of clearing the old one, because the old
                // one may be IdentifyItems or some item's SubItems; assigning also raises change
                // notification and resets TotalItemCount to 0.
                CurrentBindableIdentifyItem = new ObservableCollection<EFHierarchicalResultItem>();
                FeatureAttributes.Clear();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "There was an error clearing the results.", false);
            }
        }

        /// <summary>
        /// The tapped list entry becomes the selection; a parameter that is not a result item fails
        /// the cast and is logged.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            try
            {
                SelectedIdentifyItem = (EFHierarchicalResultItem)parameter;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Shows the current attribute rows in a details modal and waits until the page reports it
        /// has closed.
        /// </summary>
        public async void OpenIdentifyDetailsModal(object parameter)
        {
            try
            {
                GenericDetailsModalViewModel detailsViewModel = new GenericDetailsModalViewModel
                {
                    Title = "Identify Details",
                    WindowIcon = "Identify_ToolHeader32.png",
                    FeatureAttributes = FeatureAttributes
                };
                GenericDetailsModal modal = new GenericDetailsModal(detailsViewModel);
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(modal, true);
                await modal.PageCosedTask;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Asks the address search tool for a route to the centre of the selected feature's
        /// geometry, labelled with its sublabel in brackets.
        /// </summary>
        private async void RouteToAsset(object parameter)
        {
            try
            {
                Esri.ArcGISRuntime.Geometry.MapPoint center = EFUtils.GetGeomCenter(SelectedIdentifyItem.Feature.Geometry);
                string label = "[" + SelectedIdentifyItem.ItemSublabel + "]";
                await ApplicationManager.AddressSearchTool.PromptForRoutePosition(label, center);
                // When no external routing app is available and configured, the app switches to
                // the address search tool so routing can continue there.
                if (!ApplicationManager.AddressSearchTool.IsExternalRoutingSoftwareAvailableAndConfigured)
                {
                    EFEventManager.EFToolChanged(this, EFEnums.EFTools.AddressSearchTool, string.Empty);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Opens the selected feature's hyperlinks: none shows a toast, one opens directly, and
        /// several show a picker first.
        /// </summary>
        private async void Hyperlink(object parameter)
        {
            try
            {
                switch (m_Hyperlinks.Count())
                {
                    case 0:
                        EFMessenger.toastMsg("No hyperlinks found ...");
                        return;
                    case 1:
                        EFHyperlink.Display(m_Hyperlinks[0].HyperlinkPath, false);
                        return;
                    default:
                        ObservableCollection<SelectFromMultipleObject> choices = new ObservableCollection<SelectFromMultipleObject>();
                        // Each choice's Id is its index in m_Hyperlinks, e.g. with three links the
                        // Ids are 0, 1 and 2, and that Id selects the path to open.
                        int index = 0;
                        foreach (Hyperlink link in m_Hyperlinks)
                        {
                            choices.Add(new SelectFromMultipleObject { Id = index++, ObjectHeader = link.DisplayName, ObjectIdVisible = false });
                        }

                        SelectFromMultipleObjectsWindow sfmowHyperlinks = new SelectFromMultipleObjectsWindow("Link_ToolHeader32.png", "Hyperlinks", "Select a file:", choices, false, false);
                        await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(sfmowHyperlinks, true);
                        // A non-null result from the picker's closed task means a choice was made;
                        // otherwise nothing is opened.
                        if (await sfmowHyperlinks.PageClosedTask != null)
                        {
                            EFHyperlink.Display(m_Hyperlinks[sfmowHyperlinks.SelectedObject.Id].HyperlinkPath, false);
                        }
                        return;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Looks up hyperlinks from the selected item's layer name and attributes, and enables the
        /// command only when at least one is found.
        /// </summary>
        private void SetHyperlink()
        {
            try
            {
                if (SelectedIdentifyItem == null)
                    return;

                m_Hyperlinks = EFHyperlink.FindHyperlinks(SelectedIdentifyItem.LayerName, SelectedIdentifyItem.OriginalAttributes);
                HyperlinkCommand.IsEnabled = m_Hyperlinks.Count() > 0;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Builds the attribute rows for one item, preferring alias-keyed attributes and applying
        /// the configured field order.
        /// </summary>
        private void PopulateFeatureAttributes(EFHierarchicalResultItem selectedAsset)
        {
            try
            {
                IDictionary<string, object> attributes = new Dictionary<string, object>();
                bool useAliases = false;
                // Alias attributes are used when present and non-empty; otherwise the graphic's
                // own attributes are shown, and useAliases tells the ordering call which kind of
                // keys it is getting.
                if (selectedAsset.OriginalAliasAttributes != null && selectedAsset.OriginalAliasAttributes.Count > 0)
                {
                    attributes = selectedAsset.OriginalAliasAttributes;
                    useAliases = true;
                }
                else
                {
                    attributes = selectedAsset.Feature.Attributes;
                    useAliases = false;
                }

                IDictionary<string, object> unorderedAttributes = attributes;
                // When alphabetical sort is off, fields are reordered to the map's field order; if
                // that returns nothing, the original set is used instead so the panel is not left
                // empty.
                if (!ConfigManager.IdentifyToolSettings.IsAlphabeticalSort)
                {
                    attributes = EFUtils.SetAttributeOrderToMxdOrder(selectedAsset.FeatureTable, attributes, useAliases);
                }
                if (attributes.Count == 0)
                {
                    attributes = unorderedAttributes;
                }

                ListExtension.DisposeObservableCollection(FeatureAttributes);
                // Field names are title-cased with en-US rules, e.g. "asset id" becomes "Asset
                // Id", while an all-capitals word such as "ASSET_ID" is left as it is.
                TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                List<FeatureAttribute> featureAttributes = new List<FeatureAttribute>();
                foreach (KeyValuePair<string, object> attribute in attributes)
                {
                    object fieldValue;
                    // DateTimeOffset values are cut to their date part and shown as a DateTime
                    // string; other values, null included, pass through unchanged.
                    if (attribute.Value != null && attribute.Value.GetType() == typeof(DateTimeOffset))
                    {
                        fieldValue = ((DateTimeOffset)attribute.Value).Date.ToString();
                    }
                    else
                    {
                        fieldValue = attribute.Value;
                    }
                    featureAttributes.Add(new FeatureAttribute { FieldName = textInfo.ToTitleCase(attribute.Key), FieldValue = fieldValue });
                }

                // A new collection is assigned so the change notification fires and bound views
                // pick up the new rows.
                FeatureAttributes = new ObservableCollection<object>(featureAttributes);
            }
            catch
            {
            }
        }

        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            m_GraphicsOverlay = EFUtils.GetToolGraphicsLayer("IdentifyToolGraphicsLayer");
        }

        /// <summary>
        /// Becoming the current tool runs SetTool; a switch to any other tool detaches the tap
        /// handler.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFEnums.EFTools.identifyTool)
            {
                SetTool();
                return;
            }
            UnsetTool();
        }

        /// <summary>
        /// Identify and IdentifyByPolygon both count as this tool, so switching between them keeps
        /// the tap handler; any other map tool type removes it.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
            if (e.ToolType != EFEnums.MapToolType.Identify && e.ToolType != EFEnums.MapToolType.IdentifyByPolygon)
            {
                UnsetTool();
            }
        }

        /// <summary>
        /// Prepares the highlight symbols for rectangle sketches and attaches the tap handler.
        /// </summary>
        public override void SetTool()
        {
            try
            {
                m_SketchStyle.FillSymbol = EFUtils.GetPolygonHighlightSymbol();
                m_SketchStyle.LineSymbol = EFUtils.GetLineHighlightSymbol();
                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_SketchStyle.FillSymbol;
                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_SketchStyle.LineSymbol;
                // Removing the handler before adding it keeps a single subscription if SetTool
                // runs more than once.
                ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
                ApplicationManager.MainMapView.GeoViewTapped += MainMapView_GeoViewTapped;
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Identify, "");
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions<Exception>(ex, "", false);
            }
        }

        /// <summary>
        /// Detaching the handler stops map taps from running identify while another tool is active.
        /// </summary>
        public override void UnsetTool()
        {
            ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
        }
    }
}
