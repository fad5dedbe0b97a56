/*
 * Carries extra layout data for a work order type, shaped for XmlSerializer, which writes
 * GridColumns as an array of Width elements and AdditionalFields as AdditionalField elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyroRex.Models.WorkManagement
{
    public class WorkAdditionalData
    {
        public Guid WorkOrderTypeGlobalID { get; set; }
        public string MaxHeight { get; set; }
        [XmlArray]
        [XmlArrayItem(ElementName="Width")]
        public List<string> GridColumns = new List<string>();
        [XmlArray]
        [XmlArrayItem(ElementName = "AdditionalField")]
        public List<WorkAdditionalField> AdditionalFields = new List<WorkAdditionalField>();
    }
}
