/*
 * A double comment that keeps a nullable number and a separate text form. The two setters are
 * independent, so neither updates the other, and each notifies only on a real change.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkCommentDouble : WorkComment, IWorkFlowComment<double?>
    {
        private double? _comment;
        private string _commentString;

        public WorkCommentDouble(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.Double;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }

        /// <summary>
        /// Nullable comparison treats null to null as no change, and null to 0 as a change.
        /// </summary>
        public double? Comment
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

        public string CommentString
        {
            get => _commentString;
            set
            {
                if (_commentString != value)
                {
                    _commentString = value;
                    OnPropertyChanged("CommentString");
                }
            }
        }
    }
}
