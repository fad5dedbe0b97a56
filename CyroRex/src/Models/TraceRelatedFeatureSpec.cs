/*
 * Names a source table and a relationship name.
 */
namespace CyroRex.Models
{
    public class TraceRelatedFeatureSpec
    {
        public string SourceTable { get; set; }
        public string RelationshipName { get; set; }
    }
}
