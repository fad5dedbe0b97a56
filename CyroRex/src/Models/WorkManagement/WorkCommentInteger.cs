/*
 * An integer comment holding a nullable int. Its constructor marks the type as Integer and copies
 * the required flag and sequence from the lookup. Comment notifies only when the value actually
 * changes.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkCommentInteger : WorkComment, IWorkFlowComment<int?>
    {
        private int? _comment;

        public WorkCommentInteger(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.Integer;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }

        public int? Comment
        {
            get => _comment;
            set
            {
                if (_comment != value)
                {
                    _comment = value;
                    OnPropertyChanged("Comment");
                }
            }
        }
    }
}
