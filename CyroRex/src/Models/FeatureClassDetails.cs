/*
 * Names a feature class along with its primary key column and geometry column.
 */
namespace CyroRex.Models
{
    public class FeatureClassDetails
    {
        public string Name { get; set; }
        public string PrimaryKey { get; set; }
        public string GeometryColumnName { get; set; }
    }
}
