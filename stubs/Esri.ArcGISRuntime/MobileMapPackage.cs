// Stand-in for ArcGIS Runtime's mobile map package: a package file that this host does not read,
// so it fails to load (a missing file fails as missing) and holds no maps and no locator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Tasks.Geocoding;

namespace Esri.ArcGISRuntime.Mapping
{
    public class MobileMapPackage : Loadable
    {
        readonly string path;

        MobileMapPackage(string path)
        {
            this.path = path;
        }

        public IReadOnlyList<Map> Maps { get; } = new List<Map>();

        public LocatorTask LocatorTask => null;

        /// <summary>Opens and loads the package at a path.</summary>
        public static async Task<MobileMapPackage> OpenAsync(string path)
        {
            var package = new MobileMapPackage(path);
            await package.LoadAsync().ConfigureAwait(false);
            return package;
        }

        protected override Task OnLoadAsync()
        {
            if (!File.Exists(path))
                return Task.FromException(new FileNotFoundException("The mobile map package was not found.", path));
            return Task.FromException(new NotSupportedException("Mobile map packages are not read on this host: " + path));
        }
    }
}
