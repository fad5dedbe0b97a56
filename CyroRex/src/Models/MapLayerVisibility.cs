/*
 * Pairs a unique layer id string with a visibility flag.
 */
namespace CyroRex.Models
{
    public class MapLayerVisibility
    {
        public string UniqueLayerId { get; set; }
        public bool IsVisible { get; set; }
    }
}
