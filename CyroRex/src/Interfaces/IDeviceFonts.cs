/*
 * Contract for listing the font family names a device offers.
 */
using System.Collections.ObjectModel;

namespace CyroRex.Interfaces
{
    public interface IDeviceFonts
    {
        ObservableCollection<string> GetFonts();
    }
}
