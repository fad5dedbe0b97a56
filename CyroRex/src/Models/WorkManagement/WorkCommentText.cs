/*
 * A text comment is a string comment whose TypeOfComment is Text, set after the base sets String;
 * the factory creates it for COMMENTSTRING.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkCommentText : WorkCommentString, IWorkFlowComment<string>
    {
        public WorkCommentText(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.Text;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }
    }
}
