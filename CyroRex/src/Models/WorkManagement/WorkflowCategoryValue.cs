/*
 * Bindable work-management category value that records the work order activity codes chosen for
 * it. Setting AddClicked to true runs SetWorkOrderActivityCodeAndDescription, which reads the
 * comma-separated AvailableWorkOrderActivityCodes and looks each code up in
 * ApplicationManager.WorkManagementTool.WorkOrderActivityCodes. It then either adds a single code
 * directly or asks the user to pick one in a modal window. Each accepted code is appended to
 * SelectedWorkOrderActivityCodes, increments Count and extends the comma-joined
 * ActivityDescription, whose emptiness in turn sets HorizontalOptions. Selected must be true and
 * codes must be configured before an add; otherwise the selection is cleared instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Components;
using Xamarin.Forms;

namespace CyroRex.Models.WorkManagement
{
    public class WorkflowCategoryValue : NotifyBase, IDisposable
    {

        #region Properties
        private bool _isHidden;
        private bool _selected;
        private const string EmptyCategory = "...";

        private bool _addClicked;
        private bool _displayAddButton;
        private int _count;
        private string _activityDescription;

        /// <summary>
        /// Grows by one code per accepted add. It is cleared when the value is deselected, has no
        /// codes, or a configured code is missing.
        /// </summary>
        public List<string> SelectedWorkOrderActivityCodes { get; set; } = new List<string>();

        public string CommentTemplate { get; set; } = string.Empty;

        private bool isDisposed = false;
        #endregion

        public WorkflowCategoryValue(string instanceName) : base(instanceName)
        {
        }
        public string Value { get; set; }

        public int ValueSequence { get; set; }


        /// <summary>
        /// Internal Subte id
        /// </summary>
        public Guid GlobalId { get; set; }
        /// <summary>
        /// Internal subtype id used to update the control values when the subtype is manually changed
        /// </summary>
        public Guid WorkflowCategoryLookupGlobalId { get; set; }
        /// <summary>
        /// Indicates if the category is hidden (user is only presented with visible categories
        /// </summary>
        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                if (_isHidden == value)
                {
                    return;
                }
                _isHidden = value;
                OnPropertyChanged("IsHidden");
            }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                OnPropertyChanged("Selected");
            }
        }

        public string Category { get; set; }
        public Guid WorkflowValueLookupGlobalId { get; set; }

        /// <summary>
        /// Category Label
        /// </summary>
        private string _label = string.Empty;
        public string Label
        {
            get { return _label; }
            set
            {
                if (_label == value)
                {
                    return;
                }
                _label = value;
                OnPropertyChanged("Label");
            }
        }

        public bool AddClicked
        {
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
                // The handler is async void, so it runs only up to its first await before control
                // returns here. The flag is then reset to false and the notification reports
                // false, leaving the next true assignment free to trigger again.
                if (_addClicked == true)
                {
                    SetWorkOrderActivityCodeAndDescription();
                    _addClicked = false; //reset
                }
                OnPropertyChanged("AddClicked");
            }
        }

        private LayoutOptions _horizontalOptions = LayoutOptions.Center;
        public LayoutOptions HorizontalOptions
        {
            get
            {
                return _horizontalOptions;
            }
            set
            {
                // No equality check: every assignment raises PropertyChanged, even with the same
                // LayoutOptions.
                _horizontalOptions = value;
                OnPropertyChanged("HorizontalOptions");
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
                OnPropertyChanged("DisplayAddButton");
            }
        }

        public int Count
        {
            get { return _count; }
            set
            {
                if (_count == value)
                {
                    return;
                }
                _count = value;
                OnPropertyChanged("Count");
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
                // Alignment follows the text: a non-empty description aligns to StartAndExpand,
                // and an empty or null one goes back to Center, matching the initial value.
                if (!string.IsNullOrEmpty(value))
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand;
                }
                else
                {
                    HorizontalOptions = LayoutOptions.Center;
                }
                OnPropertyChanged("ActivityDescription");
            }
        }

        public bool AttachmentRequired { get; set; }
        public bool FixOnSite { get; set; }
        public bool AllowMultiples { get; set; }
        /// <summary>
        /// Comma-separated codes, for example "A1,B2". The pieces are used as dictionary keys
        /// exactly as split, without trimming.
        /// </summary>
        public string AvailableWorkOrderActivityCodes { get; set; }

        public Guid WorkCommentLookupGlobalId { get; set; }

        private async void SetWorkOrderActivityCodeAndDescription()
        {
            // A deselected value, or one with no codes configured, resets the list and
            // description. Count becomes 1 when selected without codes and 0 when deselected.
            if (!Selected || string.IsNullOrWhiteSpace(AvailableWorkOrderActivityCodes))
            {
                SelectedWorkOrderActivityCodes.Clear();
                ActivityDescription = string.Empty;
                if (Selected == true)
                {
                    Count = 1;
                }
                else
                {
                    Count = 0;
                }
                return;
            }

            string[] activityCodeArray = AvailableWorkOrderActivityCodes.Split(',');
            ObservableCollection<SelectFromMultipleObject> activityCodeObject = new ObservableCollection<SelectFromMultipleObject>();
            
                
            
            foreach (var activityCode in activityCodeArray)
            {
                // Every code must be a key in the WorkOrderActivityCodes map, whose value is the
                // description shown as the header. The first missing code shows a warning, clears
                // the chosen codes and stops, leaving Count and ActivityDescription as they were.
                if (!ApplicationManager.WorkManagementTool.WorkOrderActivityCodes.ContainsKey(activityCode))
                {
                    await EFMessenger.warningMsg("Work order activity code '" + activityCode + "' defined for this value could not be found.");
                    SelectedWorkOrderActivityCodes.Clear();
                    return;
                }

                SelectFromMultipleObject selectObject = new SelectFromMultipleObject()
                {
                    ObjectHeader = ApplicationManager.WorkManagementTool.WorkOrderActivityCodes[activityCode],
                    ObjectSubheader = activityCode,
                    ObjectSubheaderVisible = true,
                    HiddenString = activityCode,
                    ObjectIdVisible = false,
                };
                activityCodeObject.Add(selectObject);
            }

            // With one configured code no window is shown. For example, a description of Replace
            // plus a code whose description is Inspect becomes Replace,Inspect, and Count goes up
            // by 1.
            if (activityCodeObject.Count == 1)
            {
                Count += 1;
                SelectedWorkOrderActivityCodes.Add(activityCodeObject[0].HiddenString);
                if (!string.IsNullOrWhiteSpace(ActivityDescription))
                {
                    ActivityDescription += ",";
                }

                ActivityDescription += activityCodeObject[0].ObjectHeader;
                return;
            }

                CyroRex.Views.SelectFromMultipleObjectsWindow activityCodeWindow = new CyroRex.Views.SelectFromMultipleObjectsWindow("/BrameNex;component/Images/NewIcons/Work_FixOnSite.png", 
                    "Activity", "Select an activity type:", activityCodeObject, false, false);

            // Before any code has been chosen, the close button is hidden and cancel is disabled,
            // so the window offers neither until a first code exists.
            if(this.SelectedWorkOrderActivityCodes.Count < 1)
            {
                activityCodeWindow.CloseButtonVisible = false;
                activityCodeWindow.SetCancelButtonEnabled(false);
            }


            // From this await on, the AddClicked setter has already finished; the modal page is
            // pushed and awaited afterwards.
            await Task.Delay(1);
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(activityCodeWindow);
            // The result of PageClosedTask decides the outcome below, while the appended code and
            // header are read from the window's SelectedObject.
            SelectFromMultipleObject selected = await activityCodeWindow.PageClosedTask;

            if (selected != null)
            {
                Count += 1;
                SelectedWorkOrderActivityCodes.Add(activityCodeWindow.SelectedObject.HiddenString);
                if (!string.IsNullOrWhiteSpace(ActivityDescription))
                {
                    ActivityDescription += ",";
                }

                ActivityDescription += activityCodeWindow.SelectedObject.ObjectHeader;
                return;
            }

            // Both null means nothing was picked, so the existing codes and description are kept.
            if(selected == null && activityCodeWindow.SelectedObject == null)
            {
                return;
            }

            // Reached when the task result is null but the window still holds a SelectedObject.
            // The list and description are cleared while Count is left unchanged.
            SelectedWorkOrderActivityCodes.Clear();
            ActivityDescription = string.Empty;
        }
        #region IDisposable Support

        /// <summary>
        /// The finalizer and Dispose both only mark the instance as disposed. Nothing else is
        /// released, and repeated calls do nothing more.
        /// </summary>
        ~WorkflowCategoryValue()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;
            }
        }
        #endregion
    }
}
