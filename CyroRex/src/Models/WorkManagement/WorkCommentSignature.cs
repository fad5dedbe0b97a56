namespace CyroRex.Models.WorkManagement
{
    /// <summary>
    /// Signature comment. Its Comment hides the base one and has its own separate field, and also
    /// passes each new value to the base Comment.
    /// </summary>
    public class WorkCommentSignature : WorkCommentString, IWorkFlowComment<string>
    {
        private string _comment;

        public WorkCommentSignature(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.Signature;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }

        /// <summary>
        /// Passes the value to the base Comment, which raises the change event as the other comment types do.
        /// </summary>
        public new string Comment
        {
            get => _comment;
            set
            {
                if (_comment != value)
                {
                    _comment = value;
                    base.Comment = value;
                }
            }
        }
    }
}
