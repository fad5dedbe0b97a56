/*
 * Selection entry for a workflow category that adds a fixed multiselect flag, required and
 * one-of-many-required flags, a current value and a sequence position to the base entry. The flags
 * and value raise change notification through SetProperty; the remaining properties are plain
 * auto-properties.
 */
using System;
using System.Collections.Generic;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public class CategoryVM : SelectionBaseVM
    {

        private bool _IsRequired;
        private bool _IsOneOfManyRequired;
        private string _Value;

        /// <summary>
        /// Starts as Guid.Empty, and the id list below starts empty, so neither is null before a
        /// selection is stored.
        /// </summary>
        public Guid SingleSelectionId { get; set; } = Guid.Empty;

        public List<Guid> MultiSelectionIds { get; set; } = new List<Guid>();

        public CategoryVM(Guid globalId, string displayValue, bool canDelete , bool isMultiselect,bool isRequired, string value, int sequencePosition) : base(globalId, displayValue, canDelete)
        {
            IsMultiselect = isMultiselect;
            IsRequired = isRequired;
            Value = value;
            SequencePosition=sequencePosition;
        }

        public bool IsMultiselect { get; }

        public bool IsRequired
        {
            get { return _IsRequired; }
            set { SetProperty(ref _IsRequired, value); }
        }

        public bool IsOneOfManyRequired
        {
            get => _IsOneOfManyRequired;
            set => SetProperty(ref _IsOneOfManyRequired, value);
        }

        public string Value
        {
            get => _Value;
            set => SetProperty(ref _Value, value);
        }



        public bool IsDirty { get; set; }

        public int SequencePosition { get; set; }

    }

}
