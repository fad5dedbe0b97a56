/*
 * Holds a header string, an object-id visibility flag and a foreground color string.
 */
namespace CyroRex.Models
{
    public class StatusBase
    {
        public string ObjectHeader { get; set; }
        public bool ObjectIdVisible { get; set; }
        public string ForegroundColor { get; set; }
    }
}
