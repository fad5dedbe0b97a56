/*
 * Describes one workflow rule, tied to a task type by WorkOrderTaskTypeGlobalId, with its
 * description, author and creation date.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkflowRule
    {
        public Guid GlobalId { get; set; }

        public Guid WorkOrderTaskTypeGlobalId { get; set; }

        public string Description { get; set; }

        public string Author { get; set; }

        public DateTime CreationDate { get; set; }
    }
}
