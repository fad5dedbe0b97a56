// Stand-in for ArcGIS Runtime's geocoding. Locators are not rebuilt: a geocode service cannot be
// reached and locator files are not read, so a locator fails to load and its searches fail.
using System;
using System.Collections.Generic;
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

    public sealed class SuggestResult
    {
        internal SuggestResult()
        {
        }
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

        internal LocatorTask(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>What the locator says of itself, read on load; no locator loads, so it stays unset.</summary>
        public LocatorInfo LocatorInfo { get; }

        public static async Task<LocatorTask> CreateAsync(Uri uri)
        {
            var task = new LocatorTask(uri);
            await task.LoadAsync().ConfigureAwait(false);
            return task;
        }

        protected override Task OnLoadAsync() => Task.FromException(Unavailable());

        public Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(string searchText) => Task.FromException<IReadOnlyList<GeocodeResult>>(Unavailable());

        public Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(SuggestResult suggestResult) => Task.FromException<IReadOnlyList<GeocodeResult>>(Unavailable());

        public Task<IReadOnlyList<SuggestResult>> SuggestAsync(string searchText) => Task.FromException<IReadOnlyList<SuggestResult>>(Unavailable());

        public Task<IReadOnlyList<GeocodeResult>> ReverseGeocodeAsync(MapPoint location, ReverseGeocodeParameters parameters) => Task.FromException<IReadOnlyList<GeocodeResult>>(Unavailable());

        /// <summary>The error the locator gives: a service cannot be reached, and a locator file cannot be read.</summary>
        Exception Unavailable()
        {
            if (uri.IsAbsoluteUri && !uri.IsFile)
                return Unreachable.Service(uri);
            return new ArcGISException($"The locator {uri.OriginalString} cannot be opened: locator files are not read on this host.");
        }
    }
}
