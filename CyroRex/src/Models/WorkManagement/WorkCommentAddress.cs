/*
 * An address comment is a string comment whose TypeOfComment is Address; this constructor
 * overwrites the String type that the base constructor set.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkCommentAddress : WorkCommentString, IWorkFlowComment<string>
    {
        public WorkCommentAddress(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.Address;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }
    }
}
