/*
 * Evaluates workflow rules against the values selected on the current asset, and applies each
 * rule's results: hiding, requiring and defaulting categories, values and comments. A selection
 * change reaches SelectedWorkflowValueChanged, which finds the value's task type and calls
 * SetUpIntelligentWorkflow. That method runs ApplyIntelligentWorkflowRules over the task type's
 * rules and then over every rule in m_CachedWorkflowRules, which is the shared set of rules
 * currently met. Applying a result can clear or set selections, which calls
 * SelectedWorkflowValueChanged again, so evaluation nests; LoadingWorkflow stops that re-entry and
 * all defaulting. A lowercase category-to-value dictionary and a ProcessRelatedResults overload
 * are also built here.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;
using CyroRex.Models.WorkManagement;
using Android.Content;
using System.Linq;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Models;
using CyroRex.Components;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using FFImageLoading;
using Rect = Android.Graphics.Rect;
using Color = Android.Graphics.Color;
using Plugin.CurrentActivity;
using CyroRex;
using System.ComponentModel;
using Xamarin.Forms.Internals;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public partial class WorkFlowVM : ViewModelBase, IDisposable
    {
        // used to build "easy" result, category pair
        private Dictionary<string, string> BuildDictionaryOfCategoryValues()
        {
            // Keys are lowercased, so entries for the same category from several assets overwrite
            // one another and the last asset visited wins.
            Dictionary<string, string> categoryValues = new Dictionary<string, string>();
            foreach (WorkAsset workAsset in Assets)
            {
                // Assets whose Header is "New" add nothing to the dictionary.
                if (workAsset.Header == "New") continue;
                foreach (WorkflowCategory category in workAsset.WorkflowCategories)
                {
                    if (!category.IsMultiselect)
                    {
                        // A single-select category still showing EmptyCategory or its own Heading
                        // has no selection, so it adds no entry.
                        if (category.Value == EmptyCategory || category.Value == category.Heading)
                            continue;
                        // The lookup matches on the category's GlobalId and the displayed value
                        // text, giving the GlobalId of the selected value lookup; Guid.Empty is
                        // the fallback when nothing matches.
                        var valueGlobalId = GetValueGlobalIdFromResultAndCategory(category.GlobalId, category.Value, Guid.Empty);
                        var valueObject = category.Values.FirstOrDefault(w => w.GlobalId == valueGlobalId);
                        // The key comes from the value object's Category, not from the workflow
                        // category itself.
                        categoryValues[valueObject.Category.ToLower()] = valueObject.Value; //csv
                    }
                    else
                    {
                        //multiselect
                        //build list of selected items
                        var selectedMultiSelectItems = GetCheckedMultiSelectItems(category);
                        // Only checked items whose WorkflowCategoryLookupGlobalId equals this
                        // category's GlobalId are counted.
                        var numberOfChecked = selectedMultiSelectItems.Count(x => x.WorkflowCategoryLookupGlobalId == category.GlobalId);
                        // One match stores that item's Label, two or more store "MULTIPLE", and
                        // zero leaves the category out. For example, two checked items give
                        // "multiple" as the value under the lowercased category name.
                        if (numberOfChecked == 1)
                        {
                            //need to find the one that matches the lookup
                            categoryValues[category.Category.ToLower()] = selectedMultiSelectItems.FirstOrDefault(x => x.WorkflowCategoryLookupGlobalId == category.GlobalId).Label; //csv
                        }
                        else if (numberOfChecked > 1)
                        {
                            categoryValues[category.Category.ToLower()] = "MULTIPLE";
                        }
                    }
                }
            }
            return categoryValues;
        }

        private List<WorkMultiselect> GetCheckedMultiSelectItems(WorkflowCategory workflowCategory)
        {
            // Materialised as a list so the caller can count and then search it without filtering
            // MultiselectValues again.
            return workflowCategory.MultiselectValues.Where(w => w.Checked).ToList();
        }

        /// <summary>
        /// Finds the first value lookup with the given category lookup id and value text. Returns
        /// defaultValue when there is no match or when the search throws.
        /// </summary>
        private Guid GetValueGlobalIdFromResultAndCategory(Guid workFlowCategoryLookupGlobalId, string selectedValue, Guid defaultValue)
        {
            try
            {
                var returnValue = defaultValue;
                var workFlowValueLookup = WorkFlowParams.WorkflowValueLookups.FirstOrDefault(wvl => wvl.WorkflowCategoryLookupGlobalId == workFlowCategoryLookupGlobalId && wvl.Value == selectedValue);
                if (workFlowValueLookup != null)
                {
                    returnValue = workFlowValueLookup.GlobalId;
                }
                return returnValue;
            }
            catch (Exception e)
            {
                // The exception is shown and logged, and defaultValue is returned so the caller
                // can carry on.
                EFMessenger.ShowAndLogExceptions(e); return defaultValue;
            }
        }

        /// <summary>
        /// Method to determine whether a newly selected workflow value matches a workflow rule query
        /// in which case a workflow result is invoked.
        /// </summary>
        /// <param name="workOrderTaskTypeGuid"></param>
        private void SetUpIntelligentWorkflow(Guid workOrderTaskTypeGuid)
        {
            try
            {
                //get workflow rules for selected work order task type
                var workflowRules = WorkFlowParams.WorkflowRules.Where(r => r.WorkOrderTaskTypeGlobalId == workOrderTaskTypeGuid);
                // Additions to and removals from the cache are collected during a pass and merged
                // afterwards, so every rule in a pass sees the same cache membership.
                var addedCachedWorkflowRules = new List<WorkflowRule>();
                var removedCachedWorkflowRules = new List<WorkflowRule>();
                foreach (var wr in workflowRules)
                    ApplyIntelligentWorkflowRules(wr, addedCachedWorkflowRules, removedCachedWorkflowRules);
                // Both merges happen after the loop. Nested evaluation, started through
                // SelectedWorkflowValueChanged during the pass, may already have changed
                // m_CachedWorkflowRules by this point.
                m_CachedWorkflowRules.AddRange(addedCachedWorkflowRules);
                removedCachedWorkflowRules.ForEach(r => m_CachedWorkflowRules.Remove(r));
                // The side lists are emptied so the second pass starts with no pending changes.
                addedCachedWorkflowRules.Clear();
                removedCachedWorkflowRules.Clear();
                // The second pass re-evaluates every cached rule, including rules of other task
                // types. A cached rule that no longer holds is queued for removal, and its results
                // are applied again with false. ToList takes a snapshot, so nested calls that
                // change the cache do not break this enumeration.
                foreach (var wr in m_CachedWorkflowRules.ToList())
                    ApplyIntelligentWorkflowRules(wr, addedCachedWorkflowRules, removedCachedWorkflowRules);
                m_CachedWorkflowRules.AddRange(addedCachedWorkflowRules);
                removedCachedWorkflowRules.ForEach(r => m_CachedWorkflowRules.Remove(r));
                // Re-sorting follows evaluation because results may have changed IsHidden or
                // IsRequired on components.
                CurrentWorkAsset.SortComponents(CurrentWorkAsset.CurrentWorkflowCategory);
                SortComponents();
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        /// <summary>
        /// Works out whether one rule holds from its queries, updates the cache lists to match, and
        /// then applies all of the rule's results using that true or false outcome.
        /// </summary>
        private void ApplyIntelligentWorkflowRules(WorkflowRule wr, List<WorkflowRule> addedCachedWorkflowRules, List<WorkflowRule> removedCachedWorkflowRules)
        {
            try
            {
                //get rule queries
                var wrqs = WorkFlowParams.WorkflowRuleQueries.Where(q => q.WorkflowRuleGlobalId == wr.GlobalId);
                // Every query starts as not met. A query whose category is missing or empty, whose
                // value is not found, or whose operator is neither "=" nor "<>" therefore counts
                // as false. The query objects are shared, so the flag persists on them.
                wrqs.ToList().ForEach(c => c.MeetsCriteria = false);

                var wrrs = WorkFlowParams.WorkflowRuleResults.Where(r => r.WorkflowRuleGlobalId == wr.GlobalId);
                //if there are queries and results process query
                if (wrqs.Count() > 0)
                {
                    foreach (var wrq in wrqs)
                    {
                        //get category for query
                        var workFlowCategory = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(c => c.GlobalId == wrq.CategoryGlobalId);
                        //get value global id
                        if (workFlowCategory != null && workFlowCategory.Value != EmptyCategory)
                        {
                            //if multiselect
                            if (workFlowCategory.IsMultiselect)
                            {
                                // For multiselect categories the query's ValueGlobalId is matched
                                // against the item GlobalIds, and the item's Checked flag decides
                                // the outcome.
                                var workMultiSelect = workFlowCategory.MultiselectValues.FirstOrDefault(m => m.GlobalId == wrq.ValueGlobalId);
                                if (workMultiSelect != null)
                                {
                                    //set MeetsCriteria for wrq
                                    if (wrq.Operator == "=")
                                    {
                                        // "=" is met when the item is checked, and "<>" is met
                                        // when it is not checked.
                                        if (workMultiSelect.Checked)
                                            wrq.MeetsCriteria = true;
                                        else
                                            wrq.MeetsCriteria = false;
                                    }
                                    else if (wrq.Operator == "<>")
                                    {
                                        if (!workMultiSelect.Checked)
                                            wrq.MeetsCriteria = true;
                                        else
                                            wrq.MeetsCriteria = false;
                                    }
                                }
                            }
                            else
                            {
                                // For single-select categories the value's Selected flag is used,
                                // not the category's displayed Value text.
                                var value = workFlowCategory.Values.FirstOrDefault(v => v.GlobalId == wrq.ValueGlobalId);
                                if (value != null)
                                {
                                    if (wrq.Operator == "=")
                                    {
                                        if (value.Selected)
                                            wrq.MeetsCriteria = true;
                                        else
                                            wrq.MeetsCriteria = false;

                                    }
                                    else if (wrq.Operator == "<>")
                                    {
                                        if (!value.Selected)
                                            wrq.MeetsCriteria = true;
                                        else
                                            wrq.MeetsCriteria = false;
                                    }
                                }
                            }
                        }
                    }
                }
                // Group ids appear in the order of their first query by Sequence. For example,
                // sequences 1 (group 2), 2 (group 1) and 3 (group 2) give groups 2 then 1.
                var groupNumberList = wrqs.OrderBy(q => q.Sequence).Select(q => q.GroupId).Distinct();
                var workflowRuleGroups = new List<WorkflowRuleQueryGroup>();
                foreach (int groupId in groupNumberList)
                {
                    var workflowRuleQueryGroup = new WorkflowRuleQueryGroup();
                    workflowRuleQueryGroup.GroupId = groupId;
                    // Within a group, queries are folded left to right by Sequence, with no
                    // operator precedence.
                    var queryGroup = wrqs.Where(q => q.GroupId == groupId).OrderBy(q => q.Sequence);
                    bool intermediateResult = true;
                    var joinCondition = string.Empty;
                    var n = 1;
                    foreach (var wrq in queryGroup)
                    {
                        // The first query seeds the result. Each later query is combined with it
                        // by the join condition of the query before it, because joinCondition is
                        // only updated at the end of each iteration.
                        if (n == 1)
                            intermediateResult = wrq.MeetsCriteria;
                        else
                        {
                            // OR can only turn the result true. If neither side is true, the
                            // result stays false. A join that is neither OR nor AND ignores the
                            // query entirely. Example: A true with AND, B false with OR, C true
                            // gives true, then false, then true.
                            if (joinCondition.ToUpper() == "OR")
                            {
                                if (intermediateResult == true || wrq.MeetsCriteria == true)
                                    intermediateResult = true;
                            }
                            else if (joinCondition.ToUpper() == "AND")
                            {
                                if (intermediateResult == true && wrq.MeetsCriteria == true)
                                    intermediateResult = true;
                                else
                                    intermediateResult = false;
                            }
                        }
                        joinCondition = wrq.JoinCondition;
                        n++;
                    }
                    workflowRuleQueryGroup.MeetsCriteria = intermediateResult;
                    // The group's JoinCondition is its last query's join, and it links this group
                    // to the next group.
                    workflowRuleQueryGroup.JoinCondition = joinCondition;
                    workflowRuleGroups.Add(workflowRuleQueryGroup);
                }

                // Groups are folded the same way as queries, with each group's join deciding how
                // it combines with the following group.
                var n2 = 1;
                // With no queries there are no groups, so ruleResult stays true and the rule's
                // results are applied as if met.
                bool ruleResult = true;
                string ruleJoinCondition = string.Empty;
                foreach (var wrg in workflowRuleGroups)
                {
                    if (n2 == 1)
                        ruleResult = wrg.MeetsCriteria;
                    else
                    {
                        if (ruleJoinCondition.ToUpper() == "OR")
                        {
                            if (ruleResult == true || wrg.MeetsCriteria == true)
                                ruleResult = true;
                        }
                        else if (ruleJoinCondition.ToUpper() == "AND")
                        {
                            if (ruleResult == true && wrg.MeetsCriteria == true)
                                ruleResult = true;
                            else
                                ruleResult = false;
                        }
                    }
                    ruleJoinCondition = wrg.JoinCondition;
                    n2++;
                }
                // A met rule is queued for the cache only if it is neither cached nor already
                // queued. An unmet rule is queued for removal only if it is cached and not yet
                // queued.
                if (ruleResult == true)
                {
                    if (!m_CachedWorkflowRules.Any(c => c.GlobalId == wr.GlobalId) && !addedCachedWorkflowRules.Any(c => c.GlobalId == wr.GlobalId))
                        addedCachedWorkflowRules.Add(wr);
                }
                else
                {
                    if (m_CachedWorkflowRules.Any(c => c.GlobalId == wr.GlobalId) && !removedCachedWorkflowRules.Any(c => c.GlobalId == wr.GlobalId))
                        removedCachedWorkflowRules.Add(wr);
                }

                // Results are applied with the rule's outcome whether it is true or false, so a
                // rule that stops holding un-hides or un-requires what it set.
                foreach (WorkflowRuleResult wrr in wrrs)
                {
                    // ResultType is matched uppercased. Unknown types fall through to default and
                    // do nothing.
                    switch (wrr.ResultType.ToUpper())
                    {
                        case "HIDE":
                            // A category id without a value id means the whole category is hidden
                            // or shown.
                            if (wrr.CategoryGlobalId != Guid.Empty && wrr.ValueGlobalId == Guid.Empty)
                            {
                                WorkflowCategory category = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(c => c.GlobalId == wrr.CategoryGlobalId);
                                // Inside the switch, continue moves to the next result, so this
                                // result's comment and value parts are skipped as well.
                                if (category == null) continue;
                                category.IsHidden = ruleResult;
                                if (ruleResult == true)
                                {
                                    // Hiding clears the category. Each selection it drops calls
                                    // SelectedWorkflowValueChanged, which runs rule evaluation
                                    // again for that value's task type.
                                    category.Value = EmptyCategory;
                                    if (category.IsMultiselect)
                                    {
                                        foreach (var workMultiSelect in category.MultiselectValues)
                                        {
                                            if (workMultiSelect.Checked)
                                            {
                                                workMultiSelect.Checked = false;
                                                SelectedWorkflowValueChanged(workMultiSelect.GlobalId);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        foreach (var value in category.Values)
                                        {
                                            if (value.Selected)
                                            {
                                                value.Selected = false;
                                                SelectedWorkflowValueChanged(value.GlobalId);
                                            }
                                        }
                                    }
                                }
                            }

                            // Comments are matched on WorkOrderCommentLookupGlobalId, not on the
                            // comment's own id.
                            if (wrr.CommentGlobalId != Guid.Empty)
                            {
                                WorkComment comment = CurrentWorkAsset.WorkComments.FirstOrDefault(c => c.WorkOrderCommentLookupGlobalId == wrr.CommentGlobalId);
                                if (comment == null) continue;
                                comment.IsHidden = ruleResult;
                            }

                            // A category id with a value id hides or shows a single value inside
                            // the category.
                            if (wrr.CategoryGlobalId != Guid.Empty && wrr.ValueGlobalId != Guid.Empty)
                            {
                                WorkflowCategory workFlowCategory = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(c => c.GlobalId == wrr.CategoryGlobalId);
                                if (workFlowCategory != null)
                                {
                                    if (workFlowCategory.IsMultiselect)
                                    {
                                        foreach (var workMultiSelect in workFlowCategory.MultiselectValues)
                                        {
                                            if (workMultiSelect.GlobalId == wrr.ValueGlobalId)
                                            {
                                                // HideWMS also records the item in
                                                // m_MultiSelectValuesHidden, or removes it from that
                                                // list, alongside setting IsHidden.
                                                HideWMS(workMultiSelect, ruleResult);
                                                if (ruleResult == true && workMultiSelect.Checked)
                                                {
                                                    workMultiSelect.Checked = false;
                                                    SelectedWorkflowValueChanged(workMultiSelect.GlobalId);
                                                }
                                            }
                                        }
                                        // When no checked item is left in the category, its Value
                                        // returns to EmptyCategory.
                                        if (!workFlowCategory.MultiselectValues.Any(w => w.Checked))
                                        {
                                            workFlowCategory.Value = EmptyCategory;
                                        }
                                    }
                                    else
                                    {
                                        foreach (var categoryValue in workFlowCategory.Values)
                                        {
                                            if (categoryValue.GlobalId == wrr.ValueGlobalId)
                                            {
                                                categoryValue.IsHidden = ruleResult;
                                                if (ruleResult == true && categoryValue.Selected)
                                                {
                                                    categoryValue.Selected = false;
                                                    // Value is reset before the change is raised, so
                                                    // nested evaluation already sees the category as
                                                    // empty.
                                                    workFlowCategory.Value = EmptyCategory;
                                                    SelectedWorkflowValueChanged(categoryValue.GlobalId);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case "REQUIRED":
                            // A category id without a value id sets whether the category is
                            // required.
                            if (wrr.CategoryGlobalId != Guid.Empty && wrr.ValueGlobalId == Guid.Empty)
                            {
                                WorkflowCategory category = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(c => c.GlobalId == wrr.CategoryGlobalId);
                                if (category == null) continue;
                                // IsRequired follows the rule's outcome, but IsRequiredByDefault
                                // forces it back to true, so a rule that stops holding cannot
                                // un-require a default-required category.
                                category.IsRequired = ruleResult;
                                //NB Required by default takes precedence
                                if (category.IsRequiredByDefault)
                                    category.IsRequired = true;
                            }

                            if (wrr.CommentGlobalId != Guid.Empty)
                            {
                                WorkComment comment = CurrentWorkAsset.WorkComments.FirstOrDefault(c => c.WorkOrderCommentLookupGlobalId == wrr.CommentGlobalId);
                                if (comment == null) continue;
                                comment.IsRequired = ruleResult;
                                //NB Required by default takes precedence
                                if (comment.IsRequiredByDefault)
                                    comment.IsRequired = true;
                            }
                            break;

                        case "DEFAULTVALUE":
                            // Defaults are not applied while LoadingWorkflow is set, so loading
                            // does not change the values being loaded.
                            if (!LoadingWorkflow)
                            {
                                if (wrr.CategoryGlobalId != Guid.Empty && wrr.ValueGlobalId != Guid.Empty)
                                {
                                    WorkflowCategory workFlowCategory = CurrentWorkAsset.WorkflowCategories.FirstOrDefault(c => c.GlobalId == wrr.CategoryGlobalId);
                                    // Here continue skips to the next result when the category is
                                    // missing or is the one currently being edited.
                                    if (workFlowCategory == null || workFlowCategory == CurrentWorkAsset.CurrentWorkflowCategory) continue;  //dont default the value if the category is the current category
                                    if (workFlowCategory.IsMultiselect)
                                    {
                                        var v = (from v2 in workFlowCategory.MultiselectValues where v2.GlobalId == wrr.ValueGlobalId select v2).ToList();
                                        foreach (var value in v)
                                        {
                                            if (value.GlobalId == wrr.ValueGlobalId)
                                            {
                                                if (ruleResult == true && value.Checked == false && value.IsHidden == false)  //don't default the value if it has been hidden by a hide result
                                                {
                                                    // A multiselect category with a checked item
                                                    // displays its Heading rather than EmptyCategory.
                                                    workFlowCategory.Value = workFlowCategory.Heading;
                                                    value.Checked = true;
                                                    SelectedWorkflowValueChanged(value.GlobalId);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (workFlowCategory.Value == EmptyCategory)    //if a value has already been defaulted don't default others
                                        {
                                            var v = (from v2 in workFlowCategory.Values where v2.GlobalId == wrr.ValueGlobalId select v2).ToList();
                                            foreach (var value in v)
                                            {
                                                if (value.GlobalId == wrr.ValueGlobalId)
                                                {
                                                    if (ruleResult == true && value.Selected == false && value.IsHidden == false)  //don't default the value if it has been hidden by a hide result
                                                    {
                                                        // Value is set before the change is raised, so
                                                        // nested evaluation sees the defaulted value. Any
                                                        // other DEFAULTVALUE result for this category then
                                                        // meets the EmptyCategory guard above and is
                                                        // skipped.
                                                        workFlowCategory.Value = value.Value;
                                                        value.Selected = true;
                                                        SelectedWorkflowValueChanged(value.GlobalId);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            break;
                    }
                }
                // The view model attributes are synced after each rule is evaluated, not once per
                // whole evaluation.
                SyncVMAttributes();
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        /// <summary>
        /// Keeps m_MultiSelectValuesHidden in step with IsHidden. Entries are compared by Id, so
        /// hiding the same item twice adds it only once. Showing it removes whichever entry has
        /// that Id, even if it is a different instance.
        /// </summary>
        private void HideWMS(WorkMultiselect workMS, bool hide)
        {
            workMS.IsHidden = hide;
            if (hide)
            {
                if (m_MultiSelectValuesHidden.FirstOrDefault(w => w.Id == workMS.Id) == null)
                    m_MultiSelectValuesHidden.Add(workMS);
            }
            else
            {
                var w = m_MultiSelectValuesHidden.FirstOrDefault(w2 => w2.Id == workMS.Id);
                if (w != null)
                    m_MultiSelectValuesHidden.Remove(w);
            }
        }

        /// <summary>
        /// This is an action that is invoked when a workflow category/value is selected.
        /// </summary>
        /// <param name="workflowValueLookupGlobalId"></param>
        private void SelectedWorkflowValueChanged(Guid workflowValueLookupGlobalId)
        {
            try
            {
                // While LoadingWorkflow is set, selection changes trigger no rule evaluation. This
                // also ends nested evaluation during loading.
                if (LoadingWorkflow) return;
                try
                {
                    // Follows value lookup, then category lookup, then task type. If any link is
                    // missing, the method returns without evaluating rules.
                    var workflowValueLookup = WorkFlowParams.WorkflowValueLookups.FirstOrDefault(v => v.GlobalId == workflowValueLookupGlobalId);
                    if (workflowValueLookup is null) return;
                    var workflowCategoryLookup = WorkFlowParams.WorkflowCategoryLookups.FirstOrDefault(c => c.GlobalId == workflowValueLookup.WorkflowCategoryLookupGlobalId);
                    if (workflowCategoryLookup is null) return;
                    var workflowTaskType = WorkFlowParams.WorkOrderTaskTypes.FirstOrDefault(w => w.GlobalId == workflowCategoryLookup.WorkOrderTaskTypeGlobalId);
                    if (workflowTaskType is null) return;
                    // Re-evaluates every rule of the task type that owns the changed value, plus
                    // all cached rules.
                    SetUpIntelligentWorkflow(workflowTaskType.GlobalId);
                }
                catch (Exception e)
                {
                    EFMessenger.ShowAndLogExceptions(e);
                }
            }
            catch (Exception e)
            {
                EFMessenger.ShowAndLogExceptions(e);
            }
        }

        /// <summary>
        /// Passes the feature class key field name and type from the reference when one is given,
        /// and nulls when it is not.
        /// </summary>
        private async Task<bool> ProcessRelatedResults(FeatureLayer featureLayer, string assetKey, WorkOrderFeatureClassRef workOrderFeatureClassRef)
        {
            bool returnMarker = true;
            if (workOrderFeatureClassRef != null)
                await ProcessRelatedResults(featureLayer, assetKey, workOrderFeatureClassRef.FeatureClassKeyFieldName, workOrderFeatureClassRef.FeatureClassKeyFieldType);
            else
                await ProcessRelatedResults(featureLayer, assetKey, (string)null, (string)null);
            // The returned value is true whenever the awaited call completes without throwing.
            return returnMarker;
        }
    }
}
