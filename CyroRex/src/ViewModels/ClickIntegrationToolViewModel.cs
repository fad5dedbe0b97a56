/*
 * Drives a map tool panel that exchanges asset and task data with an external app through
 * configured URL schemes. It highlights assets and shows task pins passed in from outside, and
 * sends back chosen assets, visited statuses, new tasks, self assignments, screenshots and form
 * data. Each command records an ActiveTool with SetActiveTool, sets the panel flags and announces
 * a map tool; MainMapView_GeoViewTapped, ItemTapped, CheckBoxChecked and Save then branch on that
 * tool. When a map tool outside this view model is chosen, EFEventManager_evMapToolChanged sets
 * the tool to None, and the handlers restore it from m_PreviousActiveTool. The graphics overlays
 * are created in EFEventManager_evConfigLoaded, so that must run before SetTool or any command
 * that draws, and the shared Canceller lets UnsetTool stop queries and tap selections in progress.
 */
using DLToolkit.Forms.Controls;
using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Events;
using CyroRex.Extensions;
using CyroRex.Models;
using CyroRex.Models.ClickIntegration;
using CyroRex.Utils;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using static CyroRex.Components.UrlScheme;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using SysDrawing = System.Drawing;

namespace CyroRex.ViewModels
{
    /// <summary>
    /// The constructor registers each new instance on ApplicationManager.ClickIntegrationTool.
    /// _graphicsOverlay, Canceller, IsBusy, BusyContent, CurrentViewModel and StickPinOnMap are
    /// used here but declared in ViewModelBase, and AssetList and WorkOrders are the two lists the
    /// panel shows.
    /// </summary>
    public class ClickIntegrationToolViewModel : ViewModelBase
    {
        #region Enums

        /// <summary>
        /// The mode that decides what a map tap, a list tap, a checkbox toggle and Save do. None is
        /// not chosen by any command; it is written only by EFEventManager_evMapToolChanged when a
        /// map tool from elsewhere takes over.
        /// </summary>
        private enum ActiveTool
        {
            None,
            AddAsset,
            HighlightAssets,
            InitiateTaskByCoordinate,
            InitiateTaskByAsset,
            RouteToTask,
            SelfAssignTask,
            SetAssetStatus,
            ShowTaskInfo,
            AssignWorkOrder,
            ReturnFormData
        }

        #endregion

        #region Fields

        /// <summary>
        /// These are the action keys passed to EFUtils.GetClickUrl. When an action has no
        /// configured URL, GetClickUrl gives null and the caller shows a warning instead of
        /// launching anything. VisitedAssetsAction uses the key "Survey" and serves
        /// SaveAssetsWithStatusBackToClick.
        /// </summary>
        private const string AddAssetsAction = "AddAsset";
        private const string AddAttachmentAction = "AddAttachment";
        private const string InitiateWorkAction = "InitiateWork";
        private const string JumpToAppAction = "JumpToApp";
        private const string JumpToTaskAction = "JumpToTask";
        private const string SelfAssignWorkAction = "SelfAssign";
        private const string VisitedAssetsAction = "Survey";
        private const string ReturnFormDataAction = "ReturnFormData";

        private readonly ObservableCollection<LookupItem> m_InMemoryLookupList = new ObservableCollection<LookupItem>();
        /// <summary>
        /// Written by SetActiveTool and reset to None by EFEventManager_evMapToolChanged. It is
        /// read through the m_ActiveTool property.
        /// </summary>
        private ActiveTool _activeTool;
        /// <summary>
        /// Holds the assets from the last HighlightAssets call. BackToHighlightedAssets puts it
        /// back into AssetList, and PerformAssetSelection maps selected graphics back to its
        /// entries by their ClickIDField value.
        /// </summary>
        private ObservableCollection<Asset> m_HighlightedAssets = new ObservableCollection<Asset>();

        /// <summary>
        /// Holds the last tool given to SetActiveTool, and is not touched when _activeTool drops to
        /// None. SetTool and the list and checkbox handlers use it to restore the tool. It starts
        /// as None, the enum default.
        /// </summary>
        private ActiveTool m_PreviousActiveTool;
        /// <summary>
        /// Holds the subset of highlighted assets caught by the last rectangle in
        /// PerformAssetSelection. It is cleared at the start of each pass and on
        /// BackToHighlightedAssets.
        /// </summary>
        private ObservableCollection<Asset> m_SelectedAssets = new ObservableCollection<Asset>();
        /// <summary>
        /// Filled by SelectWorkOrder on each tap. WorkOrders may be set to this same instance, so
        /// clearing m_WorkOrders after a self assign also empties this collection.
        /// </summary>
        private readonly ObservableCollection<ClickWorkOrder> m_SelectedWorkOrders = new ObservableCollection<ClickWorkOrder>();
        private ObservableCollection<EFHierarchicalResultItem> m_SearchResultItems = new ObservableCollection<EFHierarchicalResultItem>();
        /// <summary>
        /// The screen point of the last tap while AddAsset is active. SelectFeaturesForAddAsset
        /// buffers it when the sketch returns no rectangle.
        /// </summary>
        private Point m_SelectionPoint;
        private List<VisitedStatus> m_VisitedStatuses = new List<VisitedStatus>();
        /// <summary>
        /// Created in EFEventManager_evConfigLoaded. It holds the coloured graphics for AddAsset
        /// results and is cleared each time one of this view model's map tools is announced.
        /// </summary>
        private GraphicsOverlay m_AddAssetsOverlay;
        /// <summary>
        /// Set by PassFormDataFromClick. RetrieveAssetDataAndSendToClick and
        /// SelectAssetToReturnData read its fields, so a ReturnFormData tap needs this set first.
        /// </summary>
        private ClickFormInfoForRetrieveFormValue m_ClickFormData;
        /// <summary>
        /// The layers to identify against for ReturnFormData, set together with m_ClickFormData. An
        /// empty list makes SelectFeaturesForReturnData identify every layer under the tap instead.
        /// </summary>
        private List<FeatureLayer> m_ReturnFormDataFeatLyrList;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Commands are created before the instance is published on ApplicationManager, so any code
        /// that reaches it there finds every command property already set.
        /// </summary>
        public ClickIntegrationToolViewModel()
            : base(string.Empty)
        {
            WireCommands();
            ApplicationManager.ClickIntegrationTool = this;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// As with the other properties here, the setter raises a notification only when a
        /// different collection instance is assigned; clearing or adding in place raises none
        /// through the property.
        /// </summary>
        public ObservableCollection<EFHierarchicalResultItem> SearchResultItems
        {
            get { return m_SearchResultItems; }
            set
            {
                if (m_SearchResultItems != value)
                {
                    m_SearchResultItems = value;
                    OnPropertyChanged("SearchResultItems");
                }
            }
        }

        /// <summary>
        /// Loaded from configuration in SetTool. PerformAssetSelection selects its first entry as
        /// the default status after each rectangle selection.
        /// </summary>
        public List<VisitedStatus> VisitedStatuses
        {
            get { return m_VisitedStatuses; }
            set
            {
                if (m_VisitedStatuses != value)
                {
                    m_VisitedStatuses = value;
                    OnPropertyChanged("VisitedStatuses");
                }
            }
        }

        /// <summary>
        /// Set by AttachToObject. LaunchClickWithAddAttachment reads its three fields when the
        /// AddAttachment URL has more than one placeholder, and then sets it back to null.
        /// </summary>
        private ClickObjectForAttachToObject ClickObjectForAttachToObject { get; set; }

        /// <summary>
        /// Enables the screenshot button while an attach-to object waits. Passing null disables the
        /// button, but the next SetActiveTool call enables it again when the AddAttachment URL has
        /// exactly one placeholder.
        /// </summary>
        public void AttachToObject(ClickObjectForAttachToObject clickObjectForAttachToObject)
        {
            ClickObjectForAttachToObject = clickObjectForAttachToObject;
            MapScreenShotCommand.IsEnabled = clickObjectForAttachToObject != null;
        }

        /// <summary>
        /// Filled on the main thread by PopulateFeatureAttributes with one FeatureAttribute per
        /// field of the chosen item.
        /// </summary>
        public ObservableCollection<object> FeatureAttributes
        {
            get { return _featureAttributes; }
            set
            {
                if (_featureAttributes != value)
                {
                    _featureAttributes = value;
                    OnPropertyChanged("FeatureAttributes");
                }
            }
        }

        /// <summary>
        /// The work order list shown for the task tools. AssignShowOrRouteToTask looks a tapped
        /// entry up in m_WorkOrders by ID, and SendTaskResponseToClick clears it in place after a
        /// self assignment.
        /// </summary>
        public ObservableCollection<ClickWorkOrder> WorkOrders
        {
            get { return m_WorkOrders; }
            set
            {
                if (m_WorkOrders != value)
                {
                    m_WorkOrders = value;
                    OnPropertyChanged("WorkOrders");
                }
            }
        }

        /// <summary>
        /// Written only through AdjustNumberOfRowsInToolPanel, together with BottomRowHeight, so
        /// the two rows always swap between Auto and Star as a pair.
        /// </summary>
        public GridLength TopRowHeight
        {
            get { return m_TopRowHeight; }
            set
            {
                // GridLength is compared by unit and value, so setting an equal value raises no
                // change notification.
                if (m_TopRowHeight.GridUnitType != value.GridUnitType || m_TopRowHeight.Value != value.Value)
                {
                    m_TopRowHeight = value;
                    OnPropertyChanged("TopRowHeight");
                }
            }
        }

        /// <summary>
        /// Uses the same unit and value comparison as TopRowHeight, so repeating the current layout
        /// raises no notification.
        /// </summary>
        public GridLength BottomRowHeight
        {
            get { return m_BottomRowHeight; }
            set
            {
                if (m_BottomRowHeight.GridUnitType != value.GridUnitType || m_BottomRowHeight.Value != value.Value)
                {
                    m_BottomRowHeight = value;
                    OnPropertyChanged("BottomRowHeight");
                }
            }
        }

        /// <summary>
        /// This has no backing field, so code that changes the tool raises
        /// OnPropertyChanged("IsAssetListVisible") itself. It is false for RouteToTask,
        /// ShowTaskInfo, SelfAssignTask and AssignWorkOrder.
        /// </summary>
        public bool IsAssetListVisible
        {
            get
            {
                return m_ActiveTool == ActiveTool.None 
                    || m_ActiveTool == ActiveTool.HighlightAssets 
                    || m_ActiveTool == ActiveTool.SetAssetStatus 
                    || m_ActiveTool == ActiveTool.AddAsset 
                    || m_ActiveTool == ActiveTool.InitiateTaskByAsset 
                    ||  m_ActiveTool == ActiveTool.InitiateTaskByCoordinate
                    || m_ActiveTool == ActiveTool.ReturnFormData;
            }
        }

        /// <summary>
        /// The field starts as true. Setting the value to false leaves the row sizes alone, so the
        /// layout follows whichever of IsHighlightAssets, IsAddAsset or IsSelfAssignTasks was last
        /// set to true.
        /// </summary>
        public bool IsHighlightAssets
        {
            get { return m_IsHighlightAssets; }
            set
            {
                if (m_IsHighlightAssets != value)
                {
                    m_IsHighlightAssets = value;
                    if (value)
                    {
                        // Turning on highlight mode gives the bottom row the star size, and add
                        // asset and self assign give it to the top row.
                        AdjustNumberOfRowsInToolPanel(false);
                    }
                    OnPropertyChanged("IsHighlightAssets");
                }
            }
        }

        /// <summary>
        /// True gives the top row all spare space and collapses the bottom row to Auto with a zero
        /// value; false makes the top row fit its content and gives the bottom row the rest.
        /// </summary>
        private void AdjustNumberOfRowsInToolPanel(bool isOneRow)
        {
            if (isOneRow)
            {
                TopRowHeight = new GridLength(1, GridUnitType.Star);
                BottomRowHeight = new GridLength(0, GridUnitType.Auto);
            }
            else
            {
                TopRowHeight = new GridLength(1, GridUnitType.Auto);
                BottomRowHeight = new GridLength(1, GridUnitType.Star);
            }
        }

        public bool IsSelectedWorkOrdersCheckBoxVisible
        {
            // This is true when SelectWorkOrder has found at least one work order at the last tap.
            get { return m_SelectedWorkOrders.Count() > 0; }
        }

        /// <summary>
        /// Set to true by SelectAsset before features are selected, and to false by
        /// HighlightAssets.
        /// </summary>
        public bool IsInitiateTaskByAssetCheckBoxVisible
        {
            get { return m_IsInitiateTaskByAssetCheckBoxVisible; }
            set
            {
                if (value != m_IsInitiateTaskByAssetCheckBoxVisible)
                {
                    m_IsInitiateTaskByAssetCheckBoxVisible = value;
                    OnPropertyChanged("IsInitiateTaskByAssetCheckBoxVisible");
                }
            }
        }

        /// <summary>
        /// Set to true only in the finally block of PerformAssetSelection; each tool command and
        /// BackToHighlightedAssets set it to false.
        /// </summary>
        public bool IsSelectedAssetsButtonVisible
        {
            get { return m_IsSelectedAssetsButtonVisible; }
            set
            {
                if (m_IsSelectedAssetsButtonVisible != value)
                {
                    m_IsSelectedAssetsButtonVisible = value;
                    OnPropertyChanged("IsSelectedAssetsButtonVisible");
                }
            }
        }

        /// <summary>
        /// Setting this to true gives the top row the star size through
        /// AdjustNumberOfRowsInToolPanel(true).
        /// </summary>
        public bool IsAddAsset
        {
            get { return m_IsAddAsset; }
            set
            {
                if (m_IsAddAsset != value)
                {
                    m_IsAddAsset = value;
                    if (value)
                    {
                        AdjustNumberOfRowsInToolPanel(true);
                    }
                    OnPropertyChanged("IsAddAsset");
                }
            }
        }

        /// <summary>
        /// RouteToTask, ShowTaskInfo and SetupWorkOrdersOnMap also set this to true, so the task
        /// tools share the one-row layout with AddAsset.
        /// </summary>
        public bool IsSelfAssignTasks
        {
            get { return m_IsSelfAssignTasks; }
            set
            {
                if (m_IsSelfAssignTasks != value)
                {
                    m_IsSelfAssignTasks = value;
                    if (value)
                    {
                        AdjustNumberOfRowsInToolPanel(true);
                    }
                    OnPropertyChanged("IsSelfAssignTasks");
                }
            }
        }

        /// <summary>
        /// This value is copied into the attributes of every highlight graphic built in
        /// ProcessSearchResultsAsync and into the response built by
        /// SaveAssetsWithStatusBackToClick.
        /// </summary>
        public string CallID
        {
            get { return m_CallID; }
            set
            {
                if (m_CallID != value)
                {
                    m_CallID = value;
                    OnPropertyChanged("CallID");
                }
            }
        }

        /// <summary>
        /// Travels with CallID into the highlight graphics and the visited status response.
        /// </summary>
        public string Number
        {
            get { return m_Number; }
            set
            {
                if (m_Number != value)
                {
                    m_Number = value;
                    OnPropertyChanged("Number");
                }
            }
        }

        /// <summary>
        /// Replaced wholesale by most tools but cleared and filled in place by the selection
        /// methods. Because the setter compares references, assigning m_HighlightedAssets when
        /// AssetList already is that instance raises no notification.
        /// </summary>
        public ObservableCollection<Asset> AssetList
        {
            get { return _assetList; }
            set
            {
                if (_assetList != value)
                {
                    _assetList = value;
                    OnPropertyChanged("AssetList");
                }
            }
        }
        /// <summary>
        /// Its Value is read when the selected assets are saved with a status. It is reset to the
        /// first configured status on each rectangle selection.
        /// </summary>
        public VisitedStatus SelectedVisitedStatus
        {
            get { return m_SelectedVisitedStatus; }
            set
            {
                if (m_SelectedVisitedStatus != value)
                {
                    m_SelectedVisitedStatus = value;
                    OnPropertyChanged("SelectedVisitedStatus");
                }
            }
        }

        /// <summary>
        /// A read-only view of _activeTool; writes go through SetActiveTool or
        /// EFEventManager_evMapToolChanged.
        /// </summary>
        private ActiveTool m_ActiveTool
        {
            get { return _activeTool; }
        }

        #endregion Properties

        #region Command Properties

        public RelayCommand AddAssetCommand { get; private set; }
        /// <summary>
        /// The parameter must be a boxed long work order ID, because AssignShowOrRouteToTask casts
        /// it directly.
        /// </summary>
        public RelayCommand AssignTaskCommand { get; set; }
        public RelayCommand AssignWorkOrderCommand { get; private set; }
        public RelayCommand BackCommand { get; private set; }
        /// <summary>
        /// The parameter must be the Guid in an Asset's InternalIdentifier; CheckBoxChecked casts
        /// it and shows an error for anything else.
        /// </summary>
        public RelayCommand CheckBoxCheckedCommand { get; private set; }
        public RelayCommand ClearHighlightedAssetsCommand { get; private set; }
        public RelayCommand CreateTaskByAssetCommand { get; private set; }
        public RelayCommand CreateTaskByCoordCommand { get; private set; }
        /// <summary>
        /// The parameter is an Asset or a ClickWorkOrder, depending on the active tool.
        /// </summary>
        public RelayCommand ItemTappedCommand { get; private set; }
        public RelayCommand LaunchClickCommand { get; private set; }
        public RelayCommand MapScreenShotCommand { get; private set; }
        public RelayCommand RouteToTaskCommand { get; private set; }
        public RelayCommand SaveCommand { get; private set; }
        public RelayCommand SetAssetStatusCommand { get; private set; }
        public RelayCommand ShowTaskInfoCommand { get; set; }
        public RelayCommand ReturnFormDataCommand { get; set; }
        #endregion Command Properties

        #region Methods

        /// <summary>
        /// Five commands start disabled and are enabled elsewhere: AssignWorkOrder by
        /// SetupWorkOrdersOnMap, ClearHighlightedAssets and SetAssetStatus by HighlightAssets,
        /// MapScreenShot by SetActiveTool or AttachToObject, and ReturnFormData by
        /// PassFormDataFromClick.
        /// </summary>
        private void WireCommands()
        {
            AddAssetCommand = new RelayCommand(AddAsset) { IsEnabled = true };
            AssignTaskCommand = new RelayCommand(AssignShowOrRouteToTask) { IsEnabled = true };
            AssignWorkOrderCommand = new RelayCommand(AssignWorkOrder) { IsEnabled = false };
            BackCommand = new RelayCommand(BackToHighlightedAssets) { IsEnabled = true };
            CheckBoxCheckedCommand = new RelayCommand(CheckBoxChecked) { IsEnabled = true };
            ClearHighlightedAssetsCommand = new RelayCommand(ClearHighlightedAssets) { IsEnabled = false };
            CreateTaskByAssetCommand = new RelayCommand(CreateTaskByAsset) { IsEnabled = true };
            CreateTaskByCoordCommand = new RelayCommand(CreateTaskByCoord) { IsEnabled = true };
            ItemTappedCommand = new RelayCommand(ItemTapped) { IsEnabled = true };
            LaunchClickCommand = new RelayCommand(LaunchClick) { IsEnabled = true };
            MapScreenShotCommand = new RelayCommand(TakeMapScreenShot) { IsEnabled = false };
            RouteToTaskCommand = new RelayCommand(RouteToTask) { IsEnabled = true };
            SaveCommand = new RelayCommand(Save) { IsEnabled = true };
            SetAssetStatusCommand = new RelayCommand(SetAssetStatus) { IsEnabled = false };
            ShowTaskInfoCommand = new RelayCommand(ShowTaskInfo) { IsEnabled = true };
            ReturnFormDataCommand = new RelayCommand(ReturnFormData) { IsEnabled = false };
        }

        #region Methods - Private

        private void SetActiveTool(ActiveTool activeTool)
        {
            // Flash graphics are kept only when switching to InitiateTaskByAsset. Every other tool
            // change clears them.
            SetActiveTool(activeTool, activeTool != ActiveTool.InitiateTaskByAsset);
        }

        /// <summary>
        /// Every switch also cancels any running sketch and updates the tool label, so a rectangle
        /// the user was drawing for the old tool never completes.
        /// </summary>
        private void SetActiveTool(ActiveTool activeTool, bool isClearFlashGraphics)
        {
            if (isClearFlashGraphics) { EFUtils.ClearFlashGraphics(); }
            
            // m_PreviousActiveTool is set on every switch, so it always holds the last tool
            // chosen. It is used to restore the tool after EFEventManager_evMapToolChanged has
            // reset _activeTool to None.
            m_PreviousActiveTool = activeTool;
            _activeTool = activeTool;
            SetActiveToolText(activeTool);
            CancelActiveSketch();
            // The screenshot button is enabled when the AddAttachment URL has exactly one
            // placeholder, or when an attach-to object is waiting. A multi-placeholder URL needs
            // ClickObjectForAttachToObject, because LaunchClickWithAddAttachment reads its fields.
            MapScreenShotCommand.IsEnabled = CountVariablesInClickFormatString(EFUtils.GetClickUrl(AddAttachmentAction)) == 1 || ClickObjectForAttachToObject != null;
        }

        /// <summary>
        /// AssetList is replaced before m_HighlightedAssets is cleared, so the list binding gets a
        /// fresh empty collection and a notification even when both names refer to the same
        /// instance. Nothing happens if the user answers no.
        /// </summary>
        private async void ClearHighlightedAssets(object obj)
        {
            if (!await EFMessenger.yesNoMsg("You have chosen to clear your highlighted assets from the map" +
                                            Environment.NewLine + Environment.NewLine + "Continue?",
                "Clear Highlighted Assets"))
            { return; }

            AssetList = new ObservableCollection<Asset>();
            m_HighlightedAssets.Clear();
            _graphicsOverlay.Graphics.Clear();
            ClearHighlightedAssetsCommand.IsEnabled = false;
            SetAssetStatusCommand.IsEnabled = false;
        }

        /// <summary>
        /// After the switch, map taps go to SelectWorkOrder, and a chosen work order is handed to
        /// the routing prompt instead of being sent to the external app. WorkOrders is replaced so
        /// no earlier hits stay listed.
        /// </summary>
        private void RouteToTask(object obj)
        {
            SetActiveTool(ActiveTool.RouteToTask);
            IsAddAsset = false;
            IsHighlightAssets = false;
            IsSelectedAssetsButtonVisible = false;
            IsSelfAssignTasks = true;
            WorkOrders = new ObservableCollection<ClickWorkOrder>();
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.RouteToTask);
        }

