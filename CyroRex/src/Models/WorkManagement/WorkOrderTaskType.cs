/*
 * Describes one task type of a work order type: geometry for new features, segmenting and GPS
 * breadcrumb settings, editing permissions and query fields. Setting JsonConfig to new, non-empty
 * text parses it with Json.NET into JsonConfigSettings. GpsBreadcrumbIntervalType derives the
 * breadcrumb mode from the two interval settings, with time taking precedence over distance. The
 * class raises its own PropertyChanged event, and only JsonConfig raises it.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using CyroRex.Components;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderTaskType
    {

        #region Properties

        public Guid GlobalId { get; set; }

        public Guid WorkOrderTypeGlobalId { get; set; }

        public string WOTaskType { get; set; }

        public string Description { get; set; }

        public string NewFeatureGeometryType { get; set; }

        public string NewFeatureDisplayValue { get; set; }

        public bool PreCreateFeatures { get; set; }

        public bool DoSegment { get; set; }
        public double SegmentDistanceMeters { get; set; }

        public bool DoBreadcrumb { get; set; }
        public bool GpsBreadcrumbByDefault { get; set; }

        public int BreadcrumbTimeIntervalSeconds { get; set; }

        public double BreadrumbDistanceIntervalMeters { get; set; }

        public bool CenterMapOnLastBreadcrumb { get; set; }

        public bool PromptForEquipmentId { get; set; }

        public bool EditMultipleFeatures { get; set; }

        public bool CompleteMultipleFeatures { get; set; }

        public bool UseExternalAttachmentApp { get; set; }
        public bool AutoReverseGeocode { get; set; }

        public bool CanAddWorkFeatures { get; set; }

        public bool CanMoveWorkFeatures { get; set; }

        public bool CanDeleteWorkFeatures { get; set; }

        public bool CanEditCompletedWork { get; set; }

        public bool AttributePanelOpen { get; set; }

        public bool OneClickComplete { get; set; }

        public string UseQueryQueryString { get; set; }

        public string IdQueryField { get; set; }

        public string SortField { get; set; }

        public bool CanAddWorkAssets { get; set; }

        public bool AutoCompletePatrolSegments { get; set; }

        private string _JsonConfig;
        public string JsonConfig
        {
            get { return _JsonConfig; }
            set
            {
                if (_JsonConfig != value)
                {
                    _JsonConfig = value;
                    OnPropertyChanged(nameof(JsonConfig));
                    // Parsing happens only when the text has changed and is non-empty. Setting
                    // null or empty keeps the previous JsonConfigSettings, and malformed JSON
                    // throws from DeserializeObject after the field and its notice have already
                    // changed.
                    if (!String.IsNullOrEmpty(value))
                    {
                        // Json.NET builds the settings through their parameterless constructor, so
                        // keys missing from the JSON keep the class's initializer defaults.
                        JsonConfigSettings = JsonConvert.DeserializeObject<WorkOrderTaskTypeJsonConfigSettings>(value);
                    }
                }
            }
        }

        /// <summary>
        /// Null until JsonConfig receives non-empty text; the public setter also lets callers
        /// replace it directly without touching JsonConfig.
        /// </summary>
        public WorkOrderTaskTypeJsonConfigSettings JsonConfigSettings { get; set; }

        public EFEnums.GpsBreadcrumbIntervalType GpsBreadcrumbIntervalType
        {
            get 
            {
                // Time wins when both intervals are set. With 30 seconds and 10 meters the result
                // is Time. With 0 seconds and 10 meters it is Distance. When neither value is
                // above zero, including negative values, the result is None.
                EFEnums.GpsBreadcrumbIntervalType intervalType = EFEnums.GpsBreadcrumbIntervalType.None;

                //If breadcrumbs must respect a time interval, then intervalType is Time
                if (BreadcrumbTimeIntervalSeconds >0)
                {
                    intervalType = EFEnums.GpsBreadcrumbIntervalType.Time;

                    //If not using the time interval for breadcrumbs, check if using the distance interval instead
                    // and return type as distance
                }
                else if (BreadrumbDistanceIntervalMeters >0)
                {
                    intervalType = EFEnums.GpsBreadcrumbIntervalType.Distance;
                }
                return intervalType;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
       
        protected virtual void OnPropertyChanged(string propName)
        {
            var handler = PropertyChanged;
            // The null-conditional call skips raising the event when no handler is attached.
            handler?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

    }
}
