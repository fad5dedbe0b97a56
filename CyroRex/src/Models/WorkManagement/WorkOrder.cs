/*
 * Models one work order for data binding. Most display properties raise a change notice only when
 * the new value differs. The work feature collection also announces HasWorkFeatures on every
 * change. Setting WorkOrderJSONFieldValues parses the text with Json.NET into WorkOrderJsonObject.
 * The constructor wires the collection handler, and the WorkFeatures accessors rewire it whenever
 * the collection is replaced. DisposeWorkFeatures swaps in a fresh collection, while
 * UnloadWorkFeatures empties the current one in place.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Data;
using CyroRex.ViewModels;
using static CyroRex.Components.ApplicationManager;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrder : NotifyBase, IDisposable
    {

        #region Constructors
        /// <summary>
        /// Hooks the handler to the collection made by the field initializer, so HasWorkFeatures
        /// notices work before WorkFeatures is ever assigned.
        /// </summary>
        public WorkOrder() : base(string.Empty)
        {
            _workFeatures.CollectionChanged += _workFeatures_CollectionChanged;
        }
        #endregion

        #region WorkOrder Stats

        private short _statusCode;
        public short StatusCode
        {
            get { return _statusCode; }
            set
            {
                if (_statusCode != value)
                {
                    _statusCode = value;
                    OnPropertyChanged(nameof(StatusCode));
                }
            }
        }

        /// <summary>
        /// Starts as an empty dictionary rather than null, so callers can add counts without a null
        /// check.
        /// </summary>
        public Dictionary<short, long> WorkCodeCounts { get; set; } = new Dictionary<short, long>();


        public bool WorkFeatureStatsLoaded { get; set; }

        private string _workOrderJSONFieldValues;
        public string WorkOrderJSONFieldValues
        {
            get { return _workOrderJSONFieldValues; }
            set
            {
                if (_workOrderJSONFieldValues != value)
                {
                    _workOrderJSONFieldValues = value;
                    OnPropertyChanged(nameof(WorkOrderJSONFieldValues));
                }
                // Parsing runs on every non-empty set, even when the text is unchanged, so
                // WorkOrderJsonObject is rebuilt each time. Null or empty text leaves the previous
                // object in place. Malformed JSON makes DeserializeObject throw after the field
                // and its notice have already changed.
                if (!String.IsNullOrEmpty(value))
                {
                    WorkOrderJsonObject = JsonConvert.DeserializeObject(value);
                }
            }
        }


        private string _countText = string.Empty;
        public string CountText
        {
            get { return _countText; }
            set
            {
                if (_countText != value)
                {
                    _countText = value;
                    OnPropertyChanged(nameof(CountText));
                }
            }
        }
        #endregion

        #region WorkOrder Properties
        public long ObjectId { get; set; }

        public Guid GlobalId { get; set; }

        public Feature GeodatabaseFeature { get; set; }

        public bool GeodatabaseDownloadRequired { get; set; }

        public Geometry Geometry { get; set; }

        public string AreaDescription { get; set; }

        public string WorkOrderTypeUnits { get; set; }

        public DateTime? CreationDate { get; set; }

        public string DistrictName { get; set; }

        #region StatusList

        public DateTime? StartDate { get; set; }

        public DateTime? FinishDate { get; set; }

        public DateTime? ScheduledStartDate { get; set; }

        public DateTime? ScheduledFinishDate { get; set; }

        #endregion
        
        public bool NecessaryDataDownloaded { get; set; }

        public bool IncludeCompletedWorkFeatures { get; set; }// Loading completed features might be expensive

        public bool WorkFeaturesLoaded { get; set; }

        /// <summary>
        /// Reads through the WorkFeatures getter and is recomputed on each read; its change notice
        /// comes from the collection handler, not from this property.
        /// </summary>
        public bool HasWorkFeatures => WorkFeatures.Any();

        /// <summary>
        /// Starts as an empty collection with the handler hooked by the constructor; the
        /// WorkFeatures accessors rehook the handler whenever they replace it.
        /// </summary>
        private ObservableCollection<WorkFeature> _workFeatures = new ObservableCollection<WorkFeature>();
        public ObservableCollection<WorkFeature> WorkFeatures
        {
            get
            {
                // Builds a replacement collection on first access after it was cleared to null.
                // The replacement also gets the HasWorkFeatures handler.
                if (_workFeatures == null)
                {
                    _workFeatures = new ObservableCollection<WorkFeature>();
                    _workFeatures.CollectionChanged += _workFeatures_CollectionChanged;

                }
                return _workFeatures;
            }
            set
            {
                // This is a reference comparison, so assigning the same instance raises nothing.
                // Otherwise the handler moves from the old collection to the new one, and the old
                // collection stops raising HasWorkFeatures.
                if (_workFeatures != value)
                {
                    if (_workFeatures != null)
                        _workFeatures.CollectionChanged -= _workFeatures_CollectionChanged;
                    // Null is replaced by a new empty collection, so the field is never left null
                    // by a set, and the handler is always attached to whatever is stored.
                    _workFeatures = value ?? new ObservableCollection<WorkFeature>();
                    _workFeatures.CollectionChanged += _workFeatures_CollectionChanged;
                    OnPropertyChanged(nameof(WorkFeatures));
                }
            }
        }


        /// <summary>
        /// Fires on any add, remove, replace, move or reset of the current collection and sends
        /// HasWorkFeatures, so bindings re-read the Any() result.
        /// </summary>
        private void _workFeatures_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("HasWorkFeatures");
        }


        // WorkOrderTypeGlobalIDs
        public Guid WorkOrderTypeGlobalID { get; set; }

        private string _workOrderTypeDisplayField1;
        public string WorkOrderTypeDisplayField1
        {
            get { return _workOrderTypeDisplayField1; }
            set
            {
                if (_workOrderTypeDisplayField1 != value)
                {
                    _workOrderTypeDisplayField1 = value;
                    OnPropertyChanged(nameof(WorkOrderTypeDisplayField1));
                }
            }
        }

        private string _workOrderTypeDisplayField2;
        public string WorkOrderTypeDisplayField2
        {
            get { return _workOrderTypeDisplayField2; }
            set
            {
                if (_workOrderTypeDisplayField2 != value)
                {
                    _workOrderTypeDisplayField2 = value;
                    OnPropertyChanged(nameof(WorkOrderTypeDisplayField2));
                }
            }
        }

        private string _workOrderTypeDisplayField3;
        public string WorkOrderTypeDisplayField3
        {
            get { return _workOrderTypeDisplayField3; }
            set
            {
                if (_workOrderTypeDisplayField3 != value)
                {
                    _workOrderTypeDisplayField3 = value;
                    OnPropertyChanged(nameof(WorkOrderTypeDisplayField3));
                }
            }
        }


        private string _workOrderDisplayFieldValue1;
        public string WorkOrderDisplayFieldValue1
        {
            get { return _workOrderDisplayFieldValue1; }
            set
            {
                if (_workOrderDisplayFieldValue1 != value)
                {
                    _workOrderDisplayFieldValue1 = value;
                    OnPropertyChanged(nameof(WorkOrderDisplayFieldValue1));
                }
            }
        }

        private string _workOrderDisplayFieldValue2;
        public string WorkOrderDisplayFieldValue2
        {
            get { return _workOrderDisplayFieldValue2; }
            set
            {
                if (_workOrderDisplayFieldValue2 != value)
                {
                    _workOrderDisplayFieldValue2 = value;
                    OnPropertyChanged(nameof(WorkOrderDisplayFieldValue2));
                }
            }
        }

        private string _workOrderDisplayFieldValue3;
        public string WorkOrderDisplayFieldValue3
        {
            get { return _workOrderDisplayFieldValue3; }
            set
            {
                if (_workOrderDisplayFieldValue3 != value)
                {
                    _workOrderDisplayFieldValue3 = value;
                    OnPropertyChanged(nameof(WorkOrderDisplayFieldValue3));
                }
            }
        }

        private string _workOrderTypeDescription;
        public string WorkOrderTypeDescription
        {
            get { return _workOrderTypeDescription; }
            set
            {
                if (_workOrderTypeDescription != value)
                {
                    _workOrderTypeDescription = value;
                    OnPropertyChanged(nameof(WorkOrderTypeDescription));
                }
            }
        }

        private string _WorkOrderTypeName;
        public string WorkOrderTypeName
        {
            get { return _WorkOrderTypeName; }
            set
            {
                if (_WorkOrderTypeName != value)
                {
                    _WorkOrderTypeName = value;
                    OnPropertyChanged(nameof(WorkOrderTypeName));
                }
            }
        }

        #endregion

        #region Additional Properties
        public string SourceWorkId { get; set; }
        public string CompletedBy { get; set; }
        public string StatusDescription { get; set; }

        /// <summary>
        /// Holds the untyped Json.NET result set by WorkOrderJSONFieldValues; assigning it directly
        /// does not change the JSON string.
        /// </summary>
        public object WorkOrderJsonObject { get; set; }

        //A semicolon-delimited list of usernames, to be assigned to the work order
        public string AssignmentList { get; set; }

        public bool IsFullyLoaded { get; set; }

        public bool IsAdhoc { get; set; }

        public Guid ParentWorkOrderGlobalID { get; set; }
        #endregion

        #region Settings

        /// <summary>
        /// These capability flags have internal setters, so only this assembly sets them; this
        /// class only stores them.
        /// </summary>
        public bool IsWorkOrderTypeCanComplete { get; internal set; }

        #region IsCompleteWorkOrderEnabled

        /// <summary>
        /// Separate from IsWorkOrderTypeCanComplete and raises a change notice, so its bound state
        /// can change while the type flag stays as set.
        /// </summary>
        private bool _isCompleteWorkOrderEnabled;
        public bool IsCompleteWorkOrderEnabled
        {
            get { return _isCompleteWorkOrderEnabled; }
            set
            {
                if (_isCompleteWorkOrderEnabled != value)
                {
                    _isCompleteWorkOrderEnabled = value;
                    OnPropertyChanged(nameof(IsCompleteWorkOrderEnabled));
                }
            }
        }

        #endregion

        /// <summary>
        /// Read-only field that really has no meaning anymore because we can no longer
        /// delete this field
        /// </summary>
        public bool IsEnabled => true;

        public bool IsWorkOrderTypeCanCreateAdHocWorkOrder { get; internal set; }

        public bool IsWorkOrderTypeCanCreateChildWorkOrders { get; internal set; }

        public bool IsWorkOrderTypeCanAddWorkFeatureToCompletedWork { get; internal set; }

        #endregion

        /// <summary>
        /// The match is a case-insensitive test for the user name in quotes, as the list holds
        /// each name ("crew1"), so a user name inside a longer name does not count. An empty user
        /// name or list gives false.
        /// </summary>
        public bool IsAssignedToCurrentUser
        {
            get
            {
				bool returnValue = false;
				// Read from the session on every get, so the result follows the current user name
				// without resetting the work order.
				string userName = SessionManager.UserName;
				string assignmentList = AssignmentList;
				if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(assignmentList))
				{
					// Both sides are lowercased before the search. With a list of "Crew1";"Crew2"
					// and the user name crew1, the list contains the quoted "crew1", which gives
					// true. The user name crew finds no quoted "crew" and gives false.
					returnValue = assignmentList.ToLower().Contains("\"" + userName.ToLower() + "\"");
				}
				return returnValue;
            }
        }

        /// <summary>
        /// Set only from inside this assembly; this class never reads it.
        /// </summary>
        public WorkManagementToolViewModel Parent { get; internal set; }

        /// <summary>
        /// Leaves the order with a fresh empty collection, not null. The clear runs with the
        /// handler detached, so it raises no HasWorkFeatures notice. Assigning null then goes
        /// through the setter, which creates a new collection, hooks the handler and raises a
        /// WorkFeatures notice. Bindings that still hold the old instance see it emptied.
        /// </summary>
        public void DisposeWorkFeatures()
        {
            // See if there are Work Features; if so, shut it down
            if (WorkFeatures == null)
                return;
            // Detach the "had work feature" update
            _workFeatures.CollectionChanged -= _workFeatures_CollectionChanged;
            // Force a clear
            WorkFeatures.Clear();
            // Reset the collection
            WorkFeatures = null;
            // Mark this item is not having the WorkFeatures loaded
            WorkFeaturesLoaded = false;
        }

        public DateTime? LastUpdatedDateTime { get; set; }
        #region IDisposable Support

        /// <summary>
        /// Releases only the work feature collection. The order keeps a fresh empty collection
        /// afterward and stays usable, so calling this is not final.
        /// </summary>
        public void Dispose()
        {

            DisposeWorkFeatures();

        }

        /// <summary>
        /// Empties the existing collection in place, keeping its instance and handler, so the clear
        /// does raise HasWorkFeatures. Unlike DisposeWorkFeatures it raises no WorkFeatures notice.
        /// Both methods set WorkFeaturesLoaded to false.
        /// </summary>
        public void UnloadWorkFeatures()
        {
            if (_workFeatures != null)
            {
                _workFeatures.Clear();
            }

            WorkFeaturesLoaded = false;

        }

        #endregion
    }
}
