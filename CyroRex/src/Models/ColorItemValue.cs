/*
 * A selectable color entry that pairs a Xamarin.Forms Color with its hex text; only Selected
 * raises a change notification.
 */
using Xamarin.Forms;

namespace CyroRex.Models
{
    public class ColorItemValue : NotifyBase
    {
        private bool _selected;

        public Color Color { get; set ; }
        public string ColorHex { get; set; }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // Setting the same value again raises nothing, which keeps bound views from
                // redrawing needlessly.
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        public ColorItemValue() : base("")
        {

        }
    }
}
