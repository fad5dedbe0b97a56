/*
 * A selectable lookup row with code, description, cost and equipment details; only Selected
 * notifies binding through NotifyBase.
 */
using System;

namespace CyroRex.Models
{
    public class GenericLookupItem : NotifyBase
    {
        public Guid GlobalId { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public double UnitCost { get; set; }
        public string RateType { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }     
        public string HiddenValue { get; set; }
        /// <summary>
        /// A public field, so code that writes _Selected directly changes the value without raising
        /// any notification.
        /// </summary>
        public bool _Selected;
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                // A notification is raised only on a real change.
                if (_Selected != value)
                {
                    _Selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        public GenericLookupItem() : base("")
        {

        }
    }
}
