/*
 * A string comment holding one text value, and the base for the address, text and signature
 * comments, which overwrite the String type this constructor sets. Comment compares strings
 * ordinally, so a change of case alone still notifies.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkCommentString : WorkComment, IWorkFlowComment<string>
    {
        private string _comment;

        public WorkCommentString(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.String;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }

        public string Comment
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
