/*
 * Holds one comment with its text, author and date for binding; each setter raises a change
 * notice, under a literal property name, only when the value differs.
 */
namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderJsonFieldCommentValue : NotifyBase
    {
        #region Constructors

        public WorkOrderJsonFieldCommentValue() : base(string.Empty)
        {
        }

        #endregion

        #region Properties

        private string _comments;
        public string Comments
        {
            get { return _comments; }
            set
            {
                if (_comments != value)
                {
                    _comments = value;
                    // Must match the property name exactly for bindings to update, since the
                    // literal is not checked against the property.
                    OnPropertyChanged("Comments");
                }
            }
        }

        private string _commentAuthor;
        public string CommentAuthor
        {
            get { return _commentAuthor; }
            set
            {
                if (_commentAuthor != value)
                {
                    _commentAuthor = value;
                    OnPropertyChanged("CommentAuthor");
                }
            }
        }

        /// <summary>
        /// The date is stored as text, not DateTime, so formatting is left to whoever sets it.
        /// Values are compared as ordinal strings, so two spellings of the same date count as a
        /// change and raise a notice.
        /// </summary>
        private string _commentDate;
        public string CommentDate
        {
            get { return _commentDate; }
            set
            {
                if (_commentDate != value)
                {
                    _commentDate = value;
                    OnPropertyChanged("CommentDate");
                }
            }
        }

        #endregion
    }
}
