/*
 * Creates ad hoc work orders and attaches map features to them in the local work geodatabase. A
 * map tap is turned into candidate features by GetMapFeaturesForAdd, and the user's pick from the
 * multi-select list is sent by ProcessMultiSelectSelection to an action chosen by m_EditingType,
 * after which the left panel is always restored. AddAdhocWorkOrder writes a WorkOrder row, a user
 * assignment and an outbound queue record in that order, then opens the work order form.
 * CreateSkeletonJsonFromDefinition supplies the default JSON field values for the new order.
 * AddAdhocWorkOrderFeatures adds the checked ad hoc features inside one geodatabase transaction
 * and then refreshes the work order's features, boundary and map view.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.UI.Controls;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using CyroRex.Views;
using CyroRex.Views.WorkManagement;
using Matcha.BackgroundService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        /// <summary>
        /// Builds the candidate list for a map tap. It walks the selected work order type's task
        /// types, then their feature class references, then the layers of each class, and queries
        /// each table for features inside a buffer around the tapped point. A failed query on one
        /// table is shown and skipped. Any other exception is logged and shown, and the candidates
        /// gathered so far are still returned.
        /// </summary>
        private async Task<List<SelectFromMultipleObject>> GetMapFeaturesForAdd(Point clickedPt)
        {
            List<SelectFromMultipleObject> candidateList = new List<SelectFromMultipleObject>();
            try
            {
                // Only task types of the selected work order's type qualify, and only those with
                // DoSegment false and CanAddWorkFeatures true.
                var workTaskTypesForWorkOrderType = m_WorkOrderTaskTypes.Where(t => t.WorkOrderTypeGlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID && t.DoSegment == false && t.CanAddWorkFeatures == true).ToList();
                foreach (var wottt in workTaskTypesForWorkOrderType)
                {
                    List<WorkOrderFeatureClassRef> workOrderFeatureClassRefs = GetWorkOrderFeatureClassRefsForWorkOrderTaskType(wottt);

                    foreach (var wofcrr in workOrderFeatureClassRefs)
                    {
                        var mapLayersForFeatureClassName = EFUtils.GetMapLayersByFeatureClassName(wofcrr.FeatureClassName);

                        // Reset for each feature class reference, so a table behind several layers
                        // of one class is queried once. The same table can still be queried again
                        // for another reference or task type, so one feature may appear more than
                        // once in the list.
                        HashSet<string> tablesChecked = new HashSet<string>();
                        foreach (FeatureLayer featLyr in mapLayersForFeatureClassName)
                        {
                            if (featLyr != null &&
                                featLyr.FeatureTable != null &&
                                !tablesChecked.Contains(featLyr.FeatureTable.TableName))
                            {
                                tablesChecked.Add(featLyr.FeatureTable.TableName);

                                // GeometryEngine.Buffer works in the units of the map point's
                                // spatial reference, so SelectionTolerance is read in those map
                                // units, not in screen pixels.
                                var buffGeo = GeometryEngine.Buffer(
                                   ApplicationManager.MainMapView.ScreenToLocation(clickedPt),
                                   ConfigManager.WorkManagementToolSettings.SelectionTolerance);
                                string wofcrDefExpr = wofcrr.FeatureClassDefExpr;

                                // Starts empty, so a query that throws adds no candidates from
                                // this table and the loop carries on with the next layer.
                                IEnumerable<Feature> intFeats = new List<Feature>().AsEnumerable();
                                try
                                {
                                    intFeats = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)featLyr.FeatureTable, buffGeo, SpatialRelationship.Intersects, wofcrDefExpr);
                                }
                                catch (Exception ex)
                                {
                                    EFMessenger.ShowAndLogExceptions(ex, $"There was an error loading the Feature Class Reference.  Check {wofcrr.FeatureClassDefExpr}");
                                }
                                if (intFeats.Count() > 0)
                                {
                                    foreach (Feature gf in intFeats)
                                    {
                                        SelectFromMultipleObject sfmo = new SelectFromMultipleObject();
                                        sfmo.ObjectHeader = wottt.WOTaskType;
                                        // A null display value is shown as the literal text
                                        // "NULL".
                                        sfmo.ObjectSubheader = gf.GetAttributeValue(wofcrr.FeatureClassDisplayField) == null ? "NULL" : gf.GetAttributeValue(wofcrr.FeatureClassDisplayField).ToString();
                                        sfmo.Feature = gf;
                                        sfmo.WorkOrderFeatureClassRef = wofcrr;
                                        sfmo.ObjectIcon = ConfigManager.GeneralAppSettings.FeatureIcon;
                                        sfmo.ObjectSubheaderVisible = true;
                                        sfmo.ObjectIdVisible = false;
                                        sfmo.HiddenString = wofcrr.FeatureClassName;
                                        // Exactly one identity is set. With no key field
                                        // configured, GlobalId is taken from the table's
                                        // GlobalIdField; otherwise AssetKey is taken from the key
                                        // field. A null key value makes ToString throw, which ends
                                        // the scan in the outer catch.
                                        if (wofcrr.FeatureClassKeyFieldName == null || wofcrr.FeatureClassKeyFieldName == string.Empty)
                                        {
                                            sfmo.GlobalId = gf.Attributes[((GeodatabaseFeatureTable)gf.FeatureTable).GlobalIdField].ToString();
                                        }
                                        else
                                        {
                                            sfmo.AssetKey = gf.Attributes[wofcrr.FeatureClassKeyFieldName].ToString();
                                        }
                                        // The feature's own geometry is drawn only when the
                                        // layer's geometry type name contains the task's
                                        // NewFeatureGeometryType, compared in upper case. For
                                        // example, "POLYLINE" contains "LINE" and matches.
                                        // Otherwise the tapped location is drawn instead.
                                        if (featLyr.FeatureTable.GeometryType.ToString().ToUpper().Contains(wottt.NewFeatureGeometryType.ToUpper()))
                                        {
                                            sfmo.ObjectGraphic = new Graphic(gf.Geometry);
                                        }
                                        else
                                        {
                                            sfmo.ObjectGraphic = new Graphic(ApplicationManager.MainMapView.ScreenToLocation(clickedPt));
                                        }

                                        candidateList.Add(sfmo);
                                    }
                                }
                            }
                        }
                    }
                }
                return candidateList;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "");
                return candidateList;
            }
        }
        /// <summary>
        /// Returns the spatial scans from the task type's JSON config that find at least one
        /// matching feature within a geodetic buffer of the given geometry. Errors are logged and
        /// shown, and the scans found so far are returned.
        /// </summary>
        private async Task<List<SpatialScan>> GetFeaturesInSpacialScanVisinity(Geometry geometry, WorkOrderTaskType workOrderTaskType)
        {
            List<SpatialScan> spatialScanResults = new List<SpatialScan>();            
            try
            {
                var spatialScans = workOrderTaskType.JsonConfigSettings.SpatialScans;
                foreach (var spatialScan in spatialScans.SpatialScan)
                {
                    var mapLayersForFeatureClassName = EFUtils.GetMapLayersByFeatureClassName(spatialScan.FeatureClass);
                    foreach (FeatureLayer featLyr in mapLayersForFeatureClassName)
                    {
                        if (featLyr != null)
                        {
                            // A geodetic buffer measures the configured distance on the earth's
                            // surface whatever the map projection is. For example, Distance 50
                            // with Units in feet gives a 50-foot buffer.
                            var buffGeo = GeometryEngine.BufferGeodetic(
                                geometry,
                                (double)spatialScan.Distance,
                                EFUtils.GetLinearUnit(spatialScan.Units));
                            // Builds Field = 'Value' with single quotes doubled. For example, the
                            // value O'Brien on field NAME becomes NAME = 'O''Brien'. A scan with a
                            // blank Value gets no clause, is never queried and so never appears in
                            // the results.
                            string defExp = string.Empty;
                            if (!string.IsNullOrWhiteSpace(spatialScan.Value))
                            {
                                defExp += spatialScan.Field + " = '" + spatialScan.Value.Replace("'", "''") + "'";
                            }
                            if (!string.IsNullOrWhiteSpace(defExp))
                            {
                                var intFeats = await m_LocalGDBStallion.QueryFeatureTable((GeodatabaseFeatureTable)featLyr.FeatureTable, buffGeo, SpatialRelationship.Intersects, defExp);
                                if (intFeats.Count() > 0)
                                {
                                    spatialScanResults.Add(spatialScan);
                                    // Leaves only the layer loop, so each scan is added at most
                                    // once and the search moves on to the next scan.
                                    break;
                                }
                            }
                        }
                    }
                }
                return spatialScanResults;
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex,"");
                return spatialScanResults; 
            }
        }
        /// <summary>
        /// This is an async void handler, so every exception is caught and shown here. The finally
        /// block restores the left panel on every path, including the early return.
        /// </summary>
        private async void ProcessMultiSelectSelection(object parameter)
        {
            try
            {
                // Continues only when an item is selected or the list is in checkbox mode.
                // Otherwise it returns, the list stays visible, and only the panel reset runs.
                if (SelectedMultiSelectObject == null)
                {

                    if (!MultiSelectList.Any(x => x.HasCheckBox))
                    {
                        return;
                    }
                }
                // The list is hidden before the chosen action is awaited.
                MultiSelectListVisible = false;
                switch (m_EditingType)
                {
                    // The selected item's GlobalId is a work order type id, and the currently
                    // selected work order becomes the parent.
                    case EditingType.AddChildWorkOrders:
                        await AddAdhocWorkOrder(SelectedMultiSelectObject.GlobalId, SelectedWorkOrder.GlobalId);
                        break;
                    // This action reads the checked items from AdhocWorkFeatureList rather than
                    // from the selected object.
                    case EditingType.AddAdhocWorkOrderFeatures:
                        await AddAdhocWorkOrderFeatures();
                        break;
                    case EditingType.AddAdhocWorkOrder:
                        await AddAdhocWorkOrder(SelectedMultiSelectObject.GlobalId);
                        break;
                    case EditingType.AddWorkFeature:
                        await AddWorkFeature();
                        break;
                    case EditingType.EditWorkFeature:
                        await EditSelectedFeature(SelectedMultiSelectObject.Feature);
                        break;
                    case EditingType.MoveWorkFeature:
                        await MoveSelectedWorkFeature(SelectedMultiSelectObject.Feature);
                        break;
                    // An unhandled editing type throws, and the catch below reports it to the
                    // user.
                    default:
                        throw new NotImplementedException($"Editing type {m_EditingType} is not implemented");
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "");
                return;
            }
            finally
            {
                ResetLeftPanelToStateBeforeShowingMultipleSelectPanel();
            }
        }
        /// <summary>
        /// Guid.Empty means the new order has no parent.
        /// </summary>
        private async Task AddAdhocWorkOrder(string workOrderTypeGlobalIdAsString)
        {
            await AddAdhocWorkOrder(workOrderTypeGlobalIdAsString, Guid.Empty);
        }
        /// <summary>
        /// Creates and persists the ad hoc work order, then links it to the current user and queues
        /// it as outbound. Finally it opens the order's form as a modal page. Exceptions propagate
        /// to the caller; new Guid throws a FormatException on a malformed id string.
        /// </summary>
        private async Task AddAdhocWorkOrder(string workOrderTypeGlobalIdAsString, Guid parentWorkOrderGlobalId)
        {
            // One timestamp is taken so that the start, creation and scheduled start dates are
            // identical on both the feature and the model.
            DateTime snapshotDateTimeNow = DateTime.Now;
            Guid workOrderTypeGlobalId = new Guid(workOrderTypeGlobalIdAsString);
            WorkOrderType workOrderType = GetWorkOrderTypeForGuid(workOrderTypeGlobalId);
            // The user id is wrapped in double quotes, so jsmith becomes "jsmith". The same string
            // is stored on the feature and on the model.
            string globalUserIdWithQuotes = $@"""{ApplicationManager.GlobalUserId}""";
            var newWorkCode = ConfigManager.WorkManagementToolSettings.NewWorkCode;

            GeodatabaseFeatureTable workOrderFeatureTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
            GeodatabaseFeatureTable workOrderAssetTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);

            Feature newGeodatabaseFeature = workOrderFeatureTable.CreateFeature();
            newGeodatabaseFeature.Attributes[WorkOrder_WorkOrderType_GlobalID] = workOrderTypeGlobalId;
            newGeodatabaseFeature.Attributes[WorkOrder_Status] = ConfigManager.WorkManagementToolSettings.NewWorkCode;
            newGeodatabaseFeature.Attributes[WorkOrder_Area_Descr] = null;
            newGeodatabaseFeature.Attributes[WorkOrder_District_Name] = null;
            newGeodatabaseFeature.Attributes[WorkOrder_SourceWorkId] = null;
            newGeodatabaseFeature.Attributes[WorkOrder_StartDate] = snapshotDateTimeNow.ToServerDateTime();
            newGeodatabaseFeature.Attributes[WorkOrder_FinishDate] = null;
            newGeodatabaseFeature.Attributes[WorkOrder_Creation_Date] = snapshotDateTimeNow.ToServerDateTime();
            newGeodatabaseFeature.Attributes[WorkOrder_ScheduledStartDate] = snapshotDateTimeNow.ToServerDateTime();
            newGeodatabaseFeature.Attributes[WorkOrder_ScheduledFinishDate] = null;
            newGeodatabaseFeature.Attributes[WorkOrder_AssignmentList] = globalUserIdWithQuotes;
            newGeodatabaseFeature.Attributes[WorkOrder_IsAdhoc] = "True";
            newGeodatabaseFeature.Attributes[WorkOrder_CompletedBy] = null;
            // The parent is written only for child orders, so a top-level order keeps the field's
            // default.
            if (parentWorkOrderGlobalId != Guid.Empty)
            {
                newGeodatabaseFeature.Attributes[WorkOrder_ParentWorkOrderGlobalID] = parentWorkOrderGlobalId;
            }

            // This can throw for an unsupported field type before anything has been written to the
            // geodatabase.
            var jsonEquivalent = CreateSkeletonJsonFromDefinition(workOrderType);
            newGeodatabaseFeature.Attributes[WorkOrder_JSONFieldValues] = jsonEquivalent;
            WorkOrder newWorkOrder = new WorkOrder
            {
                GeodatabaseFeature = newGeodatabaseFeature,
                StatusCode = ConfigManager.WorkManagementToolSettings.NewWorkCode,
                StatusDescription = EFUtils.GetDomainValueFromCode(workOrderFeatureTable.GetField(WorkOrder_Status).Domain, Convert.ToInt16(newWorkCode)).ToString(),
                WorkOrderTypeDescription = workOrderType.Description,
                AreaDescription = null,
                DistrictName = null,
                SourceWorkId = null,
                StartDate = snapshotDateTimeNow.ToServerDateTime(),
                FinishDate = null,
                CreationDate = snapshotDateTimeNow.ToServerDateTime(),
                ScheduledStartDate = snapshotDateTimeNow.ToServerDateTime(),
                ScheduledFinishDate = null,
                NecessaryDataDownloaded = true,
                AssignmentList = globalUserIdWithQuotes,
                WorkOrderTypeGlobalID = workOrderTypeGlobalId,
                IsWorkOrderTypeCanCreateAdHocWorkOrder = workOrderType.CanCreateAdHocWorkOrder,
                IsWorkOrderTypeCanCreateChildWorkOrders = workOrderType.CanCreateChildWorkOrders,
                IsAdhoc = true,
                WorkOrderJSONFieldValues = jsonEquivalent,
                IsWorkOrderTypeCanComplete = workOrderType.CanComplete,
                CompletedBy = null,
                Parent = this as WorkManagementToolViewModel,
                WorkOrderTypeDisplayField1 = workOrderType.DisplayField1,
                WorkOrderTypeDisplayField2 = workOrderType.DisplayField2,
                WorkOrderTypeDisplayField3 = workOrderType.DisplayField3,
                WorkOrderTypeUnits = workOrderType.Units
            };
            if (parentWorkOrderGlobalId != Guid.Empty)
            {
                newWorkOrder.ParentWorkOrderGlobalID = parentWorkOrderGlobalId;
            }
            // The GlobalID is read back from the feature returned by AddFeature. A null value
            // throws, so no user assignment or outbound record is created for it.
            var createdWorkOrderFeature = await m_LocalGDBStallion.AddFeature(workOrderFeatureTable, newGeodatabaseFeature, true);
            if (createdWorkOrderFeature.Attributes[WorkOrder_GlobalID] != null)
            {
                newWorkOrder.GlobalId = (Guid)createdWorkOrderFeature.Attributes[WorkOrder_GlobalID];
            }
            else
            {
                throw new Exception("Adhoc work order not created/it already exists in  DB");
            }

            GeodatabaseFeatureTable userAssignmentTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, UserAssignmentLayer);

            Feature newUserAssignment = userAssignmentTable.CreateFeature();
            newUserAssignment.Attributes[UserAssignment_Portal_Username] = ApplicationManager.GlobalUserId;
            newUserAssignment.Attributes[UserAssignment_WorkOrder_GlobalID] = newWorkOrder.GlobalId;
            var createdUserAssignmentFeature = await m_LocalGDBStallion.AddFeature(userAssignmentTable, newUserAssignment, true);
            if (createdUserAssignmentFeature.Attributes[UserAssignment_GlobalID] != null)
            {
                var newUserAssignemntFromGDB = new UserAssignment
                {
                    WorkOrderGlobalId = newWorkOrder.GlobalId,
                    PortalUserName = ApplicationManager.GlobalUserId,
                    GlobalId = (Guid)createdUserAssignmentFeature.Attributes[UserAssignment_GlobalID]
                };
                // The in-memory UserAssignments list is updated only after the database row has
                // returned a GlobalID.
                UserAssignments.Add(newUserAssignemntFromGDB);
            }
            else
            {
                throw new Exception("User assignment not created/it already exists in DB for Adhoc work order");
            }
            // Queues a "WorkOrderCreate" outbound record keyed by the new work order's GlobalId.
            await EFUtils.CreateOutboundRecord(OutboundQueueGeodatabaseFeatureTable, newWorkOrder.GlobalId, "WorkOrderCreate", newWorkOrder.GlobalId);
            await GeodatabaseChanges();
            WorkOrderForm WorkOrderDetails = new WorkOrderForm(newWorkOrder, workOrderType, workOrderFeatureTable, workOrderAssetTable, m_WorkOrderTaskTypes,m_GenericLookupItems,OutboundQueueGeodatabaseFeatureTable, m_WorkflowCategoryLookups);
            // The close handler is subscribed before the page is pushed, so closing the form is
            // always observed.
            WorkOrderDetails.evEFWindowClosed += WorkOrderFormForAdhocWorkOrder_evEFWindowClosed;
            await Application.Current.MainPage.Navigation.PushModalAsync(WorkOrderDetails, true);

        }

       
        /// <summary>
        /// WorkOrderFieldJSON must be a JSON array of objects, each naming a field by FIELDNAMECOL
        /// and a type by FIELDTYPECOL, with property names matched case-insensitively. For example,
        /// [{"FieldNameCol":"Depth","FieldTypeCol":"double"}] yields
        /// {"Depth":0.0,"WorkOrderComment":[],"WorkOrderEquipment":[{...}]}.
        /// </summary>
        private static string CreateSkeletonJsonFromDefinition(WorkOrderType workOrderType)
        {
            JArray jArray = JArray.Parse(workOrderType.WorkOrderFieldJSON);
            List<JToken> listJt = new List<JToken>();
            // Each element is cast to JObject, so an element that is not an object throws an
            // InvalidCastException.
            foreach (JObject item in jArray)
            {
                string fieldName = "";
                string fieldType = "";
                // If several properties match, the last value read wins.
                foreach (var property in item.Properties().Where(x => x.Name.ToUpper() == "FIELDNAMECOL"))
                {
                    foreach (var propertyValue in property)
                    {
                        fieldName = propertyValue.ToString();
                    }
                }

                foreach (var property in item.Properties().Where(x => x.Name.ToUpper() == "FIELDTYPECOL"))
                {
                    foreach (var propertyValue in property)
                    {
                        fieldType = propertyValue.ToString();
                    }
                }
                // A missing type leaves an empty string, which falls to the default branch and
                // throws, so no work order is created.
                switch (fieldType.ToString().ToUpper())
                {
                    case "STRING":
                        JToken someText = new JProperty(fieldName, string.Empty);
                        listJt.Add(someText);
                        break;
                    case "INT":
                        JToken someInt = new JProperty(fieldName, 0);
                        listJt.Add(someInt);
                        break;
                    case "DOUBLE":
                        JToken someDouble = new JProperty(fieldName, 0.0);
                        listJt.Add(someDouble);
                        break;
                    case "DATE":
                        // A DATE field defaults to the local time at which the skeleton is built.
                        JToken someDate = new JProperty(fieldName, DateTime.Now);
                        listJt.Add(someDate);
                        break;
                    case "COMMENTSTRING":
                        JToken commentString = new JProperty(fieldName, string.Empty);
                        listJt.Add(commentString);
                        break;
                    default:
                        throw new NotImplementedException($"Form builder field of type {fieldType} is not implemented");
                }
            }
            JToken workOrderComments = new JProperty("WorkOrderComment", new JArray());
            // The second entry is a copy of a new JProperty, so the object holds two empty arrays:
            // projected cost and actual cost.
            JObject equipmentInner = new JObject(
                new JProperty("WorkOrderEquipmentProjectedCost", new JArray()),
                new JProperty(
                    new JProperty("WorkOrderEquipmentActualCost", new JArray())));
            JToken workOrderEquipment = new JProperty("WorkOrderEquipment", new JArray(equipmentInner));
            listJt.Add(workOrderComments);
            listJt.Add(workOrderEquipment);

            
            // JObject.Add throws on a duplicate name. That happens if two fields share a name or a
            // field is called WorkOrderComment or WorkOrderEquipment.
            var outerJSONObject = new JObject();
            foreach (var jt in listJt)
            {
                outerJSONObject.Add(jt);
            }

            var serializedComplicatedObject = JsonConvert.SerializeObject(outerJSONObject);

            return serializedComplicatedObject;
        }


        /// <summary>
        /// Adds each checked ad hoc feature as a point, line or polygon work feature according to
        /// its geometry. Other geometry types are skipped. An empty list returns before the busy
        /// indicator is shown.
        /// </summary>
        private async Task AddAdhocWorkOrderFeatures()
        {
            if (AdhocWorkFeatureList.Count<1)
            {
                return;
            }
            IsBusy = true;
            BusyContent = "Adding features..";
            List<Feature> workFeatures = new List<Feature>();
            try
            {
                // One timestamp is shared by every feature added in this batch.
                DateTime snapshotDateTimeNow = DateTime.Now;
                // A transaction that is already open is joined rather than restarted, and it is
                // still committed in the finally block below.
                if (!m_WorkGeodatabase.IsInTransaction)
                {
                    m_WorkGeodatabase.BeginTransaction();
                }

                foreach (var adhocWorkFeature in AdhocWorkFeatureList.Where(x=>x.IsChecked))
                {
                    Feature newWorkFeature = null;
                    switch (adhocWorkFeature.Geometry.GeometryType)
                    {                       
                        case GeometryType.Point:
                            newWorkFeature = await AddWorkOrderPointForAdhocWorkOrderFeature(adhocWorkFeature, snapshotDateTimeNow);
                            workFeatures.Add(newWorkFeature);
                            break;
                        case GeometryType.Polyline:
                            newWorkFeature = await AddWorkOrderLineForAdhocWorkOrderFeature(adhocWorkFeature, snapshotDateTimeNow);
                            workFeatures.Add(newWorkFeature);
                            break;
                        case GeometryType.Polygon:
                            newWorkFeature = await AddWorkOrderPolygonForAdhocWorkOrderFeature(adhocWorkFeature, snapshotDateTimeNow);
                            workFeatures.Add(newWorkFeature);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A rollback clears IsInTransaction, so the commit in the finally block then does
                // nothing.
                if (m_WorkGeodatabase.IsInTransaction)
                {
                    m_WorkGeodatabase.RollbackTransaction();
                }
                nlogLogger.Error(ex, ex.StackTrace);
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
            finally
            {
                if (m_WorkGeodatabase.IsInTransaction)
                {
                    m_WorkGeodatabase.CommitTransaction();
                }
                // These refreshes run whether or not the adds succeeded. They reload the work
                // features, refilter them, recompute the ad hoc boundary and zoom to the order
                // before the temporary graphics and selections are cleared.
                await GeodatabaseChanges();
                await LoadWorkFeaturesForWorkOrder(SelectedWorkOrder, true);
                SetFilteredWorkFeatures(true);
                await UpdateAdHocWorkOrderBoundary();
                ZoomToWorkOrderAreaAndDrawBoundingBox(SelectedWorkOrder);
                m_WorkManagementToolAdHocWorkFeaturesGraphicsLayer.Graphics.Clear();                
                ClearSelectedFeaturesFromFeatureLayers();                         
                IsBusy = false;
            }
        }
    }
}
