namespace CyroRex.Models.WorkManagement
{
    /// <summary>
    /// Signature comment. Its Comment hides the base one and has its own separate field, so code
    /// that reads the value through WorkCommentString sees a different value.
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
        /// Raises no change event, unlike the other comment types.
        /// </summary>
        public new string Comment
        {
            get => _comment;
            set
            {
                if (_comment != value)
                {
                    _comment = value;
                }
            }
        }
    }
}
