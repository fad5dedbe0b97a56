using Esri.ArcGISRuntime.Location;
using Essentials = Xamarin.Essentials;

namespace CyroRex.Components.GPS
{
    /// <summary>
    /// Has no members of its own. Subclasses supply the LocationDataSource start and stop
    /// overrides.
    /// </summary>
    public abstract class SerialPortGpsLocationProvider : LocationDataSource
    {
    }
}
