/*
 * Reports how a workflow ended through five flags; the setters are internal, so only code in this
 * assembly can set them and other callers can only read them.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkFlowResults
    {
        public bool PageClosed { get; internal set; }

        public bool Saved { get; internal set; }

        public bool Completed { get; internal set; }

        public bool HasResults { get; internal set; }

        public bool WorkFeatureDeleted { get; internal set; }
        // WorkFeature asset was deleted
    }
}
