/*
 * Holds a work order type's settings and turns its field-definition JSON into a list of JSONField
 * entries. Setting WorkOrderFieldJSON to a new value raises a PropertyChanged notice and, when the
 * text is not empty, replaces JsonFields with the parsed list.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderType
    {


        #region Backing Fields

        private string _workOrderFieldJSON;

        #endregion


        #region Properties
        public Guid GlobalId { get; set; }
        public string WOType { get; set; }

        public string Description { get; set; }

        public string Units { get; set; }

        public string AreaFeatureClassName { get; set; }

        public string AreaDefinitionQuery { get; set; }

        public string DisplayField1 { get; set; }

        public string DisplayField2 { get; set; }

        public string DisplayField3 { get; set; }

        public string CreationType { get; set; }

        public bool CanCreateAdHocWorkOrder { get; set; }
        public bool CanCreateChildWorkOrders { get; set; }
        public bool CanComplete { get; set; }

        public bool AutoSaveStartDate { get; set; }
        public bool AutoSaveEndDate { get; set; }
        public bool DisableWorkPriorToStartDate { get; set; }

        /// <summary>
        /// Assigning JsonFields directly raises no notice and leaves WorkOrderFieldJSON unchanged.
        /// </summary>
        public List<JSONField> JsonFields { get; set; }

        public WorkOrderTypeSettings JsonConfig { get; set; }
        /// <summary>
        /// Setting null or empty text still stores it and notifies, but keeps the earlier
        /// JsonFields. Invalid JSON makes the setter throw after the value is stored and the notice
        /// is raised.
        /// </summary>
        public string WorkOrderFieldJSON
        {
            get { return _workOrderFieldJSON; }
            set
            {
                if (_workOrderFieldJSON != value)
                {
                    _workOrderFieldJSON = value;
                    OnPropertyChanged("WorkOrderFieldJSON");
                    if (!string.IsNullOrEmpty(value))
                    {
                        JsonFields = Newtonsoft.Json.JsonConvert.DeserializeObject<List<JSONField>>(value);
                    }
                }
            }
        }

        #endregion
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call means that raising a change with no handlers attached does
        /// nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Newtonsoft honours DataContract, so only DataMember properties are read. JSON keys such
        /// as fieldNameCol map onto them by name, ignoring case by default.
        /// </summary>
        [DataContract]
        public class JSONField
        {
            [DataMember]
            public int objectId { get; set; }
            [DataMember]
            public string fieldNameCol { get; set; }
            [DataMember]
            public string fieldTypeCol { get; set; }
            [DataMember]
            public string fieldLengthCol { get; set; }
            [DataMember]
            public bool isEditableCol { get; set; }
            [DataMember]
            public string enumeratedTypeCol { get; set; }


        }
    }
}
