/*
 * Backs one tab of a form with a caption and a selected flag; each setter raises PropertyChanged
 * only when the value actually changes.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderFormTabItem : NotifyBase
    {
        public WorkOrderFormTabItem() : base(String.Empty) { }
        #region TabText

        private string _tabText;
        public string TabText
        {
            get { return _tabText; }
            set
            {
                if (_tabText != value)
                {
                    _tabText = value;
                    // The property name is passed as a string literal, so renaming the property
                    // means updating this literal, or bindings stop receiving notices.
                    OnPropertyChanged("TabText");
                }
            }
        }

        #endregion
        #region Selected

        private bool _selected;
        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        #endregion

    }
}
