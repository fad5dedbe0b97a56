/*
 * Bindable work order model holding a call id, number, coordinates, geometry, type and an
 * assign-task flag. Each setter raises PropertyChanged only when the value actually changes. Every
 * instance takes a sequence ID from the shared ApplicationManager counter when constructed, so IDs
 * follow creation order.
 */
using CyroRex.Components;
using Esri.ArcGISRuntime.Geometry;

namespace CyroRex.Models.ClickIntegration
{
    public class ClickWorkOrder : NotifyBase
    {
        private long m_ID;
        public ClickWorkOrder() : base("")
        {
            // Post-increment stores the counter's current value and then advances it; for example,
            // with the counter at 7 this order gets ID 7 and the next one gets 8.
            m_ID = ApplicationManager.UniqueIdCounter++;
        }

        /// <summary>
        /// Read-only: the ID is fixed at construction and cannot be reassigned.
        /// </summary>
        public long ID
        {
            get
            {
                return m_ID;
            }
        }
        
        private string m_CallID;
        public string CallID
        {
            get { return m_CallID; }
            set
            {
                if (m_CallID == value) { return; }
                m_CallID = value;
                OnPropertyChanged("CallID");
            }
        }

        private string m_Number;
        public string Number
        {
            get { return m_Number; }
            set
            {
                if (m_Number == value) { return; }
                m_Number = value;
                OnPropertyChanged("Number");
            }
        }

        private double m_Latitude;
        public double Latitude
        {
            get { return m_Latitude; }
            set
            {
                // Exact double comparison, so any differing coordinate, however small, counts as a
                // change and notifies.
                if (m_Latitude == value) { return; }
                m_Latitude = value;
                OnPropertyChanged("Latitude");
            }
        }

        private double m_Longitude;
        public double Longitude
        {
            get { return m_Longitude; }
            set
            {
                if (m_Longitude == value) { return; }
                m_Longitude = value;
                OnPropertyChanged("Longitude");
            }
        }

        private Geometry m_Geometry;
        public Geometry Geometry
        {
            get { return m_Geometry; }
            set
            {
                if (m_Geometry == value) { return; }
                m_Geometry = value;
                OnPropertyChanged("Geometry");
            }
        }

        private string m_Type;
        public string Type
        {
            get { return m_Type; }
            set
            {
                if (m_Type == value) { return; }
                m_Type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Starts false, so a new work order is not an assign task until this is set.
        /// </summary>
        private bool m_IsAssignTask = false;
        public bool IsAssignTask
        {
            get { return m_IsAssignTask; }
            set
            {
                if (m_IsAssignTask == value) { return; }
                m_IsAssignTask = value;
                OnPropertyChanged("IsAssignTask");
            }
        }
    }
}
