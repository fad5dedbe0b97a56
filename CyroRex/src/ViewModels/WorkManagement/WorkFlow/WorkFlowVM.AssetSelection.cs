/*
 * Drives asset tab selection in the workflow view model. Choosing a tab saves the on-screen edits
 * to the outgoing asset, makes the chosen asset current, builds or reuses its workflow categories
 * and option values, applies stored value results, and lays out its comments in two columns.
 * Clicking the "New" placeholder tab turns it into a named new asset and appends a fresh
 * placeholder. Categories and options are cached on each WorkAsset, so they are built from the
 * lookup tables in WorkFlowParams only the first time an asset is shown. Helpers also sort the
 * displayed lists, build a query filter for an asset feature by geometry type, and compose the
 * symbol string used to colour the asset from a bracketed template.
 */
using CyroRex;
using System;
using System.Collections.Generic;
using System.Linq;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;
using ZXing.Client.Result;
using CyroRex.Extensions;
using Syncfusion.Data.Extensions;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    /// <summary>
    /// Class to Control the main Window
    /// </summary>
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {
        #region Methods

        /// <summary>
        /// Select an asset (tab) and display info about that Asset
        /// </summary>
        /// <param name="assetVM"></param>
        private void SelectAsset(AssetVM assetVM)
        {
            // Reselecting the tab that is already selected returns at once, so nothing is saved,
            // reloaded or rebuilt. A null assetVM passes through and only reloads the display of
            // the current asset.
            if (assetVM != null && assetVM.IsSelected)
            {
                return;
            }
            //the new asset
            if (AssetTabs.Any() && assetVM != null)
            {
                // Looked up before the branch because both branches need it: the "New" branch
                // renames this asset and the other branch makes it current.
                var asset = Assets.FirstOrDefault(f => f.GlobalId == assetVM.GlobalId);
                // The tab labelled "New" is a placeholder. Selecting it turns its asset into a
                // real new asset and appends a fresh placeholder after it.
                if (assetVM.DisplayValue == "New")
                {
                    if (asset != null)
                    {
                        // The header takes the first asset's layer name when that asset has a
                        // geodatabase feature and a layer name. For example, layer "Pipe" with
                        // NewAssetCount 2 gives "Pipe-New 2"; otherwise it gives "Asset-New 2".
                        if (Assets[0].GeodatabaseFeature != null && Assets[0].LayerName != string.Empty)
                        {
                            asset.Header = Assets[0].LayerName + "-New " + NewAssetCount;
                        }
                        else
                        {
                            asset.Header = "Asset-New " + NewAssetCount;
                        }
                        // Incremented after the header is built, so the next new asset gets the
                        // next number and the placeholder below gets the incremented count as its
                        // ObjectId.
                        NewAssetCount++;
                        asset.DeleteButtonVisibility = true;
                        // The tab mirrors the asset's new header and delete flag, so it no longer
                        // reads "New" and takes the normal branch when it is selected.
                        assetVM.DisplayValue = asset.Header;
                        assetVM.CanDelete = asset.DeleteButtonVisibility;
                        // The fresh placeholder gets its own GlobalId so that its tab and asset
                        // can be matched, and it cannot be deleted.
                        WorkAsset newAsset = new WorkAsset(null, "") { Header = "New", DeleteButtonVisibility = false, GlobalId = Guid.NewGuid(), ObjectId = NewAssetCount };
                        Assets.Add(newAsset);
                        AssetTabs.Add(new AssetVM(newAsset.GlobalId, newAsset.Header, newAsset.DeleteButtonVisibility));
                        // Selects the tab just before the new placeholder, which is the converted
                        // tab when the placeholder was last. Its label is no longer "New", so the
                        // recursive call saves the old asset and makes this one current. When that
                        // call returns, this call continues below and loads categories and
                        // comments again for the same current asset.
                        SelectAsset(AssetTabs[AssetTabs.Count - 2]);
                    }
                }
                else
                {
                    //save the current asset
                    if (!LoadingWorkflow)
                    {
                        // Skipped while LoadingWorkflow is set. Otherwise the form's values are
                        // written to the outgoing asset, which is why this must run before
                        // CurrentWorkAsset is replaced below.
                        SaveVMDataToCurrentAsset();
                    }
                    //save the selected asset to be the current asset
                    AssetTabs.ForEach(tab => tab.IsSelected = false);
                    // Only the tab whose GlobalId matches is marked selected. If none matches, no
                    // tab stays selected and SelectedAssetVM keeps its old value.
                    var selectedTab = AssetTabs.FirstOrDefault(t => t.GlobalId == assetVM.GlobalId);
                    if (selectedTab != default(AssetVM))
                    {
                        selectedTab.IsSelected = true;
                        SelectedAssetVM = selectedTab;
                    }
                    // CurrentWorkAsset is set even when no matching WorkAsset was found, and
                    // everything below works on it.
                    CurrentWorkAsset = asset;
                }
            }
            //load the UI validation categories
            bool categoriesBuilt = CurrentWorkAsset.WorkflowCategories.Count == 0;
            // categoriesBuilt is read before LoadCategories because LoadCategories fills
            // WorkflowCategories for an asset that has none. True means the categories are being
            // built now and stored results must be applied once; an asset seen before keeps its
            // categories with their current values.
            LoadCategories();
            //Load the default category
            SelectCategory(WFCategories.FirstOrDefault());

            //Set the current asset values
            if (categoriesBuilt)
            {
                // SetValueResults raises counts for every stored result, so running it only on a
                // first build keeps counts from growing on each revisit.
                SetValueResults(CurrentWorkAsset);
            }

            // Both comment columns are rebuilt from the lookups on every selection.
            WorkCommentsCol1.Clear();
            WorkCommentsCol2.Clear();
            var commentLookups = WorkFlowParams.WorkOrderCommentLookups
                .Where(c => c.WorkOrderTaskTypeGlobalId == WorkFlowParams.WorkOrderTaskType.GlobalId)
                .OrderBy(c => c.CommentSequence)
                .ToList();
            //if the current work asset has no comments then we are adding some
            bool addWorkComments = false;
            // An asset with no comments yet gets the new comment objects stored on it below. An
            // asset that already has comments is left as it is.
            if (CurrentWorkAsset.WorkComments.Count == 0)
            {
                addWorkComments = true;
            }

            bool col1 = true;
            foreach (WorkOrderCommentLookup commentLookup in commentLookups)
            {
                // The factory's concrete comment type must match the lookup's CommentDataType, or
                // the casts in LoadExistingCommentValue throw InvalidCastException.
                WorkComment comment = WorkCommentFactory.Instance.CreateWorkComment(commentLookup);
                //See if any comments exist for this particular asset
                LoadExistingCommentValue(commentLookup, comment);
                // Comments alternate between the columns in sequence order. With five lookups, the
                // first, third and fifth go to column 1, and the second and fourth go to column 2.
                if (col1)
                {
                    WorkCommentsCol1.Add(comment);
                }
                else
                {
                    WorkCommentsCol2.Add(comment);
                }
                col1 = !col1; //toggle the status - to put comments in the right column
                if (addWorkComments)
                {
                    // The same comment object goes into both the column and the asset, so edits
                    // made in the UI show on the asset.
                    CurrentWorkAsset.WorkComments.Add(comment);
                }
            }
            SetUpIntelligentWorkflow(WorkFlowParams.WorkOrderTaskType.GlobalId);
        }

        /// <summary>
        /// Add valid values to be displayed on the screen 
        /// </summary>
        /// <param name="workflowCategoryLookup"></param>
        /// <param name="workflowCategory"></param>
        private void AddValidValues(WorkflowCategoryLookup workflowCategoryLookup, WorkflowCategory workflowCategory)
        {
            // The values come in lookup-table order and are not sorted here. ValueSequence is
            // copied onto each item so the display can be ordered later.
            List<WorkflowValueLookup> values = GetValuesForCategory(workflowCategoryLookup.GlobalId);
            if (workflowCategoryLookup.IsMultiselect)
            {
                // Existing options are disposed and removed first, so a rebuild gives one fresh,
                // unchecked, zero-count option per lookup value.
                workflowCategory.MultiselectValues.DisposeEnumerables();
                workflowCategory.MultiselectValues.Clear();
                foreach (WorkflowValueLookup valueLooup in values)
                {
                    // GlobalId and WorkflowValueLookupGlobalId both hold the value lookup's id.
                    // SetValueResults finds multiselect options by WorkflowValueLookupGlobalId.
                    WorkMultiselect workmultiSelect = new WorkMultiselect(valueLooup.Value)
                    {
                        Category = workflowCategoryLookup.CategoryName,
                        Label = valueLooup.Value,
                        ValueSequence = valueLooup.ValueSequence,
                        AttachmentRequired = valueLooup.AttachmentRequired,
                        FixOnSite = valueLooup.FixOnSite,
                        AllowMultiples = valueLooup.AllowMultiples,
                        AvailableWorkOrderActivityCodes = valueLooup.WorkOrderActivityCodes,
                        WorkCommentLookupGlobalId = valueLooup.WorkCommentLookupGlobalId,
                        CommentTemplate = valueLooup.CommentTemplate,
                        Count = 0,
                        GlobalId = valueLooup.GlobalId,
                        WorkflowCategoryLookupGlobalId = workflowCategoryLookup.GlobalId,
                        WorkflowValueLookupGlobalId = valueLooup.GlobalId,
                        Checked = false
                    };

                    workflowCategory.MultiselectValues.Add(workmultiSelect);
                }
            }
            else
            {
                // Single-select values are appended to Values, which is not cleared first. In this
                // file the method runs from LoadCategories only on newly created categories.
                // SetValueResults finds these values by GlobalId.
                foreach (WorkflowValueLookup valueLooup in values)
                {
                    var workCategoryValue = new WorkflowCategoryValue(valueLooup.Value)
                    {
                        Value = valueLooup.Value,
                        ValueSequence = valueLooup.ValueSequence,
                        GlobalId = valueLooup.GlobalId,
                        WorkflowCategoryLookupGlobalId = workflowCategoryLookup.GlobalId,
                        Category = workflowCategoryLookup.CategoryName,
                        Label = valueLooup.Value,
                        AttachmentRequired = valueLooup.AttachmentRequired,
                        FixOnSite = valueLooup.FixOnSite,
                        AllowMultiples = valueLooup.AllowMultiples,
                        AvailableWorkOrderActivityCodes = valueLooup.WorkOrderActivityCodes,
                        WorkCommentLookupGlobalId = valueLooup.WorkCommentLookupGlobalId,
                        CommentTemplate = valueLooup.CommentTemplate,
                        Count = 0,
                        WorkflowValueLookupGlobalId = valueLooup.GlobalId,
                    };
                    workflowCategory.Values.Add(workCategoryValue);
                }
            }
        }

        /// <summary>
        /// Retrieve the values for the category from the ValueLookups
        /// </summary>
        /// <param name="categoryGlobalId"></param>
        /// <returns></returns>
        private List<WorkflowValueLookup> GetValuesForCategory(Guid categoryGlobalId)
        {
            try
            {
                // Matches on the category id and gives an empty list when nothing matches. Any
                // exception is shown and logged, and null is returned instead of a list.
                var filteredValues = WorkFlowParams.WorkflowValueLookups.
                    Where(w => w.WorkflowCategoryLookupGlobalId == categoryGlobalId).ToList();
                return filteredValues;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
                return null;
            }
        }

        /// <summary>
        /// Load the existing comment if there is any already against this asset
        /// </summary>
        /// <param name="commentLookup"></param>
        /// <param name="workComment"></param>
        private void LoadExistingCommentValue(WorkOrderCommentLookup commentLookup, WorkComment workComment)
        {
            // Stored results keep the lookup id as text, so it is compared with Guid.ToString(),
            // which gives lowercase hyphenated digits without braces. An id stored in upper case
            // or with braces does not match, and the comment keeps its factory defaults.
            var commentResult = CurrentWorkAsset.WorkOrderCommentResultFeatures.
                FirstOrDefault(c => c.Workflow_Comment_Lookup_GlobalID == commentLookup.GlobalId.ToString());
            if (commentResult != null)
            {
                //load the value
                switch (commentLookup.CommentDataType.ToUpper())
                {
                    // The data type is upper-cased, so matching ignores case. Each case casts the
                    // comment to the class for that data type.
                    case "ADDRESS":
                        ((WorkCommentAddress)workComment).Comment = commentResult.Comment_Result;
                        break;

                    // The stored text is parsed as a DateTimeOffset and converted with
                    // ToLocalDateTime. The same value fills both the date and the time picker, and
                    // text that does not parse throws FormatException.
                    case "DATE":
                        ((WorkCommentDateTime)workComment).Comment = System.DateTimeOffset.Parse(commentResult.Comment_Result).ToLocalDateTime();
                        //load the date as well into the time picker
                        ((WorkCommentDateTime)workComment).CommentTime = System.DateTimeOffset.Parse(commentResult.Comment_Result).ToLocalDateTime();
                        break;

                    case "DOUBLE":
                        ((WorkCommentDouble)workComment).Comment = Convert.ToDouble(commentResult.Comment_Result);
                        break;

                    // Convert.ToInt32 also gives 0 for null. Text with a fraction throws
                    // FormatException, and a value outside the Int32 range throws
                    // OverflowException.
                    case "INTEGER":
                        ((WorkCommentInteger)workComment).Comment = Convert.ToInt32(commentResult.Comment_Result);
                        break;

                    case "STRING":
                        ((WorkCommentString)workComment).Comment = commentResult.Comment_Result;
                        break;

                    case "COMMENTSTRING":
                        ((WorkCommentText)workComment).Comment = commentResult.Comment_Result;
                        break;

                    case "SIGNATURE":
                        ((WorkCommentSignature)workComment).Comment = commentResult.Comment_Result;
                        break;

                    default:
                        // An unknown data type throws only when a stored result exists; with no
                        // result the switch is never reached.
                        throw new NotImplementedException("Comment data type not implemented " + commentLookup.CommentDataType);
                }
            }
        }

        /// <summary>
        /// Load the Categories and Values for the Asset
        /// </summary>
        private void LoadCategories()
        {
            // Cleared so that the list shows only the current asset's categories.
            WFCategories.Clear();
            //Get the list of validations from the Run configuration file
            List<WorkflowCategoryLookup> categories = WorkFlowParams.WorkflowCategoryLookups.
                Where(c => c.WorkOrderTaskTypeGlobalId == WorkFlowParams.WorkOrderTaskType.GlobalId)
                .OrderBy(c => c.CategorySequence).ToList();
            //move the view over to the create object
            if (CurrentWorkAsset.WorkflowCategories.Count == 0)
            {
                // Runs only when the asset has no categories yet. It makes one WorkflowCategory
                // per lookup of the task type, in CategorySequence order, and later selections of
                // the asset reuse these objects with their edits.
                categories.ForEach(cat =>
                {
                    // Value holds the summary built by GetCategoryValue. IsRequiredByDefault keeps
                    // the lookup's setting alongside IsRequired.
                    var workflow = new WorkflowCategory(cat.CategoryName)
                    {
                        Heading = cat.CategoryName,
                        Category = cat.CategoryName,
                        CategorySequence = cat.CategorySequence,
                        Value = GetCategoryValue(cat),
                        Enabled = true,
                        IsRequired = cat.IsRequired,
                        IsRequiredByDefault = cat.IsRequired,
                        GlobalId = cat.GlobalId,
                        IsMultiselect = cat.IsMultiselect
                    };
                    // Options are filled in before the category is stored on the asset.
                    AddValidValues(cat, workflow);
                    CurrentWorkAsset.WorkflowCategories.Add(workflow);
                });
            }
            foreach (WorkflowCategory workflow in CurrentWorkAsset.WorkflowCategories)
            {
                // Each category becomes an unselected CategoryVM carrying its heading, flags,
                // current value summary and sequence.
                WFCategories.Add(new CategoryVM(workflow.GlobalId, workflow.Heading, false, workflow.IsMultiselect, workflow.IsRequired, workflow.Value, workflow.CategorySequence));
            }
        }

        /// <summary>
        /// Set the values for the Asset in the UI based on the results
        /// </summary>
        private void SetValueResults(WorkAsset workAsset)
        {
            // Each stored result is applied to one option, so two results for the same multiselect
            // option give a Count of 2.
            foreach (WorkOrderValueResult valueResult in workAsset.WorkOrderValueResultFeatures)
            {
                // The lookup id text is parsed into a Guid; malformed text throws FormatException.
                var valueGuid = new Guid(valueResult.Workflow_Value_Lookup_GlobalID);
                // The category is found by name: the value id is mapped to its category lookup,
                // and that lookup's CategoryName is compared with each category's Category.
                // Results whose category is not found are skipped by the null check.
                var category = workAsset.WorkflowCategories.FirstOrDefault(a => a.Category == GetCategoryNameFromValueGlobalId(valueGuid));
                if (category != null)
                {
                    if (category.IsMultiselect)
                    {
                        var id = new Guid(valueResult.Workflow_Value_Lookup_GlobalID);
                        // Options are matched on WorkflowValueLookupGlobalId, as set in
                        // AddValidValues.
                        var multiselect = category.MultiselectValues.FirstOrDefault(a => a.WorkflowValueLookupGlobalId == id);
                        // Only null skips the codes here, so an empty code string is still added.
                        // A known code appends its description, comma-separated; for example, two
                        // results give "Repair,Replace".
                        if (valueResult.Value_ActivityCodes != null)
                        {
                            var codes = valueResult.Value_ActivityCodes;
                            multiselect.SelectedWorkOrderActivityCodes.Add(codes);
                            if (ApplicationManager.WorkManagementTool.WorkOrderActivityCodes.ContainsKey(codes))
                            {
                                if (!string.IsNullOrWhiteSpace(multiselect.ActivityDescription))
                                {
                                    multiselect.ActivityDescription += ",";
                                }
                                multiselect.ActivityDescription += ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[codes];
                            }
                        }
                        // Whatever the codes, the option is checked, its count rises by one, and
                        // the add button shows when the option allows multiples.
                        multiselect.Checked = true;
                        multiselect.Count++;
                        multiselect.DisplayAddButton = multiselect.AllowMultiples;
                    }
                    else
                    {
                        // Each single-select result overwrites the category's Value, so the last
                        // result for a category wins.
                        category.Value = valueResult.Value_Result;
                        var catValue = category.Values.FirstOrDefault(w => w.GlobalId == valueGuid);
                        if (!string.IsNullOrEmpty(valueResult.Value_ActivityCodes))
                        {
                            var codes = valueResult.Value_ActivityCodes;
                            catValue.SelectedWorkOrderActivityCodes.Add(codes);
                            if (ApplicationManager.WorkManagementTool.WorkOrderActivityCodes.ContainsKey(codes))
                            {
                                if (!string.IsNullOrWhiteSpace(catValue.ActivityDescription))
                                {
                                    catValue.ActivityDescription += ",";
                                }
                                catValue.ActivityDescription += ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[codes];
                                catValue.DisplayAddButton = catValue.AllowMultiples;
                                // Count is the number of comma-separated descriptions, so
                                // "Repair,Replace" gives 2. With an unknown code, the count and
                                // the add button stay unchanged.
                                catValue.Count = catValue.ActivityDescription.Split(',').Count();
                            }
                        }
                        else
                        {
                            // A result without activity codes adds one to the count.
                            catValue.Count++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve the category name from the combination of the GUID and the valuelookups
        /// </summary>
        /// <param name="valueGlobalId"></param>
        /// <returns></returns>
        private string GetCategoryNameFromValueGlobalId(Guid valueGlobalId)
        {
            try
            {
                // Makes two linear scans: from the value lookup id to its category id, then from
                // the category id to its name. If no value lookup matches, categoryGlobalId keeps
                // its initial value. An empty name is returned when no category matches or when an
                // exception is shown and logged.
                Guid categoryGlobalId = new Guid();
                foreach (WorkflowValueLookup valueLookup in WorkFlowParams.WorkflowValueLookups)
                {
                    if (valueLookup.GlobalId == valueGlobalId)
                    {
                        categoryGlobalId = valueLookup.WorkflowCategoryLookupGlobalId;
                        break;
                    }
                }
                foreach (WorkflowCategoryLookup categoryLookup in WorkFlowParams.WorkflowCategoryLookups)
                {
                    if (categoryLookup.GlobalId == categoryGlobalId)
                    {
                        return categoryLookup.CategoryName;
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the current results of the asset selected
        /// </summary>
        /// <param name="cat"></param>
        /// <returns></returns>
        private string GetCategoryValue(WorkflowCategoryLookup cat)
        {
            // Starts as EmptyCategory, which is also the result when the selected tab has no work
            // asset or none of its stored values belong to this category.
            string returnValue = EmptyCategory;

            // The asset is found through SelectedAssetVM, not CurrentWorkAsset; SelectAsset sets
            // both together on a normal selection.
            var workAsset = Assets.FirstOrDefault(a => a.GlobalId == this.SelectedAssetVM.GlobalId);
            List<string> selectedValueGlobalIds = new List<string>();

            if (workAsset != null)
            {
                // Ids are compared as text, with the category id formatted by Guid.ToString(), so
                // stored ids must be lowercase and without braces to match.
                selectedValueGlobalIds = workAsset.WorkOrderValueResultFeatures
                               .Where(f => f.Workflow_Category_Lookup_GlobalID == cat.GlobalId.ToString())
                               .Select(f => f.Workflow_Value_Lookup_GlobalID).ToList();

                // Keeps the category's value lookups whose id text is among the selected ids, in
                // ValueSequence order.
                var result = WorkFlowParams.WorkflowValueLookups
                    .Where(l => l.WorkflowCategoryLookupGlobalId == cat.GlobalId && selectedValueGlobalIds.Contains(l.GlobalId.ToString()))
                                         .OrderBy(l => l.ValueSequence).ToList();

                if (result.Any())
                {
                    returnValue = string.Empty;
                    // The values are joined first; for example, Crack and Leak give "Crack, Leak,
                    // ". The first TrimEnd then drops the trailing space and TrimEnd(',') drops
                    // the comma, leaving "Crack, Leak".
                    result.ForEach(val => returnValue += val.Value + ", ");
                    returnValue = returnValue.TrimEnd().TrimEnd(',');
                }
                else
                {
                    returnValue = EmptyCategory;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Sort the components sequence. Also, send the disabled components to teh bottom of the list 
        /// </summary>
        private void SortComponents()
        {
            // Each displayed list is first ordered by its sequence field.
            WFCategories.Sort(o => o.SequencePosition);
            MultiselectValues.Sort(o => o.ValueSequence);
            SingleSelectValues.Sort(o => o.ValueSequence);
            WorkCommentsCol1.Sort(o => o.CommentSequence);
            WorkCommentsCol2.Sort(o => o.CommentSequence);

            // When SortWithDisabledComponents is set, a second pass groups the entries. Ascending
            // on IsHidden puts visible entries before hidden ones, because false sorts before
            // true, and descending on IsEnabled puts enabled values first.
            if (SortWithDisabledComponents)
            {
                WFCategories.Sort(o => o.IsHidden);
                // Custom Ordering : false (disabled) > true (enabled)
                MultiselectValues.SortDesc(o => o.IsEnabled);
                SingleSelectValues.SortDesc(o => o.IsEnabled);
                WorkCommentsCol1.Sort(o => o.IsHidden);
                WorkCommentsCol2.Sort(o => o.IsHidden);
            }
        }

        /// <summary>
        /// Retrieve/build the where clause based on the type of asset
        /// </summary>
        /// <param name="workFeature"></param>
        /// <returns></returns>
        private string GetAssetFeatureWhereClause(Feature workFeature)
        {
            // The clause compares the asset table's relation field with the feature's GlobalID,
            // upper-cased and in braces; for example, an id of "a1b2" gives "Field = '{A1B2}'".
            // Single quotes are doubled so they stay inside the SQL string literal.
            string whereClause;
            // The geometry type picks the fields. Polylines use the line fields and points use the
            // point fields; any other geometry falls through to the polygon fields.
            if (workFeature.Geometry is Polyline)
            {
                //We're a Line Asset
                whereClause = ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderLine_GlobalID + " = '{"
                        + workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
            }
            else if (workFeature.Geometry is MapPoint)
            {
                //we're a point asset
                whereClause = ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPoint_GlobalID + " = '{"
                    + workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
            }
            else
            {
                //must be a polygon
                whereClause = ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPolygon_GlobalID + " = '{"
                     + workFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
            }
            return whereClause;
        }

        /// <summary>
        /// Work out the symbol value to be used to colour the asset
        /// </summary>
        /// <returns></returns>
        private string CalculateSymbol()
        {
            // Without a task type no symbol can be built, so an empty string is returned.
            if (WorkFlowParams.WorkOrderTaskType == null)
                return string.Empty;

            // Tokens are names in square brackets. When no template is configured, the default
            // joins the task type and the feature status with "|".
            string symbolTemplate = WorkFlowParams.WorkOrderTaskType.JsonConfigSettings?.SymbolTemplate 
                ?? "[WorkOrderTaskType]|[WorkFeatureCompletedCode]";

            string returnVal = symbolTemplate;
            // Tokens are looked up in this dictionary by their lower-cased name. The replacement
            // targets each token exactly as it is written in the template.
            Dictionary<string, string> dict = BuildDictionaryOfCategoryValues();
            // Splitting on ']' leaves each token name after its '['. For example, "[A]|[B]" splits
            // into "[A", "|[B" and an empty piece, and the loop collects A and B.
            var categories = symbolTemplate.Split(']');
            List<string> columns = new List<string>();
            foreach (string rs in categories)
            {
                if (rs.Contains("["))
                {
                    columns.Add(rs.Substring(rs.IndexOf('[') + 1, rs.Length - rs.IndexOf('[') - 1));
                }
            }
            // Category values are substituted first, so a dictionary key equal to a built-in
            // token's lower-cased name replaces that token before the built-in steps below.
            if (dict.Count > 0 && columns.Count > 0)
            {
                foreach (string column in columns)
                {
                    if (dict.ContainsKey(column.ToLower()))
                    {
                        returnVal = returnVal.Replace("[" + column + "]", dict[column.ToLower()]);
                    }
                }
            }
            if (returnVal.Contains("[WorkOrderTaskType]"))
            {
                // A remaining task type token becomes the task type's WOTaskType.
                returnVal = returnVal.Replace("[WorkOrderTaskType]", WorkFlowParams.WorkOrderTaskType.WOTaskType);
            }
            if (returnVal.Contains("[WorkFeatureCompletedCode]"))
            {
                // The status is read from the work feature through the point status field name,
                // whatever its geometry.
                var val2 = m_WorkFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_Status].ToString();
                returnVal = returnVal.Replace("[WorkFeatureCompletedCode]", val2);
            }
            // Loops until no ']' remains, so every unresolved token is removed.
            while (returnVal.Contains("]"))
            {
                var end = returnVal.LastIndexOf(']');
                var start = returnVal.LastIndexOf('[', end);
                var cut = start < 0 ? end : Math.Max(start - 1, 0);
                // Removes the last remaining bracketed token together with the character just
                // before it, usually the "|" separator. Example: "PIPE|2|[Cond]" becomes "PIPE|2".
                // The loop works from the end so earlier tokens keep their positions. A token at
                // the very start is cut from position 0, and a "]" with no "[" is removed alone.
                returnVal = returnVal.Substring(0, cut) + returnVal.Substring(end + 1);
            }
            // The separator is swapped in only after the unresolved tokens are gone; for example,
            // "PIPE|2" with separator "_" becomes "PIPE_2".
            returnVal = returnVal.Replace("|", ApplicationManager.WorkManagementTool.SymbolFieldSeparator);
            return returnVal;

        }
        #endregion Methods
    }
}
