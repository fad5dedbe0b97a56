/*
 * Holds an MMPK file string and an integer MMPK map index.
 */
namespace CyroRex.Models
{
    public class MMPKMapSpec
    {
        public string MMPKFile { get; set; }
        public int MMPKMapIndex { get; set; }
    }
}
