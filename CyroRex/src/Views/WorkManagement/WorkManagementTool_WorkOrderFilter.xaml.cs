/*
 * A modal window lets the user build one field, operator and value filter over a list of work
 * orders, and hands it back to the caller through an awaitable task. Choosing a field rebuilds the
 * value list from each work order's JSON attributes. Save copies the three selections into the
 * result dictionary and shows them as text. Apply pops the modal and completes the task with that
 * dictionary, or with null when nothing was saved; a window-closed event completes it with null if
 * it is still pending.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Plugin.CurrentActivity;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;


namespace CyroRex.Views.WorkManagement
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkManagementTool_WorkOrderFilter : EFWindowControl
    {
        //begin adding binding points
        private List<string> _WorkOrderFilterFields = new List<string>();
        /// <summary>
        /// Fields offered for filtering; only replacing the whole list raises a change, since a
        /// plain List does not report edits to its items.
        /// </summary>
        public List<string> WorkOrderFilterFields
        {
            get { return _WorkOrderFilterFields; }
            set
            {
                if (_WorkOrderFilterFields != value)
                {
                    _WorkOrderFilterFields = value;
                    OnPropertyChanged("WorkOrderFilterFields");
                }
            }
        }

        /// <summary>
        /// Kept as one observable instance so the Clear and Add calls in
        /// UpdateWorkOrderFilterValues refresh the bound list without replacing the collection.
        /// </summary>
        private ObservableCollection<string> _WorkOrderFilterValues = new ObservableCollection<string>();
        public ObservableCollection<string> WorkOrderFilterValues
        {
            get { return _WorkOrderFilterValues; }
            set
            {
                if (_WorkOrderFilterValues != value)
                {
                    _WorkOrderFilterValues = value;
                    OnPropertyChanged("WorkOrderFilterValues");
                }
            }
        }

        private string _SelectedWorkOrderFilterOperator;
        public string SelectedWorkOrderFilterOperator
        {
            get { return _SelectedWorkOrderFilterOperator; }
            set
            {
                if (_SelectedWorkOrderFilterOperator != value)
                {
                    _SelectedWorkOrderFilterOperator = value;
                    OnPropertyChanged("SelectedWorkOrderFilterOperator");
                }
            }
        }

        private string _SelectedWorkOrderFilterValue;
        public string SelectedWorkOrderFilterValue
        {
            get { return _SelectedWorkOrderFilterValue; }
            set
            {
                if (_SelectedWorkOrderFilterValue != value)
                {
                    _SelectedWorkOrderFilterValue = value;
                    OnPropertyChanged("SelectedWorkOrderFilterValue");
                }
            }
        }

        private string _SelectedWorkOrderFilterField;
        public string SelectedWorkOrderFilterField
        {
            get { return _SelectedWorkOrderFilterField; }
            set
            {
                if (_SelectedWorkOrderFilterField != value)
                {
                    _SelectedWorkOrderFilterField = value;

                    // The values are rebuilt before the change is announced, so anything reacting
                    // to the field change already sees the new values.
                    UpdateWorkOrderFilterValues();

                    OnPropertyChanged("SelectedWorkOrderFilterField");
                }
            }
        }

        /// <summary>
        /// Holds the keys "Field", "Operator" and "Value" once a filter is set, and is empty
        /// otherwise; the same instance is handed to the caller through the task.
        /// </summary>
        public Dictionary<string, string> WorkOrderFilterResult = new Dictionary<string, string>();
        /// <summary>
        /// Created in the constructor and set to null by the null-result paths in ApplyFilter and
        /// the window-closed handler.
        /// </summary>
        private TaskCompletionSource<Dictionary<string, string>> tcs { get; set; }

        private string _WorkOrderFilterResultText;
        public string WorkOrderFilterResultText
        {
            get { return _WorkOrderFilterResultText; }
            set
            {
                if (_WorkOrderFilterResultText != value)
                {
                    _WorkOrderFilterResultText = value;
                    OnPropertyChanged("WorkOrderFilterResultText");
                }
            }
        }
        //end adding binding points

        public List<WorkOrder> WorkOrders = new List<WorkOrder>();

        /// <summary>
        /// Must be read while tcs is still set, in practice right after construction; once tcs is
        /// null, reading this throws a NullReferenceException.
        /// </summary>
        public Task<Dictionary<string, string>> PageClosedTask
        {
            get { return tcs.Task; }
        }

        /// <summary>
        /// workOrderFilter must not be null, and when it has any entries it must contain all three
        /// keys "Field", "Operator" and "Value", or the indexer throws KeyNotFoundException.
        /// </summary>
        public WorkManagementTool_WorkOrderFilter(List<string> workOrderFilterFields
                                        , List<WorkOrder> workOrders
                                        , Dictionary<string,string> workOrderFilter
                                        , string windowIcon
                                        , string windowTitle
                                        , string objectTitle
                                        , bool closeButtonVisible = true) : base("")
        {
            InitializeComponent();

            this.BindingContext = this;

            // This has to come after InitializeComponent, because the buttons it wires are created
            // from the XAML there.
            WireCommands();

            this.WorkOrderFilterFields = workOrderFilterFields;
            this.WorkOrders = workOrders;

            if(workOrderFilter.Count > 0)
            {
                WorkOrderFilterResult.Add("Field", workOrderFilter["Field"]);
                WorkOrderFilterResult.Add("Operator", workOrderFilter["Operator"]);
                WorkOrderFilterResult.Add("Value", workOrderFilter["Value"]);

                // For example, Field "Status", Operator "=" and Value "Open" give "Filter: Status
                // = Open".
                WorkOrderFilterResultText = "Filter: " + WorkOrderFilterResult["Field"] + " " + WorkOrderFilterResult["Operator"] + " " + WorkOrderFilterResult["Value"];
            }

            // Lets a close that does not go through ApplyFilter still complete the task, with
            // null.
            this.evEFWindowClosed += GetInfoFromUser_evEFWindowClosed;

            this.tcs = new TaskCompletionSource<Dictionary<string, string>>();

            // For example, a screen height of 800 gives a window height of 400.
            this.WindowHeight =   ApplicationManager.screenHeight * 0.50;
            this.WindowWidth = ApplicationManager.screenWidth * 0.60;
        }

        /// <summary>
        /// For each work order, parses its JSON text into a dictionary, takes the entry whose key
        /// equals the selected field, and adds that value's string form once. Text that is null or
        /// reads "null" in any letter case is skipped.
        /// </summary>
        private void UpdateWorkOrderFilterValues()
        {
            if (this.WorkOrderFilterValues.Count > 0)
            {
                this.WorkOrderFilterValues.Clear();
            }

            foreach (WorkOrder aWorkOrder in this.WorkOrders)
            {
                string workOrderJSONFieldValues = aWorkOrder.WorkOrderJSONFieldValues;

                if (workOrderJSONFieldValues != null && workOrderJSONFieldValues.ToUpper() != "NULL")
                {
                    var jsonAttributes = JsonConvert.DeserializeObject<Dictionary<string, object>>(workOrderJSONFieldValues);

                    // With no match, FirstOrDefault returns the default pair, whose Key is null;
                    // the null check below rejects that case.
                    KeyValuePair<string, object> myKeyValPair = jsonAttributes.Where(x => x.Key == this.SelectedWorkOrderFilterField).FirstOrDefault();

                    // The Contains test keeps the list distinct: orders holding "Open", "Closed"
                    // and "Open" yield two entries.
                    if (myKeyValPair.Key != null
                        && myKeyValPair.Key != string.Empty
                        && myKeyValPair.Value != null
                        && myKeyValPair.Value != (object)string.Empty
                        && this.WorkOrderFilterValues.Contains(myKeyValPair.Value.ToString()) == false)
                    {
                        WorkOrderFilterValues.Add(myKeyValPair.Value.ToString());
                    }
                }
            }
        }
        #region Set up commands

        public RelayCommand ClearFilterCommand { get; private set; }
        public RelayCommand SaveFilterCommand { get; private set; }
        public RelayCommand ApplyFilterCommand { get; private set; }

        /// <summary>
        /// Each button gets its own enabled RelayCommand, which calls the method of the same name
        /// with the button's parameter.
        /// </summary>
        private void WireCommands()
        {
            this.clearFilterBtn.Command = new RelayCommand(this.ClearFilter) { IsEnabled = true };
            this.saveFilterBtn.Command = new RelayCommand(this.SaveFilter) { IsEnabled = true };
            this.applyFilterBtn.Command = new RelayCommand(this.ApplyFilter) { IsEnabled = true };
        }

        public void SaveFilter(object parameter)
        {
            // All three selections are required; missing any one of them leaves the current filter
            // unchanged.
            if (SelectedWorkOrderFilterField != null && SelectedWorkOrderFilterOperator != null && SelectedWorkOrderFilterValue != null)
            {
                WorkOrderFilterResultText = "Filter: " + SelectedWorkOrderFilterField + " " + SelectedWorkOrderFilterOperator + " " + SelectedWorkOrderFilterValue;

                if (WorkOrderFilterResult.Count > 0)
                {
                    // The old entries are cleared first, because Dictionary.Add throws
                    // ArgumentException when a key already exists.
                    WorkOrderFilterResult.Clear();
                }

                WorkOrderFilterResult.Add("Field", SelectedWorkOrderFilterField);
                WorkOrderFilterResult.Add("Operator", SelectedWorkOrderFilterOperator);
                WorkOrderFilterResult.Add("Value", SelectedWorkOrderFilterValue);
            }
            else
            {
                EFMessenger.toastMsg("Please Select Field, Operator and Value to add the Filter");
            }
        }

        /// <summary>
        /// After this, ApplyFilter finds an empty dictionary and returns null to the caller.
        /// </summary>
        public void ClearFilter(object parameter)
        {
            this.WorkOrderFilterResultText = string.Empty;
            this.WorkOrderFilterResult.Clear();
        }

        public void ApplyFilter(object parameter)
        {
            // The pop is not awaited, so the task below is completed while the modal may still be
            // animating out.
            Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync(true);

            if (WorkOrderFilterResult.Count > 0)
            {
                // The source stays set here, so a later window-closed event finds a completed
                // task.
                this.tcs.SetResult(WorkOrderFilterResult);
            }
            else
            {
                // An empty filter is returned as null rather than as an empty dictionary.
                this.tcs.SetResult(null);
                this.tcs = null;
            }
        }
        #endregion

        private void GetInfoFromUser_evEFWindowClosed(object sender, System.EventArgs e)
        {
            // TrySetResult is used because ApplyFilter may already have completed the task, and ?.
            // covers the case where tcs is already null.
            this.tcs?.TrySetResult(null);
            this.tcs = null;
        }
    }
}
