/*
 * Manages the squeeze and open-valve marker graphics that the tracing tool draws on its graphics
 * overlay, plus small helpers for zone gas features, electric zone geometry, draw order and
 * returning to the main panel. Each marker carries a "LayerType" attribute naming its kind and a
 * "LayerName" attribute such as "Squeeze 3", and that name is the key linking a graphic to its
 * list item. Removing, zooming and highlighting all find graphics through these attributes.
 * Removing also keeps m_SqueezePointList and m_OpenValvePointList and the bindable item
 * collections in step with the overlay, and disables the related commands once a point list is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Tasks;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using CyroRex.Components;
using CyroRex.Models;
using Xamarin.Forms;
using CyroRex.Utils;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using System.Drawing;
using Color = System.Drawing.Color;
using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using SignaturePad.Forms;
using Syncfusion.SfImageEditor.XForms;

namespace CyroRex.ViewModels
{
    public partial class TracingToolViewModel : ViewModelBase
    {
        #region squeeze open valve line 

        //function that's called when you confirm to remove a point
        public void RemoveSqueezeOpenValves(string pointType, string selection)
        {
            // Starts as a new graphic that is not in the overlay, so the Remove call after the
            // loop always gets an argument even when no graphic's LayerName matches the selection.
            Graphic selectedPoint = new Graphic();
            foreach (var graphic in m_TracingToolGraphicsLayer.Graphics.Where(g => g.Attributes.ContainsKey("LayerType")))
            {
                if (!graphic.Attributes.ContainsKey("LayerType"))
                {
                    continue;
                }
                // The first graphic whose LayerName equals the selection wins; every branch below
                // breaks out of the loop, so only one graphic is ever removed.
                if (graphic.Attributes["LayerName"].ToString() == selection)
                {
                    selectedPoint = graphic;
                    if (pointType == "Squeeze")
                    {
                        // delete from bindable 
                        foreach (var item in CurrentBindableSqueezeItems.ToList())
                        {
                            if (item.LayerName == graphic.Attributes["LayerName"].ToString())
                            {
                                CurrentBindableSqueezeItems.Remove(item);
                            }
                        }

                        // Rebuilds the point list without every point geometrically equal to the
                        // removed graphic's geometry, so duplicates at the same location go too.
                        m_SqueezePointList = m_SqueezePointList.Where(mp => !GeometryEngine.Equals(mp, graphic.Geometry)).ToList();
                        break;
                    }
                    else if (pointType == "OpenValve")
                    {
                        // delete from bindable 
                        foreach (var item in CurrentBindableOpenValveItems.ToList())
                        {
                            if (item.LayerName == graphic.Attributes["LayerName"].ToString())
                            {
                                CurrentBindableOpenValveItems.Remove(item);
                            }
                        }

                        m_OpenValvePointList = m_OpenValvePointList.Where(mp => !GeometryEngine.Equals(mp, graphic.Geometry)).ToList();
                        break;

                    }
                    // Reached when pointType is neither "Squeeze" nor "OpenValve": the matching
                    // graphic is still removed from the overlay, but no list is touched.
                    break;
                }
            }
            m_TracingToolGraphicsLayer.Graphics.Remove(selectedPoint);
            m_ClearMarkers = false;

            //enable/disable commands
            if (m_SqueezePointList.Count == 0)
            {
                RemoveSqueezePointCommand.IsEnabled = false;
                RemoveAllSqueezePointsCommand.IsEnabled = false;
                ZoomToSqueezesCommand.IsEnabled = false;
                HighlightSqueezeCommand.IsEnabled = false;
                SelectedSqueezeItem = null;
            }
            if (m_OpenValvePointList.Count == 0)
            {
                RemoveOpenValvePointCommand.IsEnabled = false;
                RemoveAllOpenValvePointsCommand.IsEnabled = false;
                ZoomToOpenValvesCommand.IsEnabled = false;
                HighlightOpenValvesCommand.IsEnabled = false;
                SelectedOpenValveItem = null;
            }
        }

        //function that's called to clear all the squeeze points (this is called by the remove all button)
        public void RemoveAllSqueezePoints(object sender)
        {
            try
            {
                // The sender's string form is used as the point type, so the command parameter
                // must be "Squeeze" here; a null sender throws, and the catch below shows and logs
                // the error.
                RemoveAllSqueezeOpenValvePoints(sender.ToString());
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        //function that's called to clear all the valve points (this is called by the remove all button)
        public void RemoveAllOpenValvePoints(object sender)
        {
            try
            {
                // Any value other than "Squeeze" takes the open-valve branch when clearing state,
                // but graphics are removed only where LayerType equals this exact string.
                RemoveAllSqueezeOpenValvePoints(sender.ToString());
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        //function that's called to clear all the squeeze or open valve points
        public void RemoveAllSqueezeOpenValvePoints(string pointType)
        {
            try
            {
                if (m_TracingToolGraphicsLayer == null)
                {
                    return;
                }
                // Everything that is not "Squeeze" is treated as open valve for the state reset.
                if (pointType == "Squeeze")
                {
                    BusyContent = "Clearing all squeeze points...";
                    // Resetting the counter makes the next added squeeze numbered 1 again, as in
                    // "Squeeze 1".
                    m_squeezeIndex = 0;
                    m_SelectedAsset_Squeeze = null;
                    m_SqueezeItems.Clear();
                    SqueezeItems.Clear();
                    m_SqueezePointList.Clear();
                    CurrentBindableSqueezeItems.Clear();
                    RemoveSqueezePointCommand.IsEnabled = false;
                    RemoveAllSqueezePointsCommand.IsEnabled = false;
                    ZoomToSqueezesCommand.IsEnabled = false;
                    HighlightSqueezeCommand.IsEnabled = false;
                    SelectedSqueezeItem = null;
                }
                else
                {
                    BusyContent = "Clearing all open valve points...";
                    m_openValveIndex = 0;
                    m_SelectedAsset_OpenValve = null;
                    m_OpenValveItems.Clear();
                    OpenValveItems.Clear();
                    m_OpenValveList.Clear();
                    m_OpenValvePointList.Clear();
                    CurrentBindableOpenValveItems.Clear();
                    RemoveOpenValvePointCommand.IsEnabled = false;
                    RemoveAllOpenValvePointsCommand.IsEnabled = false;
                    ZoomToOpenValvesCommand.IsEnabled = false;
                    HighlightOpenValvesCommand.IsEnabled = false;
                    SelectedOpenValveItem = null;
                }

                //unsubscribe both events
                ApplicationManager.MainMapView.GeoViewTapped -= AddSqueezeOpenValvePoint_OnMapViewTapped;
                ApplicationManager.MainMapView.GeoViewTapped -= ClearSqueezesOpenValves_OnMapViewTapped;

                //loop through all of the graphics on the graphics overlay, find squeeze/valve ones, remove them
                foreach (var g in m_TracingToolGraphicsLayer.Graphics.ToList())
                {
                    if (g.Attributes.ContainsKey("LayerType") && g.Attributes["LayerType"].ToString() == pointType)
                    {
                        m_TracingToolGraphicsLayer.Graphics.Remove(g);
                    }
                }
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        // function that zooms to the extent of all the squeeze points (this is called by the zoom to all squeezes button)
        public void ZoomToSqueezePoints(object sender)
        {
            try
            {
                ZoomToSqueezeOpenValvePoints("Squeeze");
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        // function that zooms to the extent of all the valve points (this is called by the zoom to all valves button)
        public void ZoomToOpenValvePoints(object sender)
        {
            try
            {
                ZoomToSqueezeOpenValvePoints("OpenValve");
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        // function that zooms the map to the squeeze/valve point
        private void ZoomToSqueezeOpenValvePoints(string pointType)
        {
            try
            {
                if (m_TracingToolGraphicsLayer == null)
                {
                    return;
                }

                // A selected list item narrows the zoom to that single graphic; with no selection,
                // every graphic of pointType is included.
                EFHierarchicalResultItem selection = null;
                if (pointType == "Squeeze")
                {
                    selection = SelectedSqueezeItem;
                }
                else if (pointType == "OpenValve")
                {
                    selection = SelectedOpenValveItem;
                }

                Envelope boundaryEnv = null;
                foreach (Graphic g in m_TracingToolGraphicsLayer.Graphics.Where(g => g.Attributes.ContainsKey("LayerType")))
                {
                    var selected = false;
                    if (selection != null)
                    {
                        // Matches on LayerName alone, so the selected item's graphic is found
                        // whatever its LayerType.
                        selected = g.Attributes["LayerName"].ToString() == selection.LayerName;
                    }
                    else
                    {
                        selected = g.Attributes["LayerType"].ToString() == pointType;
                    }
                    ;

                    if (selected)
                    {
                        //do union zoom for all points
                        if (boundaryEnv == null)
                        {
                            // The first matching graphic's extent seeds the envelope, and each
                            // later one is unioned into it; for points at (1,1) and (4,3) the
                            // result spans x 1 to 4 and y 1 to 3.
                            boundaryEnv = g.Geometry.Extent;
                        }
                        else
                        {
                            EnvelopeBuilder insetC = new EnvelopeBuilder(boundaryEnv);
                            insetC.UnionOf(g.Geometry.Extent);
                            boundaryEnv = insetC.ToGeometry();
                        }
                    }
                }

                //expand it if so specified
                EnvelopeBuilder insetFinal = new EnvelopeBuilder(boundaryEnv);
                // Scales the combined envelope around its center by the configured factor; a
                // factor of 2 turns that 3 by 2 envelope into 6 by 4 with the same center.
                insetFinal.Expand(ConfigManager.TracingToolSettings.ZoomFactor);
                Envelope finalEnvelope = insetFinal.ToGeometry();
                // The general buffer percent is handed on with the envelope, so the final view
                // depends on both settings.
                EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, finalEnvelope);

            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        //function that highlights all of the squeeze points, can also be called by the highlight squeeze button
        private async void HighlightSqueezePoints(object sender)
        {
            try
            {
                // The async void handler catches here because an exception escaping an async void
                // method cannot be observed by the caller.
                await HighlightSqueezeOpenValvePoints("Squeeze");
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        // function that highlights all of the valve points, can also be called by the highlight valve button
        private async void HighlightOpenValvePoints(object sender)
        {
            try
            {
                await HighlightSqueezeOpenValvePoints("OpenValve");
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        /// <summary>
        /// Flashes markers by swapping in the highlight symbol, waiting one second and restoring
        /// the normal click icon. With a selected item, only the first graphic carrying its
        /// LayerName flashes and the method returns. Without one, each graphic of pointType flashes
        /// in turn, so five points take about five seconds.
        /// </summary>
        private async Task HighlightSqueezeOpenValvePoints(string pointType)
        {
            // User has canceled the operation and ClearResult method has been called
            if (m_TracingToolGraphicsLayer == null)
            {
                return;
            }

            EFHierarchicalResultItem selection;
            if (pointType == "Squeeze")
            {
                selection = SelectedSqueezeItem;
            }
            else
            {
                selection = SelectedOpenValveItem;
            }

            // Both 36 by 36 symbols are loaded once, before the loop, and shared by every flashed
            // graphic.
            PictureMarkerSymbol symbolHighlight = await EFUtils.GetPointLocationPictureMarkerSymbol(pointType == "Squeeze" ? ConfigManager.TracingToolSettings.SqueezeHighlight : ConfigManager.TracingToolSettings.OpenValveHighlight, 36, 36, 0);
            PictureMarkerSymbol symbol = await EFUtils.GetPointLocationPictureMarkerSymbol(pointType == "Squeeze" ? ConfigManager.TracingToolSettings.SqueezeClickIcon : ConfigManager.TracingToolSettings.OpenValveClickIcon, 36, 36, 0);

            int delayLength = 1000; // 1 second delay
            // Iterates a snapshot because the awaits inside the loop let other code change the
            // overlay meanwhile.
            foreach (var graphic in m_TracingToolGraphicsLayer.Graphics.ToList())
            {
                if (graphic.Attributes.ContainsKey("LayerType"))
                {
                    if (selection != null)
                    {
                        if (graphic.Attributes["LayerName"].ToString() != selection.LayerName)
                        {
                            continue;
                        }
                        graphic.Symbol = symbolHighlight;
                        await Task.Delay(delayLength);
                        graphic.Symbol = symbol;
                        // Stops after the selected graphic so it is flashed only once, even if
                        // another graphic shares its LayerName.
                        return;
                    }
                    else
                    {
                        if (graphic.Attributes["LayerType"].ToString() == pointType)
                        {
                            graphic.Symbol = symbolHighlight;
                            await Task.Delay(delayLength);
                            graphic.Symbol = symbol;
                        }
                    }
                }
            }
        }

        //function to update the list box when a squeeze valve has been added
        private void AddSelectedAssetToListBox_SqueezesOpenValves(SelectFromMultipleObject assetItem)
        {
            if (assetItem == null)
            {
                return;
            }

            string layerType = string.Empty;
            int indexVal;
            var bindableItems = new ObservableCollection<EFHierarchicalResultItem>();
            // The active tool decides which counter and collection the new item goes into; any
            // tool other than AddSqueeze is handled as open valve.
            if (m_activeTool == EFEnums.MapToolType.AddSqueeze)
            {
                // The counter is incremented before use, so numbering starts at 1; with the
                // counter at 2, asset header "Pole" and Id 15, the label is "Squeeze 3 - Pole: 15"
                // and the LayerName is "Squeeze 3".
                m_squeezeIndex += 1;
                indexVal = m_squeezeIndex;
                layerType = "Squeeze";
                bindableItems = SqueezeItems;
            }
            else
            {
                m_openValveIndex += 1;
                indexVal = m_openValveIndex;
                layerType = "Open Valve";
                bindableItems = OpenValveItems;
            }

            BusyContent = "Adding selected asset...";
            IsBusy = true;
            try
            {
                var mainObject = new EFHierarchicalResultItem
                {
                    ItemLabel = layerType + " " + indexVal.ToString() + " - " + assetItem.ObjectHeader + ": " + assetItem.Id.ToString(),
                    ItemIcon = ConfigManager.GeneralAppSettings.MapServiceIcon,
                    LayerName = layerType + " " + indexVal.ToString(),
                    SubItems = new ObservableCollection<EFHierarchicalResultItem>(),
                };

                bindableItems.Add(mainObject);

                if (m_activeTool == EFEnums.MapToolType.AddSqueeze)
                {
                    // Points the current bindable collection at the same collection object, so
                    // later changes to either are seen through both.
                    CurrentBindableSqueezeItems = bindableItems;
                }
                else
                {
                    CurrentBindableOpenValveItems = bindableItems;
                }
            }
            catch (Exception e)
            {
                // On failure the busy state is dropped and identify results cleared before the
                // error is shown and logged.
                IsBusy = false;
                ClearIdentifyItems();
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        #endregion squeeze open valve line 

        #region zone gas line 

        /// <summary>
        /// Pairs a list of map points with one zone geometry.
        /// </summary>
        private class gasSavedZone
        {
            public List<MapPoint> mapPoints { get; set; }
            public Geometry zoneGeometry { get; set; }
        }

        /// <summary>
        /// Collects every feature of the zone that the given feature belongs to by appending
        /// devices, then lines, then other features to allFeatures. The caller's list is changed in
        /// place and returned, so anything already in it is kept ahead of the new features.
        /// </summary>
        private async Task<List<Esri.ArcGISRuntime.Data.Feature>> GetAllFeaturesForZoneGas(Esri.ArcGISRuntime.Data.Feature feature,
                                                                            List<Esri.ArcGISRuntime.Data.Feature> allFeatures)
        {
            BusyContent = "Getting features for zone...";
            IsBusy = true;

            // The cast requires EF_ZONE_OBJECTID to hold a boxed int; any other stored type throws
            // InvalidCastException.
            int zoneObjectID = (int)feature.Attributes["EF_ZONE_OBJECTID"]; // if you click a device, line or other
            Esri.ArcGISRuntime.Data.Feature zone = await GetZoneAsync(zoneObjectID);

            var zoneDevices = await GetZoneDevicesAsync(zone, false);
            allFeatures.AddRange(zoneDevices);
            var zoneLines = await GetZoneLinesAsync(zone);
            allFeatures.AddRange(zoneLines);
            var zoneOthers = await GetZoneOthersAsync(zone);
            allFeatures.AddRange(zoneOthers);

            return allFeatures;
        }

        #endregion zone gas line 

        #region zone electric line 

        /// <summary>
        /// Reduces the zone geometry to what connects from m_startPoint. All parts of every zone
        /// polyline are pooled and traced, and m_zonesGeom is replaced by a single polyline of the
        /// traced parts, or emptied when the trace finds nothing.
        /// </summary>
        private void TrimGeometry(Esri.ArcGISRuntime.Geometry.MapPoint mapPoint)
        {

            List<Part> parts = new List<Part>();
            foreach (Geometry geom in m_zonesGeom)
            {
                // Each entry in m_zonesGeom is cast to Polyline, so any other geometry type throws
                // here.
                foreach (ReadOnlyPart part in ((Multipart)(Polyline)geom).Parts)
                {
                    parts.Add(new Part(part, null));
                }
            }

            List<Part> resultingParts = TraceNonHierarchicalNetwork(parts, m_startPoint);

            // no resulting parts means no network was formed, so there is nothing to trace
            if(resultingParts.Count == 0)
            {
                m_zonesGeom.Clear();
                EFMessenger.toastMsg("No trace found...");
                return;
            }

            // The result takes the start point's spatial reference.
            Polyline tracePolyline = new Polyline(resultingParts, m_startPoint.SpatialReference);
            m_zonesGeom.Clear();
            m_zonesGeom.Add(tracePolyline);
            return;
        }

        // this is for the Cut  All method : take a point the user tapped on, iterate through the zone geometry polylines,
        // split each polyline that the user tapped on at the given point, get all these new polylines, remove the Geometry containing
        // the original, un-split polyline and add in the new resulting polylines
        private void CutGeometry(Esri.ArcGISRuntime.Geometry.MapPoint mapPoint)
        {
            // Changes are gathered in these lists and applied after the loop, so m_zonesGeom isn't
            // modified while it is being enumerated.
            List<Geometry> geomsToRemove = new List<Geometry>();
            List<Esri.ArcGISRuntime.Geometry.Polyline> polylinesToAdd = new List<Esri.ArcGISRuntime.Geometry.Polyline>();
            foreach (Geometry geom in m_zonesGeom)
            {
                List<Esri.ArcGISRuntime.Geometry.Polyline> resPolylines = SplitPolyline((Esri.ArcGISRuntime.Geometry.Polyline)geom, mapPoint);
                // Only geometries that SplitPolyline broke into more than one piece are replaced;
                // a single result leaves the original in place.
                if (resPolylines.Count > 1)
                {
                    geomsToRemove.Add(geom);
                    polylinesToAdd.AddRange(resPolylines);
                }
            }

            // restructure m_zonesGeom: add the split polylines, then remove the originals
            foreach (Esri.ArcGISRuntime.Geometry.Polyline polyline in polylinesToAdd)
            {
                m_zonesGeom.Add(polyline);
            }

            foreach (Geometry geomToRemove in geomsToRemove)
            {
                m_zonesGeom.Remove(geomToRemove);
            }
        }

        #endregion zone electric line 

        #region zone device line 2 

        /// <summary>
        /// Puts every point graphic at ZIndex 1 and leaves other graphics unchanged, so points draw
        /// over any graphic left at the default ZIndex of 0.
        /// </summary>
        private void sortGraphics()
        {
            // resort the graphics, the point graphics are drawn above the others
            foreach (var graphic in m_TracingToolGraphicsLayer.Graphics.Where(g => g.Geometry.GeometryType == GeometryType.Point))
            {
                graphic.ZIndex = 1;
            }
        }
        #endregion zone device line 2 

        #region common region 

        // does this same point exist already in the list 
        private bool IsExistingPoint(List<MapPoint> mapPointsList, MapPoint mapPoint)
        {
            // Compares X and Y rounded to six decimal places, ignoring Z and spatial reference;
            // 10.1234564 and 10.1234559 both round to 10.123456 and count as the same point, while
            // 10.1234566 rounds to 10.123457 and does not.
            if (mapPointsList.Where(g => Math.Round(g.X, 6) == Math.Round(mapPoint.X, 6) &&
                                    Math.Round(g.Y, 6) == Math.Round(mapPoint.Y, 6)).Count() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For an electric trace it hides the asset panel, reopens the options tab, recolors both
        /// tabs and stops listening for stop-point taps. For gas, or when no type is set, it only
        /// hides the gas asset panel.
        /// </summary>
        private void BackToMainUI(object parameter)
        {
            if (m_TracingType == TracingType.Electric)
            {
                ElectricTraceAssetsVisible = false;
                OptionsTraceVisible = true;
                StopPointsTraceVisible = false;
                OptionsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.ActiveTabColor);
                StopPointsTabColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.InActiveTabColor);
                ApplicationManager.MainMapView.GeoViewTapped -= AddTraceStopPoint_GeoViewTapped;
            }
            else
            {
                GasTraceAssetsVisible = false;
            }
        }

        #endregion common region 
    }
}