        /// <summary>
        /// Works like RouteToTask, but a chosen task is sent through the JumpToTask action by
        /// SendTaskResponseToClick.
        /// </summary>
        private void ShowTaskInfo(object obj)
        {
            SetActiveTool(ActiveTool.ShowTaskInfo);
            IsAddAsset = false;
            IsHighlightAssets = false;
            IsSelectedAssetsButtonVisible = false;
            IsSelfAssignTasks = true;
            WorkOrders = new ObservableCollection<ClickWorkOrder>(); //Clear previously selected
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.ShowTaskInfo);
        }

        /// <summary>
        /// Reached from AssignTaskCommand and from SelectWorkOrder when one task is hit. The ID is
        /// matched against m_WorkOrders, which SelectWorkOrder may have pointed at its own hit
        /// list.
        /// </summary>
        private async void AssignShowOrRouteToTask(object obj)
        {
            var workOrderId = (long)obj;
            var selectedWorkOrder = m_WorkOrders.Where(x => x.ID == workOrderId).FirstOrDefault();

            // A map tool from outside this view model resets the tool to None, so the last chosen
            // tool is restored before dispatching. Any tool not listed in the switch throws.
            if (m_ActiveTool == ActiveTool.None)
            {
                SetActiveTool(m_PreviousActiveTool);
            }

            switch (m_ActiveTool)
            {
                case ActiveTool.RouteToTask:
                    // Routing sends nothing to the external app; it only hands CallID, Number and
                    // the geometry to RouteToTaskUsingNavigationSoftware.
                    RouteToTaskUsingNavigationSoftware(selectedWorkOrder.CallID, selectedWorkOrder.Number, selectedWorkOrder.Geometry);
                    break;

                case ActiveTool.AssignWorkOrder:
                case ActiveTool.ShowTaskInfo:
                    // This returns false only when the user declines self assign. The overlay is
                    // cleared only after an AssignWorkOrder assignment goes through.
                    if (await SendTaskResponseToClick(selectedWorkOrder.CallID, selectedWorkOrder.Number)) //Will be false if user decides not to self assign the task)
                    {
                        if (m_ActiveTool == ActiveTool.AssignWorkOrder) { _graphicsOverlay.Graphics.Clear(); }
                    }
                    break;

                default:
                    throw new NotImplementedException($"AssignShowOrRouteToTask method called from a tool [{m_ActiveTool}] that doesnt have an implentation");
            }
        }

        /// <summary>
        /// Stores the form request and its layers before starting the tool, so the first tap
        /// already has both. The command is enabled here and disabled again once one response has
        /// been sent.
        /// </summary>
        public void PassFormDataFromClick(ClickFormInfoForRetrieveFormValue clickFormInfo, List<FeatureLayer> featLyrList)
        {
            m_ClickFormData = clickFormInfo;
            m_ReturnFormDataFeatLyrList = featLyrList;
            ReturnFormDataCommand.IsEnabled = true;
            ReturnFormData(null);
        }

        /// <summary>
        /// The tool is switched without announcing a map tool, so EFEventManager_evMapToolChanged
        /// does not run for it here. The visibility notification is raised by hand because
        /// IsAssetListVisible is computed.
        /// </summary>
        private void ReturnFormData(object obj)
        {
            SubscribeToMapViewTappedEvent(true);
            SetActiveTool(ActiveTool.ReturnFormData);
            OnPropertyChanged("IsAssetListVisible");
        }

