/*
 * Finds one feature by key and shows it with the relationship entries set up for the current work
 * order task type, and saves the workflow results of each work asset into the work geodatabase.
 * ProcessRelatedResults queries the feature and wraps it in a result item. It then gets
 * relationship nodes from GetRelationships, which reads the feature-class-ref table and then the
 * relationship table and turns each row into an EFRelationship through CreateRelationship.
 * SaveAndComplete and SaveResults both copy the view model's edits into the current asset and
 * check required data before saving through SaveWorkflowResults. Each then resolves m_Tcs once and
 * sets it to null. SaveWorkflowResults rebuilds each asset's value-result JSON through
 * SaveWorkOrderValueResult, and the Load methods read such JSON back into the asset collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;

using CyroRex.Utils;
using Esri.ArcGISRuntime.Symbology;
using Newtonsoft.Json;
using Syncfusion.Data.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Finds the feature whose key matches assetKey and appends it as a new top-level item in
        /// RelatedItems. The returned value is true on every path, including when nothing matches
        /// and when an exception is caught and reported.
        /// </summary>
        private async Task<bool> ProcessRelatedResults(FeatureLayer featureLayer, string assetKey, string keyFieldName, string keyFieldType)
        {
            bool returnMarker = true;
            try
            {
                var featData = featureLayer.FeatureTable as GeodatabaseFeatureTable;
                var keyFieldSQLName = string.Empty;
                //If no relationship class exists, then that means we are searching using the featureclassref table
                if (keyFieldName == null || keyFieldName == "")
                {
                    // With no key field name, the key is handled as a GlobalID. The field is
                    // looked up by its lowercased name, GlobalIdGuidFieldName first and then
                    // GlobalIdFieldName. The key is uppercased and wrapped in braces and single
                    // quotes, so a key a1b2 becomes '{A1B2}'.
                    var guidField = featData.Fields.FirstOrDefault(f => f.Name.ToLower() == GlobalIdGuidFieldName);
                    //condition the GUID to add single quotes
                    assetKey = "'{" + assetKey.ToUpper() + "}'";
                    if (guidField != null)
                    {
                        keyFieldSQLName = guidField.Name;
                    }
                    else
                    {
                        // If neither GlobalID field exists, FirstOrDefault gives null and reading
                        // Name throws. The catch block below shows and logs that exception.
                        keyFieldSQLName = featData.Fields.FirstOrDefault(f => f.Name.ToLower() == GlobalIdFieldName)
                            .Name;
                    }
                }
                else
                {
                    keyFieldSQLName = keyFieldName;
                    // The type name is compared in upper case. STRING and GUID keys are quoted
                    // with any single quote doubled, so O'Neil becomes 'O''Neil'. Other types,
                    // such as numbers, go into the clause without quotes.
                    switch (keyFieldType.ToUpper()) 
                    {
                        case "STRING":
                        case "GUID":
                            assetKey = "'" + assetKey?.Replace("'", "''") + "'";
                            break;
                    }
                }

                // With key field FacilityID and string key A1, the clause is FacilityID = 'A1'.
                var keyFieldWhereClause = keyFieldSQLName + " = " + assetKey;

                // The layer's definition expression is kept in parentheses and ANDed in front, so
                // the lookup uses the same filter as the layer. For example, STATUS = 1 gives
                // (STATUS = 1) AND FacilityID = 'A1'.
                if (!string.IsNullOrEmpty(featureLayer.DefinitionExpression))
                {
                    keyFieldWhereClause =
                        $"({featureLayer.DefinitionExpression}) AND {keyFieldWhereClause}";
                }
                
                // Only the first matching feature is used. When none matches, the method returns
                // before RelatedItems or the selection are touched.
                var sourceFeature = (await m_GDBStallion.QueryFeatureTable(featData, keyFieldWhereClause)).FirstOrDefault();
                if (sourceFeature == null)
                {
                    return returnMarker;
                }

                // The graphic carries the feature's geometry and attributes. The exclusion loop
                // below deletes fields from these graphic attributes.
                var graphic = new Graphic(sourceFeature.Geometry, sourceFeature.Attributes);
                var geoDBFeatureTable = featureLayer.FeatureTable as GeodatabaseFeatureTable;
                var displayField = EFUtils.SafeGetDisplayFieldName(geoDBFeatureTable.LayerInfo, geoDBFeatureTable);
                
                // The layer id is the service layer id from LayerInfo, cast to int. The object id
                // is read from the table's ObjectIdField attribute and converted to int.
                var featureItem = new EFHierarchicalResultItem
                {
                    LayerID = (int) geoDBFeatureTable.LayerInfo.ServiceLayerId,
                    ObjectID = Convert.ToInt32(sourceFeature.Attributes[geoDBFeatureTable.ObjectIdField]),
                    ItemSublabel = featureLayer.Name,
                    ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon,
                    DisplayFieldName = displayField,
                    Feature = graphic,
                    LayerName = featureLayer.Name,
                    SubItems = new ObservableCollection<EFHierarchicalResultItem>(),
                    FeatureTable = geoDBFeatureTable
                };
                //This feature may not have a display field
                featureItem.OriginalAttributes = EFUtils.CustomFieldOrdering(featureItem.LayerName, featureItem.Feature.Attributes);
                // Subtype and coded-value decoding run on OriginalAttributes before the label is
                // read, so the label comes from the dictionary after both calls.
                EFUtils.DecodeSubTypes(geoDBFeatureTable, featureItem.OriginalAttributes);
                EFUtils.DecodeCodedValues(geoDBFeatureTable, featureItem.OriginalAttributes);
                // The label becomes the text "Null" both when the display field is missing from
                // the attributes and when its value is null.
                featureItem.ItemLabel = "Null";
                if (featureItem.OriginalAttributes.ContainsKey(displayField))
                {
                    featureItem.ItemLabel = featureItem.OriginalAttributes[displayField] == null
                        ? "Null"
                        : featureItem.OriginalAttributes[displayField].ToString();
                }

                // The alias-keyed dictionary is built after decoding and before the exclusion
                // fields are deleted.
                featureItem.OriginalAliasAttributes = EFUtils.SetAttributeKeysToColumnName(geoDBFeatureTable, featureItem.OriginalAttributes);

                // Each configured exclusion field is deleted, ignoring case, from both the alias
                // dictionary and the graphic's attributes.
                foreach (var exclusionField in ConfigManager.IdentifyToolSettings.ExclusionFields)
                {
                    EFUtils.DictionaryCaseInsensitiveDelete(featureItem.OriginalAliasAttributes, exclusionField);
                    EFUtils.DictionaryCaseInsensitiveDelete(featureItem.Feature.Attributes, exclusionField);
                }
                // Relationship nodes are made with isSelectable false and with this item's ItemId
                // as their parent. An empty list is stored as null rather than as an empty
                // collection.
                featureItem.SubItems =await GetRelationships(featureLayer.Name, featureItem.ItemId, false);
                if (featureItem.SubItems.Count == 0)
                {
                    featureItem.SubItems = null;
                }
                //Check if this item has parents; if not, disable the back to parent arrow
                if (EFUtils.GetHierarchicalResultItemById(featureItem.ParentItemId, RelatedItems) == null)
                {
                    // The parent id is looked up in RelatedItems. When no parent is found, the
                    // back-to-parent command is disabled, and nothing in this method enables it
                    // again.
                    BackToParentCommand.IsEnabled = false;
                }
                // CurrentRelatedItems is cleared and refilled from all of RelatedItems, so it
                // mirrors that list. The total is computed after the refill because
                // GetTotalItemCount sums CurrentRelatedItems.
                RelatedItems.Add(featureItem);
                CurrentRelatedItems.Clear();
                RelatedItems.ForEach(item =>
                {
                    CurrentRelatedItems.Add(item);
                });
                TotalItemCount = GetTotalItemCount();
                SelectedRelatedItem = featureItem;
            }
            catch (Exception e)
            {
                // After the exception is reported, the method still returns true.
                EFMessenger.ShowAndLogExceptions(e, "");
            }
            return returnMarker;
        }

        /// <summary>
        /// Builds one relationship node for each relationship row linked to the current task type.
        /// First it reads the WorkOrderFeatureClassRef rows whose task-type GlobalID equals the
        /// current one, written as '{UPPER}'. Then, for each of those rows, it reads the
        /// relationship-class rows that point to that ref row's GlobalID. Rows are not filtered by
        /// layerName, which only picks the label.
        /// </summary>
        private async Task<ObservableCollection<EFHierarchicalResultItem>> GetRelationships(string layerName, long parentItemId, bool isSelectable) 
        {
            ObservableCollection<EFHierarchicalResultItem> relationships =  new ObservableCollection<EFHierarchicalResultItem>();
            //Get the relationship classes - look within the WorkOrderFeatureClassRef for any relationship classes
            var whereClause = ApplicationManager.WorkManagementTool.WorkOrderFeatureClassRef_WorkOrderTaskTypeGlobalId +
                              " = '{" + WorkFlowParams.WorkOrderTaskType.GlobalId.ToString().ToUpper() + "}'";
            // The ref table is opened once before the loop. The relationship table below is opened
            // again in each pass of the outer loop.
            var workOrderFeatureClassReefTable = m_GDBStallion.GetGeodatabaseFeatureTable(
                WorkFlowParams.WorkGeodatabase,
                WorkOrderFeatureClassRefLayer);
            var workOrderFeatureClassRefRelationships =
                await m_GDBStallion.QueryFeatureTable(workOrderFeatureClassReefTable, whereClause);

            foreach (var workOrderRelationship in workOrderFeatureClassRefRelationships)
            {
                var workOrderRelationshipGlobalId = workOrderRelationship.Attributes[ApplicationManager
                        .WorkManagementTool.WorkOrderFeatureClassRef_GlobalId]
                    .ToString();

                // The ref row's GlobalID is uppercased and wrapped as '{...}' to match the stored
                // form.
                var whereClause1 = ApplicationManager.WorkManagementTool
                                       .FeatClassRelationship_WorkOrderFclassRefGlobalId + " = '{" +
                                   workOrderRelationshipGlobalId.ToUpper() + "}'";

                var featureClassRelationshipTable = m_GDBStallion.GetGeodatabaseFeatureTable(
                    WorkFlowParams.WorkGeodatabase,
                    FeatureClassRelationshipClassLayer);

                var featureClassRelationshipRelationships =
                    await m_GDBStallion.QueryFeatureTable(featureClassRelationshipTable, whereClause1);

                foreach (var featureClassRelationship in featureClassRelationshipRelationships)
                {
                    var hierarchicalResultItem = new EFHierarchicalResultItem();
                    var relationship = CreateRelationship(featureClassRelationship);
                    // The forward path label is used when the relationship's origin class equals
                    // the layer name, ignoring case; otherwise the backward label is used. For
                    // layer Valves with origin class valves, the label is the forward one.
                    hierarchicalResultItem.ItemLabel =
                        relationship.OriginClass.ToLower() == layerName.ToLower()
                            ? relationship.ForwardPathLabel
                            : relationship.BackwardPathLabel;
                    hierarchicalResultItem.ItemIcon = ConfigManager.GeneralAppSettings.RelationshipsIcon;
                    hierarchicalResultItem.LayerName = relationship.Name;
                    // Each node starts with an empty SubItems collection. Its selectability comes
                    // from the isSelectable argument, not from relationship.IsSelectable.
                    hierarchicalResultItem.ParentItemId = parentItemId;
                    hierarchicalResultItem.SubItems = new ObservableCollection<EFHierarchicalResultItem>();
                    hierarchicalResultItem.Relationship = relationship;
                    hierarchicalResultItem.IsSelectable = isSelectable;
                    
                    relationships.Add(hierarchicalResultItem);
                    
                }
                
        }
            // When either query returns no rows, the collection is returned empty.
            return relationships;
        }
        /// <summary>
        /// Copies the relationship row's attributes into an EFRelationship. Each null attribute
        /// becomes an empty string, or false for IsSelectable.
        /// </summary>
        private EFRelationship CreateRelationship(Feature featureClassRelationshipFeature)
        {
            var relationship = new EFRelationship();
            var backwardPathLabel = String.Empty;
            var cardinality = String.Empty;
            var destinationClass = String.Empty;
            var destinationForeignKey = String.Empty;
            var destinationPrimaryKey = String.Empty;
            var forwardPathLabel = String.Empty;
            var globalId = String.Empty;
            var name = String.Empty;
            var originClass = String.Empty;
            var originForeignKey = String.Empty;
            var originPrimaryKey = String.Empty;
            var isSelectable = false;


            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_BackwardPathLabel] != null)
            {
                backwardPathLabel =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_BackwardPathLabel].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_Cardinality] != null)
            {
                cardinality =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_Cardinality].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_DestinationClass] != null)
            {
                destinationClass =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_DestinationClass].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_DestinationForeignKey] != null)
            {
                destinationForeignKey =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_DestinationForeignKey].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_DestinationPrimaryKey] != null)
            {
                destinationPrimaryKey =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_DestinationPrimaryKey].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_ForwardPathLabel] != null)
            {
                forwardPathLabel =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_ForwardPathLabel].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_GlobalId] != null)
            {
                globalId = featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                    .FeatClassRelationship_GlobalId].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_IsSelectable] != null)
            {
                // bool.Parse accepts True or False in any case. Any other text throws
                // FormatException, which this method does not catch, so it reaches the caller.
                isSelectable =
                    bool.Parse(featureClassRelationshipFeature.Attributes[
                        ApplicationManager.WorkManagementTool.FeatClassRelationship_IsSelectable]
                        .ToString());
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_Name] != null)
            {
                name = featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                    .FeatClassRelationship_Name].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_OriginClass] != null)
            {
                originClass =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_OriginClass].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_OriginForeignKey] != null)
            {
                originForeignKey =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_OriginForeignKey].ToString();
            }

            if (featureClassRelationshipFeature.Attributes[
                    ApplicationManager.WorkManagementTool.FeatClassRelationship_OriginPrimaryKey] != null)
            {
                originPrimaryKey =
                    featureClassRelationshipFeature.Attributes[ApplicationManager.WorkManagementTool
                        .FeatClassRelationship_OriginPrimaryKey].ToString();
            }

            // All properties are set only after every attribute has been read, so an exception
            // while parsing leaves no partly filled relationship to return.
            relationship.BackwardPathLabel = backwardPathLabel;
            relationship.Cardinality = cardinality;
            relationship.DestinationClass = destinationClass;
            relationship.DestinationForeignKey = destinationForeignKey;
            relationship.DestinationPrimaryKey = destinationPrimaryKey;
            relationship.ForwardPathLabel = forwardPathLabel;
            relationship.GlobalId = globalId;
            relationship.IsSelectable = isSelectable;
            relationship.Name = name;
            relationship.OriginClass = originClass;
            relationship.OriginForeignKey = originForeignKey;
            relationship.OriginPrimaryKey = originPrimaryKey;

            return relationship;
        }

        /// <summary>
        /// Adds up ItemTotalCount over the items shown in CurrentRelatedItems. An empty list gives
        /// 0.
        /// </summary>
        private int GetTotalItemCount()
        {
            var totalCount = 0;
            foreach (var item in CurrentRelatedItems)
            {
                totalCount += item.ItemTotalCount;
            }

            return totalCount;
        }

        /// <summary>
        /// Marks the view busy and replaces the selected item's SubItems with what
        /// GetRelatedFeatures2 returns for that item, given RelatedItems.
        /// </summary>
        private async Task LoadRelationshipsForItem(EFHierarchicalResultItem selectedHierarchicalResultItem)
        {
            IsBusy = true;
            BusyContent = "Loading related items...";
            selectedHierarchicalResultItem.SubItems = await EFRelationships.GetRelatedFeatures2(selectedHierarchicalResultItem, RelatedItems);
                        IsBusy = false;
        }
        /// <summary>
        /// Validates, asks the user to confirm, and then saves, completes and closes. It returns
        /// early, with the page left open and m_Tcs untouched, when required data is missing, when
        /// a required attachment is absent, or when the user answers no.
        /// </summary>
        private async Task SaveAndComplete(object parameter)
        {
            var toExit = true;
            try
            {
                // The view model's edits are copied into the current asset first, so the checks
                // below see them.
                SaveVMDataToCurrentAsset();

                var checkAssets = CheckRequiredData();

                if (checkAssets.Count > 0)
                {
                    DisplayRequiredItemsMissingMessage(checkAssets);
                    // This is the only place toExit becomes false, and it returns right after.
                    // Inside the confirmed branch below, toExit is therefore always true.
                    toExit = false;
                    return;
                }

                if (WorkFeatureRequiresAttachment() && !WorkFeatureHasPhotos())
                {
                    var msg = $"This {Title} requires an attachment ...";
                    await EFMessenger.warningMsg(msg);
                    return;
                }


                // A null WorkFeatures list means one work feature, so the singular wording is
                // used; otherwise the plural is used.
                var message = WorkFlowParams.WorkFeatures == null
                    ? $"Are you sure you want to complete this {Title}?"
                    : $"Are you sure you want to complete these {Title}s?";
                // A warning about comments without results is added to the confirmation message
                // but does not block completion.
                if (WorkFeatureHasCommentsWithoutResults())
                {
                    message += Environment.NewLine + $"This {Title} has comments but no results ...";
                }

                if (await EFMessenger.yesNoMsg(message, WorkFlowParams.WorkFeatures == null ? $"Complete {Title}" : $"Complete {Title}s"))
                {
                    IsBusy = true;
                    BusyContent = "Saving results ...";
                    // Assets are loaded before results are saved, completion runs after the save,
                    // and attachment files are removed from the file system only after these steps
                    // succeed.
                    await LoadMultipleWorkFeatureAssets();
                    await SaveWorkflowResults();
                    await CompleteWorkFeature();
                    RemoveAttachmentsFromFileSystem();
                    WorkFlowResults.Saved = true;
                    WorkFlowResults.Completed = true;
                    if (toExit)
                    {
                        // The modal page is popped before m_Tcs is resolved, and m_Tcs is then set
                        // to null so the awaiting caller gets WorkFlowResults once.
                        await Application.Current.MainPage.Navigation.PopModalAsync();
                        WorkFlowResults.PageClosed = true;
                        m_Tcs.SetResult(WorkFlowResults);
                        m_Tcs = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // SaveWorkflowResults rethrows, so a failed save lands here. The page then stays
                // open and m_Tcs is not resolved; the finally block only clears IsBusy.
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Saves without asking the user. It completes the work feature or features whose status is
        /// 0, and closes the page from the finally block unless required data is missing.
        /// </summary>
        private async Task SaveResults(object parameter)
        {
            var toExit = true;
            try
            {
                SaveVMDataToCurrentAsset();
                IsBusy = true;
                BusyContent = "Saving results ...";

                var checkAssets = CheckRequiredData();

                if (checkAssets.Count > 0)
                {
                    DisplayRequiredItemsMissingMessage(checkAssets);
                    toExit = false;
                    var assetName = checkAssets.First().Key;
                    // The asset header is taken from the first missing key, up to one character
                    // before its second hyphen. For Pole - 12 - Height, the second '-' is at index
                    // 10, so the header is Substring(0, 9), which is Pole - 12.
                    assetName = assetName.Substring(0, assetName.IndexOf('-', ((assetName.IndexOf('-')) + 1)) - 1);
                    // SingleOrDefault expects at most one asset with that header. The matching
                    // asset is opened so the user lands on the missing data.
                    var workAsset = Assets.SingleOrDefault(s => s.Header == assetName);
                    if (workAsset != null)
                    {
                        FlowItemTapped(workAsset);
                    }

                    return;
                }

                // Assets are loaded, removed assets are deleted, and then results are written, in
                // that order.
                await LoadMultipleWorkFeatureAssets();
                await DeleteRemovedAssets();
                await SaveWorkflowResults();

                //Only complete the work feature if there was just one work feature to update. 
                //If there were multiple features, this means the user did batch operations
                if (WorkFlowParams.WorkFeatures == null || WorkFlowParams.WorkFeatures.Count() == 1)
                {
                    // In the single case the status is read from m_WorkFeature, even when
                    // WorkFeatures has exactly one entry. Only status 0 leads to completion.
                    if (Convert.ToSByte(m_WorkFeature.Attributes[
                            ApplicationManager.WorkManagementTool.WorkOrderPoint_Status]) == 0)
                    {
                        await CompleteWorkFeature();
                        Completed = true;
                    }
                }
                else
                {
                    // In the batch case, each work feature whose status converts to 0 is updated
                    // on its own, and Completed is not set.
                    foreach (var workFeature in WorkFlowParams.WorkFeatures)
                    {
                        if (Convert.ToSByte(workFeature.Attributes[
                                ApplicationManager.WorkManagementTool.WorkOrderPoint_Status]) == 0)
                        {
                            await UpdateCompletedWorkFeature(workFeature);
                        }
                    }
                }

                // Saved is set only when every step above finishes without throwing.
                RemoveAttachmentsFromFileSystem();
                Saved = true;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
            finally
            {
                // Because this runs in finally, the page also closes and m_Tcs is resolved after
                // an exception caught above. In that case Saved stays as it was before the call.
                // Only the missing-data path keeps the page open.
                IsBusy = false;
                if (toExit)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                    var results = new WorkFlowResults
                    {
                        PageClosed= true,
                        Completed = Completed,
                        HasResults= HasResults,
                        Saved = Saved,
                        WorkFeatureDeleted = WorkFeatureDeleted
                    };
                    m_Tcs.SetResult(results);
                    m_Tcs = null;
                }
            }
        }

        /// <summary>
        /// Rewrites every work asset's result data and then updates all asset features in one
        /// batch. Counters are reset at the start so the counts cover only this save. When the
        /// asset table is missing, a message is shown and the method returns without throwing.
        /// </summary>
        private async Task SaveWorkflowResults()
        {
            try
            {
                m_ResultCount = 0;
                m_CommentCount = 0;
                m_AttachmentCount = 0;
                var assetFeaturesToBeUpdated = new List<Feature>();
                var workOrderAssetTable =
                    m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderAsset);

                if (workOrderAssetTable == null)
                {
                    await EFMessenger.infoMsg("Unable to find work order asset table in geodatabase ...");
                    return;
                }

                // A null or empty Assets list is reloaded before the loop.
                if (Assets == null || Assets.Count == 0) //because of the add button this was failing
                {
                    await LoadWorkAssets();
                }

                // Assets with the header New are skipped. An asset with no geodatabase feature
                // gets one created before its comments and attachments are saved.
                foreach (var workAsset in Assets)
                {
                    if (workAsset.Header == "New")
                    {
                        continue;
                    }

                    if (workAsset.GeodatabaseFeature == null)
                    {
                        await CreateWorkAsset(workAsset);
                    }

                    //Save comments
                    await SaveComments(workAsset);

                    //Save attachments
                    m_AttachmentCount += workAsset.AttachmentCount;
                    await SaveAttachments(workAsset);

                    //Save results
                    workAsset.WorkOrderValueResultJson = string.Empty;
                    // The stored JSON and the in-memory results are cleared before being rebuilt.
                    // An asset whose categories yield no results is therefore saved with an empty
                    // string rather than its old JSON.
                    workAsset.GeodatabaseFeature.Attributes[
                            ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderValue_Result_Json] =
                        workAsset.WorkOrderValueResultJson;
                    workAsset.WorkOrderValueResultFeatures.Clear();

                    foreach (var category in workAsset.WorkflowCategories)
                    {
                        if (category.IsHidden) continue;

                        //single select
                        if (!category.IsMultiselect)
                        {
                            // Hidden categories are skipped. A single-select category is also
                            // skipped while its value is EmptyCategory or equals its own heading.
                            if (category.Value == EmptyCategory || category.Value == category.Heading) continue;

                            // The count and activity codes come from the view model's
                            // SingleSelectionValue, not from the category. Every single-select
                            // category of every asset therefore gets the same count, which is 1
                            // when SingleSelectionValue is null.
                            var valueGlobalId = GetValueGlobalIdFromResultAndCategory(category.GlobalId, category.Value, Guid.Empty);
                            SaveWorkOrderValueResult(workAsset, category.GlobalId, category.Category, category.Value, valueGlobalId, SingleSelectionValue?.Count ?? 1,
                                SingleSelectionValue?.SelectedWorkOrderActivityCodes);
                        }
                        else //multiselect category
                        {
                            var itemGuids = GetCheckedMultiSelectItems(category);

                            foreach (var multiSelect in itemGuids)
                            {
                                // Only checked items whose category GlobalID matches this category
                                // are saved, each with its own count and activity codes.
                                if (!multiSelect.Checked) continue;
                                if (multiSelect.WorkflowCategoryLookupGlobalId != category.GlobalId) continue;

                                SaveWorkOrderValueResult(workAsset, category.GlobalId, category.Category, multiSelect.Label,
                                    multiSelect.WorkflowValueLookupGlobalId, multiSelect.Count, multiSelect.SelectedWorkOrderActivityCodes);
                            }
                        }
                    }
                    // Each asset's feature is queued even when it has no results, so its cleared
                    // JSON is written too.
                    assetFeaturesToBeUpdated.Add(workAsset.GeodatabaseFeature);
                }

                // All asset features are updated in a single call after the loop, and the work
                // feature counts are updated after that.
                await m_GDBStallion.UpdateFeatures(workOrderAssetTable, assetFeaturesToBeUpdated);
                await UpdateWorkFeatureCounts();
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "");
                // The exception is rethrown after it is reported, so a caller's catch runs as
                // well.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the asset's value results from its stored JSON. The collection is cleared
        /// first. A null value or the text NULL in any case leaves it empty, and invalid JSON is
        /// caught and reported with the collection still empty.
        /// </summary>
        private void LoadWorkOrderValueResults(WorkAsset workAsset)
        {
            try
            {
                workAsset.WorkOrderValueResultFeatures.Clear();
                var valueResultJson = workAsset.WorkOrderValueResultJson;
                if (valueResultJson != null && valueResultJson.ToUpper() != "NULL")
                {
                    var valueResult =
                        JsonConvert.DeserializeObject<List<WorkOrderValueResult>>(valueResultJson);
                    if (valueResult != null)
                    {
                        foreach (var result in valueResult)
                        {
                            workAsset.WorkOrderValueResultFeatures.Add(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
        }

        /// <summary>
        /// Rebuilds the asset's comment results from its stored JSON with the same rules as the
        /// value results. It first requires the WorkOrderAsset table; when the table is missing,
        /// the exception is caught by this method's own catch and the collection is left cleared.
        /// </summary>
        private void LoadWorkOrderCommentResults(WorkAsset workAsset)
        {
            try
            {
                workAsset.WorkOrderCommentResultFeatures.Clear();
                var workOrderAssetTable =
                    m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, WorkOrderAsset);
                if (workOrderAssetTable == null)
                {
                    throw new Exception("Unable to open the WorkOrderAsset");
                }

                var commentResultJson = workAsset.WorkOrderCommentResultJson;
                if (commentResultJson != null && commentResultJson.ToUpper() != "NULL")
                {
                    var valueResult = JsonConvert.DeserializeObject<List<WorkOrderCommentResult>>(commentResultJson);
                    if (valueResult != null)
                    {
                        foreach (var result in valueResult)
                        {
                            workAsset.WorkOrderCommentResultFeatures.Add(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "");
            }
        }

        /// <summary>
        /// Adds count result entries for one chosen value. The i-th activity code is used only when
        /// the code list is non-empty, no longer than count, and has an i-th entry. With count 3
        /// and codes A and B, the codes are A, B and empty. With count 1 and codes A and B, the
        /// only code is empty.
        /// </summary>
        private void SaveWorkOrderValueResult(WorkAsset workAsset, Guid workflowCategoryLookupGuid, string workflowCategoryName,
            string valueName, Guid workflowValueLookupGuid, int count = 1, List<string> selectedWorkOrderActivityCodes = null)
        {
            for (var i = 0; i < count; i++)
            {
                var workOrderActivityCode = string.Empty;
                if (selectedWorkOrderActivityCodes != null && selectedWorkOrderActivityCodes.Count > 0 &&
                    selectedWorkOrderActivityCodes.Count <= count && i < selectedWorkOrderActivityCodes.Count)
                {
                    workOrderActivityCode = selectedWorkOrderActivityCodes[i];
                }

                var workOrderValueResult = new WorkOrderValueResult
                {
                    Workflow_Value_Lookup_GlobalID = workflowValueLookupGuid.ToString(),
                    Workflow_Category_Lookup_GlobalID = workflowCategoryLookupGuid.ToString(),
                    Workflow_Category_Name = workflowCategoryName,
                    Value_Result = valueName,
                    Value_ActivityCodes = workOrderActivityCode
                };
                workAsset.WorkOrderValueResultFeatures.Add(workOrderValueResult);
                // After each entry, the whole collection is serialized again and written to the
                // feature attribute, so the attribute always holds every result added so far for
                // this asset, including results from earlier categories.
                workAsset.WorkOrderValueResultJson = JsonConvert.SerializeObject(workAsset.WorkOrderValueResultFeatures);
                workAsset.GeodatabaseFeature.Attributes[
                        ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderValue_Result_Json] =
                    workAsset.WorkOrderValueResultJson;
                m_ResultCount++;
            }
            // HasResults is set even when count is 0 and no entry was added.
            HasResults = true;
        }
    }
}
