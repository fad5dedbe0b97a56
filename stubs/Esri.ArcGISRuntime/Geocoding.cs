// Stand-in for ArcGIS Runtime's geocoding. A geocode service cannot be reached; a locator file is
// a plain text list of addresses, one a line: street, city, state, ZIP, longitude and latitude
// (WGS 84), separated by commas. Searches match the words of a text against the addresses' words.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Internal;

namespace Esri.ArcGISRuntime.Tasks.Geocoding
{
    public class GeocodeParameters
    {
        public int MaxResults { get; set; }

        public double MinScore { get; set; }

        public string CountryCode { get; set; }

        public MapPoint PreferredSearchLocation { get; set; }

        public SpatialReference OutputSpatialReference { get; set; }
    }

    public class ReverseGeocodeParameters
    {
        public double MaxDistance { get; set; }

        public int MaxResults { get; set; }

        public SpatialReference OutputSpatialReference { get; set; }

        public IList<string> ResultAttributeNames { get; } = new List<string>();
    }

    public sealed class GeocodeResult
    {
        internal GeocodeResult(IReadOnlyDictionary<string, object> attributes, MapPoint displayLocation)
        {
            Attributes = attributes;
            DisplayLocation = displayLocation;
        }

        public IReadOnlyDictionary<string, object> Attributes { get; }

        public MapPoint DisplayLocation { get; }
    }

    /// <summary>An address the locator suggests for a text, by its matched address.</summary>
    public sealed class SuggestResult
    {
        internal SuggestResult(string label)
        {
            Label = label;
        }

        internal string Label { get; }
    }

    public sealed class LocatorInfo
    {
        internal LocatorInfo()
        {
        }
    }

    /// <summary>A locator, from a geocode service's address or a locator file's path.</summary>
    public sealed class LocatorTask : Loadable
    {
        readonly Uri uri;
        readonly List<Address> addresses = new List<Address>();

        internal LocatorTask(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>What the locator says of itself, set when it loads.</summary>
        public LocatorInfo LocatorInfo { get; private set; }

        public static async Task<LocatorTask> CreateAsync(Uri uri)
        {
            var task = new LocatorTask(uri);
            await task.LoadAsync().ConfigureAwait(false);
            return task;
        }

        /// <summary>Reads the locator file's addresses; a service cannot be reached.</summary>
        protected override Task OnLoadAsync()
        {
            if (!uri.IsFile)
                return Task.FromException(Unreachable.Service(uri));
            foreach (string line in File.ReadAllLines(uri.LocalPath))
            {
                string[] fields = line.Split(',');
                if (fields.Length != 6 || !double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude) || !double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude))
                    return Task.FromException(new ArcGISException($"The locator {uri.OriginalString} cannot be read: \"{line}\" is not street, city, state, ZIP, longitude, latitude."));
                addresses.Add(new Address(fields.Take(4).Select(f => f.Trim()).ToArray(), new MapPoint(longitude, latitude, SpatialReferences.Wgs84)));
            }
            LocatorInfo = new LocatorInfo();
            return Task.CompletedTask;
        }

        /// <summary>The addresses sharing words with the text, best first; the score is the share of their words in common (100 when all are).</summary>
        public Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(string searchText)
        {
            var words = Words(searchText);
            IReadOnlyList<GeocodeResult> results = addresses
                .Select(a => (Address: a, Score: 100.0 * a.Words.Intersect(words).Count() / a.Words.Union(words).Count()))
                .Where(m => m.Score > 0)
                .OrderByDescending(m => m.Score)
                .Select(m => new GeocodeResult(new Dictionary<string, object>(m.Address.Attributes) { ["Score"] = m.Score }, m.Address.Location))
                .ToList();
            return Task.FromResult(results);
        }

        /// <summary>The matches scoring at least the minimum score, at most the maximum count of them (all when 0), in the output spatial reference.</summary>
        public async Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(string searchText, GeocodeParameters parameters)
        {
            var results = (await GeocodeAsync(searchText).ConfigureAwait(false)).Where(r => (double)r.Attributes["Score"] >= parameters.MinScore);
            if (parameters.MaxResults > 0)
                results = results.Take(parameters.MaxResults);
            return results.Select(r => parameters.OutputSpatialReference == null ? r : new GeocodeResult(r.Attributes, (MapPoint)GeometryEngine.Project(r.DisplayLocation, parameters.OutputSpatialReference))).ToList();
        }

        public Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(SuggestResult suggestResult) => GeocodeAsync(suggestResult.Label);

        /// <summary>The addresses in which every word of the text begins a word, as typing goes.</summary>
        public Task<IReadOnlyList<SuggestResult>> SuggestAsync(string searchText)
        {
            var words = Words(searchText);
            IReadOnlyList<SuggestResult> suggestions = addresses
                .Where(a => words.All(w => a.Words.Any(aw => aw.StartsWith(w, StringComparison.Ordinal))))
                .Select(a => new SuggestResult((string)a.Attributes["Match_addr"]))
                .ToList();
            return Task.FromResult(suggestions);
        }

        /// <summary>The nearest addresses within the distance (metres on the ellipsoid), nearest first, with the attributes asked ("*" for all).</summary>
        public Task<IReadOnlyList<GeocodeResult>> ReverseGeocodeAsync(MapPoint location, ReverseGeocodeParameters parameters)
        {
            IReadOnlyList<GeocodeResult> results = addresses
                .Select(a => (Address: a, Distance: GeometryEngine.DistanceGeodetic(location, a.Location, LinearUnits.Meters, AngularUnits.Degrees, GeodeticCurveType.Geodesic).Distance))
                .Where(m => m.Distance <= parameters.MaxDistance)
                .OrderBy(m => m.Distance)
                .Take(parameters.MaxResults)
                .Select(m => new GeocodeResult(
                    m.Address.Attributes.Where(a => parameters.ResultAttributeNames.Contains("*") || parameters.ResultAttributeNames.Contains(a.Key)).ToDictionary(a => a.Key, a => a.Value),
                    (MapPoint)GeometryEngine.Project(m.Address.Location, parameters.OutputSpatialReference)))
                .ToList();
            return Task.FromResult(results);
        }

        static string[] Words(string text)
        {
            return new string(text.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        }

        /// <summary>An address of the locator file, its attributes and its place.</summary>
        sealed class Address
        {
            public Address(string[] fields, MapPoint location)
            {
                Attributes = new Dictionary<string, object>
                {
                    ["Match_addr"] = $"{fields[0]}, {fields[1]}, {fields[2]} {fields[3]}",
                    ["Street"] = fields[0],
                    ["City"] = fields[1],
                    ["State"] = fields[2],
                    ["ZIP"] = fields[3]
                };
                Words = LocatorTask.Words((string)Attributes["Match_addr"]);
                Location = location;
            }

            public Dictionary<string, object> Attributes { get; }

            public string[] Words { get; }

            public MapPoint Location { get; }
        }
    }
}
