/*
 * Contract for turning an ArcGIS RuntimeImage into a Xamarin.Forms ImageSource.
 */
using Esri.ArcGISRuntime.UI;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.Interfaces
{
    public interface ISymbolSource
    {
        Task<ImageSource> GetSymbolSource(RuntimeImage ri);
    }
}
