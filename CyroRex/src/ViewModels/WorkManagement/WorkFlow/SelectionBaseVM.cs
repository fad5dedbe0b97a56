/*
 * Base for selectable list entries: a GlobalId fixed at construction, plus display text and
 * selected, hidden and deletable flags, each raising change notification through
 * NotifyBase.SetProperty.
 */
using System;
using System.Runtime.CompilerServices;
using CyroRex.Models;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public class SelectionBaseVM : NotifyBase
    {
        private bool _IsSelected;
        private bool _IsHidden;
        private bool _CanDelete;
        private string _DisplayValue;

        public SelectionBaseVM(Guid globalId, string displayValue, bool canDelete) : base("")
        {
            // DisplayValue and CanDelete are set through their properties, so construction goes
            // through SetProperty just like later changes; GlobalId has no setter and keeps this
            // value.
            GlobalId = globalId;
            DisplayValue = displayValue;
            CanDelete = canDelete;
        }

        public Guid GlobalId { get; }

        public string DisplayValue
        {
            get => _DisplayValue;
            set=>SetProperty(ref _DisplayValue, value);
        }

        public bool IsSelected
        {
            get => _IsSelected;
            set=>SetProperty(ref _IsSelected, value);
        }


        public bool CanDelete
        {
            get => _CanDelete;
            set=>SetProperty(ref _CanDelete , value);
        }

        public bool IsHidden
        {
            get => _IsHidden;
            set=>SetProperty(ref _IsHidden, value);
        }
    }
}
