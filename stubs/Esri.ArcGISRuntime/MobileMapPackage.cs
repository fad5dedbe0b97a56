// Stand-in for ArcGIS Runtime's mobile map package. A package on this host is a zip of the other
// stand-ins' files: each geodatabase it holds is a map whose operational layers are the
// geodatabase's feature tables, in their order, each named by its table; the maps load with the
// package. A locator file (.loc) it holds is the package's locator, and the networks of a routing
// file (.network) are the transportation networks of each of its maps. Loading unpacks it afresh
// into a folder beside it, named for it with ".d" added; a missing file, or one that is not such a
// zip, fails to load.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Tasks.Geocoding;
using Esri.ArcGISRuntime.Tasks.NetworkAnalysis;

namespace Esri.ArcGISRuntime.Mapping
{
    public class MobileMapPackage : Loadable
    {
        readonly string path;
        readonly List<Map> maps = new List<Map>();

        MobileMapPackage(string path)
        {
            this.path = path;
        }

        /// <summary>One map for each geodatabase of the package, in the order of their paths in it.</summary>
        public IReadOnlyList<Map> Maps => maps;

        /// <summary>The locator of the package's first locator file, or null when it holds none.</summary>
        public LocatorTask LocatorTask { get; private set; }

        /// <summary>Opens and loads the package at a path.</summary>
        public static async Task<MobileMapPackage> OpenAsync(string path)
        {
            var package = new MobileMapPackage(path);
            await package.LoadAsync().ConfigureAwait(false);
            return package;
        }

        protected override async Task OnLoadAsync()
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The mobile map package was not found.", path);
            string folder = path + ".d";
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ZipFile.ExtractToDirectory(path, folder);
            string[] Files(string extension) => Directory.GetFiles(folder, "*" + extension, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();

            var networks = Files(".network").SelectMany(f => File.ReadAllLines(f).Select(l => new TransportationNetworkDataset(f, l.Split(',')[0].Trim()))).ToList();
            foreach (string file in Files(".geodatabase"))
            {
                var geodatabase = await Geodatabase.OpenAsync(file).ConfigureAwait(false);
                var map = new Map { TransportationNetworks = networks };
                foreach (var table in geodatabase.GeodatabaseFeatureTables)
                    map.OperationalLayers.Add(new FeatureLayer(table) { Name = table.TableName });
                await map.LoadAsync().ConfigureAwait(false);
                maps.Add(map);
            }
            string locator = Files(".loc").FirstOrDefault();
            if (locator != null)
                LocatorTask = await LocatorTask.CreateAsync(new Uri(locator)).ConfigureAwait(false);
        }
    }
}
