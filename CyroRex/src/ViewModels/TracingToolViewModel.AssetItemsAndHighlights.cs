/*
 * Builds the tracing tool's hierarchical asset list and draws trace results on the map.
 * AddFeaturesToAssetItems turns zone rows into the asset features they point to and groups them by
 * layer name. AddFeaturesViaRelationshipsAsync then pulls in related records for configured source
 * tables, and GetBestLayerNameFor decides which group each related record goes into. Each group
 * becomes a parent item with one child per feature, carrying decoded attributes and possible
 * relationships; ItemTapped later turns a child's attributes into the attribute list.
 * HighlightZoneOnMapAsync adds zone graphics and grows the shared m_TraceExtent, optionally
 * drawing a shortest path instead, and FlashAllAssets blinks the currently bound items.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Symbology;
using System;
using System.Drawing;
using System.Linq;
using System.Globalization;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.IO;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Extensions;
using CyroRex.Utils;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        /// <summary>
        /// When featureList is null it is built from the zone rows in geodatabaseFeatures; when a
        /// featureList is passed in, that step is skipped and only relationship expansion and list
        /// building run. directlyAddedFeatureNames holds group keys whose features already had
        /// their related records added, so the second pass does not expand them again.
        /// </summary>
        private async Task AddFeaturesToAssetItems(ICollection<Feature> geodatabaseFeatures, Dictionary<string, List<Feature>> featureList = null, HashSet<string> directlyAddedFeatureNames = null)
        {
            BusyContent = "Adding features to the asset items list...";
            IsBusy = true;
            if (directlyAddedFeatureNames == null)
                directlyAddedFeatureNames = new HashSet<string>();
            if (ConfigManager.TracingToolSettings.SimulateLatency)
                await Task.Delay(ConfigManager.TracingToolSettings.MillisecondsDelay);
            // The previous results and relationships are cleared before any new items are added,
            // so the list only ever shows one trace at a time.
            ClearAssetItems();
            ClearRelationships();
            try
            {
                if (featureList == null)
                {
                    featureList = new Dictionary<string, List<Feature>>();
                    foreach (Feature aFeature in geodatabaseFeatures)
                    {
                        string zoneRelFieldNameObjId = string.Empty;
                        string zoneRelFieldNameClassName = string.Empty;
                        // Each zone table keeps the asset's id and class code in differently named
                        // columns; the switch picks the pair to read for this row.
                        switch (aFeature.FeatureTable.TableName)
                        {
                            case "EF_ZONE_DEVICE":
                                zoneRelFieldNameObjId = "DEV_FEATURE_CLASS_OBJECTID";
                                zoneRelFieldNameClassName = "DEV_FEATURE_CLASS_NAME";
                                break;
                            case "EF_ZONE_LINE":
                                zoneRelFieldNameObjId = "LINE_FEATURE_CLASS_OBJECTID";
                                zoneRelFieldNameClassName = "LINE_FEATURE_CLASS_NAME";
                                break;
                            case "EF_ZONE_OTHER_FEATURE":
                                zoneRelFieldNameObjId = "OTHER_FEATURE_CLASS_OBJECTID";
                                zoneRelFieldNameClassName = "OTHER_FEATURE_CLASS_NAME";
                                break;
                        }
                        string assetFeatureClassObjId = aFeature.Attributes[zoneRelFieldNameObjId].ToString();
                        // The class column holds a numeric code that the zone cache maps to a
                        // feature class name, which GetAssociatedFeature needs together with the
                        // id.
                        string assetFeatureClassName = zoneGDBCache.GetFeatureClassNameByCode(Convert.ToInt16(aFeature.Attributes[zoneRelFieldNameClassName]));
                        Feature assetFeature = await GetAssociatedFeature(assetFeatureClassObjId, assetFeatureClassName);
                        if (assetFeature != null)
                        {
                            string mapServiceNameAlt = EFUtils.StripLayersScalePrefix(assetFeature.FeatureTable.LayerInfo.ServiceLayerName);
                            // For gas traces an asset is kept only where it intersects a zone
                            // geometry, and it is added once for each zone it intersects.
                            // Geometries with curves on either side are skipped, so no
                            // intersection test is made for them.
                            if (m_TracingType == TracingType.Gas)
                            {
                                foreach (Geometry zoneGeom in m_zonesGeom)
                                {
                                    if (!assetFeature.Geometry.HasCurves && !zoneGeom.HasCurves)
                                    {
                                        if (GeometryEngine.Intersects(assetFeature.Geometry, zoneGeom))
                                        {
                                            if (!featureList.ContainsKey(mapServiceNameAlt))
                                            {
                                                featureList.Add(mapServiceNameAlt, new List<Feature>());
                                            }
                                            featureList[mapServiceNameAlt].Add(assetFeature);
                                        }
                                    }
                                }
                            }

                            else
                            {
                                if (!featureList.ContainsKey(mapServiceNameAlt))
                                {
                                    featureList.Add(mapServiceNameAlt, new List<Feature>());
                                }

                                featureList[mapServiceNameAlt].Add(assetFeature);
                            }

                            // The key is recorded even for gas assets that matched no zone, and
                            // their related records are still gathered just below.
                            directlyAddedFeatureNames.Add(mapServiceNameAlt);
                            await AddFeaturesViaRelationshipsAsync(assetFeature, featureList);
                        }
                    }
                }
                // The keys are copied first because AddFeaturesViaRelationshipsAsync can add new
                // keys to featureList, and changing a dictionary while enumerating its keys
                // throws. Groups created during this pass are not in the copy, so expansion goes
                // only one level beyond the direct features.
                List<string> allFeatureNames = new List<string>();
                foreach (string aName in featureList.Keys)
                    allFeatureNames.Add(aName);
                foreach (string featureClassName in allFeatureNames)
                {
                    if (!directlyAddedFeatureNames.Contains(featureClassName))
                    {
                        var addedFeatures = featureList[featureClassName];
                        if (addedFeatures != null)
                        {
                            // ToList takes a snapshot because relationship lookups may append to
                            // this same list while it is being walked.
                            foreach (Feature aFeature in addedFeatures.ToList())
                            {
                                await AddFeaturesViaRelationshipsAsync(aFeature, featureList);
                            }
                        }
                    }
                }
                foreach (string key in featureList.Keys)
                {
                    // One parent item is built per group key; its child items are the features in
                    // that group.
                    EFHierarchicalResultItem resultTypeLSTItem = new EFHierarchicalResultItem
                    {
                        ItemLabel = key,
                        ItemSublabel = (m_TracingType == TracingType.Electric) ? "Electric" : "Gas",
                        ItemIcon = ConfigManager.GeneralAppSettings.FeatureClassIcon,
                        SubItems = new ObservableCollection<EFHierarchicalResultItem>()
                    };
                    foreach (var assetItem in featureList[key])
                    {
                        // The parent's layer name comes from the first feature in the group whose
                        // map service lookup returns a non-empty name.
                        if (string.IsNullOrEmpty(resultTypeLSTItem.LayerName))
                            resultTypeLSTItem.LayerName = GetMapServiceName(assetItem);
                        string possibleDisplayName = EFUtils.SafeGetDisplayFieldName(assetItem.FeatureTable.LayerInfo,assetItem.FeatureTable);
                        EFHierarchicalResultItem featureTypeLSTItem = new EFHierarchicalResultItem
                        {
                            LayerID = (int)assetItem.FeatureTable.LayerInfo.ServiceLayerId,
                            ObjectID = Convert.ToInt32(assetItem.Attributes[assetItem.FeatureTable.ObjectIdField]),
                            ItemLabel = (assetItem.Attributes[possibleDisplayName] == null) ? "Unknown" : assetItem.Attributes[possibleDisplayName].ToString(),
                            ItemSublabel = resultTypeLSTItem.ItemLabel,
                            ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon,
                            DisplayFieldName = possibleDisplayName,
                            Feature = new Graphic(assetItem.Geometry, assetItem.Attributes),
                            LayerName = key,
                            SubItems = new ObservableCollection<EFHierarchicalResultItem>(),
                            ParentItemId = resultTypeLSTItem.ItemId,
                            RealFeature = assetItem,
                            FeatureTable = (GeodatabaseFeatureTable)assetItem.FeatureTable
                        };
                        // OriginalAttributes is a copy of the graphic's attributes, so decoding
                        // subtypes and coded values into readable text does not change the
                        // graphic.
                        featureTypeLSTItem.OriginalAttributes = new System.Collections.Generic.Dictionary<string, object>(featureTypeLSTItem.Feature.Attributes);
                        EFUtils.DecodeSubTypes(assetItem.FeatureTable, featureTypeLSTItem.OriginalAttributes);
                        EFUtils.DecodeCodedValues(assetItem.FeatureTable, featureTypeLSTItem.OriginalAttributes);
                        featureTypeLSTItem.OriginalAliasAttributes = EFUtils.SetAttributeKeysToColumnName((GeodatabaseFeatureTable)assetItem.FeatureTable, featureTypeLSTItem.OriginalAttributes);
                        // Exclusion fields are removed from both the alias dictionary and the
                        // graphic's attributes; ItemTapped shows one of these, depending on
                        // whether alias attributes exist.
                        foreach (string s in ConfigManager.IdentifyToolSettings.ExclusionFields)
                        {
                            EFUtils.DictionaryCaseInsensitiveDelete(featureTypeLSTItem.OriginalAliasAttributes, s);
                            EFUtils.DictionaryCaseInsensitiveDelete(featureTypeLSTItem.Feature.Attributes, s);
                        }
                        resultTypeLSTItem.SubItems.Add(featureTypeLSTItem);
                        // First lookup uses the group key (a layer or service name). If it yields
                        // nothing, the table name is tried instead, under the layer's name (a
                        // local geodatabase's layers bear their service's label), and failures
                        // there are ignored.
                        featureTypeLSTItem.SubItems = EFRelationships.GetPossibleRelationships(assetItem.FeatureTable.FeatureLayer.Id, key, featureTypeLSTItem.ItemId, featureTypeLSTItem.RealFeature);
                        if (featureTypeLSTItem.SubItems == null || featureTypeLSTItem.SubItems.Count == 0)
                        {
                            try
                            {
                                featureTypeLSTItem.SubItems = EFRelationships.GetPossibleRelationships(assetItem.FeatureTable.FeatureLayer.Name, featureTypeLSTItem.RealFeature.FeatureTable.TableName, featureTypeLSTItem.ItemId, featureTypeLSTItem.RealFeature);
                            }
                            catch
                            {
                            }
                        }
                    }
                    AssetItems.Add(resultTypeLSTItem);
                }
                // The count is taken over the whole hierarchy through GetTotalItemCount, so it
                // includes sub-items as well as the top-level groups.
                if (AssetItems != null)
                    AssetItemsCount = GetTotalItemCount(AssetItems);
            }
            catch (Exception ex)
            {
                // After an error the partial list is cleared; because this return sits inside try,
                // the finally block still runs and rebinds the list.
                IsBusy = false;
                ClearAssetItems();
                EFMessenger.ShowAndLogExceptions(ex);
                return;
            }
            finally
            {
                IsBusy = false;
                if (AssetItems.Count == 0)
                    EFMessenger.toastMsg("No features found...");
                // When exactly one group exists its children are bound directly, so the user skips
                // a level that would hold a single entry.
                if (AssetItems.Count != 1)
                    CurrentBindableAssetItems = AssetItems;
                else
                    CurrentBindableAssetItems = AssetItems[0].SubItems;
            }
        }

        /// <summary>
        /// The names a spec can match are the table's display name, its table name and its layer
        /// name, all lower-cased so the comparison with SourceTable ignores case. Related records
        /// are filed under the name from GetBestLayerNameFor, creating the group when needed. Any
        /// failure is swallowed and the method returns true in every case, so a caller cannot tell
        /// whether records were added.
        /// </summary>
        private async Task<bool> AddFeaturesViaRelationshipsAsync(Feature aFeature, Dictionary<string, List<Feature>> featureSet)
        {
            try
            {
                var possibleNames = new HashSet<string>();
                if (aFeature.FeatureTable != null)
                {
                    possibleNames.Add(aFeature.FeatureTable.DisplayName.ToLower());
                    possibleNames.Add(aFeature.FeatureTable.TableName.ToLower());
                    if (aFeature.FeatureTable.FeatureLayer != null)
                        possibleNames.Add(aFeature.FeatureTable.FeatureLayer.Name.ToLower());
                }
                foreach (TraceRelatedFeatureSpec aSpec in ConfigManager.TracingToolSettings.TraceRelatedFeatures)
                {
                    if (possibleNames.Contains(aSpec.SourceTable.ToLower()))
                    {
                        string relationshipName = aSpec.RelationshipName;
                        IReadOnlyList<Feature> relatedFeatures = await EFRelationships.GetRelatedRecordsAsync(aFeature, relationshipName);
                        foreach (Feature relFeature in relatedFeatures)
                        {
                            string layerName = await GetBestLayerNameFor(relFeature);
                            if (!featureSet.ContainsKey(layerName))
                            {
                                featureSet[layerName] = new List<Feature>();
                            }
                            featureSet[layerName].Add(relFeature);
                        }
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        private async Task<string> GetBestLayerNameFor(Feature aFeature)
        {
            string layerName = null;
            GeodatabaseFeatureTable gft = (GeodatabaseFeatureTable)aFeature.FeatureTable;
            string clause = null;
            if (!(string.IsNullOrEmpty(gft.GlobalIdField)))
            {
                // The GlobalID clause quotes the value and doubles any single quote inside it, so
                // a value such as a'b becomes 'a''b'. The ObjectID clause is left unquoted because
                // it is numeric.
                clause = string.Format("{0}='{1}'", gft.GlobalIdField, Convert.ToString(aFeature.GetAttributeValue(gft.GlobalIdField)).Replace("'", "''"));
            }
            else if (!string.IsNullOrEmpty(gft.ObjectIdField))
            {
                clause = string.Format("{0}={1}", gft.ObjectIdField, aFeature.GetAttributeValue(gft.ObjectIdField));
            }
            if (!string.IsNullOrEmpty(clause))
            {
                // Layers are checked in the order GetLayerByName returns them, and the first one
                // that shows this feature wins.
                List<Layer> lyrs = GetLayerByName(gft.TableName);
                foreach (Layer aLyr in lyrs)
                {
                    FeatureLayer fl = null;
                    try
                    {
                        // A layer that is not a FeatureLayer makes the cast throw; the catch
                        // leaves fl null so that layer is skipped.
                        fl = (FeatureLayer)aLyr;
                    }
                    catch
                    {
                    }
                    if (fl != null)
                    {
                        if (fl.FeatureTable.TableName.Equals(aFeature.FeatureTable.TableName))
                        {
                            if (string.IsNullOrEmpty(fl.DefinitionExpression))
                            {
                                layerName = fl.Name;
                            }
                            else
                            {
                                // The definition expression is wrapped in parentheses so an OR
                                // inside it cannot escape the AND. For example, an id clause X and
                                // a definition A OR B become "X AND (A OR B)", which counts only
                                // this feature, and only if the layer shows it.
                                string testClause = string.Format("{0} AND ({1})", clause, fl.DefinitionExpression);
                                QueryParameters qp = new QueryParameters
                                {
                                    WhereClause = testClause
                                };
                                long featCount = await gft.QueryFeatureCountAsync(qp);
                                if (featCount > 0)
                                {
                                    layerName = fl.Name;
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(layerName))
                        break;
                    else
                        fl = null;
                }
            }
            // When no layer shows the feature, or no id field exists to build a clause, the raw
            // table name becomes the group key.
            if (string.IsNullOrEmpty(layerName))
                layerName = gft.TableName;
            return layerName;
        }

        public void ItemTapped(object parameter)
        {
            try
            {
                SelectedAssetItem = (EFHierarchicalResultItem)parameter;
                if (SelectedAssetItem.Feature == null)
                    return;
                IDictionary<string, object> attrs = new Dictionary<string, object>();
                bool hasAliasAttributes = false;
                // Alias attributes are preferred whenever they are non-empty; otherwise the
                // graphic's own attributes are shown. The flag tells the reordering step which
                // kind of keys it is given.
                if ((SelectedAssetItem.OriginalAliasAttributes != null) && (SelectedAssetItem.OriginalAliasAttributes.Count > 0))
                {
                    attrs = SelectedAssetItem.OriginalAliasAttributes;
                    hasAliasAttributes = true;
                }

                else
                {
                    attrs = SelectedAssetItem.Feature.Attributes;
                    hasAliasAttributes = false;
                }
                if (!ConfigManager.IdentifyToolSettings.IsAlphabeticalSort)
                    attrs = EFUtils.SetAttributeOrderToMxdOrder(SelectedAssetItem.FeatureTable, attrs, hasAliasAttributes);
                FeatureAttributes.DisposeObservableCollection();
                // ToTitleCase uses en-US rules no matter what the device culture is. Lower- or
                // mixed-case words get an initial capital, while words written fully in capitals
                // are left as they are.
                TextInfo myTI = new CultureInfo("en-US", false).TextInfo;
                List<FeatureAttribute> fAttributes = new List<FeatureAttribute>() ;
                foreach (KeyValuePair<string, object> pair in attrs)
                {
                    fAttributes.Add(new FeatureAttribute { FieldName = myTI.ToTitleCase(pair.Key), FieldValue = pair.Value });
                }
                FeatureAttributes = new ObservableCollection<object>(fAttributes);
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        /// <summary>
        /// A service matches in one of two ways: the geodatabase path contains the mobile map
        /// package's file name without extension, ignoring case (so a package named Gas.mmpk
        /// matches any path containing "gas"), or a data source's IdentifyGdb equals the path
        /// exactly. The first matching service's label is returned, and an empty string means no
        /// match.
        /// </summary>
        private string GetMapServiceName(Feature feature)
        {
            GeodatabaseFeatureTable gft = (GeodatabaseFeatureTable)feature.FeatureTable;
            string featureTableGeoDB = gft.Geodatabase.Path;
            foreach (MapService aDBService in ApplicationManager.AddDataTool.OperationalLayers)
            {
                if (!string.IsNullOrEmpty(aDBService.MobileMapPackage) && aDBService.MobileMapPackageMapIndex != null)
                {
                    string aMobileMapPackageBaseName = Path.GetFileNameWithoutExtension(aDBService.MobileMapPackage);
                    if (featureTableGeoDB.ToLower().Contains(aMobileMapPackageBaseName.ToLower()))
                        return aDBService.Label;
                }
                foreach (MapServiceDataSource dms in aDBService.MapServiceDataSources)
                {
                    if (dms.IdentifyGdb == featureTableGeoDB)
                        return aDBService.Label;
                }
            }
            return string.Empty;
        }

        private async Task<bool> HighlightZoneOnMapAsync(Feature zone, Feature entryFeature = null, ICollection<Feature> exitFeatures = null, Esri.ArcGISRuntime.Geometry.Geometry overrideGeometry = null)
        {
            Esri.ArcGISRuntime.Geometry.Geometry geomToHighlight = zone.Geometry;
            if (overrideGeometry != null)
                geomToHighlight = overrideGeometry;

            if (geomToHighlight != null)
            {
                // m_TraceExtent is shared across calls and grows by union, so after several zones
                // it covers all of them.
                if (m_TraceExtent == null)
                {
                    m_TraceExtent = geomToHighlight.Extent;
                }
                else
                {
                    EnvelopeBuilder eb = new EnvelopeBuilder(m_TraceExtent);
                    eb.UnionOf(geomToHighlight.Extent);
                    m_TraceExtent = eb.ToGeometry();
                }
                // The drawn geometry may be a derived shortest path, but the symbol below is
                // chosen from the type of the original geometry.
                Graphic aGraphic = new Graphic
                {
                    Geometry = await GetGeometryForZoneRenderAsync(geomToHighlight, entryFeature, exitFeatures)
                };
                switch (geomToHighlight.GeometryType)
                {
                    case GeometryType.Point:
                        aGraphic.Symbol = EFUtils.GetPointHighlightSymbol();
                        break;
                    case GeometryType.Polyline:
                        aGraphic.Symbol = EFUtils.GetLineHighlightSymbol(GetSpecifiedColor(ConfigManager.TracingToolSettings.TraceBrushColor), ConfigManager.TracingToolSettings.TraceBrushWidth);
                        break;
                    case GeometryType.Polygon:
                        aGraphic.Symbol = EFUtils.GetPolygonHighlightSymbol();
                        break;
                    default:
                        aGraphic.Symbol = EFUtils.GetPointHighlightSymbol();
                        break;
                }
                if (!m_TracingToolGraphicsLayer.Graphics.Contains(aGraphic))
                    m_TracingToolGraphicsLayer.Graphics.Add(aGraphic);
            }
            return true;
        }

        /// <summary>
        /// The string is first read as a hex color; only if that throws is it tried as a color
        /// name. LawnGreen remains only when both attempts throw.
        /// </summary>
        private System.Drawing.Color GetSpecifiedColor(string colorSpec)
        {
            System.Drawing.Color foundColor = System.Drawing.Color.LawnGreen;
            bool isErrorFlag = false;
            try
            {
                foundColor = EFUtils.GetColorFromHex(colorSpec);
            }
            catch
            {
                isErrorFlag = true;
            }
            if (isErrorFlag)
            {
                try
                {
                    foundColor = System.Drawing.Color.FromName(colorSpec);
                }
                catch
                {
                }
            }
            return foundColor;
        }

        private void FlashAllAssets(object parameter)
        {

            // The returned task is not awaited, so FlashAllAssets returns at once while the
            // flashing runs on the main thread.
            Device.InvokeOnMainThreadAsync( async () =>
            {
                IsBusy = true;
                BusyContent = "Flashing graphics...";
                FlashAllAssetCommand.IsEnabled = false;
                List<Graphic> graphicsToFlash = new List<Graphic>();
                GraphicsOverlay flashOverlay = null;
                try
                {
                    flashOverlay = EFUtils.GetToolGraphicsLayer("FlashGraphicsLayer");
                    if (flashOverlay != null)
                    {
                        flashOverlay.Graphics.Clear();
                        flashOverlay.IsVisible = true;
                        SimpleFillSymbol sfs = EFUtils.GetPolygonHighlightSymbol();
                        SimpleLineSymbol sls = EFUtils.GetLineHighlightSymbol();
                        SimpleMarkerSymbol sms = EFUtils.GetPointHighlightSymbol();
                        // Only the currently bound items are flashed: the groups, or a single
                        // group's children. A geometry that is not a polygon, envelope, polyline
                        // or point gets no symbol.
                        foreach (EFHierarchicalResultItem aItem in CurrentBindableAssetItems)
                        {
                            if ((aItem.Feature != null) && (aItem.Feature.Geometry != null))
                            {
                                Graphic aGraphicToFlash = new Graphic();
                                aGraphicToFlash.Geometry = aItem.Feature.Geometry;
                                graphicsToFlash.Add(aGraphicToFlash);
                                if ((aGraphicToFlash.Geometry is Polygon) || (aGraphicToFlash.Geometry is Envelope))
                                {
                                    aGraphicToFlash.Symbol = sfs;
                                }
                                else if (aGraphicToFlash.Geometry is Polyline)
                                {
                                    aGraphicToFlash.Symbol = sls;
                                }
                                else if (aGraphicToFlash.Geometry is MapPoint)
                                {
                                    aGraphicToFlash.Symbol = sms;
                                }
                            }
                        }
                        // Three blinks of 500 ms on, with 500 ms off between them: visible at 0,
                        // 1000 and 2000 ms, cleared for the last time at 2500 ms.
                        for (int i = 0; i < 3; i++)
                        {
                            flashOverlay.Graphics.AddRange(graphicsToFlash);
                            await Task.Delay(500);
                            if (i != 2)
                            {
                                flashOverlay.Graphics.Clear();
                                await Task.Delay(500);
                            }
                        }
                        flashOverlay.Graphics.Clear();
                    }
                }
                catch
                {

                }
                finally
                {
                    // The command is re-enabled and the overlay hidden whether or not flashing
                    // failed.
                    FlashAllAssetCommand.IsEnabled = true;
                    IsBusy = false;
                    if (flashOverlay != null)
                        flashOverlay.IsVisible = false;
                }
            });
        }
        
        private async Task<Geometry> GetGeometryForZoneRenderAsync(Geometry zoneGeometry, Feature entryFeature, ICollection<Feature> exitFeatures)
        {
            Geometry geomToUse = null;
            // A shortest path is tried only when it is switched on in the settings, an entry
            // feature exists and there is exactly one exit. In every other case, and whenever the
            // path comes back null, the whole zone geometry is drawn.
            if (ConfigManager.TracingToolSettings.DeriveShortestPath)
            {
                if ((entryFeature != null) && (exitFeatures != null) && (exitFeatures.Count == 1))
                {
                    Feature exitFeature = exitFeatures.ElementAt(0);
                    if (exitFeature != null)
                    {
                        geomToUse = await GetShortestPathGeometryAsync(zoneGeometry, entryFeature, exitFeature);
                    }
                }
            }
            if (geomToUse == null)
            {
                geomToUse = zoneGeometry;
            }
            return geomToUse;
        }


        private async Task<Geometry> GetShortestPathGeometryAsync(Geometry aPolyline, Feature entryFeature, Feature exitFeature)
        {
            MapPoint entryPoint = await GetShortestPathDerivationPointAsync(entryFeature);
            MapPoint exitPoint = await GetShortestPathDerivationPointAsync(exitFeature);
            // The zone geometry must be a Polyline, because the cast throws for any other type.
            return PathDeriver.DeriveShortestPath(entryPoint, exitPoint, (Polyline)aPolyline);
        }

        private async Task<MapPoint> GetShortestPathDerivationPointAsync(Feature aFeature)
        {
            MapPoint aPoint = null;
            // For a zone device row, the point comes from the device feature it references; if
            // that geometry is not a MapPoint the cast fails and null is returned. Rows from any
            // other table use m_startPoint instead.
            if (aFeature.FeatureTable.TableName.ToLower().Equals("ef_zone_device"))
            {
                string asset_id_candidate = aFeature.Attributes["DEV_FEATURE_CLASS_OBJECTID"].ToString();
                string featureClass = zoneGDBCache.GetFeatureClassNameByCode(Convert.ToInt16(aFeature.Attributes["DEV_FEATURE_CLASS_NAME"]));
                Feature aDeviceFeature = await GetAssociatedFeature(asset_id_candidate, featureClass );
                if (aDeviceFeature != null)
                {
                    try
                    {
                        aPoint = (MapPoint)aDeviceFeature.Geometry;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                aPoint = m_startPoint;
            }
            return aPoint;
        }

        private async Task<List<Feature>> GetZoneDevicesForFeatureAsync(Feature aFeature)
        {
            List<Feature> zoneDevices = new List<Feature>();
            try
            {
                GeodatabaseFeatureTable gft = (GeodatabaseFeatureTable)aFeature.FeatureTable;
                string globalId = GetGlobalIDForFeature(aFeature, gft.GlobalIdField);
                FeatureTable zoneDevicesTable = zoneGDBCache.GetFeatureTableOrFeatureClass("EF_ZONE_DEVICE");
                // The GlobalID is upper-cased, single quotes in it are doubled, and it is wrapped
                // in braces and quotes to match how zone device rows store the referenced id.
                string whereClause = "DEV_FEATURE_CLASS_OBJECTID = '{" + globalId.ToUpper().Replace("'", "''") + "}'";
                foreach (Feature row in await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)zoneDevicesTable, whereClause))
                {
                    zoneDevices.Add(row);
                }
            }
            catch
            {
            }
            return zoneDevices;
        }
    }
}
