/*
 * Adds a work feature for the selected object to the selected work order and opens the workflow
 * form for it. The method finds the work order task type that matches the selected object,
 * optionally runs spatial scans, and may let the user sketch a line or polygon or enter an
 * equipment id. It then locates the point, line and polygon work layers by built names and creates
 * the feature in the table that matches the task type's geometry. After rejecting duplicates, it
 * saves the feature, queues an outbound record and builds the WorkFeature list item. It then saves
 * a WorkOrderAsset link row and shows WorkFlowForm modally, processing its results when the page
 * reports it closed. On every exit the tool goes back to Pan and the busy flag is cleared.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using CyroRex.Views;
using CyroRex.Views.WorkManagement.WorkFlow;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{

    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        #region AddWorkFeature method

        /// <summary>
        /// Add work feature method
        /// </summary>
        public async Task AddWorkFeature()
        {
            nlogLogger.Trace("Entering AddWorkFeature");

            WorkFlowForm wff = null;

            try
            {

                // The busy flag is set before the first await. The outer finally clears it on
                // every exit, including the early returns below.
                this.BusyContent = "Adding Work Feature...";
                IsBusy = true;
                this.SaveCurrentStateOfLeftPanel();

                WorkOrderType wot = GetWorkOrderTypeForWorkOrder(this.SelectedWorkOrder);
                List<WorkOrderTaskType> wotts = GetWorkOrderTaskTypesForWorkOrderType(wot);
                // The task type is matched to the selected object's header without regard to case.
                // FirstOrDefault can give null, and the next line would then throw
                // NullReferenceException, which the general catch reports.
                WorkOrderTaskType wott = wotts.FirstOrDefault(w => w.WOTaskType.ToUpper() == this.SelectedMultiSelectObject.ObjectHeader.ToUpper());
                List<SpatialScan> spatialScans = new List<SpatialScan>();

                if (wott.JsonConfigSettings != null && wott.JsonConfigSettings.SpatialScans != null)
                {
                    // The scan results are kept and used again when the asset link row is written,
                    // if the task type captures them.
                    spatialScans = await this.GetFeaturesInSpacialScanVisinity(SelectedMultiSelectObject.ObjectGraphic.Geometry, wott);
                    if (wott.JsonConfigSettings.SpatialScans.NotifyUser && spatialScans.Count > 0)
                    {
                        string msg = string.Empty;
                        foreach (var ss in spatialScans)
                        {
                            // Each scan adds its message on its own line, so three hits show three
                            // lines in one dialog.
                            msg += ss.NotifyMessage + "\n";
                        }
                        await EFMessenger.infoMsg(msg);
                    }
                }

                // A line is sketched only when none of the task type's feature class refs maps to
                // a polyline layer in the map. Otherwise the selected object's existing graphic is
                // used.
                if (wott.NewFeatureGeometryType.ToUpper() == "LINE")
                {
                    //digitize a line only when no line layer of the task type is in the map
                    List<WorkOrderFeatureClassRef> lineFcrs = this.GetWorkOrderFeatureClassRefsForWorkOrderTaskType(wott);
                    bool lineLayerFound = false;
                    if (lineFcrs.Count > 0)
                    {
                        foreach (WorkOrderFeatureClassRef lineFcr in lineFcrs)
                        {
                            foreach (Layer layer in EFUtils.GetMapLayersByFeatureClassName(lineFcr.FeatureClassName))
                            {
                                // The direct cast throws InvalidCastException for a layer that is
                                // not a FeatureLayer; the null test only catches null entries.
                                FeatureLayer lineLayer = (FeatureLayer)layer;
                                if (lineLayer != null && lineLayer.FeatureTable.GeometryType == GeometryType.Polyline)
                                {
                                    lineLayerFound = true;
                                    // The break leaves only the layer loop. The outer loop keeps
                                    // running, but the flag cannot go back to false.
                                    break;
                                }
                            }
                        }
                    }

                    if (!lineLayerFound)
                    {
                        EFMessenger.toastMsg("Digitize the " + wott.WOTaskType + " line on the map.  Double-tap when finished ...");
                        // Map-tap handling is switched off while the sketch editor owns the taps
                        // and switched back on once the sketch returns.
                        this.SubscribeToMapViewTappedEvent(false);
                        ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = this.m_SketchStyle.LineSymbol;
                        // The await suspends until the sketch finishes. A TaskCanceledException
                        // from it goes to the cancel handler, which cancels the sketch and ends
                        // the method quietly.
                        Geometry lineGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.Polyline, false);
                        // A null sketch casts to null, so it reaches the null check below without
                        // an exception.
                        Polyline sketchedLine = (Polyline)lineGeometry;
                        if (sketchedLine != null && sketchedLine.Parts.Any())
                        {
                            // The vertex count is summed over all parts. One part with a single
                            // point sums to 1 and is treated as no line; two points pass.
                            if (sketchedLine.Parts.Sum(p => p.Points.Count) < 2)
                            {
                                lineGeometry = null;
                            }
                        }
                        this.SubscribeToMapViewTappedEvent(true);

                        if (lineGeometry == null)
                        {
                            await EFMessenger.warningMsg("Double-tap detected, but valid line was not created.  A valid line requires at least one single tap before double tapping.");
                            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                            this.CancelActiveSketch();
                            return;
                        }

                        // The containment test runs only when configuration forbids work features
                        // outside the order. A line crossing the order boundary then aborts with a
                        // warning.
                        if (!this.CanAddWorkFeaturesOutsideOfWorkOrder() && !GeometryEngine.Within(lineGeometry, this.SelectedWorkOrder.Geometry))
                        {
                            await EFMessenger.warningMsg("Please digitize line(s) within the current Work Order.");
                            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                            this.CancelActiveSketch();
                            return;
                        }

                        // The sketched line replaces the selected object's graphic. Its geometry
                        // type is what the check further down compares against the selected
                        // feature.
                        this.SelectedMultiSelectObject.ObjectGraphic = new Graphic(lineGeometry);
                    }
                }
                else if(wott.NewFeatureGeometryType.ToUpper() == "POLYGON")
                {
                    //digitize a polygon only when no polygon layer of the task type is in the map
                    List<WorkOrderFeatureClassRef> polygonFcrs = this.GetWorkOrderFeatureClassRefsForWorkOrderTaskType(wott);
                    bool polygonLayerFound = false;
                    if (polygonFcrs.Count > 0)
                    {
                        foreach (WorkOrderFeatureClassRef polygonFcr in polygonFcrs)
                        {
                            foreach (Layer layer in EFUtils.GetMapLayersByFeatureClassName(polygonFcr.FeatureClassName))
                            {
                                FeatureLayer polygonLayer = (FeatureLayer)layer;
                                if (polygonLayer != null && polygonLayer.FeatureTable.GeometryType == GeometryType.Polygon)
                                {
                                    polygonLayerFound = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!polygonLayerFound)
                    {
                        EFMessenger.toastMsg("Digitize the " + wott.WOTaskType + " polygon on the map.  Double-tap when finished ...");
                        this.SubscribeToMapViewTappedEvent(false);
                        ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = this.m_SketchStyle.LineSymbol;
                        // For polygons only a null result is rejected; the vertex count is not
                        // checked.
                        Geometry polygonGeometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.Polygon, false);
                        this.SubscribeToMapViewTappedEvent(true);

                        if (polygonGeometry == null)
                        {
                            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                            this.CancelActiveSketch();
                            return;
                        }

                        this.SelectedMultiSelectObject.ObjectGraphic = new Graphic(polygonGeometry);
                    }
                }

                string eqId = string.Empty;

                // Cancelling or leaving the equipment id empty returns before any layer lookup or
                // feature creation, so nothing is written.
                if (wott.PromptForEquipmentId)
                {
                    GetInfoFromUser getInfoPageEquipmentId = new GetInfoFromUser(string.Empty, "Equipment ID:", "Enter New Equipment ID", "AddNotes_ToolHeader.png", true, LayoutOptions.Center, .25, .3, true);
                    await Application.Current.MainPage.Navigation.PushModalAsync(getInfoPageEquipmentId);
                    eqId = await getInfoPageEquipmentId.PageClosedTask;
                    if (string.IsNullOrEmpty(eqId))
                    {
                        return;
                    }
                    getInfoPageEquipmentId = null;
                }

                //feature names in map
                string GdbWFileName = Path.GetFileNameWithoutExtension(this.m_WorkOrdersGdbPathAndName);
                // Spaces are stripped from the prefix and GdbPrefix is removed from the file name.
                // For example, prefix "Work Feature ", file "EF_Area1" and GdbPrefix "EF_" give
                // "WorkFeatureArea1WorkOrderPoint".
                string featureName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty) 
                    + GdbWFileName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty) 
                    + "WorkOrderPoint";
                // All three work layers must be in the map whatever the task type's geometry; a
                // missing one ends the method with a toast.
                FeatureLayer wpFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers[featureName] as FeatureLayer;
                if (wpFeatureLayer == null)
                {
                    EFMessenger.toastMsg("Could not find work point layer in map ...");
                    return;
                }
                featureName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)
                    + GdbWFileName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)
                + "WorkOrderLine"; 
                FeatureLayer wlFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers[featureName] as FeatureLayer;
                if (wlFeatureLayer == null)
                {
                    EFMessenger.toastMsg("Could not find work line layer in map ...");
                    return;
                }
                featureName = ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)
                    + GdbWFileName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)
                + "WorkOrderPolygon"; 
                FeatureLayer wpgFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers[featureName] as FeatureLayer;
                if (wpgFeatureLayer == null)
                {
                    EFMessenger.toastMsg("Could not find work polygon layer in map ...");
                    return;
                }

                //if the wosWrkFtrsLoaded is false, then needs to load work features for the work order ...
                if (SelectedWorkOrder.WorkFeaturesLoaded == false)
                {
                    // Work features are loaded first so the duplicate check below compares against
                    // the order's full list.
                    await this.LoadWorkFeaturesForWorkOrder(this.SelectedWorkOrder, true);
                }

                Feature newWorkFeature = null;
                FeatureTable wofc = null;
                string assetWorkFeatureGlobalIdField = string.Empty;

                // The geometry type picks both the target table and the asset link field used
                // later for the link row. Any other value throws NotSupportedException, which the
                // general catch reports.
                switch (wott.NewFeatureGeometryType.ToUpper())
                {
                    case "POINT":
                        newWorkFeature = wpFeatureLayer.FeatureTable.CreateFeature();
                        wofc = wpFeatureLayer.FeatureTable;
                        assetWorkFeatureGlobalIdField = this.WorkOrderAsset_WorkOrderPoint_GlobalID;
                        break;
                    case "LINE":
                        newWorkFeature = wlFeatureLayer.FeatureTable.CreateFeature();
                        wofc = wlFeatureLayer.FeatureTable;
                        assetWorkFeatureGlobalIdField = this.WorkOrderAsset_WorkOrderLine_GlobalID;
                        break;
                    case "POLYGON":
                        newWorkFeature = wpgFeatureLayer.FeatureTable.CreateFeature();
                        wofc = wpgFeatureLayer.FeatureTable;
                        assetWorkFeatureGlobalIdField = this.WorkOrderAsset_WorkOrderPolygon_GlobalID;
                        break;
                    default:
                        throw new NotSupportedException("Work order task type has the new feature geomoetry type of " + wott.NewFeatureGeometryType + " and that is not supported");
                }

                // The point-named field constants are used for every geometry type, so the line
                // and polygon tables must share these field names.
                newWorkFeature.Attributes[WorkOrderPoint_WorkOrder_GlobalID] = this.SelectedWorkOrder.GlobalId;
                newWorkFeature.Attributes[WorkOrderPoint_FeatureClass_Name] = this.SelectedMultiSelectObject.HiddenString;
                newWorkFeature.Attributes[WorkOrderPoint_Display_Value] = string.IsNullOrEmpty(eqId) ? this.SelectedMultiSelectObject.ObjectSubheader : eqId;
                newWorkFeature.Attributes[WorkOrderPoint_Employee_Name] = ApplicationManager.SessionManager.UserName;
                newWorkFeature.Attributes[WorkOrderPoint_Creation_Date] = DateTime.Now.ToServerDateTime();
                newWorkFeature.Attributes[WorkOrderPoint_Status] = ConfigManager.WorkManagementToolSettings.NewWorkCode;
                newWorkFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID] = wott.GlobalId;
                newWorkFeature.Attributes[WorkOrderPoint_Symbol_Field] = this.GetSymbolFieldString(wott, ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());

                if (this.HelicopterPatrolCircuitId != string.Empty)
                {
                    this.SetAttributeIfExists(newWorkFeature, WorkOrderPoint_Circuit_Id, this.HelicopterPatrolCircuitId);
                }
                // The patrol type is "H" when a helicopter circuit id is set and "I" otherwise.
                this.SetAttributeIfExists(newWorkFeature, WorkOrderPoint_Patrol_Type, this.HelicopterPatrolCircuitId == string.Empty ? "I" : "H");

                // When a sketched geometry differs in type from the selected feature, for example
                // a line drawn for a point asset, the sketch is used. The class name then becomes
                // the task type name.
                if (this.SelectedMultiSelectObject.Feature != null && this.SelectedMultiSelectObject.ObjectGraphic != null
                    && this.SelectedMultiSelectObject.Feature.Geometry.GeometryType != this.SelectedMultiSelectObject.ObjectGraphic.Geometry.GeometryType)
                {
                    newWorkFeature.Geometry = this.SelectedMultiSelectObject.ObjectGraphic.Geometry;
                    newWorkFeature.Attributes[WorkOrderPoint_FeatureClass_Name] = wott.WOTaskType;
                }
                else
                {
                    // Otherwise the selected feature's geometry, with any Z removed, is used. The
                    // graphic geometry is used only when there is no feature.
                    newWorkFeature.Geometry = this.SelectedMultiSelectObject.Feature == null
                        ? this.SelectedMultiSelectObject.ObjectGraphic.Geometry
                        : ViewModelBase.RemoveZValueIfExists(this.SelectedMultiSelectObject.Feature.Geometry);
                }

                //make sure the same feature of the same task type isn't already in the work order
                foreach (var wf in this.SelectedWorkOrder.WorkFeatures)
                {
                    // A duplicate needs both equal geometry and the same task type, so one asset
                    // can carry several different tasks. The new feature has not been added yet,
                    // so returning leaves nothing behind.
                    if (wf.GeodatabaseFeature.Geometry.IsEqual(newWorkFeature.Geometry) && wott.GlobalId == wf.WorkOrderTaskTypeGlobalID)
                    {
                        // The first separator-delimited piece of the existing symbol field names
                        // the kind in the message.
                        EFMessenger.toastMsg("This " + wf.SymbolField.Split(SymbolFieldSeparator, StringSplitOptions.None)[0] + " already exists in the work order");
                        return;
                    }
                }

                await this.m_LocalGDBStallion.AddFeature((GeodatabaseFeatureTable)wofc, newWorkFeature);

                // A point queues WorkPointCreate and a polyline queues WorkLineCreate. Anything
                // else, including a null geometry, falls to WorkPolygonCreate.
                if (newWorkFeature.Geometry?.GeometryType == GeometryType.Point)
                {
                    await EFUtils.CreateOutboundRecord(this.OutboundQueueGeodatabaseFeatureTable, this.SelectedWorkOrder.GlobalId, "WorkPointCreate", new Guid(newWorkFeature.Attributes[WorkOrderPoint_GlobalID].ToString()));
                }
                else if (newWorkFeature.Geometry?.GeometryType == GeometryType.Polyline)
                {
                    await EFUtils.CreateOutboundRecord(this.OutboundQueueGeodatabaseFeatureTable, this.SelectedWorkOrder.GlobalId, "WorkLineCreate", new Guid(newWorkFeature.Attributes[WorkOrderLine_GlobalID].ToString()));
                }
                else //polygon
                {
                    await EFUtils.CreateOutboundRecord(this.OutboundQueueGeodatabaseFeatureTable, this.SelectedWorkOrder.GlobalId, "WorkPolygonCreate", new Guid(newWorkFeature.Attributes[WorkOrderPolygon_GlobalID].ToString()));
                }

                #region Work Asset

                // When the class name does not map to a layer name, the raw class name is used as
                // the layer name.
                string layerName = EFUtils.MapFeatureClassNameToLayerName(newWorkFeature.Attributes[WorkOrderLine_FeatureClass_Name].ToString());  
                if(layerName == String.Empty)
                {
                    layerName = newWorkFeature.Attributes[WorkOrderLine_FeatureClass_Name].ToString();
                }
                
                // Convert.ToSByte limits the status code to -128..127 before it is widened into
                // Int16. A larger code throws OverflowException.
                Int16 statusVal = Convert.ToSByte(newWorkFeature.Attributes[WorkOrderPoint_Status].ToString());

                WorkOrderFeatureClassRef fcr = this.m_WorkOrderFeatureClassRefs.FirstOrDefault(w => w.WorkOrderTaskTypeGlobalId == wott.GlobalId);
                WorkFeature workFeature = new WorkFeature();
                workFeature.WorkOrderTypeGlobalID = this.SelectedWorkOrder.WorkOrderTypeGlobalID;
                workFeature.LayerName = layerName;
                workFeature.FeatureClassName = newWorkFeature.Attributes[WorkOrderPoint_FeatureClass_Name] != null ? newWorkFeature.Attributes[WorkOrderPoint_FeatureClass_Name].ToString() : string.Empty;
                // The alias comes from the feature class ref when it has one, otherwise from the
                // layer name, otherwise an empty string.
                workFeature.FeatureClassAliasName = fcr == null || fcr.FeatureClassAliasName == null ? string.IsNullOrEmpty(workFeature.LayerName) ? string.Empty : workFeature.LayerName : fcr.FeatureClassAliasName;
                workFeature.ObjectId = Convert.ToInt32(newWorkFeature.Attributes[((ArcGISFeatureTable)wofc).ObjectIdField].ToString());
                workFeature.GlobalId = (Guid)newWorkFeature.Attributes[((ArcGISFeatureTable)wofc).GlobalIdField];
                workFeature.DisplayValue = newWorkFeature.Attributes[WorkOrderPoint_Display_Value] == null ? string.Empty : newWorkFeature.Attributes[WorkOrderPoint_Display_Value].ToString();
                workFeature.Status = statusVal;
                workFeature.StatusDescription = m_WorkStatusCodedValues[statusVal];
                // A null creation date becomes DateTime.MinValue and a null completion date
                // becomes DateTime.MaxValue, which serve as the no-date values.
                workFeature.CreationDate = newWorkFeature.Attributes[WorkOrderPoint_Creation_Date] == null ? DateTime.MinValue : ((DateTimeOffset)(DateTime)newWorkFeature.Attributes[WorkOrderPoint_Creation_Date]).ToLocalDateTime();
                workFeature.CompletionDate = newWorkFeature.Attributes[WorkOrderPoint_Completion_Date] == null ? DateTime.MaxValue : ((DateTimeOffset)newWorkFeature.Attributes[WorkOrderPoint_Completion_Date]).ToLocalDateTime();
                workFeature.EmployeeName = newWorkFeature.Attributes[WorkOrderPoint_Employee_Name] == null ? string.Empty : newWorkFeature.Attributes[WorkOrderPoint_Employee_Name].ToString();
                workFeature.CompleteWorkFeatureEnabled = false;
                workFeature.IsDeleteWorkFeatureEnabled = wott.CanDeleteWorkFeatures;
                workFeature.AllOkEnabled = this.GetOneClickCompleteEnabledForType(wott.GlobalId);
                workFeature.CircuitId = this.HelicopterPatrolCircuitId;
                workFeature.EditWorkFeatureEnabled = true;
                workFeature.GeodatabaseFeature = newWorkFeature;
                workFeature.WorkOrderTaskTypeGlobalID = wott.GlobalId;
                workFeature.SymbolField = this.GetSymbolFieldString(wott, statusVal.ToString());

                // Only the in-memory count for the new-work code is increased here.
                this.SelectedWorkOrder.WorkCodeCounts[ConfigManager.WorkManagementToolSettings.NewWorkCode] = this.SelectedWorkOrder.WorkCodeCounts[ConfigManager.WorkManagementToolSettings.NewWorkCode] + 1; //the code count dictionary doesn't actually get updated in the workorder table until syncd ...
                this.SetCountText(this.SelectedWorkOrder);

                // Inserting at index 0 puts the new feature first in the order's list before it is
                // selected.
                SelectedWorkOrder.WorkFeatures.Insert(0, workFeature);
                this.SetSelectedWorkFeature(workFeature);

                // The filter list is rebuilt only when this layer name is not already among the
                // filter values.
                if (!this.WorkPointFilterValues.Contains(layerName))
                    this.SetWorkFeatureFilter();

                this.SetFilteredWorkFeatures(true);

                GeodatabaseFeatureTable gdbFeatureTable = this.m_LocalGDBStallion.GetGeodatabaseFeatureTable(this.m_WorkGeodatabase, WorkOrderAssetLayer);

                Feature w = gdbFeatureTable.CreateFeature();

                w.Attributes[WorkOrderAsset_FeatureClass_Name] = this.SelectedMultiSelectObject.HiddenString;
                // The link row stores the new feature's GlobalID in the field chosen for its
                // geometry type in the switch above.
                w.Attributes[assetWorkFeatureGlobalIdField] = newWorkFeature.Attributes[this.WorkOrderPoint_GlobalID];

                // Scan results are saved as JSON only when the task type captures them and at
                // least one scan hit, and each entry is marked Found.
                if (wott.JsonConfigSettings != null && wott.JsonConfigSettings.SpatialScans != null)
                    if (wott.JsonConfigSettings.SpatialScans.CaptureResults &&  spatialScans.Count > 0)
                    {
                        WorkAssetMiscResultsJson wamrj = new WorkAssetMiscResultsJson();
                        foreach (var ss in spatialScans)
                            wamrj.SpatialScanResults.Add(new SpatialScanResult() { FeatureClass = ss.FeatureClass, Distance = ss.Distance, Found = true });

                        w.Attributes[WorkOrderAsset_Misc_Results_Json] = JsonConvert.SerializeObject(wamrj);
                    }
                

                // Without a key field, the asset is linked by its GlobalID when it has one and
                // otherwise by nothing. With a key field, the key value is read from the selected
                // feature, which must then not be null.
                if (fcr?.FeatureClassKeyFieldName == null || fcr?.FeatureClassKeyFieldName == string.Empty)
                {
                    if (!string.IsNullOrEmpty(this.SelectedMultiSelectObject.GlobalId))
                    {
                        w.Attributes[WorkOrderAsset_Asset_GlobalID] = Guid.Parse(this.SelectedMultiSelectObject.GlobalId);
                    }
                }
                else
                    w.Attributes[WorkOrderAsset_Asset_Key] = this.SelectedMultiSelectObject.Feature.Attributes[fcr.FeatureClassKeyFieldName].ToString();

                await this.m_LocalGDBStallion.AddFeature(gdbFeatureTable, w);

                if(this.SelectedWorkOrder.IsAdhoc == true)
                {
                    // The ad hoc boundary is updated only after both the work feature and its link
                    // row are stored.
                    await this.UpdateAdHocWorkOrderBoundary();
                }


                this.SetSelectedWorkFeature(workFeature);
                // The task type is looked up again from the selected work feature, so the form
                // gets the type of whatever feature SetSelectedWorkFeature left selected.
                WorkOrderTaskType wott2 = this.m_WorkOrderTaskTypes.FirstOrDefault(w2 => w2.GlobalId == this.SelectedWorkFeature.WorkOrderTaskTypeGlobalID);

                string wofCategory = workFeature.FeatureClassAliasName;

                //fall back to the alias from the feature class refs when the work feature has none
                if (string.IsNullOrEmpty(wofCategory))
                    wofCategory = this.m_WorkOrderFeatureClassRefs.FirstOrDefault(o => o.FeatureClassName == newWorkFeature.Attributes[WorkOrderPoint_FeatureClass_Name].ToString())?.FeatureClassAliasName ?? string.Empty;

                // The asset panel opens only when assets are near the task and AttributePanelOpen
                // allows it for this task type.
                bool assetsNearTask = await this.WorkFeatureHasAssets(newWorkFeature, true);
                bool assetPanelOpen = assetsNearTask && this.AttributePanelOpen(workFeature.WorkOrderTaskTypeGlobalID);

                WorkFlowParams wfparams = new WorkFlowParams(wott2,
               this.m_WorkOrderTypes.FirstOrDefault(wt => wt.GlobalId == this.SelectedWorkOrder.WorkOrderTypeGlobalID)
               , this.SelectedWorkOrder
               , new List<Feature> { this.SelectedWorkFeature.GeodatabaseFeature }
                          , this.m_WorkGeodatabase
                          , this.m_WorkOrderFeatureClassRefs
                          , this.m_WorkflowCategoryLookups
                          , this.m_WorkflowValueLookups
               , this.m_WorkOrderCommentLookups
                          , this.m_WorkflowRules
                          , this.m_WorkflowRuleQueries
                          , this.m_WorkflowRuleResults
                          , this.m_WorkOrderTaskTypes
                          , wofCategory
                          , true
               );

                wff = new WorkFlowForm(wfparams, assetPanelOpen, assetsNearTask);

                // When the task type's settings disable saving, the form's close button is hidden.
                if (wott.JsonConfigSettings != null)
                    if (!wott.JsonConfigSettings.SaveButtonEnabled)
                        wff.CloseButtonVisible = false;

                await wff.LoadData();

                //normal work order form - other forms toggle this visibility
                Application.Current.MainPage.IsVisible = false;
                WorkFlowResults result = null;

                try
                {
                    await Application.Current.MainPage.Navigation.PushModalAsync(wff);
                    result = await wff.PageClosedTask;
                    // Results are applied, and the map and geodatabase refreshed, only when the
                    // form reports PageClosed; otherwise the added feature stays as created.
                    if (result != null)
                        if (result.PageClosed == true)
                        {
                            this.ProcessWorkflowResults(new List<Feature> { this.SelectedWorkFeature.GeodatabaseFeature }, result);
                            await this.UpdateMapWithCurrentWorkOrdersAsync();
                            await this.GeodatabaseChanges();
                        }

                    // Setting the reference to null keeps the outer finally from disposing the
                    // form a second time.
                    wff.Dispose();
                    wff = null;
                }
                finally
                {
                    Application.Current.MainPage.IsVisible = true;
                }

                #endregion
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // A cancelled sketch or task ends the method quietly: the sketch is cancelled and
                // only a trace entry is logged.
                this.CancelActiveSketch();
                nlogLogger.Trace("TaskCanceledException caught in AddWorkFeature");
                return;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // This runs on every exit, including the early returns. It resets the tool to Pan,
                // disposes a form still held and clears the busy flag.
                EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);
                if (wff != null)
                {
                    wff.Dispose();
                    wff = null;
                }
                IsBusy = false;
            }

            // The exit trace is logged only on normal completion or after a general exception.
            // Early returns and cancellation leave before reaching it.
            nlogLogger.Trace("Exiting AddWorkFeature");
        }

        #endregion
    }
}
