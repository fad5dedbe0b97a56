/*
 * Handles the map-markup tool's responses to sketching and map taps. A tap is routed by the
 * current tool type to selection, editing, deletion or copy-paste, and a chosen feature's
 * attributes are loaded into the matching property panel. While a polyline or polygon is being
 * sketched, one shared GeometryChanged handler tracks vertices in fields that the feedback on/off
 * methods reset. A line is completed on its second recorded change unless MultiPointPolyline is
 * set. Snapping moves a point, or each polyline vertex, onto nearby markup features within a
 * tolerance scaled by the map's units per pixel. Other commands place a point or text at the GPS
 * position, scan a barcode into the feature, and switch tools after finishing any active edit or
 * sketch.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Utils;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CyroRex.Components.EFEnums;
using Plugin.Permissions.Abstractions;
using ZXing.Net.Mobile.Forms;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        #region Private Methods

        /// <summary>
        /// Writes the property-panel values back to the first selected feature of each markup point
        /// layer and saves it. A non-zero leak point gets a label: either the next free letter or
        /// the leak percentage text. Every other point gets its rotation from PointAngle. It does
        /// anything only while the select or edit tool is active.
        /// </summary>
        async Task UpdateSelectedPointSymbol()
        {
            if (m_CurrentMapToolType == MapToolType.SelectMapMarkupFeature || m_CurrentMapToolType == MapToolType.EditMapMarkupFeature)
            {
                // Get all the feature layers we're interested in.
                List<Layer> pFeatLayers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                // A layer is matched when its Id contains the configured point layer name, so the
                // match is by substring, not by equality.
                string pointLyr = ConfigManager.MapMarkupToolSettings.MapMarkupPointLayerName;

                foreach (Layer layer in pFeatLayers)
                {
                    // Check if any matching layers have features selected on them.
                    if (layer.Id.Contains(pointLyr))
                    {
                        FeatureLayer curLayer = (FeatureLayer)layer;
                        FeatureQueryResult selPoints = await curLayer.GetSelectedFeaturesAsync();

                        if (selPoints.Count() > 0)
                        {
                            // Only the first selected feature is updated, even when several are
                            // selected on this layer.
                            Feature feat = selPoints.ElementAt(0);

                            if (IsNonZeroLeakPointFeature(feat))
                            {
                                if (AToZChecked)
                                {
                                    // A label made only of letters already holds an A-to-Z value,
                                    // so it is kept instead of taking the next letter. The return
                                    // also skips any later point layers.
                                    if (EFUtils.IsAllLetters(feat.GetAttributeValue(m_LabelTextFieldName).ToString()))
                                    {
                                        return;
                                    }

                                    // An empty result means no letter is left after Z. The feature
                                    // is then left unchanged and unsaved.
                                    string newString = await GetAToZValue();

                                    if (string.IsNullOrEmpty(newString))
                                    {
                                        EFMessenger.warningMsg("Z was the last available Non-Zero Leak Point label.  No more labels can be added for this map markup ...");
                                        return;
                                    }

                                    feat.SetAttributeValue(m_LabelTextFieldName, newString);
                                }
                                else
                                {
                                    // The label is built by concatenating the percentage with the
                                    // gas/LEL suffix. SetOptions reads it back by splitting on '%'
                                    // and looking for LEL or GAS.
                                    feat.SetAttributeValue(m_LabelTextFieldName, LeakPercentage + PctGasLEL);
                                }
                            }
                            else
                            {
                                // Non-leak points keep PointAngle in the rotation field, converted
                                // to a double.
                                feat.SetAttributeValue(m_RotationFieldName, Convert.ToDouble(PointAngle));
                            }

                            // The attribute changes made above reach the feature table only
                            // through this call.
                            await curLayer.FeatureTable.UpdateFeatureAsync(feat);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides every property panel and then shows the one for the given shape. A shape with a
        /// panel also shows the record-properties container. Null, and any shape without a case
        /// here such as ZeroLeakPattern or WitnessLine, shows the draw tools instead. Callers pass
        /// Null to reset the UI before handling a tap or a tool change.
        /// </summary>
        void SetFeaturePropertyVisibility(MapMarkupShapeType mmShapeType)
        {
            BarCodeScannerVisible = false;
            PointPropertiesVisible = false;
            AreaPropertiesVisible = false;
            LinePropertiesVisible = false;
            TextPropertiesVisible = false;
            NonZeroLeakPointPropertiesVisible = false;
            DimensionLinePropertiesVisible = false;
            bool doesFeatureHaveProperties = false;

            switch (mmShapeType)
            {
                case MapMarkupShapeType.Polygon:
                    AreaPropertiesVisible = true;
                    doesFeatureHaveProperties = true;
                    break;
                case MapMarkupShapeType.Polyline:
                    LinePropertiesVisible = true;
                    doesFeatureHaveProperties = true;
                    break;
                case MapMarkupShapeType.Point:
                    PointPropertiesVisible = true;
                    doesFeatureHaveProperties = true;
                    break;
                case MapMarkupShapeType.Text:
                    TextPropertiesVisible = true;
                    doesFeatureHaveProperties = true;
                    break;
                case MapMarkupShapeType.NonZeroLeakPoint:
                    NonZeroLeakPointPropertiesVisible = true;
                    doesFeatureHaveProperties = true;
                    break;
                case MapMarkupShapeType.DimensionLine:
                    DimensionLinePropertiesVisible = true;
                    doesFeatureHaveProperties = true;
                    break;
            }

            if (doesFeatureHaveProperties)
            {
                MapMarkupRecordPropertiesVisible = true;
            }
            else
            {
                MapMarkupDrawToolsVisible = true;
            }
        }

        /// <summary>
        /// Shared GeometryChanged handler for polygon and line sketches, attached by
        /// SetPolygonFeedback and SetPolylineFeedback. It branches on CurrentMapMarkupShape, so one
        /// handler serves every sketch type; shapes without a case are ignored.
        /// </summary>
        async void SketchEditor_GeometryChanged(object sender, GeometryChangedEventArgs e)
        {
            switch (CurrentMapMarkupShape)
            {
                case MapMarkupShapeType.Polygon:
                case MapMarkupShapeType.ZeroLeakPattern:

                    // Zoom gestures are turned off while a polygon is drawn; this handler never
                    // turns them back on.
                    ApplicationManager.MainMapView.InteractionOptions.IsZoomEnabled = false;

                    if (e.NewGeometry is Polygon)
                    { 
                        // The first change creates the list, and each later change removes the
                        // last entry before adding the new one. Traced: null gives [p1], and the
                        // next change gives [] then [p2]. So the list holds only the current end
                        // point of the last part, while the counter counts every polygon change
                        // since feedback was last reset.
                        if (m_MapMarkupFeedbackPolygon == null)                        
                            m_MapMarkupFeedbackPolygon = new List<MapPoint>();
                        else
                            m_MapMarkupFeedbackPolygon.RemoveAt(m_MapMarkupFeedbackPolygon.Count() - 1);

                        var polygon = e.NewGeometry as Polygon;
                        m_MapMarkupFeedbackPolygon.Add(polygon.Parts[polygon.Parts.Count - 1].EndPoint);
                        m_MapMarkupFeedbackPolygonPoints++;
                    }
                    
                    break;
                case MapMarkupShapeType.Polyline:
                case MapMarkupShapeType.DimensionLine:
                case MapMarkupShapeType.WitnessLine:
                    
                    ApplicationManager.MainMapView.InteractionOptions.IsZoomEnabled = false;

                    // A null m_LastVertex means no vertex has been recorded for this sketch, so
                    // the start of the first part is stored. If the sketch geometry isn't a
                    // Polyline yet, the field stays null and the next change is treated as the
                    // first again.
                    if (m_LastVertex == null)
                    {
                        var pPolyLine = ApplicationManager.MainMapView.SketchEditor.Geometry as Polyline;

                        if (pPolyLine != null)
                            m_LastVertex = pPolyLine.Parts[0].StartPoint;
                    }

                    else
                    {
                        // Every later change records the end point of the last part.
                        var pPolyLine = ApplicationManager.MainMapView.SketchEditor.Geometry as Polyline;

                        if (pPolyLine != null)
                            m_LastVertex = pPolyLine.Parts[pPolyLine.Parts.Count - 1].EndPoint;

                        // Without MultiPointPolyline, the edit completes on the first change after
                        // a vertex was recorded, which gives a two-vertex line.
                        if (!MultiPointPolyline)
                        {
                            CompleteEditing();
                        }
                    }

                    // The measurement is refreshed on every line change, including the one that
                    // completes the edit.
                    SetLineMeasurement(e.NewGeometry);

                    break;
                
            }
        }

        /// <summary>
        /// Moves a tapped point onto the first line-table feature whose snap result lies within
        /// tolerance, in the order the query returns them. Tolerance is in map units: for example,
        /// 0.5 units per pixel times a SnapTolerance of 10 gives 5. Non-point input, no match, or
        /// any exception returns the input unchanged.
        /// </summary>
        async Task<Geometry> SnapPoint(Geometry mapPoint)
        {
            try
            {
                if (mapPoint is MapPoint)
                {
                    MapPoint mapPt = (MapPoint)mapPoint;
                    double tolerance = ApplicationManager.MainMapView.UnitsPerPixel * ConfigManager.MapMarkupToolSettings.SnapTolerance;

                    // The "1=1" where clause matches every row, so each call checks all line
                    // features.
                    foreach (Feature feat in await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupLineFeatureTable, "1=1"))
                    {
                        EFSnapper.SnapResult result = EFSnapper.SnapToGeometry(mapPt, feat.Geometry, tolerance);

                        // A result is used only when both it and its inner result exist and its
                        // distance is within tolerance.
                        if (result != null && result.Result != null && result.Result.Distance <= tolerance)
                        {
                            return result.Result.Coordinate;
                        }
                    }
                }

                return mapPoint;
            }
            catch
            {
                return mapPoint;
            }
        }

        /// <summary>
        /// Snaps each vertex of a polyline. Point features are tried first, and line features only
        /// when no point feature was within tolerance. Vertices are edited on a PolylineBuilder and
        /// a new geometry is returned. Non-polyline input, or any exception, returns the original
        /// unchanged.
        /// </summary>
        async Task<Geometry> SnapPolyline(Geometry polyline)
        {
            try
            {
                if (polyline is Polyline)
                {
                    Polyline line = (Polyline)polyline;
                    double tolerance = ApplicationManager.MainMapView.UnitsPerPixel * ConfigManager.MapMarkupToolSettings.SnapTolerance;

                    PolylineBuilder pb = new PolylineBuilder(line);

                    foreach (Part part in pb.Parts)
                    {
                        for (int i = 0; i < part.PointCount; i++)
                        {
                            bool snapped = false;
                            // mapPt keeps the unsnapped vertex, so every candidate is measured
                            // from the original position even after an earlier candidate moved the
                            // vertex.
                            MapPoint mapPt = part.Points[i];

                            // Both tables are queried again for every vertex, so a line with n
                            // vertices makes up to 2n queries.
                            foreach (Feature feat in await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupPointFeatureTable, "1=1"))
                            {
                                EFSnapper.SnapResult result = EFSnapper.SnapToGeometry(mapPt, feat.Geometry, tolerance);

                                if (result != null && result.Result != null && result.Result.Distance <= tolerance)
                                {
                                    // The loop goes on after a match, so when several point
                                    // features are within tolerance, the last one in query order
                                    // sets the vertex.
                                    part.SetPoint(i, result.Result.Coordinate);
                                    snapped = true;
                                }
                            }

                            if (!snapped)
                            {
                                foreach (Feature feat in await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupLineFeatureTable, "1=1"))
                                {
                                    EFSnapper.SnapResult result = EFSnapper.SnapToGeometry(mapPt, feat.Geometry, tolerance);

                                    if (result != null && result.Result != null && result.Result.Distance <= tolerance)
                                    {
                                        part.SetPoint(i, result.Result.Coordinate);
                                        snapped = true;
                                    }
                                }
                            }
                        }
                    }

                    // ToGeometry builds the result from the builder's edited parts.
                    return pb.ToGeometry();
                }

                return polyline;
            }
            catch
            {
                return polyline;
            }
        }

        /// <summary>
        /// Attaches or detaches the shared GeometryChanged handler for line sketches. Turning it
        /// off also clears m_LastVertex, so the next line starts in the first-vertex branch, and
        /// removes the feedback graphic when one exists.
        /// </summary>
        void SetPolylineFeedback(bool enabled)
        {
            if (enabled)
            {
                // Removing before adding keeps the handler attached only once, even if feedback is
                // enabled twice or SetPolygonFeedback already attached it. Removing a handler that
                // isn't attached has no effect.
                ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
                ApplicationManager.MainMapView.SketchEditor.GeometryChanged += SketchEditor_GeometryChanged;
            }
            else
            {
                m_LastVertex = null;

                if (MapMarkupToolGraphicsLayer != null && m_MapMarkupFeedbackGraphic != null)
                    MapMarkupToolGraphicsLayer.Graphics.Remove(m_MapMarkupFeedbackGraphic);

                ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
            }
        }
        
        /// <summary>
        /// Polygon counterpart of SetPolylineFeedback. Disabling resets the change counter and the
        /// end-point list, so the next polygon recreates the list on its first change. Errors are
        /// shown and logged rather than thrown.
        /// </summary>
        void SetPolygonFeedback(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;
                    ApplicationManager.MainMapView.SketchEditor.GeometryChanged += SketchEditor_GeometryChanged;
                }
                else
                {
                    ApplicationManager.MainMapView.SketchEditor.GeometryChanged -= SketchEditor_GeometryChanged;

                    m_MapMarkupFeedbackPolygonPoints = 0;
                    m_MapMarkupFeedbackPolygon = null;

                    if (MapMarkupToolGraphicsLayer != null && m_MapMarkupFeedbackGraphic != null)
                        MapMarkupToolGraphicsLayer.Graphics.Remove(m_MapMarkupFeedbackGraphic);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Finishes any edit in progress and then cancels the active sketch, in that order.
        /// </summary>
        private async void CompleteEdits(object parameter)
        {
            CompleteEditing();
            CancelActiveSketch();            
        }

        /// <summary>
        /// Every tap first resets the tool state: the selection is cleared, any edit is completed,
        /// property panels are hidden (Null shows the draw tools) and the multi-select UI is
        /// closed. The tap position is then converted to a map location and handled by the current
        /// tool type. Tool types without a case stop after the reset.
        /// </summary>
        private async void MainMapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            try
            {
                ClearSelected();
                CompleteEditing();

                SetFeaturePropertyVisibility(MapMarkupShapeType.Null);

                HideMultiSelectUI(null);

                MapPoint mapPoint = ApplicationManager.MainMapView.ScreenToLocation(e.Position);

                switch (m_CurrentMapToolType)
                {
                    case MapToolType.SelectMapMarkupFeature:

                        // A single hit is loaded into the property panels and several hits open a
                        // prompt to pick one. No hit leaves the panels reset.
                        List<Feature> selFeats = await GetFeaturesAtLocation(mapPoint, true);

                        if (selFeats != null && selFeats.Count == 1)
                        {
                            SetOptions(selFeats[0]);
                        }
                        else if (selFeats != null && selFeats.Count > 1)
                        {
                            // The prompt is started through Task.Run, away from the UI thread.
                            await Task.Run(() =>
                            {
                                MultiSelectPrompt(selFeats, "Select Map Markup Feature:");
                            });                            
                        }

                        break;

                    case MapToolType.EditMapMarkupFeature:

                        // A single hit enters edit mode at once; several hits go through the same
                        // kind of prompt as selection.
                        List<Feature> editFeats = await GetFeaturesAtLocation(mapPoint, true);

                        if (editFeats != null && editFeats.Count == 1)
                        {
                            await EditMapMarkupFeatureAsync(editFeats[0]);
                        }
                        else if (editFeats != null && editFeats.Count > 1)
                        {
                            await Task.Run(() =>
                            {
                                MultiSelectPrompt(editFeats, "Edit Map Markup Feature:");
                            });
                        }

                        break;

                    case MapToolType.DeleteMapMarkupFeature:

                        // Deletion is given the tap as a point geometry.
                        await DeleteSelectedMapMarkupFeatures(mapPoint, GeometryType.Point);

                        break;

                    case MapToolType.CopyPasteMapMarkupFeature:

                        await CopyPasteMapMarkupFeature(mapPoint);

                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Fills the property panels from a feature's geometry type and attributes. Points and
        /// multipoints are told apart by symbol (non-zero leak point), by table name (text) or by
        /// neither (plain point). Polylines are told apart by the dimension-line symbol. Any
        /// exception, such as a missing attribute or a rotation that isn't a whole number, is shown
        /// and logged, and the rest of the setup is skipped.
        /// </summary>
        private void SetOptions(Feature feat)
        {
            try
            {
                if (feat != null)
                {
                    switch (feat.Geometry.GeometryType)
                    {
                        case GeometryType.Point:
                        case GeometryType.Multipoint:

                            if (IsNonZeroLeakPointFeature(feat))
                            {
                                SetFeaturePropertyVisibility(MapMarkupShapeType.NonZeroLeakPoint);

                                // Traced: a label of "25%LEL" contains LEL, so the LEL option is
                                // set, and Split('%') yields "25", which becomes 25.0. A label
                                // without LEL or GAS, such as "C", is treated as an A-to-Z label.
                                var label = feat.Attributes[m_LabelTextFieldName].ToString();
                                // LEL is tested before GAS, so a label containing both counts as
                                // LEL. ToUpper makes both tests case-insensitive.
                                if (label.ToUpper().Contains("LEL"))
                                {
                                    PctLELChecked = true;
                                    LeakPercentage = Convert.ToDouble((label.Split('%')).GetValue(0));
                                }
                                else if (label.ToUpper().Contains("GAS"))
                                {
                                    PctGasChecked = true;
                                    LeakPercentage = Convert.ToDouble((label.Split('%')).GetValue(0));
                                }
                                else
                                {
                                    AToZChecked = true;
                                }
                            }
                            else if (IsTextFeature(feat))
                            {
                                SetFeaturePropertyVisibility(MapMarkupShapeType.Text);
                                
                                Text = feat.Attributes[m_LabelTextFieldName].ToString();
                                // Rotation is read as text and converted to a 16-bit integer, so
                                // "90" gives 90, while "90.5" throws.
                                TextAngle = Convert.ToInt16(feat.Attributes[m_RotationFieldName].ToString());
                            }
                            else
                            {
                                SetFeaturePropertyVisibility(MapMarkupShapeType.Point);
                                PointAngle = Convert.ToInt16(feat.Attributes[m_RotationFieldName].ToString());
                            }

                            break;
                        case GeometryType.Polyline:

                            if (IsDimensionLineFeature(feat))
                            {
                                SetFeaturePropertyVisibility(MapMarkupShapeType.DimensionLine);
                                // The dimension line's label text is shown as its length.
                                DimensionLength = feat.Attributes[m_LabelTextFieldName].ToString();
                            }
                            else
                            {
                                SetFeaturePropertyVisibility(MapMarkupShapeType.Polyline);
                            }

                            break;
                        case GeometryType.Polygon:
                            SetFeaturePropertyVisibility(MapMarkupShapeType.Polygon);
                            break;
                    }

                    // The barcode button is offered only for Point and Polyline geometry;
                    // Multipoint and Polygon leave it hidden.
                    BarCodeScannerVisible = false;
                    switch (feat.Geometry.GeometryType)
                    {
                        case GeometryType.Point:
                        case GeometryType.Polyline:
                            BarCodeScannerVisible = true;
                            break;
                    }

                    // A null comments value becomes an empty string.
                    Comments = feat.Attributes[m_CommentsFieldName] != null ? feat.Attributes[m_CommentsFieldName].ToString() : System.String.Empty;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Compares the symbol attribute with the configured non-zero leak point symbol name,
        /// ignoring case. A null symbol value makes ToString throw; that exception is shown and
        /// logged, and the feature counts as not a leak point.
        /// </summary>
        private bool IsNonZeroLeakPointFeature(Feature feat)
        {
            try
            {
                if (feat.GetAttributeValue(m_SymbolFieldName).ToString().ToUpper() == ConfigManager.MapMarkupToolSettings.NonZeroLeakPointSymbolName.ToUpper())
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
                return false;
            }
        }

        /// <summary>
        /// Same case-insensitive symbol test as IsNonZeroLeakPointFeature, against the configured
        /// dimension-line symbol name. Any exception is logged and gives false.
        /// </summary>
        private bool IsDimensionLineFeature(Feature feat)
        {
            try
            {
                if (feat.GetAttributeValue(m_SymbolFieldName).ToString().ToUpper() == ConfigManager.MapMarkupToolSettings.DimensionLineSymbolName.ToUpper())
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
                return false;
            }
        }

        /// <summary>
        /// Text features are recognised by their table name, not by a symbol, compared with the
        /// configured text layer name regardless of case.
        /// </summary>
        private bool IsTextFeature(Feature feat)
        {
            try
            {
                if (feat.FeatureTable.TableName.ToUpper() == ConfigManager.MapMarkupToolSettings.MapMarkupTextLayerName.ToUpper())
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
                return false;
            }
        }

        /// <summary>
        /// Finds the features at the tapped location while selection is deactivated. It copies the
        /// one hit directly, or prompts when several are hit; no hit does nothing. The finally
        /// block reactivates selection on every path, including the early return and any exception.
        /// </summary>
        private async Task CopyPasteMapMarkupFeature(Geometry geom)
        {
            try
            {
                DeactivateSelect();

                List<Feature> selFeats = await GetFeaturesAtLocation(geom, false);

                int count = selFeats == null ? 0 : selFeats.Count;

                if (count == 1)
                {
                    // PerformCopyPaste is async void and isn't awaited, so this method goes on to
                    // finally once the paste reaches its first await.
                    PerformCopyPaste(selFeats[0]);

                    return;
                }
                else if (count > 1)
                {
                    await Task.Run(() =>
                    {
                        MultiSelectPrompt(selFeats, "Copy Map Markup Feature");
                    });
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                ActivateSelect();
            }
        }

        /// <summary>
        /// Duplicates a feature in its own table, copying its attributes and giving it the same
        /// geometry, so the copy lies exactly on top of the original. Vertex editing is turned off
        /// before the copy enters edit mode, so the copy is moved as a whole. Errors go to
        /// HandleExceptionNicely.
        /// </summary>
        private async void PerformCopyPaste(Feature selectedFeature)
        {
            try
            {
                if (selectedFeature != null)
                {
                    selectedFeature.FeatureTable.FeatureLayer.ClearSelection();
                    Feature newFeat = selectedFeature.FeatureTable.CreateFeature();
                    EFUtils.CopyFeatureAttributeValuesToNewFeature(selectedFeature, newFeat);

                    newFeat.Geometry = selectedFeature.Geometry;

                    await selectedFeature.FeatureTable.AddFeatureAsync(newFeat);

                    CanEditVertices = false;

                    EFMessenger.toastMsg("Map Markup feature has been pasted in place and is in edit mode.  Move it to a new location and click the Complete Edits button ...");

                    await EditMapMarkupFeatureAsync(newFeat);
                }
            }
            catch (Exception ex)
            {
                HandleExceptionNicely(ex);
            }
        }

        /// <summary>
        /// Create a map markup point at a location that corresponds to the current GPS location.
        /// </summary>
        private async void PlacePointAtGPSLocation(object parameter)
        {
            // toStop records that this method switched the location display on, so the finally
            // block turns GPS off again only in that case. A missing permission, display or
            // location stops with a message, and the finally block still clears IsBusy.
            bool toStop = false;

            try
            {
                if (!(await EFUtils.RequestPermission(Permission.Location)))
                {
                    await EFMessenger.warningMsg("Unable to start GPS. Please open your location settings on your device to enable Location Services.");
                    return;
                }

                if (ApplicationManager.MainMapView.LocationDisplay == null)
                {
                    EFMessenger.toastMsg("There are no GPS capabilities currently available ...");
                    return;
                }

                IsBusy = true;
                BusyContent = "Waiting for GPS signal ...";

                if (!ApplicationManager.MainMapView.LocationDisplay.Started)
                {
                    toStop = true;
                    ApplicationManager.MainMapView.LocationDisplay.IsEnabled = true;
                }

                if (ApplicationManager.MainMapView.LocationDisplay.MapLocation == null)
                {
                    EFMessenger.toastMsg("Unable to determine GPS location. This could be due to operating the GPS inside a building or no connected GPS device ...");
                    return;
                }

                // The location is projected to WGS84, then its Y and X are passed as latitude and
                // longitude and turned into a point in the map's spatial reference.
                MapPoint gpsLatLong = (MapPoint)GeometryEngine.Project(ApplicationManager.MainMapView.LocationDisplay.MapLocation, SpatialReferences.Wgs84);
                MapPoint currLocation = EFLocationStallion.GetLocationFromLatLong(gpsLatLong.Y,
                                                                                  gpsLatLong.X,
                                                                                  ApplicationManager.MainMapView.SpatialReference);
                // Only Point, NonZeroLeakPoint and Text shapes are placed; any other shape does
                // nothing. Text is placed only once some text has been entered.
                switch (CurrentMapMarkupShape)
                {
                    case MapMarkupShapeType.Point:
                    case MapMarkupShapeType.NonZeroLeakPoint:

                        await AddMapMarkupPointToFeatureClass(currLocation, false);

                        break;
                    case MapMarkupShapeType.Text:

                        if (!string.IsNullOrEmpty(Text))
                        {
                            await AddMapMarkupTextToFeatureClass(currLocation, false);
                        }
                        else
                        {
                            await EFMessenger.warningMsg("Please enter text before placing ...");
                        }
                        
                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                IsBusy = false;

                if (toStop)
                    EFLocationStallion.DeactivateGPS();
            }
        }

        /// <summary>
        /// Opens a ZXing scanner page and writes the scanned text into the feature through
        /// UpdateBarcodeAttribute. When camera permission isn't granted, it explains why and
        /// requests it, then opens the scanner whatever the answer.
        /// </summary>
        private async Task Barcode(object parameter)
        {
            var read = await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Camera);
            if (read != PermissionStatus.Granted)
            {
                await EFMessenger.infoMsg("EpochField needs access to your device's camera for the barcode scanner to work.");
                await CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Camera);
            }

            ZXingScannerPage scanner = new ZXingScannerPage();

            scanner.OnScanResult += (result) =>
            {
                // Scanning stops on the first result, so no further results are raised for this
                // page.
                scanner.IsScanning = false;

                // Closing the page and updating the attribute run on the main thread, because the
                // scan callback may run on another thread and navigation belongs on the UI thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    // PopAsync isn't awaited, so the attribute update starts while the page is
                    // still closing.
                    App.Current.MainPage.Navigation.PopAsync();

                    // null results come back if the user cancels
                    if (result != null)
                    {
                        await UpdateBarcodeAttribute(result.Text);
                    }
                });
            };

            // The scanner is pushed onto the main page's navigation stack; the handler above pops
            // it again.
            await App.Current.MainPage.Navigation.PushAsync(scanner);
        }

        /// <summary>
        /// Switches to the select tool. The feature is picked by the next map tap, which
        /// MainMapView_GeoViewTapped handles for this tool type.
        /// </summary>
        private void SelectMapMarkupFeature(object parameter)
        {
            // Hides the panels, finishes any edit and cancels any sketch before selection is
            // turned on. The new tool therefore starts with nothing in progress.
            try
            {
                SetFeaturePropertyVisibility(MapMarkupShapeType.Null);

                CompleteEditing();
                CancelActiveSketch();
                ActivateSelect();

                EFEventManager.MapToolChanged(this, MapToolType.SelectMapMarkupFeature);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Switches to the copy/paste tool. The next map tap picks the feature to copy, which
        /// MainMapView_GeoViewTapped passes to CopyPasteMapMarkupFeature(Geometry).
        /// </summary>
        private void CopyPasteMapMarkupFeature(object parameter)
        {
            // Same reset sequence as SelectMapMarkupFeature, but it announces the copy-paste tool
            // instead.
            try
            {
                SetFeaturePropertyVisibility(MapMarkupShapeType.Null);

                CompleteEditing();
                CancelActiveSketch();
                ActivateSelect();

                EFEventManager.MapToolChanged(this, MapToolType.CopyPasteMapMarkupFeature);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Switches to the edit tool and, if a markup feature is already selected, starts editing
        /// it at once. Layers are searched in the order GetMapLayersByName returns them, and only
        /// the first selected feature of the first layer with a selection is edited. With no
        /// selection, the next map tap picks the feature.
        /// </summary>
        private async void EditMapMarkupFeature(object parameter)
        {
            try
            {
                SetFeaturePropertyVisibility(MapMarkupShapeType.Null);

                CompleteEditing();
                CancelActiveSketch();
                ActivateSelect();

                EFEventManager.MapToolChanged(this,MapToolType.EditMapMarkupFeature);

                List<Layer> pFeatLayers = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                
                foreach (Layer layer in pFeatLayers)
                {
                    // Every layer with the markup prefix is cast to FeatureLayer. A layer of
                    // another kind throws here, and the catch shows and logs the exception.
                    FeatureLayer curLayer = (FeatureLayer)layer;
                    FeatureQueryResult selFeats = await curLayer.GetSelectedFeaturesAsync();

                    if (selFeats.Count() > 0)
                    {
                        await EditMapMarkupFeatureAsync(selFeats.ElementAt(0));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        #endregion
    }
}
