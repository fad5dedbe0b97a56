/*
 * Holds one address entry of a search row and raises change notifications so bound views stay
 * current. Each setter returns early when the new value equals the current one, so PropertyChanged
 * fires only on a real change and carries that property's name. Setting AddressText also clears
 * LocationPoint, so a point resolved for earlier text is not left paired with new text. The city,
 * state and zip labels are fixed strings with no backing fields.
 */
using Esri.ArcGISRuntime.Geometry;

namespace CyroRex.Models
{
    public class AddressSearchItem : NotifyBase
    {
        /// <summary>
        /// FromAddress is pinned to 0 and the others follow as 1 to 5, so a new item's
        /// TypeOfAddress starts as FromAddress because its field defaults to 0.
        /// </summary>
        public enum AddressType { FromAddress=0, ToAddress, StopAddress, CityPartOfAddress, StatePartOfAddress, ZipPartOfAddress }
        private string _addressLabel;
        private bool _isReadOnly;
        private string _addressText;
        private MapPoint _locationPoint;
        private AddressType _addressType;
        /// <summary>
        /// Starts true, so an item can be removed unless a caller sets it false.
        /// </summary>
        private bool _isRemovable = true;
        private long _id;

        public string CityLabel { get { return "City:"; } }
        public string StateLabel { get { return "State:"; } }
        public string ZipLabel { get { return "Zip:"; } }
        public string AddressLabel
        {
            get { return _addressLabel; }
            set
            {
                if (_addressLabel == value) return;
                _addressLabel = value;
                OnPropertyChanged("AddressLabel");
            }
        }
        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                if (_isReadOnly == value) return;
                _isReadOnly = value;
                OnPropertyChanged("IsReadOnly");
            }
        }

        public string AddressText
        {
            get { return _addressText; }
            set
            {
                if (_addressText == value) return;
                _addressText = value;
                OnPropertyChanged("AddressText");
                // This runs after the AddressText event, so handlers of that event still see the
                // old point. The LocationPoint event then fires only if a point was set.
                LocationPoint = null;
            }
        }
        public MapPoint LocationPoint
        {
            get { return _locationPoint; }
            set
            {
                if (_locationPoint == value) return;
                _locationPoint = value;
                OnPropertyChanged("LocationPoint");
            }
        }

        public AddressType TypeOfAddress
        {
            get { return _addressType; }
            set
            {
                if (_addressType == value) return;
                _addressType = value;
                OnPropertyChanged("TypeOfAddress");
            }
        }
        /// <summary>
        /// This object is removable from the search row
        /// </summary>
        public bool IsRemovable
        {
            get { return _isRemovable; }
            set
            {
                if (_isRemovable == value) return;
                _isRemovable = value;
                OnPropertyChanged("IsRemovable");
            }
        }
        public long ID
        {
            get { return _id; }
            set
            {
                if (_id == value) return;
                _id = value;
                OnPropertyChanged("ID");
            }
        }
        /// <summary>
        /// Passes an empty instance name, and NotifyBase records the instance in MemoryCheck under
        /// its type name and that name.
        /// </summary>
        public AddressSearchItem() : base("") { }
    }
}
