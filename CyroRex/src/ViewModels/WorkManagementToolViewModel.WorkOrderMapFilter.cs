/*
 * Narrows the map's work feature layers to the work orders in view, then redraws emphasis for
 * them. A single SQL-style filter is built from either the filtered work orders' global ids or the
 * helicopter patrol circuit id. It is optionally narrowed by feature class, then applied to the
 * point, line and polygon layers whose names come from configuration and the work orders
 * geodatabase file name. The map selection, the emphasis list and two command enable flags are
 * reset first and set again as the filter is built. The names of the layers found are collected
 * before RenderEmphasizeMyWorkAsync runs.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CyroRex.Components;
using static CyroRex.Components.ConfigManager;
using Xamarin.Forms;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using Esri.ArcGISRuntime.Data;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using Syncfusion.SfDataGrid.XForms;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        // Selector between adding work order and adding related features
        public enum EditingType { AddAdhocWorkOrder, AddAdhocWorkOrderFeatures, AddWorkFeature, EditWorkFeature, MoveWorkFeature, AddChildWorkOrders, AddAdditionalWorkAsset, SplitWorkFeature }

        /// <summary>
        /// Each call assigns a fresh definition expression to every layer it finds, so calls do not
        /// add to earlier filters.
        /// </summary>
        public async Task UpdateMapWithCurrentWorkOrdersAsync()
        {
            ApplicationManager.MainMapView.Map.ClearSelection();
            // The emphasis list is rebuilt below from only the layers found in this pass, so names
            // from an earlier call must not linger.
            LayersForEmphasis.Clear();

            // Both commands start disabled and are turned back on only when the filter can match
            // records: a non-empty id list, or the circuit branch.
            EditWorkFeatureFromMapCommand.IsEnabled = false;
            CompleteMultipleWorkFeaturesCommand.IsEnabled = false;

            string expression = string.Empty;

            // Helicopter patrol circuit has no work order global Ids.
            if (HelicopterPatrolCircuitId == string.Empty || !DisplayCurrentWorkOrdersOnly)
            {
                // This branch runs when no circuit id is set or when all filtered work orders are
                // shown; a null circuit id is not equal to string.Empty, so with current-only
                // display it takes the circuit branch instead.
                foreach (WorkOrder workOrder in FilteredWorkOrders)
                {
                    // With current-only display every work order except the selected one is
                    // skipped, so the list holds at most that one order.
                    if (DisplayCurrentWorkOrdersOnly && (workOrder != SelectedWorkOrder))
                        continue;

                    // The first id opens the clause and later ids are comma-separated; for orders
                    // a and b the result is upper(field) in ('{A}','{B}'), braced and upper-cased
                    // to match the upper() applied to the stored value.
                    if (expression == string.Empty)
                        expression += $"upper({WorkOrderPoint_WorkOrder_GlobalID}) in (";
                    else
                        expression += ",";

                    expression += "'{" + workOrder.GlobalId.ToString().ToUpper() + "}'";
                }

                // When no work order qualifies, 1=2 matches nothing, hiding every work feature,
                // and the edit command stays disabled.
                if (expression == string.Empty)
                    expression = "1=2";     // return no records
                else
                {
                    expression += ")";
                    EditWorkFeatureFromMapCommand.IsEnabled = true;
                }
            } else
            {
                // Single quotes in the id are doubled, so A'B becomes 'A''B'; a null id
                // interpolates as empty text, giving circuit_id = ''.
                expression = $"circuit_id = '{HelicopterPatrolCircuitId?.Replace("'", "''")}'";
                EditWorkFeatureFromMapCommand.IsEnabled = true;
                // This is only true for a non-blank circuit id.
                CompleteMultipleWorkFeaturesCommand.IsEnabled = !string.IsNullOrWhiteSpace(HelicopterPatrolCircuitId);
            }

            // Filter based on work feature type.
            if(WorkOrderOpen)
            {
                SetWorkOrderTaskTypeConfigSettings();

                // The feature class test is joined with and, so on the 1=2 path the combined
                // expression still matches nothing.
                if (SelectedWorkPointFilter != FilterAll)
                {
                    expression += $" and FEATURE_CLASS_NAME in ('{SelectedWorkPointFilter?.Replace("'", "''")}')";
                }
            }
            

            Layer layer1 = null;
            Layer layer2 = null;
            Layer layer3 = null;
            // The busy flag is captured before polling so it can be put back once a layer appears,
            // rather than left true by the wait below.
            bool isBusy = IsBusy;

            while (true)
            {
                // Each layer name is the configured prefix without spaces, then the geodatabase
                // file name with GdbPrefix removed, then the geometry suffix; prefix 'Work ', file
                // Gdb_North.geodatabase and GdbPrefix 'Gdb_' give WorkNorthWorkOrderPoint.
                string workOrdersGdbName = Path.GetFileNameWithoutExtension(m_WorkOrdersGdbPathAndName);

                string layerName =
                     $"{ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)}" +
                     $"{workOrdersGdbName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)}" +
                     $"{"WorkOrderPoint".Replace(" ", string.Empty)}";
                // A missing layer leaves the variable null and is skipped; every layer that exists
                // gets the same expression.
                layer1 = ApplicationManager.MainMapView.Map.OperationalLayers[layerName];
                if (layer1 != null)
                {
                    ((FeatureLayer)layer1).DefinitionExpression = string.Empty;
                    ((FeatureLayer)layer1).DefinitionExpression = expression;
                    LayersForEmphasis.Add(layerName);
                }

                layerName =
                     $"{ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)}" +
                     $"{workOrdersGdbName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)}" +
                     $"{"WorkOrderLine".Replace(" ", string.Empty)}";
                layer2 = ApplicationManager.MainMapView.Map.OperationalLayers[layerName];
                if (layer2 != null)
                {
                    ((FeatureLayer)layer2).DefinitionExpression = expression;
                    LayersForEmphasis.Add(layerName);
                }

                layerName =
                     $"{ConfigManager.WorkManagementToolSettings.WorkFeatureMapLayerPrefix.Replace(" ", string.Empty)}" +
                     $"{workOrdersGdbName.Replace(ConfigManager.WorkManagementToolSettings.GdbPrefix, string.Empty)}" +
                     $"{"WorkOrderPolygon".Replace(" ", string.Empty)}";
                layer3 = ApplicationManager.MainMapView.Map.OperationalLayers[layerName];
                if (layer3 != null)
                {
                    ((FeatureLayer)layer3).DefinitionExpression = expression;
                    LayersForEmphasis.Add(layerName);
                }

                // The loop ends as soon as any one of the three layers is present; if none is, it
                // shows a wait message and tries again every second with no limit on retries.
                if (layer1 != null || layer2 != null || layer3 != null)
                {
                    IsBusy = isBusy;
                    break;
                }

                IsBusy = true;
                BusyContent = "Waiting for work feature layers to load ...";

                // flag that we are waiting while layers are still loading ...
                await Task.Delay(1000);
            }

            // Runs only after the filter has been applied to the layers found in this pass.
            await RenderEmphasizeMyWorkAsync();
        }
    }
}
