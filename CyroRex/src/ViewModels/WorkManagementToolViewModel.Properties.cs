/*
 * Holds the bindable state of the work management view model: visibility flags, filter choices,
 * the work order and work feature collections, multi-select state, cached lookup lists and the
 * commands the view binds to. Most setters compare the new value with the backing field and raise
 * a property-changed notification only when it differs. Several setters then start follow-up work:
 * re-filtering work orders or work features, re-rendering emphasis in the background, or updating
 * the map on the main thread. WorkOrders, WorkFeatures and the selected filters feed
 * SetFilteredWorkOrders and SetFilteredWorkFeatures, which supply the filtered collections the
 * lists show. The constructor wires the commands before anything reads them, registers the
 * instance globally and seeds both filter lists with FilterAll.
 */
using System.Linq;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Security.AccessControl;


using CyroRex.Models.WorkManagement;
using CyroRex.Commanding;
using CyroRex.Utils;
using CyroRex.Models;
using CyroRex.Views;
using CyroRex.Components;

using Microsoft.Data.Sqlite;

using Xamarin.Forms;
using Xamarin.Essentials;

using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Data;

namespace CyroRex.ViewModels
{
	public partial class WorkManagementToolViewModel : OfflineToolViewModel
	{
		/// <summary>
		/// Toggling this raises the notification at once, but the map update is queued with
		/// BeginInvokeOnMainThread, so the setter returns before the layer changes. Inside the
		/// queued block the steps are awaited in order: layer visibility is applied first, then the
		/// viewpoint is set to the map's current visible extent, and only then is any active sketch
		/// cancelled.
		/// </summary>
		public bool DisplayCurrentWorkOrdersOnly
		{
			get { return _displayCurrentWorkOrdersOnly; }
			set
			{
				if (_displayCurrentWorkOrdersOnly != value)
				{
					_displayCurrentWorkOrdersOnly = value;
					OnPropertyChanged(nameof(DisplayCurrentWorkOrdersOnly));

					//call on main thread because the layer is rendered on teh main thraid
					Device.BeginInvokeOnMainThread(async () =>
					{
						//reset the viewpoint
						await SetWorkFeatureLayerVisibility();
						await ApplicationManager.MainMapView.SetViewpointAsync(new Viewpoint(ApplicationManager.MainMapView.VisibleArea.Extent));
						// CancelCommand is executed only when CanExecute allows it, so the cancel
						// is skipped when the sketch editor has nothing to cancel.
						if (ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
						{
							ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
						}
					});
				}
			}
		}
		/// <summary>
		/// A change re-runs the work feature filter with true, so the filtered list picks up or
		/// drops completed features right away.
		/// </summary>
		public bool DisplayCompletedWorkFeatures
		{
			get { return _displayCompletedWorkFeatures; }
			set
			{
				if (_displayCompletedWorkFeatures != value)
				{
					_displayCompletedWorkFeatures = value;
					OnPropertyChanged(nameof(DisplayCompletedWorkFeatures));
					SetFilteredWorkFeatures(true);
				}
			}
		}

		/// <summary>
		/// The notification is raised before the emphasis is redrawn, and RunAsyncTask runs the
		/// redraw in the background, so the setter does not wait for rendering to finish.
		/// </summary>
		public bool EmphasizeMyWork
		{
			get { return _emphasizeMyWork; }
			set
			{
				if (value != _emphasizeMyWork)
				{
					_emphasizeMyWork = value;

					OnPropertyChanged(nameof(EmphasizeMyWork));

					RunAsyncTask(async () =>
					{
						await RenderEmphasizeMyWorkAsync();
					});
				}
			}
		}
		public bool EmphasizeMyWorkVisible
		{
			get { return _emphasizeMyWorkVisible; }
			set
			{
				if (_emphasizeMyWorkVisible != value)
				{
					_emphasizeMyWorkVisible = value;
					OnPropertyChanged(nameof(EmphasizeMyWorkVisible));
				}
			}
		}

		public bool DisplayCurrentWorkOrdersOnlyVisible
		{
			get { return _DisplayCurrentWorkOrdersOnlyVisible; }
			set
			{
				if (_DisplayCurrentWorkOrdersOnlyVisible != value)
				{
					_DisplayCurrentWorkOrdersOnlyVisible = value;
					OnPropertyChanged(nameof(DisplayCurrentWorkOrdersOnlyVisible));
				}
			}
		}

		private ObservableCollection<string> _workOrderFilterValues = new ObservableCollection<string>();
		/// <summary>
		/// The setter fires only when a different collection instance is assigned. Adding or
		/// removing items on the existing collection, as the constructor does with FilterAll,
		/// raises only the collection's own events and does not re-render emphasis.
		/// </summary>
		public ObservableCollection<string> WorkOrderFilterValues
		{
			get { return _workOrderFilterValues; }
			set
			{
				if (_workOrderFilterValues != value)
				{
					_workOrderFilterValues = value;
					OnPropertyChanged(nameof(WorkOrderFilterValues));

					RunAsyncTask(async () =>
					{
						await RenderEmphasizeMyWorkAsync();
					});

				}
			}
		}
		public bool WorkOrderFilterVisible
		{
			get { return _workOrderFilterVisible; }
			set
			{
				if (_workOrderFilterVisible != value)
				{
					_workOrderFilterVisible = value;
					OnPropertyChanged(nameof(WorkOrderFilterVisible));
				}
			}
		}
		/// <summary>
		/// Starts as true, so the custom filter shows until something turns it off.
		/// </summary>
		private bool _WorkOrderCustomFilterVisible = true;
		public bool WorkOrderCustomFilterVisible
		{
			get
			{
				return _WorkOrderCustomFilterVisible;
			}
			set
			{
				if (_WorkOrderCustomFilterVisible != value)
				{
					_WorkOrderCustomFilterVisible = value;
					OnPropertyChanged(nameof(WorkOrderCustomFilterVisible));
				}

			}
		}
		public bool IsWorkOrderFilterClearEnabled
		{
			get { return _IsWorkOrderFilterClearEnabled; }
			set
			{
				if (_IsWorkOrderFilterClearEnabled != value)
				{
					_IsWorkOrderFilterClearEnabled = value;
					OnPropertyChanged(nameof(IsWorkOrderFilterClearEnabled));
				}
			}
		}

		private ObservableCollection<string> _workPointFilterValues = new ObservableCollection<string>();
		public ObservableCollection<string> WorkPointFilterValues
		{
			get { return _workPointFilterValues; }
			set
			{
				if (_workPointFilterValues != value)
				{
					_workPointFilterValues = value;
					OnPropertyChanged(nameof(WorkPointFilterValues));
				}
			}
		}

		private ObservableCollection<WorkFeature> _workPointFilterValuesCount = new ObservableCollection<WorkFeature>();
		public ObservableCollection<WorkFeature> WorkPointFilterValuesCount
		{
			get { return _workPointFilterValuesCount; }
			set
			{
				if (_workPointFilterValuesCount != value)
				{
					_workPointFilterValuesCount = value;
					OnPropertyChanged(nameof(WorkPointFilterValuesCount));
				}
			}
		}
		private string _workPointFilterValuesCountText = string.Empty;
		public string WorkPointFilterValuesCountText
		{
			get { return _workPointFilterValuesCountText; }
			set
			{
				if (_workPointFilterValuesCountText != value)
				{
					_workPointFilterValuesCountText = value;
					OnPropertyChanged(nameof(WorkPointFilterValuesCountText));
				}
			}
		}

		private bool _workPointFilterVisible = true;
		public bool WorkPointFilterVisible
		{
			get { return _workPointFilterVisible; }
			set
			{
				if (_workPointFilterVisible != value)
				{
					_workPointFilterVisible = value;
					OnPropertyChanged(nameof(WorkPointFilterVisible));
				}
			}
		}

		/// <summary>
		/// Each real change re-runs SetFilteredWorkOrders, so FilteredWorkOrders follows the chosen
		/// filter.
		/// </summary>
		public string SelectedWorkOrderFilter
		{
			get { return _selectedWorkOrderFilter; }
			set
			{
				if (_selectedWorkOrderFilter != value)
				{
					_selectedWorkOrderFilter = value;
					OnPropertyChanged(nameof(SelectedWorkOrderFilter));
					SetFilteredWorkOrders();
				}
			}
		}
		private string _selectedWorkPointFilter = "All";
		/// <summary>
		/// A null or empty value is replaced by FilterAll before the notification is sent, so bound
		/// pickers are told the normalized value. If the current value is already FilterAll and
		/// null is assigned, the check above still sees a difference, so the notification and
		/// re-filter run again with the same value.
		/// </summary>
		public string SelectedWorkPointFilter
		{
			get { return _selectedWorkPointFilter; }
			set
			{
				if (_selectedWorkPointFilter != value)
				{
					_selectedWorkPointFilter = value;
					if (string.IsNullOrEmpty(_selectedWorkPointFilter))
					{
						_selectedWorkPointFilter = FilterAll;
					}
					OnPropertyChanged(nameof(SelectedWorkPointFilter));
					SetFilteredWorkFeatures(true);
				}
			}
		}
		private List<UserAssignment> _userAssignments = new List<UserAssignment>();
		/// <summary>
		/// Only replacing the list raises a notification. Adding to or removing from the returned
		/// List raises none, since List has no change events.
		/// </summary>
		public List<UserAssignment> UserAssignments
		{
			get { return _userAssignments; }
			set
			{
				if (_userAssignments != value)
				{
					_userAssignments = value;
					OnPropertyChanged(nameof(UserAssignments));
				}
			}
		}
		private ObservableCollection<WorkOrder> _workOrders = new ObservableCollection<WorkOrder>();
		/// <summary>
		/// When a backing collection exists, its instance is kept and only its contents are
		/// swapped, so views bound to this ObservableCollection keep the same object. Assigning the
		/// same instance skips the swap entirely.
		/// </summary>
		public ObservableCollection<WorkOrder> WorkOrders
		{
			get { return _workOrders; }
			set
			{
				if (_workOrders != value)
				{
					if (_workOrders != null)
					{
						//Create a copy
						var originalWorkOrders = new List<WorkOrder>();
						// The items are copied first because Clear empties the collection, and the
						// disposal below still needs the old orders.
						foreach (var wo in _workOrders)
						{
							originalWorkOrders.Add(wo);
						}
						_workOrders.Clear();
						foreach (var wo in originalWorkOrders)
						{
							// Every old order is disposed except the one whose GlobalId matches
							// SelectedWorkOrder, which stays in use. For example, with old orders
							// A, B, C and B selected, A and C are disposed and B is left alone.
							// Assigning null leaves the collection empty rather than null.
							if (SelectedWorkOrder == null ||
								SelectedWorkOrder.GlobalId != wo.GlobalId)
							{
								wo.Dispose();
							}
						}

						if (value != null)
						{
							foreach (var wo in value)
							{
								_workOrders.Add(wo);
							}
						}
					}
					else
					{
						_workOrders = value;
					}
					OnPropertyChanged(nameof(WorkOrders));
				}
				// Filtering runs on every assignment, including one that passes the current
				// instance, because this check sits outside the change test above.
				if (WorkOrders != null)
				{
					SetFilteredWorkOrders();
				}
			}
		}

		private List<WorkOrder> _ModifiedWorkOrders = new List<WorkOrder>();
		/// <summary>
		/// The notification uses ModifiedWorkOrdersKey rather than nameof, so listeners must match
		/// that key.
		/// </summary>
		public List<WorkOrder> ModifiedWorkOrders
		{
			get { return _ModifiedWorkOrders; }
			set
			{
				if (_ModifiedWorkOrders != value)
				{
					_ModifiedWorkOrders = value;
					OnPropertyChanged(ModifiedWorkOrdersKey);
				}
			}
		}
		private ObservableCollection<WorkOrder> _filteredWorkOrders = new ObservableCollection<WorkOrder>();
		public ObservableCollection<WorkOrder> FilteredWorkOrders
		{
			// Each read sets Parent to this view model on every item, using a ToList snapshot.
			// Orders added to the collection therefore get their Parent the next time the property
			// is read.
			get
			{
				_filteredWorkOrders.ToList().ForEach(wo => wo.Parent = this);
				return _filteredWorkOrders;
			}
			set
			{
				if (_filteredWorkOrders != value)
				{
					_filteredWorkOrders = value;
					OnPropertyChanged(nameof(FilteredWorkOrders));
				}
			}
		}
		private ObservableCollection<WorkFeature> _filteredWorkFeatures = new ObservableCollection<WorkFeature>();
		public ObservableCollection<WorkFeature> FilteredWorkFeatures
		{
			// As with FilteredWorkOrders, every read points each item's Parent at this view model
			// before the collection is returned.
			get
			{
				_filteredWorkFeatures.ToList().ForEach(wf => wf.Parent = this);
				return _filteredWorkFeatures;
			}
			set
			{
				if (_filteredWorkFeatures != value)
				{
					_filteredWorkFeatures.ToList().ForEach(wf => wf.Parent = this);
					_filteredWorkFeatures = value;
					OnPropertyChanged(nameof(FilteredWorkFeatures));
				}
			}
		}
		private ObservableCollection<WorkFeature> _workFeatures = new ObservableCollection<WorkFeature>();
		public ObservableCollection<WorkFeature> WorkFeatures
		{
			get { return _workFeatures; }
			set
			{
				if (_workFeatures != value)
				{
					_workFeatures = value;
					OnPropertyChanged(nameof(WorkFeatures));
					// A new feature list rebuilds the work feature filter values and the features
					// the filter shows.
					SetWorkFeatureFilter();
					SetFilteredWorkFeatures(true);
				}
			}
		}
		public bool IsAutoSyncRunning
        {
			get { return _isAutoSyncRunning; }
			set 
			{
				if(_isAutoSyncRunning != value)
                {
					_isAutoSyncRunning = value;
					SyncCommand.IsEnabled = !value;
					ViewEditWorkOrderCommand.IsEnabled = !value;

					OnPropertyChanged(nameof(IsAutoSyncRunning));
				}
			}
		}

		private bool _isSyncCommandEnabled = true;
		public bool IsSyncCommandEnabled
        {
			get { return _isSyncCommandEnabled; }
			set 
			{
				if(_isSyncCommandEnabled != value)
                {
					_isSyncCommandEnabled = value;
					OnPropertyChanged(nameof(IsSyncCommandEnabled));

				}
			}
        }


		public bool MultiSelectListVisible
		{
			get { return _multiSelectListVisible; }
			set
			{
				if (_multiSelectListVisible != value)
				{
					_multiSelectListVisible = value;
					OnPropertyChanged(nameof(MultiSelectListVisible));
				}
			}
		}

		private ObservableCollection<SelectFromMultipleObject> _multiSelectList = new ObservableCollection<SelectFromMultipleObject>();
		public ObservableCollection<SelectFromMultipleObject> MultiSelectList
		{
			get { return _multiSelectList; }
			set
			{
				if (_multiSelectList != value)
				{
					_multiSelectList = value;
					OnPropertyChanged(nameof(MultiSelectList));
				}
			}
		}
		public SelectFromMultipleObject SelectedMultiSelectObject
		{
			get { return _selectedMultiSelectObject; }
			// The lines after the change check run on every assignment, so selecting the same
			// object again enables the command and flashes it again.
			set
			{
				if (_selectedMultiSelectObject != value)
				{
					_selectedMultiSelectObject = value;
					OnPropertyChanged(nameof(SelectedMultiSelectObject));
				}
				ProcessMultiSelectSelectionCommand.IsEnabled = _selectedMultiSelectObject != null;

				if(_selectedMultiSelectObject != null)
                {
					Esri.ArcGISRuntime.UI.Graphic graphic = null;

					graphic = new Esri.ArcGISRuntime.UI.Graphic();
					// The feature's geometry is preferred over the graphic's geometry. When both
					// are null, a graphic with no geometry is still passed to FlashGraphic.
					if (_selectedMultiSelectObject.Feature != null)
					{
						graphic.Geometry = _selectedMultiSelectObject.Feature.Geometry;
					}
					else if(_selectedMultiSelectObject.ObjectGraphic != null)
                    {
						graphic.Geometry = _selectedMultiSelectObject.ObjectGraphic.Geometry;
					}

					if(graphic != null)
                    {
						EFUtils.FlashGraphic(graphic);
					}
				}

			}
		}
		private string _multiSelectTaskDescription = string.Empty;
		public string MultiSelectTaskDescription
		{
			get { return _multiSelectTaskDescription; }
			set
			{
				if (_multiSelectTaskDescription != value)
				{
					_multiSelectTaskDescription = value;
					OnPropertyChanged(nameof(MultiSelectTaskDescription));
				}
			}
		}

		/// <summary>
		/// Recomputed on each read as true when any loaded work order type allows ad hoc creation.
		/// There is no setter, so the view sees a new value only when something raises a change for
		/// this name.
		/// </summary>
		public bool IsAddAdhocWorkOrderEnabled
        {
			get { return m_WorkOrderTypes.Exists(x => x.CanCreateAdHocWorkOrder); }
        }

		/// <summary>
		/// False when no work order is selected. Otherwise it depends on whether that order's type
		/// references a feature class.
		/// </summary>
		public bool IsAddAdhocWorkOrderFeaturesEnabled
        {
			get 
			{
				return SelectedWorkOrder != null &&
					   WorkOrderContainsFeatureClass(SelectedWorkOrder.WorkOrderTypeGlobalID);
			}
        }

		/// <summary>
		/// False when no work order is selected. Otherwise it uses the selected order's type flag
		/// for child work orders.
		/// </summary>
		public bool IsAddChildWorkOrdersEnabled
        {
			get
			{
				return SelectedWorkOrder != null &&
					   SelectedWorkOrder.IsWorkOrderTypeCanCreateChildWorkOrders;
			}
        }

		private ObservableCollection<AdhocWorkFeature> _adhocWorkFeatureList = new ObservableCollection<AdhocWorkFeature>();
		public ObservableCollection<AdhocWorkFeature> AdhocWorkFeatureList
		{
			get { return _adhocWorkFeatureList; }
			set
			{
				if (_adhocWorkFeatureList != value)
				{
					_adhocWorkFeatureList = value;
					OnPropertyChanged(nameof(AdhocWorkFeatureList));
				}
			}
		}
		public AdhocWorkFeature SelectedAdHocWorkOrderFeature
		{
			get { return _selectedAdHocWorkOrderFeature; }
			set
			{
				if (_selectedAdHocWorkOrderFeature != value)
				{
					_selectedAdHocWorkOrderFeature = value;
					OnPropertyChanged(nameof(SelectedAdHocWorkOrderFeature));
				}
			}
		}

		private bool _CheckForNewAssigments = true;
		/// <summary>
		/// The notification names are string literals and must match the property names exactly as
		/// spelled, or bindings will not refresh.
		/// </summary>
		public bool CheckForNewAssigments
		{
			get { return _CheckForNewAssigments; }
			set
			{
				if (_CheckForNewAssigments != value)
				{
					_CheckForNewAssigments = value;
					OnPropertyChanged("CheckForNewAssigments");
				}
			}
		}

		private int _CheckForNewAssignmentsIntervalSeconds = 300; //288 times a day
		public int CheckForNewAssignmentsIntervalSeconds
		{
			get { return _CheckForNewAssignmentsIntervalSeconds; }
			set
			{
				if (_CheckForNewAssignmentsIntervalSeconds != value)
				{
					_CheckForNewAssignmentsIntervalSeconds = value;
					OnPropertyChanged("CheckForNewAssignmentsIntervalSeconds");
				}
			}
		}

		private bool IsWorkPointsVisiblePreviousState
        { 
			get;
			set;
        }
		private bool IsWorkOrdersVisiblePreviousState
		{
			get;
			set;
		}

		/// <summary>
		/// Holds the raw count of new assignments. The text shown to the user is kept separately in
		/// NewWorkAssignmentsDisplayCount, and setting one does not update the other.
		/// </summary>
		public int NewWorkAssignmentsCount
		{
			get { return _newWorkAssignmentsCount; }
			set
			{
				if (_newWorkAssignmentsCount != value)
				{
					_newWorkAssignmentsCount = value;
					OnPropertyChanged("NewWorkAssignmentsCount");

				}
			}
		}

		private string _newWorkAssignmentDisplayCount = string.Empty;
		public string NewWorkAssignmentsDisplayCount
		{
			get { return _newWorkAssignmentDisplayCount; }
			set
			{
				if (_newWorkAssignmentDisplayCount != value)
				{
					_newWorkAssignmentDisplayCount = value;
					OnPropertyChanged("NewWorkAssignmentsDisplayCount");
				}
			}
		}

		public bool WorkAssignmentCountVisible
		{
			get { return _workAssignmentCountVisible; }
			set
			{
				if (_workAssignmentCountVisible != value)
				{
					_workAssignmentCountVisible = value;
					OnPropertyChanged("WorkAssignmentCountVisible");
				}
			}
		}

		/// <summary>
		/// Only this class can set the flag, and it raises no notification, so bindings will not
		/// see its changes.
		/// </summary>
		public bool IsBuildingMultiSelectList
		{
			get;
			private set;
		}

		private bool _addAdhocWorkFeatureToolVisible = true;
		public bool AddAdhocWorkFeatureToolVisible
		{
			get { return _addAdhocWorkFeatureToolVisible; }
			set
			{
				if (_addAdhocWorkFeatureToolVisible != value)
				{
					_addAdhocWorkFeatureToolVisible = value;
					OnPropertyChanged(nameof(AddAdhocWorkFeatureToolVisible));
				}
			}
		}
		private bool _addAdhocWorkOrderToolVisible = true;
		public bool AddAdhocWorkOrderToolVisible
		{
			get { return _addAdhocWorkOrderToolVisible; }
			set
			{
				if (_addAdhocWorkOrderToolVisible != value)
				{
					_addAdhocWorkOrderToolVisible = value;
					OnPropertyChanged(nameof(AddAdhocWorkOrderToolVisible));
				}
			}
		}
		private bool _addChildWorkOrderToolVisible = true;
		public bool AddChildWorkOrderToolVisible
		{
			get { return _addChildWorkOrderToolVisible; }
			set
			{
				if (_addChildWorkOrderToolVisible != value)
				{
					_addChildWorkOrderToolVisible = value;
					OnPropertyChanged(nameof(AddChildWorkOrderToolVisible));
				}
			}
		}
		private bool _helicopterPatrolToolVisible = true;
		public bool HelicopterPatrolToolVisible
		{
			get { return _helicopterPatrolToolVisible; }
			set
			{
				if (_helicopterPatrolToolVisible != value)
				{
					_helicopterPatrolToolVisible = value;
					OnPropertyChanged(nameof(HelicopterPatrolToolVisible));
				}
			}
		}

		/// <summary>
		/// This is a plain auto-property with no notification, so it works as an internal flag
		/// rather than a bindable value.
		/// </summary>
		public bool IsBreadCrumbAnimationRunning
        {
			get;
			set;
        }

		public string SymbolFieldSeparator = "|";
		Esri.ArcGISRuntime.UI.SketchStyle m_SketchStyle = new Esri.ArcGISRuntime.UI.SketchStyle();
		public Dictionary<string, string> WorkOrderFilter = new Dictionary<string, string>();
		/// <summary>
		/// A fixed en-US culture gives the same number and date formatting whatever the device
		/// locale is.
		/// </summary>
		CultureInfo m_CultureInfo = new CultureInfo("en-US");
		/// <summary>
		/// Breadcrumb intervals start at 20 meters and 10 seconds, and the interval type below
		/// starts as None.
		/// </summary>
		double GPSBreadcrumbIntervalMeters = 20;//default
		double GPSBreadcrumbIntervalSeconds = 10;//default
		List<Feature> GPSBreadcrumbsInQueue = new List<Feature>();

		public Dictionary<string, string> WorkOrderActivityCodes = new Dictionary<string, string>();
		public Dictionary<string, string> WorkOrderFeatureClassRefSortFields = new Dictionary<string, string>();

		bool m_ZoomToExtent = true;
		bool m_SelectWorkPointGraphic = true;
		string m_CurrentGeodatabasePath = string.Empty;
		string m_WorkOrdersGdbPathAndName = string.Empty;
		string m_WorkOrdersTempGdbPathAndName = string.Empty;

		EFLocalGDBStallion m_LocalGDBStallion = new EFLocalGDBStallion();

		List<WorkflowCategoryLookup> m_WorkflowCategoryLookups = new List<WorkflowCategoryLookup>();
		List<WorkOrderCommentLookup> m_WorkOrderCommentLookups = new List<WorkOrderCommentLookup>();
		List<WorkflowValueLookup> m_WorkflowValueLookups = new List<WorkflowValueLookup>();
		List<GenericLookupItem> m_GenericLookupItems = new List<GenericLookupItem>();
		List<WorkOrderType> m_WorkOrderTypes = new List<WorkOrderType>();
		List<WorkOrderTaskType> m_WorkOrderTaskTypes = new List<WorkOrderTaskType>();
		List<FeatureClassRelationship> m_FeatureClassRelationships = new List<FeatureClassRelationship>();
		List<RelationshipToComment> m_RelationshipToComments = new List<RelationshipToComment>();
		List<WorkOrderFeatureClassRef> m_WorkOrderFeatureClassRefs = new List<WorkOrderFeatureClassRef>();
		List<WorkflowRule> m_WorkflowRules = new List<WorkflowRule>();
		List<WorkflowRuleQuery> m_WorkflowRuleQueries = new List<WorkflowRuleQuery>();
		List<WorkflowRuleResult> m_WorkflowRuleResults = new List<WorkflowRuleResult>();
        public List<string> removeHPFeature = new List<string>();

		Esri.ArcGISRuntime.Symbology.SimpleFillSymbol m_PolygonSymbol = new Esri.ArcGISRuntime.Symbology.SimpleFillSymbol();
		Esri.ArcGISRuntime.Symbology.SimpleLineSymbol m_PolylineSymbol = new Esri.ArcGISRuntime.Symbology.SimpleLineSymbol();

		private TaskQueue _taskQueue = new TaskQueue();

		private string _helicopterPatrolCircuitId = string.Empty;
		private EFEnums.GpsBreadcrumbIntervalType _gpsBreadcrumbIntervalType = EFEnums.GpsBreadcrumbIntervalType.None;
		string _gpsBreadcrumbIntervalTypeDisplay = EFEnums.GpsBreadcrumbIntervalType.None.ToString();

		bool _workOrdersVisible = true;
		bool _hidePatrolSegments = true;

		private bool _displayCurrentWorkOrdersOnly = true;
		private bool _displayCompletedWorkFeatures = true;
        
		/// <summary>
		/// Returns the most recently constructed view model, which the constructor stores as its
		/// last step.
		/// </summary>
		public static WorkManagementToolViewModel Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// WireCommands runs before anything else, because IsAutoSyncRunning and
		/// SelectedMultiSelectObject dereference the command properties. FilterAll is added to both
		/// filter lists so each picker always has an entry for showing everything. The static
		/// instance is assigned last, after registration with ApplicationManager and the location
		/// authorization request.
		/// </summary>
		public WorkManagementToolViewModel() : base("WorkManagement")
		{
			LayersForEmphasis = new List<string>();
			WorkTaskTypeOneClickCompleteMap = new Dictionary<Guid, bool>();
			WireCommands();
			ApplicationManager.WorkManagementTool = this;
			WorkOrderFilterValues.Add(FilterAll);
			WorkPointFilterValues.Add(FilterAll);

			App.LocationManager.RequestAlwaysAuthorization();
			_instance = this;
		}

		/// <summary>
		/// The command properties have private setters, so they can only be assigned within this
		/// class.
		/// </summary>
		public RelayCommand AddWorkFeatureCommand { get; private set; }
		public RelayCommand ViewWorkFeaturesCommand { get; private set; }
		public RelayCommand BackToWorkOrdersCommand { get; private set; }

		public RelayCommand SyncCommand { get; private set; }
		public RelayCommand AddWorkOrderFilterCommand { get; private set; }

		public RelayCommand ClearWorkOrderFilterCommand { get; private set; }

		public RelayCommand AllOkCommand { get; private set; }
		public RelayCommand NotWorkedCommand { get; private set; }

		public RelayCommand EditWorkFeatureCommand { get; private set; }
		public RelayCommand CompleteWorkFeatureCommand { get; private set; }
		public RelayCommand EditWorkFeatureFromMapCommand { get; private set; }
		public RelayCommand EditMultipleWorkFeaturesCommand { get; private set; }

		public RelayCommand ClearFilterCommand { get; private set; }
		public RelayCommand CompleteMultipleWorkFeaturesCommand { get; private set; }

		public RelayCommand AddAdhocWorkOrderCommand { get; private set; }
		public RelayCommand AddChildWorkOrdersCommand { get; private set; }
		public RelayCommand AddAdhocWorkOrderFeaturesCommand { get; private set; }
		public RelayCommand GPSBreadcrumbCommand { get; private set; }

		public RelayCommand OtherWorkToolsCommand { get; private set; }
		public RelayCommand AddWorkToolsCommand { get; private set; }

		public RelayCommand HelicopterPatrolCommand { get; private set; }
		public RelayCommand HelicopterPatrolStopCommand { get; private set; }
		public RelayCommand HelicopterPatrolRemainingAllOkCommand { get; private set; }
		public RelayCommand ItemTappedCommand { get; private set; }

		public RelayCommand DeleteWorkFeatureCommand { get; private set; }
		public RelayCommand WorkFeatureFilterChangedCommand { get; private set; }
		public RelayCommand ProcessMultiSelectSelectionCommand { get; private set; }
		public RelayCommand CancelMultiSelectCommand { get; private set; }
		public RelayCommand CompleteWorkOrderCommand { get; private set; }
		public RelayCommand ViewEditWorkOrderCommand { get; private set; }
		public RelayCommand MoveWorkFeatureCommand { get; private set; }
		/// <summary>
		/// Unlike the other commands, this one has a public setter, so code outside the class can
		/// replace it.
		/// </summary>
		public RelayCommand CheckBoxCheckedCommand { get; set; }
	}
}