        /// <summary>
        /// Builds one ReturnFormDataResponse for the asset and opens the ReturnFormData URL. The
        /// serialized XML is passed as the data itself instead of being formatted into cu.Data, as
        /// the other actions do.
        /// </summary>
        private void RetrieveAssetDataAndSendToClick(Asset asset)
        {
            try
            {
                // Keys are configured field names. A field name listed twice in configuration
                // makes Add throw, which ends in the catch below with nothing sent.
                Dictionary<string, object> assetAtts = new Dictionary<string, object>();

                //Only the attributes named in the config settings are returned
                foreach (string configField in ConfigManager.ClickIntegrationToolSettings.ReturnFormDataFields)
                {
                    if (asset.AssetAttributes.ContainsKey(configField))
                    {
                        assetAtts.Add(configField, asset.AssetAttributes[configField]);
                    }
                }

                // The centre is projected to WGS84 (4326), so Y is the latitude in degrees and X
                // the longitude.
                MapPoint geomCenter = EFUtils.GetGeomCenter(asset.AssetGeometry);
                SpatialReference espg4326 = new SpatialReference(4326);
                MapPoint pointInLatLnt = GeometryEngine.Project(geomCenter, espg4326) as MapPoint;

                // LATITUDE and LONGITUDE are filled in from the projected centre of the geometry
                // when they are missing, null or empty. A configured value that is not empty is
                // left as it is.
                if (!assetAtts.ContainsKey("LATITUDE")) { assetAtts.Add("LATITUDE", pointInLatLnt.Y); }
                else { if (assetAtts["LATITUDE"] == null || string.IsNullOrEmpty(assetAtts["LATITUDE"].ToString())) { assetAtts["LATITUDE"] = pointInLatLnt.Y; } }
                if (!assetAtts.ContainsKey("LONGITUDE")) { assetAtts.Add("LONGITUDE", pointInLatLnt.X); }
                else { if (assetAtts["LONGITUDE"] == null || string.IsNullOrEmpty(assetAtts["LONGITUDE"].ToString())) { assetAtts["LONGITUDE"] = pointInLatLnt.X; }}

                string assetCatParam = string.Empty;

                // A category sent with the form takes precedence. Otherwise one is looked up by
                // table name plus form type, matched without regard to case, and the configured
                // fallback text is used when no translation matches.
                if (string.IsNullOrEmpty(m_ClickFormData.AssetCategory))
                {
                    var translation = ConfigManager.ClickIntegrationToolSettings.LayerTranslations.FirstOrDefault(l => l.FeatureClassName.ToUpper() == asset.FeatureLayer.FeatureTable.TableName.ToUpper() && l.FormType.ToUpper() == m_ClickFormData.FormType.ToUpper());
                    if (translation != null)
                    {
                        assetCatParam = translation.AssetCategory;
                    }
                    else
                    {
                        assetCatParam = ConfigManager.ClickIntegrationToolSettings.NoLayerTranslationText;
                    }
                }
                else
                {
                    assetCatParam = m_ClickFormData.AssetCategory;
                }

                // The category, reference id, status and form type come from the stored request,
                // and every attribute value becomes a string, with null sent as an empty string.
                ReturnFormDataResponse respObj = new ReturnFormDataResponse()
                {
                    AssetCategory = assetCatParam,
                    FormExternalRefId = m_ClickFormData.FormExternalRefId,
                    Status = m_ClickFormData.Status,
                    FormType = m_ClickFormData.FormType,
                    AssetData = assetAtts.Select(kv => new ReturnFormDataResponse.AssetAttribute(kv.Key, kv.Value == null ? string.Empty : kv.Value.ToString())).ToList()
                };

                // Without a configured URL, only a warning is shown, but the tool is still turned
                // off below.
                var cu = EFUtils.GetClickUrl(ReturnFormDataAction);
                if (cu != null)
                {
                    string ser = SerializeClickMobileResponse(respObj);
                    EFUtils.LaunchUrlScheme(cu.ActionUrl, ser);
                }
                else
                {
                    EFMessenger.warningMsg("BrameNex is not configured to perform the Survey action ...");
                }

                // After data is returned once, the tool is turned off and the map goes back to
                // pan, so another tap cannot send a second response.
                if (m_ActiveTool == ActiveTool.ReturnFormData)
                {
                    ReturnFormDataCommand.IsEnabled = false; // fake a button push - so cant push again, until tool is selected again
                    AssetList.Clear();
                    SubscribeToMapViewTappedEvent(false);
                    EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan);//will set back to defult state pan
                }

            }
            catch (Exception ex)
            {
                // An error before the block that turns the tool off leaves ReturnFormData active,
                // so the next tap can try again.
                EFMessenger.ShowAndLogExceptions(ex, "Error sending asset data back to Click Mobile ...");
            }

        }

        /// <summary>
        /// Returns from the selected-assets view to the full highlighted list and clears the
        /// overlay selection. If the announced MapToolType.None reaches
        /// EFEventManager_evMapToolChanged, _activeTool becomes None, because None is not one of
        /// this view model's map tools, while m_PreviousActiveTool still holds HighlightAssets.
        /// </summary>
        private void BackToHighlightedAssets(object obj)
        {
            _graphicsOverlay.ClearSelection();
            AssetList = m_HighlightedAssets;
            IsSelectedAssetsButtonVisible = false;
            IsHighlightAssets = true;
            IsAddAsset = false;
            m_SelectedAssets.Clear();
            SetActiveTool(ActiveTool.HighlightAssets);
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.None);
        }

        /// <summary>
        /// Unlike ItemTapped and CheckBoxChecked, this does not restore a tool of None, so nothing
        /// is sent while the tool is None. Both save methods are async void, so this finally runs
        /// once they reach their first await, and they set and clear the busy state themselves.
        /// </summary>
        private void Save(object obj)
        {
            try
            {
                IsBusy = true;
                BusyContent = string.Empty;
                switch (m_ActiveTool)
                {
                    case ActiveTool.AddAsset:
                        SaveAssetsBackToClick(obj);
                        break;

                    case ActiveTool.SetAssetStatus:
                        SaveAssetsWithStatusBackToClick(obj);
                        break;
                }
                SaveCommand.IsEnabled = false;

            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Sends the checked assets through the AddAsset action. Each asset carries its
        /// ClickIDField value as AssetID, its layer name, a WGS84 location from
        /// GetLatLngMapPointForFeature and all of its attributes as strings.
        /// </summary>
        private async void SaveAssetsBackToClick(object obj)
        {
            try
            {
                // This query is deferred, so Count, Select and the serialization each enumerate
                // AssetList again.
                var selectedAssets = AssetList.Where(x => x.IsChecked);

                // With nothing checked, only a toast is shown, and the busy indicator never
                // appears.
                if (selectedAssets.Count() == 0)
                {
                    EFMessenger.toastMsg("No assets selected to send to Click");
                    return;
                }

                await ShowBusyIndicator("Sending assets to Click ...");

                AddAssetsResponse assetsToSave = new AddAssetsResponse()
                {
                    Assets = selectedAssets.Select(x =>
                    {
                        // The point comes back in WGS84, so Y fills Latitude and X fills
                        // Longitude.
                        var assetCenter = GetLatLngMapPointForFeature(x.AssetGeometry);

                        return new AddAssetsResponse.Asset()
                        {
                            AssetID = x.AssetAttributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString(),
                            Latitude = assetCenter.Y,
                            Longitude = assetCenter.X,
                            Feature = x.LayerName,
                            Attributes = x.AssetAttributes.Select(kv => new AddAssetsResponse.Attribute(kv.Key, kv.Value == null ? string.Empty : kv.Value.ToString())).ToList()
                        };
                    }).ToList()
                };

                var cu = EFUtils.GetClickUrl(AddAssetsAction);
                if (cu != null)
                {
                    string assetsToSaveSerialized = SerializeClickMobileResponse(assetsToSave);
                    // cu.Data is a format string, and the serialized XML fills its {0} placeholder
                    // before the result is passed as the data to the action URL.
                    EFUtils.LaunchUrlScheme(cu.ActionUrl, string.Format(cu.Data, assetsToSaveSerialized));
                    return;
                }
                await EFMessenger.warningMsg("BrameNex is not configured to perform the Survey action ...");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Reduces a geometry to one point and projects it to WGS84. For example, a polygon whose
        /// extent runs from 0 to 10 in X and 0 to 4 in Y is sent as the projection of (5, 2).
        /// </summary>
        private MapPoint GetLatLngMapPointForFeature(Geometry assetGeometry)
        {
            MapPoint mapPoint = null;
            switch (assetGeometry.GeometryType)
            {
                case GeometryType.Point:
                    mapPoint = assetGeometry as MapPoint;
                    break;

                case GeometryType.Polyline:
                    // A polyline is sent as the start point of its first part, a polygon as the
                    // centre of its extent, and a point as itself. Any other geometry type leaves
                    // mapPoint null.
                    mapPoint = (assetGeometry as Polyline).Parts[0].StartPoint;
                    break;

                case GeometryType.Polygon:
                    mapPoint = (assetGeometry as Polygon).Extent.GetCenter();
                    break;
            }
            SpatialReference dataSr = new SpatialReference(4326);

            return GeometryEngine.Project(mapPoint, dataSr) as MapPoint;
        }

        /// <summary>
        /// Sends CallID, Number and one entry per checked asset with the chosen status through the
        /// Survey action. The status is read from SelectedVisitedStatus before the empty check, so
        /// a null selection fails before anything is sent.
        /// </summary>
        private async void SaveAssetsWithStatusBackToClick(object obj)
        {
            try
            {
                var visitedStatus = SelectedVisitedStatus.Value;
                var selectedAssets = AssetList.Where(x => x.IsChecked);

                if (selectedAssets.Count() == 0)
                {
                    EFMessenger.toastMsg("No assets selected to send to Click");
                    return;
                }

                await ShowBusyIndicator("Sending changed assets to Click ...");

                // The map symbol is updated before sending, so the highlight changes even when the
                // action URL is not configured.
                selectedAssets.ToList().ForEach(x => { UpdateHighlightedStatusOnMap(x, visitedStatus); });

                MarkAssetsVisitedResponse assetsToSave = new MarkAssetsVisitedResponse()
                {
                    CallID = CallID,
                    Number = Number,
                    Assets = selectedAssets.Select(x =>
                    {
                        return new MarkAssetsVisitedResponse.Asset()
                        {
                            AssetID = x.Feature.Attributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString(),
                            Status = SelectedVisitedStatus.Value
                        };
                    }).ToList()
                };

                var cu = EFUtils.GetClickUrl(VisitedAssetsAction);
                if (cu != null)
                {
                    string assetsToSaveSerialized = SerializeClickMobileResponse(assetsToSave);
                    EFUtils.LaunchUrlScheme(cu.ActionUrl, string.Format(cu.Data, assetsToSaveSerialized));
                    return;
                }
                await EFMessenger.warningMsg("BrameNex is not configured to perform the Survey action ...");
            }
            finally
            {
                IsBusy = false;
                SaveCommand.IsEnabled = false;
            }
        }

        private void UpdateHighlightedStatusOnMap(Asset ass, string visitedStatus)
        {
            // The value is expected in the form "geometrytype:status". Any other form is left
            // unchanged, and the value is written back in lower case to keep it matching the
            // renderer keys.
            string[] statusValue = ass.Feature.Attributes["clickstatus"].ToString().Split(':');
            if (statusValue.Length == 2)
            {
                string geomType = statusValue[0];
                // For example, "polygon:new" with the status "Done" becomes "polygon:done", which
                // CreateUniqueValueRenderer keys to the Done symbol for polygons.
                ass.Feature.Attributes["clickstatus"] = $"{geomType}:{visitedStatus}".ToLower();
            }
        }

        /// <summary>
        /// Opens the JumpToApp action URL as it is, with no data attached.
        /// </summary>
        private void LaunchClick(object parameter)
        {
            try
            {
                var cu = EFUtils.GetClickUrl(JumpToAppAction);
                if (cu != null)
                {
                    EFUtils.LaunchUrl(cu.ActionUrl);
                }
                else
                {
                    EFMessenger.warningMsg("BrameNex is not configured to perform the JumpToApp action ...");
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error launching click.");
            }
        }

        /// <summary>
        /// Exports the current map view as an encoded image, turns the bytes into base64 and hands
        /// the text to LaunchClickWithAddAttachment. Errors during the export are not caught in
        /// this method.
        /// </summary>
        private async void TakeMapScreenShot(object obj)
        {
            using (Stream sImageStream = await (await ApplicationManager.MainMapView.ExportImageAsync()).GetEncodedBufferAsync())
            using (var memoryStream = new MemoryStream())
            {
                sImageStream.CopyTo(memoryStream);
                string imgStr = Convert.ToBase64String(memoryStream.ToArray());
                LaunchClickWithAddAttachment(imgStr);
            }
        }

        /// <summary>
        /// The image always fills placeholder {0}. When the configured data has more placeholders,
        /// {1} to {3} take the attach-to object, identifier and attachment field from
        /// ClickObjectForAttachToObject.
        /// </summary>
        private void LaunchClickWithAddAttachment(string base64StringOfImageToAttach)
        {
            try
            {
                var cu = EFUtils.GetClickUrl(AddAttachmentAction);
                if (cu != null)
                {
                    string finalUrl = string.Empty;
                    // For example, data of "img={0}" counts 1 and gets only the image, while
                    // "img={0}&obj={1}&id={2}&udp={3}" counts 4 and also gets the three object
                    // fields.
                    if (CountVariablesInClickFormatString(cu) > 1) // need to parse out where attachment must go
                    {
                        // The attach-to object is used once. It is cleared after formatting, so
                        // the next screenshot needs another AttachToObject call.
                        finalUrl = String.Format(cu.Data, base64StringOfImageToAttach, this.ClickObjectForAttachToObject.clickObject, this.ClickObjectForAttachToObject.identifier , this.ClickObjectForAttachToObject.attachmentUdp);
                        ClickObjectForAttachToObject = null;
                        MapScreenShotCommand.IsEnabled = false;
                    }
                    else
                    {
                        finalUrl = String.Format(cu.Data, base64StringOfImageToAttach);
                    }
                    EFUtils.LaunchUrlScheme(cu.ActionUrl, finalUrl);
                }
                else
                {
                    EFMessenger.warningMsg("BrameNex is not configured to perform the AddAttachment action ...");
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error launching click with add attachment.");
            }
        }

        /// <summary>
        /// This counts format placeholders such as "{0}" and skips escaped "{{" pairs. For example,
        /// "a={0}&amp;b={1}" gives 2, and "{{0}}" gives 0. A count of 1 means the URL only takes
        /// the image, and more than 1 means it also takes the attach-to object fields.
        /// </summary>
        private static int CountVariablesInClickFormatString(ClickUrl cu) =>
            cu == null || cu.Data == null ? 0 : Regex.Matches(cu.Data, @"(?<!\{)(?>\{\{)*\{\d(.*?)").Count;

        /// <summary>
        /// Map taps then drop a pin and either send the point at once or look up the configured
        /// boundary layer. IsHighlightAssets is set to true so the list row gets the star size, and
        /// AssetList starts empty.
        /// </summary>
        private void CreateTaskByCoord(object parameter)
        {
            SubscribeToMapViewTappedEvent(true);
            SetActiveTool(ActiveTool.InitiateTaskByCoordinate);
            IsAddAsset = false;
            IsHighlightAssets = true;
            IsSelectedAssetsButtonVisible = false;
            IsSelfAssignTasks = false;
            AssetList = new ObservableCollection<Asset>();
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.InitiateTaskByCoordinate);
        }

        /// <summary>
        /// Flash graphics survive this switch through the SetActiveTool rule, so a flashed asset
        /// stays visible. Each tap then identifies assets on the InitTaskLayers.
        /// </summary>
        private void CreateTaskByAsset(object parameter)
        {
            SubscribeToMapViewTappedEvent(true);
            SetActiveTool(ActiveTool.InitiateTaskByAsset);
            IsAddAsset = false;
            IsHighlightAssets = true;
            IsSelectedAssetsButtonVisible = false;
            IsSelfAssignTasks = false;
            AssetList = new ObservableCollection<Asset>();
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.InitiateTaskByAsset);
        }

        /// <summary>
        /// Runs one rectangle selection after another while the tool stays SetAssetStatus. Errors
        /// other than cancellation are shown and the loop waits for the next rectangle, and a tool
        /// change from elsewhere ends the loop after the current pass.
        /// </summary>
        private async void SetAssetStatus(object parameter)
        {
            SetActiveTool(ActiveTool.SetAssetStatus);
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.SetAssetStatus);
            do
            {
                try
                {
                    await PerformAssetSelection();
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    EFMessenger.ShowAndLogExceptions(ex, "Error setting asset status.");
                }
            } while (m_ActiveTool == ActiveTool.SetAssetStatus);
        }

        /// <summary>
        /// Announcing the map tool first clears the AddAsset overlay through
        /// EFEventManager_evMapToolChanged, and SelectFeaturesForAddAsset then starts the rectangle
        /// sketch. Each command press runs one selection.
        /// </summary>
        private void AddAsset(object parameter)
        {
            SetActiveTool(ActiveTool.AddAsset);
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.AddAsset);
            IsAddAsset = true;
            IsHighlightAssets = false;
            IsSelectedAssetsButtonVisible = false;
            IsSelfAssignTasks = false;
            SaveCommand.IsEnabled = false;
            SelectFeaturesForAddAsset();
        }

        /// <summary>
        /// Public entry point that replaces any earlier highlight. It resets the overlay and lists,
        /// installs the status renderer before any graphic is added, queries the id groups, and
        /// then draws and zooms to whatever came back.
        /// </summary>
        public async Task HighlightAssets(IEnumerable<ClickFeature> assetsToHighlight)
        {
            List<EFHierarchicalResultItem> searchResultItems = new List<EFHierarchicalResultItem>();
            try
            {
                SubscribeToMapViewTappedEvent(true);
                EFUtils.ClearFlashGraphics();
                _graphicsOverlay.Graphics.Clear();
                _graphicsOverlay.Renderer = CreateUniqueValueRenderer();
                SetActiveTool(ActiveTool.HighlightAssets);
                OnPropertyChanged("IsAssetListVisible");

                // New instances are created instead of clearing in place, so a list kept by
                // BackToHighlightedAssets or the view is not emptied under it.
                m_HighlightedAssets = new ObservableCollection<Asset>();
                AssetList = new ObservableCollection<Asset>();
                IsHighlightAssets = true;
                IsAddAsset = false;
                IsSelfAssignTasks = false;
                IsSelectedAssetsButtonVisible = false;
                IsInitiateTaskByAssetCheckBoxVisible = false;
                SearchResultItems.Clear();
                ClearHighlightedAssetsCommand.IsEnabled = true;
                BackCommand.IsEnabled = false;

                await ShowBusyIndicator("Highlighting Assets ...");

                await GetHighlightData(assetsToHighlight, searchResultItems);
            }
            catch (TaskCanceledException tcEx)
            {
                Console.WriteLine(tcEx);
                IsBusy = false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error highlighting assets.");
            }
            finally
            {
                // This block also runs after a cancellation or an error, so whatever results
                // arrived before that are still drawn and zoomed to.
                if (searchResultItems.Count > 0)
                {
                    SetAssetStatusCommand.IsEnabled = searchResultItems.Count > 0;
                    foreach (var highAsset in AssetList)
                    {
                        // Each Feature is the graphic built in ProcessSearchResultsAsync, whose
                        // "clickstatus" attribute picks its symbol from the renderer.
                        _graphicsOverlay.Graphics.Add(highAsset.Feature);
                    }

                    if (searchResultItems.Count == 1)
                    {
                        // A single result zooms to the lower-left corner of its extent at the
                        // configured scale. Several results zoom to the overlay extent enlarged by
                        // a factor of 1.5.
                        await EFUtils.SetMapViewpoint(new MapPoint(AssetList[0].Feature.Geometry.Extent.XMin, AssetList[0].Feature.Geometry.Extent.YMin, ApplicationManager.MainMapView.SpatialReference), 
                            ConfigManager.ClickIntegrationToolSettings.ZoomScale, 0.5);
                    }
                    else
                    {
                        // The enlarged extent keeps the outermost graphics away from the screen
                        // edges, and an empty extent skips the zoom.
                        var result = EFUtils.ExpandEnvelope(_graphicsOverlay.Extent, 1.5);
                        if (!result.IsEmpty) { await EFUtils.SetMapViewpoint(result, 0.5); };
                    }
                }
                else
                {
                    EFMessenger.toastMsg("No features returned from highlight assets ...");
                }

                IsBusy = false;
            }
        }

        /// <summary>
        /// Merges the results of every id group into searchResultItems, which HighlightAssets reads
        /// in its finally block even when this method throws.
        /// </summary>
        private async Task GetHighlightData(IEnumerable<ClickFeature> assetsToHighlight, List<EFHierarchicalResultItem> searchResultItems)
        {
            List<Task<List<EFHierarchicalResultItem>>> listOfAsyncTasks = new List<Task<List<EFHierarchicalResultItem>>>();
            // The wait loop sits inside this loop, so the groups of one ClickFeature run together,
            // but the next feature's queries start only after all of them finish.
            foreach (var feature in assetsToHighlight)
            {
                int i = 0;
                // Asset ids are split into groups of at most 999, matching the MaxFeatures of 999
                // set on each query in SplitHighlightedAssets. For example, 2,500 ids give groups
                // of 999, 999 and 502, and each group becomes its own where clause and query task.
                var splitListOfAssets = feature.Assets.Select(asset => new { asset, num = i++ }).GroupBy(a => a.num / 999, a => a.asset).Select(g => g).ToArray();

                foreach (var splitAssets in splitListOfAssets)
                {
                    listOfAsyncTasks.Add(SplitHighlightedAssets(feature, splitAssets));
                }

                // Finished tasks are handled in completion order, not submission order. Each
                // result rebuilds m_HighlightedAssets from every item gathered so far and
                // reassigns AssetList, so the list grows as tasks finish, and all highlighted
                // assets start out checked.
                while (listOfAsyncTasks.Any())
                {
                    var finished = await Task.WhenAny(listOfAsyncTasks);
                    listOfAsyncTasks.Remove(finished);
                    var result = await finished;
                    // A null result means the group had no usable where clause or no matching
                    // layer, and nothing is added for it.
                    if (result != null)
                    {
                        searchResultItems.AddRange(result);
                        // Asset objects are rebuilt for every gathered item on each pass, so
                        // earlier Asset instances and their checked state are replaced.
                        m_HighlightedAssets = new ObservableCollection<Asset>(searchResultItems.Select(x => new Asset()
                        {
                            AssetGeometry = x.Feature.Geometry,
                            Feature = x.Feature,
                            IsChecked = true,
                            LayerName = x.LayerName
                        }).ToList());
                        AssetList = m_HighlightedAssets;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a renderer keyed on the "clickstatus" attribute with one entry per configured
        /// status and geometry type. For example, status "Visited" with type "Point" gives the
        /// value "point:visited". Types with no configured colour get no entry.
        /// </summary>
        private Renderer CreateUniqueValueRenderer()
        {
            var symbol = new Esri.ArcGISRuntime.Symbology.UniqueValueRenderer();
            symbol.FieldNames.Add("clickstatus");

            foreach (VisitedStatus vs in ConfigManager.ClickIntegrationToolSettings.ClickVisitedStatuses)
            {
                foreach (VisitedStatus.ConfigGeometryType gt in vs.GeometryTypes)
                {
                    Esri.ArcGISRuntime.Symbology.SimpleMarkerSymbolStyle simpleSymbolStyle = SimpleMarkerSymbolStyle.Circle;

                    // An empty style keeps Circle, because TryParse is not reached; a style name
                    // that does not parse skips the whole entry.
                    if (string.IsNullOrEmpty(gt.HighlightedSymbolStyle) || Enum.TryParse(gt.HighlightedSymbolStyle, true, out simpleSymbolStyle))
                    {
                        if (!string.IsNullOrEmpty(gt.HighlightedColor))
                        {
                            Symbol highlightSymbol;
                            SysDrawing.Color highlightColor = EFUtils.GetColorFromHex(gt.HighlightedColor);

                            int symbolSize = 0;
                            if (!int.TryParse(gt.HighlightedSymbolSize, out symbolSize)) 
                            { 
                                // A size of zero is passed when the configured text is not a
                                // number, for example "large".
                                symbolSize = 0; // use default if not found from parsing/converting symbol size
                            }

                            switch (gt.Type.ToLower())
                            {
                                case "point":
                                    highlightSymbol = EFUtils.GetPointHighlightSymbol(simpleSymbolStyle, highlightColor, symbolSize);
                                    break;

                                case "polyline":
                                    highlightSymbol = EFUtils.GetLineHighlightSymbol(highlightColor, symbolSize);
                                    break;

                                case "polygon":
                                    highlightSymbol = EFUtils.GetPolygonHighlightSymbol(highlightColor, highlightColor, symbolSize);
                                    break;

                                // An unknown geometry type still gets a renderer entry, but with a
                                // null symbol.
                                default:
                                    highlightSymbol = null;
                                    break;
                            }

                            var geomStatusValue = $"{gt.Type.ToLower()}:{vs.Value.ToLower()}";
                            symbol.UniqueValues.Add(new UniqueValue($"Description[{geomStatusValue}]", $"Label[{geomStatusValue}]", highlightSymbol, geomStatusValue));
                        }
                    }
                }
            }

            return symbol;
        }

        /// <summary>
        /// Queries one group of at most 999 ids on every feature layer mapped to the feature's name
        /// and returns the matched items. Duplicate labels from later layers are dropped.
        /// </summary>
        private async Task<List<EFHierarchicalResultItem>> SplitHighlightedAssets(ClickFeature feature, IEnumerable<ClickFeature.ClickAsset> splitListOfAssets)
        {
            // The group is materialized once, because it is enumerated again for the where clause
            // and for each layer.
            IList<ClickFeature.ClickAsset> listOfAssets = splitListOfAssets as IList<ClickFeature.ClickAsset> ?? splitListOfAssets.ToList();
            var query = GenerateQueryString(listOfAssets.Select(y => y.id).ToList(), true);
            // An empty where clause means no id produced a usable clause. Returning null here
            // makes GetHighlightData skip this group instead of running a query with no filter.
            if (query == string.Empty) return null;

            var featureLayerName = EFUtils.MapLayerNameToFeatureClassNames(feature.Name);
            var featLyrList = EFUtils.GetMapLayersByNames(featureLayerName);
            // Only feature layers are kept, and each is queried through its
            // GeodatabaseFeatureTable.
            List<FeatureLayer> resultLayers = featLyrList.OfType<FeatureLayer>().ToList();

            // Groups whose feature name maps to no feature layer in the map return null and are
            // skipped.
            if (resultLayers.Count() < 1) return null;

            QueryParameters qp = new QueryParameters
            {
                MaxFeatures = 999,
                ReturnGeometry = true,
                WhereClause = query,
                OutSpatialReference = ApplicationManager.MainMap.SpatialReference
            };

            // The token is captured here, so this group's queries observe it, while the later
            // checks in ProcessSearchResultsAsync read whatever Canceller holds at that time.
            Canceller = new CancellationTokenSource();
            CancellationToken ct = Canceller.Token;
            CurrentViewModel = this;

            List<EFHierarchicalResultItem> results = new List<EFHierarchicalResultItem>();
            foreach (FeatureLayer thisFeatureLayer in resultLayers)
            {
                //This what does the work of searching through assets identified in the layer for data
                FeatureQueryResult featureQueryResult = await (thisFeatureLayer.FeatureTable as GeodatabaseFeatureTable).QueryFeaturesAsync(qp, ct);

                // This call runs synchronously despite its name, and it receives only this group's
                // assets, so features are matched against this group's ids alone.
                var x = this.ProcessSearchResultsAsync(featureQueryResult, listOfAssets.ToList());

                // Items are dropped when their LayerName and ItemLabel match one already collected
                // from an earlier layer in this group. Two features that share a display label on
                // the same table therefore appear only once.
                var y = from item in x
                        where results.Any(i => item.LayerName == i.LayerName && item.ItemLabel == i.ItemLabel) == false
                        select item;
                results.AddRange(y);
            }
            return results;
        }

        /// <summary>
        /// Turns one query result into result items. The display field and layer info come from the
        /// first feature and are applied to all features, which share one table.
        /// </summary>
        private List<EFHierarchicalResultItem> ProcessSearchResultsAsync(FeatureQueryResult result, IEnumerable<ClickFeature.ClickAsset> splitClickFeatures)
        {
            List<EFHierarchicalResultItem> searchResultItems2 = new List<EFHierarchicalResultItem>();

            // An empty result gives an empty list, not null, so GetHighlightData adds nothing for
            // it.
            if (result.Count() < 1) { return searchResultItems2; }

            List<Feature> results = result.ToList();
            // A lookup returns an empty sequence for a missing key, so a feature whose id was not
            // sent is dropped without an exception.
            ILookup<string, ClickFeature.ClickAsset> lookupData = splitClickFeatures.ToLookup(y => y.id);

            Feature firstResult = results[0];
            ArcGISFeatureLayerInfo lyrInf = (firstResult.FeatureTable as GeodatabaseFeatureTable).LayerInfo;

            string displayFeildName = EFUtils.SafeGetDisplayFieldName(lyrInf, firstResult.FeatureTable);

            foreach (Feature feature in results)
            {
                // This checks the shared Canceller, which is replaced on every highlight query and
                // every map tap, so any newer operation can end this loop.
                if (Canceller.IsCancellationRequested) { throw new TaskCanceledException(); }

                // The label is the text "Null" when the display field is missing or its value is
                // null.
                string displayField = "Null";
                if (feature.Attributes.ContainsKey(displayFeildName))
                {
                    displayField = feature.Attributes[displayFeildName] == null ? "Null" : feature.Attributes[displayFeildName].ToString();
                }

                EFHierarchicalResultItem si = new EFHierarchicalResultItem
                {
                    LayerID = (int)lyrInf.ServiceLayerId,
                    ObjectID = Convert.ToInt32(feature.Attributes[lyrInf.ObjectIdFieldName]),
                    ItemLabel = displayField,
                    ItemSublabel = EFUtils.StripLayersScalePrefix(lyrInf.ServiceLayerName),
                    ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon,
                    DisplayFieldName = displayFeildName,
                    LayerName = feature.FeatureTable.TableName
                };

                string clickId = feature.Attributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString();
                // Only features whose ClickIDField value matches an id sent for this group are
                // kept. If several sent assets share that id, the first one's status is used.
                List<ClickFeature.ClickAsset> clickAssetList = lookupData[clickId].ToList();
                if (clickAssetList.Count >= 1)
                {
                    ClickFeature.ClickAsset clickAsset = clickAssetList[0];

                    try
                    {
                        // The "clickstatus" value is built as "geometrytype:status" in lower case
                        // so it matches the unique values added in CreateUniqueValueRenderer. A
                        // status that has no configured symbol for that geometry type gets no
                        // symbol from that renderer.
                        Graphic graphic = new Graphic(feature.Geometry, new List<KeyValuePair<string, object>>
                                        {
                                            new KeyValuePair<string, object>("clickstatus", $"{feature.Geometry.GeometryType}:{clickAsset.status}".ToLower()),
                                            new KeyValuePair<string, object>(ConfigManager.ClickIntegrationToolSettings.ClickIDField, clickId),
                                            new KeyValuePair<string, object>("CallId", CallID),
                                            new KeyValuePair<string, object>("Number", Number)

                                        });

                        si.Feature = graphic;
                    }
                    catch (ArgumentException ex)
                    {
                        EFMessenger.ShowAndLogExceptions(ex, "Error in graphic argument in Click Integration tool.");
                    }
                    searchResultItems2.Add(si);
                }
            }

            // This is checked again after the loop, so results finished after a cancellation are
            // not returned.
            if (Canceller.IsCancellationRequested) { throw new TaskCanceledException(); }

            return searchResultItems2;
        }

        /// <summary>
        /// Builds one clause per id with FormatWhereClauseFromTextbox. For example, with a NUMBER
        /// ClickIDField named ASSETID and the ids "12" and "34", the result is "ASSETID = 12 OR
        /// ASSETID = 34". The only caller passes true.
        /// </summary>
        private string GenerateQueryString(List<string> ids, bool isUseOrNotAnd)
        {
            string query = string.Empty;
            string testQuery = string.Empty;

            foreach (string text in ids)
            {
                string s = FormatWhereClauseFromTextbox(ConfigManager.ClickIntegrationToolSettings.ClickIDField,
                    ConfigManager.ClickIntegrationToolSettings.ClickIDFieldType,
                    true,
                    string.Empty,
                    text,
                    testQuery);
                // testQuery collects the clauses for the AND form, where each clause after the
                // first carries its own " AND " prefix.
                testQuery += s;
                if (isUseOrNotAnd)
                {
                    // With OR joining, testQuery is reset after every id, so each clause is built
                    // without a leading " AND ".
                    testQuery = string.Empty;
                }
                if (string.IsNullOrEmpty(query))
                {
                    query += s;
                }
                else
                {
                    query = $"{query} OR {s}";
                }
            }
            if (isUseOrNotAnd)
            {
                // The OR form returns the joined query; the AND form returns testQuery.
                return query;
            }
            else
            {
                return testQuery;
            }
        }

        private string SanitizeNumber(string textNumber)
        {
            // This keeps only digits and the SQL wildcards "%" and "_". For example, "12-3%"
            // becomes "123%", which is then compared through a cast to text with like.
            const string allowedChars = "01234567890%_";
            return new string(textNumber.Where(c => allowedChars.Contains(c)).ToArray());
        }

        private string ForceUppercase(string column, string text)
        {
            try
            {
                string textUp = text.ToUpper();
                string textLow = text.ToLower();

                // Text that is unchanged by both ToUpper and ToLower, such as digits, needs only
                // an equality test. Otherwise an IN list holds the original form plus the upper
                // and lower forms that differ from it. For example, "Ab" gives IN
                // ('Ab','AB','ab').
                if (text == textUp && text == textLow)
                {
                    return column + " = '" + Utils.EFUtils.SanitizeTickInString(text) + "'";
                }

                string query = column + " IN ('" + Utils.EFUtils.SanitizeTickInString(text) + "'";
                if (text != textUp)
                {
                    query = query + ",'" + Utils.EFUtils.SanitizeTickInString(textUp) + "'";
                }
                if (text != textLow)
                {
                    query = query + ",'" + Utils.EFUtils.SanitizeTickInString(textLow) + "'";
                }
                return query + ")";
            }
            catch (Exception ex)
            {
                // Errors return an empty string, which leaves that id out of the where clause.
                EFMessenger.ShowAndLogExceptions(ex, "Error forcing upper case.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds one comparison on fieldName for a STRING or NUMBER type, adding " AND " first
        /// when currentWhereClause is not empty. GenerateQueryString passes forceUppercaseSearch
        /// true and no wildcard type, so strings go through ForceUppercase and numbers through
        /// equality, or through like when the id holds % or _.
        /// </summary>
        private string FormatWhereClauseFromTextbox(string fieldName, string dataType, bool forceUppercaseSearch, string wildcardSearchType, string value, string currentWhereClause)
        {
            try
            {
                string clauseToReturn = string.Empty;

                // The type is upper-cased first, so "string" and "Number" in configuration are
                // accepted too.
                switch (dataType.ToUpper())
                {
                    case "STRING":
                        {
                            //if we already have a where clause in there, prepend and AND
                            if (!string.IsNullOrEmpty(currentWhereClause)) { clauseToReturn += " AND "; }

                            if (forceUppercaseSearch)
                            {
                                if (string.IsNullOrEmpty(wildcardSearchType))
                                {
                                    clauseToReturn += ForceUppercase(fieldName, value);
                                }
                                else
                                {
                                    switch (wildcardSearchType.ToLower())
                                    {
                                        case "x%":
                                            {
                                                // For example, the value "ab" with "x%" gives
                                                // "Upper(F) like 'AB%'" for a field F, matching any
                                                // text that starts with ab in any case.
                                                clauseToReturn += "Upper(" + fieldName + ") like '" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "%'";
                                                break;
                                            }
                                        case "%x":
                                            {
                                                clauseToReturn += "Upper(" + fieldName + ") like '%" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                                                break;
                                            }
                                        case "%x%":
                                            {
                                                clauseToReturn += "Upper(" + fieldName + ") like '%" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "%'";
                                                break;
                                            }
                                        case "free":
                                            {
                                                clauseToReturn += "Upper(" + fieldName + ") like '" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                                                break;
                                            }
                                    }
                                }
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(wildcardSearchType))
                                {
                                    // Without forced upper case and without a wildcard, the
                                    // comparison is an exact, case-sensitive equality.
                                    clauseToReturn += fieldName + " = '" + Utils.EFUtils.SanitizeTickInString(value) + "'";
                                }
                                else
                                {
                                    switch (wildcardSearchType.ToLower())
                                    {
                                        case "x%":
                                            {
                                                clauseToReturn += fieldName + " like '" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "%'";
                                                break;
                                            }
                                        case "%x":
                                            {
                                                clauseToReturn += fieldName + " like '%" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                                                break;
                                            }
                                        case "%x%":
                                            {
                                                clauseToReturn += fieldName + " like '%" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "%'";
                                                break;
                                            }
                                        case "free":
                                            {
                                                clauseToReturn += fieldName + " like '" + Utils.EFUtils.SanitizeTickInString(value.ToUpper()) + "'";
                                                break;
                                            }
                                    }
                                }
                            }
                            break;
                        }
                    case "NUMBER":
                        {
                            //if we already have a where clause in there, prepend and AND
                            if (!string.IsNullOrEmpty(currentWhereClause)) { clauseToReturn += " AND "; }

                            string numberValue = this.SanitizeNumber(value);

                            // Input left with no allowed characters returns an empty clause.
                            if (numberValue == string.Empty) { return string.Empty; }


                            // A wildcard inside the value takes precedence over
                            // wildcardSearchType. For example, "12_" gives "Cast(F as VarChar(20))
                            // like '12_'" for a field F.
                            if (numberValue.Contains("%") || numberValue.Contains("_"))
                            {
                                clauseToReturn += "Cast(" + fieldName + " as VarChar(20)) like '" + numberValue + "'";
                            }
                            else if (string.IsNullOrEmpty(wildcardSearchType))
                            {
                                // A plain number is compared unquoted, for example "F = 123".
                                clauseToReturn += fieldName + " = " + numberValue.ToString();
                            }
                            else
                            {
                                switch (wildcardSearchType.ToLower())
                                {
                                    case "x%":
                                        {
                                            clauseToReturn += "Cast(" + fieldName + " as VarChar(20)) like '" + numberValue.ToString() + "%'";
                                            break;
                                        }
                                    case "%x":
                                        {
                                            clauseToReturn += "Cast(" + fieldName + " as VarChar(20)) like '%" + numberValue.ToString() + "'";
                                            break;
                                        }
                                    case "%x%":
                                        {
                                            clauseToReturn += "Cast(" + fieldName + " as VarChar(20)) like '%" + numberValue.ToString() + "%'";
                                            break;
                                        }

                                    case "free":
                                        {
                                            clauseToReturn += fieldName + " = '" + numberValue.ToString() + "'";
                                            break;
                                        }
                                }
                            }

                            break;
                        }
                    default:
                        {
                            // An unsupported ClickIDFieldType throws, and the catch below turns it
                            // into an empty clause, so no ids can be queried.
                            throw new Exception("Invalid field data type of " + dataType.ToUpper() + " found in config file ...");
                        }
                }

                return clauseToReturn;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error formatting where clause from textbox.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Taps then go to SelectWorkOrder. The checkbox visibility is raised at once because it
        /// depends on the hits from the last tap.
        /// </summary>
        private void AssignWorkOrder(object parameter)
        {
            SubscribeToMapViewTappedEvent(true);
            SetActiveTool(ActiveTool.AssignWorkOrder);
            OnPropertyChanged("IsSelectedWorkOrdersCheckBoxVisible");
            EFEventManager.MapToolChanged(this, EFEnums.MapToolType.AssignWorkOrder);
        }

        /// <summary>
        /// Toggles the asset with the given InternalIdentifier and acts for the active tool.
        /// AddAsset shows or hides its graphic, the initiate tools send a task request as soon as a
        /// box is checked, and SetAssetStatus selects its graphic. Any other tool ends in the catch
        /// with an error message.
        /// </summary>
        private void CheckBoxChecked(object parameter)
        {
            try
            {
                Guid aGuid = (Guid)parameter;
                var clickedAsset = AssetList.FirstOrDefault(a => a.InternalIdentifier == aGuid);
                if (clickedAsset != null)
                {
                    // The flag flips before the tool is checked, so it stays flipped even when the
                    // tool switch then throws.
                    clickedAsset.IsChecked = !clickedAsset.IsChecked;

                    if (m_ActiveTool == ActiveTool.None)
                    {
                        SetActiveTool(m_PreviousActiveTool);
                    }

                    switch (m_ActiveTool)
                    {
                        case ActiveTool.AddAsset:
                            clickedAsset.Feature.IsVisible = clickedAsset.IsChecked;
                            break;

                        case ActiveTool.InitiateTaskByCoordinate:
                        case ActiveTool.InitiateTaskByAsset:
                            // Unchecking sends nothing, and checking a second box sends a second
                            // request.
                            if (clickedAsset.IsChecked)
                            {
                                if (m_ActiveTool == ActiveTool.InitiateTaskByAsset)
                                {
                                    EFUtils.FlashGraphic(clickedAsset.Feature, true, true);
                                }

                                SetUpUrlToInitiateTaskAndSendToClick(clickedAsset);
                            }
                            break;

                        case ActiveTool.SetAssetStatus:
                            clickedAsset.Feature.IsSelected = clickedAsset.IsChecked;
                            break;

                        default:
                            throw new NotImplementedException($"CheckBoxChecked not implemented for current tool [{m_ActiveTool}]");
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error clicking a checkbox when selecting item.");
            }
        }

        /// <summary>
        /// Each tap installs a fresh Canceller, which the selection methods check, so UnsetTool can
        /// cancel the selection this tap starts. A tool of None is not restored here, so such a tap
        /// does nothing.
        /// </summary>
        protected override async void MainMapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            var layersToTurnOff = new List<FeatureLayer>();

            Canceller = new CancellationTokenSource();
            CancellationToken ct = Canceller.Token;
            CurrentViewModel = this;

            try
            {
                Point clickedPt = e.Position;
                switch (m_ActiveTool)
                {
                    case ActiveTool.AddAsset:
                        // The tap only records the point; the selection itself is the rectangle
                        // sketch in SelectFeaturesForAddAsset, which falls back to this point when
                        // the sketch returns no geometry.
                        m_SelectionPoint = clickedPt;
                        break;
                    case ActiveTool.RouteToTask:
                    case ActiveTool.ShowTaskInfo:
                    case ActiveTool.AssignWorkOrder:
                        await SelectWorkOrder(clickedPt);
                        break;
                    case ActiveTool.InitiateTaskByAsset:
                        EFUtils.ClearFlashGraphics();
                        // The overlay and flash graphics are cleared on each tap, so only the
                        // newest selection is shown.
                        _graphicsOverlay.Graphics.Clear();
                        await SelectAsset(clickedPt);
                        break;
                    case ActiveTool.InitiateTaskByCoordinate:
                        EFUtils.ClearFlashGraphics();
                        _graphicsOverlay.Graphics.Clear();
                        // The tapped point is pinned in map coordinates. With no boundary layer
                        // configured, its WGS84 projection is sent straight away; otherwise
                        // SelectAsset looks up the region, district and state at that point.
                        MapPoint mp = ApplicationManager.MainMapView.ScreenToLocation(clickedPt);
                        await StickPinOnMap(mp);
                        if (string.IsNullOrEmpty(ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordFeatureLayerName))
                        {
                            SpatialReference espg4326 = new SpatialReference(4326); //WGS84
                            SetupUrlToInitiateTaskByCoordinateAndSendToClick(GeometryEngine.Project(mp, espg4326) as MapPoint);
                        }
                        else
                        {
                            await SelectAsset(clickedPt);
                        }
                        break;
                    case ActiveTool.ReturnFormData:
                        EFUtils.ClearFlashGraphics();
                        _graphicsOverlay.Graphics.Clear();
                        await SelectAssetToReturnData(clickedPt);
                        break;
                    //Intentional fallthrough
                    case ActiveTool.HighlightAssets:
                    case ActiveTool.SelfAssignTask:
                    case ActiveTool.SetAssetStatus:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error firing GeoViewTapped event in Click Integration tool.");
            }
            finally
            {
                foreach (var fl in layersToTurnOff)
                {
                    fl.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Waits for one rectangle, queries every feature layer named in InitTaskLayers for
        /// intersecting features, draws each one in the AddAsset overlay and lists unique assets up
        /// to MaxAssets. Nothing is sent until Save.
        /// </summary>
        private async void SelectFeaturesForAddAsset()
        {
            try
            {
                CancelActiveSketch();
                var assetsToAdd = new List<Asset>();
                ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = EFUtils.GetPolygonHighlightSymbol();
                ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = EFUtils.GetLineHighlightSymbol();
                var geometry = await ApplicationManager.MainMapView.SketchEditor.StartAsync(SketchCreationMode.Rectangle, false);
                // A null geometry from a plain tap falls back to a buffer around the last tapped
                // screen point, which is recorded in MainMapView_GeoViewTapped.
                if (geometry == null)
                {
                    MapPoint mapPoint = ApplicationManager.MainMapView.ScreenToLocation(m_SelectionPoint);
                    // The buffer distance is SelectionTolerance in the units of the map's spatial
                    // reference, since ScreenToLocation returns a point in that reference.
                    geometry = GeometryEngine.Buffer(mapPoint, ConfigManager.ClickIntegrationToolSettings.SelectionTolerance);
                }

                var lyrsToTurnOff = new List<Layer>();

                await ShowBusyIndicator("Selecting Assets ...");
                m_AddAssetsOverlay.Graphics.Clear();
                // assetCount starts at 1, so the check stops once MaxAssets assets have been
                // added. The toast then reports MaxAssets + 1 as the count.
                int assetCount = 1;
                var allMapLyrs = ApplicationManager.GetAllMapFeatureLayers();
                foreach (FeatureLayer lyr in allMapLyrs)
                {
                    string lyrName = (lyr.FeatureTable as GeodatabaseFeatureTable).LayerInfo.ServiceLayerName;
                    // Layers are matched by service layer name, ignoring case.
                    if (ConfigManager.ClickIntegrationToolSettings.InitTaskLayers.Any(s => s.Equals(lyrName, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!lyr.IsVisible)
                        {
                            lyr.IsVisible = true;
                            lyrsToTurnOff.Add(lyr);
                        }
                        QueryParameters qp = new QueryParameters()
                        {
                            Geometry = geometry,
                            OutSpatialReference = ApplicationManager.MainMap.SpatialReference,
                            ReturnGeometry = true,
                            SpatialRelationship = SpatialRelationship.Intersects
                        };
                        // SelectionMode.New also replaces the layer's own selection with these
                        // features.
                        FeatureQueryResult feats = await lyr.SelectFeaturesAsync(qp, Esri.ArcGISRuntime.Mapping.SelectionMode.New);

                        // All graphics use the highlight colour from the URL scheme settings,
                        // including its alpha.
                        SysDrawing.Color c = EFUtils.GetColorFromHex(ConfigManager.UrlSchemeSettings.HighlightColor);

                        foreach (Feature feat in feats)
                        {
                            if (assetCount > ConfigManager.ClickIntegrationToolSettings.MaxAssets)
                            {
                                EFMessenger.toastMsg($"{assetCount} assets selected, showing the first {ConfigManager.ClickIntegrationToolSettings.MaxAssets}");
                                break;
                            }
                            Graphic graph = new Graphic() { Geometry = feat.Geometry };
                            // Geometry types not listed get a graphic with no symbol.
                            switch (feat.Geometry.GeometryType)
                            {
                                case GeometryType.Point:
                                    SimpleMarkerSymbol sms = new SimpleMarkerSymbol
                                    {
                                        Style = SimpleMarkerSymbolStyle.Circle,
                                        Color = SysDrawing.Color.FromArgb(c.A, c.R, c.G, c.B),
                                        Size = 24
                                    };
                                    graph.Symbol = sms;
                                    break;
                                case GeometryType.Polyline:
                                    SimpleLineSymbol sls = new SimpleLineSymbol
                                    {
                                        Style = SimpleLineSymbolStyle.Solid,
                                        Color = SysDrawing.Color.FromArgb(c.A, c.R, c.G, c.B),
                                        Width = 8
                                    };
                                    graph.Symbol = sls;
                                    break;
                                case GeometryType.Polygon:
                                case GeometryType.Envelope:
                                    SimpleFillSymbol sfs = new SimpleFillSymbol
                                    {
                                        Color = SysDrawing.Color.FromArgb(c.A, c.R, c.G, c.B),
                                        Style = SimpleFillSymbolStyle.Solid
                                    };
                                    graph.Symbol = sfs;
                                    break;
                            }

                            m_AddAssetsOverlay.Graphics.Add(graph);
                            Asset selFeat = new Asset
                            {
                                Feature = graph,
                                LayerName = lyrName,
                                FeatureLayer = lyr,
                                AssetAttributes = feat.Attributes,
                                AssetGeometry = feat.Geometry,
                                IsChecked = false
                            };
                            // Duplicates are skipped by LayerName and ClickId, but a graphic is
                            // still added to the overlay for every feature returned.
                            if (!assetsToAdd.Any(x => x.LayerName == selFeat.LayerName && x.ClickId == selFeat.ClickId))
                            {
                                assetsToAdd.Add(selFeat);
                                assetCount++;
                            }
                        }
                        if (assetCount > ConfigManager.ClickIntegrationToolSettings.MaxAssets)
                        {
                            break;
                        }
                    }
                }
                AssetList = new ObservableCollection<Asset>(assetsToAdd);

                foreach (var lyr in lyrsToTurnOff)
                {
                    lyr.IsVisible = false;
                }
                if (AssetList.Count < 1)
                {
                    EFMessenger.toastMsg("No assets found at that location ...");
                }
            }
            catch (TaskCanceledException tcEx)
            {
                Console.WriteLine(tcEx);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting features for add asset.");
            }
            finally
            {
                // This also runs after a cancellation, so Save is enabled only when at least one
                // asset was listed.
                SaveCommand.IsEnabled = AssetList.Count > 0;
                IsBusy = false;
                if (AssetList.Count > 0)
                {
                    // A single result is pre-checked. When there are several, only the first is
                    // explicitly unchecked.
                    AssetList[0].IsChecked = AssetList.Count == 1;
                }
            }
        }

        /// <summary>
        /// Buffers the tap by SelectionTolerance, selects the task pin graphics inside the buffer,
        /// and turns the selected ones into work orders. One hit is acted on at once; several wait
        /// for a list tap.
        /// </summary>
        private async Task SelectWorkOrder(Point clickedPt)
        {
            try
            {
                await ShowBusyIndicator("Selecting Tasks ...");
                m_SelectedWorkOrders.Clear();
                MapPoint mapPt = GeometryEngine.Project(ApplicationManager.MainMapView.ScreenToLocation(clickedPt), ApplicationManager.MainMapView.SpatialReference) as MapPoint;
                Geometry geom = GeometryEngine.Buffer(mapPt, ConfigManager.ClickIntegrationToolSettings.SelectionTolerance);
                GraphicsOverlay toolGraphicsLayer = EFUtils.GetToolGraphicsLayer("UrlSchemeRequest");
                bool isIncludeUrlSchemeGraphics = this.m_ActiveTool == ActiveTool.ShowTaskInfo || this.m_ActiveTool == ActiveTool.RouteToTask;
                // Graphics from the UrlSchemeRequest layer are searched only for ShowTaskInfo and
                // RouteToTask, and only graphics whose Type is a task pin type count.
                IEnumerable<Graphic> graphicsToSearch = isIncludeUrlSchemeGraphics ? _graphicsOverlay.Graphics.Union(toolGraphicsLayer.Graphics) : _graphicsOverlay.Graphics;
                foreach (var graphic in graphicsToSearch)
                {
                    if (graphic.Attributes.ContainsKey("Type"))
                    {
                        if (ConfigManager.UrlSchemeSettings.PinDropTypes.Where(x => x.IsTask).Any(x => x.Type.ToLower() == graphic.Attributes["Type"].ToString().ToLower()))
                        {
                            // Every task pin graphic is re-evaluated, so a graphic selected by an
                            // earlier tap is deselected when it lies outside the new buffer.
                            graphic.IsSelected = GeometryEngine.Intersects(geom, graphic.Geometry);
                        }
                    }
                }

                IEnumerable<Graphic> activeOverlayTarget = isIncludeUrlSchemeGraphics ?
                    this._graphicsOverlay.SelectedGraphics.Union(toolGraphicsLayer.SelectedGraphics) :
                    _graphicsOverlay.SelectedGraphics;
                foreach (var graphic in activeOverlayTarget)
                {
                    if (graphic.Attributes.ContainsKey("Type"))
                    {
                        if (ConfigManager.UrlSchemeSettings.PinDropTypes.Where(x => x.IsTask).Any(x => x.Type.ToLower() == graphic.Attributes["Type"].ToString().ToLower()))
                        {
                            m_SelectedWorkOrders.Add(new ClickWorkOrder
                            {
                                CallID = graphic.Attributes["CallID"].ToString(),
                                Number = graphic.Attributes["Number"].ToString(),
                                Geometry = graphic.Geometry
                            });
                        }
                    }
                }

                if(m_SelectedWorkOrders.Count > 0)
                {
                    // WorkOrders is replaced only when something was found, so a miss leaves the
                    // previous list showing.
                    WorkOrders = m_SelectedWorkOrders;
                }

                switch (m_SelectedWorkOrders.Count)
                {
                    case 0:
                        {
                            EFMessenger.toastMsg("No tasks found ...");
                            break;
                        }
                    case 1:
                        {
                            var workOrder = WorkOrders[0];
                            // A single hit is acted on at once, without a list tap.
                            this.AssignShowOrRouteToTask(workOrder.ID); // avoids selecting the work order from the list when only 1 is selected
                            break;
                        }
                    default:
                        {
                            OnPropertyChanged("IsSelectedWorkOrdersCheckBoxVisible");
                            EFMessenger.toastMsg("Multiple tasks selected. Please select a task from the list ...");
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting work order in Click Integration tool.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Switches the app to the address search tool when external routing is not available and
        /// configured, then asks for a route to the task. The geometry is passed as a MapPoint, so
        /// a non-point geometry arrives as null.
        /// </summary>
        private async void RouteToTaskUsingNavigationSoftware(string callID, string number, Geometry geometry)
        {
            if (!ApplicationManager.AddressSearchTool.IsExternalRoutingSoftwareAvailableAndConfigured)
            {
                EFEventManager.EFToolChanged(this, EFEnums.EFTools.AddressSearchTool);
            }

            // For example, CallID "C1" and Number "2" give "[CallID: C1 Number: 2]".
            string description = $"[CallID: {callID} Number: {number}]";

            await ApplicationManager.AddressSearchTool.PromptForRoutePosition(description, geometry as MapPoint);
        }

        /// <summary>
        /// Uses the SelfAssign URL for AssignWorkOrder and JumpToTask for any other tool; CallID
        /// fills {0} of cu.Data and Number fills {1}. The result is true except when the user
        /// declines, even when no URL is configured.
        /// </summary>
        private async Task<bool> SendTaskResponseToClick(string callID, string number)
        {
            // Only AssignWorkOrder asks for confirmation. The other tools go straight to
            // JumpToTask and return true.
            var isContinueSelfAssign = m_ActiveTool != ActiveTool.AssignWorkOrder;
            if (m_ActiveTool == ActiveTool.AssignWorkOrder)
            {
                isContinueSelfAssign = await EFMessenger.yesNoMsg("You have chosen to self assign" + Environment.NewLine + "CallId: " + callID + ", Number: " + number + Environment.NewLine + "Continue?", "Self Assign");
                if (!isContinueSelfAssign) { return isContinueSelfAssign; }
            }

            var cu = EFUtils.GetClickUrl(m_ActiveTool == ActiveTool.AssignWorkOrder ? SelfAssignWorkAction : JumpToTaskAction);
            if (cu != null)
            {
                // callID and number are wrapped in XText so that their XML-special characters are
                // escaped when formatted into the URL data.
                var xuri = string.Format(cu.Data, new System.Xml.Linq.XText(callID), new System.Xml.Linq.XText(number));
                // The formatted data is appended straight to the action URL and opened with
                // LaunchUrl, not passed to LaunchUrlScheme as the other actions do.
                EFUtils.LaunchUrl(cu.ActionUrl + xuri);
                if (m_ActiveTool == ActiveTool.AssignWorkOrder)
                {
                    AssignWorkOrderCommand.IsEnabled = false; // fake button push so cant push again
                    // WorkOrders and m_WorkOrders are the same instance, so this also empties the
                    // list on screen.
                    m_WorkOrders.Clear();
                }
            }
            else
            {
                string action = m_ActiveTool == ActiveTool.AssignWorkOrder ? SelfAssignWorkAction : JumpToTaskAction;
                await EFMessenger.warningMsg($"BrameNex is not configured to perform the {action} action ...");
            }

            return isContinueSelfAssign;
        }

        /// <summary>
        /// Serializes a response object to XML text with no XML declaration.
        /// </summary>
        private static string SerializeClickMobileResponse<T>(T objectToSerialize)
        {
            var ser = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                var ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding
                // its default xsi and xsd namespace declarations to the root element.
                ns.Add("", "");

                var settings = new System.Xml.XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    Encoding = new UTF8Encoding() //Encoding.UTF8 doesnt work as the other code used a Begin & Final Mark not read right by Click
                };

                System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(ms, settings);
                ser.Serialize(xw, objectToSerialize, ns);

                // The writer is never flushed or disposed before the stream is read, so the result
                // depends on what XmlWriter has already written to the stream.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// One pass of rectangle selection over the highlight graphics. The chosen assets are shown
        /// checked, and the finally block switches the panel to the selected-assets view even after
        /// a cancellation.
        /// </summary>
        private async Task PerformAssetSelection()
        {
            try
            {
                m_SelectedAssets.Clear();
                Geometry geometry = null;
                // This loops until a sketch geometry is returned. A cancelled sketch ends the loop
                // only by throwing, which SetAssetStatus catches as TaskCanceledException.
                while (geometry == null)
                {
                    geometry = await StartSketchEditor(SketchCreationMode.Rectangle);
                }

                await ShowBusyIndicator("Selecting Assets ...");

                foreach (var graphic in _graphicsOverlay.Graphics)
                {
                    // Every graphic's selection is recomputed, so the previous rectangle's
                    // selection is replaced, not added to.
                    graphic.IsSelected = GeometryEngine.Intersects(geometry, graphic.Geometry);
                }

                foreach (var graphic in _graphicsOverlay.SelectedGraphics)
                {
                    if (graphic.Attributes.ContainsKey(ConfigManager.ClickIntegrationToolSettings.ClickIDField))
                    {
                        // FirstOrDefault can add null when a selected graphic has no matching
                        // highlighted asset.
                        m_SelectedAssets.Add(m_HighlightedAssets.FirstOrDefault(x =>
                            x.Feature.Attributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString() == 
                            graphic.Attributes[ConfigManager.ClickIntegrationToolSettings.ClickIDField].ToString()));
                    }
                }
                // The status is reset to the first configured one on each pass, or to null when
                // none are configured.
                SelectedVisitedStatus = VisitedStatuses.FirstOrDefault();
                AssetList = new ObservableCollection<Asset>(m_SelectedAssets.Select(x =>
                {
                    // These are the same Asset instances held in m_HighlightedAssets, so they stay
                    // checked when BackToHighlightedAssets shows the full list again.
                    x.IsChecked = true;
                    return x;
                }));
            }
            finally
            {
                BackCommand.IsEnabled = true;
                SaveCommand.IsEnabled = AssetList.Count > 0;
                IsSelectedAssetsButtonVisible = true;
                IsHighlightAssets = false;
                IsAddAsset = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Cancels any running sketch first, sets the highlight symbols for the outline and waits
        /// for the user's shape.
        /// </summary>
        private async Task<Geometry> StartSketchEditor(SketchCreationMode sketchType)
        {
            CancelActiveSketch();
            ApplicationManager.MainMapView.SketchEditor.Style.FillSymbol = EFUtils.GetPolygonHighlightSymbol();
            ApplicationManager.MainMapView.SketchEditor.Style.LineSymbol = EFUtils.GetLineHighlightSymbol();
            return await ApplicationManager.MainMapView.SketchEditor.StartAsync(sketchType, false);
        }

        private async Task ShowBusyIndicator(string busyMessage)
        {
            IsBusy = true;
            BusyContent = busyMessage;
            // The 500 ms delay gives the busy indicator time to render before the work that
            // follows.
            await Task.Delay(500);
        }

        /// <summary>
        /// Lists the assets under the tap. A single asset is sent at once, and several wait for a
        /// checkbox, which CheckBoxChecked handles. A cancellation ends quietly.
        /// </summary>
        private async Task SelectAsset(Point clickedPt)
        {
            try
            {
                IsInitiateTaskByAssetCheckBoxVisible = true;
                await SelectFeatures(clickedPt);
                switch (AssetList.Count)
                {
                    case 0:
                        {
                            EFMessenger.toastMsg("No assets found at that location ...");
                            break;
                        }
                    case 1:
                        {
                            if (m_ActiveTool == ActiveTool.InitiateTaskByAsset)
                            {
                                EFUtils.FlashGraphic(AssetList[0].Feature, true, true);
                            }
                            SetUpUrlToInitiateTaskAndSendToClick(AssetList[0]);
                            break;
                        }
                    default:
                        EFMessenger.toastMsg("Multiple assets selected.  Please select one asset from the list to send to Click Mobile ...");
                        break;
                }
            }
            catch (TaskCanceledException) 
            { }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting asset.");
            }
        }

        /// <summary>
        /// Lists the assets under the tap for the form request. A single asset is sent at once, and
        /// several wait for a list tap, which ItemTapped sends. The busy indicator is always
        /// cleared.
        /// </summary>
        private async Task SelectAssetToReturnData(Point clickedPt)
        {
            try
            {
                await SelectFeaturesForReturnData(clickedPt);
                switch (AssetList.Count)
                {
                    case 0:
                        {
                            // The message names the requested category when the request carried
                            // one.
                            if (!string.IsNullOrEmpty(m_ClickFormData.AssetCategory))
                            {
                                EFMessenger.toastMsg($"No {m_ClickFormData.AssetCategory} assets found at that location ...");
                            }
                            else
                            {
                                EFMessenger.toastMsg("No assets from configured layers found at that location ...");
                            }
                            break;
                        }
                    case 1:
                        {
                            if (m_ActiveTool == ActiveTool.ReturnFormData)
                            {
                                EFUtils.FlashGraphic(AssetList[0].Feature, true, true);
                            }
                            RetrieveAssetDataAndSendToClick(AssetList[0]);
                            break;
                        }
                    default:
                        EFMessenger.toastMsg("Multiple assets selected.  Please select one asset from the list to send to Click Mobile ...");
                        break;
                }
            }
            catch (TaskCanceledException) { return; }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting asset ...");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Picks the layers for the tool (InitTaskLayers when initiating by asset, the one
        /// configured boundary layer when initiating by coordinate) and fills AssetList in place.
        /// The tap is projected to WGS84 for the assets' SelectionPoint.
        /// </summary>
        private async Task SelectFeatures(Point clickedPt)
        {
            MapPoint mp = ApplicationManager.MainMapView.ScreenToLocation(clickedPt);
            SpatialReference espg4326 = new SpatialReference(4326); //WGS84
            MapPoint mpPrj = GeometryEngine.Project(mp, espg4326) as MapPoint;
            var lyrsToTurnOff = new List<Layer>();
            AssetList.Clear();
            var layerNames = m_ActiveTool == ActiveTool.InitiateTaskByAsset ?
                ConfigManager.ClickIntegrationToolSettings.InitTaskLayers :
                new List<string>() { ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordFeatureLayerName };


            IReadOnlyList<FeatureLayer> allMapLyrs = ApplicationManager.GetAllMapFeatureLayers();
            foreach (FeatureLayer lyr in allMapLyrs)
            {
                // Cancellation is checked before each layer is queried.
                if (Canceller.Token.IsCancellationRequested) { throw new TaskCanceledException(); }
                string lyrName = (lyr.FeatureTable as GeodatabaseFeatureTable).LayerInfo.ServiceLayerName;
                if (layerNames.Any(s => s.Equals(lyrName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Hidden layers are made visible for the query and hidden again afterwards. An
                    // exception thrown before the loop ends leaves them visible.
                    if (!lyr.IsVisible) { lyr.IsVisible = true; lyrsToTurnOff.Add(lyr); }
                    switch (m_ActiveTool)
                    {
                        case ActiveTool.InitiateTaskByCoordinate:
                            await GetLayerDefinitionExpressionValues(mpPrj, lyr);
                            break;
                        case ActiveTool.InitiateTaskByAsset:
                            await IdentifyAssetsAtPoint(clickedPt, mpPrj, lyr, lyrName);

                            break;
                        default:
                            throw new NotImplementedException($"SelectFeatures not implemented for current tool [{m_ActiveTool}]");
                    }
                }
            }

            foreach (Layer l in lyrsToTurnOff) { l.IsVisible = false; }
        }

        // Variation of the select features only done for return form data 
        private async Task SelectFeaturesForReturnData(Point clickedPt)
        {
            // Errors are shown here and not rethrown, so SelectAssetToReturnData goes on to count
            // whatever AssetList holds.
            try
            {
                await ShowBusyIndicator("Selecting Assets ...");
                MapPoint mp = ApplicationManager.MainMapView.ScreenToLocation(clickedPt);
                SpatialReference espg4326 = new SpatialReference(4326); //WGS84
                MapPoint mpPrj = GeometryEngine.Project(mp, espg4326) as MapPoint;
                var lyrsToTurnOff = new List<Layer>();
                AssetList.Clear();

                // With no feature layers passed in, every layer under the tap is identified
                // instead.
                if (m_ReturnFormDataFeatLyrList.Count == 0)
                {
                    await IdentifyAssetsAtPointForReturnData(clickedPt, mpPrj, null, String.Empty);
                }
                else
                {
                    foreach (FeatureLayer fl in m_ReturnFormDataFeatLyrList)
                    {
                        // This path names assets by table name, while the all-layers path uses the
                        // service layer name.
                        string lyrName = (fl.FeatureTable as GeodatabaseFeatureTable).TableName;
                        await IdentifyAssetsAtPointForReturnData(clickedPt, mpPrj, fl, lyrName);
                    }
                }
                foreach (Layer l in lyrsToTurnOff) { l.IsVisible = false; }
                return;

            }
            catch (Exception ex)
            {
                IsBusy = false;
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting asset ...");
            }
        }

        /// <summary>
        /// With a null layer, every layer under the tap is identified, up to MaxAssets results per
        /// layer; otherwise only the given layer is. In both paths an asset is skipped when one
        /// with the same LayerName and ClickId is already listed.
        /// </summary>
        private async Task IdentifyAssetsAtPointForReturnData(Point clickedPt, MapPoint mpPrj, Esri.ArcGISRuntime.Mapping.FeatureLayer featureLayer, string lyrName)
        {
            try
            {
                if (featureLayer == null)
                {
                    // Here SelectionTolerance is an identify tolerance around the screen point,
                    // while SelectWorkOrder and SelectFeaturesForAddAsset use the same setting as
                    // a buffer distance in map units.
                    IReadOnlyList<IdentifyLayerResult> idenRes = await ApplicationManager.MainMapView.IdentifyLayersAsync(clickedPt,
                                                                                                               ConfigManager.ClickIntegrationToolSettings.SelectionTolerance,
                                                                                                               false,
                                                                                                               ConfigManager.ClickIntegrationToolSettings.MaxAssets
                                                                                                              );
                    if (idenRes.Count > 0)
                    {
                        foreach (IdentifyLayerResult ilr in idenRes)
                        {
                            featureLayer = (FeatureLayer)ilr.LayerContent;
                            lyrName = (featureLayer.FeatureTable as GeodatabaseFeatureTable).LayerInfo.ServiceLayerName;

                            foreach (GeoElement element in ilr.GeoElements)
                            {
                                if (Canceller.Token.IsCancellationRequested) { throw new TaskCanceledException(); }
                                Asset selFeat = new Asset
                                {
                                    SelectionPoint = mpPrj,
                                    LayerName = lyrName,
                                    Feature = new Graphic(element.Geometry),
                                    FeatureLayer = featureLayer,
                                    AssetAttributes = element.Attributes,
                                    AssetGeometry = element.Geometry
                                };
                                if (!AssetList.Any(x => x.LayerName == selFeat.LayerName && x.ClickId == selFeat.ClickId))
                                {
                                    AssetList.Add(selFeat);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The current Canceller token is passed, so cancelling it stops the identify
                    // itself as well as the loop below.
                    IdentifyLayerResult ilr = await ApplicationManager.MainMapView.IdentifyLayerAsync(featureLayer, clickedPt,
                                                                                                      ConfigManager.ClickIntegrationToolSettings.SelectionTolerance,
                                                                                                      false,
                                                                                                      ConfigManager.ClickIntegrationToolSettings.MaxAssets,
                                                                                                      Canceller.Token);
                    foreach (GeoElement element in ilr.GeoElements)
                    {
                        if (Canceller.Token.IsCancellationRequested) { throw new TaskCanceledException(); }
                        Asset selFeat = new Asset
                        {
                            SelectionPoint = mpPrj,
                            LayerName = lyrName,
                            Feature = new Graphic(element.Geometry),
                            FeatureLayer = featureLayer,
                            AssetAttributes = element.Attributes,
                            AssetGeometry = element.Geometry
                        };
                        if (!AssetList.Any(x => x.LayerName == selFeat.LayerName && x.ClickId == selFeat.ClickId))
                        {
                            AssetList.Add(selFeat);
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                EFMessenger.ShowAndLogExceptions(ex, "Error selecting asset.");
            }
        }

        /// <summary>
        /// Queries the boundary layer at the tapped point under its own definition expression and
        /// lists one entry per distinct region, district and state. Each entry gets a pin from
        /// StickPinOnMap as its Feature.
        /// </summary>
        private async Task GetLayerDefinitionExpressionValues(MapPoint mpPrj, FeatureLayer featureLayer)
        {
            string district = string.Empty;
            string region = string.Empty;
            string state = string.Empty;
            string subType = string.Empty;

            QueryParameters qp = new QueryParameters
            {
                Geometry = mpPrj,
                OutSpatialReference = ApplicationManager.MainMap.SpatialReference,
                ReturnGeometry = false,
                WhereClause = featureLayer.DefinitionExpression,
                SpatialRelationship = SpatialRelationship.Intersects
            };

            // SelectionMode.New also replaces the layer's selection with the features found.
            var featureQueryRes = await featureLayer.SelectFeaturesAsync(qp, Esri.ArcGISRuntime.Mapping.SelectionMode.New);
            string districtConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordDistrictField;
            string regionConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordRegionField;
            string stateConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordStateField;
            string subTypeConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordSubTypeField;
            string subTypeConfigValue = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByCoordRestrictBySubTypeValue;

            foreach (var feat in featureQueryRes)
            {
                if (feat.Attributes.ContainsKey(regionConfigField))
                {
                    // A value that is not a string becomes null through "as" and is later shown as
                    // "Null" in the label and stored as empty text.
                    region = feat.Attributes[regionConfigField] as string;
                }
                if (feat.Attributes.ContainsKey(districtConfigField))
                {
                    district = feat.Attributes[districtConfigField] as string;
                }
                if (feat.Attributes.ContainsKey(stateConfigField))
                {
                    state = feat.Attributes[stateConfigField] as string;
                }
                if (feat.Attributes.ContainsKey(subTypeConfigField))
                {
                    subType = feat.Attributes[subTypeConfigField] as string;
                }
                Asset selFeat = new Asset()
                {
                    SelectionPoint = mpPrj,
                    LayerName = $"{region ?? "Null"}, {district ?? "Null"}, {state ?? "Null"}",
                    FeatureLayer = featureLayer,
                    Region = region ?? string.Empty,
                    District = district ?? string.Empty,
                    State = state ?? string.Empty,
                    SubType = subType ?? string.Empty,
                    AssetAttributes = feat.Attributes,
                    AssetGeometry = feat.Geometry,
                    Feature = await StickPinOnMap(mpPrj)
                };

                // Entries are merged by label alone, so two features with the same region,
                // district and state appear once.
                if (!AssetList.Any(x => x.LayerName == selFeat.LayerName))
                {
                    AssetList.Add(selFeat);
                }
            }

            // When more than one region is hit, the list is narrowed to those whose SubType
            // contains the configured value, but only if at least one matches.
            var filteredItems = from item in AssetList where item.SubType.ToLower().Contains(subTypeConfigValue.ToLower()) select item;
            if (AssetList.Count > 1 && filteredItems.Count() > 0)
            {
                // For example, SubTypes "Urban" and "Rural" with the configured value "rur" leave
                // only the Rural entry; if neither matched, both would stay.
                AssetList = new ObservableCollection<Asset>(filteredItems);
            }
        }

        /// <summary>
        /// Identifies up to MaxAssets features of one layer at the tap and reads the region,
        /// district and state fields configured for initiating by asset. An asset is skipped when
        /// its LayerName and ClickId are already listed.
        /// </summary>
        private async Task IdentifyAssetsAtPoint(Point clickedPt, MapPoint mpPrj, FeatureLayer featureLayer, string lyrName)
        {
            IdentifyLayerResult ilr = await ApplicationManager.MainMapView.IdentifyLayerAsync(featureLayer, clickedPt,
                                                                                              ConfigManager.ClickIntegrationToolSettings.SelectionTolerance,
                                                                                              false,
                                                                                              ConfigManager.ClickIntegrationToolSettings.MaxAssets,
                                                                                              Canceller.Token);
            string regionConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByAssetRegionField;
            string districtConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByAssetDistrictField;
            string stateConfigField = ConfigManager.ClickIntegrationToolSettings.InitiateTaskByAssetStateField;
            foreach (GeoElement element in ilr.GeoElements)
            {
                if (Canceller.Token.IsCancellationRequested) { throw new TaskCanceledException(); }
                string district = string.Empty;
                string region = string.Empty;
                string state = string.Empty;
                if (element.Attributes.ContainsKey(regionConfigField))
                {
                    region = element.Attributes[regionConfigField] as string;
                }
                if (element.Attributes.ContainsKey(districtConfigField))
                {
                    district = element.Attributes[districtConfigField] as string;
                }
                if (element.Attributes.ContainsKey(stateConfigField))
                {
                    state = element.Attributes[stateConfigField] as string;
                }

                Asset selFeat = new Asset()
                {
                    SelectionPoint = mpPrj,
                    LayerName = lyrName,
                    Feature = new Graphic(element.Geometry),
                    FeatureLayer = featureLayer,
                    Region = region ?? string.Empty,
                    District = district ?? string.Empty,
                    State = state ?? string.Empty,
                    AssetAttributes = element.Attributes,
                    AssetGeometry = element.Geometry,
                };

                if (!AssetList.Any(x => x.LayerName == selFeat.LayerName && x.ClickId == selFeat.ClickId))
                {
                    AssetList.Add(selFeat);
                }
            }
        }

        /// <summary>
        /// Restores a tool of None first. The asset tools zoom to the asset and flash it, except
        /// initiating by coordinate, whose Feature is the pin; the task tools zoom to and flash the
        /// work order; ReturnFormData sends the tapped asset at once.
        /// </summary>
        public void ItemTapped(object parameter)
        {
            if (parameter == null) { return; }

            try
            {
                if (m_ActiveTool == ActiveTool.None)
                {
                    SetActiveTool(m_PreviousActiveTool);
                }

                switch (m_ActiveTool)
                {
                    case ActiveTool.AddAsset:
                    case ActiveTool.HighlightAssets:
                    case ActiveTool.InitiateTaskByCoordinate:
                    case ActiveTool.InitiateTaskByAsset:
                    case ActiveTool.SetAssetStatus:
                        {
                            Asset aAsset = parameter as Asset;
                            if (aAsset != null)
                            {
                                // The zoom uses the buffer percent from the general settings
                                // around the extent of the asset's graphic.
                                EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, aAsset.Feature.Geometry.Extent);
                                if (m_ActiveTool != ActiveTool.InitiateTaskByCoordinate)
                                {
                                    Graphic g = new Graphic { Geometry = aAsset.AssetGeometry };
                                    EFUtils.FlashGraphic(g, true, true);
                                }
                            }
                            break;
                        }
                    case ActiveTool.RouteToTask:
                    case ActiveTool.SelfAssignTask:
                    case ActiveTool.ShowTaskInfo:
                    case ActiveTool.AssignWorkOrder:
                        ClickWorkOrder clickWorkOrder = parameter as ClickWorkOrder;
                        EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, clickWorkOrder.Geometry.Extent);
                        Graphic gwo = new Graphic();
                        gwo.Geometry = clickWorkOrder.Geometry;
                        EFUtils.FlashGraphic(gwo);
                        break;
                    case ActiveTool.ReturnFormData:
                        Asset asFeat = parameter as Asset;
                        RetrieveAssetDataAndSendToClick(asFeat);
                        break;
                    default:
                        {
                            Asset aAsset = parameter as Asset;
                            if (aAsset != null)
                            {
                                EFUtils.ZoomMapToEnvelope(ConfigManager.GeneralAppSettings.ZoomToEnvelopeBufferPercent, aAsset.Feature.Geometry.Extent);
                                Graphic g = new Graphic { Geometry = aAsset.AssetGeometry };
                                EFUtils.FlashGraphic(g);
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error processing item tapped event in Click Integration tool.");
            }
        }

        /// <summary>
        /// Sends an InitiateWork request for the asset, with the tap location, region, district,
        /// state and, except when initiating by coordinate, an XML record of the asset.
        /// </summary>
        private void SetUpUrlToInitiateTaskAndSendToClick(Asset selAss)
        {
            try
            {
                var assetAttributesSerialized = string.Empty;

                //This takes each attribute in the feature, escapes it, and creates a record from them
                // so it can be sent to Click
                foreach (KeyValuePair<string, object> kvp in selAss.AssetAttributes)
                {
                    // A null attribute is sent as an empty value.
                    var attVal = kvp.Value == null ? string.Empty : kvp.Value.ToString();
                    assetAttributesSerialized += 
                        $"<Attribute><Name>{new System.Xml.Linq.XText(kvp.Key)}</Name><Value>{new System.Xml.Linq.XText(attVal)}</Value></Attribute>";
                }

                // {0} takes the ClickId, {1} the layer name and {2} the attribute records, which
                // are already escaped and inserted as they are.
                string xmlData = @"<MVObject>" +
                                    @"<AssetID>{0}</AssetID>" +
                                        @"<AssetType>{1}</AssetType>" +
                                        @"<Attributes>{2}</Attributes>" +
                                    @"</MVObject>";
                //No asset object is sent when initiating a task by coordinate
                var xuri = m_ActiveTool == ActiveTool.InitiateTaskByCoordinate ? string.Empty : string.Format(xmlData, new System.Xml.Linq.XText(selAss.ClickId), new System.Xml.Linq.XText(selAss.LayerName), assetAttributesSerialized);

                ClickUrl cu = EFUtils.GetClickUrl(InitiateWorkAction);
                if (cu != null)
                {
                    var xregion = new System.Xml.Linq.XText(selAss.Region);
                    var xdistrict = new System.Xml.Linq.XText(selAss.District);
                    var xstate = new System.Xml.Linq.XText(selAss.State);

                    // The same point is also sent in Web Mercator, whose X and Y follow the
                    // latitude and longitude in the argument list.
                    MapPoint mptoll = GeometryEngine.Project(selAss.SelectionPoint, SpatialReferences.WebMercator) as MapPoint;

                    // The format arguments are, in order: latitude and longitude from
                    // SelectionPoint, region, district, state, the Web Mercator X and Y, and the
                    // asset XML. The cu.Data placeholders must follow that order.
                    EFUtils.LaunchUrlScheme(cu.ActionUrl, string.Format(cu.Data, selAss.SelectionPoint.Y, selAss.SelectionPoint.X, xregion, xdistrict, xstate, mptoll.X, mptoll.Y, xuri));
                    return;
                }
                EFMessenger.warningMsg("BrameNex is not configured to perform the InitiateWork action ...");
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error setting URL to initiate task and send to click.");
            }
        }

        /// <summary>
        /// mpPrj is expected in WGS84, so its Y and X fill the latitude and longitude slots.
        /// </summary>
        private static void SetupUrlToInitiateTaskByCoordinateAndSendToClick(MapPoint mpPrj)
        {
            ClickUrl cu = EFUtils.GetClickUrl(InitiateWorkAction);
            if (cu != null)
            {
                string xregion = string.Empty;
                string xdistrict = string.Empty;
                string xstate = string.Empty;
                string xuri = string.Empty;
                MapPoint mptoll = GeometryEngine.Project(mpPrj, SpatialReferences.WebMercator) as MapPoint;
                // This uses the same argument order as SetUpUrlToInitiateTaskAndSendToClick, with
                // empty region, district, state and asset XML.
                string url = string.Format(cu.Data, mpPrj.Y, mpPrj.X, xregion, xdistrict, xstate, mptoll.X, mptoll.Y, xuri);
                EFUtils.LaunchUrlScheme(cu.ActionUrl, url);
                return;
            }
            EFMessenger.warningMsg("BrameNex is not configured to perform the InitiateWork action ...");
        }

        /// <summary>
        /// Public entry point that shows the given work orders as task pins and switches to
        /// SelfAssignTask. After the pins are drawn, the map zooms to them and
        /// AssignWorkOrderCommand is enabled.
        /// </summary>
        public async Task SetupWorkOrdersOnMap(IEnumerable<ClickWorkOrder> workOrders)
        {
            try
            {
                SetActiveTool(ActiveTool.SelfAssignTask);
                OnPropertyChanged("IsAssetListVisible");
                _graphicsOverlay.Graphics.Clear();
                IsHighlightAssets = false;
                IsSelectedAssetsButtonVisible = false;
                IsSelfAssignTasks = true;
                IsAddAsset = false;
                SubscribeToMapViewTappedEvent(true);
                IList<ClickWorkOrder> clickWorkOrders = workOrders as IList<ClickWorkOrder> ?? workOrders.ToList();
                // The empty check runs after the tool is switched and the overlay is cleared, so
                // an empty call still wipes earlier work orders.
                if (clickWorkOrders.Count() < 1)
                {
                    await EFMessenger.warningMsg("No work orders passed");
                    return;
                }
                await ShowBusyIndicator("Self Assigning Assets ...");


                foreach (ClickWorkOrder workOrder in clickWorkOrders)
                {
                    Geometry geometry =
                        GeometryEngine.Project(
                            new MapPoint(workOrder.Longitude, workOrder.Latitude, new SpatialReference(4326)),
                            ApplicationManager.MainMap.SpatialReference); // each work order is projected from WGS84 to the main map's spatial reference
                    workOrder.Geometry = geometry;

                    var graphic = new Graphic()
                    {
                        Symbol = await EFUtils.GetPointLocationPictureMarkerSymbol(Components.UrlScheme.FindGraphic(workOrder.Type)), // symbol is chosen by the work order type
                        Geometry = geometry
                    };

                    // SelectWorkOrder picks up a pin only when its Type matches a PinDropTypes
                    // entry marked as a task, and reads CallID and Number back from these
                    // attributes.
                    graphic.Attributes.Add("CallID", workOrder.CallID);
                    graphic.Attributes.Add("Number", workOrder.Number);
                    graphic.Attributes.Add("Type", workOrder.Type);
                    _graphicsOverlay.Graphics.Add(graphic);
                }

                // The pins' extent is enlarged by a factor of 1.5 before zooming.
                await EFUtils.SetMapViewpoint(EFUtils.ExpandEnvelope(_graphicsOverlay.Extent, 1.5), 0.5);
                // The list holds the same objects, now with Geometry set, so
                // AssignShowOrRouteToTask can find them by ID and route to them.
                WorkOrders = new ObservableCollection<ClickWorkOrder>(clickWorkOrders);
                AssignWorkOrderCommand.IsEnabled = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The overlays are hidden, not emptied, so SetTool can show them again with their graphics
        /// intact.
        /// </summary>
        private void ClearGraphics()
        {
            if (_graphicsOverlay != null) { _graphicsOverlay.IsVisible = false; }
            if (m_AddAssetsOverlay != null) { m_AddAssetsOverlay.IsVisible = false; }
        }

        /// <summary>
        /// The cancel command runs only when it can execute, which avoids an error when no sketch
        /// is running.
        /// </summary>
        private void CancelActiveSketch()
        {
            if (ApplicationManager.MainMapView.SketchEditor.CancelCommand.CanExecute(null))
            {
                ApplicationManager.MainMapView.SketchEditor.CancelCommand.Execute(null);
            }
        }

        /// <summary>
        /// Uses the alias attributes when there are any, otherwise the feature's own attributes.
        /// The list is rebuilt on the main thread because it is bound to the view.
        /// </summary>
        private void PopulateFeatureAttributes(EFHierarchicalResultItem selectedAsset)
        {
            try
            {
                IDictionary<string, object> attDict = new Dictionary<string, object>();

                if (selectedAsset.OriginalAliasAttributes != null && selectedAsset.OriginalAliasAttributes.Count > 0)
                {
                    attDict = selectedAsset.OriginalAliasAttributes;
                }
                else
                {
                    attDict = selectedAsset.Feature.Attributes;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    FeatureAttributes.Clear();

                    // Field names are title-cased with en-US rules so the labels do not change
                    // with the device culture.
                    TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                    foreach (KeyValuePair<string, object> kv in attDict)
                    {
                        FeatureAttributes.Add(new FeatureAttribute { FieldName = textInfo.ToTitleCase(kv.Key), FieldValue = kv.Value});
                    }
                });
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error populating feature attributes in Click Integration tool.");
            }
            finally
            {
                selectedAsset = null;
            }
        }

        /// <summary>
        /// This does nothing until the sketch editor has an edit configuration.
        /// </summary>
        private void SetSketchProperties()
        {
            if (ApplicationManager.MainMapView.SketchEditor.EditConfiguration == null) { return; }
            ApplicationManager.MainMapView.SketchEditor.EditConfiguration.AllowMove = true;
            ApplicationManager.MainMapView.SketchEditor.EditConfiguration.AllowRotate = true;
            ApplicationManager.MainMapView.SketchEditor.EditConfiguration.AllowVertexEditing = true;
            ApplicationManager.MainMapView.SketchEditor.EditConfiguration.ResizeMode = SketchResizeMode.Uniform;
        }

        /// <summary>
        /// Gets the two tool overlays once configuration is loaded, the highlight overlay in static
        /// rendering mode. Everything that draws assumes both exist.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            _graphicsOverlay = EFUtils.GetToolGraphicsLayer("ClickIntegrationToolGraphicsLayer", GraphicsRenderingMode.Static);
            m_AddAssetsOverlay = EFUtils.GetToolGraphicsLayer("AddAssetsForClickIntegrationToolGraphicsLayer");
        }

        /// <summary>
        /// Selecting this tool restores it through SetTool; any other tool unsets it and returns
        /// the map to pan, except the identify tool, which keeps its own map tool.
        /// </summary>
        public override void EFEventManager_evEFToolChanged(object sender, CyroRex.Events.EFToolChangedEventArgs e)
        {
            if (e.CurrentTool == EFEnums.EFTools.clickIntegrationTool)
            {
                SetTool();
            }
            else
            {
                UnsetTool();

                //Don't change the tool if we have specific one we should use
                if (e.CurrentTool != EFEnums.EFTools.identifyTool) { EFEventManager.MapToolChanged(this, EFEnums.MapToolType.Pan); }
            }
        }

        /// <summary>
        /// Raises the two computed visibility properties on every map tool change. Switching to any
        /// of this view model's map tools other than AssignWorkOrder disables
        /// AssignWorkOrderCommand and clears the AddAsset overlay.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, CyroRex.Events.EFMapToolChangedEventArgs e)
        {
            OnPropertyChanged("IsAssetListVisible");
            OnPropertyChanged("IsSelectedWorkOrdersCheckBoxVisible");
            if (e.ToolType != EFEnums.MapToolType.AssignWorkOrder && IsClickIntegrationTool(e))
            {
                AssignWorkOrderCommand.IsEnabled = false;
            }
            if (IsClickIntegrationTool(e))
            {
                m_AddAssetsOverlay.Graphics.Clear();
            }
            else
            {
                // Any map tool outside this view model sets the active tool to None. Handlers then
                // restore it from m_PreviousActiveTool.
                _activeTool = ActiveTool.None;
            }
        }

        /// <summary>
        /// True for the eight map tool types this view model announces; None, Pan and every other
        /// type give false.
        /// </summary>
        private bool IsClickIntegrationTool(CyroRex.Events.EFMapToolChangedEventArgs e)
        {
            return e.ToolType == EFEnums.MapToolType.AddAsset
                || e.ToolType == EFEnums.MapToolType.AssignWorkOrder
                || e.ToolType == EFEnums.MapToolType.InitiateTaskByAsset
                || e.ToolType == EFEnums.MapToolType.InitiateTaskByCoordinate
                || e.ToolType == EFEnums.MapToolType.SetAssetStatus
                || e.ToolType == EFEnums.MapToolType.ShowTaskInfo
                || e.ToolType == EFEnums.MapToolType.RouteToTask
                || e.ToolType == EFEnums.MapToolType.ReturnFormData;
        }

        /// <summary>
        /// Shows both overlays, starts tap handling, loads the visited statuses and selection
        /// colour, and restores the last tool. On first use that tool is None, which leaves the
        /// tool label unchanged.
        /// </summary>
        public override void SetTool()
        {
            _graphicsOverlay.IsVisible = true;
            m_AddAssetsOverlay.IsVisible = true;
            SubscribeToMapViewTappedEvent(true);
            SetSketchProperties();
            VisitedStatuses = ConfigManager.ClickIntegrationToolSettings.ClickVisitedStatuses;
            if (!string.IsNullOrEmpty(ConfigManager.ClickIntegrationToolSettings.SelectionColor))
            {
                _graphicsOverlay.SelectionColor = EFUtils.GetColorFromHex(ConfigManager.ClickIntegrationToolSettings.SelectionColor);
            }

            if (m_PreviousActiveTool == ActiveTool.SetAssetStatus) { ApplicationManager.MainMapPage.ActiveToolText = EFEnums.MapToolType.SetAssetStatus.GetDescription(); }
            if (m_PreviousActiveTool == ActiveTool.AssignWorkOrder) { ApplicationManager.MainMapPage.ActiveToolText = EFEnums.MapToolType.AssignWorkOrder.GetDescription(); }

            SetActiveTool(m_PreviousActiveTool);

            // SetAssetStatus loops on sketch selection, so it is posted to the main thread rather
            // than blocking SetTool.
            if (_activeTool == ActiveTool.SetAssetStatus)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    SetAssetStatus(null);
                });
            }
        }

        /// <summary>
        /// None, HighlightAssets, SelfAssignTask and ReturnFormData leave the label unchanged and
        /// raise no button-state event.
        /// </summary>
        private void SetActiveToolText(ActiveTool activeTool)
        {
            string toolText = string.Empty;
            switch (activeTool)
            {
                case ActiveTool.AddAsset:
                    toolText = EFEnums.MapToolType.AddAsset.GetDescription();
                    break;

                case ActiveTool.AssignWorkOrder:
                    toolText = EFEnums.MapToolType.AssignWorkOrder.GetDescription();
                    break;

                case ActiveTool.InitiateTaskByAsset:
                    toolText = EFEnums.MapToolType.InitiateTaskByAsset.GetDescription();
                    break;

                case ActiveTool.InitiateTaskByCoordinate:
                    toolText = EFEnums.MapToolType.InitiateTaskByCoordinate.GetDescription();
                    break;

                case ActiveTool.RouteToTask:
                    toolText = EFEnums.MapToolType.RouteToTask.GetDescription();
                    break;

                case ActiveTool.SetAssetStatus:
                    toolText = EFEnums.MapToolType.SetAssetStatus.GetDescription();
                    break;

                case ActiveTool.ShowTaskInfo:
                    toolText = EFEnums.MapToolType.ShowTaskInfo.GetDescription();
                    break;
            }

            if (toolText != string.Empty)
            {
                ApplicationManager.MainMapPage.ActiveToolText = toolText;
                EFEventManager.SetButtonStateDependingOnActiveToolText(this, new EventArgs());
            }
        }

        public override void UnsetTool()
        {
            //Cancel any in progress search
            if (Canceller != null)
            {
                CancellationToken ct = Canceller.Token;
                if (Canceller.Token.CanBeCanceled)
                {
                    // Cancelling the shared Canceller stops highlight queries and tap selections
                    // that check its token.
                    Canceller.Cancel(true);
                }
            }

            // Hiding the overlays and stopping tap handling keep the graphics for when the tool is
            // selected again.
            ClearGraphics();
            SubscribeToMapViewTappedEvent(false);
        }

        #endregion Methods - Private

        private ObservableCollection<ClickWorkOrder> m_WorkOrders = new ObservableCollection<ClickWorkOrder>();
        /// <summary>
        /// The initial row sizes match AdjustNumberOfRowsInToolPanel(false), which fits
        /// m_IsHighlightAssets starting as true.
        /// </summary>
        private GridLength m_TopRowHeight = new GridLength(1, GridUnitType.Auto);
        private GridLength m_BottomRowHeight = new GridLength(1, GridUnitType.Star);
        /// <summary>
        /// Starting as true means the first IsHighlightAssets = true raises no notification and
        /// leaves the rows as they are.
        /// </summary>
        private bool m_IsHighlightAssets = true;
        private bool m_IsInitiateTaskByAssetCheckBoxVisible;
        private bool m_IsSelectedAssetsButtonVisible;
        private bool m_IsAddAsset;
        private bool m_IsSelfAssignTasks;
        private string m_CallID;
        /// <summary>
        /// Starting with an empty collection lets Count and Clear run before any selection has been
        /// made.
        /// </summary>
        private ObservableCollection<Asset> _assetList = new ObservableCollection<Asset>();
        private string m_Number;
        private VisitedStatus m_SelectedVisitedStatus;
        private ObservableCollection<object> _featureAttributes = new ObservableCollection<object>();

        #endregion
    }
}
