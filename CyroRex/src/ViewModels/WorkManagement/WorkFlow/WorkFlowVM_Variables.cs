/*
 * Validates and inspects the work assets held in Assets for the workflow view model.
 * CheckRequiredData walks the visible comments and categories of each asset not headed NEW and
 * returns a map from "Header - Label" to a reason, which DisplayRequiredItemsMissingMessage turns
 * into one warning. Three other checks report whether any asset needs an attachment, has
 * attachments, or has filled comments but no category result. LoadMultipleWorkFeatureAssets
 * queries the work asset table for the extra work features and appends them to Assets.
 * CheckRequiredData, the warning and the load catch errors and report them through EFMessenger;
 * the other checks let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Models.WorkManagement;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using ICSharpCode.SharpZipLib.Zip;
using Matcha.BackgroundService;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Xamarin.Forms;
using Color = System.Drawing.Color;
using ESRIGeometry = Esri.ArcGISRuntime.Geometry;
using Point = System.Drawing.Point;
using Model = CyroRex.Models;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase
    {
        #region VARIABLES

        public bool WorkflowLoaded { get; private set; }

        /// <summary>
        /// Builds the list of missing or invalid entries across Assets. For each asset, empty
        /// required items go straight into the result, while empty one-of-many items are held back
        /// and added only when none of that asset's one-of-many items is filled. For example, asset
        /// "Pole 1" with one-of-many comments "Depth" and "Width" both empty yields two "One of
        /// Many Required" entries; filling "Depth" yields none for that group. An empty result
        /// means nothing was found missing.
        /// </summary>
        private Dictionary<string, string> CheckRequiredData()
        {
            // Key is "Header - Label" (or "Header - Category" for categories), value is the reason
            // text shown to the user.
            Dictionary<string, string> requiredItemsNotEntered = new Dictionary<string, string>();

            try
            {
                foreach (
                    WorkAsset asset in
                    Assets)
                {
                    // Recreated for each asset, so one-of-many groups never span assets.
                    Dictionary<string, string> requiredOoMsNotSaved =
                        new Dictionary<string, string>();

                    // Set once any visible one-of-many item of this asset has a value; it decides
                    // whether the held-back entries are reported at the end.
                    bool anyRequiredOoMs = false;

                    // Assets whose header is NEW in any letter case are skipped entirely, so their
                    // items are neither reported nor counted.
                    if (!asset.Header.ToUpper().Equals("NEW"))
                    {
                        // Side effect on shared state: when the loop finishes without error,
                        // CurrentWorkAsset holds the last asset that was checked.
                        CurrentWorkAsset = asset;

                        foreach (WorkComment comment in asset.WorkComments)
                        {
                            // Hidden comments are neither reported nor able to satisfy a
                            // one-of-many group.
                            if (comment.IsHidden)
                            {
                                continue;
                            }

                            switch (comment.TypeOfComment)
                            {
                                case WorkComment.DataType.Address:

                                    WorkCommentAddress workCommentAddress = (WorkCommentAddress)comment;

                                    if (string.IsNullOrEmpty(workCommentAddress.Comment))
                                    {
                                        // Because of the else-if, an item that is both required
                                        // and one-of-many is reported only as Required when empty;
                                        // the same holds in every case below.
                                        if (workCommentAddress.IsRequired)
                                        {
                                            // This case writes through the indexer, so a repeated
                                            // key overwrites; the other cases use Add, which
                                            // throws on a repeated key and sends control to the
                                            // catch below with the entries gathered so far.
                                            requiredItemsNotEntered[asset.Header + " - " + workCommentAddress.Label] =
                                                "Required";
                                        }
                                        else if (workCommentAddress.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(asset.Header + " - " + workCommentAddress.Label,
                                                "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        // A filled one-of-many item satisfies the whole group for
                                        // this asset.
                                        if (workCommentAddress.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }
                                    }

                                    break;

                                case WorkComment.DataType.Date:

                                    DateTime? workCommentDateTimeCommentValue =
                                        ((WorkCommentDateTime)comment).Comment;

                                    if (!workCommentDateTimeCommentValue.HasValue)
                                    {
                                        if (comment.IsRequired)
                                        {
                                            requiredItemsNotEntered.Add(asset.Header + " - " + comment.Label,
                                                "Required");
                                        }
                                        else if (comment.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(asset.Header + " - " + comment.Label,
                                                "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        if (comment.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }

                                        DateTime? workCommentComment = ((WorkCommentDateTime)comment).Comment;

                                        if (workCommentComment.HasValue)
                                        {
                                            workCommentDateTimeCommentValue = workCommentComment;

                                            // Runs for every filled date, required or not: a date
                                            // later than the device's local DateTime.Now, such as
                                            // tomorrow, is reported as "Can't specify a Future
                                            // Date".
                                            if (workCommentDateTimeCommentValue.Value > DateTime.Now)
                                            {
                                                requiredItemsNotEntered.Add(asset.Header + " - " + comment.Label,
                                                    "Can't specify a Future Date");
                                            }
                                        }
                                    }

                                    break;

                                case WorkComment.DataType.Double:

                                    WorkCommentDouble workCommentDouble = (WorkCommentDouble)comment;

                                    // The value is nullable, and only a missing value counts as
                                    // not entered, so 0.0 is accepted as filled.
                                    if (!workCommentDouble.Comment.HasValue)
                                    {
                                        if (workCommentDouble.IsRequired)
                                        {
                                            requiredItemsNotEntered.Add(asset.Header + " - " + comment.Label,
                                                "Required");
                                        }
                                        else if (workCommentDouble.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(asset.Header + " - " + comment.Label,
                                                "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        if (workCommentDouble.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }
                                    }

                                    break;

                                case WorkComment.DataType.Integer:

                                    WorkCommentInteger workCommentInteger = (WorkCommentInteger)comment;

                                    // Same rule as the double case: an integer of 0 is a valid
                                    // entry.
                                    if (!workCommentInteger.Comment.HasValue)
                                    {
                                        if (workCommentInteger.IsRequired)
                                        {
                                            requiredItemsNotEntered.Add(asset.Header + " - " + comment.Label,
                                                "Required");
                                        }
                                        else if (workCommentInteger.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(asset.Header + " - " + comment.Label,
                                                "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        if (workCommentInteger.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }
                                    }

                                    break;

                                case WorkComment.DataType.String:

                                    WorkCommentString workCommentString = (WorkCommentString)comment;

                                    // IsNullOrEmpty is used here, so a string of spaces counts as
                                    // entered, whereas WorkFeatureHasCommentsWithoutResults treats
                                    // it as empty.
                                    if (string.IsNullOrEmpty(workCommentString.Comment))
                                    {
                                        if (workCommentString.IsRequired)
                                        {
                                            requiredItemsNotEntered.Add(asset.Header + " - " + workCommentString.Label,
                                                "Required");
                                        }
                                        else if (workCommentString.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(
                                                asset.Header + " - " + workCommentString.Label, "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        if (workCommentString.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }
                                    }

                                    break;

                                case WorkComment.DataType.Text:

                                    WorkCommentText workCommentText = (WorkCommentText)comment;

                                    if (string.IsNullOrEmpty(workCommentText.Comment))
                                    {
                                        if (workCommentText.IsRequired)
                                        {
                                            requiredItemsNotEntered.Add(asset.Header + " - " + workCommentText.Label,
                                                "Required");
                                        }
                                        else if (workCommentText.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(asset.Header + " - " + workCommentText.Label,
                                                "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        if (workCommentText.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }
                                    }

                                    break;

                                case WorkComment.DataType.Signature:

                                    WorkCommentSignature workCommentSignature = (WorkCommentSignature)comment;

                                    // Signatures are checked as strings: any non-empty value
                                    // counts as signed.
                                    if (string.IsNullOrEmpty(workCommentSignature.Comment))
                                    {
                                        if (workCommentSignature.IsRequired)
                                        {
                                            requiredItemsNotEntered.Add(
                                                asset.Header + " - " + workCommentSignature.Label, "Required");
                                        }
                                        else if (workCommentSignature.IsOneOfManyRequired)
                                        {
                                            requiredOoMsNotSaved.Add(
                                                asset.Header + " - " + workCommentSignature.Label,
                                                "One of Many Required");
                                        }
                                    }
                                    else
                                    {
                                        if (workCommentSignature.IsOneOfManyRequired)
                                        {
                                            anyRequiredOoMs = true;
                                        }
                                    }

                                    break;
                                // An unhandled comment type throws; the catch below logs it and
                                // the method returns only what was gathered before it.
                                default:
                                    throw new NotImplementedException(string.Format("Comment data type is not implemented {0}", comment.TypeOfComment));
                            }
                        }

                        // Categories follow the same rules as comments, with the category name in
                        // the key.
                        foreach (WorkflowCategory category in asset.WorkflowCategories)
                        {
                            if (category.IsHidden)
                            {
                                continue;
                            }

                            // A value equal to EmptyCategory counts as nothing chosen.
                            if (category.Value == EmptyCategory)
                            {
                                if (category.IsRequired)
                                {
                                    requiredItemsNotEntered.Add(asset.Header + " - " + category.Category, "Required");
                                }
                                else if (category.IsOneOfManyRequired)
                                {
                                    requiredOoMsNotSaved.Add(asset.Header + " - " + category.Category,
                                        "One of Many Required");
                                }
                            }
                            else
                            {
                                if (category.IsOneOfManyRequired)
                                {
                                    anyRequiredOoMs = true;
                                }
                            }
                        }

                        // Held-back one-of-many entries are reported only when no one-of-many item
                        // on this asset was filled.
                        if (!anyRequiredOoMs)
                        {
                            // Union drops pairs that match in both key and value; if the same key
                            // appears with different reasons, such as a required and a one-of-many
                            // item sharing a label, ToDictionary throws and the catch ends the
                            // check.
                            requiredItemsNotEntered =
                                requiredItemsNotEntered.Union(requiredOoMsNotSaved).ToDictionary(
                                    k => k.Key,
                                    v => v.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and logged, not rethrown, so the caller receives whatever
                // entries were gathered before the failure.
                EFMessenger.ShowAndLogExceptions(ex,showStackTrace:false);
            }

            return requiredItemsNotEntered;
        }

        /// <summary>
        /// Shows all entries as one warning under a fixed heading, one line per entry; an empty
        /// dictionary still produces the heading alone.
        /// </summary>
        private void DisplayRequiredItemsMissingMessage(Dictionary<string, string> requiredItemsNotEntered)
        {
            try
            {
                string message =
                    "Please enter required information before saving: " + Environment.NewLine + Environment.NewLine;

                foreach (KeyValuePair<string, string> itemNotEntered in requiredItemsNotEntered)
                {
                    // Each line reads reason then key, e.g. " - Required:  Pole 1 - Depth".
                    message += " - " + itemNotEntered.Value + ":  " + itemNotEntered.Key + Environment.NewLine;
                }

                EFMessenger.warningMsg(message);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, showStackTrace: false);
            }
        }

        /// <summary>
        /// Returns true as soon as any asset has a chosen value that demands an attachment. Unlike
        /// CheckRequiredData, it looks at every asset and category, including hidden ones and
        /// assets headed NEW.
        /// </summary>
        private bool WorkFeatureRequiresAttachment()
        {
            foreach (var asset in Assets)
            {
                foreach (var category in asset.WorkflowCategories)
                {
                    // Multiselect values, when present, replace the single-choice list: Values and
                    // its Selected flag are read only when MultiselectValues is null or empty;
                    // otherwise only checked multiselect items count.
                    if (category.MultiselectValues == null || category.MultiselectValues.Count == 0)
                    {
                        foreach (WorkflowCategoryValue workflowCategory in category.Values)
                        {
                            if (workflowCategory.AttachmentRequired && workflowCategory.Selected)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        foreach (WorkMultiselect workMultiselect in category.MultiselectValues)
                        {
                            if (workMultiselect.AttachmentRequired && workMultiselect.Checked)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when any asset reports at least one attachment; false for an empty Assets.
        /// </summary>
        private bool WorkFeatureHasPhotos()
        {
            foreach (var asset in Assets)
            {
                if (asset.AttachmentCount > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when some asset has at least one comment with content but no category
        /// result. For example, an asset with a filled text comment whose only single-choice
        /// category still equals EmptyCategory gives true; choosing a category value, or clearing
        /// the comment, gives false. Assets are not filtered by header and hidden items are not
        /// skipped here.
        /// </summary>
        private bool WorkFeatureHasCommentsWithoutResults()
        {
            // A null Assets is treated as having nothing to report.
            if (Assets == null)
            {
                return false;
            }

            foreach (var asset in Assets)
            {
                // Despite its name this holds whether the comment just examined has content; true
                // ends the comment scan.
                bool missingWorkflowCategoryAssetComment = false;

                foreach (var comment in asset.WorkComments)
                {
                    switch (comment.TypeOfComment)
                    {
                        case WorkComment.DataType.Address:
                            // Whitespace-only text counts as empty in this method.
                            missingWorkflowCategoryAssetComment = !String.IsNullOrWhiteSpace(((WorkCommentAddress)comment).Comment);
                            break;
                        case WorkComment.DataType.Date:
                            missingWorkflowCategoryAssetComment = ((WorkCommentDateTime)comment).Comment.HasValue;
                            break;
                        case WorkComment.DataType.Integer:
                            missingWorkflowCategoryAssetComment = ((WorkCommentInteger)comment).Comment.HasValue;
                            break;
                        case WorkComment.DataType.Double:
                            missingWorkflowCategoryAssetComment = ((WorkCommentDouble)comment).Comment.HasValue;
                            break;
                        case WorkComment.DataType.String:
                            missingWorkflowCategoryAssetComment = !String.IsNullOrWhiteSpace(((WorkCommentString)comment).Comment);
                            break;
                        case WorkComment.DataType.Text:
                            missingWorkflowCategoryAssetComment = !String.IsNullOrWhiteSpace(((WorkCommentText)comment).Comment);
                            break;
                        case WorkComment.DataType.Signature:
                            missingWorkflowCategoryAssetComment = !String.IsNullOrWhiteSpace(((WorkCommentSignature)comment).Comment);
                            break;
                        default:
                            // An unknown comment type throws, and with no try block here the
                            // exception reaches the caller.
                            throw new NotImplementedException(string.Format("Comment data type is not implemented {0}", comment.TypeOfComment));
                    }

                    // Stop at the first comment with content; without this break a later empty
                    // comment would reset the flag to false.
                    if (missingWorkflowCategoryAssetComment)
                    {
                        break;
                    }
                }

                if (missingWorkflowCategoryAssetComment)
                {
                    bool hasWorkflowCategory = false;
                    foreach (var category in asset.WorkflowCategories)
                    {

                        // A single-choice category counts only when its value is neither
                        // EmptyCategory nor the category's own Heading; a multiselect category
                        // counts when any item is checked.
                        if (!category.IsMultiselect )
                        {
                            if (category.Value == EmptyCategory || category.Value == category.Heading)
                            {
                                continue;
                            }
                            hasWorkflowCategory = true;
                            break;
                        }
                        else
                        {
                           // The break inside leaves only the item loop; the category loop carries
                           // on, but hasWorkflowCategory stays true, so the result is unchanged.
                           foreach (var item in category.MultiselectValues)
                           {
                               if (item.Checked)
                               {
                                   hasWorkflowCategory = true;
                                   break;
                               }
                           }
                        }
                    }

                    // Returns at the first such asset; later assets are not checked.
                    if (!hasWorkflowCategory)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion VARIABLES

        #region LOAD PARAMS

        /// <summary>
        /// Assigned as a side effect of CheckRequiredData to each asset it checks.
        /// </summary>
        private WorkAsset CurrentWorkAsset { get; set; }

        /// <summary>
        /// Get-only, so it can be assigned only during construction.
        /// </summary>
        private WorkFlowParams WorkFlowParams { get; }
        #endregion LOAD PARAMS

        #region PROPERTIES

        /// <summary>
        /// Setting this always rebuilds FeatureAttributes, even when the same item is assigned
        /// again; the change notification fires only when the reference differs.
        /// </summary>
        private EFHierarchicalResultItem
            SelectedRelatedItem
        {
            get => _selectedRelatedItem;
            set
            {
                if (_selectedRelatedItem != value)
                {
                    _selectedRelatedItem = value;
                    OnPropertyChanged("SelectedRelatedItem");
                }

                FeatureAttributes.Clear();

                // FeatureAttributes is left empty for null, an item without a feature, or a
                // feature with no attributes.
                if (SelectedRelatedItem != null && SelectedRelatedItem.Feature != null && SelectedRelatedItem.Feature.Attributes.Count > 0)
                {
                    PopulateFeatureAttributes(SelectedRelatedItem);
                }
            }
        }
        #endregion PROPERTIES

        #region MULTIPLE FEATURE METHODS

        /// <summary>
        /// Appends one WorkAsset per extra selected work feature, found by querying the work asset
        /// table for rows linked to those features' GlobalIDs. Each new asset is headed "Multi
        /// Asset", is built from the first existing asset, and gets its value and comment results
        /// loaded before it joins Assets.
        /// </summary>
        private async Task LoadMultipleWorkFeatureAssets()
        {
            try
            {
                // Nothing to load when no work features were passed in.
                if (WorkFlowParams.WorkFeatures == null)
                    return;

                List<string> workFeatureGlobalIds = new List<string>();
                string query;
                string whereClause = String.Empty;

                foreach (var feature in WorkFlowParams.WorkFeatures)
                {
                    // Each feature must carry a GlobalID attribute; a missing one throws and ends
                    // the load through the catch.
                    workFeatureGlobalIds.Add(feature.Attributes["GlobalID"].ToString().ToUpper());
                }

                //Remove first value which contains the parent work asset
                workFeatureGlobalIds.RemoveAt(0);

                // Quotes inside ids are doubled and each id is wrapped in braces and quotes, e.g.
                // ids AB and CD give '{AB}','{CD}'. With only the parent feature the list is empty
                // and the clause ends in "in ()"; an empty WorkFeatures list makes RemoveAt throw,
                // which the catch reports.
                query = string.Join(",", workFeatureGlobalIds.Select(w => "'{" + w.Replace("'", "''") + "}'"));

                // The link column depends on the parent work feature's geometry: polylines use the
                // line GlobalID field, every other geometry the point field.
                if (m_WorkFeature.Geometry is ESRIGeometry.Polyline)
                {
                    whereClause = $"{ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderLine_GlobalID} in ({query})";
                }
                else
                {
                    whereClause = $"{ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPoint_GlobalID} in ({query})";
                }

                // ConfigureAwait(false) means the code after the await is not returned to the
                // captured context, so the loop below, including Assets.Add, can run on a
                // thread-pool thread.
                var queryResult = m_GDBStallion.QueryFeatureTable(m_WorkAssetTable, whereClause)
                    .ConfigureAwait(false);

                foreach (Feature queryresult in await queryResult)
                {
                    // OBJECTID is read through ToString and Convert.ToInt32, so a non-numeric
                    // value throws and ends the load.
                    WorkAsset newAsset = new WorkAsset(Assets.FirstOrDefault(), "Multi Asset")
                    {
                        Header = "Multi Asset",
                        ObjectId = Convert.ToInt32(queryresult.Attributes["OBJECTID"].ToString()),
                        GeodatabaseFeature = queryresult
                    };

                    // Results are loaded before the asset is added, so it enters Assets already
                    // populated; its header is not NEW, so CheckRequiredData validates it too.
                    LoadWorkOrderValueResults(newAsset);
                    LoadWorkOrderCommentResults(newAsset);

                    Assets.Add(newAsset);
                }
            }
            catch (Exception ex)
            {
                // Assets added before a failure remain in Assets.
                EFMessenger.ShowAndLogExceptions(ex, showStackTrace: false);
            }
        }


        #endregion MULTIPLE FEATURE METHODS

        #region LOGGING
        /// <summary>
        /// Static, so one logger is obtained through the Xamarin.Forms DependencyService when the
        /// type is first initialized and is shared by all instances.
        /// </summary>
        static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\devuser.DEV-PC\\source\\repos\\work\\BrameNex_Mobile\\CyroRex\\CyroRex.Shared\\ViewModels\\WorkManagement\\WorkFlow\\WorkFlowVM_Variables.cs");
        #endregion
    }
}
