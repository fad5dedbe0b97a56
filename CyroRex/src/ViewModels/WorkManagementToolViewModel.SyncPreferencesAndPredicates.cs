/*
 * Supplies the work-management view model with the features that are not the current user's work,
 * per-portal-group sync preferences, local geodatabase table lookups, and small predicates and
 * grouping selectors for LINQ queries. The not-my-work query walks the emphasis layers and reads
 * each feature's work-order global id. It then checks that id against the loaded WorkOrders list
 * through IsMyWorkOrder. The predicates and selectors read SelectedWorkOrder, SelectedWorkFeature
 * or SelectedMultiSelectObject, so those must be set before the predicates run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Essentials;

using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;

using CyroRex.Interfaces;
using CyroRex.Utils;

using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Components;

using CyroRex.Views;
using CyroRex.Views.WorkManagement;
using CyroRex.Views.WorkManagement.WorkFlow;


using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;

using System.Net.Http;
using System.Net.Http.Headers;


using Newtonsoft.Json.Linq;


using FFImageLoading;

namespace CyroRex.ViewModels
{
    public partial class WorkManagementToolViewModel : OfflineToolViewModel
    {
        private async Task<List<Feature>> GetNotMyWorkFeaturesAsync()
        {
            List<Feature> features = new List<Feature>();

            List<string> workOrderGlobalIdFieldNames = new List<string>();
            workOrderGlobalIdFieldNames.Add(WorkOrderPoint_WorkOrder_GlobalID);
            workOrderGlobalIdFieldNames.Add(WorkOrderLine_WorkOrder_GlobalID);
            workOrderGlobalIdFieldNames.Add(WorkOrderPolygon_WorkOrder_GlobalID);


            // Layers are visited in LayersForEmphasis order, and each one's matching features are
            // appended, so the result is ordered by layer and then by query order.
            foreach (string layerName in LayersForEmphasis)
            {
                FeatureLayer featureLayer = null;
                FeatureTable featureTable = null;
                string sqlExpression = null;

                // A missing layer or a failed cast is swallowed here, leaving featureTable null so
                // that layer is skipped rather than aborting the whole scan.
                try
                {
                    featureLayer = (FeatureLayer)ApplicationManager.MainMapView.Map.OperationalLayers[layerName];
                    featureTable = (FeatureTable)featureLayer.FeatureTable;
                }
                catch { }

                if (featureTable != null)
                {
                    sqlExpression = featureLayer.DefinitionExpression;
                    // An empty definition expression becomes "1=1", so every row of the table is
                    // queried instead of passing an empty where clause.
                    if (String.IsNullOrEmpty(sqlExpression))
                        sqlExpression = "1=1";

                    QueryParameters queryParams = new QueryParameters();
                    queryParams.ReturnGeometry = true;
                    queryParams.WhereClause = sqlExpression;

                    var serverQueryResult = await featureTable.QueryFeaturesAsync(queryParams);

                    foreach (Feature feature in serverQueryResult)
                    {
                        string woGlobalId = null;

                        // The point, line and polygon work-order id fields are tried in that
                        // order, and the first non-empty value wins. A null attribute value makes
                        // ToString throw, which is caught, so the next field name is tried.
                        foreach (var globalIdFieldName in workOrderGlobalIdFieldNames)
                        {
                            if (feature.Attributes.ContainsKey(globalIdFieldName))
                            {
                                try { woGlobalId = feature.Attributes[globalIdFieldName].ToString(); } catch { }
                                if (!String.IsNullOrEmpty(woGlobalId))
                                    break;
                            }
                        }

                        // A feature with no readable work-order id gives null, which IsMyWorkOrder
                        // treats as not mine, so such features are included.
                        if (!IsMyWorkOrder(woGlobalId))
                        {
                            features.Add(feature);
                        }
                    }
                }
            }

            return features;
        }

        /// <summary>
        /// Returns true only when some work order in WorkOrders has the same global id and is
        /// assigned to the current user. Null or empty input returns false.
        /// </summary>
        private bool IsMyWorkOrder(string woGlobalId)
        {
            bool ret = false;

            if (!String.IsNullOrEmpty(woGlobalId))
            {
                // Both sides are lower-cased so the match ignores case. For example, "ABC-1"
                // matches a GlobalId whose string form is "abc-1".
                string woGlobalIdStr = woGlobalId.ToLower();

                foreach (WorkOrder wo in WorkOrders)
                {
                    if (wo.GlobalId.ToString().ToLower().Equals(woGlobalIdStr))
                    {
                        // A matching but unassigned work order does not stop the loop, so a later
                        // entry with the same id can still return true.
                        if (wo.IsAssignedToCurrentUser)
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }

            return ret;
        }




        protected override async Task<bool> ProcessRetrievedGeodatabaseAsync(Geodatabase geodatabase, EFGenerateGeodatabaseJob generateGeodatabaseJob)
        {
            return await ProcessRetrievedGeodatabaseOriginalMethodAsync(geodatabase, generateGeodatabaseJob);
        }

        protected override async Task SyncOfflineDB()
        {
            return;
        }





        private void SetLastSyncDate()
        {
            // Keys are prefixed with the selected portal group id, giving each group its own
            // last-sync value.
            Preferences.Set(ApplicationManager.SelectedPortalGroupId + "-LastSyncDate", DateTime.Now);
        }

        private DateTime GetLastSyncDate()
        {
            // DateTime.MinValue is returned when no sync has been recorded for the current group.
            return Preferences.Get(ApplicationManager.SelectedPortalGroupId + "-LastSyncDate", DateTime.MinValue);
        }

        private void SetModifiedWorkOrders(string modifiedWorkOrderIds = null)
        {
            Preferences.Set(ApplicationManager.SelectedPortalGroupId + "-ModifiedWorkOrders", modifiedWorkOrderIds);
        }

        private string GetModifiedWorkOrders()
        {
            // Returns null when no modified work-order list has been stored for the current group.
            return Preferences.Get(ApplicationManager.SelectedPortalGroupId + "-ModifiedWorkOrders", null);
        }


        /// <summary>
        /// Static, so one logger instance is shared by every view model instance and is resolved
        /// through DependencyService when the type is first initialized.
        /// </summary>
        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\jdoe.JDOE-PC\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\ViewModels\\WorkManagementToolViewModel.cs");

        private GeodatabaseFeatureTable GetWorkOrderPointsTable()
        {
            // Each table getter looks up a table by its fixed name in m_WorkGeodatabase, so that
            // geodatabase must be loaded first.
            return m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPoint");
        }

        private GeodatabaseFeatureTable GetWorkOrderLinesTable()
        {
            return m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderLine");
        }

        private GeodatabaseFeatureTable GetWorkOrderPolygonsTable()
        {
            return m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrderPolygon");
        }

        private WorkOrderType GetWOTTypeForCurentWorkOrder()
        {
            return GetWorkOrderTypeForWorkOrder(SelectedWorkOrder);
        }

        private bool WOTGlobalIdEqualsSelectedWorkOrderTypeGlobalId(WorkOrderType wt)
        {
            // Throws if SelectedWorkOrder is null, and the same holds for the other predicates
            // comparing against SelectedWorkOrder.
            return wt.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID;
        }

        private object GetSymbolCodedAsString2(Feature wp)
        {
            return wp.Attributes[WorkOrderLine_Symbol_Field];
        }

        private KeyValuePair<string, double> LineFeatureWithSameSymbolLength(IGrouping<object, Feature> f)
        {
            // The key is the symbol text before the first SymbolFieldSeparator, or the whole text
            // when there is no separator, or empty for a null key. The value is the summed
            // geodesic length in feet of all lines in the group. For example, two lines of 100 ft
            // and 50 ft under one symbol give 150.
            return new KeyValuePair<string, double>
                (
                    (f.Key == null) ? string.Empty : f.Key.ToString().Contains(SymbolFieldSeparator) ? f.Key.ToString().Split(SymbolFieldSeparator, StringSplitOptions.None)[0] : f.Key.ToString(),
                    f.Sum(c => GeometryEngine.LengthGeodetic(c.Geometry, LinearUnits.Feet, GeodeticCurveType.Geodesic))
                );
        }

        private object GetSymbolCodedAsString3(Feature wp)
        {
            return wp.Attributes[WorkOrderLine_Symbol_Field];
        }

        private KeyValuePair<string, double> LineFeatureWithSameSymbolLengthPct(IGrouping<object, Feature> f)
        {
            return new KeyValuePair<string, double>
                (
                    (f.Key == null) ? string.Empty : f.Key.ToString().Contains(SymbolFieldSeparator) ? f.Key.ToString().Split(SymbolFieldSeparator, StringSplitOptions.None)[0] : f.Key.ToString(),
                    f.Sum(c => GeometryEngine.LengthGeodetic(c.Geometry, LinearUnits.Feet, GeodeticCurveType.Geodesic))
                );
        }







        private object GetSymbolCodedAsString0(Feature fc)
        {
            return fc.Attributes[WorkOrderPoint_Symbol_Field];
        }

        private KeyValuePair<object, int> AdhocFeatureWithSameStatus(IGrouping<object, Feature> f)
        {
            // Unlike the line selectors, a key without a separator is kept as the original object
            // rather than a string, and the value is the number of features in the group.
            return new KeyValuePair<object, int>
                (
                    (f.Key == null) ? string.Empty : f.Key.ToString().Contains(SymbolFieldSeparator) ? f.Key.ToString().Split(SymbolFieldSeparator, StringSplitOptions.None)[0] : f.Key,
                    f.Count()
                );
        }

        private GeodatabaseFeatureTable GetWorkOrderTable()
        {
            return m_LocalGDBStallion.GetGeodatabaseFeatureTable(m_WorkGeodatabase, "WorkOrder");
        }

        private bool WOTTableGlobalIdEqualsSelWOGlobalId(WorkOrderType x)
        {
            return x.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID;
        }

        private bool WFStatusComplete(WorkFeature y)
        {
            return y.Status == WorkFeatureCompleteCodedValue;
        }

        private bool WOTTypeWTTGlobalIdEqualsSelMSOHeader(WorkOrderTaskType w)
        {
            // Compared after upper-casing both sides, so the match ignores case. A null task type
            // or header throws.
            return w.WOTaskType.ToUpper() == SelectedMultiSelectObject.ObjectHeader.ToUpper();
        }

        private bool WOTTglobalIdEqualsWFWOTTglobalId(WorkOrderTaskType w)
        {
            // Matches a task type to the currently selected work feature's task type id, so
            // SelectedWorkFeature must be set.
            return w.GlobalId == SelectedWorkFeature.WorkOrderTaskTypeGlobalID;
        }

        private bool MatchWOTGlobalIdWithSel(WorkOrderType wt)
        {
            return wt.GlobalId == SelectedWorkOrder.WorkOrderTypeGlobalID;
        }
    }
}
