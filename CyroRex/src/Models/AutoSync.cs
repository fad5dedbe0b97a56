/*
 * Holds an on/off flag and a period in seconds; it starts disabled, with the period at
 * int.MaxValue.
 */
namespace CyroRex.Models
{
    public class AutoSync
    {
        public bool Enabled { get; set; }
        public int DurationInSeconds { get; set; }

        public AutoSync()
        {
            Enabled = false;
            DurationInSeconds = int.MaxValue;
        }
    }
}
