/*
 * Loads, creates and deletes the asset rows tied to the work feature under review, and keeps the
 * page's Assets collection and its tabs in step with them. LoadWorkAssets queries the asset table
 * for the work feature, builds a header and JSON settings for each row, and then either fills the
 * related-item list from a configured title or walks related results on each matching map layer.
 * CreateWorkAsset adds a new asset row linked to the work feature through the global id field for
 * its geometry type. DeleteAssetTab either deletes the whole work feature and completes m_Tcs, or
 * queues one asset in m_DeletedWorkAssets, which DeleteRemovedAssets later removes from the table.
 * GetWorkFeature resolves the work feature for a point feature, first in the current work order
 * and then across the other work orders.
 */
using AsyncAwaitBestPractices.MVVM;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using CyroRex.ViewModels;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {
        #region FormProperties
        private bool _isExecuteRemoveFromHelicoperPatrolEnabled;
        #endregion FormProperties

        #region WorkFlowViewProperties
        private ValueVM _SelectedMultiselectValue;
        private ValueVM _SingleSelectionValue;
        private bool _IsSingleSelection;
        private bool _ValueSearchTextBoxVisible;
        private string _ValueSearchText;
        private string _MultiSelectValueSearchText;
        private int _totalItemCount;
        private string _AttachmentCountText;
        private bool _AttachmentCountVisible;
        private string _Title;
        private bool _FormIsEnabled;
        private bool _DeleteWorkFeatureVisible;
        #endregion WorkFlowViewProperties

        #region Constants
        private const string WorkOrderFeatureClassRefLayer = "WorkOrderFeatureClassRef";
        private const string FeatureClassRelationshipClassLayer = "FeatureClassRelationship";
        private const string RelationshipToCommentLayer = "RelationshipToComment";
        private const string WorkOrderPointLayer = "WorkOrderPoint";
        private const string WorkOrderLineLayer = "WorkOrderLine";
        private const string WorkOrderPolygonLayer = "WorkOrderPolygon";
        private const string WorkOrderAssetLayer = "WorkOrderAsset";
        private const string WorkOrderLayer = "WorkOrder";
        private const string HyperlinkAttachmentsLayer = "HyperlinkAttachments";
        private const string OutboundQueueLayer = "OutboundQueue";
        /// <summary>
        /// Display value that LoadWorkAssets compares against the work feature; when they match,
        /// the asset delete buttons stay hidden.
        /// </summary>
        private const string MissingWorkDisplayValue = "Missing Work Location";
        private const string WorkOrderAsset = "WorkOrderAsset";
        private const string GlobalIdGuidFieldName = "globalid_guid";
        private const string GlobalIdFieldName = "globalid";
        private const string EmptyCategory = "...";
        private const short WorkPointCompleteCodedValue = 0; 
        private const string WorkPatrolTypeHelicopter = "H";
        private const string WorkPatrolTypeIndividual = "I";        

        #endregion Constants

        #region Fields
        private bool isDisposed = default(bool);
        /// <summary>
        /// DeleteAssetTab completes this with WorkFlowResults after the page is popped, then sets
        /// it to null, since a TaskCompletionSource can be completed only once.
        /// </summary>
        private TaskCompletionSource<WorkFlowResults> m_Tcs;

        /// <summary>
        /// Asset rows for the work feature: LoadWorkAssets queries it, CreateWorkAsset adds to it
        /// and DeleteRemovedAssets deletes from it.
        /// </summary>
        private GeodatabaseFeatureTable m_WorkAssetTable;
        private GeodatabaseFeatureTable m_HyperlinkAttachmentsTable;
        private GeodatabaseFeatureTable m_OutboundQueueGeodatabaseFeatureTable;
        private Feature m_WorkFeature;  // This is the work feature that is being reviewed, measured, reformed, etc..  This is the org feature, not WorkOrderPoint

        public bool LoadingWorkflow;
        private bool Completed;
        private bool Saved;
        private bool HasResults;
        private bool WorkFeatureDeleted;

        private int m_ResultCount;
        private int m_CommentCount;
        private int m_AttachmentCount;
        private EFHierarchicalResultItem _selectedRelatedItem;
        #endregion Fields

        #region Methods

        /// <summary>
        /// Appends to Assets and does not clear it first, so running it twice for the same work
        /// feature adds each row again.
        /// </summary>
        private async Task LoadWorkAssets()
        {
            try
            {
                // Nothing is loaded when there is no work feature or it has no geometry, and
                // Assets stays as it was.
                if (m_WorkFeature?.Geometry == null)
                {
                    // The user was prompted and the work feature removed.
                    return;
                }

                // Sorting the query results by object id keeps the asset order, and with it
                // Assets[0], the same on every load.
                String whereClause = GetAssetFeatureWhereClause(m_WorkFeature);
                var queryResults = await m_GDBStallion.QueryFeatureTable(m_WorkAssetTable, whereClause);

                // Order by ObjectId.
                var orderedFeatures = queryResults.OrderBy(f => f.Attributes[m_WorkAssetTable.ObjectIdField]);

                foreach (Feature feature in orderedFeatures)
                {
                    // The delete button is shown only for a row linked to no asset (asset global
                    // id null, and asset key null or empty), and only when the work feature's
                    // display value is not the missing-location value.
                    bool deleteButtonVisible = false;

                    if (feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_GlobalID] == null && (feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_Key] == null || $"{feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_Key]}" == String.Empty)
                        && $"{m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Display_Value]}" != MissingWorkDisplayValue)
                    {
                        deleteButtonVisible = true;
                    }

                    string layerName = String.Empty;

                    // The layer name is looked up only when the row names a feature class;
                    // otherwise it stays empty and the header falls back below.
                    if (feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_FeatureClass_Name] != null)
                    {
                        layerName = await LayerUtils.GetLayerNameForFeature(feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_FeatureClass_Name].ToString(), feature, WorkFlowParams.WorkOrderTaskType.GlobalId.ToString(), WorkFlowParams.WorkOrderFeatureClassRefs);
                    }

                    string assetDisplayValue = layerName;

                    // With no layer name, the header borrows the first loaded asset's layer name,
                    // e.g. "Pole" and object id 12 give "Pole-12"; if no asset is loaded yet or
                    // that name is empty, it becomes "Asset-12".
                    if (String.IsNullOrEmpty(assetDisplayValue))
                    {
                        if (Assets.Count > 0 && Assets[0].LayerName != String.Empty)
                        {
                            assetDisplayValue = Assets[0].LayerName + "-" + feature.Attributes[m_WorkAssetTable.ObjectIdField].ToString();
                        }
                        else
                        {
                            assetDisplayValue = "Asset-" + feature.Attributes[m_WorkAssetTable.ObjectIdField].ToString();
                        }
                    }
                    else
                    {
                        // With a layer name, the header gets the object id ("Pole-12") when
                        // WorkFlowParams.WorkFeatures is null, and otherwise the number of work
                        // features, e.g. three give "Pole-3 Assets".
                        if (WorkFlowParams.WorkFeatures == null)
                        {
                            assetDisplayValue = assetDisplayValue + '-' + feature.Attributes[m_WorkAssetTable.ObjectIdField].ToString();
                        }
                        else
                        {
                            assetDisplayValue = assetDisplayValue + '-' + WorkFlowParams.WorkFeatures.Count().ToString() + " Assets";
                        }                        
                    }

                    // Default settings are kept when the config column is empty or its JSON cannot
                    // be parsed; a parse failure is only logged at Info level and loading goes on.
                    WorkAssetSettings assetSettings = new WorkAssetSettings();
                    // It's possible that this field will be null for older data.
                    if (feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_JSON_Config.ToUpper()] != null)
                    {
                        try
                        {
                            assetSettings = JsonConvert.DeserializeObject<WorkAssetSettings>(feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_JSON_Config].ToString());
                        }
                        catch (Exception ex)
                        {
                            nlogLogger.Info($"Unable to parse the JSON data string.\n{ex}");
                        }
                    }

                    Assets.Add(new WorkAsset(null, "")
                    {
                        Header = assetDisplayValue,
                        ObjectId = Convert.ToInt32(feature.Attributes[m_WorkAssetTable.ObjectIdField].ToString()),
                        LayerName = layerName,
                        GeodatabaseFeature = feature,
                        DeleteButtonVisibility = deleteButtonVisible,
                        WorkOrderCommentResultJson = feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderComment_Result_Json] == null ? null : feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderComment_Result_Json].ToString(),
                        WorkOrderValueResultJson = feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderValue_Result_Json] == null ? null : feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderValue_Result_Json].ToString(),
                        JsonConfigSettings = assetSettings
                    });

                    // An asset row with no feature class name is read as an empty name.
                    var assetName = $"{feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_FeatureClass_Name]}";

                    String layerTitle = EFUtils.MapFeatureClassNameToLayerName(assetName);

                    // The title is read from the first asset in Assets, not from the current row,
                    // so once that asset has a title, every later row takes this branch too.
                    var jsonTitles = Assets.Select(a => a.JsonConfigSettings.Title).FirstOrDefault();

                    if (!String.IsNullOrEmpty(jsonTitles))
                    {
                        List<EFHierarchicalResultItem> addItems = new List<EFHierarchicalResultItem>();
                        addItems.Add(new EFHierarchicalResultItem() { ItemLabel = Assets.Select(a => a.JsonConfigSettings.Title).FirstOrDefault(), ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon, GoBackEnabled = false });                        
                        // The related-item list is replaced by a single non-navigable entry
                        // labelled with the title, and the total count is recomputed to match.
                        CurrentRelatedItems.Clear();
                        addItems.ForEach(delegate (EFHierarchicalResultItem item) { CurrentRelatedItems.Add(item); });                        
                        TotalItemCount = GetTotalItemCount();

                        // Default feature attributes also come from the first asset's JSON
                        // settings and are passed on to PopulateFeatureAttributes.
                        Dictionary<string, object> defaultedFeatureAttributes = Assets.Select(a => a.JsonConfigSettings.FeatureAttributes).FirstOrDefault();

                        PopulateFeatureAttributes(defaultedFeatureAttributes);
                    }
                    else
                    {
                        // Without a title, related results are processed once for each map layer
                        // backed by this row's feature class, so a class shown on two layers is
                        // processed twice.
                        var layersForFeatureClasses = EFUtils.GetMapLayersByFeatureClassName(assetName);

                        WorkOrderFeatureClassRef workOrderFeatureClassRef = LayerUtils.GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(WorkFlowParams.WorkOrderTaskType.GlobalId.ToString(), assetName, WorkFlowParams.WorkOrderFeatureClassRefs);

                        foreach (FeatureLayer layerForFC in layersForFeatureClasses)
                        {
                            string globalId = String.Empty;

                            // When the feature class reference defines no key field, or none is
                            // found, the asset's global id identifies it on the layer; otherwise
                            // the asset key value is used.
                            if (workOrderFeatureClassRef?.FeatureClassKeyFieldName == null || workOrderFeatureClassRef?.FeatureClassKeyFieldName == String.Empty)
                            {
                                globalId = $"{feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_GlobalID]}";
                            }
                            else
                            {
                                globalId = $"{feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_Key]}";
                            }

                            await ProcessRelatedResults(layerForFC, globalId, workOrderFeatureClassRef);
                        }
                    }

                }

                // A lone asset cannot be deleted on its own: DeleteAssetTab deletes the whole work
                // feature instead, so its button is hidden.
                if (Assets.Count == 1)
                {
                    Assets.ToList().ForEach(x => x.DeleteButtonVisibility = false);
                }
            }
            catch (Exception ex)
            {
                // Handle the exception.
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Builds a new asset row for the work feature and binds it to workAsset only after it has
        /// been added to the table; on failure the error is shown and workAsset keeps its old
        /// feature.
        /// </summary>
        private async Task CreateWorkAsset(WorkAsset workAsset)
        {
            try
            {
                Feature newWorkAsset = m_WorkAssetTable.CreateFeature();

                WorkOrderFeatureClassRef foundWoFcRef;

                // The geometry type picks the link field: a polyline links by the line global id,
                // a map point by the point global id, and any other geometry by the polygon global
                // id.
                switch (m_WorkFeature.Geometry)
                {
                    case Polyline _:
                        newWorkAsset.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderLine_GlobalID] = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID];
                        foundWoFcRef = LayerUtils.GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(WorkFlowParams.WorkOrderTaskType.GlobalId.ToString(), m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_WorkOrderTaskType_GlobalID].ToString(), WorkFlowParams.WorkOrderFeatureClassRefs);
                        break;
                    case MapPoint _:
                        newWorkAsset.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPoint_GlobalID] = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID];
                        foundWoFcRef = LayerUtils.GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(WorkFlowParams.WorkOrderTaskType.GlobalId.ToString(), m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_WorkOrderTaskType_GlobalID].ToString(), WorkFlowParams.WorkOrderFeatureClassRefs);
                        break;
                    default:
                        newWorkAsset.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPolygon_GlobalID] = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID];
                        foundWoFcRef = LayerUtils.GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(WorkFlowParams.WorkOrderTaskType.GlobalId.ToString(), m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_WorkOrderTaskType_GlobalID].ToString(), WorkFlowParams.WorkOrderFeatureClassRefs);
                        break;
                }

                // Every existing asset with a feature writes to the same fields, so the last one
                // wins; e.g. with assets for "Pole" then "Span", the new row gets Span's class
                // name and key.
                foreach (WorkAsset asset in Assets)
                {
                    if (asset.GeodatabaseFeature != null)
                    {
                        newWorkAsset.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_FeatureClass_Name] = asset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_FeatureClass_Name].ToString();
                        foundWoFcRef = LayerUtils.GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(WorkFlowParams.WorkOrderTaskType.GlobalId.ToString(), asset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_FeatureClass_Name].ToString(), WorkFlowParams.WorkOrderFeatureClassRefs);

                        // As in LoadWorkAssets, a class without a key field links the asset by
                        // global id, and one with a key field links it by key.
                        if (foundWoFcRef?.FeatureClassKeyFieldName == null || foundWoFcRef?.FeatureClassKeyFieldName == String.Empty)
                        {
                            // A missing global id is stored as Guid.Empty; any other value is cast
                            // straight to Guid, and a failed cast ends in the catch below without
                            // adding the row.
                            newWorkAsset.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_GlobalID] = asset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_GlobalID] == null  ? Guid.Empty : (Guid)asset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_GlobalID];
                        }
                        else
                        {
                            // A missing key is stored as an empty string, not null.
                            newWorkAsset.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_Key] = asset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_Key] == null ? String.Empty : asset.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_Asset_Key].ToString();
                        }
                    }
                }

                await m_WorkAssetTable.AddFeatureAsync(newWorkAsset);

                workAsset.GeodatabaseFeature = newWorkAsset;
            }
            catch (Exception ex)
            {
                // Handle the exception.
                EFMessenger.ShowAndLogExceptions(ex);
                return;
            }
        }        

        /// <summary>
        /// Removes queued assets from the table in order; the first failure stops the loop, so
        /// later assets stay in the table, and the queue itself is not cleared here.
        /// </summary>
        private async Task DeleteRemovedAssets()
        {
            try
            {
                foreach (WorkAsset deletedWorkAsset in m_DeletedWorkAssets)
                {
                    await m_GDBStallion.DeleteFeature(m_WorkAssetTable, deletedWorkAsset.GeodatabaseFeature);
                }
            }
            catch (Exception ex)
            {
                // Handle the exception.
                EFMessenger.ShowAndLogExceptions(ex);
                return;
            }
        }
        #endregion Methods
        #region Commands
        /// <summary>
        /// The command parameter is expected to be the tab's AssetVM, matched against Assets by
        /// GlobalId.
        /// </summary>
        private async Task DeleteAssetTab(object parameter)
        {
            try
            {
                // With one asset left, deleting the tab means deleting the whole work feature,
                // after its own confirmation.
                if (Assets.Count == 1)
                {
                    bool confirmation = await EFMessenger.yesNoMsg("Are you sure you want to delete this " + Title + "?", "Delete " + Title);

                    if (confirmation)
                    {
                        // The work feature is deleted and the results flagged before the modal
                        // page is popped; only then is m_Tcs completed, so the awaiting caller
                        // sees the final results after the page has closed.
                        await DeleteWorkFeature();

                        WorkFlowResults.WorkFeatureDeleted = true;
                        WorkFlowResults.PageClosed = true;

                        await Application.Current.MainPage.Navigation.PopModalAsync();
                        m_Tcs.SetResult(WorkFlowResults);
                        m_Tcs = null;                        
                    }
                }
                else
                {
                    bool confirmation = await EFMessenger.yesNoMsg("Are you sure you want to delete this asset?", "Delete Asset");

                    if (confirmation)
                    {
                        // The parameter is cast with as, so anything other than an AssetVM makes
                        // workAsset null and the GlobalId read throws, which ends in the catch
                        // below.
                        var workAsset = parameter as AssetVM;
                        var globalId = workAsset.GlobalId;

                        var addWorkAsset = Assets.FirstOrDefault(f => f.GlobalId == workAsset.GlobalId);

                        if (addWorkAsset != null)
                        {
                            // The asset is only queued here; its row stays in the table until
                            // DeleteRemovedAssets runs.
                            m_DeletedWorkAssets.Add(addWorkAsset);
                        }

                        // Assets is cleared and rebuilt from the kept items rather than changed in
                        // place, which keeps the remaining assets in their old order.
                        List<WorkAsset> deleteAssets = new List<WorkAsset>();

                        foreach (WorkAsset asset in Assets)
                        {
                            if (asset.GlobalId != workAsset.GlobalId)
                            {
                                deleteAssets.Add(asset);
                            }
                        }

                        Assets.Clear();

                        foreach (WorkAsset asset in deleteAssets)
                        {
                            Assets.Add(asset);
                        }

                        // The tab is only removed and the current asset only reset while at least
                        // one asset remains.
                        if (Assets.Count > 0)
                        {
                            AssetTabs.Remove(workAsset);

                            // The first remaining asset becomes current, so the view never stays
                            // on the removed tab.
                            CurrentWorkAsset = Assets[0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle the exception.
                EFMessenger.ShowAndLogExceptions(ex);
                return;
            }            
        }

        /// <summary>
        /// Finds the work feature for the given feature in the work order, falling back to the other work orders.
        /// </summary>
        private async Task<WorkFeature> GetWorkFeature(Feature feature)
        {
            WorkFeature workFeature = null;

            // We get all assets for an asset group, and it's possible that not all of the assets are in the WorkOrder's work feature collection.
            // First see if it is in the Asset Group's WorkOrder's work feature collection.
            string globalId = feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID].ToString();

            // Global ids are compared by their string forms, matching the string read from the
            // point global id attribute.
            workFeature = WorkFlowParams.WorkOrder.WorkFeatures.Where(x => x.GlobalId.ToString() == globalId).FirstOrDefault();

            // Not in the WorkOrder's feature collection.
            if (workFeature == null)
            {                
                // Let's hit up all of the other WorkOrders to see if it can find it.
                workFeature = await WorkManagementToolViewModel.Instance.GetWorkFeatureFromWorkOrders(feature);
            }

            // Callers get either a work feature or an exception, never null.
            if (workFeature == null)
            {
                throw new Exception("Could not complete work feature: work feature not found.");
            }

            return workFeature;
        }
        #endregion Commands
    }
}
