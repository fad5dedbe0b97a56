/*
 * Maps a code to its description for a given layer and field, with a visibility flag.
 */
namespace CyroRex.Models
{
    public class LookupItem
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public bool Visible { get; set; }
        public string LayerName { get; set; }
        public string FieldName { get; set; }
    }
}
