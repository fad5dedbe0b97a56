/*
 * Holds one workflow category's choices on a work-order form and keeps its selection flags, chosen
 * text and change events in step. Single-choice picks come through
 * SetWorkflowCategoryValueCommand. It looks up an entry by text and sets
 * CurrentWorkflowCategoryValue, whose setter copies the text into Value and re-marks every entry
 * in Values. Checkbox picks come through ToggleCheckBoxSelectionCommand, which finds a checkbox by
 * Id, flips Checked and raises SelectedWorkflowValueChanged with the new state. Both commands
 * catch their own exceptions and report them through EFMessenger, and Dispose disposes and empties
 * both value lists before dropping the commands.
 */
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Models.WorkManagement;
using CyroRex.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Xamarin.Forms;

namespace CyroRex.Models.WorkManagement
{
    /// <summary>
    /// One workflow category on the form. It holds either single-choice Values or checkbox
    /// MultiselectValues, chosen by IsMultiselect.
    /// </summary>
    public class WorkflowCategory: NotifyBase, IDisposable
    {
        #region Private Variable(s)
        /// <summary>
        /// Starts false, while WorkAsset's flag starts true and only reaches categories when
        /// WorkAsset's setter runs, so a new category reports false until then.
        /// </summary>
        private bool _SortWithHiddenComponents = false;
        /// <summary>
        /// Empty until a value is chosen; SetSelectedWorkflowCategoryValue compares every entry's
        /// text against this field.
        /// </summary>
        private string _Value = String.Empty;

        private WorkflowCategoryValue _currentWorkflowCategoryValue;
        private WorkMultiselect _CurrentMultiselectValue;
        private bool _isHidden = false;
        private bool _isOneOfManyRequired = false;
        private bool _Selected = false;
        private bool _Enabled = false;
        private bool _IsRequired = false;

        #endregion

        #region Public Properties

        public long Id { get; set; }
        public string Heading { get; set; }
        public string Category { get; set; }
        public List<WorkflowCategoryValue> Values { get; set; } = new List<WorkflowCategoryValue>();
        public List<WorkMultiselect> MultiselectValues { get; set; } = new List<WorkMultiselect>();
        public int CategorySequence { get; set; }
        public Guid GlobalId { get; set; }
        public bool IsRequiredByDefault { get; set; } = false;
        public bool IsMultiselect { get; set; } = false;
        /// <summary>
        /// Notifying Values and MultiselectValues lets bound lists re-read and re-sort with the new
        /// flag. The lists themselves are not reordered here.
        /// </summary>
        public bool SortWithHiddenComponents
        {
            get
            {
                return _SortWithHiddenComponents;
            }
            set
            {
                // The change check keeps WorkAsset from forcing a rebind of both lists each time
                // it pushes an unchanged flag.
                if (_SortWithHiddenComponents != value)
                {
                    _SortWithHiddenComponents = value;
                    OnPropertyChanged(nameof(Values));
                    OnPropertyChanged(nameof(MultiselectValues));
                }
            }
        }
        /// <summary>
        /// Choosing a value copies its text into Value and raises SelectedWorkflowValueChanged.
        /// Setting null keeps the old Value text.
        /// </summary>
        public WorkflowCategoryValue CurrentWorkflowCategoryValue
        {
            get
            {
                return _currentWorkflowCategoryValue;
            }
            set
            {
                // This is a reference comparison, so assigning the same entry again neither copies
                // its text nor raises the event a second time.
                if (_currentWorkflowCategoryValue != value)
                {
                    _currentWorkflowCategoryValue = value;
                    if (_currentWorkflowCategoryValue != null)
                    {
                        // For example, picking an entry whose text is "A" sets Value to "A", and
                        // the next call marks every entry with text "A" as selected.
                        Value = value.Value;
                        // True here, so a user pick raises SelectedWorkflowValueChanged, unlike
                        // WorkAsset, which passes false when it only shows the category.
                        SetSelectedWorkflowCategoryValue(true);
                    }
                    OnPropertyChanged(nameof(CurrentWorkflowCategoryValue));
                }
            }
        }
        public WorkMultiselect CurrentMultiselectValue
        {
            get
            {
                return _CurrentMultiselectValue;
            }
            set
            {
                if (_CurrentMultiselectValue != value)
                {
                    _CurrentMultiselectValue = value;
                    OnPropertyChanged(nameof(CurrentMultiselectValue));
                }
            }
        }
        public bool IsHidden
        {
            get
            {
                return _isHidden;
            }
            set
            {
                if (_isHidden == value)
                {
                    return;
                }
                _isHidden = value;
                OnPropertyChanged(nameof(IsHidden));
            }
        }
        public bool IsOneOfManyRequired
        {
            get
            {
                return _isOneOfManyRequired;
            }
            set
            {
                if (_isOneOfManyRequired == value)
                {
                    return;
                }
                _isOneOfManyRequired = value;
                OnPropertyChanged(nameof(IsOneOfManyRequired));
            }
        }
        public string Value 
        {
            get
            {
                return _Value;
            }
            set
            {
                // Value can also be set directly, which leaves CurrentWorkflowCategoryValue and
                // the entries' Selected flags as they were until SetSelectedWorkflowCategoryValue
                // runs.
                if (_Value == value)
                {
                    return;
                }
                _Value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                // WorkAsset sets this to true on its current category and to false on every other
                // category in its list.
                if (_Selected == value)
                {
                    return;
                }
                _Selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }
        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                // WorkAsset sets this to true when the category becomes current, and no code in
                // this class sets it back to false.
                if (_Enabled == value)
                {
                    return;
                }
                _Enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }
        public bool IsRequired
        {
            get
            {
                return _IsRequired;
            }
            set
            {
                if (_IsRequired != value)
                {
                    _IsRequired = value;
                    OnPropertyChanged(nameof(IsRequired));
                }
            }
        }

