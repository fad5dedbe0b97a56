/*
 * Runs map identify operations for the tracing tool, turns the hits into selectable asset items,
 * and drives drill-down navigation through hierarchies of related items. IdentifyFeatures clears
 * m_AssetList and calls EFIdentifyLayers, which briefly makes configured identifiable layers
 * visible while it identifies. Each layer result then goes to ProcessIdentifyResult, which
 * recurses into sublayer results and sorts qualifying features into the asset, squeeze or
 * open-valve lists according to m_activeTool. The Show and Back methods switch
 * CurrentBindableIdentifyItems or CurrentBindableAssetItems between a root collection and an
 * item's SubItems, loading relationships only when they are needed. FilterFoundFeatures and
 * RemoveStartPointFromFeatureList work on zone geodatabase features, keyed on each table's object
 * id and class code columns.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Utils;
using CyroRex.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        #region Identify Logic
        /// <summary>
        /// Returns the features from an identify at mapPoint as one flat list. Only the top-level
        /// layer results are read; sublayer results are not visited here. Any exception is caught
        /// silently and the features collected before it are returned, so callers get a possibly
        /// empty list rather than an error. IsBusy is reset in finally on every path.
        /// </summary>
        async Task<List<Feature>> GetIdentifiedFeatures(Point mapPoint)
        {
            List<Feature> foundFeatures = new List<Feature>();
            try
            {
                BusyContent = "Identifying features...";
                IsBusy = true;
                int maxrecords = ConfigManager.TracingToolSettings.MaxRecords;
                // A limit of zero or less falls back to 100 results per layer. For example,
                // MaxRecords = 0 becomes 100.
                if (maxrecords <= 0)
                {
                    maxrecords = 100;
                }
                //'should perform an identify and get any results back for any layer that is Visible = true
                IReadOnlyList<IdentifyLayerResult> identifyLayerResults = await ApplicationManager.MainMapView.IdentifyLayersAsync(mapPoint, ConfigManager.TracingToolSettings.Tolerance, false, maxrecords);

                foreach (IdentifyLayerResult ilr in identifyLayerResults)
                {
                    if (ilr != null && ilr.GeoElements != null)
                    {
                        // The typed foreach casts each GeoElement to Feature, so a non-feature
                        // element throws, ends the loop through the silent catch, and leaves only
                        // the features added so far.
                        foreach (Feature f in ilr.GeoElements)
                        {
                            foundFeatures.Add(f);
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
            return foundFeatures;
        }
        /// <summary>
        /// Handles a map tap. It rebuilds m_AssetList from the identify at mapPoint and, for gas
        /// tracing or an unset tracing type, selects the candidate automatically when exactly one
        /// is found. It returns true on every path, including after an exception, where the
        /// identify items are cleared and the error is shown. ClearAssetList empties only
        /// m_AssetList; this method leaves m_SqueezeList, m_OpenValveList and m_GeoElements
        /// untouched.
        /// </summary>
        async Task<bool> IdentifyFeatures(Point mapPoint)
        {
            try
            {
                BusyContent = "Identifying features...";
                IsBusy = true;

                //reset these lists
                ClearAssetList();

                int maxrecords = ConfigManager.TracingToolSettings.MaxRecords;

                //'should perform an identify and get any results back for any layer that is Visible = true
                IReadOnlyList<IdentifyLayerResult> identifyLayerResults = await EFIdentifyLayers(mapPoint, ConfigManager.TracingToolSettings.Tolerance, ConfigManager.TracingToolSettings.MaxRecords);
                // ProcessIdentifyResult matches each feature's table name, lowercased, against
                // this list.
                List<string> participatingLayerNames = await GetParticipatingLayerNames();

                // When EFIdentifyLayers fails it returns null, so this loop throws and the catch
                // clears the identify items.
                foreach (IdentifyLayerResult identifyLayerResult in identifyLayerResults)
                {
                    // A result with no direct geoelements is skipped entirely, so its sublayer
                    // results are not processed either.
                    if (identifyLayerResult.GeoElements.Count > 0)
                    {
                        await ProcessIdentifyResult(identifyLayerResult, participatingLayerNames);
                    }
                }

                // Automatic selection applies only to gas tracing or an unset tracing type; other
                // tracing types select nothing here.
                if ((m_TracingType == TracingType.Gas) || (m_TracingType == TracingType.__NotSet))
                {
                    if (m_activeTool == EFEnums.MapToolType.AddSqueeze)
                    {
                        // The squeeze and open-valve tools select only when their list holds
                        // exactly one item; with zero or several items they do nothing.
                        if (m_SqueezeList.Count == 1)
                        {
                            m_SelectedAsset_Squeeze = m_SqueezeList[0];
                        }
                    }
                    else if (m_activeTool == EFEnums.MapToolType.AddOpenValve)
                    {
                        if (m_OpenValveList.Count == 1)
                        {
                            m_SelectedAsset_OpenValve = m_OpenValveList[0];
                        }
                    }
                    else
                    {
                        // For any other tool, zero assets shows a toast, one asset is selected
                        // automatically, and several are left unselected.
                        if (m_AssetList.Count == 0)
                        {
                            EFMessenger.toastMsg("No features found...");
                        }
                        else if (m_AssetList.Count == 1)
                        {
                            m_SelectedAsset = m_AssetList[0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClearIdentifyItems();
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;
            }
            return true;
        }
        /// <summary>
        /// Identifies at mapPoint after switching on hidden identifiable layers so that their
        /// features can be hit. A layer is switched on only when its parent map service is visible,
        /// the map scale exceeds the service's dynamic scale, its InitialLayerVisibility is true,
        /// and it is currently hidden. Every layer switched on goes into lyrsToTurnOff and is
        /// hidden again in finally, whether the identify succeeded or threw. On failure the
        /// exception is shown and null is returned.
        /// </summary>
        async Task<IReadOnlyList<IdentifyLayerResult>> EFIdentifyLayers(Point mapPoint, int tolerance, int maxRecords)
        {
            List<Layer> lyrsToTurnOff = new List<Layer>();
            try
            {
                //make visible any identifyable features so it can be identified
                foreach (MapService ms in ApplicationManager.AddDataTool.OperationalLayers.Union(ApplicationManager.BasemapsTool.Basemaps).Where(o => o.Visible == true))
                {
                    // For example, a MapScale of 50000 against a dynamic scale of 10000 passes
                    // this check, while a MapScale of 5000 does not.
                    if (ApplicationManager.MainMapView.MapScale > ms.GetDynamicScale())
                    {
                        foreach (IdentifiableLayer il in ApplicationManager.IdentifiableLayers.Where(i => i.ParentLayerName == ms.Label))
                        {
                            // Layers are looked up by name together with a key made of the parent
                            // name, a pipe and the visibility flag's text, for example
                            // "Mains|True".
                            List<Layer> tmplayers = CyroRex.Utils.EFUtils.GetMapLayerByNameAndId(il.IdentifiableLayerName, il.ParentLayerName + "|" + il.InitialLayerVisibility.ToString());

                            if (tmplayers != null && tmplayers.Count > 0)
                            {
                                foreach (Layer lyr in tmplayers)
                                {
                                    // Layers that are already visible are left alone and not
                                    // recorded, so finally never hides a layer it did not switch
                                    // on.
                                    if (il.InitialLayerVisibility == true)
                                    {
                                        if (lyr.IsVisible == false)
                                        {
                                            lyr.IsVisible = true;
                                            lyrsToTurnOff.Add(lyr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The await sits inside try, so finally restores visibility only after the
                // identify has completed.
                return await ApplicationManager.MainMapView.IdentifyLayersAsync(mapPoint, tolerance, false, maxRecords);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
                return null;
            }
            finally
            {
                //turn off layers that are usually off
                foreach (Layer lyr in lyrsToTurnOff)
                {
                    lyr.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// Turns one layer result's features into asset items, then recurses into each sublayer
        /// result. A feature is dropped when AddSqueeze is active and it is not a polyline, when
        /// AddOpenValve is active and it is not a point, when its table is not a participating
        /// layer, or when no zone device is found for its global id. An exception is shown and
        /// stops the rest of this result and its sublayers; the caller then continues with its next
        /// result.
        /// </summary>
        async Task ProcessIdentifyResult(IdentifyLayerResult identifyLayerResult, List<string> participatingLayerNames)
        {
            try
            {
                // The optional delay applies on every call, including each recursive one. For
                // example, a result with three plain sublayers waits four times.
                if (ConfigManager.TracingToolSettings.SimulateLatency)
                {
                    await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
                }
                foreach (GeoElement geoElement in identifyLayerResult.GeoElements)
                {
                    // These are direct casts: the element must be a Feature and its table a
                    // GeodatabaseFeatureTable, or InvalidCastException ends this result through
                    // the catch.
                    Feature feature = (Feature)geoElement;

                    GeometryType featureGeometryType = feature.Geometry.GeometryType;

                    Graphic featureGraphic = new Graphic(feature.Geometry, feature.Attributes);
                    GeodatabaseFeatureTable geodatabaseFeatureTable = (GeodatabaseFeatureTable)feature.FeatureTable;

                    // globalId falls back to an empty string when the configured id column is
                    // missing. objectId is required: a missing object id attribute or a
                    // non-numeric value throws.
                    string globalId = feature.Attributes.Keys.Contains(ConfigManager.TracingToolSettings.FeatureIdColumnName) ? feature.Attributes[ConfigManager.TracingToolSettings.FeatureIdColumnName].ToString() : string.Empty;
                    int objectId = Convert.ToInt32(feature.Attributes[geodatabaseFeatureTable.ObjectIdField].ToString());

                    string geoElementLayerName = identifyLayerResult.LayerContent.Name;
                    string displayValue = string.Empty;

                    // The empty branches act as filters. A non-polyline under AddSqueeze or a
                    // non-point under AddOpenValve is skipped with no further checks.
                    if (m_activeTool == EFEnums.MapToolType.AddSqueeze && featureGeometryType != GeometryType.Polyline)
                    {
                    }
                    else if (m_activeTool == EFEnums.MapToolType.AddOpenValve && featureGeometryType != GeometryType.Point)
                    {
                    }
                    else if (participatingLayerNames.Contains(geodatabaseFeatureTable.TableName.ToLower()))
                    {
                        // The lookup uses the feature's global id with 0 as the second argument;
                        // features for which no zone device is returned get no item.
                        if (await GetZoneDeviceForFeatureAsync(globalId, 0, featureGeometryType) == null)
                        {
                        }
                        else
                        {
                            m_GeoElements.Add(new Tuple<string, GeoElement>(geoElementLayerName, geoElement));

                            // The display field name comes from the table's layer info, and a null
                            // display attribute is shown as the literal text "Null".
                            string displayFieldName = EFUtils.SafeGetDisplayFieldName(geodatabaseFeatureTable.LayerInfo, geodatabaseFeatureTable);
                            displayValue = feature.Attributes[displayFieldName] == null ? "Null" : feature.Attributes[displayFieldName].ToString();
                            string subHeader = feature.Attributes[displayFieldName] == null ? "Null" : feature.Attributes[displayFieldName].ToString();
                            if (string.IsNullOrEmpty(displayValue))
                            {
                                displayValue = subHeader;
                            }
                            // The header is the service layer name of the identified
                            // FeatureLayer's table, with its scale prefix removed, so LayerContent
                            // must be a FeatureLayer or the cast throws.
                            SelectFromMultipleObject item = new SelectFromMultipleObject()
                            {
                                Id = objectId,
                                ObjectHeader = EFUtils.StripLayersScalePrefix(((GeodatabaseFeatureTable)((FeatureLayer)identifyLayerResult.LayerContent).FeatureTable).LayerInfo.ServiceLayerName),
                                ObjectSubheader = displayValue,
                                ObjectSubheaderVisible = !string.IsNullOrEmpty(displayValue),
                                ObjectGraphic = featureGraphic,
                                ObjectId = objectId,
                                ObjectIdVisible = false,
                                GlobalId = globalId,
                                Feature = feature
                            };
                            // Each tool sends the item to its own lists: Tracing to m_GeoElements,
                            // AddSqueeze to the squeeze lists, and every other tool, AddOpenValve
                            // included, to the open-valve lists. Every tool also adds the item to
                            // m_AssetList.
                            if (m_activeTool == EFEnums.MapToolType.Tracing)
                            {
                                m_GeoElements.Add(new Tuple<string, GeoElement>(geoElementLayerName, geoElement));
                            }
                            else if (m_activeTool == EFEnums.MapToolType.AddSqueeze)
                            {
                                m_SqueezeItems.Add(geoElement);
                                m_SqueezeList.Add(item);
                            }
                            else
                            {
                                m_OpenValveItems.Add(geoElement);
                                m_OpenValveList.Add(item);
                            }
                            m_AssetList.Add(item);
                        }
                    }
                }

                // Recursion is depth-first and runs after this result's own features, so a
                // parent's items come before its sublayers' items.
                foreach (IdentifyLayerResult sublayerResult in identifyLayerResult.SublayerResults)
                {
                    await ProcessIdentifyResult(sublayerResult, participatingLayerNames);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Drills into the identify item whose id is passed as parameter. When the item has no
        /// sub-items they are loaded from its relationships first; if there are still none, a toast
        /// is shown and the view stays as it was. Otherwise the bound list switches to the
        /// sub-items, the back command is enabled, and the first sub-item is selected. Because the
        /// method is async void, errors surface only through its catch.
        /// </summary>
        public async void ShowIdentifyItemChildren(object parameter)
        {
            try
            {
                // parameter can be any value whose string form parses as an integer id, for
                // example 12 or "12".
                int itemId = Convert.ToInt32(parameter.ToString());
                EFHierarchicalResultItem efhri = CyroRex.Utils.EFUtils.GetHierarchicalResultItemById(itemId, IdentifyItems);

                if (efhri.SubItems.Count() == 0)
                {
                    await LoadRelationshipsForItem(efhri);
                    if (efhri.SubItems == null || efhri.SubItems.Count == 0)
                    {
                        EFMessenger.toastMsg("No related items found...");
                        return;
                    }
                }
                CurrentBindableIdentifyItems = efhri.SubItems;
                BackToIdentifyItemParentCommand.IsEnabled = true;
                SelectedIdentifyItem = CurrentBindableIdentifyItems[0];
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Moves the bound identify list up one level. An item whose ItemId equals its ParentItemId
        /// counts as top level, so the root IdentifyItems is shown and the back command is
        /// disabled. Otherwise the parent's SubItems are shown: for example, parameter 7 with
        /// ParentItemId 3 shows the sub-items of item 3.
        /// </summary>
        public void BackToIdentifyItemParent(object parameter)
        {
            try
            {
                EFHierarchicalResultItem efhri = CyroRex.Utils.EFUtils.GetHierarchicalResultItemById(Convert.ToInt32(parameter.ToString()), IdentifyItems);
                if (efhri.ItemId == efhri.ParentItemId)
                {
                    CurrentBindableIdentifyItems = IdentifyItems;
                    BackToIdentifyItemParentCommand.IsEnabled = false;
                }
                else
                {
                    efhri = CyroRex.Utils.EFUtils.GetHierarchicalResultItemById(efhri.ParentItemId, IdentifyItems);
                    CurrentBindableIdentifyItems = efhri.SubItems;
                }
                // The first entry is selected only when the list being shown is not empty, so that
                // an empty collection is never indexed.
                if (CurrentBindableIdentifyItems.Count() > 0)
                {
                    SelectedIdentifyItem = CurrentBindableIdentifyItems[0];
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Drills into an asset item the same way ShowIdentifyItemChildren does, but it disables
        /// FlashAllAssetCommand first, shows a toast when the id does not resolve, and recounts
        /// AssetItemsCount when the sub-items already exist. Exceptions are discarded without any
        /// message.
        /// </summary>
        public async void ShowAssetItemChildren(object parameter)
        {
            try
            {
                FlashAllAssetCommand.IsEnabled = false;
                int itemId = Convert.ToInt32(parameter.ToString());
                EFHierarchicalResultItem efhri = CyroRex.Utils.EFUtils.GetHierarchicalResultItemById(itemId, AssetItems);

                if (efhri != null)
                {
                    if (efhri.SubItems.Count() == 0)
                    {
                        await LoadRelationshipsForItem(efhri);
                        if (efhri.SubItems == null || efhri.SubItems.Count == 0)
                        {
                            EFMessenger.toastMsg("No related items found...");
                            return;
                        }
                    }
                    else
                    {
                        // GetTotalItemCount takes a collection, so the single item is wrapped in a
                        // one-item collection before counting.
                        ObservableCollection<EFHierarchicalResultItem> efhriList = new ObservableCollection<EFHierarchicalResultItem>();
                        efhriList.Add(efhri);
                        AssetItemsCount = GetTotalItemCount(efhriList);
                    }
                    CurrentBindableAssetItems = efhri.SubItems;
                    BackToAssetItemParentCommand.IsEnabled = true;
                    if (CurrentBindableAssetItems.Count > 0)
                    {
                        SelectedAssetItem = CurrentBindableAssetItems[0];
                    }
                }
                else
                {
                    EFMessenger.toastMsg("No related items found...");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Steps the asset list back one level. A top-level item, or a parent id that no longer
        /// resolves, returns to the root AssetItems and disables the back command. Otherwise the
        /// parent's SubItems are shown and AssetItemsCount is recomputed for that parent.
        /// ZoomToTrace runs after the switch and before the first item is selected.
        /// </summary>
        public async void BackToAssetItemParent(object parameter)
        {
            try
            {
                FlashAllAssetCommand.IsEnabled = false;
                EFHierarchicalResultItem efhri = CyroRex.Utils.EFUtils.GetHierarchicalResultItemById(Convert.ToInt32(parameter.ToString()), AssetItems);
                if (efhri.ItemId == efhri.ParentItemId)
                {
                    CurrentBindableAssetItems = AssetItems;
                    BackToAssetItemParentCommand.IsEnabled = false;
                    if (AssetItems != null)
                    {
                        AssetItemsCount = GetTotalItemCount(AssetItems);
                    }
                }
                else
                {
                    efhri = CyroRex.Utils.EFUtils.GetHierarchicalResultItemById(efhri.ParentItemId, AssetItems);
                    if (efhri == null)
                    {
                        CurrentBindableAssetItems = AssetItems;
                        BackToAssetItemParentCommand.IsEnabled = false;
                    }
                    else
                    {
                        CurrentBindableAssetItems = efhri.SubItems;
                        if (efhri.SubItems != null)
                        {
                            ObservableCollection<EFHierarchicalResultItem> efhriList = new ObservableCollection<EFHierarchicalResultItem>();
                            efhriList.Add(efhri);
                            AssetItemsCount = GetTotalItemCount(efhriList);
                        }
                    }
                }
                await ZoomToTrace();
                if (CurrentBindableAssetItems.Count() > 0)
                {
                    SelectedAssetItem = CurrentBindableAssetItems[0];
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// SubItems is set to null first, so if GetRelatedFeatures throws, the item keeps null
        /// SubItems and the exception reaches the caller; the callers check for null before they
        /// read Count. IsBusy is reset in finally either way.
        /// </summary>
        async Task LoadRelationshipsForItem(EFHierarchicalResultItem relationshipItem)
        {
            try
            {
                relationshipItem.SubItems = null;
                IsBusy = true;
                BusyContent = "Loading related items...";
                relationshipItem.SubItems = await EFRelationships.GetRelatedFeatures(relationshipItem, AssetItems);
            }
            finally
            {
                IsBusy = false;
            }
        }
        void IdentifyClear(object parameter)
        {
            ClearIdentifyItems();
        }

        /// <summary>
        /// Opens a modal details page for the current FeatureAttributes and does nothing when there
        /// are none. The page is built and pushed on the main thread. IsBusy is set before dispatch
        /// and cleared inside the dispatched work once the push finishes or fails.
        /// </summary>
        void OpenResultDetails(object parameter)
        {
            if (FeatureAttributes != null && FeatureAttributes.Count > 0)
            {
                IsBusy = true;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
                    try
                    {
                        CyroRex.Views.GenericDetailsModal uiResultsWindow = new GenericDetailsModal(new GenericDetailsModalViewModel()
                        {
                            Title = "Record Details",
                            WindowIcon = "Search40.png",
                            FeatureAttributes = FeatureAttributes
                        });
                        await Application.Current.MainPage.Navigation.PushModalAsync(uiResultsWindow, true);
                    }
                    catch (Exception ex)
                    {
                        EFMessenger.ShowAndLogExceptions(ex, "Unable to display record characteristics.");
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });
            }
        }
        /// <summary>
        /// Assigns new empty collections to both properties instead of clearing them in place, so
        /// any reference to the old collections keeps its items.
        /// </summary>
        void ClearIdentifyItems()
        {
            IdentifyItems = new ObservableCollection<EFHierarchicalResultItem>();
            CurrentBindableIdentifyItems = new ObservableCollection<EFHierarchicalResultItem>();
        }
        void ClearRelationships()
        {
            relationships.Clear();
        }
        void ClearAssetList()
        {
            m_AssetList.Clear();
        }
        /// <summary>
        /// Resets the asset tree, its bound view and the count to an empty state together.
        /// </summary>
        void ClearAssetItems()
        {
            AssetItems = new ObservableCollection<EFHierarchicalResultItem>();
            CurrentBindableAssetItems = new ObservableCollection<EFHierarchicalResultItem>();
            AssetItemsCount = 0;
        }

        /// <summary>
        /// Removes from the list the zone feature that refers to m_SelectedAsset, matching by
        /// object id or by global id according to the configured FeatureIdColumnName. Each zone
        /// table keeps the source feature's id and class code in its own pair of columns, which the
        /// switch selects by table name. If several features match, only the last one found is
        /// removed; with any other search field name, nothing is removed.
        /// </summary>
        void RemoveStartPointFromFeatureList(List<Feature> geodatabaseFeatures)
        {
            if (!geodatabaseFeatures.Any())
            {
                return;
            }
            string searchFieldName = ConfigManager.TracingToolSettings.FeatureIdColumnName;
            Feature featureToRemove = null;
            foreach (Feature gdbFeature in geodatabaseFeatures)
            {
                //have to jump through hoops here because we are now dealing with zone geodatabase tables, 
                //the object ids are no longer preserved
                string idName = string.Empty;
                string classNameNmae = string.Empty;
                switch (gdbFeature.FeatureTable.TableName)
                {
                    case "EF_ZONE_DEVICE":
                        idName = "DEV_FEATURE_CLASS_OBJECTID";
                        classNameNmae = "DEV_FEATURE_CLASS_NAME";
                        break;
                    case "EF_ZONE_LINE":
                        idName = "LINE_FEATURE_CLASS_OBJECTID";
                        classNameNmae = "LINE_FEATURE_CLASS_NAME";
                        break;
                    case "EF_ZONE_OTHER_FEATURE":
                        idName = "OTHER_FEATURE_CLASS_OBJECTID";
                        classNameNmae = "OTHER_FEATURE_CLASS_NAME";
                        break;
                    default:
                        break;
                }

                string featureId = gdbFeature.Attributes[idName].ToString();
                string featureClassName = zoneGDBCache.GetFeatureClassNameByCode(Convert.ToInt16(gdbFeature.Attributes[classNameNmae]));
                // OBJECTID compares text, for example a stored "42" against ObjectId 42. GLOBALID
                // parses both values as Guid, so braces and letter case do not affect the match.
                if (searchFieldName == "OBJECTID")
                {
                    if (featureId == m_SelectedAsset.ObjectId.ToString())
                    {
                        featureToRemove = gdbFeature;
                    }
                }
                else if (searchFieldName == "GLOBALID")
                {
                    if (Guid.Parse(featureId) == Guid.Parse(m_SelectedAsset.GlobalId))
                    {
                        featureToRemove = gdbFeature;
                    }
                }
            }

            if (featureToRemove != null)
            {
                geodatabaseFeatures.Remove(featureToRemove);
            }

        }
        /// <summary>
        /// Removes duplicate zone features by source feature id and can keep only protective
        /// devices or only customer features. Rows from the device table count as protective
        /// devices. Device and other-feature rows count as customer features when their class name
        /// appears in the comma-separated CustomerFeatureClassList; line rows never do. With both
        /// flags false, the first occurrence of each id is kept; with both flags true, nothing is
        /// kept.
        /// </summary>
        List<Feature> FilterFoundFeatures(List<Feature> features, bool protectiveOnly, bool customersOnly)
        {
            List<Feature> filteredFeatures = new List<Feature>();
            HashSet<string> idList = new HashSet<string>();
            string featureId = null;
            string featureClassName = null;
            bool isProtectiveDevice = false;
            bool isCustomerFeature = false;

            // A null or empty setting is replaced with an empty string so that Split always has a
            // string to work on; this value is written back to the shared settings object.
            if (string.IsNullOrEmpty(ConfigManager.TracingToolSettings.CustomerFeatureClassList))
            {
                ConfigManager.TracingToolSettings.CustomerFeatureClassList = string.Empty;
            }
            string[] customerFeatureClassList = ConfigManager.TracingToolSettings.CustomerFeatureClassList.Split(',');

            foreach (Feature feature in features)
            {
                IDictionary<string, object> featureAttributes = feature.Attributes;

                //reset all loop level vars
                featureId = null;
                featureClassName = null;
                isProtectiveDevice = false;
                isCustomerFeature = false;

                if (featureAttributes.ContainsKey("DEV_FEATURE_CLASS_NAME"))
                {
                    featureId = featureAttributes["DEV_FEATURE_CLASS_OBJECTID"].ToString();
                    // (Int16) here is an unboxing cast, unlike Convert.ToInt16 in
                    // RemoveStartPointFromFeatureList, so the stored class code must be a boxed
                    // short exactly. The other two branches use the same kind of cast.
                    featureClassName = zoneGDBCache.GetFeatureClassNameByCode((Int16)featureAttributes["DEV_FEATURE_CLASS_NAME"]);
                    isProtectiveDevice = true;
                    isCustomerFeature = IsFeatureClassNameInList(featureClassName, customerFeatureClassList);
                }
                else if (featureAttributes.ContainsKey("LINE_FEATURE_CLASS_OBJECTID"))
                {
                    featureId = featureAttributes["LINE_FEATURE_CLASS_OBJECTID"].ToString();
                    featureClassName = zoneGDBCache.GetFeatureClassNameByCode((Int16)featureAttributes["LINE_FEATURE_CLASS_NAME"]);
                }
                else if (featureAttributes.ContainsKey("OTHER_FEATURE_CLASS_OBJECTID"))
                {
                    featureId = featureAttributes["OTHER_FEATURE_CLASS_OBJECTID"].ToString();
                    featureClassName = zoneGDBCache.GetFeatureClassNameByCode((Int16)featureAttributes["OTHER_FEATURE_CLASS_NAME"]);
                    isCustomerFeature = IsFeatureClassNameInList(featureClassName, customerFeatureClassList);
                }
                // Duplicates are judged by the source id alone, across all tables: a device and a
                // line that both have id "42" produce only the first one. A feature rejected by
                // the filters still claims its id, and rows from unknown tables have no id and are
                // dropped.
                if (featureId != null && !idList.Contains(featureId))
                {
                    idList.Add(featureId);
                    if (!protectiveOnly && !customersOnly)
                    {
                        filteredFeatures.Add(feature);
                        continue;
                    }
                    else if (protectiveOnly && !customersOnly && isProtectiveDevice)
                    {
                        filteredFeatures.Add(feature);
                        continue;
                    }
                    else if (!protectiveOnly && customersOnly && isCustomerFeature)
                    {
                        filteredFeatures.Add(feature);
                        continue;
                    }
                }
            }
            return filteredFeatures;
        }

        /// <summary>
        /// Matches name against each list entry, ignoring case. Entries are not trimmed, so a list
        /// of "Meter, Service" fails to match "Service" because of the leading space.
        /// </summary>
        bool IsFeatureClassNameInList(string name, string[] list)
        {
            bool retValue = false;
            foreach (string item in list)
            {
                if (name.ToLower().Equals(item.ToLower()))
                {
                    retValue = true;
                    break;
                }
            }
            return retValue;
        }

        #endregion IdentifyResult Methods
    }
}
