/*
 * Command handlers for a work-flow screen that open modal editors and pickers, attach work-order
 * activity codes to selected category values, copy attribute values from a related geodatabase
 * feature into the current asset's work comments or blank them, and filter comments before saving
 * them. Activity codes come from a value's comma-separated AvailableWorkOrderActivityCodes string
 * and are looked up in the tool-wide WorkOrderActivityCodes dictionary. A picker window is shown
 * when more than one code applies. SaveComment sets SelectedRelatedItem first, because
 * UpdateComment and RemoveComment both read it to find the relationship whose comment-lookup rows
 * they query. Comments are matched to those rows by WorkOrderCommentLookupGlobalId, and
 * SaveComments passes only non-hidden comments that hold a value on to SaveWorkOrderCommentResult.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using CyroRex.Models.WorkManagement;
using CyroRex.Components;
using CyroRex.Utils;
using CyroRex.Extensions;
using Xamarin.Forms;
using CyroRex.Interfaces;
using CyroRex.Views;
using Syncfusion.Data.Extensions;
using Plugin.CurrentActivity;
using CyroRex.Models;
using CyroRex.Views.WorkManagement;
using CyroRex.Views.WorkManagement.WorkFlow;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {
        #region Methods

        /// <summary>
        /// Hides the keyboard, then opens the comment editor as a modal for the WorkComment passed
        /// as the command parameter. The cast throws if the parameter is another type. The task
        /// finishes once the modal is pushed, not when the editor closes.
        /// </summary>
        private async Task SignatureClick(Object parameter)
        {
            WorkComment workComment = (WorkComment)parameter;

            DependencyService.Get<IKeyboardHelper>().HideKeyboard();

            await Application.Current.MainPage.Navigation.PushModalAsync(new CommentEditor(workComment), true);
        }

        /// <summary>
        /// Shows the current FeatureAttributes in a generic details modal and awaits PageCosedTask,
        /// so the returned task completes only after that modal closes. Any exception along the way
        /// is shown and logged instead of rethrown.
        /// </summary>
        public async Task OpenWorkFlowDetailsModal(Object parameter)
        {

            try
            {
                GenericDetailsModalViewModel modalPopoupVM = new GenericDetailsModalViewModel();

                modalPopoupVM.Title = "WorkFlow Details";
                modalPopoupVM.WindowIcon = "Workflow_ToolHeader32.png";

                modalPopoupVM.FeatureAttributes = FeatureAttributes;

                GenericDetailsModal modal = new GenericDetailsModal(modalPopoupVM);

                await Application.Current.MainPage.Navigation.PushModalAsync(modal, true);

                await modal.PageCosedTask;

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Clears both the value and the time of a date comment. The parameter only supplies the
        /// lookup id: the object actually cleared is the first comment in
        /// CurrentWorkAsset.WorkComments with the same WorkOrderCommentLookupGlobalId, cast to
        /// WorkCommentDateTime.
        /// </summary>
        private void ClearDateTimeComment(object parameter)
        {
            var dtValue = (WorkCommentDateTime)parameter;

            var wcDt = (WorkCommentDateTime)CurrentWorkAsset.WorkComments.FirstOrDefault(wc => wc.WorkOrderCommentLookupGlobalId == dtValue.WorkOrderCommentLookupGlobalId);

            wcDt.Comment = null;
            wcDt.CommentTime = null;

        }


        /// <summary>
        /// Runs when a multi-select value is toggled, with the parameter converted to the value's
        /// Id. For a selected value that has codes, each call appends one more activity code to
        /// SelectedWorkOrderActivityCodes and its description to ActivityDescription, and raises
        /// Count by one.
        /// </summary>
        private async void AddActivityCodeMulti(object parameter)
        {
            long valueId = Convert.ToInt64(parameter);

            ValueVM multiSelectValueVM = MultiselectValues.FirstOrDefault(m => m.Id == valueId);

            if (multiSelectValueVM != null)
            {
                // A deselected value, or one without available codes, loses all chosen codes and
                // its description. Count becomes 1 for a selected value and 0 for a deselected
                // one, so Count still reflects the selection when no codes apply.
                if (!multiSelectValueVM.IsSelected || string.IsNullOrWhiteSpace(multiSelectValueVM.AvailableWorkOrderActivityCodes))
                {
                    multiSelectValueVM.SelectedWorkOrderActivityCodes.Clear();
                    multiSelectValueVM.ActivityDescription = string.Empty;
                    if (multiSelectValueVM.IsSelected)
                    {
                        multiSelectValueVM.Count = 1;
                    }
                    else
                    {
                        multiSelectValueVM.Count = 0;
                    }
                    return;
                }

                // The code list is split on commas with no trimming, so each part must match a
                // dictionary key exactly. For example, "A1,B2" yields "A1" and "B2", but "A1, B2"
                // yields " B2" with a leading space.
                string[] availableActivityCodes = multiSelectValueVM.AvailableWorkOrderActivityCodes.Split(',');

                ObservableCollection<SelectFromMultipleObject> codeObjects = new ObservableCollection<SelectFromMultipleObject>();

                foreach (string activityCode in availableActivityCodes)
                {
                    // One unknown code aborts the whole addition. A warning names the code, any
                    // codes already chosen for this value are cleared, and the method returns
                    // without showing a picker.
                    if (!ApplicationManager.WorkManagementTool.WorkOrderActivityCodes.ContainsKey(activityCode))
                    {
                        await EFMessenger.warningMsg("Work order activity code '" + activityCode + "' defined for this value could not be found.");
                        multiSelectValueVM.SelectedWorkOrderActivityCodes.Clear();
                        return;
                    }

                    string desc = ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[activityCode];

                    // ObjectHeader shows the code's description and the subheader shows the code
                    // itself. HiddenString carries the code back out of the picker.
                    SelectFromMultipleObject selectFromMultipleObject = new SelectFromMultipleObject()
                    {
                        ObjectHeader = ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[activityCode],
                        ObjectSubheader = activityCode,
                        ObjectSubheaderVisible = true,
                        HiddenString = activityCode,
                        ObjectIdVisible = false
                    };

                    codeObjects.Add(selectFromMultipleObject);
                }

                // Count is raised before a code is chosen, so it stays incremented even if the
                // picker later closes without a selection.
                multiSelectValueVM.Count += 1;

                // With exactly one available code there is nothing to choose, so that code is
                // appended directly. A comma separator is added only when the description already
                // has text, e.g. "Repair" then "Repair,Inspect".
                if (codeObjects.Count == 1)
                {
                    multiSelectValueVM.SelectedWorkOrderActivityCodes.Add(codeObjects[0].HiddenString);

                    if (!string.IsNullOrWhiteSpace(multiSelectValueVM.ActivityDescription))
                    {
                        multiSelectValueVM.ActivityDescription += ",";
                    }

                    multiSelectValueVM.ActivityDescription += codeObjects[0].ObjectHeader;

                    return;
                }
                else
                {
                    // With several codes the picker is shown with both its close and cancel
                    // buttons disabled.
                    SelectFromMultipleObjectsWindow response = new SelectFromMultipleObjectsWindow("Work_FixOnSite.png", "Activity", "Select an activity type:", codeObjects);

                    response.CloseButtonVisible = false;
                    response.SetCancelButtonEnabled(false);
                    await Task.Delay(1);
                    await Application.Current.MainPage.Navigation.PushModalAsync(response, true);

                    // A non-null result from PageClosedTask means a code was picked. The code and
                    // description are then read from the window's SelectedObject.
                    if (await response.PageClosedTask != null)
                    {
                        multiSelectValueVM.SelectedWorkOrderActivityCodes.Add(response.SelectedObject.HiddenString);

                        if (!string.IsNullOrWhiteSpace(multiSelectValueVM.ActivityDescription))
                        {
                            multiSelectValueVM.ActivityDescription += ",";
                        }

                        multiSelectValueVM.ActivityDescription += response.SelectedObject.ObjectHeader;

                        return;
                    }
                    else
                    {
                        // Without a selection, all codes and the description of this value are
                        // dropped.
                        multiSelectValueVM.SelectedWorkOrderActivityCodes.Clear();
                        multiSelectValueVM.ActivityDescription = string.Empty;
                    }
                }
            }
            // Reached only when no value has the given Id or the picker closed without a
            // selection; every other path returns before this line.
            SetCommentTemplates();
        }

        /// <summary>
        /// Single-select counterpart of AddActivityCodeMulti, working on SingleSelectionValue.
        /// Unlike the multi-select path, Count is raised only after a code has actually been added,
        /// and SetCommentTemplates is not called.
        /// </summary>
        private async void AddActivityCodeSingle(object parameter)
        {

            // Same reset rule as the multi-select path: with no selection or no available codes,
            // the codes and description are cleared and Count is set to 1 when selected, 0
            // otherwise.
            if (!SingleSelectionValue.IsSelected || string.IsNullOrWhiteSpace(SingleSelectionValue.AvailableWorkOrderActivityCodes))
            {
                SingleSelectionValue.SelectedWorkOrderActivityCodes.Clear();
                SingleSelectionValue.ActivityDescription = string.Empty;
                if (SingleSelectionValue.IsSelected)
                {
                    SingleSelectionValue.Count = 1;
                }
                else
                {
                    SingleSelectionValue.Count = 0;
                }

                return;
            }


            string[] availableActivityCodes = SingleSelectionValue.AvailableWorkOrderActivityCodes.Split(',');
            ObservableCollection<SelectFromMultipleObject> codeObjects = new ObservableCollection<SelectFromMultipleObject>();
            SelectFromMultipleObject lastAutomaticSelectedCode;

            foreach (string activityCode in availableActivityCodes)
            {
                // An unknown code shows a warning, clears the chosen codes and stops; the
                // description is left as it was.
                if (!ApplicationManager.WorkManagementTool.WorkOrderActivityCodes.ContainsKey(activityCode))
                {
                    await EFMessenger.warningMsg("Work order activity code '" + activityCode + "' defined for this value could not be found.");
                    SingleSelectionValue.SelectedWorkOrderActivityCodes.Clear();
                    return;
                }

                SelectFromMultipleObject selectFromMultipleObject = new SelectFromMultipleObject()
                {
                    ObjectHeader = ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[activityCode],
                    ObjectSubheader = activityCode,
                    ObjectSubheaderVisible = true,
                    HiddenString = activityCode,
                    ObjectIdVisible = false
                };

                codeObjects.Add(selectFromMultipleObject);
            }
            if (codeObjects.Count == 1)
            {
                SingleSelectionValue.Count += 1;
                SingleSelectionValue.SelectedWorkOrderActivityCodes.Add(codeObjects[0].HiddenString);

                if (!string.IsNullOrWhiteSpace(SingleSelectionValue.ActivityDescription))
                {
                    SingleSelectionValue.ActivityDescription += ",";
                }
                SingleSelectionValue.ActivityDescription += codeObjects[0].ObjectHeader;
            }
            else
            {
                SelectFromMultipleObjectsWindow response = new SelectFromMultipleObjectsWindow("/BrameNex;component/Images/NewIcons/Work_FixOnSite.png", "Activity", "Select an activity type:", codeObjects);

                // Close and cancel are disabled only while no code has been chosen yet. The first
                // choice is therefore required, and later choices may be dismissed.
                if (SingleSelectionValue.SelectedWorkOrderActivityCodes.Count < 1)
                {
                    response.CloseButtonVisible = false;
                    response.SetCancelButtonEnabled(false);
                }

                await Task.Delay(1);
                await Application.Current.MainPage.Navigation.PushModalAsync(response, true);
                // The awaited result leads to one of three outcomes. A returned object appends its
                // code and description. No result and no SelectedObject returns with earlier
                // choices kept. No result but a SelectedObject set clears all codes and the
                // description.
                lastAutomaticSelectedCode = await response.PageClosedTask;
                if (lastAutomaticSelectedCode != null)
                {
                    SingleSelectionValue.Count += 1;
                    SingleSelectionValue.SelectedWorkOrderActivityCodes.Add(response.SelectedObject.HiddenString);

                    if (!string.IsNullOrWhiteSpace(SingleSelectionValue.ActivityDescription))
                    {
                        SingleSelectionValue.ActivityDescription += ",";
                    }

                    SingleSelectionValue.ActivityDescription += response.SelectedObject.ObjectHeader;
                }
                else if (lastAutomaticSelectedCode is null && response.SelectedObject is null)
                {
                    return;
                }
                else
                {
                    SingleSelectionValue.SelectedWorkOrderActivityCodes.Clear();
                    SingleSelectionValue.ActivityDescription = string.Empty;
                }


            }
        }

        /// <summary>
        /// Flips SortWithDisabledComponents and re-sorts immediately, so successive calls alternate
        /// between the two sort modes.
        /// </summary>
        private void ToggleSort(object parameter)
        {
            SortWithDisabledComponents = !SortWithDisabledComponents;

            SortComponents();
        }

        /// <summary>
        /// Resets the selected category to EmptyCategory, both on SelectedCategory and on its entry
        /// in WFCategories (matched by GlobalId). It also deselects every single- and multi-select
        /// value and saves the view-model state to the current asset. Nothing changes when no
        /// category is selected or no entry matches.
        /// </summary>
        private void ClearCategoryValue(object parameter)
        {
            try
            {
                if (SelectedCategory != null)
                {
                    ValueSearchTextBoxVisible = false;

                    var cat = WFCategories.FirstOrDefault(f => f.GlobalId == SelectedCategory.GlobalId);
                    if (cat != null)
                    {
                        cat.Value = EmptyCategory;
                        cat.MultiSelectionIds.Clear();
                        // While SaveVMDataToCurrentAsset runs, the category carries a newly
                        // generated SingleSelectionId and empty multi-selection ids. Right after
                        // the save, SingleSelectionId is set to Guid.Empty.
                        cat.SingleSelectionId = Guid.NewGuid();

                        SelectedCategory.Value = EmptyCategory;
                        SelectedCategory.IsDirty = true;

                        MultiselectValues.ForEach(f => f.IsSelected = false);
                        SingleSelectValues.ForEach(f => f.IsSelected = false);

                        SaveVMDataToCurrentAsset();

                        cat.SingleSelectionId = Guid.Empty;
                    }
                }

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }

        }


        /// <summary>
        /// Toggles the check state of the given related item and makes it the selected one, then
        /// copies or clears comments. The order matters because UpdateComment and RemoveComment
        /// read SelectedRelatedItem. Both are async void, so this method returns before their
        /// queries finish, and their errors are shown and logged inside them.
        /// </summary>
        public void SaveComment(object parameter)
        {

            EFHierarchicalResultItem resultItem = (EFHierarchicalResultItem)parameter;

            resultItem.IsChecked = !resultItem.IsChecked;

            SelectedRelatedItem = resultItem;

            if (resultItem.IsChecked)
            {
                UpdateComment();
            }
            else
            {
                RemoveComment();
            }

        }

        /// <summary>
        /// Makes the tapped item the selected related item. A parameter of another type throws on
        /// the cast, and that exception is shown and logged.
        /// </summary>
        public void ItemTapped(object parameter)
        {

            try
            {
                SelectedRelatedItem = (EFHierarchicalResultItem)parameter;

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Fills work comments from the attributes of the selected related feature. The
        /// relationship of its parent item selects rows of the relationship-to-comment table. Each
        /// row names a field of the destination class and the comment lookup id that receives that
        /// field's value.
        /// </summary>
        public async void UpdateComment()
        {

            try
            {
                EFLocalGDBStallion ls = new EFLocalGDBStallion();

                var parentFeatureId = SelectedRelatedItem.ParentItemId;

                EFRelationship relationship = EFUtils.GetHierarchicalResultItemById(parentFeatureId, RelatedItems).Relationship;

                GeodatabaseFeatureTable dbtable = ls.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, RelationshipToCommentLayer);

                // The query compares the relationship GlobalId field with the id upper-cased and
                // wrapped in braces; e.g. id "ab12-cd34" gives "<field> = '{AB12-CD34}'".
                string query = ApplicationManager.WorkManagementTool.RelationshipToComment_FclassRelationshipGlobalId + " = '{" + relationship.GlobalId.ToUpper() + "}'";

                FeatureQueryResult features = await ls.QueryFeatureTable(dbtable, query);

                foreach (Feature feature in features)
                {

                    string classFieldName = feature.Attributes[ApplicationManager.WorkManagementTool.RelationshipToComment_SelectedDestinationClassFld].ToString();
                    string workOrderCommentLookupGlobalId = feature.Attributes[ApplicationManager.WorkManagementTool.RelationshipToComment_WorkOrderCmtLookupGlobalId].ToString();

                    var workOrderCommentLookupGlobalIdGuid = Guid.Parse(workOrderCommentLookupGlobalId);

                    // Rows whose named field does not exist on the feature table are skipped.
                    Field field = feature.FeatureTable.Fields.FirstOrDefault(x => x.Name == classFieldName);

                    if (field != null)
                    {
                        FieldType fieldType = field.FieldType;
                        string activeFeatureValue = string.Empty;

                        // Only the variable matching the field type is read from the feature; the
                        // others keep their start values. So a Date comment fed from a non-date
                        // field gets the current local time, and an Integer or Double comment gets
                        // null. Date attributes are read as DateTimeOffset and converted to local
                        // time; any other object gives null.
                        DateTime? dtValue = DateTime.Now;
                        int? intValue = default(int?);
                        double? dblValue = default(double?);


                        // Example: an Int16 field holding 7 gives intValue 7, and Text fields give
                        // their string. Field types not listed here leave all variables at their
                        // start values.
                        switch (fieldType)
                        {
                            case FieldType.Float32:
                            case FieldType.Float64:
                                dblValue = Convert.ToDouble(SelectedRelatedItem.Feature.Attributes[classFieldName]);
                                break;
                            case FieldType.Int16:
                            case FieldType.Int32:
                                intValue = Convert.ToInt32(SelectedRelatedItem.Feature.Attributes[classFieldName]);
                                break;
                            case FieldType.Date:
                                dtValue = (SelectedRelatedItem.Feature.Attributes[classFieldName] as DateTimeOffset?)?.ToLocalDateTime();
                                break;
                            case FieldType.Text:
                                activeFeatureValue = Convert.ToString(SelectedRelatedItem.Feature.Attributes[classFieldName]);
                                break;
                            default:
                                break;
                        }

                        _ = SelectedRelatedItem.Feature.Attributes[classFieldName];

                        WorkComment workComment = CurrentWorkAsset.WorkComments.FirstOrDefault(f => f.WorkOrderCommentLookupGlobalId == workOrderCommentLookupGlobalIdGuid);

                        // The comment's own type, not the field type, chooses which value is
                        // written. A Text comment fed from a numeric field therefore receives an
                        // empty string. Unlisted comment types throw, and the catch below shows
                        // and logs the exception.
                        switch (workComment.TypeOfComment)
                        {
                            case WorkComment.DataType.Text:
                                ((WorkCommentText)workComment).Comment = activeFeatureValue;
                                break;
                            case WorkComment.DataType.String:
                                ((WorkCommentString)workComment).Comment = activeFeatureValue;
                                break;
                            case WorkComment.DataType.Date:
                                ((WorkCommentDateTime)workComment).Comment = dtValue;
                                break;
                            case WorkComment.DataType.Integer:
                                ((WorkCommentInteger)workComment).Comment = intValue;
                                break;
                            case WorkComment.DataType.Double:
                                ((WorkCommentDouble)workComment).Comment = dblValue;
                                break;
                            case WorkComment.DataType.Signature:
                                ((WorkCommentSignature)workComment).Comment = activeFeatureValue;
                                break;
                            default:
                                throw new NotImplementedException(string.Format("Comment datatype not implemented {0}", workComment.TypeOfComment));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Blanks every work comment linked through the relationship of the selected item's parent.
        /// Text, string and signature comments get an empty string; date, integer and double
        /// comments get null. It uses the same relationship query as UpdateComment, but through
        /// m_GDBStallion. Lookup ids with no matching comment are skipped.
        /// </summary>
        public async void RemoveComment()
        {
            try
            {

                EFRelationship relationship = EFUtils.GetHierarchicalResultItemById(SelectedRelatedItem.ParentItemId, RelatedItems).Relationship;

                GeodatabaseFeatureTable dbtable = m_GDBStallion.GetGeodatabaseFeatureTable(WorkFlowParams.WorkGeodatabase, RelationshipToCommentLayer);

                string query = ApplicationManager.WorkManagementTool.RelationshipToComment_FclassRelationshipGlobalId + " = '{" + relationship.GlobalId.ToUpper() + "}'";

                FeatureQueryResult features = await m_GDBStallion.QueryFeatureTable(dbtable, query);

                foreach (Feature feature in features)
                {

                    string workOrderCommentLookupGlobalId = feature.Attributes[ApplicationManager.WorkManagementTool.RelationshipToComment_WorkOrderCmtLookupGlobalId].ToString();

                    var workOrderCommentLookupGlobalIdGuid = Guid.Parse(workOrderCommentLookupGlobalId);

                    WorkComment workComment = CurrentWorkAsset.WorkComments.FirstOrDefault(f => f.WorkOrderCommentLookupGlobalId == workOrderCommentLookupGlobalIdGuid);

                    if (workComment != null)
                    {
                        switch (workComment.TypeOfComment)
                        {
                            case WorkComment.DataType.Text:
                                ((WorkCommentText)workComment).Comment = string.Empty;
                                break;
                            case WorkComment.DataType.String:
                                ((WorkCommentString)workComment).Comment = string.Empty;
                                break;
                            case WorkComment.DataType.Date:
                                ((WorkCommentDateTime)workComment).Comment = null;
                                break;
                            case WorkComment.DataType.Integer:
                                ((WorkCommentInteger)workComment).Comment = default(int?);
                                break;
                            case WorkComment.DataType.Double:
                                ((WorkCommentDouble)workComment).Comment = default(double?);
                                break;
                            case WorkComment.DataType.Signature:
                                ((WorkCommentSignature)workComment).Comment = string.Empty;
                                break;
                            default:
                                throw new NotImplementedException(string.Format("Comment datatype is not implemented {0}", workComment.TypeOfComment));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Rebuilds a work asset's saved comment results. The stored JSON and result features are
        /// cleared first. Then each visible comment that holds a value is passed to
        /// SaveWorkOrderCommentResult and counted in m_CommentCount, which this method only
        /// increments and never resets. Unknown comment types throw NotImplementedException, which
        /// is not caught here.
        /// </summary>
        private async Task SaveComments(WorkAsset workAsset)
        {
            workAsset.WorkOrderCommentResultJson = string.Empty;

            workAsset.WorkOrderCommentResultFeatures.Clear();

            foreach (WorkComment workComment in workAsset.WorkComments)
            {
                if (!workComment.IsHidden)
                {
                    bool skipComment = false;

                    switch (workComment.TypeOfComment)
                    {
                        // Address comments are kept whenever the text is non-empty, with or
                        // without AutoReverseGeocode, and skipped when null or empty. Unlike
                        // String and Text comments, whitespace-only text is kept.
                        case WorkComment.DataType.Address:

                            if (WorkFlowParams.WorkOrderTaskType.AutoReverseGeocode && !string.IsNullOrEmpty(((IWorkFlowComment<string>)workComment).Comment))
                            {
                                break;
                            }
                            if (string.IsNullOrEmpty(((IWorkFlowComment<string>)workComment).Comment))
                            {
                                skipComment = true;
                            }

                            break;
                        case WorkComment.DataType.String:
                        case WorkComment.DataType.Text:
                            if (string.IsNullOrWhiteSpace(((IWorkFlowComment<string>)workComment).Comment))
                            {
                                skipComment = true;
                            }
                            break;
                        // Dates are skipped when null or exactly 1900-01-01 00:00:00. A date on
                        // that day with any other time is kept.
                        case WorkComment.DataType.Date:
                            if (((WorkCommentDateTime)workComment).Comment == null)
                            {
                                skipComment = true;
                                break;
                            }
                            DateTime tempDate = new DateTime(1900, 1, 1);

                            var tdsVal = ((WorkCommentDateTime)workComment).Comment.Value;
                            if (DateTime.Compare(tempDate, tdsVal) == 0)
                            {
                                skipComment = true;
                            }

                            break;
                        case WorkComment.DataType.Integer:
                            if (((WorkCommentInteger)workComment).Comment == null)
                            {
                                skipComment = true;
                            }
                            break;
                        case WorkComment.DataType.Double:
                            if (((WorkCommentDouble)workComment).Comment == null)
                            {
                                skipComment = true;
                            }
                            break;
                        // A signature is skipped only when null; an empty string, as set by
                        // RemoveComment, is still saved.
                        case WorkComment.DataType.Signature:
                            if (((WorkCommentSignature)workComment).Comment == null)
                            {
                                skipComment = true;
                            }
                            break;
                        default:
                            throw new NotImplementedException(string.Format("Comment DataType not implemented {0}", workComment.TypeOfComment));
                    }
                    // Results are saved one at a time, and each save is awaited before the next
                    // comment is checked.
                    if (!skipComment)
                    {
                        await SaveWorkOrderCommentResult(workAsset, workComment.WorkOrderCommentLookupGlobalId, workComment);

                        m_CommentCount++;

                    }
                }
            }
        }
        #endregion

    }
}
