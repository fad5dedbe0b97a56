using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using Esri.ArcGISRuntime.Tasks.Offline;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Geometry;

using Esri.ArcGISRuntime.Portal;
using CyroRex.Models;
using CyroRex.Utils;
using CyroRex.Extensions;
using CyroRex.Components;
using CyroRex.Interfaces;
using Xamarin.Forms;
using System.Reflection;
using CyroRex.Models.MapMarkup;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        #region Protected Funcs
        /// <summary>
        /// Retrieve the shared map markups
        /// </summary>
        private async Task GetSharedMapMarkups()
        {
            try
            {
                //need to grab the MAPMARKUP_GLOBALID's of the map markups

                string whereClause = 
                    "LOWER(PORTAL_USERNAME) = '" + ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''") + "'";

                // When a portal group is selected, rows shared with the group also match. Single
                // quotes are doubled so a name containing an apostrophe stays inside the SQL
                // string literal.
                if(ApplicationManager.SelectedPortalGroupName != null)
                {
                    whereClause +=
                        " or LOWER(PORTAL_USERNAME) = '" + ApplicationManager.SelectedPortalGroupName.ToLower().Replace("'", "''") + "'";
                }

                FeatureQueryResult fqr =
                    await m_LocalGeodatabaseStallion.QueryFeatureTable(
                        m_MapMarkupSharingFeatureTable,
                        whereClause
                        );

                if(fqr.Count() > 0)
                {
                    foreach(var feat in fqr)
                    {
                        // Sharing rows store the markup's global id, which is matched here in
                        // upper case inside braces. Markups created by the current user are
                        // excluded, because these are only the ones others shared.
                        whereClause = 
                            m_MapMarkupFeatureTable.GlobalIdField + " = '{" + 
                            feat.Attributes[m_MapMarkupGlobalIdFieldName].ToString().ToUpper() + "}' and " +
                            "CREATED_BY != '" + ApplicationManager.SessionManager.UserName.Replace("'", "''") + "'"
                            ;

                        //get the map markup ...
                        FeatureQueryResult markupDataFQR =
                            await m_LocalGeodatabaseStallion.QueryFeatureTable(
                                m_MapMarkupFeatureTable,
                                whereClause
                                );

                        // Only the first matching markup is used. A sharing row whose markup is
                        // missing from the local database is skipped quietly.
                        if(markupDataFQR.Count() > 0)
                        {
                            var markupFeat = markupDataFQR.ElementAt(0);

                            MapMarkup mm = new MapMarkup();
                            // This cast assumes the creation date is stored as a DateTimeOffset;
                            // any other stored type throws and ends the loop for all remaining
                            // shares.
                            mm.CreateDate = ((DateTimeOffset)markupFeat.Attributes[m_CreationDateFieldName]).ToLocalDateTime();
                            mm.Feature = markupFeat;
                            mm.Creator = markupFeat.Attributes[m_CreatedByFieldName].ToString();
                            mm.Title = markupFeat.Attributes[m_TitleFieldName].ToString();
                            // A null shared-with value becomes an empty string, so the Contains
                            // checks below never meet null.
                            mm.SharedWith = markupFeat.Attributes[m_SharedWithFieldName] == null ? String.Empty : markupFeat.Attributes[m_SharedWithFieldName].ToString();
                            mm.GlobalId = (Guid)markupFeat.Attributes[m_MapMarkupFeatureTable.GlobalIdField];
                            if(markupFeat.Attributes[m_WorkOrderGlobalIdFieldName] != null)
                            {
                                // The work order id is parsed from its string form, so a value
                                // that is not a valid Guid throws here.
                                mm.WorkOrderGlobalId = Guid.Parse(markupFeat.Attributes[m_WorkOrderGlobalIdFieldName].ToString());
                            }
                            mm.RelatedFeatures = await GetMapMarkupRelatedFeatures(mm);
                            mm.SharedWithOthers = await IsMapMarkupSharedWithOthers(mm);
                            mm.SharedWithMe = true;
                            mm.AttachmentCount = await GetAttachmentCount(markupFeat);
                            // A group appears in the shared-with value followed by "|". For
                            // example, the value "Crew A|" with group "Crew A" hides share-all and
                            // shows unshare-all.
                            mm.ShareAllVisible = mm.SharedWith.Contains(ApplicationManager.SelectedPortalGroupName + "|") ? false : true;
                            mm.UnshareAllVisible = mm.SharedWith.Contains(ApplicationManager.SelectedPortalGroupName + "|") ? true : false;

                            //Add to MapMarkups Collection, this can be bound in a ListView
                            MapMarkups.Add(mm);

                            //Add to the fall back collection to allow clearing of search filter results
                            m_OriginalMapMarkupList.Add(mm);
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
        /// Is the map markup shared with others (not sure if portalUsername, portalGroup, etc.)
        /// </summary>
        /// <param name="mm">Map Markup to determine whether it is shared with others</param>
        /// <returns></returns>
        private async Task<bool> IsMapMarkupSharedWithOthers(MapMarkup mm)
        {
            try
            {
                // This counts sharing rows for this markup that belong to anyone but the current
                // user, whether that is a user name or a group name.
                string whereClause =
                "MAPMARKUP_GLOBALID = " + "'{" + mm.GlobalId.ToString().ToUpper() + "}' AND LOWER(PORTAL_USERNAME) <> '" + ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''") + "'";

                FeatureQueryResult markupDataFQR =
                    await m_LocalGeodatabaseStallion.QueryFeatureTable(
                        m_MapMarkupSharingFeatureTable,
                        whereClause
                        );

                return markupDataFQR.Count() > 0;

            }
            catch (Exception exp)
            {
                // On failure the error is logged without being shown as a blocking message, and
                // the markup is reported as not shared.
                EFMessenger.ShowAndLogExceptions(exp, "Error determining if map markup was shared with others.", false);
            }
            return false;
        }

        /// <summary>
        /// Code to sync when the user wants to send data to to ArcGIS Online/Portal.  This calls the local instance of the server
        /// and will send the features over on each edited feature table (both edits and additions to feature attributes and/or geometry).
        /// 1) Sync the offline geodatabase
        /// </summary>
        private async void Sync(object parameter)
        {
            nlogLogger.Trace("Entering Sync");

            try
            {
                // Without a resolvable endpoint the sync is skipped with a toast, so no network
                // call is made while offline.
                if (await PortalEndpointValidator.Instance.IsEndpointResolvable(ApplicationManager.AppSetts.ServiceUri, ApplicationManager.AppSetts.IsIntegratedWindowsAuthentication) == false)
                {
                    nlogLogger.Trace("Problem encountered syncing offline geodatabase. Application is offline");
                    EFMessenger.toastMsg("Problem encountered syncing offline geodatabase.  Please ensure your internet connection is active.");
                    return;
                }

                // The pan tool is activated before syncing, so an active draw tool is not left
                // editing tables that the sync is updating.
                EFUtils.ActivatePanTool();

                await SyncOfflineDB();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }

            nlogLogger.Trace("Exiting Sync");
        }
        #endregion
 
        #region Map Markup Helpers

        /// <summary>
        /// Callback to be executed once the took has finished retrieving the geodatabase
        /// </summary>
        /// <param name="geodatabase">The geodatabase</param>
        /// <param name="generateGeodatabaseJob">The GenerateGeodatabase job</param>
        /// <returns>True/False outcome</returns>
        protected override async Task<bool> ProcessRetrievedGeodatabaseAsync(Geodatabase geodatabase, EFGenerateGeodatabaseJob generateGeodatabaseJob)
        {
            bool outVal = false;

            if (geodatabase != null)
            {
                // The markup map service is found by comparing its label to the configured prefix,
                // so the label must exactly equal that prefix.
                MapService maMS = ConfigManager.OperationalLayers.FirstOrDefault(o => o.Label == ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);

                if (maMS != null)
                {
                    await ApplicationManager.AddDataTool.AddLayerToMap(maMS, EFEnums.LayerLoadType.MapServiceLayer);

                    //our new data should now be downloaded, so apply the visibility ...
                    DisplayMapMarkupLayers();

                    EFMessenger.toastMsg("Map markups synced successfully ...");

                    // Draw tools are rebuilt only when the tool UI is already loaded.
                    if (m_ToolLoaded)
                    {
                        await PopulateMapMarkupDrawTools();
                    }
                }

                // The add and delete-all commands are enabled even when no markup service was
                // found, as long as a geodatabase exists.
                AddNewMapMarkupCommand.IsEnabled = true;
                DeleteAllMapMarkupsCommand.IsEnabled = true;

                outVal = true;
            }
            else
            {
                // A network-down error is not shown to the user; instead the status is set so that
                // creation waits for connectivity.
                if (generateGeodatabaseJob.Error != null &&
                    generateGeodatabaseJob.Error.Message != null &&
                    generateGeodatabaseJob.Error.Message.Contains("Network subsystem is down"))
                {
                    EFGeodatabase.EFCreateSyncStatus = EFEnums.EFCreateSyncStatus.WaitingOnConnectivity;
                }
                else if (generateGeodatabaseJob.Error != null &&
                         generateGeodatabaseJob.Error.Message != null)
                {
                    EFMessenger.toastMsg("Failed to create map markup geodatabase: " + generateGeodatabaseJob.Error.Message);
                }
                else
                {
                    EFMessenger.toastMsg("Failed to create map markup geodatabase");
                }
            }

            // The busy flag is cleared on every outcome, success or failure.
            IsBusy = false;

            return outVal;
        }

        /// <summary>
        /// Build the layer options used to generate the geodatabase
        /// </summary>
        public async Task<List<GenerateLayerOption>> GenerateLayerQueries()
        {
            // This short delay only gives the method an await, since the body is otherwise
            // synchronous.
            await Task.Delay(1);

            List<GenerateLayerOption> layerOptions = new List<GenerateLayerOption>();

            // Layer 4 is filtered to markups created by the user, or whose shared-with text
            // contains the user name. Because LIKE '%name%' matches substrings, a name contained
            // inside another user's name also matches.
            layerOptions.Add(new GenerateLayerOption(4, "LOWER(CREATED_BY) = '" +
                ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''") +
                "' OR LOWER(SHARED_WITH) LIKE '%" + ApplicationManager.SessionManager.UserName.ToLower().Replace("'", "''") + "%'"));
            // These layers are requested in full with no filter.
            layerOptions.Add(new GenerateLayerOption(3, true));
            layerOptions.Add(new GenerateLayerOption(2, true));
            layerOptions.Add(new GenerateLayerOption(1, true));
            layerOptions.Add(new GenerateLayerOption(5, true));
            layerOptions.Add(new GenerateLayerOption(0, true));

            return layerOptions;
        }
        #endregion

        #region Events
        /// <summary>
        /// Exit the map markup edit panel
        /// </summary>
        /// <param name="parameter">args</param>
        private void BackToMapMarkups(object parameter)
        {
            ShowMapMarkupEdit = false;
        }
        
        /// <summary>
        /// Navigate to the draw tools page from sub tool data
        /// </summary>
        /// <param name="parameter">args</param>
        private void BackToDrawTools(object parameter)
        {
            MapMarkupDrawToolsVisible = true;
        }

        /// <summary>
        /// Hide all multi-select/edit UI and return to the Map Markup Edit view
        /// </summary>
        /// <param name="parameter">args</param>
        private void HideMultiSelectUI(object parameter)
        {
            MultiSelectListVisible = false;
            ShowMapMarkupEdit = true;
            // The selection is cleared after the panels are switched, so the edit view does not
            // keep a pending multi-select choice.
            ClearSelected();
        }
        /// <summary>
        /// Reveals the UI to select one feature out of multiple
        /// </summary>
        private void ShowMultiSelectUI()
        {
            ShowMapMarkupEdit = false;
            MultiSelectListVisible = true;
        }



        //handle when a list item is tapped ...
        public void ItemTapped(object parameter)
        {
            try
            {
                if (parameter is MapMarkup)
                {
                    MapMarkup mm = (MapMarkup)parameter;
                    // The selection task is not awaited, so its zoom finishes after this handler
                    // has returned.
                    SetSelectedMapMarkup(mm.GlobalId, true);
                }
                else if (parameter is MapMarkupDrawTool)
                {
                    SelectedMapMarkupDrawTool = ((MapMarkupDrawTool)parameter);
                }
                else if (parameter is SelectFromMultipleObject)
                {
                    SelectedMultiSelectFeature = ((SelectFromMultipleObject)parameter);

                    //lets have it flash 2x to indicate that it was indeed selected ...
                    EFUtils.FlashGraphic(SelectedMultiSelectFeature.ObjectGraphic, flashTwice: true);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Acts on the tool chosen in the draw tool palette. A tool with sub-tools opens them in the
        /// palette and the back entry brings the top-level tools back. Any other tool sets the shape
        /// type and sketch mode from its table and symbol value, shows the shape's properties and
        /// starts drawing.
        /// </summary>
        private void HandleDrawToolSelection()
        {
            try
            {
                MapMarkupDrawTool drawTool = SelectedMapMarkupDrawTool;

                // MultiPointPolygon can change before any draw tool has been chosen.
                if (drawTool == null)
                {
                    return;
                }

                // The sketch in progress belongs to the previous tool, so it is cancelled while
                // CurrentMapMarkupShape still names that tool's shape. The selection is cleared so
                // the property resets made while drawing do not write to a selected feature.
                CancelActiveSketch();
                ClearSelected();

                if (drawTool.ToolLabel == BackDrawToolLabel)
                {
                    MapMarkupDrawTools = new ObservableCollection<MapMarkupDrawTool>(m_OriginalDrawToolList);
                    return;
                }

                if (drawTool.HasSubTools)
                {
                    MapMarkupDrawTools = drawTool.SubTools;
                    return;
                }

                m_ActiveSymbol = drawTool.DrawToolSymbol;

                // Symbol values are compared without regard to case, as IsNonZeroLeakPointFeature
                // and IsDimensionLineFeature compare the stored SYMBOL attribute.
                if (drawTool.IsText)
                {
                    CurrentMapMarkupShape = MapMarkupShapeType.Text;
                    m_ActiveDrawShape = SketchCreationMode.Point;
                }
                else if (drawTool.FeatTab == m_MapMarkupPointFeatureTable)
                {
                    CurrentMapMarkupShape = string.Equals(drawTool.SymbolValue, ConfigManager.MapMarkupToolSettings.NonZeroLeakPointSymbolName, StringComparison.OrdinalIgnoreCase) ?
                        MapMarkupShapeType.NonZeroLeakPoint : MapMarkupShapeType.Point;
                    m_ActiveDrawShape = SketchCreationMode.Point;
                }
                else if (drawTool.FeatTab == m_MapMarkupLineFeatureTable)
                {
                    if (string.Equals(drawTool.SymbolValue, ConfigManager.MapMarkupToolSettings.FreehandLineSymbolName, StringComparison.OrdinalIgnoreCase))
                    {
                        CurrentMapMarkupShape = MapMarkupShapeType.Freehand;
                        m_ActiveDrawShape = SketchCreationMode.FreehandLine;
                    }
                    else
                    {
                        CurrentMapMarkupShape = string.Equals(drawTool.SymbolValue, ConfigManager.MapMarkupToolSettings.DimensionLineSymbolName, StringComparison.OrdinalIgnoreCase) ?
                            MapMarkupShapeType.DimensionLine : MapMarkupShapeType.Polyline;
                        m_ActiveDrawShape = SketchCreationMode.Polyline;
                    }
                }
                else
                {
                    // The palette is built from the point, line, area and text tables only, so the
                    // remaining tools draw areas.
                    CurrentMapMarkupShape = string.Equals(drawTool.SymbolValue, ConfigManager.MapMarkupToolSettings.ZeroLeakPatternSymbolName, StringComparison.OrdinalIgnoreCase) ?
                        MapMarkupShapeType.ZeroLeakPattern : MapMarkupShapeType.Polygon;
                    m_ActiveDrawShape = MultiPointPolygon ? SketchCreationMode.Polygon : SketchCreationMode.FreehandPolygon;
                }

                // Points and text are placed showing the tool's own symbol. UnsetTool, and
                // EditMapMarkupFeatureAsync for point features, put the default vertex symbol back.
                if (m_ActiveDrawShape == SketchCreationMode.Point)
                {
                    ApplicationManager.MainMapView.SketchEditor.Style.SelectedVertexSymbol = m_ActiveSymbol;
                }

                // The shape's properties (angle, text, leak reading, length, comments) are shown
                // while drawing, because each new feature takes them when it is stored.
                SetFeaturePropertyVisibility(CurrentMapMarkupShape);

                DrawMapMarkup();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Pullin' data down and goin' deep ...
        /// </summary>
        private async Task PopulateMapMarkupDrawTools()
        {
            try
            {
                // Tables are read in the order point, line, area, text. Because of de-duplication
                // and priority ordering, this order decides which tool wins a shared symbol value
                // and how the palette is ordered.
                if (m_MapMarkupPointFeatureTable != null)
                {
                    await GetFeatureSymbols(m_MapMarkupPointFeatureTable);
                }
                if (m_MapMarkupLineFeatureTable != null)
                {
                    await GetFeatureSymbols(m_MapMarkupLineFeatureTable);
                }
                if (m_MapMarkupAreaFeatureTable != null)
                {
                    await GetFeatureSymbols(m_MapMarkupAreaFeatureTable);
                }
                if (m_MapMarkupTextFeatureTable != null)
                {
                    // Only the text table flags its tools as text tools.
                    await GetFeatureSymbols(m_MapMarkupTextFeatureTable, true);
                }

                //Adding Back feature ...
                foreach (MapMarkupDrawTool tempDrawTool in MapMarkupDrawTools)
                {
                    // The back entry is inserted at index 0 only for tools that have sub-tools, so
                    // the sub-tool page always opens with a way back. Calling this again keeps a
                    // single back entry and adds each tool to the fallback list only once.
                    if (tempDrawTool.SubTools.Count > 0 && tempDrawTool.SubTools[0].ToolLabel != BackDrawToolLabel)
                    {
                        MapMarkupDrawTool backTool = new MapMarkupDrawTool();
                        backTool.ToolLabel = BackDrawToolLabel;
                        tempDrawTool.SubTools.Insert(0, backTool);
                    }

                    // Every top-level tool is copied to the fallback list, so the palette can be
                    // restored after it is filtered.
                    if (!m_OriginalDrawToolList.Contains(tempDrawTool))
                        m_OriginalDrawToolList.Add(tempDrawTool);
                }
            }
            catch (Exception exp)
            {
                EFMessenger.ShowAndLogExceptions(exp);
            }
        }

        private async Task GetFeatureSymbols(GeodatabaseFeatureTable featTab, bool isText = false)
        {
            try
            {

                //make sure that we've included the SYMBOL field
                if ((featTab.GetField(m_SymbolFieldName) != null) &&
                     featTab.LayerInfo.DrawingInfo.Renderer is UniqueValueRenderer)
                {
                    UniqueValueRenderer rend = (UniqueValueRenderer)featTab.LayerInfo.DrawingInfo.Renderer;

                    //if the featTab is the text tool table, then we will use the same symbol that is displayed in the edit pane
                    ImageSource imgSrc = null;

                    foreach (UniqueValue uv in rend.UniqueValues)
                    {
                        imgSrc = null;

                        // The text table gets a fixed swatch image, because a swatch of its symbol
                        // would show a placeholder character rather than the label text.
                        if (featTab.TableName.ToUpper() == ConfigManager.MapMarkupToolSettings.MapMarkupTextLayerName.ToUpper())
                        {
                            //have to do this last minute in order to pass in the label instead of the "?" symbol
                            imgSrc = ImageSource.FromFile("MapMarkupTextSwatch20.png");
                        }
                        else
                        {
                            //convert the symbol to bitmapsource ...
                            RuntimeImage symbolImage = await uv.Symbol.CreateSwatchAsync();
                            // When no platform service is registered the tool keeps a null image
                            // but is still added to the palette.
                            ISymbolSource ss = DependencyService.Get<ISymbolSource>();
                            if (ss != null)
                            {
                                imgSrc = await ss.GetSymbolSource(symbolImage);
                            }
                        }

                        MapMarkupDrawTool mmdt = new MapMarkupDrawTool();
                        mmdt.ItemImage = imgSrc;
                        mmdt.FeatTab = featTab;
                        mmdt.IsText = isText;

                        //A label of the form "parent|sub" describes a sub-markuptool
                        string[] labelComponents = uv.Label.Split('|');

                        if (labelComponents.Count() == 1)
                        {
                            mmdt.ToolLabel = labelComponents[0];
                            mmdt.SymbolValue = uv.Values[0].ToString();
                            // A label without a separator makes a top-level tool, and its first
                            // unique value becomes the symbol value written when drawing.
                            mmdt.DrawToolSymbol = uv.Symbol;

                            lock (MapMarkupDrawTools)
                            {
                                //We need to check and see if the MapMarkupDrawTools already has a value
                                //with the same tooltype.  If it has been added already we do not wish to add
                                //it again as a possible option.  Continue the loop, attempt to catch any
                                //new value.
                                if (MapMarkupDrawTools.Contains(mmdt) ||
                                    MapMarkupDrawTools.FirstOrDefault((m) => m.SymbolValue == mmdt.SymbolValue) != null)
                                {
                                    continue;
                                }

                                //Check priority tools to bubble up tools of most importance in the list
                                PriorityMarkupTool priTool = ConfigManager.MapMarkupToolSettings.PriorityMarkupTools.FirstOrDefault((p) => p.SymbolName.ToUpper() == labelComponents[0].ToUpper());

                                if (priTool != null)
                                {
                                    if (priTool.IsVisible)
                                    {
                                        // Priority tools go to the front, so among several visible
                                        // priority tools the one processed last ends up first in
                                        // the list.
                                        MapMarkupDrawTools.Insert(0, mmdt);
                                    }
                                    //else do nothing, user has requested that this MM not be displayed
                                }
                                else
                                {
                                    MapMarkupDrawTools.Add(mmdt);
                                }
                            }
                        }
                        else
                        {
                            //this is a sub-markuptool ...
                            MapMarkupDrawTool  parentMarkupTool = 
                                MapMarkupDrawTools.FirstOrDefault((m) => m.ToolLabel == labelComponents[0]);

                            if (parentMarkupTool == null)
                            {
                                //Because we have not already seen the parent, create it
                                //with the stucture /< sub-markuptool >/subtools
                                MapMarkupDrawTool mmdtParent = new MapMarkupDrawTool();
                                mmdtParent.ItemImage = imgSrc;
                                mmdtParent.ToolLabel = labelComponents[0];
                                mmdtParent.IsText = isText;
                                mmdtParent.SymbolValue = uv.Values[0].ToString();
                                mmdtParent.DrawToolSymbol = uv.Symbol;
                                mmdtParent.FeatTab = featTab;                                

                                //build subtool declaration
                                MapMarkupDrawTool mmdtSub = new MapMarkupDrawTool();
                                mmdtSub.ItemImage = imgSrc;
                                mmdtSub.ToolLabel = labelComponents[1];
                                mmdtSub.IsText = isText;
                                mmdtSub.SymbolValue = uv.Values[0].ToString();
                                mmdtSub.DrawToolSymbol = uv.Symbol;
                                mmdtSub.FeatTab = featTab;
                                //assign subtool to parent's collection

                                if (mmdtParent.SubTools.Contains(mmdtSub))
                                {
                                    continue;
                                }

                                mmdtParent.SubTools.Add(mmdtSub);
                                
                                //once again, check to see if the main tool list contains
                                //a tooltype with the same symbol value before we add it
                                if (MapMarkupDrawTools.Contains(mmdtParent) ||
                                    MapMarkupDrawTools.FirstOrDefault((m) => m.SymbolValue == mmdtParent.SymbolValue) != null)
                                {
                                    continue;
                                }

                                //Check priority tools to bubble up tools of most importance in the list
                                PriorityMarkupTool priTool = ConfigManager.MapMarkupToolSettings.PriorityMarkupTools.FirstOrDefault((p) => p.SymbolName.ToUpper() == labelComponents[0].ToUpper());

                                if (priTool != null)
                                {
                                    if (priTool.IsVisible)
                                    {
                                        MapMarkupDrawTools.Insert(0, mmdtParent);
                                    }
                                    //else do nothing, user has requested that this MM not be displayed
                                }
                                else
                                {
                                    MapMarkupDrawTools.Add(mmdtParent);
                                }
                            }
                            else
                            {
                                MapMarkupDrawTool  mmdtSub = new MapMarkupDrawTool();
                                mmdtSub.ItemImage = imgSrc;
                                mmdtSub.ToolLabel = labelComponents[1];
                                mmdtSub.IsText = isText;
                                mmdtSub.SymbolValue = uv.Values[0].ToString();
                                mmdtSub.DrawToolSymbol = uv.Symbol;
                                mmdtSub.FeatTab = featTab;

                                // This checks for a duplicate sub-tool by equality, so it only
                                // skips one that compares equal to an existing one.
                                if (parentMarkupTool.SubTools.Contains(mmdtSub))
                                {
                                    continue;
                                }

                                parentMarkupTool.SubTools.Add(mmdtSub);
                            }
                        }
                        imgSrc = null;
                    }
                }
            }
            catch (Exception exp)
            {
                EFMessenger.ShowAndLogExceptions(exp, "Error occured loading the map markups.  Please try to sync the geodatabase.");
            }
        }

        /// <summary>
        /// Depending on the incoming object Guid provided, set a map markup to the selected instance.
        /// </summary>
        /// <param name="globalId">A MapMarkup globalId</param>
        /// <param name="toZoom">Whether or not to zoom to a map markup</param>
        private async Task SetSelectedMapMarkup(Guid globalId, bool toZoom = true)
        {
            try
            {
                var mapMarkup = MapMarkups.FirstOrDefault(m => m.GlobalId == globalId);

                // The zoom flag is cleared before any selection is made.
                m_ZoomToMapMarkup = false;

                if (mapMarkup != null)
                {
                    //Remember our previous selected markup
                    PreviousSelectedMapMarkup = SelectedMapMarkup;
                    //Set our newly selected markup
                    SelectedMapMarkup = mapMarkup;

                    // A different markup always zooms. Reselecting the same markup zooms only when
                    // its geometry lies outside the visible area.
                    if (SelectedMapMarkup != PreviousSelectedMapMarkup)
                    {
                        await ZoomToSelectedMapMarkup();
                    }
                    else
                    {
                        //the same markup was selected again, so only zoom if it is
                        //not within the visible area.
                        if (GeometryEngine.Intersects(ApplicationManager.MainMapView.VisibleArea, SelectedMapMarkup.Feature.Geometry) == false)
                        {
                            await ZoomToSelectedMapMarkup();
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
        /// Zoom to the selected markup feature.
        /// </summary>
        private async Task ZoomToSelectedMapMarkup()
        {
            // Zooming uses the feature's own geometry, so a null geometry makes this throw. The
            // animation lasts half a second.
            await ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(SelectedMapMarkup.Feature.Geometry), TimeSpan.FromSeconds(.5));
        }

        /// <summary>
        /// Each table is looked up only while its field is still null, so repeated calls keep
        /// tables that were already found. A missing table throws, which stops the lookups that
        /// follow; the error is then shown and logged.
        /// </summary>
        void LoadMapMarkupGeodatabaseAndTables()
        {
            try
            {
                // With no offline geodatabase, the missing state is only logged and every table
                // field stays as it was.
                if (OfflineGeodatabase == null)
                { // not cool
                    EFUtils.Log("Database is null");
                    return;
                }

                //These are attempted to populate the local variables, in the event they were null
                if (OfflineGeodatabase != null)
                {
                    if (m_MapMarkupFeatureTable == null)
                        m_MapMarkupFeatureTable =
                            m_LocalGeodatabaseStallion.GetGeodatabaseFeatureTable(
                                OfflineGeodatabase,
                                ConfigManager.MapMarkupToolSettings.MapMarkupLayerName
                                );

                    if (m_MapMarkupFeatureTable == null)
                        throw new Exception("Unable to find map markup table in geodatabase ...");

                    if (m_MapMarkupAreaFeatureTable == null)
                        m_MapMarkupAreaFeatureTable =
                            m_LocalGeodatabaseStallion.GetGeodatabaseFeatureTable(
                                OfflineGeodatabase,
                                ConfigManager.MapMarkupToolSettings.MapMarkupAreaLayerName
                                );

                    if (m_MapMarkupAreaFeatureTable == null)
                        throw new Exception("Unable to find map markup area feature table in geodatabase ...");

                    if (m_MapMarkupLineFeatureTable == null)
                        m_MapMarkupLineFeatureTable =
                            m_LocalGeodatabaseStallion.GetGeodatabaseFeatureTable(
                                OfflineGeodatabase,
                                ConfigManager.MapMarkupToolSettings.MapMarkupLineLayerName
                                );

                    if (m_MapMarkupLineFeatureTable == null)
                        throw new Exception("Unable to find map markup line feature table in geodatabase ...");

                    if (m_MapMarkupPointFeatureTable == null)
                        m_MapMarkupPointFeatureTable =
                            m_LocalGeodatabaseStallion.GetGeodatabaseFeatureTable(
                                OfflineGeodatabase,
                                ConfigManager.MapMarkupToolSettings.MapMarkupPointLayerName
                                );

                    if (m_MapMarkupPointFeatureTable == null)
                        throw new Exception("Unable to find map markup point feature table in geodatabase ...");

                    if (m_MapMarkupTextFeatureTable == null)
                        m_MapMarkupTextFeatureTable =
                            m_LocalGeodatabaseStallion.GetGeodatabaseFeatureTable(
                                OfflineGeodatabase,
                                ConfigManager.MapMarkupToolSettings.MapMarkupTextLayerName
                                );

                    if (m_MapMarkupTextFeatureTable == null)
                        throw new Exception("Unable to find map markup text feature table in geodatabase ...");

                    if (m_MapMarkupSharingFeatureTable == null)
                        m_MapMarkupSharingFeatureTable =
                            m_LocalGeodatabaseStallion.GetGeodatabaseFeatureTable(
                                OfflineGeodatabase,
                                ConfigManager.MapMarkupToolSettings.MapMarkupSharingLayerName
                                );

                    if (m_MapMarkupSharingFeatureTable == null)
                        throw new Exception("Unable to find map markup sharing feature table in geodatabase ...");
                }
            }
            catch (Exception exp)
            {
                EFMessenger.ShowAndLogExceptions(exp);
            }
        }
        #endregion
    }
}
