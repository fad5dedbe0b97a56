/*
 * Holds the state and commands behind the map markup tool and raises a change notification for
 * each bound property. The constructor builds every command and then registers this instance as
 * ApplicationManager.MapMarkupTool. Many property setters do more than store a value. A non-null
 * SelectedMapMarkup switches to the pan tool, reapplies the layer queries and can zoom. Draw-tool
 * and multi-point changes call HandleDrawToolSelection, and symbol inputs call the point or text
 * symbol update. Three check flags (PctGasChecked, PctLELChecked, AToZChecked) act as one
 * exclusive choice. The draw-tool and record-properties panels always show opposite visibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Models;
using CyroRex.Models.MapMarkup;
using CyroRex.Utils;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public partial class MapMarkupToolViewModel : OfflineToolViewModel
    {
        #region Members

        /// <summary>
        /// When false, the next assignment of a non-null SelectedMapMarkup skips the zoom. The
        /// setter then sets it back to true, so clearing it suppresses exactly one zoom. For
        /// example, set it false and select markup A: there is no zoom and the flag becomes true
        /// again, so selecting markup B does zoom.
        /// </summary>
        bool m_ZoomToMapMarkup = true;        
        Esri.ArcGISRuntime.UI.Graphic m_MapMarkupFeedbackGraphic = null;
        /// <summary>
        /// This vertex is stored apart from the map's point list because the two can differ.
        /// </summary>
        private MapPoint m_LastVertex = null; // hold onto the last vertex added to a multi-point polygon - this is what the NEXT point must be connected to (not necessarily the last point added to the map)
        int m_MapMarkupFeedbackPolygonPoints;
        List<MapPoint> m_MapMarkupFeedbackPolygon;
        /// <summary>
        /// Starts false. While it is false, a non-empty SelectedMapMarkupOwner is stored and
        /// announced but FilterMapMarkupList is not called.
        /// </summary>
        bool m_ToolLoaded = false;
        /// <summary>
        /// These default and active symbols are null when the object is constructed and are set
        /// outside the property setters.
        /// </summary>
        Esri.ArcGISRuntime.Symbology.Symbol m_DefaultVertexSymbol = null;
        Esri.ArcGISRuntime.Symbology.Symbol m_DefaultFillSymbol = null;
        Esri.ArcGISRuntime.Symbology.Symbol m_DefaultLineSymbol = null;
        Esri.ArcGISRuntime.Symbology.Symbol m_ActiveSymbol = null;
        /// <summary>
        /// The sketch mode starts as Point, while CurrentMapMarkupShape starts as Polygon, so the
        /// two start values differ.
        /// </summary>
        Esri.ArcGISRuntime.UI.SketchCreationMode m_ActiveDrawShape = Esri.ArcGISRuntime.UI.SketchCreationMode.Point;

        private ObservableCollection<MapMarkup> m_OriginalMapMarkupList = new ObservableCollection<MapMarkup>();
        /// <summary>
        /// There is one feature table per markup kind (point, area, line, text) plus a sharing
        /// table. All of them are null at construction.
        /// </summary>
        private GeodatabaseFeatureTable m_MapMarkupFeatureTable = null;
        private GeodatabaseFeatureTable m_MapMarkupPointFeatureTable = null;
        private GeodatabaseFeatureTable m_MapMarkupAreaFeatureTable = null;
        private GeodatabaseFeatureTable m_MapMarkupLineFeatureTable = null;
        private GeodatabaseFeatureTable m_MapMarkupTextFeatureTable = null;
        private GeodatabaseFeatureTable m_MapMarkupSharingFeatureTable = null;
        private CyroRex.Components.EFEnums.MapToolType m_CurrentMapToolType;
        private SelectFromMultipleObject m_SelectedFeatureToDelete;
        /// <summary>
        /// Starts as an empty list.
        /// </summary>
        private List<string> m_AToZLabelList = new List<string>();
        /// <summary>
        /// These two flags start false.
        /// </summary>
        bool m_DonePopulatingSharedUserList = false;
        bool m_GetPortalUserNamesRunning = false;

        private ObservableCollection<MapMarkupDrawTool> m_OriginalDrawToolList = new ObservableCollection<MapMarkupDrawTool>();
        private List<GenericLookupItem> m_SharedUserList = new List<GenericLookupItem>();
        /// <summary>
        /// A new instance is created for each view model instance.
        /// </summary>
        private EFLocalGDBStallion m_LocalGeodatabaseStallion = new EFLocalGDBStallion();

        #endregion // Members

        #region Constructors

        /// <summary>
        /// The base class receives the tool title "Map Markup". WireCommands runs before the
        /// instance is stored in ApplicationManager.MapMarkupTool, so any command property read
        /// through that reference is already set.
        /// </summary>
        public MapMarkupToolViewModel() : base("Map Markup")
        {
            WireCommands();

            ApplicationManager.MapMarkupTool = this;
        }

        #endregion // Constructors

        #region Public Commands

        public CyroRex.Commanding.RelayCommand SyncCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand UndoCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand RedoCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand SelectMapMarkupFeatureCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand EditMapMarkupFeatureCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand DeleteMapMarkupFeatureCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand ClearCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand DeleteMapMarkupCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand ProcessMultiSelectCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand ItemTappedCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand CompleteEditsCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand CopyPasteMapMarkupFeatureCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand AddNewMapMarkupCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand DeleteAllMapMarkupsCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand EditMapMarkupCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand ShareMapMarkupCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand ShareWithAllMapMarkupCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand CopyMapMarkupCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand CreateMapMarkupJPGCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand ManageMapMarkupAttachmentsCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand BackToMapMarkupsCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand BackToDrawToolsCommand { get; private set; }
        public CyroRex.Commanding.RelayCommand HideMultiSelectUICommand { get; private set; }
        public CyroRex.Commanding.RelayCommand PlacePointAtGPSLocationCommand { get; private set; }
        public AsyncAwaitBestPractices.MVVM.IAsyncCommand<Object> BarcodeCommand { get; private set; }
        public AsyncAwaitBestPractices.MVVM.IAsyncCommand<Object> AssociateWorkOrderCommand { get; private set; }
        public AsyncAwaitBestPractices.MVVM.IAsyncCommand<Object> DisassociateWorkOrderCommand { get; private set; }
        
        #endregion // Public Commands

        #region Private Methods

        /// <summary>
        /// Each RelayCommand wraps a lambda that passes its parameter to the method with the
        /// matching name. Undo, Redo, Sync, AddNewMapMarkup and DeleteAllMapMarkups start with
        /// IsEnabled false. The other nineteen relay commands start enabled. The three async
        /// commands take their can-execute checks from the two predicates below.
        /// </summary>
        private void WireCommands()
        {
            //--------------------------------------------------------------------------------------
            UndoCommand = new CyroRex.Commanding.RelayCommand((p) => Undo(p)) { IsEnabled = false };
            //--------------------------------------------------------------------------------------
            RedoCommand = new CyroRex.Commanding.RelayCommand((p) => Redo(p)) { IsEnabled = false };
            //--------------------------------------------------------------------------------------
            SelectMapMarkupFeatureCommand = new CyroRex.Commanding.RelayCommand((p) => SelectMapMarkupFeature(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            EditMapMarkupFeatureCommand = new CyroRex.Commanding.RelayCommand((p) => EditMapMarkupFeature(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            DeleteMapMarkupFeatureCommand = new CyroRex.Commanding.RelayCommand((p) => DeleteMapMarkupFeature(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            ProcessMultiSelectCommand = new CyroRex.Commanding.RelayCommand((p) => ProcessMultiSelect(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            ClearCommand = new CyroRex.Commanding.RelayCommand((p) => Clear(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            SyncCommand = new CyroRex.Commanding.RelayCommand((p) => Sync(p)) { IsEnabled = false };
            //--------------------------------------------------------------------------------------
            DeleteMapMarkupCommand = new CyroRex.Commanding.RelayCommand((p) => DeleteMapMarkup(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            ItemTappedCommand = new CyroRex.Commanding.RelayCommand((p) => ItemTapped(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            CompleteEditsCommand = new CyroRex.Commanding.RelayCommand((p) => CompleteEdits(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            CopyPasteMapMarkupFeatureCommand = new CyroRex.Commanding.RelayCommand((p) => CopyPasteMapMarkupFeature(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            AddNewMapMarkupCommand = new CyroRex.Commanding.RelayCommand((p) => AddNewMapMarkup(p)) { IsEnabled = false };
            //--------------------------------------------------------------------------------------
            DeleteAllMapMarkupsCommand = new CyroRex.Commanding.RelayCommand((p) => DeleteAllMapMarkups(p)) { IsEnabled = false };
            //--------------------------------------------------------------------------------------
            EditMapMarkupCommand = new CyroRex.Commanding.RelayCommand((p) => EditMapMarkup(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            ShareMapMarkupCommand = new CyroRex.Commanding.RelayCommand((p) => ShareMapMarkup(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            ShareWithAllMapMarkupCommand = new CyroRex.Commanding.RelayCommand((p) => ShareWithAllMapMarkup(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            CopyMapMarkupCommand = new CyroRex.Commanding.RelayCommand((p) => CopyMapMarkup(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            CreateMapMarkupJPGCommand = new CyroRex.Commanding.RelayCommand((p) => CreateMapMarkupJPG(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            ManageMapMarkupAttachmentsCommand = new CyroRex.Commanding.RelayCommand((p) => ManageMapMarkupAttachments(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            BackToMapMarkupsCommand = new CyroRex.Commanding.RelayCommand((p) => BackToMapMarkups(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            BackToDrawToolsCommand = new CyroRex.Commanding.RelayCommand((p) => BackToDrawTools(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            HideMultiSelectUICommand = new CyroRex.Commanding.RelayCommand((p) => HideMultiSelectUI(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
            PlacePointAtGPSLocationCommand = new CyroRex.Commanding.RelayCommand((p) => PlacePointAtGPSLocation(p)) { IsEnabled = true };
            //--------------------------------------------------------------------------------------
           
            BarcodeCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand<Object>(Barcode, CanExecuteSubmit);

            // BarcodeCommand is gated by CanExecuteSubmit and so is refused while IsBusy is true.
            // The two work-order commands use CanExecuteSubmitWorkOrder and are not gated by
            // IsBusy.
            AssociateWorkOrderCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand<Object>(AssociateWorkOrder, CanExecuteSubmitWorkOrder);

            DisassociateWorkOrderCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand<Object>(DisassociateWorkOrder, CanExecuteSubmitWorkOrder);

        }

        /// <summary>
        /// Always returns true, so this check never blocks associating or disassociating a work
        /// order.
        /// </summary>
        private bool CanExecuteSubmitWorkOrder(object arg)
        {
            return true;
        }

        /// <summary>
        /// Returns the inverse of IsBusy at the moment the command's CanExecute is queried.
        /// </summary>
        private bool CanExecuteSubmit(object arg)
        {
            return !IsBusy;
        }

        #endregion // Private Methods

        #region Public Properties
        /// <summary>
        /// Backing field for DisplayCurrentMapMarkupOnly. It defaults to false.
        /// </summary>
        bool _displayCurrentMapMarkupOnly;

        /// <summary>
        /// Attribute field names are kept as constants so each lookup of a markup attribute uses
        /// the same spelling.
        /// </summary>
        const string m_TitleFieldName = "TITLE";
        const string m_CreationDateFieldName = "CREATION_DATE";
        const string m_CreatedByFieldName = "CREATED_BY";
        const string m_SymbolFieldName = "SYMBOL";
        const string m_RotationFieldName = "ROTATION";
        const string m_MapMarkupGlobalIdFieldName = "MAPMARKUP_GLOBALID";
        const string m_LabelTextFieldName = "LABEL_TEXT";
        const string m_CommentsFieldName = "COMMENTS";
        const string m_SharedMapMarkupUserFieldName = "PORTAL_USERNAME";
        const string m_SharedWithFieldName = "SHARED_WITH";
        const string m_WorkOrderGlobalIdFieldName = "WORK_ORDER_GLOBALID";
        const string m_WorkOrderDisplayName = "WORK_ORDER_DISPLAY_VALUE";
        const string m_BarCodeFieldName = "BARCODE";
        /// <summary>
        /// Label text with a left arrow, used for the back entry in the draw-tool area.
        /// </summary>
        const string BackDrawToolLabel = "<--  Back";
        /// <summary>
        /// Message text shown while waiting for an internet connection.
        /// </summary>
        const string WaitingForInternetConnection = "Waiting for internet connection ...";
        /// <summary>
        /// Suffix text held for the map markup JPG export.
        /// </summary>
        const string MapMarkupJPGSuffix = "MAPEXPORT";

        /// <summary>
        /// Starts as null. No setter in this class assigns it.
        /// </summary>
        private MapMarkup PreviousSelectedMapMarkup = null;

        private MapMarkup _selectedMapMarkup;
        /// <summary>
        /// The change notification fires only when the reference changes. The pan, query and zoom
        /// steps run on every non-null assignment, even when the same markup is assigned again, so
        /// reselecting the current markup reapplies the queries and zooms again. Assigning null
        /// stores the null and notifies but skips every map step.
        /// </summary>
        public MapMarkup SelectedMapMarkup
        {
            get { return _selectedMapMarkup; }
            set
            {
                if (_selectedMapMarkup != value)
                {
                    _selectedMapMarkup = value;
                    OnPropertyChanged("SelectedMapMarkup");
                }

                if (_selectedMapMarkup != null)
                {
                    // Set the active tool to pan in case the add point tool was active
                    CyroRex.Utils.EFUtils.ActivatePanTool();

                    // Set the feature layers query definitions
                    SetMapMarkupLayerDefQueries();

                    // Zoom to map markup
                    if (m_ZoomToMapMarkup)
                    {
                        ZoomToSelectedMapMarkup();
                    }

                    // Runs whether or not the zoom happened, which restores the default for the
                    // next selection.
                    m_ZoomToMapMarkup = true;

                }




            }
        }

        private ObservableCollection<CyroRex.Models.MapMarkup.MapMarkup> _mapMarkups = new ObservableCollection<CyroRex.Models.MapMarkup.MapMarkup>();
        /// <summary>
        /// Replacing the whole collection raises "MapMarkups". Adding or removing items in the
        /// existing collection relies on ObservableCollection's own change events instead.
        /// </summary>
        public ObservableCollection<CyroRex.Models.MapMarkup.MapMarkup> MapMarkups
        {
            get { return _mapMarkups; }
            set
            {
                if (_mapMarkups != value)
                {
                    _mapMarkups = value;
                    OnPropertyChanged("MapMarkups");
                }
            }
        }

        private bool _showMapMarkupEdit;
        /// <summary>
        /// Plain bound flag with no side effects beyond the change notification.
        /// </summary>
        public bool ShowMapMarkupEdit
        {
            get { return _showMapMarkupEdit; }
            set
            {
                if (_showMapMarkupEdit != value)
                {
                    _showMapMarkupEdit = value;
                    OnPropertyChanged("ShowMapMarkupEdit");
                }
            }
        }

        private ObservableCollection<string> _mapMarkupOwners = new ObservableCollection<string>();
        public ObservableCollection<string> MapMarkupOwners
        {
            get { return _mapMarkupOwners; }
            set
            {
                if (_mapMarkupOwners != value)
                {
                    _mapMarkupOwners = value;
                    OnPropertyChanged("MapMarkupOwners");
                }
            }
        }

        private string _selectedMapMarkupOwner;
        /// <summary>
        /// Null or empty owner values are still stored and announced, but they never trigger
        /// filtering. Only a non-empty value that arrives after the tool has loaded refilters the
        /// list.
        /// </summary>
        public string SelectedMapMarkupOwner
        {
            get { return _selectedMapMarkupOwner; }
            set
            {
                if (_selectedMapMarkupOwner != value)
                {
                    _selectedMapMarkupOwner = value;
                    OnPropertyChanged("SelectedMapMarkupOwner");

                    if (!string.IsNullOrEmpty(value) && m_ToolLoaded)
                    {
                        // The test for (m_ToolLoaded) fixes EFC-152
                        //
                        //  Loops with getting the user's Markup list when first opening Map Markup
                        //
                        //  In ViewModelLocator.MapMarkupToolViewModel.FinalizePropertyInitialization
                        //  .... the AssignedToReplace string is set to 'All Users' and since
                        //  ... SelectedMapMarkupOwner is a bound property that's set to the Owner dropbox
                        //  ... in MapMarkup.xaml, doing so ends up calling THIS method. And since 
                        //  ... FilterMapMarkupList is about to be called anyway we can just return if
                        //  ... m_ToolLoaded is false which means we are still initializing the Map Markup tool.
                        //
                        FilterMapMarkupList();
                    }
                }
            }
        }

        /// <summary>
        /// A real change reapplies the layer definition queries. Unlike SelectedMapMarkup, it does
        /// not activate the pan tool or zoom.
        /// </summary>
        public bool DisplayCurrentMapMarkupOnly
        {
            get { return _displayCurrentMapMarkupOnly; }
            set
            {
                if (_displayCurrentMapMarkupOnly != value)
                {
                    _displayCurrentMapMarkupOnly = value;
                    OnPropertyChanged("DisplayCurrentMapMarkupOnly");
                    SetMapMarkupLayerDefQueries();
                }
            }
        }

        private ObservableCollection<MapMarkupDrawTool> _mapMarkupDrawTools = new ObservableCollection<MapMarkupDrawTool>();
        public ObservableCollection<MapMarkupDrawTool> MapMarkupDrawTools
        {
            get { return _mapMarkupDrawTools; }
            set
            {
                if (_mapMarkupDrawTools != value)
                {
                    _mapMarkupDrawTools = value;
                    OnPropertyChanged("MapMarkupDrawTools");
                }
            }
        }

        private MapMarkupDrawTool _selectedMapMarkupDrawTool;
        /// <summary>
        /// HandleDrawToolSelection runs on every non-null assignment, so choosing the already
        /// selected tool again repeats the handling. Assigning null only stores it and notifies.
        /// </summary>
        public MapMarkupDrawTool SelectedMapMarkupDrawTool
        {
            get { return _selectedMapMarkupDrawTool; }
            set
            {
                if (_selectedMapMarkupDrawTool != value)
                {
                    _selectedMapMarkupDrawTool = value;
                    OnPropertyChanged("SelectedMapMarkupDrawTool");
                }


                if (value != null)
                {
                    HandleDrawToolSelection();
                }
            }
        }

        private int _pointAngle = 0;
        /// <summary>
        /// Whole-degree angle. The point symbol is rebuilt only when the value actually changes.
        /// </summary>
        public int PointAngle
        {
            get { return _pointAngle; }
            set
            {
                if (_pointAngle != value)
                {
                    _pointAngle = value;
                    OnPropertyChanged("PointAngle");

                    UpdateSelectedPointSymbol();
                }
            }
        }

        private string _comments = string.Empty;
        /// <summary>
        /// The local copy is the value unchanged. UpdateComments runs after the notification and
        /// only on a real change, so assigning the same text does not push an update.
        /// </summary>
        public string Comments
        {
            get { return _comments; }
            set
            {
                string temp = value;

                if (_comments != value)
                {
                    _comments = temp;
                    OnPropertyChanged("Comments");
                    UpdateComments();
                }
            }
        }

        private bool _linePropertiesVisible;
        /// <summary>
        /// This visibility flag, like the point, barcode, area and text ones below it, is a plain
        /// notify-on-change bool. None of these setters affects the others, so callers must set
        /// each panel's flag themselves.
        /// </summary>
        public bool LinePropertiesVisible
        {
            get { return _linePropertiesVisible; }
            set
            {
                if (_linePropertiesVisible != value)
                {
                    _linePropertiesVisible = value;
                    OnPropertyChanged("LinePropertiesVisible");
                }
            }
        }

        private bool _pointPropertiesVisible;
        public bool PointPropertiesVisible
        {
            get { return _pointPropertiesVisible; }
            set
            {
                if (_pointPropertiesVisible != value)
                {
                    _pointPropertiesVisible = value;
                    OnPropertyChanged("PointPropertiesVisible");
                }
            }
        }

        private bool _barCodeScannerVisible;
        public bool BarCodeScannerVisible
        {
            get { return _barCodeScannerVisible; }
            set
            {
                if (_barCodeScannerVisible != value)
                {
                    _barCodeScannerVisible = value;
                    OnPropertyChanged("BarCodeScannerVisible");
                }
            }
        }

        private bool _areaPropertiesVisible;
        public bool AreaPropertiesVisible
        {
            get { return _areaPropertiesVisible; }
            set
            {
                if (_areaPropertiesVisible != value)
                {
                    _areaPropertiesVisible = value;
                    OnPropertyChanged("AreaPropertiesVisible");
                }
            }
        }

        private bool _textPropertiesVisible;
        public bool TextPropertiesVisible
        {
            get { return _textPropertiesVisible; }
            set
            {
                if (_textPropertiesVisible != value)
                {
                    _textPropertiesVisible = value;
                    OnPropertyChanged("TextPropertiesVisible");
                }
            }
        }

        private bool _canEditVertices = true;
        /// <summary>
        /// Defaults to true. On a real change the value is also copied into the main map view's
        /// SketchEditor.EditConfiguration.AllowVertexEditing. When that configuration is null, the
        /// flag is only stored here. ApplicationManager.MainMapView must be non-null whenever this
        /// value changes, or reading SketchEditor throws.
        /// </summary>
        public bool CanEditVertices
        {
            get { return _canEditVertices; }
            set
            {
                if (_canEditVertices != value)
                {
                    _canEditVertices = value;
                    OnPropertyChanged("CanEditVertices");
                    if ((ApplicationManager.MainMapView.SketchEditor.EditConfiguration) != null)
                    {
                        ApplicationManager.MainMapView.SketchEditor.EditConfiguration.AllowVertexEditing = value;
                    }
                }
            }
        }

        private bool _snappingEnabled = true;
        /// <summary>
        /// Defaults to true. It only stores the value and notifies.
        /// </summary>
        public bool SnappingEnabled
        {
            get { return _snappingEnabled; }
            set
            {
                if (_snappingEnabled != value)
                {
                    _snappingEnabled = value;
                    OnPropertyChanged("SnappingEnabled");
                }
            }
        }

        private bool _multiPointPolyline;
        /// <summary>
        /// Unlike MultiPointPolygon, changing this flag does not rerun HandleDrawToolSelection.
        /// </summary>
        public bool MultiPointPolyline
        {
            get { return _multiPointPolyline; }
            set
            {
                if (_multiPointPolyline != value)
                {
                    _multiPointPolyline = value;
                    OnPropertyChanged("MultiPointPolyline");
                }
            }
        }

        private bool _multiPointPolygon;
        /// <summary>
        /// A real change reruns HandleDrawToolSelection so that the active drawing follows the
        /// single-point or multi-point polygon mode.
        /// </summary>
        public bool MultiPointPolygon
        {
            get { return _multiPointPolygon; }
            set
            {
                if (_multiPointPolygon != value)
                {
                    _multiPointPolygon = value;
                    OnPropertyChanged("MultiPointPolygon");
                    HandleDrawToolSelection();
                }
            }
        }

        private double _leakPercentage = 0;
        /// <summary>
        /// Compared by exact double inequality, so any changed value, however small, rebuilds the
        /// selected point symbol.
        /// </summary>
        public double LeakPercentage
        {
            get { return _leakPercentage; }
            set
            {
                if (_leakPercentage != value)
                {
                    _leakPercentage = value;
                    OnPropertyChanged("LeakPercentage");

                    UpdateSelectedPointSymbol();
                }
            }
        }

        bool _PctGasChecked = true;
        /// <summary>
        /// This flag and its two siblings form an exclusive choice. Each setter stores its own
        /// field first and only clears the others when the new value is true, so the nested setters
        /// it triggers never cascade back. From the start state (gas on, the other two off),
        /// setting PctLELChecked to true calls PctGasChecked = false. That nested call stores
        /// false, notifies, skips the symbol update and sets LeakPctEnabled to true. The outer
        /// setter then notifies and rebuilds the symbol once. Unchecking a flag directly can leave
        /// all three false.
        /// </summary>
        public bool PctGasChecked
        {
            get { return _PctGasChecked; }
            set
            {
                if (_PctGasChecked != value)
                {
                    _PctGasChecked = value;

                    if(PctLELChecked && value)
                    {
                        // You can have only one checked
                        PctLELChecked = !PctLELChecked;
                    }

                    if (AToZChecked && value)
                    {
                        // You can have only one checked
                        AToZChecked = !AToZChecked;
                    }
                    OnPropertyChanged("PctGasChecked");

                    // Only the option becoming checked rebuilds the symbol. An option that is
                    // cleared through the cascade does not, which avoids a second rebuild.
                    if (value)
                        UpdateSelectedPointSymbol();

                    // Set on every real change, including unchecking, so clearing gas re-enables
                    // the leak percentage input.
                    LeakPctEnabled = true;

                }
            }
        }

        bool _PctLELChecked = false;
        /// <summary>
        /// Same exclusive pattern, seen from the LEL option. Setting it true clears gas or A-to-Z
        /// through their setters before it notifies and rebuilds the symbol.
        /// </summary>
        public bool PctLELChecked
        {
            get { return _PctLELChecked; }
            set
            {
                if (_PctLELChecked != value)
                {
                    _PctLELChecked = value;

                    if (PctGasChecked && value)
                    {
                        // You can have only one checked
                        PctGasChecked = !PctGasChecked;
                    }

                    if (AToZChecked && value)
                    {
                        // You can have only one checked
                        AToZChecked = !AToZChecked;
                    }

                    OnPropertyChanged("PctLELChecked");

                    if (value)
                        UpdateSelectedPointSymbol();

                    LeakPctEnabled = true;
                }
            }
        }

        bool _AToZChecked = false;
        /// <summary>
        /// Checking A-to-Z clears whichever other option was set. That option's setter sets
        /// LeakPctEnabled to true along the way.
        /// </summary>
        public bool AToZChecked
        {
            get { return _AToZChecked; }
            set
            {
                if (_AToZChecked != value)
                {
                    _AToZChecked = value;

                    if (PctGasChecked && value)
                    {
                        // You can have only one checked
                        PctGasChecked = !PctGasChecked;
                    }

                    if (PctLELChecked && value)
                    {
                        // You can have only one checked
                        PctLELChecked = !PctLELChecked;
                    }

                    OnPropertyChanged("AToZChecked");

                    if (value)
                        UpdateSelectedPointSymbol();

                    // This assignment runs after the nested setters, so selecting A-to-Z ends with
                    // LeakPctEnabled false, even though the cleared option had just set it true.
                    // Clearing A-to-Z leaves it false until one of the percentage options changes.
                    LeakPctEnabled = false;
                }
            }
        }

        bool _LeakPctEnabled = true;
        /// <summary>
        /// Only the three option setters write this flag inside this class.
        /// </summary>
        public bool LeakPctEnabled
        {
            get { return _LeakPctEnabled; }
            set
            {
                if (_LeakPctEnabled != value)
                {
                    _LeakPctEnabled = value;

                    OnPropertyChanged("LeakPctEnabled");
                }
            }
        }

        /// <summary>
        /// Computed on each read and has no backing field. It returns "% LEL" whenever gas is
        /// unchecked, including when A-to-Z is the chosen option or when all three are off.
        /// </summary>
        public string PctGasLEL
        {
            get
            {
                if (PctGasChecked)
                    return "% Gas";
                else
                    return "% LEL";
            }
        }

        private bool _AToZVisible = false;
        /// <summary>
        /// Defaults to false. It only stores the value and notifies.
        /// </summary>
        public bool AToZVisible
        {
            get { return _AToZVisible; }
            set
            {
                if (_AToZVisible != value)
                {
                    _AToZVisible = value;
                    OnPropertyChanged("AToZVisible");
                }
            }
        }

        /// <summary>
        /// Replacing the collection notifies. Changes to its items rely on ObservableCollection's
        /// events.
        /// </summary>
        private ObservableCollection<SelectFromMultipleObject> _multiSelectFeatures = new ObservableCollection<SelectFromMultipleObject>();
        public ObservableCollection<SelectFromMultipleObject> MultiSelectFeatures
        {
            get { return _multiSelectFeatures; }
            set
            {
                if (_multiSelectFeatures != value)
                {
                    _multiSelectFeatures = value;
                    OnPropertyChanged("MultiSelectFeatures");
                }
            }
        }

        private SelectFromMultipleObject _selectedMultiSelectFeature;
        /// <summary>
        /// Stores the pick from the multi-select list and notifies. It triggers no other work
        /// itself.
        /// </summary>
        public SelectFromMultipleObject SelectedMultiSelectFeature
        {
            get { return _selectedMultiSelectFeature; }
            set
            {
                if (_selectedMultiSelectFeature != value)
                {
                    _selectedMultiSelectFeature = value;
                    OnPropertyChanged("SelectedMultiSelectFeature");
                }
            }
        }

        /// <summary>
        /// Polygon is the starting shape before any draw tool is chosen.
        /// </summary>
        private MapMarkupShapeType _currentMapMarkupShape = MapMarkupShapeType.Polygon;
        /// <summary>
        /// A change only notifies. It is not synchronized with m_ActiveDrawShape in this setter.
        /// </summary>
        public MapMarkupShapeType CurrentMapMarkupShape
        {
            get { return _currentMapMarkupShape; }
            set
            {
                if (_currentMapMarkupShape != value)
                {
                    _currentMapMarkupShape = value;
                    OnPropertyChanged("CurrentMapMarkupShape");
                }
            }
        }

        private bool _nonZeroLeakPointPropertiesVisible;
        /// <summary>
        /// Plain visibility flag. The dimension-line flag below follows the same pattern.
        /// </summary>
        public bool NonZeroLeakPointPropertiesVisible
        {
            get { return _nonZeroLeakPointPropertiesVisible; }
            set
            {
                if (_nonZeroLeakPointPropertiesVisible != value)
                {
                    _nonZeroLeakPointPropertiesVisible = value;
                    OnPropertyChanged("NonZeroLeakPointPropertiesVisible");
                }
            }
        }

        private bool _dimensionLinePropertiesVisible;
        public bool DimensionLinePropertiesVisible
        {
            get { return _dimensionLinePropertiesVisible; }
            set
            {
                if (_dimensionLinePropertiesVisible != value)
                {
                    _dimensionLinePropertiesVisible = value;
                    OnPropertyChanged("DimensionLinePropertiesVisible");
                }
            }
        }

        private string _dimensionLength;
        /// <summary>
        /// The length is kept as a string, and null is accepted. On a real change
        /// UpdateDimensionLengthAttribute runs after the notification.
        /// </summary>
        public string DimensionLength
        {
            get { return _dimensionLength; }
            set
            {
                if (_dimensionLength != value)
                {
                    _dimensionLength = value;
                    OnPropertyChanged("DimensionLength");
                    UpdateDimensionLengthAttribute();
                }
            }
        }

        private string _text;
        /// <summary>
        /// The comparison runs after the conversion. If the stored text is "A\nB" and the entry
        /// reports "A\rB", the converted value matches and no update is made. A null value stays
        /// null through the conditional call. Each real change rebuilds the selected text symbol.
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                // Entry controls replace "\n" with "\r" so back up the other way. Since
                // .. "\n" is the .NET repsentation of a control return.
                string temp = value?.Replace('\r', '\n');

                if (_text != temp)
                {
                    _text = temp;
                    OnPropertyChanged("Text");
                    UpdateSelectedTextSymbol();
                }
            }
        }

        private int _textAngle = 0;
        /// <summary>
        /// Integer degrees. The text symbol is rebuilt only on a real change.
        /// </summary>
        public int TextAngle
        {
            get { return _textAngle; }
            set
            {
                if (_textAngle != value)
                {
                    _textAngle = value;
                    OnPropertyChanged("TextAngle");

                    UpdateSelectedTextSymbol();
                }
            }
        }

        private Esri.ArcGISRuntime.UI.GraphicsOverlay _mapMarkupToolGraphicsLayer;
        /// <summary>
        /// Replacing the overlay notifies. Graphics added to the same overlay do not raise this
        /// property.
        /// </summary>
        public Esri.ArcGISRuntime.UI.GraphicsOverlay MapMarkupToolGraphicsLayer
        {
            get { return _mapMarkupToolGraphicsLayer; }
            set
            {
                if (_mapMarkupToolGraphicsLayer != value)
                {
                    _mapMarkupToolGraphicsLayer = value;
                    OnPropertyChanged("MapMarkupToolGraphicsLayer");
                }
            }
        }

        private bool _multiSelectListVisible;
        /// <summary>
        /// Shows or hides the multi-select list. The header text below is set independently.
        /// </summary>
        public bool MultiSelectListVisible
        {
            get { return _multiSelectListVisible; }
            set
            {
                if (_multiSelectListVisible != value)
                {
                    _multiSelectListVisible = value;
                    OnPropertyChanged("MultiSelectListVisible");
                }
            }
        }


        private string _multiSelectListHeaderText;
        public string MultiSelectListHeaderText
        {
            get { return _multiSelectListHeaderText; }
            set
            {
                if (_multiSelectListHeaderText != value)
                {
                    _multiSelectListHeaderText = value;
                    OnPropertyChanged("MultiSelectListHeaderText");
                }
            }
        }

        bool _EnableAttachments;
        /// <summary>
        /// Defaults to false. It only stores the value and notifies.
        /// </summary>
        public bool EnableAttachments
        {
            get { return _EnableAttachments; }
            set
            {
                if (_EnableAttachments != value)
                {
                    _EnableAttachments = value;
                    OnPropertyChanged("EnableAttachments");
                }
            }
        }

        // Measure results bound to view label
        private string _measureResult = string.Empty;
        /// <summary>
        /// There is no equality check, so every assignment notifies, even with the same string.
        /// </summary>
        public string MeasureResult
        {
            get { return _measureResult; }
            set
            {
                _measureResult = value;
                OnPropertyChanged("MeasureResult");
            }
        }

        // Measure values bound to drop down picker
        private List<MeasureObject> _measureValues = new List<MeasureObject>();
        /// <summary>
        /// Notifies on every assignment. Because it is a List rather than an observable collection,
        /// in-place edits raise no notification.
        /// </summary>
        public List<MeasureObject> MeasureValues
        {
            get { return _measureValues; }
            set
            {
                _measureValues = value;
                OnPropertyChanged("MeasureValues");
            }
        }

        // Selected item for measure control bound to drop down picker
        private MeasureObject _selectedMeasureCode;
        /// <summary>
        /// A non-null selection saves its Description into m_SavedLineMeasureCode. When a line
        /// geometry is held, it also recomputes the measurement at once through SetLineMeasurement.
        /// Setting null clears the selection but keeps the last saved code.
        /// </summary>
        public MeasureObject SelectedMeasureCode
        {
            get { return _selectedMeasureCode; }
            set
            {
                if (value != _selectedMeasureCode)
                {
                    _selectedMeasureCode = value;

                    OnPropertyChanged("SelectedMeasureCode");

                    if (value != null)
                    {
                        m_SavedLineMeasureCode = value.Description;

                        if (m_LineGeometry != null)
                        {
                            SetLineMeasurement(m_LineGeometry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Description of the last non-null measure code selected. It keeps its value when
        /// SelectedMeasureCode is later set to null.
        /// </summary>
        string m_SavedLineMeasureCode;

        GraphicsOverlay m_GraphicsOverlay;

        /// <summary>
        /// When non-null, any change to SelectedMeasureCode re-measures this geometry.
        /// </summary>
        Geometry m_LineGeometry;

        private bool _showLengthAndAzimuthResults;
        /// <summary>
        /// Plain flag with no side effects.
        /// </summary>
        public bool ShowLengthAndAzimuthResults
        {
            get { return _showLengthAndAzimuthResults; }
            set
            {
                if (_showLengthAndAzimuthResults != value)
                {
                    _showLengthAndAzimuthResults = value;
                    OnPropertyChanged("ShowLengthAndAzimuthResults");
                }
            }
        }

        bool _MapMarkupDrawToolsVisible = true;
        /// <summary>
        /// Writes the opposite value straight into the record-properties backing field rather than
        /// through its setter, which avoids a setter ping-pong, and then raises both notifications.
        /// Setting this to false makes MapMarkupRecordPropertiesVisible true, and both bindings
        /// refresh.
        /// </summary>
        public bool MapMarkupDrawToolsVisible
        {
            get { return _MapMarkupDrawToolsVisible; }
            set
            {
                if (value != _MapMarkupDrawToolsVisible)
                {
                    _MapMarkupDrawToolsVisible = value;            

                    _MapMarkupRecordPropertiesVisible = !value;

                    OnPropertyChanged("MapMarkupDrawToolsVisible");

                    OnPropertyChanged("MapMarkupRecordPropertiesVisible");
                }

            }
        }

        bool _MapMarkupRecordPropertiesVisible;
        /// <summary>
        /// Mirror of MapMarkupDrawToolsVisible. Setting it true hides the draw tools, and both
        /// names are announced.
        /// </summary>
        public bool MapMarkupRecordPropertiesVisible
        {
            get { return _MapMarkupRecordPropertiesVisible; }
            set
            {
                if (value != _MapMarkupRecordPropertiesVisible)
                {
                    _MapMarkupRecordPropertiesVisible = value;

                    _MapMarkupDrawToolsVisible = !value;

                    OnPropertyChanged("MapMarkupDrawToolsVisible");

                    OnPropertyChanged("MapMarkupRecordPropertiesVisible");
                }

            }
        }

        bool _CopyButtonVisible;
        /// <summary>
        /// Defaults to false and only notifies on change.
        /// </summary>
        public bool CopyButtonVisible
        {
            get { return _CopyButtonVisible; }
            set
            {
                if (value != _CopyButtonVisible)
                {
                    _CopyButtonVisible = value;

                    OnPropertyChanged("CopyButtonVisible");
                }

            }
        }

        /// <summary>
        /// Suffix constant that starts with a space.
        /// </summary>
        const string COPY_POSTFIX = " (copy)";

        #endregion // Public Properties
    }
}