        /// <summary>
        /// Selection is matched by value text, so duplicate texts are all marked selected and each
        /// raises its own event when events are requested.
        /// </summary>
        public void SetSelectedWorkflowCategoryValue(bool throwValueChangedEvent)
        {
            foreach (WorkflowCategoryValue workflowCategoryValue in Values)
            {
                // The comparison is exact and case-sensitive, so with Value "A" an entry with text
                // "a" is cleared.
                workflowCategoryValue.Selected = workflowCategoryValue.Value == this.Value ? true : false;
            }
            // Events are raised in a second pass, after every flag is set, so a listener sees the
            // final selection state. Entries that were just cleared raise nothing.
            if (throwValueChangedEvent)
            {
                foreach (WorkflowCategoryValue workflowCategoryValue in Values)
                {
                    if (workflowCategoryValue.Selected)
                    {
                        EFEventManager.SelectedWorkflowValueChanged(this, workflowCategoryValue.GlobalId, workflowCategoryValue.Selected);
                    }
                }
            }
        }
        /// <summary>
        /// The parameter must convert to a long matching a checkbox Id. An unknown id leaves
        /// CurrentMultiselectValue null, and the resulting exception is shown to the user through
        /// the catch below.
        /// </summary>
        public void ToggleCheckBoxSelection(object parameter)
        {
            try
            {
                // get the id of the workcomment
                long checkBoxId = Convert.ToInt64(parameter);
                
                // get the correct checkbox 
                CurrentMultiselectValue = MultiselectValues.FirstOrDefault(e => e.Id == checkBoxId);

                // toggle selection of the check box
                CurrentMultiselectValue.Checked = !CurrentMultiselectValue.Checked;
                // Reports the new state, so toggling an unchecked box flips Checked to true and
                // sends true.
                EFEventManager.SelectedWorkflowValueChanged(this, CurrentMultiselectValue.GlobalId, CurrentMultiselectValue.Checked);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error toggling check box selection");
            }
        }
        /// <summary>
        /// Bound to SetWorkflowCategoryValueCommand. The parameter is matched against entry texts
        /// through ToString, so any object whose text equals an entry's Value selects it.
        /// </summary>
        public void SetWorkflowCategoryValue(object parameter)
        {
            try
            {
                // A null parameter throws and is reported through the catch. An unmatched text
                // sets the value to null and leaves Value unchanged.
                CurrentWorkflowCategoryValue = Values.FirstOrDefault(w => w.Value == parameter.ToString());

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error setting workflow category value.");
            }
        }

