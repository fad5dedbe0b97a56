// Stand-in for ArcGIS Runtime's symbology: symbols and renderers; a swatch is an image of the
// symbol's size, blank, since nothing is drawn on this host.
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.UI;

namespace Esri.ArcGISRuntime.Symbology
{
    public abstract class Symbol
    {
        /// <summary>The swatch's size in device-independent pixels.</summary>
        internal virtual int SwatchSize => 20;

        public Task<RuntimeImage> CreateSwatchAsync(double screenDpi)
        {
            int pixels = (int)System.Math.Ceiling(SwatchSize * screenDpi / 96);
            return Task.FromResult(new RuntimeImage(RuntimeImage.BlankPng(pixels, pixels)));
        }
    }

    public abstract class Renderer
    {
        public abstract Symbol GetSymbol(GeoElement geoElement, bool overrideSymbol);
    }
}
