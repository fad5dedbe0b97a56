/*
 * Pairs a layer name with a definition expression string.
 */
namespace CyroRex.Models
{
    public class LayerDefinitionExpression
    {
        public string LayerName { get; set; }
        public string DefinitionExpression { get; set; }
    }
}
