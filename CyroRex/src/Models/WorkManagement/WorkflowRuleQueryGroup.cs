/*
 * Holds per-group state for rule conditions: a group number, a join condition string and a
 * settable criteria flag.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkflowRuleQueryGroup
    {
        public int GroupId { get; set; }

        public string JoinCondition { get; set; }

        public bool MeetsCriteria { get; set; }
    }
}
