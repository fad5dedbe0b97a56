/*
 * Carries one map feature picked for ad hoc work: its layer, geometry, attributes, ids, a Graphic
 * and work order references. IsChecked raises PropertyChanged only when its value actually
 * changes.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CyroRex.Models.WorkManagement
{
    public class AdhocWorkFeature
    {
        private bool _isChecked;

        public string LayerName { get; set; }
        public string DisplayField { get; set; }
        public FeatureLayer FeatureLayer { get; set; }
        public Geometry Geometry { get; set; }
        public IDictionary<string, object> AssetAttributes { get; set; }
        public Guid GlobalId { get; set; }
        public int ObjectId { get; set; }
        public string AssetKey { get; set; }
        public Graphic Feature { get; set; }
        /// <summary>
        /// Setting the same value returns early, so listeners hear only real changes.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;

                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
        /// <summary>
        /// These work order references have internal setters, so only code in the same assembly can
        /// fill them.
        /// </summary>
        public WorkOrder WorkOrder { get; internal set; }
        public WorkOrderType WorkOrderType { get; internal set; }
        public WorkOrderTaskType WorkOrderTaskType { get; internal set; }
        public string AreaDescription { get; set; }
        public string FeatureClassName { get; internal set; }
        public WorkOrderFeatureClassRef WorkOrderFeatureClassRef { get; internal set; }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the null-conditional call does nothing; subclasses can override this
        /// to hook every change.
        /// </summary>
        protected virtual void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
