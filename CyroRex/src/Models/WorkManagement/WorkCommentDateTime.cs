/*
 * A date comment that keeps a date value and a separate time-of-day value and merges them. Setting
 * the time writes the date part of Comment (or today's date when Comment is null) plus the new
 * time into both fields. Setting the date re-applies the stored time. Each setter notifies only
 * for its own property name.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkCommentDateTime : WorkComment, IWorkFlowComment<DateTime?>
    {
        private DateTime? _comment;
        private DateTime? _commentTime;
        
        public WorkCommentDateTime(WorkOrderCommentLookup workOrderCommentLookup) : base(workOrderCommentLookup)
        {
            TypeOfComment = DataType.Date;
            IsRequiredByDefault = (bool)workOrderCommentLookup.IsRequired;
            CommentSequence = (int)workOrderCommentLookup.CommentSequence;
        }

        public DateTime? Comment
        {
            get => _comment;
            set
            {
                // Setting null over null does nothing and raises no notification.
                if (_comment == null && value == null) return;

                if (value != _comment)
                {
                    _comment = value;

                    // Example: with a stored time of 14:30:05, a new Comment at midnight on some
                    // day becomes that day at 14:30:05, and milliseconds are dropped.
                    if(_commentTime != null && _comment != null)
                    {
                        DateTime newDateTime = new DateTime(((DateTime)_comment).Year, ((DateTime)_comment).Month, ((DateTime)_comment).Day,
                            ((DateTime)_commentTime).Hour, ((DateTime)_commentTime).Minute, ((DateTime)_commentTime).Second);

                        if (_comment != newDateTime)
                        {
                            _comment = newDateTime;
                        }
                    }

                    OnPropertyChanged("Comment");
                }
            }
        }

        public DateTime? CommentTime
        {
            get => _commentTime;
            set
            {
                // Only the hour, minute and second of the incoming value are used, so its date
                // part is ignored.
                if (value != null)
                {
                    DateTime newDateTime = default(DateTime);

                    if (_comment == null)
                    {
                        newDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, ((DateTime)value).Hour, ((DateTime)value).Minute, ((DateTime)value).Second);
                    }
                    else
                    {
                        newDateTime = new DateTime(((DateTime)_comment).Year, ((DateTime)_comment).Month, ((DateTime)_comment).Day, ((DateTime)value).Hour, ((DateTime)value).Minute, ((DateTime)value).Second);
                    }

                    if (_commentTime != newDateTime)
                    {
                        _commentTime = newDateTime;
                        // Comment is overwritten directly, and no Comment notification is raised.
                        _comment = newDateTime;

                        OnPropertyChanged("CommentTime");
                    }
                }
                else if (value == null)
                {
                    // Clearing the time leaves Comment unchanged and notifies even when the time
                    // was already null.
                    _commentTime = value;
                    OnPropertyChanged("CommentTime");
                }
            }
        }
    }
}