        #endregion

        #region Private Properties


        #endregion

        #region Constructor(s)

        /// <summary>
        /// Unlike the second constructor, this one leaves Category and GlobalId at their defaults
        /// and passes the name only to the base.
        /// </summary>
        public WorkflowCategory(string categoryname):base(categoryname)
        {
            // The shared counter gives ids that are unique per run, which ToggleCheckBoxSelection
            // relies on to find a checkbox.
            Id = ApplicationManager.UniqueIdCounter++;
            WireCommands();
        }
        public WorkflowCategory(string categoryname, Guid globalId) : base(categoryname)
        {
            Category = categoryname;
            GlobalId = globalId;
            Id = ApplicationManager.UniqueIdCounter++;
            WireCommands();
        }

        #endregion

        #region Command(s)

        public RelayCommand ToggleCheckBoxSelectionCommand { get; private set; }
        public RelayCommand SetWorkflowCategoryValueCommand { get; private set; }

        #region Wire Command(s)

        private void WireCommands()
        {
            // Both commands are created enabled and are never disabled in this class, so their
            // methods must cope with any parameter themselves.
            ToggleCheckBoxSelectionCommand = new RelayCommand(ToggleCheckBoxSelection) { IsEnabled = true };
            SetWorkflowCategoryValueCommand = new RelayCommand(SetWorkflowCategoryValue) { IsEnabled = true };
        }

        #endregion

        #region Command(s)

        #endregion

        #region Command(s) Predicate  Method(s) 

        #endregion

        #endregion

        #region Private Method(s) 

        #endregion

        #region Public Method(s) 
        #endregion

        #region Background Task Method(s)
        #endregion


        #region IDisposable

        /// <summary>
        /// Guards against a second Dispose, which happens when WorkAsset disposes its current
        /// category after already disposing it inside WorkflowCategories.
        /// </summary>
        private bool isDisposed = false;

        ~WorkflowCategory()
        {
            // Passes false, so on the finalizer path only the flag is set and the lists are left
            // alone.
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // GC.SuppressFinalize is not called, so the finalizer still runs later, but it finds
            // isDisposed already true and does nothing.
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unlike WorkAsset, the lists are cleared but not nulled, so the category still enumerates
        /// safely after disposal.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    if (Values != null)
                    {
                        Values.DisposeEnumerables();
                        Values.Clear();
                    }
                    // When set through this class's commands, the current entries come from Values
                    // and MultiselectValues, which are disposed just above, so only the references
                    // are dropped here.
                    if (_currentWorkflowCategoryValue !=  null)
                    {
                        _currentWorkflowCategoryValue = null;
                    }
                    if (MultiselectValues != null)
                    {
                        MultiselectValues.DisposeEnumerables();
                        MultiselectValues.Clear();
                    }
                    if (_CurrentMultiselectValue != null)
                    {
                        _CurrentMultiselectValue = null;
                    }
                    // The commands are nulled after the lists are emptied, so a binding that still
                    // fires a command before it is nulled finds nothing to match and ends in the
                    // catch.
                    if (ToggleCheckBoxSelectionCommand != null)
                    {
                        ToggleCheckBoxSelectionCommand = null;
                    }
                    if (SetWorkflowCategoryValueCommand != null)
                    {
                        SetWorkflowCategoryValueCommand = null;
                    }
                }

                isDisposed = true;
            }
        }


        #endregion

    }
}
