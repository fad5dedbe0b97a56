/*
 * Handles ad hoc work orders: it recomputes a work order's boundary from its work features, writes
 * work order line, point and polygon records and their asset records into the local work
 * geodatabase, reacts to the work order form closing, builds symbol field strings and sends a map
 * edit to status flipping or to the workflow. Each of the three Add methods creates a record in
 * the table that matches its name, checks that a GlobalID came back, and then passes that GlobalID
 * to AddWorkOrderAssetForAdhocWorkOrderFeature. The asset record is therefore written only after
 * its parent record exists. The methods share SelectedWorkOrder, m_LocalGDBStallion,
 * m_WorkGeodatabase and the tool's graphics layer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Utils;
using Xamarin.Forms;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Extensions;
using System.Diagnostics;
using CyroRex.Views;
using System.Net.Http;
using CyroRex.Views.WorkManagement;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI.Controls;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Mapping;
using ZXing;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfDataGrid;
using System.Xml.Serialization;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Portal;
using MapView = Esri.ArcGISRuntime.UI.Controls.MapView;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel

    {
        /// <summary>
        /// Sets the boundary of SelectedWorkOrder to a buffered rectangle that covers all of its
        /// work features. It stores that boundary on the model and on the stored row, then redraws
        /// the highlight. If WorkFeatures is empty, the boundary becomes null.
        /// </summary>
        private async Task UpdateAdHocWorkOrderBoundary()
        {
            // A null value here means no feature has been merged yet, so the first feature starts
            // the union and does not get unioned with null.
            Esri.ArcGISRuntime.Geometry.Geometry unionedGeometry = null;
            foreach (var workFeature in SelectedWorkOrder.WorkFeatures)
            {
                Esri.ArcGISRuntime.Geometry.Geometry projectedGeometry = null;
                var geometry = workFeature.GeodatabaseFeature.Geometry;

                //projecting the asset if it does not match getting added to map
                if (workFeature.GeodatabaseFeature.Geometry.SpatialReference != CyroRex.Components.ApplicationManager
                        .MainMapView.SpatialReference)
                {
                    // Each feature is projected to the map's spatial reference so that all the
                    // pieces are unioned in one coordinate system. The buffer distance is then
                    // read in that system's units.
                    geometry = GeometryEngine.Project(workFeature.GeodatabaseFeature.Geometry,
                        CyroRex.Components.ApplicationManager.MainMapView.SpatialReference);
                }

                // A point's extent has no area, so the point is buffered first. Lines and polygons
                // use their bounding extent as it is. Any other geometry type leaves
                // projectedGeometry null.
                switch (geometry.GeometryType)
                {
                    case GeometryType.Point:
                        projectedGeometry = GeometryEngine.Buffer(geometry,
                                ConfigManager.WorkManagementToolSettings.AdhocWorkOrderBufferInMeters)
                            .Extent;
                        break;
                    case GeometryType.Polyline:
                        projectedGeometry = geometry.Extent;
                        break;
                    case GeometryType.Polygon:
                        projectedGeometry = geometry.Extent;
                        break;
                }

                if (unionedGeometry == null)
                {
                    unionedGeometry = projectedGeometry;
                }
                else
                {
                    unionedGeometry = GeometryEngine.Union(unionedGeometry, projectedGeometry);
                }
            }

            Esri.ArcGISRuntime.Geometry.Geometry bufferedGeometry = null;
            if (unionedGeometry != null)
            {
                // The whole extent gets the buffer a second time, so points are padded twice. With
                // a buffer of 10, a lone point first becomes a 20 by 20 square, and this step
                // grows it to about 40 by 40 with rounded corners.
                bufferedGeometry = GeometryEngine.Buffer(unionedGeometry.Extent,
                    ConfigManager.WorkManagementToolSettings.AdhocWorkOrderBufferInMeters);
            }

            // The in-memory work order and its geodatabase feature get the same geometry object,
            // so the model and the map feature agree.
            SelectedWorkOrder.Geometry = bufferedGeometry;
            SelectedWorkOrder.GeodatabaseFeature.Geometry = bufferedGeometry;
            var workOrderFeatureTable = (GeodatabaseFeatureTable) SelectedWorkOrder.GeodatabaseFeature.FeatureTable;
            {
                // The GUID string is upper-cased and wrapped in braces, giving a clause like
                // GLOBALID = '{1A2B...}'.
                string whereClause = "GLOBALID = '{" + SelectedWorkOrder.GlobalId.ToString().ToUpper() + "}'";

                // ElementAt(0) throws if no row matches, so the work order must already be stored
                // in the work order table.
                var updateFeature = (await m_LocalGDBStallion.QueryFeatureTable(workOrderFeatureTable, whereClause))
                    .ElementAt(0);
                // The row is saved first with a null geometry. It is then queried again, and the
                // new boundary is applied to that freshly read copy and saved.
                updateFeature.Geometry = null;
                await m_LocalGDBStallion.UpdateFeature(workOrderFeatureTable, updateFeature);

                var updateGeometry = (await m_LocalGDBStallion.QueryFeatureTable(workOrderFeatureTable, whereClause))
                    .ElementAt(0);
                updateGeometry.Geometry = bufferedGeometry;

                await m_LocalGDBStallion.UpdateFeature(workOrderFeatureTable, updateGeometry);
            }
            
            //Add the new work order saved to the graphics layer of the map view to be highlted.
            m_WorkManagementToolGraphicsLayer.Graphics.Clear();
            // When the boundary is null because there are no work features, the layer stays
            // cleared and nothing is highlighted.
            if (SelectedWorkOrder.Geometry != null)
            {
                var graphic = new Graphic(SelectedWorkOrder.Geometry);
                graphic.Symbol = CyroRex.Utils.EFUtils.GetPolygonLightHighlightSymbol();
                m_WorkManagementToolGraphicsLayer.Graphics.Add(graphic);
            }
        }
        
        /// <summary>
        /// Creates a WorkOrderLine record for an ad hoc feature, with the New status and the user's
        /// name, then creates its linked asset record. Returns the saved line feature.
        /// </summary>
        private async Task<Feature> AddWorkOrderLineForAdhocWorkOrderFeature(AdhocWorkFeature newAdhocWorkOrderFeature,
            DateTime creationDateTime)
        {
            var geodatabaseFeatureTable =
                m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase,
                    "WorkOrderLine");
            var feature = geodatabaseFeatureTable.CreateFeature();
            // Any Z value is removed before the geometry is stored in the work table.
            feature.Geometry = RemoveZValueIfExists(newAdhocWorkOrderFeature.Geometry);

            feature.Attributes[WorkOrderLine_WorkOrder_GlobalID] = newAdhocWorkOrderFeature.WorkOrder.GlobalId;
            feature.Attributes[WorkOrderLine_FeatureClass_Name] =
                newAdhocWorkOrderFeature.FeatureClassName;
            // This variant converts the creation time with ToServerDateTime. The point and polygon
            // variants store the DateTime unchanged.
            feature.Attributes[WorkOrderLine_Creation_Date] =
                creationDateTime.ToServerDateTime();
            feature.Attributes[WorkOrderLine_Employee_Name] =
                CyroRex.Components.ApplicationManager.SessionManager.UserName;
            feature.Attributes[WorkOrderLine_Status] =
                ConfigManager.WorkManagementToolSettings.NewWorkCode;
            feature.Attributes[WorkOrderLine_Symbol_Field] = GetSymbolFieldString(newAdhocWorkOrderFeature.WorkOrderTaskType,
                ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());
            feature.Attributes[WorkOrderLine_Display_Value] = null;
            // The display value is copied only when the asset has the configured display field.
            // Here a null attribute is stored as an empty string, while the point and polygon
            // variants store the raw value.
            if (newAdhocWorkOrderFeature.AssetAttributes.ContainsKey(newAdhocWorkOrderFeature.DisplayField))
            {
                feature.Attributes[WorkOrderLine_Display_Value] =
                    (newAdhocWorkOrderFeature.AssetAttributes[newAdhocWorkOrderFeature.DisplayField] == null)
                        ? string.Empty
                        : newAdhocWorkOrderFeature.AssetAttributes[newAdhocWorkOrderFeature.DisplayField].ToString();
            }

            // A new line starts with one result and with zero comments and zero attachments.
            feature.Attributes[WorkOrderLine_Result_Count] = 1;
            feature.Attributes[WorkOrderLine_Comment_Count] = 0;
            feature.Attributes[WorkOrderLine_Attachment_Count] = 0;
            feature.Attributes[WorkOrderLine_Circuit_Id] = null;
            feature.Attributes[WorkOrderLine_Patrol_Type] = null;
            feature.Attributes[WorkOrderLine_WorkOrderTaskType_GlobalID] =
                        newAdhocWorkOrderFeature.WorkOrderTaskType.GlobalId;
          
            // If the table has a patrol type field, it gets "I" when HelicopterPatrolCircuitId is
            // empty and "H" otherwise. A null id is not equal to string.Empty, so it also yields
            // "H".
            SetAttributeIfExists(feature, WorkOrderLine_Patrol_Type, HelicopterPatrolCircuitId == string.Empty? "I" : "H");
            
            // A null GlobalID on the saved feature counts as failure. The exception thrown then
            // stops the asset record from being written.
            var savedWorkOrderLineFeature = await m_LocalGDBStallion.AddFeature(geodatabaseFeatureTable, feature, true);
            if (savedWorkOrderLineFeature.Attributes[WorkOrderLine_GlobalID] == null)
            {
                throw new Exception("Adhoc work order line not created/it already exists in  DB");
            }

            // The asset row points back to this line through the GlobalID assigned on save, so the
            // line must be saved first.
            await AddWorkOrderAssetForAdhocWorkOrderFeature(newAdhocWorkOrderFeature,
                (Guid) savedWorkOrderLineFeature.Attributes[WorkOrderLine_GlobalID]);
            return savedWorkOrderLineFeature;
        }

        /// <summary>
        /// Point version of the line method: same fields, written to the WorkOrderPoint table. The
        /// differences are the raw creation time and no result, comment or attachment counts.
        /// </summary>
        private async Task<Feature> AddWorkOrderPointForAdhocWorkOrderFeature(AdhocWorkFeature newAdhocWorkOrderFeature,
            DateTime creationDateTime)
        {
            var geodatabaseFeatureTable =
                m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase,
                    "WorkOrderPoint");
            var feature = geodatabaseFeatureTable.CreateFeature();
            feature.Geometry = RemoveZValueIfExists(newAdhocWorkOrderFeature.Geometry);

            feature.Attributes[WorkOrderPoint_WorkOrder_GlobalID] = newAdhocWorkOrderFeature.WorkOrder.GlobalId;
            feature.Attributes[WorkOrderPoint_FeatureClass_Name] =
                newAdhocWorkOrderFeature.FeatureClassName;
            feature.Attributes[WorkOrderPoint_Creation_Date] = creationDateTime;
            feature.Attributes[WorkOrderPoint_Employee_Name] =
                CyroRex.Components.ApplicationManager.SessionManager.UserName;
            feature.Attributes[WorkOrderPoint_Status] =
                ConfigManager.WorkManagementToolSettings.NewWorkCode;
            feature.Attributes[WorkOrderPoint_Symbol_Field] =
                GetSymbolFieldString(newAdhocWorkOrderFeature.WorkOrderTaskType,
                    ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());
            feature.Attributes[WorkOrderPoint_Display_Value] = null;
            if (newAdhocWorkOrderFeature.AssetAttributes.ContainsKey(newAdhocWorkOrderFeature.DisplayField))
            {
                // The display value is stored as it is, with no string conversion, so a null
                // attribute stays null.
                feature.Attributes[WorkOrderPoint_Display_Value] =
                    newAdhocWorkOrderFeature.AssetAttributes[newAdhocWorkOrderFeature.DisplayField];
            }

            feature.Attributes[WorkOrderPoint_Circuit_Id] = null;
            feature.Attributes[WorkOrderPoint_Patrol_Type] = null;
            feature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID] =
                        newAdhocWorkOrderFeature.WorkOrderTaskType.GlobalId;
          
            // "I" or "H" is set the same way as for lines, and only if the table has the patrol
            // type field.
            SetAttributeIfExists(feature, WorkOrderPoint_Patrol_Type, HelicopterPatrolCircuitId == string.Empty? "I" : "H");

            // The linked asset record is created only after the point has a GlobalID.
            var savedWorkOrderPointFeature = await m_LocalGDBStallion.AddFeature(geodatabaseFeatureTable, feature, true);
            if (savedWorkOrderPointFeature.Attributes[WorkOrderPoint_GlobalID] == null)
            {
                throw new Exception("Adhoc work order point not created/it already exists in  DB");
            }

            await AddWorkOrderAssetForAdhocWorkOrderFeature(newAdhocWorkOrderFeature,
                (Guid) savedWorkOrderPointFeature.Attributes[WorkOrderPoint_GlobalID]);
            return savedWorkOrderPointFeature;
        }

        /// <summary>
        /// Polygon version of the point method, written to the WorkOrderPolygon table and linked to
        /// its asset record in the same way.
        /// </summary>
        private async Task<Feature> AddWorkOrderPolygonForAdhocWorkOrderFeature(AdhocWorkFeature newAdhocWorkOrderFeature,
            DateTime creationDateTime)
        {
            var geodatabaseFeatureTable =
                m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase,
                    "WorkOrderPolygon");
            var feature = geodatabaseFeatureTable.CreateFeature();
            feature.Geometry = RemoveZValueIfExists(newAdhocWorkOrderFeature.Geometry);

            feature.Attributes[WorkOrderPolygon_WorkOrder_GlobalID] = newAdhocWorkOrderFeature.WorkOrder.GlobalId;
            feature.Attributes[WorkOrderPolygon_FeatureClass_Name] =
                newAdhocWorkOrderFeature.FeatureClassName;
            feature.Attributes[WorkOrderPolygon_Creation_Date] = creationDateTime;
            feature.Attributes[WorkOrderPolygon_Employee_Name] =
                CyroRex.Components.ApplicationManager.SessionManager.UserName;
            feature.Attributes[WorkOrderPolygon_Status] =
                ConfigManager.WorkManagementToolSettings.NewWorkCode;
            feature.Attributes[WorkOrderPolygon_Symbol_Field] =
                GetSymbolFieldString(newAdhocWorkOrderFeature.WorkOrderTaskType,
                    ConfigManager.WorkManagementToolSettings.NewWorkCode.ToString());
            feature.Attributes[WorkOrderPolygon_Display_Value] = null;
            if (newAdhocWorkOrderFeature.AssetAttributes.ContainsKey(newAdhocWorkOrderFeature.DisplayField))
            {
                feature.Attributes[WorkOrderPolygon_Display_Value] =
                    newAdhocWorkOrderFeature.AssetAttributes[newAdhocWorkOrderFeature.DisplayField];
            }

            feature.Attributes[WorkOrderPolygon_Circuit_Id] = null;
            feature.Attributes[WorkOrderPolygon_Patrol_Type] = null;
            feature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID] =
                        newAdhocWorkOrderFeature.WorkOrderTaskType.GlobalId;
            
            SetAttributeIfExists(feature, WorkOrderPolygon_Patrol_Type, HelicopterPatrolCircuitId == string.Empty? "I" : "H");

            // A null GlobalID after the save throws before any asset record is written.
            var savedWorkOrderPolygonFeature = await m_LocalGDBStallion.AddFeature(geodatabaseFeatureTable, feature, true);
            if (savedWorkOrderPolygonFeature.Attributes[WorkOrderPolygon_GlobalID] == null)
            {
                throw new Exception("Adhoc work order polygon not created/it already exists in  DB");
            }

            await AddWorkOrderAssetForAdhocWorkOrderFeature(newAdhocWorkOrderFeature,
                (Guid) savedWorkOrderPolygonFeature.Attributes[WorkOrderPolygon_GlobalID]);
            return savedWorkOrderPolygonFeature;
        }

        /// <summary>
        /// Writes the asset record that joins an ad hoc feature to its newly saved work order line,
        /// point or polygon. Returns the saved asset feature.
        /// </summary>
        private async Task<Feature> AddWorkOrderAssetForAdhocWorkOrderFeature(AdhocWorkFeature newAdhocWorkFeature,
            Guid newWorkOrderFeatureGlobalId)
        {
            var geodatabaseFeatureTable =
                m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderAssetLayer);
            var feature = geodatabaseFeatureTable.CreateFeature();
            
            feature.Attributes[WorkOrderAsset_FeatureClass_Name] = newAdhocWorkFeature.FeatureClassName;
            // The geometry type of the ad hoc feature picks which parent GlobalID column is
            // filled. It must match the table the parent method wrote to. Any other type throws
            // before anything is written.
            switch (newAdhocWorkFeature.Geometry.GeometryType)
            {
                case GeometryType.Point:
                    feature.Attributes[WorkOrderAsset_WorkOrderPoint_GlobalID] = newWorkOrderFeatureGlobalId;
                    break;
                case GeometryType.Polyline:
                    feature.Attributes[WorkOrderAsset_WorkOrderLine_GlobalID] = newWorkOrderFeatureGlobalId;
                    break;
                case GeometryType.Polygon:
                    feature.Attributes[WorkOrderAsset_WorkOrderPolygon_GlobalID] =
                        newWorkOrderFeatureGlobalId;
                    break;
                default:
                    throw new NotImplementedException(
                        $"Feature type of [{newAdhocWorkFeature.Geometry.GeometryType}] is not supported for storing work order assets");
            }
            
            // With no key field configured (a null class reference or an empty key field name),
            // the asset is identified by its GlobalId. Otherwise it is identified by the string
            // form of its key attribute, and a null key value makes ToString throw.
            if (newAdhocWorkFeature.WorkOrderFeatureClassRef?.FeatureClassKeyFieldName == null ||
                       newAdhocWorkFeature.WorkOrderFeatureClassRef?.FeatureClassKeyFieldName == string.Empty)
            {
                feature.Attributes[WorkOrderAsset_Asset_GlobalID] = newAdhocWorkFeature.GlobalId;
            }
            else
            {
                feature.Attributes[WorkOrderAsset_Asset_Key] = newAdhocWorkFeature.AssetAttributes[newAdhocWorkFeature.AssetKey].ToString(); 
            }

            var savedWorkOrderAssetFeature =
                await m_LocalGDBStallion.AddFeature(geodatabaseFeatureTable, feature, true);
                
            // A missing GlobalID after the save is treated as a failed insert and reported as an
            // exception.
            if (savedWorkOrderAssetFeature.Attributes[WorkOrderAsset_GlobalID] == null)
            {
                throw new Exception("Adhoc work order asset not created/it already exists in DB");
            }

            return savedWorkOrderAssetFeature;
        }

        /// <summary>
        /// One-time handler for when the work order form closes. It unsubscribes itself at once, so
        /// reopening the form and attaching again does not stack up handlers.
        /// </summary>
        void WorkOrderFormForAdhocWorkOrder_evEFWindowClosed(object sender, EventArgs e)
        {
            var control = (WorkOrderForm) sender;
            var workOrderViewModel = control.workOrderFormViewModel;
            control.evEFWindowClosed -= WorkOrderFormForAdhocWorkOrder_evEFWindowClosed;
            if (workOrderViewModel != null)
            {
                var newWorkOrder = workOrderViewModel.CurrentWorkOrder;
                if (newWorkOrder != null)
                {
                    // Loading the order, changing the WorkOrders collection and opening its
                    // features all run on the main thread, because these members are bound to the
                    // UI.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        MultiSelectListVisible = false;
                        LoadWorkOrder(m_WorkGeodatabase, newWorkOrder, false);
                        // Both branches leave the new order at index 0, so it appears first in the
                        // list before the filter is applied again.
                        if (WorkOrders.Count == 0)
                        {
                            WorkOrders.Add(newWorkOrder);
                        }
                        else
                        {
                            WorkOrders.Insert(0, newWorkOrder);
                        }
                        // The filtered list is rebuilt after the insert so that the new order
                        // appears in it.
                        SetFilteredWorkOrders();

                        await ViewWorkFeatures(null, newWorkOrder, false);
                    });
                }
            }
        }
        
        /// <summary>
        /// Restores the work order and work point visibility flags that were saved before the
        /// multi-select panel was shown.
        /// </summary>
        private void ResetLeftPanelToStateBeforeShowingMultipleSelectPanel()
        {
            WorkOrdersVisible = IsWorkOrdersVisiblePreviousState;
            WorkPointsVisible = IsWorkPointsVisiblePreviousState;
        }
        
        /// <summary>
        /// Builds the symbol field value. By default it is the task type and the status joined by
        /// SymbolFieldSeparator; a task type with a symbol template overrides this.
        /// workOrderTaskType must not be null, because it is dereferenced before the
        /// null-conditional check.
        /// </summary>
        private string GetSymbolFieldString(WorkOrderTaskType workOrderTaskType, string statusCode)
        {
            string symbolFieldString = workOrderTaskType.WOTaskType + SymbolFieldSeparator + statusCode;
            if (workOrderTaskType?.JsonConfigSettings?.SymbolTemplate != null)
            {
                var symbolTemplate = workOrderTaskType.JsonConfigSettings.SymbolTemplate;
                if (symbolTemplate.Contains("[WorkOrderTaskType]"))
                {
                    symbolTemplate = symbolTemplate.Replace("[WorkOrderTaskType]", workOrderTaskType.WOTaskType);
                }

                if (symbolTemplate.Contains("[WorkFeatureCompletedCode]"))
                {
                    symbolTemplate = symbolTemplate.Replace("[WorkFeatureCompletedCode]", statusCode);
                }

                // Any placeholder still present is removed, working from the last bracket pair
                // backwards. Example: "[WorkOrderTaskType]|[Voltage]|[WorkFeatureCompletedCode]"
                // with type PATROL and status 1 becomes "PATROL|[Voltage]|1" and then "PATROL||1".
                // A ']' with no '[' before it makes Substring throw.
                while (symbolTemplate.Contains("]"))
                {
                    int locationOfEndingbracket = symbolTemplate.LastIndexOf(']');
                    int locationOfStartingBractket = symbolTemplate.LastIndexOf('[');
                    String substringToRemove = symbolTemplate.Substring(locationOfStartingBractket,
                        locationOfEndingbracket - locationOfStartingBractket + 1);
                    symbolTemplate = symbolTemplate.Replace(substringToRemove, string.Empty);
                }

                // Removing placeholders leaves empty slots, so repeated pipes are collapsed:
                // "PATROL||1" becomes "PATROL|1".
                while (symbolTemplate.Contains("||"))
                {
                    symbolTemplate = symbolTemplate.Replace("||", "|");
                }

                // Pipes left at either end by a placeholder removed there are trimmed off.
                symbolTemplate = symbolTemplate.Trim(new char[]
                {
                    '|'
                });
                // The pipes are changed to the separator on the tool held by ApplicationManager,
                // not this instance's SymbolFieldSeparator. With "_" as the separator, the example
                // ends as "PATROL_1".
                symbolTemplate =
                    symbolTemplate.Replace("|",
                        CyroRex.Components.ApplicationManager
                            .WorkManagementTool.SymbolFieldSeparator);
                symbolFieldString = symbolTemplate;
            }

            return symbolFieldString;
        }

        /// <summary>
        /// Handles an edit chosen on the map. A segmented line work order that includes completed
        /// work features goes to FlipWorkStatus; everything else goes to DisplayWorkflow.
        /// </summary>
        private async Task EditSelectedFeature(Feature editFeature)
        {
            try
            {
                // Zooming is turned off only while FindWorkOrder runs. If FindWorkOrder throws,
                // the flag stays false, because it is set back to true only afterwards.
                m_ZoomToExtent = false;
                FindWorkOrder(editFeature);

                m_ZoomToExtent = true;


                // The task type GlobalID is read from the column that matches the geometry type.
                // Anything that is not a polyline or a point, including a null geometry, falls
                // through to the polygon column. A null or malformed value throws.
                var workOrderTaskTypeGlobalId = (editFeature.Geometry?.GeometryType == GeometryType.Polyline)
                    ? Guid.Parse(editFeature.Attributes[WorkOrderLine_WorkOrderTaskType_GlobalID].ToString())
                    : (editFeature.Geometry?.GeometryType == GeometryType.Point)
                        ? Guid.Parse(editFeature.Attributes[WorkOrderPoint_WorkOrderTaskType_GlobalID]
                            .ToString())
                        : Guid.Parse(editFeature.Attributes[WorkOrderPolygon_WorkOrderTaskType_GlobalID]
                            .ToString());

                // First throws when no loaded task type matches. The catch below reports that
                // error.
                var workOrderTaskType = m_WorkOrderTaskTypes.First(w => w.GlobalId == workOrderTaskTypeGlobalId);

                //if the edit clicked geometry is line , we allow to expand out to work feature (line end on click) for editing for the complete work order
                //Line work order and configured to  do segment
                if (SelectedWorkOrder.IncludeCompletedWorkFeatures && editFeature.Geometry?.GeometryType == GeometryType.Polyline && workOrderTaskType.DoSegment)
                {
                    // Work features are loaded only when none are present yet, so the OBJECTID
                    // lookup has something to search.
                    if (!SelectedWorkOrder.WorkFeatures.Any())
                    {
                        await LoadWorkFeaturesForWorkOrder(SelectedWorkOrder, false);
                    }

                    // The work feature is matched to the clicked feature by OBJECTID. If none
                    // matches, FirstOrDefault passes null.
                    SetSelectedWorkFeature(SelectedWorkOrder.WorkFeatures.FirstOrDefault(a =>
                        a.ObjectId == Convert.ToInt32(editFeature.Attributes["OBJECTID"].ToString())));

                    await FlipWorkStatus();
                }
                else
                {
                    await DisplayWorkflow(editFeature);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown to the user, not rethrown, so callers never see this
                // method fault.
                nlogLogger.Error(ex, ex.StackTrace);
                CyroRex.Components.EFMessenger.ShowAndLogExceptions(ex);
            }
            finally
            {
                // Busy state and map edit mode are cleared whether or not the edit succeeded.
                this.IsBusy = false;
                this.EditWorkFeatureFromMap(null);
            }
        }

    }
}
