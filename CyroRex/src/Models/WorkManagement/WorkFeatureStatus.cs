namespace CyroRex.Models.WorkManagement
{
    /// <summary>
    /// Status codes of a work feature. Completed work is not active; active work has a higher code.
    /// </summary>
    public enum WorkFeatureStatus : short
    {
        NotActive = 0
    }
}
