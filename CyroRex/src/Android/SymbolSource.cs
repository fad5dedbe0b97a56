/*
 * Converts an ArcGIS RuntimeImage to a Xamarin.Forms ImageSource by getting its Android bitmap and
 * wrapping it in a stream factory.
 */
using Android.Graphics;
using CyroRex.Interfaces;
using Esri.ArcGISRuntime.UI;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.SymbolSource))]
namespace CyroRex.Android
{
    public class SymbolSource : ISymbolSource
    {
        public async Task<ImageSource> GetSymbolSource(RuntimeImage ri)
        {
            Bitmap b = await ri.ToImageSourceAsync();

            Bitmap img = b;
            return ImageSource.FromStream(() =>
            {
                // Each time the factory runs, it encodes the bitmap as PNG into a new stream and
                // rewinds it so readers start at the first byte. PNG is lossless and ignores the
                // quality value.
                MemoryStream stream = new MemoryStream();
                img.Compress(Bitmap.CompressFormat.Png, 100, stream);
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            });
        }
    }
}
