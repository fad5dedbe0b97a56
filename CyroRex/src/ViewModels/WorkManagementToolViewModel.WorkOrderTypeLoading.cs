/*
 * Loads the work order type, task type and activity code lookups from tables in the local work
 * geodatabase, and offers helpers that show the work feature layer and set a work layer's filter.
 * Each loader resets its collection and looks up its table, returning after an info message when
 * the table is absent. It then queries all rows and maps attributes onto model objects, turning
 * nulls into empty strings, zero or false. An exception inside a loader is logged and shown, and
 * ends that load with only the rows added so far. SetWorkFeatureLayerVisibility finishes by
 * refiltering the map through UpdateMapWithCurrentWorkOrdersAsync.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Newtonsoft.Json;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
  public partial class WorkManagementToolViewModel : OfflineToolViewModel
  {
    private async Task SetWorkFeatureLayerVisibility()
    {
      // The lookup matches the layer name exactly against the configured prefix, so it returns
      // null when no layer has that name, and the visibility change is then skipped.
      Layer workFeatureLayer = ApplicationManager.MainMapView.Map.OperationalLayers.FirstOrDefault(l => l.Name == ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix);

      if (workFeatureLayer != null)
        EFEventManager.LayerVisibilityChanged(this, workFeatureLayer.Name, true, true); 
      // The refilter runs even when no matching layer was found.
      await UpdateMapWithCurrentWorkOrdersAsync();
    }

    /// <summary>
    /// Applies the given where clause to the layer unless current-only display is on and workOrder
    /// is not the selected order, in which case 1=2 hides every feature. The layer must be a
    /// FeatureLayer, since the as cast yields null otherwise and the assignments below would throw.
    /// </summary>
    private void SetWorkLayerDefinition(Layer layer, WorkOrder workOrder, string globalIdWhereClause)
    {
      FeatureLayer workFeatureLayer = layer as FeatureLayer;

      // Equivalent to: current-only display is off, or this is the selected work order.
      if ((DisplayCurrentWorkOrdersOnly && SelectedWorkOrder == workOrder) || !DisplayCurrentWorkOrdersOnly)
      {        
        workFeatureLayer.DefinitionExpression = globalIdWhereClause;
      }
      else
      {
        workFeatureLayer.DefinitionExpression = "1=2";
      }
    }


    /// <summary>
    /// Rebuilds m_WorkOrderTypes from every row of the work order type table, sorted by type name.
    /// </summary>
    private async Task LoadWorkOrderTypes()
    {
      try
      {
        //
        // This is now fully populated from internal gdb
        //        
        BusyContent = "Loading work order types ...";
        // Cleared before the table lookup, so a missing table or an early failure leaves the list
        // empty or partial rather than holding the previous load.
        m_WorkOrderTypes.Clear();

        GeodatabaseFeatureTable workOrderTypeTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderTypeLayer);
        if (workOrderTypeTable == null)
        {
          await EFMessenger.infoMsg("Unable to find work order type table in geodatabase ...");

          return;
        }

        //
        // Query
        //
        string whereClause = "1 = 1";
        // OrderBy compares the raw attribute values with the default comparer, so null type names
        // sort first; ToList materialises the sorted rows before the loop.
        foreach (Feature feature in (await m_LocalGDBStallion.QueryFeatureTable(workOrderTypeTable, whereClause)).OrderBy(p => p.Attributes[WorkOrderType_WOType]).ToList())
        {
          // bool_Value is shared by all flag fields, but each TryParse writes it just before it is
          // read.
          bool bool_Value;
          // A default settings object with an empty DisplayField dictionary keeps the ContainsKey
          // lookups below working when the row has no JSON config.
          WorkOrderTypeSettings workOrderTypeConfig = new WorkOrderTypeSettings();
          workOrderTypeConfig.DisplayField = new Dictionary<string, string>();

          if (feature.Attributes[WorkOrderType_JsonConfig] != null && !string.IsNullOrEmpty(feature.Attributes[WorkOrderType_JsonConfig].ToString()))
          {
            // A non-empty JSON config replaces the default object entirely, so DisplayField and
            // Units then come from the deserialised settings.
            workOrderTypeConfig = (WorkOrderTypeSettings)JsonConvert.DeserializeObject(feature.Attributes[WorkOrderType_JsonConfig].ToString(), typeof(WorkOrderTypeSettings));
          }

          // Text fields map null to an empty string; flag fields pass the attribute's text to
          // Boolean.TryParse, so True or true gives true while null, 1 or Yes give false. Units
          // falls back to Imperial when the config has none. GlobalId is cast directly, so a null
          // or non-Guid value throws and ends the load.
          m_WorkOrderTypes.Add(new WorkOrderType()
          {
            JsonConfig = workOrderTypeConfig,
            GlobalId = (Guid)feature.Attributes[WorkOrderType_GlobalId],
            WOType = feature.Attributes[WorkOrderType_WOType] == null ? string.Empty : feature.Attributes[WorkOrderType_WOType].ToString(),
            Description = feature.Attributes[WorkOrderType_Description] == null ? string.Empty : feature.Attributes[WorkOrderType_Description].ToString(),
            AreaFeatureClassName = feature.Attributes[WorkOrderType_AreaFeatureClassName] == null ? string.Empty : feature.Attributes[WorkOrderType_AreaFeatureClassName].ToString(),
            AreaDefinitionQuery = feature.Attributes[WorkOrderType_AreaDefinitionQuery] == null ? string.Empty : feature.Attributes[WorkOrderType_AreaDefinitionQuery].ToString(),
            // Json            
            DisplayField1 = workOrderTypeConfig.DisplayField.ContainsKey(WorkOrderType_DisplayField1) ? workOrderTypeConfig.DisplayField[WorkOrderType_DisplayField1] : string.Empty,
            DisplayField2 = workOrderTypeConfig.DisplayField.ContainsKey(WorkOrderType_DisplayField2) ? workOrderTypeConfig.DisplayField[WorkOrderType_DisplayField2] : string.Empty,
            DisplayField3 = workOrderTypeConfig.DisplayField.ContainsKey(WorkOrderType_DisplayField3) ? workOrderTypeConfig.DisplayField[WorkOrderType_DisplayField3] : string.Empty,
            Units = workOrderTypeConfig.Units != null ? workOrderTypeConfig.Units : "Imperial",
            // End Json
            CreationType = feature.Attributes[WorkOrderType_CreationType] == null ? string.Empty : feature.Attributes[WorkOrderType_CreationType].ToString(),
            CanCreateAdHocWorkOrder = feature.Attributes[WorkOrderType_CanCreateAdHocWorkOrder] != null && Boolean.TryParse(feature.Attributes[WorkOrderType_CanCreateAdHocWorkOrder].ToString(), out bool_Value) ? bool_Value : false,
            CanCreateChildWorkOrders = feature.Attributes[WorkOrderType_CanCreateChildWorkOrders] != null && Boolean.TryParse(feature.Attributes[WorkOrderType_CanCreateChildWorkOrders].ToString(), out bool_Value) ? bool_Value : false,
            CanComplete = feature.Attributes[WorkOrderType_CanComplete] != null && Boolean.TryParse(feature.Attributes[WorkOrderType_CanComplete].ToString(), out bool_Value) ? bool_Value : false,
            AutoSaveStartDate = feature.Attributes[WorkOrderType_AutoSaveStartDate] != null && Boolean.TryParse(feature.Attributes[WorkOrderType_AutoSaveStartDate].ToString(), out bool_Value) ? bool_Value : false,
            AutoSaveEndDate = feature.Attributes[WorkOrderType_AutoSaveEndDate] != null && Boolean.TryParse(feature.Attributes[WorkOrderType_AutoSaveEndDate].ToString(), out bool_Value) ? bool_Value : false,
            DisableWorkPriorToStartDate = feature.Attributes[WorkOrderType_DisableWorkPriorToStartDate] != null && Boolean.TryParse(feature.Attributes[WorkOrderType_DisableWorkPriorToStartDate].ToString(), out bool_Value) ? bool_Value : false,
            WorkOrderFieldJSON = feature.Attributes[WorkOrderType_WorkOrderFieldJSON] == null ? string.Empty : feature.Attributes[WorkOrderType_WorkOrderFieldJSON].ToString()
          });          
        }        
      }
      catch (Exception ex)
      {
        // The exception is logged with its stack trace before being shown; rows after the failing
        // one are not loaded.
        nlogLogger.Error(ex, ex.StackTrace);

        EFMessenger.ShowAndLogExceptions(ex, "", false);
      }
    }

    /// <summary>
    /// Finds the attribute named ONE_CLICK_COMPLETE in any letter case and reads it as a short.
    /// With the field absent or unreadable the result is true, and a stored 1 gives false.
    /// </summary>
    private bool GetCanOneClickComplete(Feature workOrderTaskType)
    {
      short intValue = 0;

      foreach (string field in workOrderTaskType.Attributes.Keys)
      {
        if (field.ToUpper().Equals("ONE_CLICK_COMPLETE"))
        {
          try
          {
            // The cast unboxes, so it succeeds only for a boxed short; a null, an int or any other
            // type throws, is swallowed, and leaves intValue at 0.
            intValue = (short)workOrderTaskType.Attributes[field];
          }
          catch (Exception)
          {
          }
        }
      }

      return intValue == 0; // 0 = true, 1 = false
    }

    /// <summary>
    /// Rebuilds m_WorkOrderTaskTypes from every task type row, sorted by task type name, and
    /// records each type's one-click-complete flag by global id.
    /// </summary>
    private async Task LoadWorkOrderTaskTypes()
    {
      try
      {
        //
        // This is fully populated from internal gdb
        //
        BusyContent = "Loading work order task types ...";
        // Only the list is cleared; the one-click map keeps keys from earlier loads, and rows
        // loaded again overwrite their entries.
        m_WorkOrderTaskTypes.Clear();

        GeodatabaseFeatureTable workOrderTaskTypeTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderTaskTypeLayer);
        if (workOrderTaskTypeTable == null)
        {
          await EFMessenger.infoMsg("Unable to find work order task type table in geodatabase ...");

          return;
        }

        //
        // Query
        //
        foreach (Feature feature in (await m_LocalGDBStallion.QueryFeatureTable(workOrderTaskTypeTable, "1 = 1")).OrderBy(p => p.Attributes[WorkOrderTaskType_WOTaskType]).ToList())
        {
          bool bool_Value;
          // Both global ids are cast directly, so each must be a non-null Guid. Numeric fields go
          // through their text and Convert, so null gives 0 but text that does not parse throws
          // and stops the load. Flags, OneClickComplete included, use Boolean.TryParse on the
          // attribute text as in the type loader.
          WorkOrderTaskType workOrderType = new WorkOrderTaskType() {
            GlobalId = (Guid)feature.Attributes[WorkOrderTaskType_GlobalId],
            WorkOrderTypeGlobalId = (Guid)feature.Attributes[WorkOrderTaskType_WorkOrderTypeGlobalId],
            WOTaskType = feature.Attributes[WorkOrderTaskType_WOTaskType] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_WOTaskType].ToString(),
            Description = feature.Attributes[WorkOrderTaskType_Description] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_Description].ToString(),            
            NewFeatureGeometryType = feature.Attributes[WorkOrderTaskType_NewFeatureGeometryType] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_NewFeatureGeometryType].ToString(),
            NewFeatureDisplayValue = feature.Attributes[WorkOrderTaskType_NewFeatureDisplayValue] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_NewFeatureDisplayValue].ToString(),
            PreCreateFeatures = feature.Attributes[WorkOrderTaskType_PreCreateFeatures] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_PreCreateFeatures].ToString(), out bool_Value) ? bool_Value : false,
            DoSegment = feature.Attributes[WorkOrderTaskType_DoSegment] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_DoSegment].ToString(), out bool_Value) ? bool_Value : false,
            SegmentDistanceMeters = feature.Attributes[WorkOrderTaskType_SegmentDistanceMeters] == null ? 0.0 : Convert.ToDouble(feature.Attributes[WorkOrderTaskType_SegmentDistanceMeters].ToString()),
            DoBreadcrumb = feature.Attributes[WorkOrderTaskType_DoBreadcrumb] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_DoBreadcrumb].ToString(), out bool_Value) ? bool_Value : false,
            GpsBreadcrumbByDefault = feature.Attributes[WorkOrderTaskType_GpsBreadcrumbByDefault] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_GpsBreadcrumbByDefault].ToString(), out bool_Value) ? bool_Value : false,
            BreadcrumbTimeIntervalSeconds = feature.Attributes[WorkOrderTaskType_BreadcrumbTimeIntervalSeconds] == null ? 0 : Convert.ToInt32(feature.Attributes[WorkOrderTaskType_BreadcrumbTimeIntervalSeconds].ToString()),
            BreadrumbDistanceIntervalMeters = feature.Attributes[WorkOrderTaskType_BreadrumbDistanceIntervalMeters] == null ? 0.0 : Convert.ToDouble(feature.Attributes[WorkOrderTaskType_BreadrumbDistanceIntervalMeters].ToString()),
            CenterMapOnLastBreadcrumb = feature.Attributes[WorkOrderTaskType_CenterMapOnLastBreadcrumb] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CenterMapOnLastBreadcrumb].ToString(), out bool_Value) ? bool_Value : false,
            PromptForEquipmentId = feature.Attributes[WorkOrderTaskType_PromptForEquipmentId] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_PromptForEquipmentId].ToString(), out bool_Value) ? bool_Value : false,
            EditMultipleFeatures = feature.Attributes[WorkOrderTaskType_EditMultipleFeatures] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_EditMultipleFeatures].ToString(), out bool_Value) ? bool_Value : false,
            CompleteMultipleFeatures = feature.Attributes[WorkOrderTaskType_CompleteMultipleFeatures] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CompleteMultipleFeatures].ToString(), out bool_Value) ? bool_Value : false,
            UseExternalAttachmentApp = feature.Attributes[WorkOrderTaskType_UseExternalAttachmentApp] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_UseExternalAttachmentApp].ToString(), out bool_Value) ? bool_Value : false,
            AutoReverseGeocode = feature.Attributes[WorkOrderTaskType_AutoReverseGeocode] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_AutoReverseGeocode].ToString(), out bool_Value) ? bool_Value : false,
            CanAddWorkFeatures = feature.Attributes[WorkOrderTaskType_CanAddWorkFeatures] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CanAddWorkFeatures].ToString(), out bool_Value) ? bool_Value : false,
            CanMoveWorkFeatures = feature.Attributes[WorkOrderTaskType_CanMoveWorkFeatures] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CanMoveWorkFeatures].ToString(), out bool_Value) ? bool_Value : false,
            CanDeleteWorkFeatures = feature.Attributes[WorkOrderTaskType_CanDeleteWorkFeatures] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CanDeleteWorkFeatures].ToString(), out bool_Value) ? bool_Value : false,
            CanEditCompletedWork = feature.Attributes[WorkOrderTaskType_CanEditCompletedWork] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CanEditCompletedWork].ToString(), out bool_Value) ? bool_Value : false,
            AttributePanelOpen = feature.Attributes[WorkOrderTaskType_AttributePanelOpen] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_AttributePanelOpen].ToString(), out bool_Value) ? bool_Value : false,
            OneClickComplete = feature.Attributes[WorkOrderTaskType_OneClickComplete] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_OneClickComplete].ToString(), out bool_Value) ? bool_Value : false,
            UseQueryQueryString = feature.Attributes[WorkOrderTaskType_UseQueryQueryString] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_UseQueryQueryString].ToString(),
            IdQueryField = feature.Attributes[WorkOrderTaskType_IdQueryField] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_IdQueryField].ToString(),
            SortField = feature.Attributes[WorkOrderTaskType_SortField] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_SortField].ToString(),
            CanAddWorkAssets = feature.Attributes[WorkOrderTaskType_CanAddWorkAssets] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_CanAddWorkAssets].ToString(), out bool_Value) ? bool_Value : false,
            AutoCompletePatrolSegments = feature.Attributes[WorkOrderTaskType_AutoCompletePatrolSegments] != null && Boolean.TryParse(feature.Attributes[WorkOrderTaskType_AutoCompletePatrolSegments].ToString(), out bool_Value) ? bool_Value : false,
            JsonConfig = feature.Attributes[WorkOrderTaskType_JsonConfig] == null ? string.Empty : feature.Attributes[WorkOrderTaskType_JsonConfig].ToString()
          };
                    
          // Writing the map through its indexer means a repeated global id overwrites the entry
          // instead of throwing, while the list keeps both rows.
          m_WorkOrderTaskTypes.Add(workOrderType);  
          
          //
          // This map is used for work order report generation
          //
          WorkTaskTypeOneClickCompleteMap[workOrderType.GlobalId] = workOrderType.OneClickComplete;
        }
      }
      catch (Exception ex)
      {
        nlogLogger.Error(ex, ex.StackTrace);

        EFMessenger.ShowAndLogExceptions(ex, "", false);
      }
    } 
    
    /// <summary>
    /// Rebuilds the activity code lookup that maps each code to its description.
    /// </summary>
    private async Task LoadWorkOrderActivityCodes()
    {
      try
      {
        //
        // This is fully populated from internal gdb
        //
        WorkOrderActivityCodes = new Dictionary<string, string>();
        // A fresh dictionary is assigned before the table lookup, so a missing table leaves the
        // lookup empty rather than null or stale.
        GeodatabaseFeatureTable workOrderActivityCodeTable = m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, WorkOrderActivityCodeLayer);
        if (workOrderActivityCodeTable == null)
        {
          await EFMessenger.infoMsg("Unable to find work order activity code table in geodatabase ...");

          return;
        }


        // Unlike the other loaders, this one passes an empty where clause and does not sort the
        // rows.
        foreach (Feature feature in (await m_LocalGDBStallion.QueryFeatureTable(workOrderActivityCodeTable, string.Empty)).ToList())
        {          
          // Add throws on a repeated code, and ToString throws on a null code or description;
          // either ends the loop through the catch below, keeping the codes added so far.
          WorkOrderActivityCodes.Add(feature.Attributes[WorkOrderActivityCode_Code].ToString(), feature.Attributes[WorkOrderActivityCode_Description].ToString());         
        }
      }
      catch (Exception ex)
      {
        nlogLogger.Error(ex, ex.StackTrace);

        EFMessenger.ShowAndLogExceptions(ex, "", false);
      }
    }
  }
}
