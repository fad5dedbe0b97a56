/*
 * Links a task type, through WorkOrderTaskTypeGlobalId, to one feature class, naming the
 * definition expression and the display, sort and key fields to use with it.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderFeatureClassRef
    {
        public Guid GlobalId { get; set; }

        public Guid WorkOrderTaskTypeGlobalId { get; set; }

        public string FeatureClassName { get; set; }

        public string FeatureClassAliasName { get; set; }

        public string FeatureClassDefExpr { get; set; }

        public string FeatureClassDisplayField { get; set; }

        public string FeatureClassSortField { get; set; }

        public string FeatureClassKeyFieldName { get; set; }

        /// <summary>
        /// The key field type is kept as plain text, so any conversion happens in whatever code
        /// reads it.
        /// </summary>
        public string FeatureClassKeyFieldType { get; set; }
    }
}
