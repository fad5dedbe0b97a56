/*
 * Bundles everything one workflow step needs into a single holder: the task type and work order
 * type, the work order with its features and geodatabase, and the lookup, rule, query, result and
 * task type lists. The constructor copies each argument into a get-only property, so no reference
 * can be swapped after construction. The lists themselves stay mutable and are shared with whoever
 * built the holder.
 */
using System.Collections.Generic;
using Esri.ArcGISRuntime.Data;

namespace CyroRex.Models.WorkManagement
{
    public class WorkFlowParams
    {
        /// <summary>
        /// Stores the arguments exactly as given, with no null checks, so any of them can be null.
        /// DeleteWorkFeatureVisible is true only when a caller passes true, since omitting it gives
        /// false.
        /// </summary>
        public WorkFlowParams(WorkOrderTaskType workOrderTaskType, WorkOrderType workOrderType, WorkOrder workOrder, List<Feature> workFeatures, Geodatabase workGeodatabase, List<WorkOrderFeatureClassRef> workOrderFeatureClassRefs, List<WorkflowCategoryLookup> workflowCategoryLookups, List<WorkflowValueLookup> workflowValueLookups, List<WorkOrderCommentLookup> workOrderCommentLookups, List<WorkflowRule> workflowRules, List<WorkflowRuleQuery> workflowRuleQueries, List<WorkflowRuleResult> workflowRuleResults, List<WorkOrderTaskType> workOrderTaskTypes, string featureClassAliasName, bool deleteWorkFeatureVisible = false)
        {
            WorkOrderTaskType = workOrderTaskType;
            WorkOrderType = workOrderType;
            WorkOrder = workOrder;
            WorkFeatures = workFeatures;
            WorkGeodatabase = workGeodatabase;
            WorkOrderFeatureClassRefs = workOrderFeatureClassRefs;
            WorkflowCategoryLookups = workflowCategoryLookups;
            WorkflowValueLookups = workflowValueLookups;
            WorkOrderCommentLookups = workOrderCommentLookups;
            WorkflowRules = workflowRules;
            WorkflowRuleQueries = workflowRuleQueries;
            WorkflowRuleResults = workflowRuleResults;
            WorkOrderTaskTypes = workOrderTaskTypes;
            FeatureClassAliasName = featureClassAliasName;
            DeleteWorkFeatureVisible = deleteWorkFeatureVisible;
        }

        public WorkOrderTaskType WorkOrderTaskType { get; }
        public WorkOrderType WorkOrderType { get; }
        public WorkOrder WorkOrder { get; }
        /// <summary>
        /// This is the same List instance the caller passed, not a copy, so items the caller adds
        /// or removes later show up here too.
        /// </summary>
        public List<Feature> WorkFeatures { get; }
        public Geodatabase WorkGeodatabase { get; }
        public List<WorkOrderFeatureClassRef> WorkOrderFeatureClassRefs { get; }
        public List<WorkflowCategoryLookup> WorkflowCategoryLookups { get; }
        public List<WorkflowValueLookup> WorkflowValueLookups { get; }
        public List<WorkOrderCommentLookup> WorkOrderCommentLookups { get; }
        public List<WorkflowRule> WorkflowRules { get; }
        public List<WorkflowRuleQuery> WorkflowRuleQueries { get; }
        public List<WorkflowRuleResult> WorkflowRuleResults { get; }
        public List<WorkOrderTaskType> WorkOrderTaskTypes { get; }
        public string FeatureClassAliasName { get; }
        /// <summary>
        /// A plain flag fixed at construction; nothing in this class reads it.
        /// </summary>
        public bool DeleteWorkFeatureVisible { get; }
    }
}
