/*
 * Models one node of a work order summary tree: a name, completed and active feature counts held
 * as text, a display string, and child nodes of the same type. Each setter raises a change notice
 * only when the value differs. SubItems starts null, so a node has no child collection until a
 * caller assigns one. Replacing the collection is announced here, while adds and removes are
 * reported by the collection itself.
 */
using System.Collections.ObjectModel;
using CyroRex.Models;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderSummaryItemTree : NotifyBase
    {

        #region Constructor

        public WorkOrderSummaryItemTree() : base(string.Empty)
        {
        }

        #endregion

        #region Properties

        private string _itemName;
        public string ItemName
        {
            get { return _itemName; }
            set
            {
                if (_itemName != value)
                {
                    _itemName = value;
                    OnPropertyChanged(nameof(ItemName));
                }
            }
        }

        /// <summary>
        /// Counts are kept as strings, so the node shows whatever text the caller formats, and no
        /// arithmetic happens here.
        /// </summary>
        private string _completedFeatures;
        public string CompletedFeatures
        {
            get { return _completedFeatures; }
            set
            {
                if (_completedFeatures != value)
                {
                    _completedFeatures = value;
                    OnPropertyChanged(nameof(CompletedFeatures));
                }
            }
        }

        private string _activeFeatures;
        public string ActiveFeatures
        {
            get { return _activeFeatures; }
            set
            {
                if (_activeFeatures != value)
                {
                    _activeFeatures = value;
                    OnPropertyChanged(nameof(ActiveFeatures));
                }
            }
        }

        private string _itemDisplayText;
        /// <summary>
        /// The property is spelled ItemDispalyText while its field is _itemDisplayText. Bindings
        /// must use the property's spelling, and nameof keeps the notice in step with it.
        /// </summary>
        public string ItemDispalyText
        {
            get { return _itemDisplayText; }
            set
            {
                if (_itemDisplayText != value)
                {
                    _itemDisplayText = value;
                    OnPropertyChanged(nameof(ItemDispalyText));
                }
            }
        }

        private ObservableCollection<WorkOrderSummaryItemTree> _subItems;

        public ObservableCollection<WorkOrderSummaryItemTree> SubItems
        {
            get { return _subItems; }
            set
            {
                // This is a reference comparison, so reassigning the same collection raises
                // nothing, even when its contents have changed.
                if (_subItems != value)
                {
                    _subItems = value;
                    OnPropertyChanged(nameof(SubItems));
                }
            }
        }

        #endregion
    }
}
