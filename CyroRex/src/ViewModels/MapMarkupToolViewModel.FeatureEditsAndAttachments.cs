/*
 * Edits, deletes and creates map markup features in the point, line, area and text tables, and
 * manages the attachments and group sharing of the parent markup record. New features get the
 * selected markup's global ID, the draw tool's symbol value, the user name, a server-time creation
 * date and the comments. They are then added through m_LocalGeodatabaseStallion and can be
 * selected in the matching layer. Editing and deleting both use the map view's SketchEditor, and a
 * cancelled sketch surfaces as a TaskCanceledException that is silently swallowed. Most edits end
 * with ResetMapMarkupExtent, and the attachment and sharing commands first call
 * SetSelectedMapMarkup with the Guid passed as the command parameter.
 */
namespace CyroRex.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using CyroRex.Components;
    using CyroRex.Events;
    using CyroRex.Extensions;
    using CyroRex.Models.MapMarkup;
    using CyroRex.Utils;
    using CyroRex.Views;
    using Esri.ArcGISRuntime.Data;
    using Esri.ArcGISRuntime.Geometry;
    using Esri.ArcGISRuntime.Mapping;
    using Esri.ArcGISRuntime.Symbology;
    using Esri.ArcGISRuntime.UI;
    using Newtonsoft.Json;
    using Plugin.Permissions.Abstractions;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;

    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Lets the user move, rotate, resize or, when CanEditVertices is set, reshape an existing
        /// feature, then writes the sketched geometry back to its table. A null feature does
        /// nothing beyond building the configuration.
        /// </summary>
        private async Task EditMapMarkupFeatureAsync(Feature feat)
        {
            try
            {
                // Uniform resize keeps the shape's proportions while a handle is dragged, and the
                // sketch can be dragged without selecting it first.
                var config = new SketchEditConfiguration();
                config.AllowMove = true;
                config.AllowRotate = true;
                config.AllowVertexEditing = CanEditVertices;
                config.ResizeMode = SketchResizeMode.Uniform;
                config.RequireSelectionBeforeDrag = false;

                bool magnifierEnabled = ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled;
                ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled = false;
                ApplicationManager.MainMapView.InteractionOptions.IsMagnifierEnabled = magnifierEnabled;

                var sketchMode = SketchCreationMode.Point;
                Geometry origGeom = null;
                if(feat != null)
                {
                    // Point features use m_DefaultVertexSymbol as the selected vertex symbol while
                    // being moved.
                    if(feat.Geometry.GeometryType == GeometryType.Point)
                    {
                        ApplicationManager.MainMapView.SketchEditor.Style.SelectedVertexSymbol = m_DefaultVertexSymbol;
                    }
                    // With a unique value renderer, the feature's own symbol is used for both the
                    // sketch fill and line style, so the edit looks like the stored feature.
                    if(feat.FeatureTable.FeatureLayer.Renderer is UniqueValueRenderer)
                    {
                        var s = (feat.FeatureTable.FeatureLayer.Renderer as UniqueValueRenderer).GetSymbol(feat);
                        ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = s;
                        ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = s;
                    }

                    origGeom = feat.Geometry;
                    // The geometry type name is parsed as a creation mode, so
                    // GeometryType.Polyline becomes SketchCreationMode.Polyline. A type with no
                    // same-named mode makes Enum.Parse throw, and the general catch below shows
                    // and logs the error.
                    sketchMode = (SketchCreationMode)Enum.Parse(typeof(SketchCreationMode), feat.Geometry.GeometryType.ToString());
                    // Waits until the sketch is completed. Cancelling it throws
                    // TaskCanceledException, which leaves the feature unchanged.
                    var geom = await ApplicationManager.MainMapView.SketchEditor.StartAsync(origGeom, sketchMode, config);

                    // Only points and polylines are snapped when SnappingEnabled is set; polygons
                    // keep the geometry as sketched.
                    switch(sketchMode)
                    {
                        case SketchCreationMode.Point:
                            if(SnappingEnabled)
                            {
                                geom = await SnapPoint(geom);
                            }
                            break;
                        case SketchCreationMode.Polyline:
                            if(SnappingEnabled)
                            {
                                geom = await SnapPolyline(geom);
                            }
                            break;
                    }

                    feat.Geometry = geom;
                    await feat.FeatureTable.UpdateFeatureAsync(feat);
                    // The sketch is cancelled only after the update has been saved, which clears
                    // the editor for the next tool.
                    CancelActiveSketch();

                    // Dimension lines store their length as label text, so the markup line layers
                    // have labels switched off and on again to redraw them at the moved geometry.
                    if(IsDimensionLineFeature(feat))
                    {
                        var layList = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                        var lineLyrName = ConfigManager.MapMarkupToolSettings.MapMarkupLineLayerName;
                        foreach(var lyr in layList)
                        {
                            // Layers are matched when their Id contains the configured name, so
                            // every layer whose Id includes that name is refreshed.
                            if(lyr.Id.Contains(lineLyrName))
                            {
                                var lyrFl = (FeatureLayer)lyr;
                                lyrFl.LabelsEnabled = false;
                                lyrFl.LabelsEnabled = true;
                            }
                        }
                    }

                    await ResetMapMarkupExtent();
                }
            }
            catch(TaskCanceledException) { }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
        }

        /// <summary>
        /// Runs the rectangle delete tool: it resets editing and selection, announces the tool
        /// change, then waits for the user to drag a rectangle. After each rectangle, and after an
        /// error, the method calls itself again so the tool stays active. The loop ends when the
        /// sketch is cancelled and StartAsync throws TaskCanceledException.
        /// </summary>
        private async void DeleteMapMarkupFeature(object parameter)
        {
            try
            {
                // These calls run before the new sketch starts, so a sketch or selection left by
                // another tool does not carry into the delete rectangle.
                CompleteEditing();
                ClearSelected();
                ActivateSelect();
                CancelActiveSketch();
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.DeleteMapMarkupFeature);

                // Restores the default sketch symbols, since editing a feature can leave that
                // feature's renderer symbol in the style.
                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = m_DefaultFillSymbol;
                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = m_DefaultLineSymbol;

                // Passing false for drawAndEdit completes the sketch as soon as the rectangle is
                // drawn, with no separate edit step.
                Geometry sketch = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.Rectangle, false);
                if(sketch != null)
                {
                    // The rectangle is passed as a polygon, so the yes/no confirmation path is
                    // taken rather than the multi-select prompt.
                    await DeleteSelectedMapMarkupFeatures(sketch, GeometryType.Polygon);
                }

                DeleteMapMarkupFeature(null);
            }
            catch(TaskCanceledException) { }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
                DeleteMapMarkupFeature(null);
            }
        }

        /// <summary>
        /// Finds features under geom and deletes them after the user confirms. When a point finds
        /// more than one feature, a multi-select prompt is shown instead of deleting here. Flash
        /// graphics are always cleared in finally.
        /// </summary>
        private async Task DeleteSelectedMapMarkupFeatures(Geometry geom, GeometryType geomType)
        {
            try
            {
                var selFeats = await GetFeaturesAtLocation(geom, false);
                // A null result counts as zero features, which skips straight to
                // ResetMapMarkupExtent.
                int featCount = selFeats?.Count ?? 0;
                Feature selectedFeature = null;
                if(featCount > 1 && geomType == GeometryType.Point)
                {
                    // MultiSelectPrompt is started on a thread-pool thread through Task.Run and
                    // awaited there.
                    await Task.Run(() => MultiSelectPrompt(selFeats, "Delete Map Markup Feature:"));
                }
                else
                {
                    if(featCount > 0)
                    {
                        if(await EFMessenger.yesNoMsg("Are you sure you would like to delete the selected map markup features?", "Delete Map Markup Features"))
                        {
                            if(selectedFeature != null)
                            {
                                await selectedFeature.FeatureTable.DeleteFeatureAsync(selectedFeature);
                            }
                            else if(featCount > 0)
                            {
                                // Deletion uses each markup layer's current selection rather than
                                // selFeats, so whatever is selected in any layer matched by the
                                // prefix is deleted.
                                var layList = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                                foreach(var lyr in layList)
                                {
                                    // Every layer matched by the markup prefix is cast to
                                    // FeatureLayer, and a layer of another type throws into the
                                    // catch below.
                                    var flyr = (FeatureLayer)lyr;
                                    var featList = await flyr.GetSelectedFeaturesAsync();
                                    if(featList.Count() > 0)
                                    {
                                        await flyr.FeatureTable.DeleteFeaturesAsync(featList);
                                    }
                                }
                            }

                            HideMultiSelectUI(null);
                        }
                        // The selection is cleared whether the user confirmed or declined.
                        ClearSelected();
                    }
                }

                await ResetMapMarkupExtent();
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
            finally
            {
                EFUtils.ClearFlashGraphics();
            }
        }

        /// <summary>
        /// Creates one point feature in the point table from geom and the current tool settings,
        /// and can select it in the point layer. Errors go to HandleExceptionNicely instead of
        /// reaching the caller.
        /// </summary>
        private async Task AddMapMarkupPointToFeatureClass(Geometry geom, bool selectFeature = false)
        {
            try
            {
                var ptFeature = m_MapMarkupPointFeatureTable.CreateFeature();

                ptFeature.Geometry = geom;
                // The angle is converted to a double through its string form for the rotation
                // field.
                ptFeature.SetAttributeValue(m_RotationFieldName, Convert.ToDouble(PointAngle.ToString()));
                ptFeature.SetAttributeValue(m_SymbolFieldName, SelectedMapMarkupDrawTool.SymbolValue);
                ptFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, SelectedMapMarkup.GlobalId);
                ptFeature.SetAttributeValue(m_CreatedByFieldName, ApplicationManager.SessionManager.UserName);
                ptFeature.SetAttributeValue(m_CreationDateFieldName, DateTime.Now.ToServerDateTime());
                ptFeature.SetAttributeValue(m_CommentsFieldName, Comments);

                // Non-zero leak points get a label: the next letter from GetAToZValue when
                // AToZChecked is set, otherwise LeakPercentage followed by the PctGasLEL text.
                if(CurrentMapMarkupShape == MapMarkupShapeType.NonZeroLeakPoint)
                {
                    if(AToZChecked)
                    {
                        string aToZ = await GetAToZValue();
                        // An empty letter means no letters are left. The warning is shown and the
                        // method returns before AddFeature, so no point is saved.
                        if(string.IsNullOrEmpty(aToZ))
                        {
                            EFMessenger.warningMsg("Z was the last available Non-Zero Leak Point label.  No more labels can be added for this map markup ...");
                            return;
                        }
                        ptFeature.SetAttributeValue(m_LabelTextFieldName, aToZ);
                    }
                    else
                    {
                        // For example, a LeakPercentage of 25 gives "25" followed by the PctGasLEL
                        // text.
                        ptFeature.SetAttributeValue(m_LabelTextFieldName, LeakPercentage.ToString() + PctGasLEL);
                    }
                }

                await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupPointFeatureTable, ptFeature);
                // The new feature is selected in every layer whose Id contains the configured
                // point layer name.
                if(selectFeature)
                {
                    var layList = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                    var pointLyrName = ConfigManager.MapMarkupToolSettings.MapMarkupPointLayerName;
                    foreach(var lyr in layList)
                    {
                        if(lyr.Id.Contains(pointLyrName))
                        {
                            ((FeatureLayer)lyr).SelectFeature(ptFeature);
                        }
                    }
                }

                await ResetMapMarkupExtent();
            }
            catch(Exception ex)
            {
                HandleExceptionNicely(ex);
            }
        }

        /// <summary>
        /// Creates a line feature in the line table with the shared attributes, and can select it
        /// in every layer whose Id contains the line layer name.
        /// </summary>
        private async Task AddMapMarkupLineToFeatureClass(Geometry geom, bool selectFeature = false)
        {
            try
            {
                var lineFeature = m_MapMarkupLineFeatureTable.CreateFeature();

                lineFeature.Geometry = geom;
                lineFeature.SetAttributeValue(m_SymbolFieldName, SelectedMapMarkupDrawTool.SymbolValue);
                lineFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, SelectedMapMarkup.GlobalId);
                lineFeature.SetAttributeValue(m_CreatedByFieldName, ApplicationManager.SessionManager.UserName);
                lineFeature.SetAttributeValue(m_CreationDateFieldName, DateTime.Now.ToServerDateTime());
                lineFeature.SetAttributeValue(m_CommentsFieldName, Comments);

                if(CurrentMapMarkupShape == MapMarkupShapeType.DimensionLine)
                {
                    // Dimension lines store DimensionLength as label text, and a null or empty
                    // length is stored as "0".
                    lineFeature.SetAttributeValue(m_LabelTextFieldName, string.IsNullOrEmpty(DimensionLength) ? "0" : DimensionLength);
                }

                await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupLineFeatureTable, lineFeature);
                if(selectFeature)
                {
                    var layList = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                    var lineLyrName = ConfigManager.MapMarkupToolSettings.MapMarkupLineLayerName;
                    foreach(var lyr in layList)
                    {
                        if(lyr.Id.Contains(lineLyrName))
                        {
                            ((FeatureLayer)lyr).SelectFeature(lineFeature);
                        }
                    }
                }
                await ResetMapMarkupExtent();
            }
            catch(Exception ex)
            {
                HandleExceptionNicely(ex);
            }
        }

        /// <summary>
        /// Creates an area feature in the area table with the shared attributes, and can select it
        /// in every layer whose Id contains the area layer name.
        /// </summary>
        private async Task AddMapMarkupPolygonToFeatureClass(Geometry geom, bool selectFeature = false)
        {
            try
            {
                var polyFeature = m_MapMarkupAreaFeatureTable.CreateFeature();

                polyFeature.Geometry = geom;
                polyFeature.SetAttributeValue(m_SymbolFieldName, SelectedMapMarkupDrawTool.SymbolValue);
                polyFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, SelectedMapMarkup.GlobalId);
                polyFeature.SetAttributeValue(m_CreatedByFieldName, ApplicationManager.SessionManager.UserName);
                polyFeature.SetAttributeValue(m_CreationDateFieldName, DateTime.Now.ToServerDateTime());
                polyFeature.SetAttributeValue(m_CommentsFieldName, Comments);

                // Zero leak patterns get the fixed label text "0%".
                if(CurrentMapMarkupShape == MapMarkupShapeType.ZeroLeakPattern)
                {
                    polyFeature.SetAttributeValue(m_LabelTextFieldName, "0%");
                }

                await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupAreaFeatureTable, polyFeature);
                if(selectFeature)
                {
                    var layList = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                    var areaLyrName = ConfigManager.MapMarkupToolSettings.MapMarkupAreaLayerName;
                    foreach(var lyr in layList)
                    {
                        if(lyr.Id.Contains(areaLyrName))
                        {
                            ((FeatureLayer)lyr).SelectFeature(polyFeature);
                        }
                    }
                }
                await ResetMapMarkupExtent();
            }
            catch(Exception ex)
            {
                HandleExceptionNicely(ex);
            }
        }

        /// <summary>
        /// Creates a text feature whose label text comes from Text and whose rotation comes from
        /// TextAngle.
        /// </summary>
        private async Task AddMapMarkupTextToFeatureClass(Geometry geom, bool selectFeature = false)
        {
            try
            {
                var ptFeature = m_MapMarkupTextFeatureTable.CreateFeature();

                ptFeature.Geometry = geom;
                ptFeature.SetAttributeValue(m_RotationFieldName, Convert.ToDouble(TextAngle.ToString()));
                ptFeature.SetAttributeValue(m_SymbolFieldName, SelectedMapMarkupDrawTool.SymbolValue);
                ptFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, SelectedMapMarkup.GlobalId);
                ptFeature.SetAttributeValue(m_CreatedByFieldName, ApplicationManager.SessionManager.UserName);
                ptFeature.SetAttributeValue(m_CreationDateFieldName, DateTime.Now.ToServerDateTime());
                ptFeature.SetAttributeValue(m_LabelTextFieldName, Text);
                ptFeature.SetAttributeValue(m_CommentsFieldName, Comments);

                await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupTextFeatureTable, ptFeature);
                if(selectFeature)
                {
                    var layList = EFUtils.GetMapLayersByName(ConfigManager.MapMarkupToolSettings.MapMarkupLayerPrefix);
                    var textLyrName = ConfigManager.MapMarkupToolSettings.MapMarkupTextLayerName;
                    foreach(var lyr in layList)
                    {
                        if(lyr.Id.Contains(textLyrName))
                        {
                            ((FeatureLayer)lyr).SelectFeature(ptFeature);
                        }
                    }
                }
                await ResetMapMarkupExtent();
            }
            catch(Exception ex)
            {
                HandleExceptionNicely(ex);
            }
        }

        /// <summary>
        /// Both command-state handlers re-read the sketch editor's state, so the view model's
        /// buttons follow the sketch history.
        /// </summary>
        private void UndoCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            SetUndoRedo();
        }

        private void RedoCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            SetUndoRedo();
        }

        /// <summary>
        /// Copies the sketch editor's undo and redo availability onto this view model's UndoCommand
        /// and RedoCommand, enabling or disabling the buttons.
        /// </summary>
        private void SetUndoRedo()
        {
            UndoCommand.IsEnabled = ApplicationManager.MainMapView.SketchEditor.UndoCommand.CanExecute(null);
            RedoCommand.IsEnabled = ApplicationManager.MainMapView.SketchEditor.RedoCommand.CanExecute(null);
        }
        /// <summary>
        /// Detaches the tap handler before adding it again, so repeated calls leave one
        /// subscription and each tap is handled once.
        /// </summary>
        private void ActivateSelect()
        {
            DeactivateSelect();
            ApplicationManager.MainMapView.GeoViewTapped += MainMapView_GeoViewTapped;
        }

        /// <summary>
        /// Undo and Redo check CanExecute first, so a press with no history does nothing instead of
        /// reaching Execute.
        /// </summary>
        private void Undo(object parameter)
        {
            try
            {
                if(ApplicationManager.MainMapView.SketchEditor.UndoCommand.CanExecute(null))
                {
                    ApplicationManager.MainMapView.SketchEditor.UndoCommand.Execute(null);
                }
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
        }

        private void Redo(object parameter)
        {
            try
            {
                if(ApplicationManager.MainMapView.SketchEditor.RedoCommand.CanExecute(null))
                {
                    ApplicationManager.MainMapView.SketchEditor.RedoCommand.Execute(null);
                }
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
        }

        /// <summary>
        /// Selects the markup from the Guid parameter, then shows the attachments page modally,
        /// with editing allowed according to configuration. When PageClosedTask returns true, the
        /// attachment count is re-read. The using block disposes the page afterwards.
        /// </summary>
        private async void ManageMapMarkupAttachments(object parameter)
        {
            try
            {
                await SetSelectedMapMarkup((Guid)parameter, true);
                using(var attachViewer = new CyroRex.Views.Attachments(m_MapMarkupFeatureTable, SelectedMapMarkup.Feature, null, null, true, 0, ConfigManager.MapMarkupToolSettings.CanEditAttachments))
                {
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(attachViewer, true);
                    if(await attachViewer.PageClosedTask)
                    {
                        SelectedMapMarkup.AttachmentCount = await GetAttachmentCount(SelectedMapMarkup.Feature);
                    }

                }
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
        }

        /// <summary>
        /// Saves an export of the current map view as a JPEG attachment of the selected markup,
        /// replacing an earlier export with the same name.
        /// </summary>
        private async void CreateMapMarkupJPG(object parameter)
        {
            try
            {
                IsBusy = true;
                BusyContent = "Generating Map Markup JPG ...";

                await SetSelectedMapMarkup((Guid)parameter, true);
                // Waits one second after selecting the markup before the map view is exported.
                await Task.Delay(1000);

                //Export an image of the map markups from the extent and add as attachment
                var exportTask = await ApplicationManager.MainMapView.ExportImageAsync();
                Stream imageStream = await exportTask.GetEncodedBufferAsync();
                // The name is built from the title, so a title of "Main St" gives "MapMarkup_Main
                // St_MAPEXPORT.jpg" and a later export for the same title matches it.
                string fileName = "MapMarkup_" + SelectedMapMarkup.Title + "_MAPEXPORT.jpg";

                var attached = await m_LocalGeodatabaseStallion.GetAttachments(SelectedMapMarkup.Feature);
                // Each attachment with exactly this name is deleted before the new one is added,
                // leaving one export per title.
                foreach(var attach in attached)
                {
                    if(attach.Name == fileName)
                    {
                        //Delete old image
                        await m_LocalGeodatabaseStallion.DeleteAttachments(SelectedMapMarkup.Feature, new List<Esri.ArcGISRuntime.Data.Attachment>() { attach });
                    }
                }

                // The encoded image stream is read into a byte array for AddAttachment and closed
                // afterwards, and the markup feature is then updated in its table.
                await m_LocalGeodatabaseStallion.AddAttachment(SelectedMapMarkup.Feature, fileName, "image/jpeg", EFUtils.ReadByteArrayFromStream(imageStream));
                imageStream.Close();
                await m_MapMarkupFeatureTable.UpdateFeatureAsync(SelectedMapMarkup.Feature);

                // The count is re-read from the geodatabase rather than incremented, because an
                // old export may or may not have been removed.
                SelectedMapMarkup.AttachmentCount = await GetAttachmentCount(SelectedMapMarkup.Feature);

                EFMessenger.toastMsg(SelectedMapMarkup.Title + " JPG image attachment created ...");
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns the number of attachments on feat. A null feature returns 0, and so does a
        /// failed read after the error is shown.
        /// </summary>
        private async Task<int> GetAttachmentCount(Feature feat)
        {
            try
            {
                if(feat != null)
                {
                    var attachList = await m_LocalGeodatabaseStallion.GetAttachments(feat);
                    return attachList.Count();
                }
                return 0;
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
                return 0;
            }
        }

        /// <summary>
        /// Writes each attachment of the markup to the configured app data directory and opens it
        /// with the platform IOpenFile service. Storage permission is requested first, and if it is
        /// denied a warning is shown and nothing is written.
        /// </summary>
        private async void ShowAttachment(MapMarkup mapMarkup)
        {
            try
            {
                if(!(await EFUtils.RequestPermission(Permission.Storage)))
                {
                    await EFMessenger.warningMsg("Unable to view map markup.  Access to local device storage denied!!!");
                    return;
                }

                IsBusy = true;
                BusyContent = "Loading map markup attachment ...";

                var attachments = await m_LocalGeodatabaseStallion.GetAttachments(mapMarkup.Feature);
                var appDir = EFUtils.GetAppDirectory(ConfigManager.AttachmentSettings.DataDirectory);
                foreach(var attachment in attachments)
                {
                    var stream = await attachment.GetDataAsync();

                    var imageFilePath = string.Empty;
                    // The attachment data is cast to MemoryStream so WriteTo can copy it in one
                    // call, and FileMode.Create overwrites an existing file with the same name.
                    using(var memoryStream = (MemoryStream)stream)
                    {
                        // An error while writing one file is ignored, so the loop still tries to
                        // open that path and then moves to the next attachment.
                        try
                        {
                            imageFilePath = imageFilePath = System.IO.Path.Combine(appDir, attachment.Name);
                            var fileStream = new FileStream(imageFilePath, System.IO.FileMode.Create, FileAccess.ReadWrite);
                            memoryStream.WriteTo(fileStream);
                            fileStream.Close();
                        }
                        catch
                        {
                        }
                    }

                    // The open-file service is looked up for each attachment, and if none is
                    // registered the files are written but not opened.
                    var openFile = Xamarin.Forms.DependencyService.Get<CyroRex.Interfaces.IOpenFile>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance);
                    if(openFile != null)
                    {
                        // The path is turned into a Uri, and its LocalPath is what gets passed to
                        // the service.
                        var uri = new Uri(imageFilePath);
                        openFile.OpenAFile(uri.LocalPath);
                    }
                }
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Toggles sharing of the selected markup with ApplicationManager.SelectedPortalGroupName
        /// after a yes/no confirmation. Nothing happens when no group is selected.
        /// </summary>
        private async void ShareWithAllMapMarkup(object parameter)
        {
            try
            {
                if(ApplicationManager.SelectedPortalGroupName != null)
                {
                    bool shareToAll = true;
                    bool doShare = false;
                    await SetSelectedMapMarkup((Guid)parameter, true);

                    // The where clause puts the upper-cased Guid in braces, so a Guid starting
                    // ab12 is matched as '{AB12...}'.
                    string globalId = "MAPMARKUP_GLOBALID = '{" + SelectedMapMarkup.GlobalId.ToString().ToUpper() + "}'";
                    var mapMarkupFeatQueryResult = await m_LocalGeodatabaseStallion.QueryFeatureTable(m_MapMarkupSharingFeatureTable, globalId);

                    //Check to see if the map markup is already shared with the group
                    foreach(var item in mapMarkupFeatQueryResult)
                    {
                        // If any sharing row names the group, the markup counts as already shared
                        // and the action becomes stop sharing.
                        var userName = item.GetAttributeValue(m_SharedMapMarkupUserFieldName).ToString();
                        if(userName != null && userName == ApplicationManager.SelectedPortalGroupName)
                        {
                            shareToAll = false;
                        }
                    }

                    if(shareToAll)
                    {
                        doShare = await EFMessenger.yesNoMsg("Are you sure you wish to share with all?", "Share to All Confirmation");
                    }
                    else
                    {
                        doShare = await EFMessenger.yesNoMsg("Are you sure you wish to stop sharing with all?", "Share to All Confirmation");
                    }

                    // On confirmation, every sharing row found for this markup is deleted, not
                    // only the group's, and only the group row is added back when sharing.
                    if(doShare)
                    {
                        //Remove all existing share values from EFMapMarkup_Sharing table
                        await m_LocalGeodatabaseStallion.DeleteFeature(m_MapMarkupSharingFeatureTable, mapMarkupFeatQueryResult.ToArray());

                        //Add to EFMapMarkup_Sharing table if shared with group
                        SelectedMapMarkup.SharedWithOthers = false;
                        string sharedWith = string.Empty;
                        sharedWith = SelectedMapMarkup.SharedWith;
                        // SharedWith holds names each followed by "|": sharing with a group
                        // "Field" turns "" into "Field|", and stopping removes "Field|" from the
                        // string.
                        if(shareToAll)
                        {
                            sharedWith += ApplicationManager.SelectedPortalGroupName + "|";

                            var sharingFeature = m_MapMarkupSharingFeatureTable.CreateFeature();
                            sharingFeature.SetAttributeValue(m_MapMarkupGlobalIdFieldName, SelectedMapMarkup.GlobalId);
                            sharingFeature.SetAttributeValue(m_SharedMapMarkupUserFieldName, ApplicationManager.SelectedPortalGroupName);

                            await m_LocalGeodatabaseStallion.AddFeature(m_MapMarkupSharingFeatureTable, sharingFeature);
                        }
                        else
                        {
                            sharedWith = sharedWith.Replace(ApplicationManager.SelectedPortalGroupName + "|", string.Empty);
                        }

                        //Update EFMapMarkup attribute to store who we are sharing with
                        SelectedMapMarkup.Feature.SetAttributeValue(m_SharedWithFieldName, sharedWith);
                        // The updated SharedWith text is saved to the markup table before
                        // UpdateForSharingChange and DisplayMapMarkups refresh the state and the
                        // list.
                        await m_LocalGeodatabaseStallion.UpdateFeature(m_MapMarkupFeatureTable, SelectedMapMarkup.Feature);
                        await UpdateForSharingChange(SelectedMapMarkup);

                        SelectedMapMarkup.SharedWithOthers = true;
                        if(SelectedMapMarkup.SharedWithOthers)
                        {
                            EFMessenger.toastMsg(SelectedMapMarkup.Title + " map markup has been shared ...");
                        }

                        await DisplayMapMarkups();
                    }
                }
            }
            catch(Exception ex)
            {
                ex.ShowAndLogExceptions();
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
