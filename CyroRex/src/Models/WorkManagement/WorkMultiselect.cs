/*
 * Models one checkable value in a multiselect workflow category, with an add button that attaches
 * work order activity codes. Each instance gets an Id from ApplicationManager.UniqueIdCounter.
 * Setting AddClicked to true starts SetWorkOrderActivityCodeAndDescription and resets the flag to
 * false straight away, so the binding acts as a one-shot trigger. That method splits the
 * comma-separated AvailableWorkOrderActivityCodes and looks each code up in
 * ApplicationManager.WorkManagementTool.WorkOrderActivityCodes. It then appends one chosen code to
 * SelectedWorkOrderActivityCodes and its description to ActivityDescription, choosing
 * automatically when there is one code and through a modal window when there are several. Count
 * tracks the additions.
 */
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Models.WorkManagement;
using CyroRex.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace CyroRex.Models.WorkManagement
{
    public class WorkMultiselect : NotifyBase
    {
        #region Private Variable(s)

        private const string EmptyCategory = "...";
        private bool _isHidden = false;
        private string _label;
        private bool _addClicked = false;
        private bool _checked;
        private bool _displayAddButton;
        private int _count;
        private string _activityDescription;

        #endregion

        #region Public Properties

        /// <summary>
        /// One entry is added per successful add. The list is emptied when the value is unchecked
        /// or has no codes, when a code lookup fails, and when the modal closes without a choice.
        /// </summary>
        public List<String> SelectedWorkOrderActivityCodes { get; set; } = new List<String>();

        #endregion

        #region Private Properties
        #endregion

        #region Constructor(s)

        /// <summary>
        /// Post-increment: this instance takes the counter's current value and the counter moves on
        /// by one.
        /// </summary>
        public WorkMultiselect(string instanceName) : base(instanceName)
        {
            Id = ApplicationManager.UniqueIdCounter++;
        }

        #endregion

        #region Public Properties

        public long Id { get; set; }
        public string Category { get; set; }
        public Guid GlobalId { get; set; }
        public Guid WorkflowCategoryLookupGlobalId { get; set; }
        public Guid WorkflowValueLookupGlobalId { get; set; }
        public int ValueSequence { get; set; }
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
        public string Label
        {
            get
            {
                return _label;
            }
            set
            {
                if (_label == value)
                {
                    return;
                }
                _label = value;
                OnPropertyChanged(nameof(Label));
            }
        }
        /// <summary>
        /// Returns Label but has no notification of its own; a Label change notifies only "Label".
        /// </summary>
        public string CheckBoxText
        {
            get
            {
                return Label;
            }
        }
        public bool PhotoRequired { get; set; }
        /// <summary>
        /// The method call below is not awaited. The flag is reset and the notification raised once
        /// the method reaches its first pending await, which can be before the user has picked from
        /// the modal. The notification therefore carries false.
        /// </summary>
        public bool AddClicked {
            get
            {
                return _addClicked;
            }
            set
            {
                if (_addClicked == value)
                {
                    return;
                }
                _addClicked = value;
                if (AddClicked)
                {
                    SetWorkOrderActivityCodeAndDescription();
                    _addClicked = false;
                }
                OnPropertyChanged(nameof(AddClicked));

            }
        }
        public bool Checked
        {
            get
            {
                return _checked;
            }
            set
            {
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                OnPropertyChanged(nameof(Checked));
            }
        }
        public bool DisplayAddButton
        {
            get
            {
                return _displayAddButton;
            }
            set
            {
                if (_displayAddButton == value)
                {
                    return;
                }
                _displayAddButton = value;
                OnPropertyChanged(nameof(DisplayAddButton));
            }
        }
        public int Count
        {
            get
            {
                return _count;
            }
            set
            {
                if (_count == value)
                {
                    return;
                }
                _count = value;
                OnPropertyChanged(nameof(Count));
            }
        }
        public string ActivityDescription
        {
            get
            {
                return _activityDescription;
            }
            set
            {
                if (_activityDescription == value)
                {
                    return;
                }
                _activityDescription = value;
                OnPropertyChanged(nameof(ActivityDescription));
            }
        }
        public bool AttachmentRequired { get; set; }
        public bool FixOnSite { get; set; }
        public bool AllowMultiples { get; set; }
        public string AvailableWorkOrderActivityCodes { get; set; }
        public string CommentTemplate { get; set; }
        public Guid WorkCommentLookupGlobalId { get; set; }

        #endregion

        #region Private Method(s)

        /// <summary>
        /// Called only from AddClicked. It reads the current Checked state, so the outcome depends
        /// on whether the checkbox was set before the add was clicked.
        /// </summary>
        private async Task SetWorkOrderActivityCodeAndDescription()
        {

            // if turned add button off, or not intialized correctly
            if (!Checked || String.IsNullOrWhiteSpace(AvailableWorkOrderActivityCodes))
            {
                SelectedWorkOrderActivityCodes.Clear();
                ActivityDescription = String.Empty;
                // An unchecked value resets Count to 0; a checked value with no codes counts as
                // exactly 1.
                if (Checked)
                {
                    Count = 1;
                }
                else
                {
                    Count = 0;
                }
                return;
            }
            // Split keeps spaces and empty pieces: "A, B" yields "A" and " B", and a trailing
            // comma yields an empty code. The lookup uses these exact strings, so such pieces fail
            // it.
            string[] activitycodes = AvailableWorkOrderActivityCodes.Split(',');

            // if there is more than one, let the user pick which one they want
            ObservableCollection<SelectFromMultipleObject> objects = new ObservableCollection<SelectFromMultipleObject>();
            foreach (string activityCode in activitycodes)
            {
                // Any missing code stops the whole add after the warning. The code list is
                // cleared, but ActivityDescription and Count keep their previous values.
                if (ApplicationManager.WorkManagementTool.WorkOrderActivityCodes.ContainsKey(activityCode) == false)
                {
                    await EFMessenger.warningMsg("Work order activity code '" + activityCode + "' defined for this value could not be found.");
                    SelectedWorkOrderActivityCodes.Clear();
                    return;
                }
                string activitydescription = ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[activityCode];
                SelectFromMultipleObject newObj = new SelectFromMultipleObject()
                {
                    ObjectHeader = ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[activityCode],
                    ObjectSubheader = activityCode,
                    ObjectSubheaderVisible = true,
                    HiddenString = activityCode,
                    ObjectIdVisible = false
                };
                objects.Add(newObj);
            }

            // add to the selection of activitycodes
            Count++;
            // Count has already been raised by one here, so an add that ends with no choice in the
            // modal still counts.
            if (objects.Count == 1)
            {
                // With a single code, no prompt is shown. The description is appended with a comma
                // separator, so an existing "X" followed by "Y" becomes "X,Y".
                SelectedWorkOrderActivityCodes.Add(objects[0].HiddenString);
                if (!String.IsNullOrWhiteSpace(ActivityDescription))
                {
                    ActivityDescription += ",";
                }
                ActivityDescription += objects[0].ObjectHeader;
            }
            else
            {
                // The window's close button is hidden and its cancel button disabled before it is
                // pushed.
                SelectFromMultipleObjectsWindow selectWindow = new SelectFromMultipleObjectsWindow("Work_FixOnSite.png", "Activity", "Select an activity type:", objects, false, false);
                selectWindow.CloseButtonVisible = false;
                selectWindow.SetCancelButtonEnabled(false);
                await Task.Delay(1);
                await Application.Current.MainPage.Navigation.PushModalAsync(selectWindow);

                // await applies to PageClosedTask alone, and its result is then compared with
                // null; a non-null result is taken as a choice and read from SelectedObject.
                bool hasSelectedActivity = await selectWindow.PageClosedTask != null;
                if (hasSelectedActivity)
                {
                    SelectedWorkOrderActivityCodes.Add(selectWindow.SelectedObject.HiddenString);
                    if (!String.IsNullOrWhiteSpace(ActivityDescription))
                    {
                        ActivityDescription += ",";
                    }
                    ActivityDescription += selectWindow.SelectedObject.ObjectHeader;
                }
                else
                {
                    // A close without a choice wipes every earlier code and the whole description,
                    // not only this attempt's, while Count stays raised.
                    SelectedWorkOrderActivityCodes.Clear();
                    ActivityDescription = String.Empty;
                }
            }
        }

        #endregion
    }
}
