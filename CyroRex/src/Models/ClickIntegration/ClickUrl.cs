/*
 * Named action URL paired with a data string, held as plain settable values.
 */
namespace CyroRex.Models.ClickIntegration
{
    public class ClickUrl
    {
        public string Name { get; set; }
        public string ActionUrl { get; set; }
        public string Data { get; set; }
    }
}
