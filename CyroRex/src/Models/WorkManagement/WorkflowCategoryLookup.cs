/*
 * Describes one workflow category for a work order task type: its ids, name and sequence, flags
 * for multiselect, required, needs GIS and needs follow-up, and a settings object under
 * Json_Config.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkflowCategoryLookup
    {
        public long ObjectId { get; set; }
        public Guid GlobalId { get; set; }
        public Guid WorkOrderTaskTypeGlobalId { get; set; }
        public string CategoryName { get; set; }
        public bool IsMultiselect { get; set; }
        public int CategorySequence { get; set; }
        public bool IsRequired { get; set; }
        public bool RequiresGIS { get; set; }
        public bool RequiresFollowup { get; set; }
        public WorkFlowCategoryLookupSettings Json_Config { get; set; }
    }
}
