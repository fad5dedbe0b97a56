/*
 * Base for the typed work comment classes. It copies the label, required flag, ids and feature
 * class names from a WorkOrderCommentLookup, or takes just the two ids, and passes an empty string
 * to the NotifyBase constructor. Subclasses set TypeOfComment, IsRequiredByDefault and
 * CommentSequence and add their own Comment value. The flag properties notify only when their
 * value actually changes.
 */
using System;
using System.Runtime.CompilerServices;

namespace CyroRex.Models.WorkManagement
{
    public abstract class WorkComment : NotifyBase
    {
        bool _isHidden;
        bool _isOneOfManyRequired;
        bool _isRequired;

        public enum DataType
        {
            Address,
            Date,
            Double,
            Integer,
            String,
            Text,
            Signature,
        };

        /// <summary>
        /// Because of the explicit casts, this constructor throws if the lookup's IsRequired or
        /// either of its Guid values is null.
        /// </summary>
        protected WorkComment(WorkOrderCommentLookup workOrderCommentLookup) : base("")
        {
            Label = workOrderCommentLookup.Label;
            IsRequired = (bool)workOrderCommentLookup.IsRequired;
            WorkOrderTaskTypeGlobalId = (Guid)workOrderCommentLookup.WorkOrderTaskTypeGlobalId;
            WorkOrderCommentLookupGlobalId = (Guid)workOrderCommentLookup.GlobalId;
            Feature_Class_Name = workOrderCommentLookup.FeatureClassName;
            Feature_Class_Name_Field_Name = workOrderCommentLookup.FeatureClassFieldName;
        }

        /// <summary>
        /// Leaves Label and both feature class names null and IsRequired false.
        /// </summary>
        protected WorkComment(Guid workOrderCommentLookupGlobalId, Guid workOrderTaskTypeGlobalId) : base("")
        {
            WorkOrderCommentLookupGlobalId = workOrderCommentLookupGlobalId;
            WorkOrderTaskTypeGlobalId = workOrderTaskTypeGlobalId;
        }

        public string Label { get; protected set; }
        public string Feature_Class_Name { get; protected set; }
        public string Feature_Class_Name_Field_Name { get; protected set; }
        public Guid WorkOrderCommentLookupGlobalId { get; protected set; }
        public Guid WorkOrderTaskTypeGlobalId { get; protected set; }
        /// <summary>
        /// Subclasses set this from the lookup, so it keeps the original required flag while
        /// IsRequired can change later.
        /// </summary>
        public bool IsRequiredByDefault { get; protected set; }
        public int CommentSequence { get; set; }
        public DataType TypeOfComment { get; protected set; }

		public bool IsHidden
		{
			get => _isHidden;
			set
			{
				if (_isHidden == value)	return;

				_isHidden = value;
				OnPropertyChanged("IsHidden");
			}
		}

		public bool IsOneOfManyRequired
        {
            get => _isOneOfManyRequired;
            set
            {
                if (_isOneOfManyRequired == value) return;

                _isOneOfManyRequired = value;
                OnPropertyChanged("IsOneOfManyRequired");
            }
        }

        /// <summary>
        /// Always reads true; the setter discards any value and raises no notification.
        /// </summary>
        public bool IsEnabled
        {
            get => true;
            set { }
        }

        public bool IsRequired
        {
            get => _isRequired;
            set
            {
                if (_isRequired != value)
                {
                    _isRequired = value;
                    OnPropertyChanged("IsRequired");
                }
            }
        }
    }
}
