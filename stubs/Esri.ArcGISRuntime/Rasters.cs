// Stand-in for ArcGIS Runtime's rasters: a raster is a file on the device; it loads when the
// file is there. Its pixels are not read, since nothing is drawn on this host.
using System.IO;
using System.Threading.Tasks;

namespace Esri.ArcGISRuntime.Rasters
{
    public class Raster : Loadable
    {
        readonly string path;

        public Raster(string path)
        {
            this.path = path;
        }

        protected override Task OnLoadAsync()
        {
            if (!File.Exists(path))
                return Task.FromException(new FileNotFoundException("The raster file was not found.", path));
            return Task.CompletedTask;
        }
    }
}
