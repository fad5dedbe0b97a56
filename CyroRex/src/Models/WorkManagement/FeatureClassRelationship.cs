/*
 * Describes one relationship between an origin class and a destination class: its GlobalId, a
 * linked work order feature class reference GlobalId, cardinality, the key fields on each side,
 * path labels in both directions, and a selectable flag.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class FeatureClassRelationship
    {
        public Guid GlobalId { get; set; }
        public Guid WorkOrderFclassRefGlobalId { get; set; }
        public string Cardinality { get; set; }
        public string OriginClass { get; set; }
        public string OriginPrimaryKey { get; set; }
        public string OriginForeignKey { get; set; }
        public string DestinationClass { get; set; }
        public string DestinationPrimaryKey { get; set; }
        public string DestinationForeignKey { get; set; }
        public string ForwardPathLabel { get; set; }
        public string BackwardPathLabel { get; set; }
        public bool IsSelectable { get; set; }
    }
}
