/*
 * Loads the signed-in user's map markups from the local geodatabase and fills each one with its
 * child point, line, area and text features, attachment count, work order link and sharing state.
 * It then enables the markup commands. Map taps are buffered and queried against every layer named
 * with the markup prefix. When a tap hits several features, a pick list is shown, and
 * ProcessMultiSelect sends the chosen feature to select, edit, delete or copy-paste according to
 * m_CurrentMapToolType. Several methods work on the shared SelectedMapMarkup: deleting its child
 * features, rebuilding its footprint polygon from those children, and checking that footprint
 * against the visible map area.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Models;
using CyroRex.Models.MapMarkup;
using CyroRex.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        #region DataBinding Commands

        /// <summary>
        /// Returns true only when the whole load finishes, including shared markups. Any exception
        /// shows a toast and returns false. The finally block still clears the busy state and
        /// refreshes the list tools for the markups added before the failure.
        /// </summary>
        public async Task<bool> DisplayMapMarkups()
        {
            bool success = false;

            try
            {
                IsBusy = true;
                BusyContent = "Loading map markups ...";

                // This must run first because every query below reads the feature tables it sets.
                LoadMapMarkupGeodatabaseAndTables();

                // Both lists are cleared so that repeated calls do not duplicate entries. The same
                // MapMarkup instance is added to both lists.
                MapMarkups.Clear();
                m_OriginalMapMarkupList.Clear();

                // Matches the creator without regard to case. Single quotes are doubled so a name
                // like O'Neil becomes o''neil and stays a valid SQL string literal.
                string whereClause = "LOWER(CREATED_BY) = '" + ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''") + "'";
                var queriedFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupFeatureTable, whereClause);
                // Sorts newest first on the creation date attribute.
                List<Feature> mapMarkupFeats = queriedFeats.OrderByDescending(o => o.Attributes[m_CreationDateFieldName]).ToList();

                foreach (Feature mmFeat in mapMarkupFeats)
                {
                    MapMarkup mapMarkup = new MapMarkup();
                    // A null date, creator or title attribute throws on ToString here, and the
                    // catch block then stops the whole load.
                    mapMarkup.CreateDate = Convert.ToDateTime(mmFeat.Attributes[m_CreationDateFieldName].ToString());
                    mapMarkup.Feature = mmFeat;
                    mapMarkup.Creator = mmFeat.Attributes[m_CreatedByFieldName].ToString();
                    mapMarkup.Title = mmFeat.Attributes[m_TitleFieldName].ToString();
                    // A null share list is stored as an empty string, so the Contains checks
                    // further down cannot throw.
                    mapMarkup.SharedWith = mmFeat.Attributes[m_SharedWithFieldName] == null ? String.Empty : mmFeat.Attributes[m_SharedWithFieldName].ToString();
                    // This unboxing cast works only if the attribute holds a boxed Guid.
                    mapMarkup.GlobalId = (Guid)mmFeat.Attributes[m_MapMarkupFeatureTable.GlobalIdField];
                    // These are the defaults for an unlinked markup: the associate button and
                    // display value follow the config setting, and the disassociate button is
                    // hidden.
                    mapMarkup.WorkOrderAssociateVisible = ConfigManager.MapMarkupToolSettings.EnableWorkOrderAssociation;
                    mapMarkup.WorkOrderDisassociateVisible = false;
                    mapMarkup.WorkOrderDisplayValueVisible = ConfigManager.MapMarkupToolSettings.EnableWorkOrderAssociation;

                    // A work order counts as linked only when the attribute is non-null and parses
                    // to a non-empty Guid. A value that is not a GUID makes Guid.Parse throw.
                    if (mmFeat.Attributes[m_WorkOrderGlobalIdFieldName] != null && Guid.Parse(mmFeat.Attributes[m_WorkOrderGlobalIdFieldName].ToString()) != Guid.Empty)
                    {
                        mapMarkup.WorkOrderGlobalId = (Guid)mmFeat.Attributes[m_WorkOrderGlobalIdFieldName];
                        mapMarkup.WorkOrderDisplayValue = mmFeat.Attributes[m_WorkOrderDisplayName] == null ? String.Empty : mmFeat.Attributes[m_WorkOrderDisplayName].ToString();
                        // When a work order is linked, the associate button is swapped for the
                        // disassociate button. Both still depend on the config setting.
                        mapMarkup.WorkOrderAssociateVisible = false;
                        mapMarkup.WorkOrderDisassociateVisible = ConfigManager.MapMarkupToolSettings.EnableWorkOrderAssociation;
                        mapMarkup.WorkOrderDisplayValueVisible = ConfigManager.MapMarkupToolSettings.EnableWorkOrderAssociation;
                    }

                    // These calls are awaited one after another, so each markup costs four
                    // child-table queries plus the sharing and attachment lookups before the next
                    // one starts.
                    mapMarkup.RelatedFeatures = await GetMapMarkupRelatedFeatures(mapMarkup);
                    mapMarkup.SharedWithOthers = await IsMapMarkupSharedWithOthers(mapMarkup);
                    mapMarkup.AttachmentCount = await GetAttachmentCount(mmFeat);

                    // The share state is a substring test for the group name followed by "|". For
                    // example, SharedWith "Crew|Ops|" with group "Ops" gives UnshareAllVisible
                    // true and ShareAllVisible false.
                    mapMarkup.ShareAllVisible = !mapMarkup.SharedWith.Contains(ApplicationManager.SelectedPortalGroupName + "|");
                    mapMarkup.UnshareAllVisible = mapMarkup.SharedWith.Contains(ApplicationManager.SelectedPortalGroupName + "|");

                    MapMarkups.Add(mapMarkup);
                    m_OriginalMapMarkupList.Add(mapMarkup);
                }

                await GetSharedMapMarkups();

                // Markup commands are enabled only on success. The list tools are refreshed in
                // finally whatever the outcome.
                EnableMapMarkupTools(true);
                success = true;
            }
            catch (Exception oEx)
            {
                Trace.WriteLine(oEx.Message);
                Trace.WriteLine(oEx.StackTrace);
                EFMessenger.toastMsg("Cannot display your list of map markups ...");
            }
            finally
            {
                IsBusy = false;
                EnableMapMarkupListTools();
            }

            return success;
        }

        /// <summary>
        /// Runs after the user picks one entry from the pick list. The list is hidden first, then
        /// the chosen feature is handled according to the active tool mode. Errors are caught and
        /// logged here.
        /// </summary>
        async void ProcessMultiSelect(object parameter)
        {
            try
            {
                HideMultiSelectUI(null);

                Feature eFeature = SelectedMultiSelectFeature?.Feature;
                if (eFeature == null)
                {
                    EFMessenger.toastMsg("Please select a feature.");
                    return;
                }

                switch (m_CurrentMapToolType)
                {
                    // Select mode applies SetOptions and then highlights the feature in its own
                    // layer.
                    case EFEnums.MapToolType.SelectMapMarkupFeature:
                        SetOptions(eFeature);
                        eFeature.FeatureTable.FeatureLayer.SelectFeature(eFeature);
                        break;

                    case EFEnums.MapToolType.EditMapMarkupFeature:
                        await EditMapMarkupFeatureAsync(eFeature);
                        break;
                
                    // Delete mode asks for confirmation and removes only the chosen feature from
                    // its table.
                    case EFEnums.MapToolType.DeleteMapMarkupFeature:
                        bool yesNoMsg = await EFMessenger.yesNoMsg("Are you sure you would like to delete the selected map markup features?", "Delete Map Markup Features");
                        if (yesNoMsg)
                        {
                            await eFeature.FeatureTable.DeleteFeatureAsync(eFeature);
                        }
                        break;

                    case EFEnums.MapToolType.CopyPasteMapMarkupFeature:
                        PerformCopyPaste(eFeature);
                        break;
                }
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx, "There was an error processing the selection.");
            }
        }



        /// <summary>
        /// A point tap becomes a buffer of map scale times the tolerance factor; for example, scale
        /// 2000 and factor 0.01 give a distance of 20 map units. Each layer matching the prefix is
        /// queried with SelectionMode.New, which replaces that layer's previous selection. The
        /// result is null when no layer matches or an error occurs, an empty list when layers match
        /// but nothing is hit, and otherwise the merged hits.
        /// </summary>
        private async Task<List<Feature>> GetFeaturesAtLocation(Esri.ArcGISRuntime.Geometry.Geometry geom, bool selectOneFeature)
        {
            try
            {
                Esri.ArcGISRuntime.Geometry.Geometry geomToUse = geom;
                if (geom is MapPoint)
                {
                    geomToUse = Esri.ArcGISRuntime.Geometry.GeometryEngine.Buffer(geom, ApplicationManager.MainMapView.MapScale * ConfigManager.MapMarkupToolSettings.MapScaleToleranceFactor);
                }

                var lysToQuery = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);

                List<Feature> selFeats = null;
                foreach (var lyr in lysToQuery)
                {
                    QueryParameters qp = new QueryParameters();
                    qp.Geometry = geomToUse;
                    qp.ReturnGeometry = true;
                    qp.SpatialRelationship = SpatialRelationship.Intersects;
                    // This cast assumes every prefixed layer is a FeatureLayer. Any other layer
                    // type throws and ends in the catch.
                    var featLyr = (FeatureLayer)lyr;
                    var qr = await featLyr.SelectFeaturesAsync(qp, SelectionMode.New);

                    Esri.ArcGISRuntime.Data.Feature closestFeature = null;
                    // The "closest" feature is simply the first result in each layer; no distance
                    // is computed. Only the layer's visible selection is narrowed to it, and the
                    // returned list still holds every hit.
                    if (selectOneFeature)
                    {
                        foreach (var f in qr)
                        {
                            closestFeature = f;
                            break;
                        }

                        if (closestFeature != null)
                        {
                            featLyr.ClearSelection();
                            featLyr.SelectFeature(closestFeature);
                        }
                    }


                    if (qr != null)
                    {
                        if (selFeats == null)
                        {
                            selFeats = qr.ToList();
                        }
                        else
                        {
                            // Union drops duplicates, and the hits from this layer are placed
                            // ahead of those gathered earlier.
                            selFeats = qr.Union(selFeats).ToList();
                        }
                    }
                }

                return selFeats;
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
                return null;
            }
        }

        /// <summary>
        /// After confirmation, switches to the pan tool, hides the property panel, completes
        /// editing and cancels any sketch before deleting. This order means no edit in progress
        /// still holds the removed features. The child features of SelectedMapMarkup are deleted,
        /// and its footprint is then rebuilt.
        /// </summary>
        private async void Clear(object parameter)
        {
            try
            {
                bool yesNoMsg = await EFMessenger.yesNoMsg("Are you sure you would like to delete all map markup features?", "Clear Map Markup Features");
                if (yesNoMsg)
                {
                    EFUtils.ActivatePanTool();
                    SetFeaturePropertyVisibility(MapMarkupShapeType.Null);
                    CompleteEditing();
                    CancelActiveSketch();
                    await DeleteExistingMapMarkupData();
                    await ResetMapMarkupExtent();
                }
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
            }
        }
        #endregion
        #region Utility Methods

        /// <summary>
        /// Queries the parent record with Contains against the visible extent, so it is found only
        /// when its whole footprint lies inside the view. If nothing is found, the user's yes/no
        /// answer is returned; if found, the result is true; on error, false.
        /// </summary>
        private async Task<bool> CheckExtentOfMapMarkupFeatures()
        {
            bool success = true;

            try
            {
                QueryParameters qp = new QueryParameters();
                qp.Geometry = ApplicationManager.MainMapView.VisibleArea.Extent;
                qp.ReturnGeometry = true;
                qp.SpatialRelationship = SpatialRelationship.Contains;
                // The GUID is written uppercase and in braces, for example
                // '{3F2504E0-4F89-11D3-9A0C-0305E82C3301}'.
                qp.WhereClause = m_MapMarkupFeatureTable.GlobalIdField + " = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";

                FeatureQueryResult fqr = await m_MapMarkupFeatureTable.QueryFeaturesAsync(qp);
                List<Feature> feats = fqr.ToList();

                if (feats.Count == 0)
                {
                    success = await EFMessenger.yesNoMsg("A portion of the map markup is outside the current map extent and will be clipped." + Environment.NewLine + Environment.NewLine + "Do you want to continue?", "Clip Map Markup");
                }
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Turns all six markup commands on or off together.
        /// </summary>
        private void EnableMapMarkupTools(bool enabled = true)
        {
            SelectMapMarkupFeatureCommand.IsEnabled = enabled;
            EditMapMarkupFeatureCommand.IsEnabled = enabled;
            DeleteMapMarkupFeatureCommand.IsEnabled = enabled;
            ClearCommand.IsEnabled = enabled;
            AddNewMapMarkupCommand.IsEnabled = enabled;
            DeleteAllMapMarkupsCommand.IsEnabled = enabled;
        }
        /// <summary>
        /// Markups shared with the user can be edited only if the config allows it, and can never
        /// be re-shared. The user's own markups are always editable and can be shared only when the
        /// config allows sharing and the shared-user list has finished loading.
        /// </summary>
        private void EnableMapMarkupListTools()
        {
            foreach (MapMarkup mm in MapMarkups)
            {
                mm.CanEditSharedMapMarkups = mm.SharedWithMe ? ConfigManager.MapMarkupToolSettings.CanEditSharedMapMarkups : true;
                if (mm.SharedWithMe)
                {
                    mm.CanShare = false;
                }
                else
                {
                    mm.CanShare = ConfigManager.MapMarkupToolSettings.CanShare && m_DonePopulatingSharedUserList == true ? true : false;
                }
            }
        }

        /// <summary>
        /// Deletes the child features of SelectedMapMarkup from the point, line, area and text
        /// tables. A table that is null or empty is skipped. One QueryParameters object is reused,
        /// with its where clause rewritten for each table. An exception stops the remaining tables
        /// and is logged, not rethrown, so callers carry on.
        /// </summary>
        public async Task DeleteExistingMapMarkupData()
        {
            try
            {
                FeatureQueryResult fqr = null;
                QueryParameters qp = new QueryParameters();

                if (m_MapMarkupPointFeatureTable != null)
                {
                    if (m_MapMarkupPointFeatureTable.NumberOfFeatures > 0)
                    {
                        // Matches the foreign key MAPMARKUP_GLOBALID against the braced, uppercase
                        // form of the parent's GUID.
                        qp.WhereClause = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                        fqr = await m_MapMarkupPointFeatureTable.QueryFeaturesAsync(qp);
                        await m_MapMarkupPointFeatureTable.DeleteFeaturesAsync(fqr);
                    }
                }

                if (m_MapMarkupLineFeatureTable != null)
                {
                    if (m_MapMarkupLineFeatureTable.NumberOfFeatures > 0)
                    {
                        qp.WhereClause = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                        fqr = await m_MapMarkupLineFeatureTable.QueryFeaturesAsync(qp);
                        await m_MapMarkupLineFeatureTable.DeleteFeaturesAsync(fqr);
                    }
                }

                if (m_MapMarkupAreaFeatureTable != null)
                {
                    if (m_MapMarkupAreaFeatureTable.NumberOfFeatures > 0)
                    {
                        qp.WhereClause = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                        fqr = await m_MapMarkupAreaFeatureTable.QueryFeaturesAsync(qp);
                        await m_MapMarkupAreaFeatureTable.DeleteFeaturesAsync(fqr);
                    }
                }

                if (m_MapMarkupTextFeatureTable != null)
                {
                    if (m_MapMarkupTextFeatureTable.NumberOfFeatures > 0)
                    {
                        qp.WhereClause = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                        fqr = await m_MapMarkupTextFeatureTable.QueryFeaturesAsync(qp);
                        await m_MapMarkupTextFeatureTable.DeleteFeaturesAsync(fqr);
                    }
                }
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
            }
        }

        /// <summary>
        /// Raises a visibility event so listeners show every layer with the markup prefix.
        /// </summary>
        private void DisplayMapMarkupLayers()
        {
            EFEventManager.LayerVisibilityChanged(this, ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix, true);
        }

        /// <summary>
        /// Rebuilds the parent footprint. Child extents are projected to the map's spatial
        /// reference, unioned and buffered by 100 map units. If the markup has no children, the
        /// configured full extent is used instead. The result is then written to the parent record
        /// in two updates.
        /// </summary>
        private async Task ResetMapMarkupExtent()
        {
            try
            {
                SelectedMapMarkup.RelatedFeatures = await GetMapMarkupRelatedFeatures(SelectedMapMarkup);

                if (SelectedMapMarkup.RelatedFeatures.Count > 0)
                {
                    Esri.ArcGISRuntime.Geometry.Geometry union = null;
                    foreach (Feature relFeat in SelectedMapMarkup.RelatedFeatures)
                    {
                        if (relFeat.Geometry != null)
                        {
                            Esri.ArcGISRuntime.Geometry.Geometry singleFeatGeom = null;
                            Esri.ArcGISRuntime.Geometry.Geometry relfeatGeom = relFeat.Geometry;
                            // Geometries are projected first so the union is done in a single
                            // spatial reference.
                            if (relFeat.Geometry.SpatialReference != ApplicationManager.MainMapView.SpatialReference)
                            {
                                relfeatGeom = Esri.ArcGISRuntime.Geometry.GeometryEngine.Project(relFeat.Geometry, ApplicationManager.MainMapView.SpatialReference);
                            }
                            switch (relfeatGeom.GeometryType)
                            {
                                // Envelope children are buffered by 100 map units before their
                                // extent is taken. Points, lines, polygons and multipoints
                                // contribute their extent directly.
                                case GeometryType.Envelope:
                                    singleFeatGeom = Esri.ArcGISRuntime.Geometry.GeometryEngine.Buffer(relfeatGeom, 100).Extent;
                                    break;

                                case GeometryType.Point:
                                case GeometryType.Polyline:
                                case GeometryType.Polygon:
                                case GeometryType.Multipoint:
                                    singleFeatGeom = relfeatGeom.Extent;
                                    break;

                            }

                            if (union == null)
                            {
                                union = singleFeatGeom;
                            }
                            else
                            {
                                union = Esri.ArcGISRuntime.Geometry.GeometryEngine.Union(union, singleFeatGeom);
                            }
                        }
                    }

                    Esri.ArcGISRuntime.Geometry.Geometry unionNewGeom = null;
                    if (union != null)
                    {
                        // Children spanning x 0 to 50, for example, give a footprint reaching
                        // roughly from -100 to 150.
                        unionNewGeom = Esri.ArcGISRuntime.Geometry.GeometryEngine.Buffer(union.Extent, 100);
                    }

                    SelectedMapMarkup.Feature.Geometry = unionNewGeom;
                }
                else
                {
                    // FullExtent must hold four comma-separated numbers in the order xmin, ymin,
                    // xmax, ymax. With fewer parts, the indexing throws and the catch below
                    // handles it.
                    Envelope fullExtent = new Envelope(Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[0]),
                                                       Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[1]),
                                                       Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[2]),
                                                       Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[3]),
                                                       ApplicationManager.MainMapView.SpatialReference);

                    // The corners run xmin/ymin, xmax/ymin, xmax/ymax, xmin/ymax, forming a
                    // rectangular ring.
                    List<MapPoint> mapPoints = new List<MapPoint>()
                                                    { 
                                                        new MapPoint(fullExtent.XMin, fullExtent.YMin), 
                                                        new MapPoint(fullExtent.XMax, fullExtent.YMin), 
                                                        new MapPoint(fullExtent.XMax, fullExtent.YMax), 
                                                        new MapPoint(fullExtent.XMin, fullExtent.YMax) 
                                                    };
                    SelectedMapMarkup.Feature.Geometry = new Polygon(mapPoints, ApplicationManager.MainMapView.SpatialReference);
                }

                string whereClause = m_MapMarkupFeatureTable.GlobalIdField + " = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                var queriedFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupFeatureTable, whereClause);
                // ElementAt(0) throws if the parent record is not found, and the catch handles it.
                Feature queryResult = queriedFeats.ElementAt(0);
                // First the stored geometry is cleared and saved. The record is then queried again
                // and the new footprint is assigned and saved.
                queryResult.Geometry = null;
                await m_LocalGeodatabaseStallion.UpdateFeature(m_MapMarkupFeatureTable, queryResult);

                // Update the polygon with newly set geometry
                queriedFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupFeatureTable, whereClause);
                queryResult = queriedFeats.ElementAt(0);
                queryResult.Geometry = SelectedMapMarkup.Feature.Geometry;
                await m_LocalGeodatabaseStallion.UpdateFeature(m_MapMarkupFeatureTable, queryResult);
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
            }
        }

        /// <summary>
        /// Clears the markup's current child list, then queries the area, line, point and text
        /// tables in that order, merging the results with Union. On an error it logs and returns
        /// whatever was gathered before the failure.
        /// </summary>
        private async Task<List<Feature>> GetMapMarkupRelatedFeatures(MapMarkup mapMarkup)
        {
            mapMarkup.RelatedFeatures.Clear();
            List<Feature> relFeats = new List<Feature>();

            try
            {
                string whereClause = "MAPMARKUP_GLOBALID = '{" + mapMarkup.GlobalId.ToString().ToUpper() + "}'";

                var areaFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupAreaFeatureTable, whereClause);
                relFeats = areaFeats.ToList();

                var lineFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupLineFeatureTable, whereClause);
                relFeats = relFeats.Union(lineFeats).ToList();

                var pointFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupPointFeatureTable, whereClause);
                relFeats = relFeats.Union(pointFeats).ToList();

                var textFeats = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupTextFeatureTable, whereClause);
                relFeats = relFeats.Union(textFeats).ToList();
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
            }

            return relFeats;
        }

        #endregion

        #region User Interface

        /// <summary>
        /// Builds one pick-list entry per feature. Each label is taken from the layer's
        /// UniqueValueRenderer entry that matches the symbol attribute. uniqueValue is declared
        /// outside the loop, so a feature with no match keeps the previous feature's label, or an
        /// empty string if it is the first.
        /// </summary>
        private void MultiSelectPrompt(IEnumerable<Feature> featureList, string headerText)
        {
            ObservableCollection<SelectFromMultipleObject> newMultiSelectFeatures;

            try
            {
                int i = 0;
                newMultiSelectFeatures = new ObservableCollection<SelectFromMultipleObject>();

                string uniqueValue = String.Empty;

                foreach (Feature ft in featureList)
                {
                    // A null symbol attribute throws here, and the prompt is abandoned through the
                    // catch.
                    var attVal = ft.GetAttributeValue(m_SymbolFieldName).ToString();
                    var ftRndrer = ft.FeatureTable.FeatureLayer.Renderer;
                    if (ftRndrer is UniqueValueRenderer)
                    {
                        foreach (var uv in ((UniqueValueRenderer)ftRndrer).UniqueValues)
                        {
                            // Only the first value of each unique value is compared, as a string.
                            if (uv.Values[0].ToString() == attVal)
                            {
                                uniqueValue = uv.Label;
                                break;
                            }
                        }
                    }

                    // Ids count up from 0 in the order the features were given.
                    newMultiSelectFeatures.Add(new SelectFromMultipleObject()
                    {
                        Id = i++,
                        ObjectHeader = uniqueValue,
                        ObjectIdVisible = false,
                        ObjectGraphic = new Esri.ArcGISRuntime.UI.Graphic(ft.Geometry, ft.Attributes),
                        Feature = ft
                    });
                }

                // The bound collection is replaced on the UI thread. The header text and
                // ShowMultiSelectUI run at once and may complete before this posted update does.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    MultiSelectFeatures.Clear();
                    foreach (SelectFromMultipleObject featureObject in newMultiSelectFeatures)
                    {
                        MultiSelectFeatures.Add(featureObject);
                    }
                });

                MultiSelectListHeaderText = headerText;

                ShowMultiSelectUI();
            }
            catch (Exception oEx)
            {
                EFMessenger.ShowAndLogExceptions(oEx);
            }
        }
        #endregion
    }
}
