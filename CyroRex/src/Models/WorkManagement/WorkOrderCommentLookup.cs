/*
 * Describes one comment entry for a task type: its data type, label, whether it is required, the
 * feature class field it maps to, and its order through CommentSequence.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderCommentLookup
    {
        public Guid GlobalId { get; set; }

        public Guid WorkOrderTaskTypeGlobalId { get; set; }

        public string CommentDataType { get; set; }

        public string Label { get; set; }

        public bool IsRequired { get; set; }

        public string FeatureClassName { get; set; }

        public string FeatureClassFieldName { get; set; }

        public int CommentSequence { get; set; }
    }
}
