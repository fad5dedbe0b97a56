/*
 * Names a layer by numeric ID and says whether its geometry is used.
 */
namespace CyroRex.Models
{
    public class GenerateGeodatabaseLayerOption
    {
        public long LayerId { get; set; }
        public bool UseGeometry { get; set; }
    }
}
