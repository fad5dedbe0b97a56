/*
 * Holds one flag for whether a category is summarized.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkFlowCategoryLookupSettings
    {
        public bool SummarizeCategory { get; set; }
    }
}
