/*
 * Describes one outcome of a workflow rule, linked by WorkflowRuleGlobalId, with a result type
 * string and the value, comment and category IDs it refers to.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkflowRuleResult
    {
        public Guid GlobalId { get; set; }

        public Guid WorkflowRuleGlobalId { get; set; }

        public string ResultType { get; set; }

        public Guid ValueGlobalId { get; set; }

        public Guid CommentGlobalId { get; set; }

        public Guid CategoryGlobalId { get; set; }
    }
}
