/*
 * Links a feature class relationship and a comment lookup by GlobalId, with a chosen destination
 * class field.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class RelationshipToComment
    {
        public Guid GlobalId { get; set; }
        public Guid FclassRelationshipGlobalId { get; set; }
        public Guid WorkOrderCommentLookupGlobalId { get; set; }
        public string SelectedDestinationClassField { get; set; }
    }
}
