/*
 * Manages map markups stored in a local geodatabase: it creates a markup record whose polygon
 * spans the configured full extent, and it deletes one markup or all owned markups together with
 * their area, line, point and text child features and their sharing rows. It also filters the
 * visible list by owner, runs the drawing loop that keeps starting sketches on the main map view,
 * and writes attribute edits to the selected markup feature. Two lists are shared: MapMarkups is
 * the visible collection and m_OriginalMapMarkupList is the full list. Deletions remove entries
 * from both, and FilterMapMarkupList rebuilds MapMarkups from the full list. Child and sharing
 * rows are found with a MAPMARKUP_GLOBALID where clause holding the markup's GUID, upper-cased and
 * wrapped in braces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.MapMarkup;
using CyroRex.Utils;
using CyroRex.Views;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Creates a markup from a title the user enters, stores it, reloads the list and selects
        /// the new entry. Cancelling the prompt or giving an empty title ends the method without
        /// creating anything.
        /// </summary>
        private async void AddNewMapMarkup(object parameter)
        {
            var success = false;
            try
            {
                var input = new GetInfoFromUser(String.Empty, "Map Markup Title:", "New Map Markup", "MapMarkup_ToolHeader32.png", true, LayoutOptions.Center, 0.25, 0.3, true);
                await Application.Current.MainPage.Navigation.PushModalAsync(input, true);
                // The modal page is pushed first and then awaited through PageClosedTask, which
                // yields the entered title, or null or empty when nothing was entered.
                var title = await input.PageClosedTask;

                if (string.IsNullOrEmpty(title))
                {
                    return;
                }

                // Titles are compared after ToUpper, so "Site A" and "site a" count as duplicates.
                // Only entries currently in MapMarkups are checked, and FilterMapMarkupList may
                // have narrowed that collection.
                if (MapMarkups.FirstOrDefault(s => s.Title.ToUpper() == title.ToUpper()) != null)
                {
                    await EFMessenger.warningMsg(
                        "Unable to create new map markup because a map markup with this name already exists ...");
                    return;
                }

                // The feature exists only in memory until AddFeatureAsync stores it in the markup
                // table below.
                var feature = m_MapMarkupFeatureTable.CreateFeature();

                feature.Attributes[m_TitleFieldName] = title;
                feature.Attributes[m_CreationDateFieldName] = DateTime.Now.ToServerDateTime();
                feature.Attributes[m_CreatedByFieldName] = ApplicationManager.SessionManager.UserName;

                //Get Area extent boundary
                Envelope extents = new Envelope(Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[0]),
                    Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[1]),
                    Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[2]),
                    Convert.ToDouble(ConfigManager.GeneralAppSettings.FullExtent.Split(',')[3]), ApplicationManager.MainMapView.SpatialReference);

                //Construct polygon
                var boundaryPts = new List<MapPoint>
                {
                    new MapPoint(extents.XMin, extents.YMin),
                    new MapPoint(extents.XMax, extents.YMin),
                    new MapPoint(extents.XMax, extents.YMax),
                    new MapPoint(extents.XMin, extents.YMax)
                };

                // FullExtent is a comma-separated string whose four parts feed the Envelope in
                // order. For example, "0,0,100,50" gives the ring (0,0), (100,0), (100,50),
                // (0,50). The polygon is built in the map view's spatial reference.
                feature.Geometry = new Polygon(boundaryPts, ApplicationManager.MainMapView.SpatialReference);

                await m_MapMarkupFeatureTable.AddFeatureAsync(feature);
                // The list is reloaded so the stored feature appears as a MapMarkup with its
                // GlobalId, which is only available after the add.
                await DisplayMapMarkups();

                // The new entry is found again by case-insensitive title, because only the
                // reloaded list gives the GlobalId that SetSelectedMapMarkup needs.
                await SetSelectedMapMarkup(MapMarkups.FirstOrDefault(m => m.Title.ToUpper() == title.ToUpper()).GlobalId, true);

                success = true;
            }
            catch (Exception e)
            {
                HandleExceptionNicely(e);
            }
            finally
            {
                // success is still false after the early returns for an empty or duplicate title
                // as well as after an exception, so in all of those cases the list is reloaded
                // here.
                if (!success)
                {
                    await DisplayMapMarkups();
                }
            }
        }

        /// <summary>
        /// The parameter must be the markup's Guid, because it is cast directly. The markup is
        /// selected first so that SelectedMapMarkup, which the prompt and the deletes use, refers
        /// to it. After confirmation, the child features and sharing rows go first, then the markup
        /// feature, and finally the entry is removed from both lists.
        /// </summary>
        private async void DeleteMapMarkup(object parameter)
        {
            try
            {
                await SetSelectedMapMarkup((Guid)parameter,true);
                var deleteFeature = await EFMessenger.yesNoMsg("Are you sure you want to delete " + SelectedMapMarkup.Title + "?", "Delete Map Markup");
                if (deleteFeature)
                {
                    IsBusy = true;
                    BusyContent = "Deleting map markup ...";
                    // The clause has the form MAPMARKUP_GLOBALID = '{GUID}', with the GUID in
                    // upper case. The same clause is passed to both helpers.
                    await DeleteRelatedMapMarkupFeatures("MAPMARKUP_GLOBALID = '{" + ((Guid)parameter).ToString().ToUpper() + "}'");
                    await DeleteRelatedSharedMapMarkups("MAPMARKUP_GLOBALID = '{" + ((Guid)parameter).ToString().ToUpper() + "}'");
                    await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupFeatureTable, SelectedMapMarkup.Feature);
                    MapMarkups.Remove(SelectedMapMarkup);
                    m_OriginalMapMarkupList.Remove(SelectedMapMarkup);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // The busy state is cleared whether the user declined, the delete finished or an
                // exception was reported.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes every entry in MapMarkups that is not SharedWithMe, along with its children and
        /// sharing rows. Entries hidden by the current filter are not touched. The parent features
        /// are gathered and deleted in a single batch call at the end.
        /// </summary>
        private async void DeleteAllMapMarkups(object parameter)
        {
            try
            {
                var deleteFeature = await EFMessenger.yesNoMsg("Are you sure you want to delete all your map markups?", "Delete Map Markups");
                if (deleteFeature)
                {
                    EFUtils.ActivatePanTool();
                    var features = new List<Feature>();
                    // The loop walks backwards so that removing index i does not shift the entries
                    // that are still to be visited.
                    for (var i = MapMarkups.Count - 1; i >= 0; i--)
                    {
                        if (!MapMarkups[i].SharedWithMe)
                        {
                            features.Add(MapMarkups[i].Feature);
                            await DeleteRelatedMapMarkupFeatures("MAPMARKUP_GLOBALID = '{" + MapMarkups[i].GlobalId.ToString().ToUpper() + "}'");
                            await DeleteRelatedSharedMapMarkups("MAPMARKUP_GLOBALID = '{" + MapMarkups[i].GlobalId.ToString().ToUpper() + "}'");
                            // The entry has to be taken out of m_OriginalMapMarkupList before
                            // MapMarkups, because once MapMarkups[i] is removed that index points
                            // to another entry or is out of range.
                            m_OriginalMapMarkupList.Remove(MapMarkups[i]);
                            MapMarkups.Remove(MapMarkups[i]);
                        }
                    }

                    // When every entry was shared with the user, no parents were collected and the
                    // batch delete is skipped.
                    if (features.Count() > 0)
                    {
                        await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupFeatureTable, features.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Queries the area, line, point and text tables in turn with the same clause and deletes
        /// whatever each query returns. If any step throws, the rest are skipped and the error is
        /// reported instead of rethrown, so callers go on to delete the parent.
        /// </summary>
        private async Task DeleteRelatedMapMarkupFeatures(string whereClause)
        {
            try
            {
                var features = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupAreaFeatureTable, whereClause);
                await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupAreaFeatureTable, features.ToArray());
                features = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupLineFeatureTable, whereClause);
                await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupLineFeatureTable, features.ToArray());
                features = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupPointFeatureTable, whereClause);
                await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupPointFeatureTable, features.ToArray());
                features = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupTextFeatureTable, whereClause);
                await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupTextFeatureTable, features.ToArray());
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
        /// <summary>
        /// Removes the sharing rows that match the clause. Failures are reported here and not
        /// rethrown, just as in the child-feature delete.
        /// </summary>
        private async Task DeleteRelatedSharedMapMarkups(string whereClause)
        {
            try
            {
                var features = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupSharingFeatureTable, whereClause);
                await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupSharingFeatureTable, features.ToArray());
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// A null parameter does nothing. Otherwise the Guid is selected and the edit panel and
        /// drawing tools are shown.
        /// </summary>
        private async void EditMapMarkup(object parameter)
        {
            try
            {
                if (parameter != null)
                {
                    await SetSelectedMapMarkup((Guid)parameter,true);
                    ShowMapMarkupEdit = true;
                    MapMarkupDrawToolsVisible = true;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Rebuilds MapMarkups from m_OriginalMapMarkupList according to SelectedMapMarkupOwner,
        /// compared case-insensitively. "MINE" keeps entries that are not SharedWithMe, and "SHARED
        /// WITH ME" keeps the opposite. Because Clear runs first, any other value, or a null owner
        /// that throws in ToUpper, leaves the list empty.
        /// </summary>
        private void FilterMapMarkupList()
        {
            try
            {
                MapMarkups.Clear();
                var selectedItem = SelectedMapMarkupOwner.ToUpper();

                switch (selectedItem)
                {
                    case "ALL":
                        foreach (var m in m_OriginalMapMarkupList)
                        {
                            MapMarkups.Add(m);
                        }
                        break;
                    case "MINE":
                        foreach (var m in m_OriginalMapMarkupList)
                        {
                            if (!m.SharedWithMe)
                            {
                                MapMarkups.Add(m);
                            }
                        }
                        break;
                    case "SHARED WITH ME":
                        foreach (var m in m_OriginalMapMarkupList)
                        {
                            if (m.SharedWithMe)
                            {
                                MapMarkups.Add(m);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Reads each related feature's markup global id, writes the same value back, and saves the
        /// feature, all inside one geodatabase transaction. The result is true on every path that
        /// does not throw, including when the markup has no feature, table or geodatabase.
        /// </summary>
        private async Task<bool> UpdateForSharingChange(MapMarkup modifiedMarkup)
        {
            Feature feature = (Feature)modifiedMarkup.Feature;
            if (null != feature)
            {
                GeodatabaseFeatureTable table = null;
                try
                {
                    // If the feature's table is not a GeodatabaseFeatureTable, the failed cast is
                    // swallowed and table stays null, so nothing is written.
                    table = (GeodatabaseFeatureTable)feature.FeatureTable;
                }
                catch { }

                if (null != table)
                {
                    Geodatabase gdb = table.Geodatabase;
                    if (null != gdb)
                    {
                        bool success = false;
                        gdb.BeginTransaction();
                        try
                        {
                            foreach (Feature relatedFeature in modifiedMarkup.RelatedFeatures)
                            {
                                object mapMarkupGlobalId = relatedFeature.GetAttributeValue(m_MapMarkupGlobalIdFieldName);
                                relatedFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, mapMarkupGlobalId);
                                await ((GeodatabaseFeatureTable)relatedFeature.FeatureTable).UpdateFeatureAsync(relatedFeature);
                            }
                            // success is set before return so that the finally block commits. If
                            // an update throws, success stays false, the transaction is rolled
                            // back and the exception propagates to the caller.
                            success = true;
                            return true;
                        }
                        finally
                        {
                            if (success)
                            {
                                gdb.CommitTransaction();
                            }
                            else
                            {
                                gdb.RollbackTransaction();
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the drawing session. Each pass of the loop starts a sketch for
        /// CurrentMapMarkupShape, stores the result through the matching Add method, and then
        /// starts again. The loop ends only through an exception: a TaskCanceledException exits
        /// quietly and any other exception is reported. Either way, pan and zoom are enabled again.
        /// </summary>
        private async void DrawMapMarkup()
        {
            try
            {
                while (true)
                {
                    // The tap handler used for selection is removed so that map taps go to the
                    // sketch rather than selecting features.
                    DeactivateSelect();

                    Geometry sketchGeometry = null;

                    var magnifier = ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled;
                    // The magnifier is turned off and zoom is turned on for every new sketch.
                    ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled = false;
                    ApplicationManager.MainMapView.InteractionOptions.IsZoomEnabled = true;
                    Comments = string.Empty;

                    switch (CurrentMapMarkupShape)
                    {
                        case MapMarkupShapeType.Point:
                        case MapMarkupShapeType.NonZeroLeakPoint:
                            {
                                // Points are snapped when snapping is on, and the rotation is
                                // reset to 0 after each stored point.
                                sketchGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(m_ActiveDrawShape, false);
                                if (SnappingEnabled)
                                {
                                    sketchGeometry = await SnapPoint(sketchGeometry);
                                }
                                await AddMapMarkupPointToFeatureClass(sketchGeometry);
                                PointAngle = 0;
                                break;
                            }
                        case MapMarkupShapeType.Freehand:
                            {
                                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = SelectedMapMarkupDrawTool.DrawToolSymbol;
                                sketchGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(m_ActiveDrawShape, false);
                                // A null result means the sketch ended without geometry, so
                                // nothing is stored and the loop starts a new sketch.
                                if (sketchGeometry == null)
                                {
                                    //You have cancelled the Sketch
                                    //Start Again
                                    continue;
                                }
                                await AddMapMarkupLineToFeatureClass(sketchGeometry);
                                break;
                            }
                        case MapMarkupShapeType.Polyline:
                        case MapMarkupShapeType.DimensionLine:
                            {
                                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = SelectedMapMarkupDrawTool.DrawToolSymbol;
                                // Polyline feedback is on only while StartAsync is pending. A null
                                // result skips both snapping and storing, but DimensionLength is
                                // reset to "0" in either case.
                                SetPolylineFeedback(true);
                                sketchGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(m_ActiveDrawShape, false);
                                SetPolylineFeedback(false);

                                if (sketchGeometry != null)
                                {
                                    //You haven't cancelled the Sketch
                                    if (SnappingEnabled)
                                    {
                                        sketchGeometry = await SnapPolyline(sketchGeometry);
                                    }
                                    await AddMapMarkupLineToFeatureClass(sketchGeometry);
                                }
                                DimensionLength = "0";
                                break;
                            }
                        case MapMarkupShapeType.Polygon:
                        case MapMarkupShapeType.ZeroLeakPattern:
                            {
                                // Polygons set both the fill and the outline symbol from the
                                // selected tool before sketching.
                                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = SelectedMapMarkupDrawTool.DrawToolSymbol;
                                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = SelectedMapMarkupDrawTool.DrawToolSymbol;
                                SetPolygonFeedback(true);
                                sketchGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(m_ActiveDrawShape, false);
                                SetPolygonFeedback(false);
                                if (sketchGeometry == null)
                                {
                                    //You have cancelled the Sketch
                                    //Start Again
                                    continue;
                                }
                                await AddMapMarkupPolygonToFeatureClass(sketchGeometry);
                                break;
                            }
                        case MapMarkupShapeType.Text:
                            {
                                sketchGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(m_ActiveDrawShape, false);
                                // Whether to store the shape depends on the Text property, not on
                                // the sketch result. With empty Text the geometry is dropped and a
                                // new sketch begins. After a save, the text and its angle are
                                // reset for the next label.
                                if (string.IsNullOrEmpty(Text))
                                {
                                    continue;
                                }
                                else
                                {
                                    await AddMapMarkupTextToFeatureClass(sketchGeometry);
                                    Text = string.Empty;
                                    TextAngle = 0;
                                }
                            }
                            break;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // This runs even after a cancellation, so the map never stays with pan turned off
                // once drawing ends.
                ApplicationManager.MainMapView.InteractionOptions.IsPanEnabled = true;
                ApplicationManager.MainMapView.InteractionOptions.IsZoomEnabled = true;
            }
        }

        private void CompleteEditing()
        {
            // Completing is attempted only when the editor is enabled and the command can run.
            // Completing lets the StartAsync awaited in DrawMapMarkup finish with the current
            // geometry.
            if (ApplicationManager.MainMapView.SketchEditor.IsEnabled && ApplicationManager.MainMapView.SketchEditor.CompleteCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CompleteCommand.Execute(null);
            }
        }

        private void ClearSelected()
        {
            try
            {
                // Every layer matching the markup prefix is treated as a FeatureLayer. A layer of
                // another type gives null and throws, which is reported by the catch below.
                var layers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                foreach (var layer in layers)
                {
                    (layer as FeatureLayer).ClearSelection();
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        private void DeactivateSelect()
        {
            // Removing a handler that was never added has no effect, so this can be called on
            // every sketch pass.
            ApplicationManager.MainMapView.GeoViewTapped -= MainMapView_GeoViewTapped;
        }

        /// <summary>
        /// Cancels a pending sketch if the editor allows it. It then turns off the polygon or
        /// polyline feedback for the shape kinds that use it, including WitnessLine.
        /// </summary>
        private void CancelActiveSketch()
        {
            if (ApplicationManager.MainMapView.SketchEditor.IsEnabled && ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
            }

            if ((CurrentMapMarkupShape == MapMarkupShapeType.Polygon) || (CurrentMapMarkupShape == MapMarkupShapeType.ZeroLeakPattern))
            {
                SetPolygonFeedback(false);
            }

            if ((CurrentMapMarkupShape == MapMarkupShapeType.Polyline) || (CurrentMapMarkupShape == MapMarkupShapeType.DimensionLine) || (CurrentMapMarkupShape == MapMarkupShapeType.WitnessLine))
            {
                SetPolylineFeedback(false);
            }
        }

        private async void UpdateSelectedTextSymbol()
        {
            // Text attributes are written only while the select or edit markup tool is active.
            if (m_CurrentMapToolType == MapToolType.SelectMapMarkupFeature ||
                m_CurrentMapToolType == MapToolType.EditMapMarkupFeature)
            {
                //Get the Layers
                var layers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                var textLyr = ConfigManager.MapMarkupToolSettings.MapMarkupTextLayerName;
                foreach (var layer in layers)
                {
                    // Layers are matched by their Id containing the configured text layer name.
                    // Only the first selected feature in each such layer gets TextAngle, converted
                    // to double, and the current Text. It is saved through the layer's own feature
                    // table.
                    if (layer.Id.Contains(textLyr))
                    {
                        FeatureLayer flyr = layer as FeatureLayer;
                        var featQuery = await flyr.GetSelectedFeaturesAsync();
                        if (featQuery.Count() > 0)
                        {
                            var feature = featQuery.ElementAt(0);

                            feature.SetAttributeValue(m_RotationFieldName, Convert.ToDouble(TextAngle));
                            feature.SetAttributeValue(m_LabelTextFieldName, Text);

                            await flyr.FeatureTable.UpdateFeatureAsync(feature);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes DimensionLength to the label field of the first selected feature in each layer
        /// whose Id contains the configured line layer name. It saves through
        /// m_LocalGeodatabaseStallion rather than directly on the layer's table.
        /// </summary>
        private async void UpdateDimensionLengthAttribute()
        {
            try
            {
                //Get the Layers
                var layers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                var dimensionLineLyr = ConfigManager.MapMarkupToolSettings.MapMarkupLineLayerName;
                foreach (var layer in layers)
                {
                    if (layer.Id.Contains(dimensionLineLyr))
                    {
                        FeatureLayer flyr = layer as FeatureLayer;
                        var featQuery = await flyr.GetSelectedFeaturesAsync();
                        if (featQuery.Count() > 0)
                        {
                            var feature = featQuery.ElementAt(0);
                            // An empty or null length is stored as "0", so the label field always
                            // holds a numeric string after this call.
                            feature.SetAttributeValue(m_LabelTextFieldName, (string.IsNullOrEmpty(DimensionLength) ? "0" : DimensionLength));

                            await m_LocalGeodatabaseStallion.UpdateFeature(m_MapMarkupLineFeatureTable, feature);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Writes Comments to the first selected markup feature it finds and saves it, then
        /// returns, so at most one feature is updated. A layer whose selection query fails is
        /// logged to the console and skipped.
        /// </summary>
        private async void UpdateComments()
        {
            try
            {
                //Get the Layers
                var layers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);

                GeodatabaseFeatureTable featureTable = null;

                foreach (var layer in layers)
                {
                    var featureLayer = layer as FeatureLayer;
                    FeatureQueryResult featureQueryResult = null;
                    try
                    {
                        featureQueryResult = await featureLayer.GetSelectedFeaturesAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);

                    }

                    if (featureQueryResult != null && featureQueryResult.Any())
                    {
                        //Get selected feature
                        var feature = featureQueryResult.FirstOrDefault();
                        // Both the point and the text tables hold point geometry, so table names
                        // tell them apart. Polylines and polygons are mapped by geometry type
                        // alone.
                        if (feature.Geometry.GeometryType == GeometryType.Point && featureLayer.FeatureTable.TableName == m_MapMarkupPointFeatureTable.TableName)
                        {
                            featureTable = m_MapMarkupPointFeatureTable;
                        }
                        else if (feature.Geometry.GeometryType == GeometryType.Point && featureLayer.FeatureTable.TableName == m_MapMarkupTextFeatureTable.TableName)
                        {
                            featureTable = m_MapMarkupTextFeatureTable;
                        }
                        else if (feature.Geometry.GeometryType == GeometryType.Polyline)
                        {
                            featureTable = m_MapMarkupLineFeatureTable;
                        }
                        else if (feature.Geometry.GeometryType == GeometryType.Polygon)
                        {
                            featureTable = m_MapMarkupAreaFeatureTable;
                        }

                        // If the geometry matches none of the cases, featureTable stays null and
                        // the search moves on to the next layer.
                        if (featureTable != null)
                        {
                            feature.SetAttributeValue(m_CommentsFieldName, Comments);
                            await m_LocalGeodatabaseStallion.UpdateFeature(featureTable, feature);
                            return;

                        }
                    }
                    featureQueryResult = null;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Follows the same search as UpdateComments but writes the barcode field. It accepts only
        /// points from the point table and polylines, so selected text or polygon features are
        /// passed over.
        /// </summary>
        private async Task UpdateBarcodeAttribute(string barcode)
        {
            try
            {
                //Get the Layers
                var layers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);

                GeodatabaseFeatureTable featureTable = null;

                foreach (var layer in layers)
                {
                    var featureLayer = layer as FeatureLayer;
                    FeatureQueryResult featureQueryResult = null;
                    try
                    {
                        featureQueryResult = await featureLayer.GetSelectedFeaturesAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);

                    }

                    if (featureQueryResult != null && featureQueryResult.Any())
                    {
                        //Get selected feature
                        var feature = featureQueryResult.FirstOrDefault();
                        if (feature.Geometry.GeometryType == GeometryType.Point && featureLayer.FeatureTable.TableName == m_MapMarkupPointFeatureTable.TableName)
                        {
                            featureTable = m_MapMarkupPointFeatureTable;
                        }
                        else if (feature.Geometry.GeometryType == GeometryType.Polyline)
                        {
                            featureTable = m_MapMarkupLineFeatureTable;
                        }

                        // Once a matching feature is saved, the method returns, so a selection in
                        // a later layer is never updated.
                        if (featureTable != null)
                        {
                            feature.SetAttributeValue(m_BarCodeFieldName, barcode);
                            await m_LocalGeodatabaseStallion.UpdateFeature(featureTable, feature);
                            return;

                        }
                    }
                    featureQueryResult = null;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }
    }
}
