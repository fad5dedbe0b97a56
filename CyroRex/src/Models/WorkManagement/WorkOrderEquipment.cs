/*
 * Holds one piece of equipment with its cost, rate, make, hours, units and dates. It also carries
 * two collections of the same type for projected and actual cost lines, so entries can nest.
 */
using System;
using System.Collections.ObjectModel;

namespace CyroRex.Models.WorkManagement
{
    public class WorkOrderEquipment
    {
        #region Properties

        public string EquipmentID { get; set; }

        public string Description { get; set; }

        public double UnitCost { get; set; }

        public string RateType { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public double HoursRequired { get; set; }

        public double UnitsRequired { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime FinishDate { get; set; }

        public int EquipmentCostID { get; set; }

        /// <summary>
        /// Both collections start empty, so items can be added without creating them first; the
        /// same holds at every nested level.
        /// </summary>
        public ObservableCollection<WorkOrderEquipment> WorkOrderEquipmentProjectedCost =
            new ObservableCollection<WorkOrderEquipment>();

        public ObservableCollection<WorkOrderEquipment> WorkOrderEquipmentActualCost =
            new ObservableCollection<WorkOrderEquipment>();

        #endregion
    }
}
