/*
 * Describes one condition of a workflow rule that compares a category with a value through an
 * operator string. GroupId, JoinCondition and Sequence place it among the rule's other conditions,
 * and MeetsCriteria is a settable outcome flag.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkflowRuleQuery
    {
        public Guid GlobalId { get; set; }

        public Guid WorkflowRuleGlobalId { get; set; }

        public Guid CategoryGlobalId { get; set; }

        public string Operator { get; set; }

        public Guid ValueGlobalId { get; set; }

        public int GroupId{ get; set; }

        public string JoinCondition { get; set; }

        public int Sequence { get; set; }

        public bool MeetsCriteria { get; set; }
    }
}
