/*
 * Backs a work order form with three tabs: work order fields, equipment and a summary. The
 * constructor stores the work order, its type, the geodatabase tables and the lookup lists, then
 * queues GenerateWorkOrderUI on the main thread. Its two DataTemplate factories build grids
 * lazily, one control per JSON field tagged with the field name as StyleId, and fill them from
 * WorkOrderJsonObject. Save walks the same JSON properties and reads values back from those grids
 * by StyleId. It also writes the comment and equipment arrays, updates the feature table and
 * queues an outbound record. Save reads the grids and the actual-date pickers that the templates
 * create, so the templates must have produced their content first.
 */
using Esri.ArcGISRuntime.Data;
using CyroRex.Components;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using CyroRex.Models.WorkManagement;
using CyroRex.Models;
using CyroRex.Behaviors;
using System.Threading.Tasks;
using CyroRex.Views;
using CyroRex.Extensions;
using CyroRex.Utils;
using System.Numerics;
using CyroRex.Events;
using CyroRex.Interfaces;
using Xamarin.Essentials;
using CyroRex.Commanding;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.ViewModels
{
    public class WorkOrderFormViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by every instance and resolved through DependencyService the first time the class
        /// is used; only DeleteEquipment's catch block writes to it.
        /// </summary>
        static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        #region Private/Public Members
        /// <summary>
        /// Completed with a null result by WorkOrderFormViewModel_WindowClosed and then set to
        /// null, so PageClosedTask must be read before the window closes.
        /// </summary>
        TaskCompletionSource<WorkOrderFormViewModel> _tcs { get; set; } = new TaskCompletionSource<WorkOrderFormViewModel>();

        /// <summary>
        /// Lets a caller await the closing of the form; the awaited value is null, not this view
        /// model, because the close handler calls SetResult(null).
        /// </summary>
        public Task<WorkOrderFormViewModel> PageClosedTask
        {
            get { return _tcs.Task; }
        }

        /// <summary>
        /// Every edit made in the form ends up in this object and its GeodatabaseFeature, which
        /// Save then writes to the work order feature table.
        /// </summary>
        WorkOrder _currentWorkOrder;
        public WorkOrder CurrentWorkOrder
        {
            get { return _currentWorkOrder; }
        }

        /// <summary>
        /// Supplies JsonFields, the list of extra fields that decides which controls are built and
        /// in which column each appears.
        /// </summary>
        private WorkOrderType _currentWorkOrderType;
        /// <summary>
        /// Lookup items of every type in one list; GetEnumeratedTypeList filters them by Type for
        /// pickers and for the equipment choices.
        /// </summary>
        private List<GenericLookupItem> m_GenericLookupItems = new List<GenericLookupItem>();
        /// <summary>
        /// Target of UpdateFeature in Save.
        /// </summary>
        private GeodatabaseFeatureTable _workOrderFeatureTable;
        /// <summary>
        /// Receives a "WorkOrderUpdate" record after each successful feature update in Save.
        /// </summary>
        private GeodatabaseFeatureTable _outboundQueueGeodatabaseFeatureTable;
        /// <summary>
        /// Searched by GlobalId in the summary to name each task type and get its geometry type and
        /// DoSegment flag.
        /// </summary>
        private List<WorkOrderTaskType> m_WorkOrderTaskTypes;
        /// <summary>
        /// Decides, through each lookup's Json_Config.SummarizeCategory, which value-result
        /// categories appear in the summary tree.
        /// </summary>
        private List<WorkflowCategoryLookup> m_WorkflowCategoryLookups;
        /// <summary>
        /// Queried once per work feature in LoadWorkAssets to collect the assets whose value
        /// results feed the summary.
        /// </summary>
        private GeodatabaseFeatureTable m_WorkAssetTable;

        /// <summary>
        /// Raised by OnWindowClosed; the constructor subscribes WorkOrderFormViewModel_WindowClosed
        /// so that PageClosedTask completes.
        /// </summary>
        public event EventHandler windowClosed;
        /// <summary>
        /// Raised at the end of Save whether the save succeeded or an exception was caught and
        /// reported.
        /// </summary>
        public event EventHandler SaveComplete;

        /// <summary>
        /// Raises windowClosed with empty arguments; with the constructor's subscription this
        /// completes PageClosedTask and clears the completion source.
        /// </summary>
        public void OnWindowClosed()
        {
            if (windowClosed != null)
            {
                windowClosed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Used only for the asset queries in LoadWorkAssets; Save creates its own instance for the
        /// feature update.
        /// </summary>
        private EFLocalGDBStallion m_LocalGDBStallion = new EFLocalGDBStallion();

        /// <summary>
        /// JSON property holding the comment array; PopulateWorkOrderUI compares it ignoring case,
        /// while Save compares property names exactly.
        /// </summary>
        const string WorkOrderCommentJsonFieldName = "WorkOrderComment";
        /// <summary>
        /// JSON property holding the equipment array, compared in the same way as the comment
        /// property name.
        /// </summary>
        const string WorkOrderEquipmentJsonFieldName = "WorkOrderEquipment";
        // A stored comment or equipment array that could not be read is saved back as it was.
        private bool m_WorkOrderCommentsUnreadable = false;
        /// <summary>
        /// Set only in the catch blocks of PopulateWorkOrderUI and never reset, so for the life of
        /// this form Save leaves the stored array in place once a read has failed.
        /// </summary>
        private bool m_WorkOrderEquipmentUnreadable = false;
        /// <summary>
        /// Used both as the Equipment tab text, which FlowItemTapped matches as "EQUIPMENT", and as
        /// the lookup Type whose items AddEquipment offers.
        /// </summary>
        const string LookupTableEquipmentTypeString = "Equipment";

        /// <summary>
        /// Fraction of the screen height handed to GetInfoFromUser for the add and edit comment
        /// dialogs.
        /// </summary>
        double COMMENT_SCREEN_HEIGHT = 0.5; 
        /// <summary>
        /// Fraction of the screen width for the same comment dialogs.
        /// </summary>
        double COMMENT_SCREEN_WIDTH = 0.75;

        /// <summary>
        /// Assigned inside the DataTemplate factories, so both grids stay null until the view
        /// realizes the templates; Save and PopulateWorkOrderUI search their children by StyleId.
        /// </summary>
        Grid WorkOrderUICol1Grid;
        Grid WorkOrderUICol2Grid;
        /// <summary>
        /// Also assigned only by the template factories; Save reads their Date to update the work
        /// order's actual start and finish dates.
        /// </summary>
        ExtendedDatePicker dpActualStartDate;
        ExtendedDatePicker dpActualFinishDate;

        DataTemplate _workOrderUICol1;
        /// <summary>
        /// Set once by GenerateWorkOrderUI; the setter raises a change only when a different
        /// template instance is assigned.
        /// </summary>
        public DataTemplate WorkOrderUICol1
        {
            get
            {
                return _workOrderUICol1;
            }
            set
            {
                if (_workOrderUICol1 != value)
                {
                    _workOrderUICol1 = value;
                    OnPropertyChanged(nameof(WorkOrderUICol1));
                }
            }
        }

        DataTemplate _workOrderUICol2;
        /// <summary>
        /// Template for the second column, which holds the scheduled and actual finish dates and
        /// the odd-indexed JSON fields.
        /// </summary>
        public DataTemplate WorkOrderUICol2
        {
            get
            {
                return _workOrderUICol2;
            }
            set
            {
                if (_workOrderUICol2 != value)
                {
                    _workOrderUICol2 = value;
                    OnPropertyChanged(nameof(WorkOrderUICol2));
                }            
            }
        }

        #endregion

        #region Public Properties
        string _windowTitle;
        /// <summary>
        /// Set once in the constructor from SourceWorkId and StatusDescription.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return _windowTitle;
            }
            set
            {
                _windowTitle = value;
                OnPropertyChanged(nameof(WindowTitle));
            }
        }

        List<WorkOrderFormTabItem> _tabsList = new List<WorkOrderFormTabItem>();
        /// <summary>
        /// Plain list of tab headers built in the constructor; FlowItemTapped changes each item's
        /// Selected flag but the list itself is never replaced after that.
        /// </summary>
        public List<WorkOrderFormTabItem> TabsList
        {
            get
            {
                return _tabsList;
            }
            set
            {
                _tabsList = value;
                OnPropertyChanged(nameof(TabsList));
            }
        }

        private bool _workOrderUIVisible = true;
        /// <summary>
        /// Starts true so the Work Order tab, which the constructor marks selected, is the one
        /// shown; the other two sections start hidden.
        /// </summary>
        public bool WorkOrderUIVisible
        {
            get
            {
                return _workOrderUIVisible;
            }
            set
            {
                _workOrderUIVisible = value;
                OnPropertyChanged(nameof(WorkOrderUIVisible));
            }
        }

        bool _equipmentUIVisible;
        public bool EquipmentUIVisible
        {
            get
            {
                return _equipmentUIVisible;
            }
            set
            {
                _equipmentUIVisible = value;
                OnPropertyChanged(nameof(EquipmentUIVisible));         
            }
        }

        bool _summaryUIVisible;
        public bool SummaryUIVisible
        {
            get
            {
                return _summaryUIVisible;
            }
            set
            {
                _summaryUIVisible = value;
                OnPropertyChanged(nameof(SummaryUIVisible));
            }
        }

        bool _actualDatesEnabled;
        /// <summary>
        /// Computed once in the constructor and read by the template factories to enable or disable
        /// the two actual-date pickers.
        /// </summary>
        public bool ActualDatesEnabled
        {
            get
            {
                return _actualDatesEnabled;
            }
            set
            {
                _actualDatesEnabled = value;
                OnPropertyChanged(nameof(ActualDatesEnabled));
            }
        }

        bool _isCommentVisible;
        /// <summary>
        /// False when the work order's status equals the configured complete code; set once in the
        /// constructor.
        /// </summary>
        public bool IsCommentVisible
        {
            get
            {
                return _isCommentVisible;
            }
            set
            {
                _isCommentVisible = value;
                OnPropertyChanged(nameof(IsCommentVisible));            
            }
        }

        ObservableCollection<WorkOrderJsonFieldCommentValue> _workOrderComments = new ObservableCollection<WorkOrderJsonFieldCommentValue>();
        /// <summary>
        /// Replaced as a whole when PopulateWorkOrderUI deserializes the stored array, which is why
        /// the setter raises a change; the comment commands add, edit and remove items in place.
        /// </summary>
        public ObservableCollection<WorkOrderJsonFieldCommentValue> WorkOrderComments
        {
            get
            {
                return _workOrderComments;
            }
            set
            {
                if (_workOrderComments != value)
                {
                    _workOrderComments = value;
                    OnPropertyChanged(nameof(WorkOrderComments));
                }
            }
        }

        ObservableCollection<WorkOrderEquipment> _workOrderEquipmentList = new ObservableCollection<WorkOrderEquipment>();
        /// <summary>
        /// Master equipment list that Save serializes; each entry carries its own actual and
        /// projected cost lists, which PopulateEquipmentLists flattens into the two lists below.
        /// </summary>
        public ObservableCollection<WorkOrderEquipment> WorkOrderEquipmentList
        {
            get
            {
                return _workOrderEquipmentList;
                
            }
            set
            {
                if (_workOrderEquipmentList != value)
                {
                    _workOrderEquipmentList = value;
                    OnPropertyChanged(nameof(WorkOrderEquipmentList));
                }
            }
        }

        ObservableCollection<WorkOrderEquipment> _actualEquipmentList = new ObservableCollection<WorkOrderEquipment>();
        /// <summary>
        /// One new object per actual cost entry, rebuilt by PopulateEquipmentLists; edits to these
        /// rows reach the saved data only when copied back into WorkOrderEquipmentList, as
        /// EditEquipment does.
        /// </summary>
        public ObservableCollection<WorkOrderEquipment> ActualEquipmentList
        {
            get
            {
                return _actualEquipmentList;

            }
            set
            {
                if (_actualEquipmentList != value)
                {
                    _actualEquipmentList = value;
                    OnPropertyChanged(nameof(ActualEquipmentList));
                }
            }
        }

        ObservableCollection<WorkOrderEquipment> _projectedEquipmentList = new ObservableCollection<WorkOrderEquipment>();
        /// <summary>
        /// Flattened projected cost rows, rebuilt alongside ActualEquipmentList by
        /// PopulateEquipmentLists.
        /// </summary>
        public ObservableCollection<WorkOrderEquipment> ProjectedEquipmentList
        {
            get
            {
                return _projectedEquipmentList;

            }
            set
            {
                if (_projectedEquipmentList != value)
                {
                    _projectedEquipmentList = value;
                    OnPropertyChanged(nameof(ProjectedEquipmentList));
                }
            }
        }

        public bool _ActualEquipmentUseChecked;
        /// <summary>
        /// Paired with ProjectedEquipmentUseChecked so exactly one is on. Turning this on sets the
        /// header and turns Projected off; turning it off turns Projected on, whose setter then
        /// tries to turn this off again and stops at the equality guard.
        /// </summary>
        public bool ActualEquipmentUseChecked
        {
            get { return _ActualEquipmentUseChecked; }
            set
            {
                if (_ActualEquipmentUseChecked != value)
                {
                    _ActualEquipmentUseChecked = value;
                    OnPropertyChanged(nameof(ActualEquipmentUseChecked));
                    if (value == true)
                    {
                        // The count is read when this flag turns on, so the header keeps that
                        // number until the flag is toggled again; at construction time the list is
                        // still empty and the header reads "Actual Equipment Usage: 0".
                        EquipmentListHeaderText = "Actual Equipment Usage: " + ActualEquipmentList.Count.ToString();
                        ProjectedEquipmentUseChecked = false;
                    }
                    else
                    {
                        ProjectedEquipmentUseChecked = true;
                    }
                }
            }
        }

        public bool _ProjectedEquipmentUseChecked;
        /// <summary>
        /// Mirror of ActualEquipmentUseChecked; the equality guard in both setters is what ends the
        /// back-and-forth between the two.
        /// </summary>
        public bool ProjectedEquipmentUseChecked
        {
            get { return _ProjectedEquipmentUseChecked; }
            set
            {
                if (_ProjectedEquipmentUseChecked != value)
                {
                    _ProjectedEquipmentUseChecked = value;
                    OnPropertyChanged(nameof(ProjectedEquipmentUseChecked));
                    if (value == true)
                    {
                        // Uses the projected list's count at the moment the flag turns on, as the
                        // actual header does.
                        EquipmentListHeaderText = "Projected Equipment Usage: " + ProjectedEquipmentList.Count.ToString();
                        ActualEquipmentUseChecked = false;
                    }
                    else
                    {
                        ActualEquipmentUseChecked = true;
                    }
                }
            }
        }

        private string _equipmentListHeaderText;
        /// <summary>
        /// Set only by the two usage flags; the equality guard avoids a change notification when
        /// the same text is assigned again.
        /// </summary>
        public string EquipmentListHeaderText
        {
            get { return _equipmentListHeaderText; }
            set 
            {
                if (_equipmentListHeaderText != value)
                {
                    _equipmentListHeaderText = value;
                    OnPropertyChanged(nameof(EquipmentListHeaderText));
                }
            }
        }

        ObservableCollection<WorkOrderSummaryItemTree> _workOrderSummaryItems = new ObservableCollection<WorkOrderSummaryItemTree>();
        /// <summary>
        /// One tree per task type found among the work features, appended by
        /// PopulateWorkSummaryDataAsync as each type's asset query finishes.
        /// </summary>
        public ObservableCollection<WorkOrderSummaryItemTree> WorkOrderSummaryItems
        {
            get
            {
                return _workOrderSummaryItems;
            }
            set
            {
                if (_workOrderSummaryItems != value)
                {
                    _workOrderSummaryItems = value;
                    OnPropertyChanged(nameof(WorkOrderSummaryItems));
                }
            }
        }
        bool _equipmentTabVisible = true;
        /// <summary>
        /// Copied from configuration in the constructor and also decides whether an Equipment tab
        /// is added to TabsList.
        /// </summary>
        public bool EquipmentTabVisible
        {
            get
            {
                return _equipmentTabVisible;
            }

            set
            {
                if (_equipmentTabVisible != value)
                {
                    _equipmentTabVisible = value;
                    OnPropertyChanged(nameof(EquipmentTabVisible));
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the form's state in a fixed order: store inputs, derive flags from configuration,
        /// build tabs and title, queue UI generation, create commands, select actual equipment
        /// usage, subscribe the close handler.
        /// </summary>
        public WorkOrderFormViewModel(WorkOrder workOrder, WorkOrderType workOrderType, GeodatabaseFeatureTable workOrderFeatureTable, GeodatabaseFeatureTable workOrderAssetTable, List<WorkOrderTaskType> workOrderTaskTypes, List<GenericLookupItem> genericLookupItems, GeodatabaseFeatureTable outboundQueueGeodatabaseFeatureTable, List<WorkflowCategoryLookup> workflowCategoryLookups) : base("")
        {
            _currentWorkOrder = workOrder;
            _currentWorkOrderType = workOrderType;
            _workOrderFeatureTable = workOrderFeatureTable;
            m_WorkOrderTaskTypes = workOrderTaskTypes;
            m_WorkflowCategoryLookups = workflowCategoryLookups;
            _outboundQueueGeodatabaseFeatureTable = outboundQueueGeodatabaseFeatureTable;
            m_GenericLookupItems =  genericLookupItems;

            EquipmentTabVisible = CyroRex.Components.ConfigManager.WorkManagementToolSettings.EquipmentTabVisible;
            // Comments can be added only while the work order is not in the configured complete
            // status.
            IsCommentVisible = _currentWorkOrder.StatusCode != CyroRex.Components.ConfigManager.WorkManagementToolSettings.CompleteWorkCode;
            // Both conditions must hold; a completed work order gets read-only actual dates even
            // when the setting enables them.
            ActualDatesEnabled = _currentWorkOrder.StatusCode != CyroRex.Components.ConfigManager.WorkManagementToolSettings.CompleteWorkCode && CyroRex.Components.ConfigManager.WorkManagementToolSettings.WorkOrderActualDatesEnabled;
            // Tab text must match the upper-case cases in FlowItemTapped, "WORK ORDER",
            // "EQUIPMENT" and "SUMMARY", for the tab to switch sections.
            TabsList.Add(new WorkOrderFormTabItem { TabText = "Work Order", Selected=true });
            if (EquipmentTabVisible)
            {
                TabsList.Add(new WorkOrderFormTabItem { TabText = LookupTableEquipmentTypeString, Selected = false });
            }
            TabsList.Add(new WorkOrderFormTabItem { TabText = "Summary", Selected = false });

            // For an empty SourceWorkId and status "Assigned" the title is "Work Order - ID
            // UNKNOWN (Assigned)"; otherwise the ID replaces "ID UNKNOWN".
            WindowTitle = string.IsNullOrEmpty(workOrder.SourceWorkId) ? "Work Order - ID UNKNOWN (" + workOrder.StatusDescription + ")" : "Work Order - " + workOrder.SourceWorkId + " (" + workOrder.StatusDescription + ")";

            // Must be set before the summary runs, since LoadWorkAssets queries this table for
            // every work feature.
            m_WorkAssetTable = workOrderAssetTable;

            // Only queues work on the main thread; the field controls themselves are built later,
            // when the view realizes the templates.
            GenerateWorkOrderUI();

            WireCommands();

            // Sets the header to the actual usage text and leaves Projected unchecked through the
            // paired setters.
            ActualEquipmentUseChecked = true;

            windowClosed += WorkOrderFormViewModel_WindowClosed;
        }
        #endregion

        #region Commands
        public RelayCommand SaveCommand { get; private set; }
        public RelayCommand AddCommentCommand { get; private set; }        
        public RelayCommand EditCommentCommand { get; private set; }        
        public RelayCommand DeleteCommentCommand { get; private set; }        
        public RelayCommand FlowItemTappedCommand { get; private set; }        
        public RelayCommand AddEquipmentCommand { get; private set; }        
        public RelayCommand UseEquipmentCommand { get; private set; }        
        public RelayCommand EditEquipmentCommand { get; private set; }         
        public RelayCommand DeleteEquipmentCommand { get; private set; }        

        /// <summary>
        /// Creates every command with its handler and enables it; none of them is ever disabled in
        /// this class.
        /// </summary>
        private void WireCommands()
        {
            SaveCommand = new RelayCommand(Save) { IsEnabled = true };
            AddCommentCommand = new RelayCommand(AddComment) { IsEnabled = true };
            EditCommentCommand = new RelayCommand(EditComment) { IsEnabled = true };
            DeleteCommentCommand = new RelayCommand(DeleteComment) { IsEnabled = true };
            FlowItemTappedCommand = new RelayCommand(FlowItemTapped) { IsEnabled = true };
            AddEquipmentCommand = new RelayCommand(AddEquipment) { IsEnabled = true };
            UseEquipmentCommand = new RelayCommand(UseEquipment) { IsEnabled = true };
            EditEquipmentCommand = new RelayCommand(EditEquipment) { IsEnabled = true };
            DeleteEquipmentCommand = new RelayCommand(DeleteEquipment) { IsEnabled = true };
        }

        /// <summary>
        /// Runs when windowClosed is raised; completes PageClosedTask with null and drops the
        /// completion source so the form holds no pending task.
        /// </summary>
        private void WorkOrderFormViewModel_WindowClosed(object sender, EventArgs e)
        {
            _tcs.SetResult(null);
            _tcs = null;            
        }
        #endregion

        #region Work Order UI Generation
        /// <summary>
        /// Posts to the main thread the creation of two DataTemplates and the start of the summary.
        /// Each factory builds a two-column grid with scheduled and actual date rows, then one row
        /// per JSON field. Column 1 takes even-indexed fields and column 2 odd ones: fields A, B,
        /// C, D, E give A, C, E and B, D. In its finally block each factory fills its grid through
        /// PopulateWorkOrderUI, so the JSON object is walked once per realized template.
        /// </summary>
        private void GenerateWorkOrderUI()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    WorkOrderUICol1 = new DataTemplate(() =>
                    {
                        try
                        {
                            WorkOrderUICol1Grid = new Grid();
                            // Star widths of 0.35 and 0.65 give the label column 35% and the
                            // control column 65% of the grid width.
                            WorkOrderUICol1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.35, GridUnitType.Star) });
                            WorkOrderUICol1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.65, GridUnitType.Star) });
                            // Two Auto-height rows for the date pair; AddNewUIRowToGrid appends
                            // further rows starting at index 2.
                            WorkOrderUICol1Grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
                            WorkOrderUICol1Grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });

                            Label SchedStartDateLabel = new Label
                            {
                                Text = "Scheduled Start Date:",
                                Margin = new Thickness(0, 0, 10, 15),
                                HorizontalOptions = LayoutOptions.Start,
                                Style = (Style)Xamarin.Forms.Application.Current.Resources["SubLabelStyle"]
                            };
                            Grid.SetRow(SchedStartDateLabel, 0);
                            Grid.SetColumn(SchedStartDateLabel, 0);
                            WorkOrderUICol1Grid.Children.Add(SchedStartDateLabel);

                            // Scheduled dates are shown greyed out and disabled; Save never reads
                            // them back.
                            ExtendedDatePicker dpSchedStartDate = new ExtendedDatePicker
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Margin = new Thickness(0, 0, 30, 15),
                                NullableDate = _currentWorkOrder.ScheduledStartDate,
                                BackgroundColor = Color.LightGray,
                                TextColor = Color.Black,
                                IsEnabled = false
                            };
                            Grid.SetRow(dpSchedStartDate, 0);
                            Grid.SetColumn(dpSchedStartDate, 1);
                            WorkOrderUICol1Grid.Children.Add(dpSchedStartDate);

                            Label actualStartDateLabel = new Label
                            {
                                Text = "Actual Start Date:",
                                Margin = new Thickness(0, 0, 10, 15),
                                HorizontalOptions = LayoutOptions.Start,
                                Style = (Style)Xamarin.Forms.Application.Current.Resources["SubLabelStyle"]
                            };
                            Grid.SetRow(actualStartDateLabel, 1);
                            Grid.SetColumn(actualStartDateLabel, 0);
                            WorkOrderUICol1Grid.Children.Add(actualStartDateLabel);

                            // Kept in a field so Save can read the actual start date; whether it
                            // can be edited comes from ActualDatesEnabled.
                            dpActualStartDate = new ExtendedDatePicker
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Margin = new Thickness(0, 0, 30, 15),
                                NullableDate = _currentWorkOrder.StartDate,
                                IsEnabled = ActualDatesEnabled
                            };
                            Grid.SetRow(dpActualStartDate, 1);
                            Grid.SetColumn(dpActualStartDate, 1);
                            WorkOrderUICol1Grid.Children.Add(dpActualStartDate);

                            // Counting every field, not only those placed here, is what splits the
                            // fields between the two columns by index parity.
                            int cnt = 0;
                            foreach (var jf in _currentWorkOrderType.JsonFields)
                            {
                                if (cnt % 2 == 0)
                                {
                                    AddNewUIRowToGrid(WorkOrderUICol1Grid, jf);
                                }
                                cnt++;
                            }
                            return WorkOrderUICol1Grid;
                        }
                        catch (Exception exception)
                        {
                            // On failure the template produces no content; the finally block still
                            // fills whatever controls were added before the error.
                            EFMessenger.ShowAndLogExceptions(exception);
                            return null;
                        }
                        finally
                        {
                            // Runs after the return value is computed, so the controls are filled
                            // from the stored JSON before the view shows the grid.
                            PopulateWorkOrderUI(WorkOrderUICol1Grid);
                        }
                    });
                    WorkOrderUICol2 = new DataTemplate(() =>
                    {
                        try
                        {
                            WorkOrderUICol2Grid = new Grid();
                            WorkOrderUICol2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.35, GridUnitType.Star) });
                            WorkOrderUICol2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.65, GridUnitType.Star) });
                            WorkOrderUICol2Grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
                            WorkOrderUICol2Grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });

                            Label SchedFinishDateLabel = new Label
                            {
                                Text = "Scheduled Finish Date:",
                                Margin = new Thickness(0, 0, 10, 15),
                                HorizontalOptions = LayoutOptions.Start,
                                Style = (Style)Xamarin.Forms.Application.Current.Resources["SubLabelStyle"]
                            };
                            Grid.SetRow(SchedFinishDateLabel, 0);
                            Grid.SetColumn(SchedFinishDateLabel, 0);
                            WorkOrderUICol2Grid.Children.Add(SchedFinishDateLabel);

                            ExtendedDatePicker dpSchedFinishDate = new ExtendedDatePicker
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Margin = new Thickness(0, 0, 30, 15),
                                NullableDate = _currentWorkOrder.ScheduledFinishDate,
                                BackgroundColor = Color.LightGray,
                                TextColor = Color.Black,
                                IsEnabled = false
                            };
                            Grid.SetRow(dpSchedFinishDate, 0);
                            Grid.SetColumn(dpSchedFinishDate, 1);
                            WorkOrderUICol2Grid.Children.Add(dpSchedFinishDate);

                            Label actualFinishDateLabel = new Label
                            {
                                Text = "Actual Finish Date:",
                                Margin = new Thickness(0, 0, 10, 15),
                                HorizontalOptions = LayoutOptions.Start,
                                Style = (Style)Xamarin.Forms.Application.Current.Resources["SubLabelStyle"]
                            };
                            Grid.SetRow(actualFinishDateLabel, 1);
                            Grid.SetColumn(actualFinishDateLabel, 0);
                            WorkOrderUICol2Grid.Children.Add(actualFinishDateLabel);

                            // Read by Save for the actual finish date, like dpActualStartDate.
                            dpActualFinishDate = new ExtendedDatePicker
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Margin = new Thickness(0, 0, 30, 15),
                                NullableDate = _currentWorkOrder.FinishDate,
                                IsEnabled = ActualDatesEnabled
                            };
                            Grid.SetRow(dpActualFinishDate, 1);
                            Grid.SetColumn(dpActualFinishDate, 1);
                            WorkOrderUICol2Grid.Children.Add(dpActualFinishDate);

                            int cnt = 0;
                            foreach (var jf in _currentWorkOrderType.JsonFields)
                            {
                                // Odd indices go to the second column, the complement of the even
                                // test in the first template.
                                if (cnt % 2 != 0)
                                {
                                    AddNewUIRowToGrid(WorkOrderUICol2Grid, jf);
                                }
                                cnt++;
                            }
                            return WorkOrderUICol2Grid;
                        }
                        catch (Exception exception)
                        {
                            EFMessenger.ShowAndLogExceptions(exception);
                            return null;
                        }
                        finally
                        {
                            // Fills this column's controls; comment and equipment lists are filled
                            // again here, replacing the copies made for the first column.
                            PopulateWorkOrderUI(WorkOrderUICol2Grid);
                        }
                    });

                    // Async void: it runs until its first await inside this callback and finishes
                    // later, reporting its own exceptions.
                    PopulateWorkSummaryDataAsync();

                }
                catch (Exception exception)
                {
                    EFMessenger.ShowAndLogExceptions(exception);
                }
            });
        }

        /// <summary>
        /// Appends one Auto row, puts the field name label in column 0 and one control in column 1
        /// of that new row. A non-empty enumerated type gives a picker over the matching lookup
        /// items. Otherwise the upper-cased field type picks the control: editable STRING a framed
        /// auto-growing Editor, read-only STRING a framed Label, DATE a date picker, COMMENTSTRING
        /// a plain Editor. Any other type gets only the label. The control's StyleId is the field
        /// name, which is how population and saving find it.
        /// </summary>
        private void AddNewUIRowToGrid(Grid grid, WorkOrderType.JSONField jf)
        {
            try
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
                Label label = new Label
                {
                    Text = jf.fieldNameCol + ":",
                    Margin = new Thickness(0, 0, 10, 15),
                    Style = (Style)Xamarin.Forms.Application.Current.Resources["SubLabelStyle"],
                    HorizontalOptions = LayoutOptions.Start
                };
                // The newest row index is Count - 1; the first field added to a grid that holds
                // the two date rows lands in row 2.
                Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);
                // An enumerated type takes precedence over fieldTypeCol, so such a field always
                // becomes a picker whatever its declared type.
                if (!string.IsNullOrEmpty(jf.enumeratedTypeCol)) // Add Picker
                {
                    BindablePicker picker = new BindablePicker
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(0, 0, 30, 15),
                        DisplayMemberPath = "Description",
                        ItemsSource = GetEnumeratedTypeList(jf.enumeratedTypeCol),
                        StyleId = jf.fieldNameCol
                    };
                    Grid.SetRow(picker, grid.RowDefinitions.Count - 1);
                    Grid.SetColumn(picker, 1);
                    grid.Children.Add(picker);
                }
                else
                {
                    // With no field type and no enumerated type the row holds only its label, and
                    // the property keeps its stored value on save.
                    if (jf.fieldTypeCol != null)
                    {
                        // Upper-casing lets "String", "string" and "STRING" select the same case.
                        switch (jf.fieldTypeCol.ToUpper())
                        {
                            case "STRING":
                                if (jf.isEditableCol)
                                {
                                    // Added before the editor in the same cell so it sits behind
                                    // it as a border; the editor's larger margin keeps it inside
                                    // the frame.
                                    Frame frame = new Frame
                                    {
                                        BackgroundColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.DisabledBackground),
                                        BorderColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.DisabledLabelText),
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        VerticalOptions = LayoutOptions.FillAndExpand,
                                        Margin = new Thickness(0, 0, 30, 15),
                                        HasShadow = false
                                    };
                                    Grid.SetRow(frame, grid.RowDefinitions.Count - 1);
                                    Grid.SetColumn(frame, 1);
                                    grid.Children.Add(frame);

                                    Editor editor = new Editor
                                    {
                                        IsEnabled = jf.isEditableCol,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Margin = new Thickness(5, 5, 35, 20),
                                        StyleId = jf.fieldNameCol,
                                        AutoSize = EditorAutoSizeOption.TextChanges
                                    };
                                    EditorLengthValidatorBehavior editorLengthValidatorBehavior = new EditorLengthValidatorBehavior();
                                    // The limit comes from the field's declared length; a length
                                    // that is not a number makes Convert throw, and the catch
                                    // leaves the row with its label and frame but no editor.
                                    editorLengthValidatorBehavior.MaxLength = System.Convert.ToInt32(jf.fieldLengthCol);
                                    editor.Behaviors.Add(editorLengthValidatorBehavior);
                                    Grid.SetRow(editor, grid.RowDefinitions.Count - 1);
                                    Grid.SetColumn(editor, 1);
                                    grid.Children.Add(editor);
                                }
                                else
                                {
                                    Frame frame2 = new Frame
                                    {
                                        BackgroundColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.DisabledBackground),
                                        BorderColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.DisabledLabelText),
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        VerticalOptions = LayoutOptions.FillAndExpand,
                                        Margin = new Thickness(0, 0, 30, 15),
                                        HasShadow = false
                                    };
                                    Grid.SetRow(frame2, grid.RowDefinitions.Count - 1);
                                    Grid.SetColumn(frame2, 1);
                                    grid.Children.Add(frame2);
                                    // Read-only strings are shown as a Label; PopulateFormControl
                                    // fills labels but UpdateJsonFieldValue has no label branch,
                                    // so the stored value is saved back unchanged.
                                    Label label2 = new Label
                                    {
                                        BackgroundColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.DisabledBackground),
                                        StyleId = jf.fieldNameCol,
                                        LineBreakMode = LineBreakMode.WordWrap,
                                        Margin = new Thickness(5, 5, 35, 20),
                                        TextColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.DisabledLabelText),
                                        MinimumHeightRequest = 300
                                    };
                                    Grid.SetRow(label2, grid.RowDefinitions.Count - 1);
                                    Grid.SetColumn(label2, 1);
                                    grid.Children.Add(label2);
                                }                                
                                break;
                            case "DATE":
                                // Enabled per field; Save writes its Date back, so a field left
                                // blank in the JSON is saved with whatever date the picker shows.
                                ExtendedDatePicker datePicker = new ExtendedDatePicker
                                {
                                    IsEnabled = jf.isEditableCol,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    Margin = new Thickness(0, 0, 30, 15),
                                    // No date until the field's stored value is filled in.
                                    StyleId = jf.fieldNameCol,
                                    TextColor = ThemeUtil.GetEFColor(ThemeUtil.EFColors.LabelTextColor)
                                };
                                Grid.SetRow(datePicker, grid.RowDefinitions.Count - 1);
                                Grid.SetColumn(datePicker, 1);
                                grid.Children.Add(datePicker);
                                break;
                            // Editor without frame or auto-size, limited by the same
                            // declared-length rule as editable strings.
                            case "COMMENTSTRING":
                                Editor editor2 = new Editor
                                {
                                    IsEnabled = jf.isEditableCol,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Margin = new Thickness(0, 0, 30, 15),
                                    StyleId = jf.fieldNameCol
                                };
                                EditorLengthValidatorBehavior editorLengthValidatorBehavior2 = new EditorLengthValidatorBehavior();
                                editorLengthValidatorBehavior2.MaxLength = System.Convert.ToInt32(jf.fieldLengthCol);
                                editor2.Behaviors.Add(editorLengthValidatorBehavior2);
                                Grid.SetRow(editor2, grid.RowDefinitions.Count - 1);
                                Grid.SetColumn(editor2, 1);
                                grid.Children.Add(editor2);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// Returns a new list on every call, so callers may remove items without touching
        /// m_GenericLookupItems. The Type match is exact and case-sensitive; no match gives an
        /// empty list, and an exception is reported and gives null.
        /// </summary>
        private List<GenericLookupItem> GetEnumeratedTypeList(string enumeratedType)
        {
            try
            {
                return m_GenericLookupItems.Where(g => g.Type == enumeratedType).ToList();
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
                return null;
            }
        }

        /// <summary>
        /// Enumerates the JSON object's properties through TypeDescriptor, which Newtonsoft's
        /// JObject supports, and skips null values. The comment and equipment arrays fill the bound
        /// collections; other arrays are ignored. Every other value goes to PopulateFormControl,
        /// which finds at most one control in the given grid. A field placed in the other column
        /// simply finds no match here.
        /// </summary>
        private void PopulateWorkOrderUI(Grid grid)
        {
            try
            {
                foreach (var prop in TypeDescriptor.GetProperties(_currentWorkOrder.WorkOrderJsonObject))
                {
                    var property = prop as PropertyDescriptor;
                    object ctrlValue = property.GetValue(_currentWorkOrder.WorkOrderJsonObject);
                    if (ctrlValue != null)
                    {
                        // Only an exact JArray type counts as an array value; scalars and objects
                        // are routed to form controls.
                        if (ctrlValue.GetType() == typeof(JArray))
                        {
                            JArray jsonArray;
                            if (property.Name.ToUpper() == WorkOrderCommentJsonFieldName.ToUpper())
                            {
                                jsonArray = ctrlValue as JArray;
                                try
                                {
                                    // A comment array that fails to deserialize is reported, the
                                    // list keeps its previous contents and Save keeps the stored
                                    // array.
                                    WorkOrderComments = jsonArray.ToObject<ObservableCollection<WorkOrderJsonFieldCommentValue>>();
                                }
                                catch (Exception exception)
                                {
                                    m_WorkOrderCommentsUnreadable = true;
                                    EFMessenger.ShowAndLogExceptions(exception);
                                }
                            }
                            else if (property.Name.ToUpper() == WorkOrderEquipmentJsonFieldName.ToUpper())
                            {
                                jsonArray = ctrlValue as JArray;
                                try
                                {
                                    WorkOrderEquipmentList = jsonArray.ToObject<ObservableCollection<WorkOrderEquipment>>();
                                }
                                catch (Exception exception)
                                {
                                    m_WorkOrderEquipmentUnreadable = true;
                                    EFMessenger.ShowAndLogExceptions(exception);
                                }

                                // Walks backward so RemoveAt does not shift unvisited items: [A,
                                // blank, B] checks B, removes the blank at index 1, then keeps A.
                                for (int i = WorkOrderEquipmentList.Count - 1; i >= 0; i--)
                                {
                                    // An entry is dropped only when both its description and its
                                    // ID are empty; either one alone keeps it.
                                    if (string.IsNullOrEmpty(WorkOrderEquipmentList[i].Description) && string.IsNullOrEmpty(WorkOrderEquipmentList[i].EquipmentID))
                                    {
                                        WorkOrderEquipmentList.RemoveAt(i);
                                    }
                                }

                                // Rebuilds the flattened actual and projected rows from the
                                // cleaned master list; Clear inside makes the second template's
                                // pass replace rather than duplicate them.
                                PopulateEquipmentLists();
                            }
                        }
                        else
                        {
                            PopulateFormControl(property.Name, ctrlValue, grid);
                        }
                    }
                }            
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// Clears both flattened lists, then for each master equipment adds one new row per actual
        /// cost entry and one per projected cost entry. The ID and description come from the
        /// parent, the dates, hours, units and cost ID from the entry. Equipment with two actual
        /// entries and one projected entry yields two actual rows and one projected row. A failure
        /// midway is reported and leaves the lists partly filled.
        /// </summary>
        private void PopulateEquipmentLists()
        {
            try
            {
                if (ActualEquipmentList.Any())
                {
                    ActualEquipmentList.Clear();
                }
                if (ProjectedEquipmentList.Any())
                {
                    ProjectedEquipmentList.Clear();
                }

                foreach (WorkOrderEquipment equipment in WorkOrderEquipmentList)
                {
                    foreach (WorkOrderEquipment item in equipment.WorkOrderEquipmentActualCost)
                    {
                        WorkOrderEquipment actualEquipment = new WorkOrderEquipment();
                        actualEquipment.EquipmentID = equipment.EquipmentID;
                        actualEquipment.Description = equipment.Description;
                        actualEquipment.StartDate = item.StartDate;
                        actualEquipment.FinishDate = item.FinishDate;
                        actualEquipment.HoursRequired = item.HoursRequired;
                        actualEquipment.UnitsRequired = item.UnitsRequired;
                        actualEquipment.EquipmentCostID = item.EquipmentCostID;
                        ActualEquipmentList.Add(actualEquipment);
                    }
                    foreach (WorkOrderEquipment item in equipment.WorkOrderEquipmentProjectedCost)
                    {
                        WorkOrderEquipment projectedEquipment = new WorkOrderEquipment();
                        projectedEquipment.EquipmentID = equipment.EquipmentID;
                        projectedEquipment.Description = equipment.Description;
                        projectedEquipment.StartDate = item.StartDate;
                        projectedEquipment.FinishDate = item.FinishDate;
                        projectedEquipment.HoursRequired = item.HoursRequired;
                        projectedEquipment.UnitsRequired = item.UnitsRequired;
                        projectedEquipment.EquipmentCostID = item.EquipmentCostID;
                        ProjectedEquipmentList.Add(projectedEquipment);
                    }
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// Scans the grid's children for the first Entry, Editor, Label, DatePicker or
        /// BindablePicker whose StyleId equals the property name ignoring case, and sets its value
        /// from the stored text. Field-name labels have no StyleId and are passed over. Returns
        /// true once a control is matched, even if no value was applied, and false when nothing
        /// matches or an exception is reported.
        /// </summary>
        private bool PopulateFormControl(string ctrlName, object ctrlValue, Grid searchGrid)
        {
            try
            {
                foreach (var view in searchGrid.Children)
                {
                    if (view is Entry)
                    {
                        Entry entryFormControl = (Entry)view;
                        if (entryFormControl.StyleId != null)
                        {
                            if (entryFormControl.StyleId.ToString().ToUpper() == ctrlName.ToUpper())
                            {
                                entryFormControl.Text = ctrlValue.ToString();
                                return true;
                            }
                        }
                    }
                    else if (view is Editor)
                    {
                        Editor editorFormControl = (Editor)view;
                        if (editorFormControl.StyleId != null)
                        {
                            if (editorFormControl.StyleId.ToString().ToUpper() == ctrlName.ToUpper())
                            {
                                editorFormControl.Text = ctrlValue.ToString();
                                return true;
                            }
                        }
                    }
                    else if (view is Label)
                    {
                        Label labelControl = (Label)view;
                        if (labelControl.StyleId != null)
                        {
                            if (labelControl.StyleId.ToString().ToUpper() == ctrlName.ToUpper())
                            {
                                labelControl.Text = ctrlValue.ToString();
                                return true;
                            }
                        }
                    }
                    else if (view is DatePicker)
                    {
                        DatePicker datePickerFormControl = (DatePicker)view;
                        if (datePickerFormControl.StyleId != null)
                        {
                            if (datePickerFormControl.StyleId.ToString().ToUpper() == ctrlName.ToUpper())
                            {
                                // An empty stored string leaves the picker's date as it is; other
                                // text goes through DateTime.Parse, and text it cannot read throws
                                // and is reported by the catch.
                                if (!string.IsNullOrEmpty(ctrlValue.ToString()))
                                {
                                    datePickerFormControl.Date = DateTime.Parse(ctrlValue.ToString());
                                }
                                return true;
                            }
                        }
                    }
                    else if (view is BindablePicker)
                    {
                        BindablePicker PickerFormControl = (BindablePicker)view;
                        if (PickerFormControl.StyleId != null)
                        {
                            if (PickerFormControl.StyleId.ToString().ToUpper() == ctrlName.ToUpper())
                            {
                                List<GenericLookupItem> genericFieldLookupText = (List<GenericLookupItem>)PickerFormControl.ItemsSource;
                                // Finds the first item whose Description equals the stored text;
                                // with items [High, Low] and stored "Low" the index is 1. No match
                                // gives IndexOf(null) = -1 and the picker keeps no selection.
                                int lookupKeyValue = genericFieldLookupText.IndexOf(genericFieldLookupText.FirstOrDefault(i => i.Description == ctrlValue.ToString()));
                                if (lookupKeyValue >= 0)
                                {
                                    PickerFormControl.SelectedIndex = lookupKeyValue;
                                }
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
            return false;
        }

        /// <summary>
        /// Builds one summary tree per distinct task type among the work features. Each tree gets
        /// feature counts or lengths, then sub-trees of summarized categories with value-result
        /// counts read from the matching assets. Task types are processed one after another, each
        /// awaiting its asset query before being appended. Any exception is reported and stops the
        /// loop, keeping the trees already added.
        /// </summary>
        private async void PopulateWorkSummaryDataAsync()
        {
            try
            {
                var taskTypesGuids =  _currentWorkOrder.WorkFeatures.Select(f => f.WorkOrderTaskTypeGlobalID).Distinct();

                // Units text containing "Imperial" becomes "ft" and "Metric" becomes "mtrs"; any
                // other text is used as the label unchanged, while GetFeatureLength then measures
                // in meters.
                string Units = _currentWorkOrder.WorkOrderTypeUnits;
                if (Units.Contains("Imperial"))
                {
                    Units = "ft";
                }
                else if(Units.Contains("Metric"))
                {
                    Units = "mtrs";
                }

                foreach (var ttGuid  in taskTypesGuids)
                {
                    // A work feature whose task type GlobalId is not in the list yields null here,
                    // and the next line's exception ends the summary through the outer catch.
                    var taskType = m_WorkOrderTaskTypes.FirstOrDefault(t => t.GlobalId == ttGuid); 
                    string geometryType = taskType.NewFeatureGeometryType;

                    long activeFeatures = 0;
                    long completedFeatures = 0;

                    var tmpWorkFeatures = _currentWorkOrder.WorkFeatures.Where(f => f.WorkOrderTaskTypeGlobalID == ttGuid);

                    WorkOrderSummaryItemTree wosi = new WorkOrderSummaryItemTree();
                    wosi.ItemName = taskType.WOTaskType;
                    // POINT counts features; LINE sums geodesic lengths when the task type
                    // segments and counts features otherwise; any other geometry leaves the active
                    // and completed texts unset.
                    switch (geometryType.ToUpper())
                    {
                        case "POINT":
                            // Status equal to the configured complete value counts as completed
                            // and every other status as active: five features with two complete
                            // give "Active:  3" and "Completed:  2".
                            activeFeatures = tmpWorkFeatures.Where(w => w.Status != ApplicationManager.WorkManagementTool.WorkFeatureCompleteCodedValue).Count();
                            completedFeatures = tmpWorkFeatures.Where(w => w.Status == ApplicationManager.WorkManagementTool.WorkFeatureCompleteCodedValue).Count();
                            wosi.ActiveFeatures = "Active:  " + activeFeatures.ToString();
                            wosi.CompletedFeatures = "Completed:  " + completedFeatures.ToString();
                            break;
                        case "LINE":
                            if (taskType.DoSegment)
                            {
                                var activateLength = GetFeatureLength(tmpWorkFeatures.Where(w => w.Status != ApplicationManager.WorkManagementTool.WorkFeatureCompleteCodedValue), Units);
                                var completedLength = GetFeatureLength(tmpWorkFeatures.Where(w => w.Status == ApplicationManager.WorkManagementTool.WorkFeatureCompleteCodedValue), Units);
                                // "N0" with the invariant culture rounds to whole units with comma
                                // grouping, so 12345.6 ft shows as "12,346 ft".
                                wosi.ActiveFeatures = "Active Length:  " + activateLength.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + Units;
                                wosi.CompletedFeatures = "Completed Length:  " + completedLength.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + Units;
                            }
                            else
                            {
                                activeFeatures = tmpWorkFeatures.Where(w => w.Status != ApplicationManager.WorkManagementTool.WorkFeatureCompleteCodedValue).Count();
                                completedFeatures = tmpWorkFeatures.Where(w => w.Status == ApplicationManager.WorkManagementTool.WorkFeatureCompleteCodedValue).Count();
                                wosi.ActiveFeatures = "Active:  " + activeFeatures.ToString();
                                wosi.CompletedFeatures = "Completed:  " + completedFeatures.ToString();
                            }
                            break;
                        default:
                            break;
                    }

                    // Waits for the asset queries of this task type's features before building its
                    // sub-trees.
                    var workAssets = await LoadWorkAssets(tmpWorkFeatures);
  
                    List<WorkOrderValueResult> workOrderValueResults = new List<WorkOrderValueResult>();
                    foreach (WorkAsset workAsset in workAssets)
                    {
                        if (workAsset.WorkOrderValueResultJson != null)
                        {
                            // Each asset stores a JSON list of value results; all lists from all
                            // assets of this task type are merged into one.
                            workOrderValueResults.AddRange(JsonConvert.DeserializeObject<List<WorkOrderValueResult>>(workAsset.WorkOrderValueResultJson));
                        }
                    }

                    //Get Work Order Value Results
                    var workOrderSummaryItemTrees = new ObservableCollection<WorkOrderSummaryItemTree>();
                    // Only categories whose lookup enables summarizing appear, in the order
                    // GetSummaryCategories returns them.
                    foreach (var category in GetSummaryCategories(workOrderValueResults))
                    {
                        WorkOrderSummaryItemTree tmpTreeItem = new WorkOrderSummaryItemTree();
                        tmpTreeItem.SubItems = new ObservableCollection<WorkOrderSummaryItemTree>();
                        tmpTreeItem.ItemName = category;
                        // One sub-item per distinct value result recorded under this category
                        // name.
                        foreach (var value in workOrderValueResults.Where(a => a.Workflow_Category_Name == category).Select(b => b.Value_Result).Distinct())
                        {
                            WorkOrderSummaryItemTree subItem = new WorkOrderSummaryItemTree();
                            var valueResultCount = workOrderValueResults.Where(a => a.Value_Result == value).Count();
                            // Display text and name are the same "value:  count" string, for
                            // example "Pass:  4" when four gathered results carry the value Pass.
                            subItem.ItemDispalyText = string.Format("{0}:  {1}", value, valueResultCount);
                            subItem.ItemName = string.Format("{0}:  {1}", value, valueResultCount);
                            tmpTreeItem.SubItems.Add(subItem);
                        }
                        workOrderSummaryItemTrees.Add(tmpTreeItem);
                    }
                    wosi.SubItems = workOrderSummaryItemTrees;
                    // Appended to the bound collection as soon as this task type is finished, so
                    // the tree grows while later types are still loading.
                    WorkOrderSummaryItems.Add(wosi);
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// Keeps the results whose category lookup, found by GlobalId, has a Json_Config with
        /// SummarizeCategory true, then returns their distinct category names. Results with no
        /// matching lookup or no config are skipped. A GlobalID string that Guid cannot parse
        /// throws out of this method to the caller's catch.
        /// </summary>
        private IEnumerable<string> GetSummaryCategories(List<WorkOrderValueResult> workOrderValueResults)
        {
            List<WorkOrderValueResult> workOrderValueResults1 = new List<WorkOrderValueResult>();
            foreach (WorkOrderValueResult result in workOrderValueResults)
            {
                var categoruLookup = m_WorkflowCategoryLookups.FirstOrDefault(wfcl => wfcl.GlobalId == new Guid(result.Workflow_Category_Lookup_GlobalID));
                if (categoruLookup != null && categoruLookup.Json_Config != null)
                {
                    if (categoruLookup.Json_Config.SummarizeCategory == true)
                    {
                        workOrderValueResults1.Add(result);
                    }
                }
            }

            return workOrderValueResults1.Select(a => a.Workflow_Category_Name).Distinct();
        }


        /// <summary>
        /// Collects the assets linked to each work feature by querying m_WorkAssetTable with a
        /// where clause on the foreign-key field that matches the feature's geometry: lines,
        /// points, or polygons for everything else. Results are ordered by ObjectId and wrapped as
        /// WorkAsset objects. A failed query is shown as a warning and the next feature is tried.
        /// The loop stops at the first feature without geometry and returns the assets gathered so
        /// far.
        /// </summary>
        private async Task<IEnumerable<WorkAsset>> LoadWorkAssets(IEnumerable<WorkFeature> workFeatures)
        {
            List<WorkAsset> workAssets = new List<WorkAsset>();
            foreach (WorkFeature wf in workFeatures)
            {
                if (wf.GeodatabaseFeature.Geometry == null)
                {
                    return workAssets;
                }

                string queryExpression;
                if (wf.GeodatabaseFeature.Geometry is Polyline)
                {
                    // The GlobalID is upper-cased, wrapped in braces and has single quotes
                    // doubled, so a value abc yields "<field> = '{ABC}'".
                    queryExpression = ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderLine_GlobalID + " = '{" + wf.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderLine_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
                }
                else if (wf.GeodatabaseFeature.Geometry is MapPoint)
                {
                    queryExpression = ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPoint_GlobalID + " = '{" + wf.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPoint_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
                }
                else
                {
                    queryExpression = ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderPolygon_GlobalID + " = '{" + wf.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderPolygon_GlobalID].ToString().ToUpper().Replace("'", "''") + "}'";
                }

                try
                {
                    // Sorting on the ObjectId attribute gives a stable order for the assets of
                    // each feature.
                    foreach (Feature feature in (await m_LocalGDBStallion.QueryFeatureTable(m_WorkAssetTable, queryExpression)).OrderBy(f => f.Attributes[m_WorkAssetTable.ObjectIdField]))
                    {
                        WorkAsset workAsset = new WorkAsset(null, "")
                        {
                            ObjectId = System.Convert.ToInt32(feature.Attributes[m_WorkAssetTable.ObjectIdField].ToString()),
                            GeodatabaseFeature = feature,
                            WorkOrderCommentResultJson = feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderComment_Result_Json] == null ? null : feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderComment_Result_Json].ToString(),
                            WorkOrderValueResultJson = feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderValue_Result_Json] == null ? null : feature.Attributes[ApplicationManager.WorkManagementTool.WorkOrderAsset_WorkOrderValue_Result_Json].ToString()
                        };
                        workAssets.Add(workAsset);
                    }
                }
                catch (Exception exception)
                {
                    EFMessenger.warningMsg(exception.Message);           
                }
            }
            return workAssets.AsEnumerable<WorkAsset>();
        }

        /// <summary>
        /// Sums the geodesic length of each line in feet when units is "ft" and in meters for
        /// anything else. An exception is reported and the partial sum is returned, so a bad
        /// geometry can lower the total rather than fail the summary.
        /// </summary>
        private double GetFeatureLength(IEnumerable<WorkFeature> lineFeatures, string units)
        {
            double workFeatureLength = 0;
            try
            {
                foreach (WorkFeature wf in lineFeatures)
                {
                    if (units == "ft")
                    {
                        workFeatureLength = workFeatureLength + GeometryEngine.LengthGeodetic(wf.GeodatabaseFeature.Geometry, LinearUnits.Feet, GeodeticCurveType.Geodesic);
                    }
                    else
                    {
                        workFeatureLength = workFeatureLength + GeometryEngine.LengthGeodetic(wf.GeodatabaseFeature.Geometry, LinearUnits.Meters, GeodeticCurveType.Geodesic);
                    }
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
            return workFeatureLength;
        }
        #endregion

        #region Command Methods/Functions
        /// <summary>
        /// Saves in order. Type fields missing from the stored JSON are first added to the JSON
        /// text as empty strings. Then comments, equipment and control values are written into the
        /// JSON object and the actual dates applied. The object is serialized into the work order
        /// and its feature, the feature table updated and an outbound record queued. Any exception
        /// is reported and skips the remaining steps; SaveComplete is raised in every case.
        /// </summary>
        private async void Save(object parameter)
        {
            try
            {
                //Save Json Values first.
                var jsonObjectFieldNames = _currentWorkOrderType.JsonFields.Cast<object>();
                var workOrderJsonObjectFields = ((IEnumerable)_currentWorkOrder.WorkOrderJsonObject).Cast<object>();

                // Deferred query of type fields whose name matches no property of the JSON object
                // exactly: with type fields [A, B] and stored properties [A] it yields B.
                var savedFormatKeys = jsonObjectFieldNames.Where(p => workOrderJsonObjectFields.All(p2  => ((JProperty)p2).Name != ((WorkOrderType.JSONField)p).fieldNameCol));

                if (savedFormatKeys.Any())
                {
                    // Works on the stored JSON text, not on the object, and writes the result back
                    // to WorkOrderJSONFieldValues.
                    JObject jsonFormatKeys = JObject.Parse(_currentWorkOrder.WorkOrderJSONFieldValues);
                    foreach (var word in savedFormatKeys)
                    {
                        jsonFormatKeys.Add(((WorkOrderType.JSONField)word).fieldNameCol, string.Empty);
                    }
                    _currentWorkOrder.WorkOrderJSONFieldValues = jsonFormatKeys.ToString();
                }

                // Property names here come from the JSON object, so each property is written from
                // a control, from a bound collection or left as stored.
                foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(_currentWorkOrder.WorkOrderJsonObject))
                {
                    if (prop.Name == WorkOrderCommentJsonFieldName)
                    {
                        // When the stored array could not be read, the object keeps it and the
                        // in-memory comment list is not saved.
                        if (!m_WorkOrderCommentsUnreadable)
                        {
                            JArray tmpComments = JArray.FromObject(WorkOrderComments);
                            prop.SetValue(_currentWorkOrder.WorkOrderJsonObject, tmpComments);
                        }
                    }
                    else if (prop.Name == WorkOrderEquipmentJsonFieldName)
                    {
                        if (!m_WorkOrderEquipmentUnreadable)
                        {
                            // Serializes the master list with its cost entries, not the flattened
                            // actual or projected rows.
                            JArray tmpEquipment = JArray.FromObject(WorkOrderEquipmentList);
                            prop.SetValue(_currentWorkOrder.WorkOrderJsonObject, tmpEquipment);
                        }
                    }
                    else
                    {
                        // Column 1 is searched first and column 2 only when column 1 has no
                        // matching control; a property with no control in either grid keeps its
                        // stored value.
                        if (!UpdateJsonFieldValue(prop, WorkOrderUICol1Grid))
                        {
                            UpdateJsonFieldValue(prop, WorkOrderUICol2Grid);
                        }
                    }
                }

                // A picker still showing the DatePicker default minimum date is treated as empty
                // and leaves the work order's date unchanged rather than cleared.
                if (dpActualStartDate.Date != (DateTime)DatePicker.MinimumDateProperty.DefaultValue)
                {
                    _currentWorkOrder.StartDate = new DateTime?(dpActualStartDate.Date);
                }
                if (dpActualFinishDate.Date != (DateTime)DatePicker.MinimumDateProperty.DefaultValue)
                {
                    _currentWorkOrder.FinishDate = new DateTime?(dpActualFinishDate.Date);
                }

                //Save back to FeatureTable
                string value = JsonConvert.SerializeObject(_currentWorkOrder.WorkOrderJsonObject);

                _currentWorkOrder.WorkOrderJSONFieldValues = value;
                // Both the work order model and its feature get the same JSON text, keeping them
                // in step before the feature is written.
                _currentWorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_JSONFieldValues] = value;
                // Start and finish pass through ToServerDateTime before being written to the
                // feature's date attributes.
                _currentWorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_StartDate] = _currentWorkOrder.StartDate.ToServerDateTime();
                _currentWorkOrder.GeodatabaseFeature.Attributes[ApplicationManager.WorkManagementTool.WorkOrder_FinishDate] = _currentWorkOrder.FinishDate.ToServerDateTime();

                EFLocalGDBStallion workOrderUpdate = new EFLocalGDBStallion();
                // The table is updated before the outbound record is created, so a failed update
                // leaves no outbound record.
                await workOrderUpdate.UpdateFeature(_workOrderFeatureTable, _currentWorkOrder.GeodatabaseFeature);

                // The work order GlobalId is passed both as the record's subject and as its final
                // argument.
                await EFUtils.CreateOutboundRecord(_outboundQueueGeodatabaseFeatureTable, _currentWorkOrder.GlobalId, "WorkOrderUpdate", _currentWorkOrder.GlobalId);
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }

            // Raised after the try block, so listeners are notified after a failure too and cannot
            // tell the two outcomes apart from the event.
            SaveComplete?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Mirrors PopulateFormControl in the other direction. Entry and Editor text, DatePicker
        /// Date and the picker's selected Description are written into the JSON property whose name
        /// matches a control's StyleId ignoring case. Labels are not handled, so read-only fields
        /// are not changed. Returns true once a control matched and false otherwise, so Save can
        /// fall through to the second column.
        /// </summary>
        private bool UpdateJsonFieldValue(PropertyDescriptor prop, Grid searchGrid)
        {
            try
            {
                prop.GetValue(_currentWorkOrder.WorkOrderJsonObject);
                foreach (var view in searchGrid.Children)
                {
                    if (view is Entry)
                    {
                        Entry entryFormControl = (Entry)view;
                        if (entryFormControl.StyleId != null)
                        {
                            if (entryFormControl.StyleId.ToString().ToUpper() == prop.Name.ToUpper())
                            {
                                prop.SetValue(_currentWorkOrder.WorkOrderJsonObject, entryFormControl.Text);
                                return true; 
                            }
                        }
                    }
                    else if (view is Editor)
                    {
                        Editor editorFormControl = (Editor)view;
                        if (editorFormControl.StyleId != null)
                        {
                            if (editorFormControl.StyleId.ToString().ToUpper() == prop.Name.ToUpper())
                            {
                                prop.SetValue(_currentWorkOrder.WorkOrderJsonObject, editorFormControl.Text);
                                return true;
                            }
                        }
                    }
                    else if (view is DatePicker)
                    {
                        DatePicker datePickerFormControl = (DatePicker)view;
                        if (datePickerFormControl.StyleId != null)
                        {
                            if (datePickerFormControl.StyleId.ToString().ToUpper() == prop.Name.ToUpper())
                            {
                                // Stores the DateTime value itself, which JsonConvert later
                                // serializes as a date rather than the text that was loaded.
                                prop.SetValue(_currentWorkOrder.WorkOrderJsonObject, datePickerFormControl.Date);
                                return true;
                            }
                        }
                    }
                    else if (view is BindablePicker)
                    {
                        BindablePicker PickerFormControl = (BindablePicker)view;
                        if (PickerFormControl.StyleId != null)
                        {
                            if (PickerFormControl.StyleId.ToString().ToUpper() == prop.Name.ToUpper())
                            {
                                // No selection saves an empty string; otherwise the selected
                                // item's Description is stored, the same text PopulateFormControl
                                // searches for on load.
                                prop.SetValue(_currentWorkOrder.WorkOrderJsonObject, PickerFormControl.SelectedItem == null ? string.Empty : ((GenericLookupItem)PickerFormControl.SelectedItem).Description);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }

            return false;
        }

        /// <summary>
        /// Receives the tapped tab item, marks only that item selected by reference, and shows the
        /// matching section by upper-cased tab text. Text matching none of the three cases changes
        /// the selection flags but leaves visibility as it was.
        /// </summary>
        private void FlowItemTapped(object parameter)
        {
            try
            {
                WorkOrderFormTabItem selectedHeader = (WorkOrderFormTabItem)parameter;

                foreach (WorkOrderFormTabItem item in TabsList)
                {
                    item.Selected = selectedHeader == item ? true : false;
                }

                switch (selectedHeader.TabText.ToUpper())
                {
                    case "WORK ORDER":
                        WorkOrderUIVisible = true;
                        EquipmentUIVisible = false;
                        SummaryUIVisible = false;
                        break;
                    case "EQUIPMENT":
                        EquipmentUIVisible = true;
                        WorkOrderUIVisible = false;
                        SummaryUIVisible = false;
                        break;
                    case "SUMMARY":
                        SummaryUIVisible = true;
                        WorkOrderUIVisible = false;
                        EquipmentUIVisible = false;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// Shows a modal input dialog and waits for its PageClosedTask. A non-empty result is
        /// appended as a new comment with today's short date in the current culture and the session
        /// user name. An empty result, as on cancel, adds nothing, and the text is stored without
        /// trimming.
        /// </summary>
        private async void AddComment(object parameter)
        {
            GetInfoFromUser win = new GetInfoFromUser(string.Empty, "Work Order Comment", "Add Work Order Comment", "AddNotes_ToolHeader.png", showCancelButton: true, verticleLayoutOptions: LayoutOptions.Start, screenHeightPercentage: COMMENT_SCREEN_HEIGHT, screenWidthPercentage: COMMENT_SCREEN_WIDTH);
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(win, true);
            string results = await win.PageClosedTask;

            if (!string.IsNullOrEmpty(results))
            {
                {
                    WorkOrderJsonFieldCommentValue workOrderJsonFieldCommentValue = new WorkOrderJsonFieldCommentValue();
                    workOrderJsonFieldCommentValue.Comments = results;
                    workOrderJsonFieldCommentValue.CommentDate = DateTime.Now.ToShortDateString();
                    workOrderJsonFieldCommentValue.CommentAuthor = ApplicationManager.SessionManager.UserName;
                    WorkOrderComments.Add(workOrderJsonFieldCommentValue);
                }
            }
        }

        /// <summary>
        /// Opens the dialog pre-filled with the comment's text. When the result is non-empty and
        /// differs from the current text, the trimmed result replaces it and the date and author
        /// are set to now and the session user. The item is changed in place, so the list keeps its
        /// position.
        /// </summary>
        private async void EditComment(object parameter)
        {
            WorkOrderJsonFieldCommentValue workOrderJsonFieldCommentValue = parameter as WorkOrderJsonFieldCommentValue;

            GetInfoFromUser win = new GetInfoFromUser(workOrderJsonFieldCommentValue.Comments, "Work Order Comment", "Edit Work Order Comment", string.Empty, showCancelButton: true, verticleLayoutOptions: LayoutOptions.Start, screenHeightPercentage: COMMENT_SCREEN_HEIGHT, screenWidthPercentage: COMMENT_SCREEN_WIDTH);            
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(win, true);
            string results = await win.PageClosedTask;

            if (!string.IsNullOrEmpty(results))
            {
                if (workOrderJsonFieldCommentValue.Comments != results)
                {
                    workOrderJsonFieldCommentValue.Comments = results.Trim();
                    workOrderJsonFieldCommentValue.CommentDate = DateTime.Now.ToShortDateString();
                    workOrderJsonFieldCommentValue.CommentAuthor = ApplicationManager.SessionManager.UserName;
                }
            }
        }

        /// <summary>
        /// Removes the comment only after the user confirms; Remove matches by reference, and a
        /// parameter not in the list leaves it unchanged.
        /// </summary>
        private async void DeleteComment(object parameter)
        {
            bool results = await EFMessenger.yesNoMsg("Are you sure you want to delete the work order comment?", "Delete Work Order Comment");
            if (results == true)
            {
                WorkOrderJsonFieldCommentValue workOrderJsonFieldCommentValue = parameter as WorkOrderJsonFieldCommentValue;
                WorkOrderComments.Remove(workOrderJsonFieldCommentValue);
            }
        }

        /// <summary>
        /// Offers the lookup items of type "Equipment" whose Code is not already an EquipmentID in
        /// the master list: with lookups [E1, E2, E3] and E2 present, only E1 and E3 are shown.
        /// Each item ticked in the multi-select window becomes a new master entry carrying its
        /// description, code, unit cost, rate type, manufacturer and model.
        /// </summary>
        private async void AddEquipment(object parameter)
        {
            try
            {
                List<GenericLookupItem> masterEquipmentList = GetEnumeratedTypeList(LookupTableEquipmentTypeString);
                // Removes backward so indices of unvisited items stay valid; the list is a copy,
                // so the lookup items themselves are untouched.
                for (var i = masterEquipmentList.Count - 1; i >= 0; --i)
                {
                    var workOrderEquipment = WorkOrderEquipmentList.FirstOrDefault(w => w.EquipmentID == masterEquipmentList[i].Code);
                    if (workOrderEquipment != null)
                    {
                        masterEquipmentList.RemoveAt(i);
                    }
                }
   
                MultiSelectListWindow multiSelectListWindow = new MultiSelectListWindow("Equipment_ToolHeader32", "Add Equipment", "Select Equipment:", masterEquipmentList);
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(multiSelectListWindow, true);
                bool results = await multiSelectListWindow.PageClosedTask;

                foreach (var item in multiSelectListWindow.MultiSelectList)
                {
                    if (item.Selected)
                    {
                        WorkOrderEquipment wo = new WorkOrderEquipment();
                        wo.Description = item.Description;
                        wo.EquipmentID = item.Code;
                        wo.UnitCost = item.UnitCost;
                        wo.RateType = item.RateType;
                        wo.Manufacturer = item.Manufacturer;
                        wo.Model = item.Model;
                        WorkOrderEquipmentList.Add(wo);
                    }
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// Opens the equipment form in use mode with the flattened actual list; when the form
        /// reports true, the flattened lists are rebuilt from the master list.
        /// </summary>
        private async void UseEquipment(object parameter)
        {
            try
            {
                var we = (WorkOrderEquipment)parameter;
                EditWorkOrderEquipmentForm editWorkOrderEquipmentForm = new EditWorkOrderEquipmentForm(we, EditWorkOrderEquipmentForm.UseType.UseEquipment, ActualEquipmentList);
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(editWorkOrderEquipmentForm, true);
                bool results = await editWorkOrderEquipmentForm.PageClosedTask;
                if (results)
                {
                    PopulateEquipmentLists();
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// The parameter is a flattened actual row. After a confirmed edit, its start, finish,
        /// hours and units are copied into the master entry's actual cost entry with the same
        /// EquipmentID and EquipmentCostID. That copy is what reaches Save, and the lists are then
        /// rebuilt.
        /// </summary>
        private async void EditEquipment(object parameter)
        {
            try
            {
                var we = (WorkOrderEquipment)parameter;
                EditWorkOrderEquipmentForm editWorkOrderEquipmentForm = new EditWorkOrderEquipmentForm(we, EditWorkOrderEquipmentForm.UseType.EditEquipment, ActualEquipmentList);
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(editWorkOrderEquipmentForm, true);
                bool results = await editWorkOrderEquipmentForm.PageClosedTask;
                if (results)
                {
                    WorkOrderEquipment tmpWoe = WorkOrderEquipmentList.FirstOrDefault(w => w.EquipmentID == we.EquipmentID).WorkOrderEquipmentActualCost.FirstOrDefault(a => a.EquipmentCostID == we.EquipmentCostID);
                    tmpWoe.StartDate = we.StartDate;
                    tmpWoe.FinishDate = we.FinishDate;
                    tmpWoe.HoursRequired = we.HoursRequired;
                    tmpWoe.UnitsRequired = we.UnitsRequired;
                    PopulateEquipmentLists();
                }
            }
            catch (Exception exception)
            {
                EFMessenger.ShowAndLogExceptions(exception);
            }
        }

        /// <summary>
        /// The parameter is an equipment cost ID. After confirmation, the matching actual cost
        /// entry is removed from its master equipment and the flattened lists are rebuilt. Failures
        /// go to the log only, with no message to the user.
        /// </summary>
        private async void DeleteEquipment(object parameter)
        {
            try
            {
                // Convert.ToInt32 accepts an int or numeric text; anything else throws into the
                // logging catch.
                int equipCostId = System.Convert.ToInt32(parameter);
                WorkOrderEquipment woe = ActualEquipmentList.FirstOrDefault(w => w.EquipmentCostID == equipCostId);
                bool results = await EFMessenger.yesNoMsg("Are you sure you want to delete " + woe.Description + " from your used equipment list?", "Delete Used Equipment");

                if (results == true)
                {
                    ActualEquipmentList.Clear();
                    var tmpWoe = WorkOrderEquipmentList.FirstOrDefault(w => w.EquipmentID == woe.EquipmentID);
                    var tmpWoe2 = tmpWoe.WorkOrderEquipmentActualCost.FirstOrDefault(e => e.EquipmentCostID == equipCostId);
                    // Removing from the master entry's cost list is what changes the saved data;
                    // the flattened row disappears only through the rebuild that follows.
                    tmpWoe.WorkOrderEquipmentActualCost.Remove(tmpWoe2);
                    PopulateEquipmentLists();
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex.Message, ex.StackTrace);
                return;
            }
        }
        #endregion

        #region Inherited Members from EFLocalGDBForm
        /// <summary>
        /// Overrides left empty, so config loading and map or tool changes have no effect on this
        /// form.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
  
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
  
        }

        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
  
        }
        #endregion

        #region Tool Actions
        /// <summary>
        /// SetTool and UnsetTool are empty overrides; activating or deactivating this form as a
        /// tool does nothing here.
        /// </summary>
        public override void SetTool()
        {

        }

        public override void UnsetTool()
        {

        }

        #endregion
    }
}
