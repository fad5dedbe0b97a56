/*
 * Gathers the outcome of a stitch operation: a success flag and warning messages.
 */
using System.Collections.Generic;

namespace CyroRex.Models
{
    public class GeodatabaseStitchResults
    {
        public List<string> WarningMessages { get; set; }
        public bool WasSuccessful { get; set; }

        /// <summary>
        /// Starts with an empty list and WasSuccessful false, so a caller must set success
        /// explicitly.
        /// </summary>
        public GeodatabaseStitchResults()
        {
            WarningMessages = new List<string>();
            WasSuccessful = false;
        }

        /// <summary>
        /// Warnings are appended in order and duplicates are kept; a null array throws when
        /// enumerated.
        /// </summary>
        public void AppendWarnings(string[] warnings)
        {
            foreach(string warning in warnings)
            {
                WarningMessages.Add(warning);
            }
        }
    }
}
