// Stand-in for ArcGIS Runtime's feature service tables: no feature service is reached from this
// host, so loading one fails as an unreachable service would and nothing is ever held from it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;

namespace Esri.ArcGISRuntime.Data
{
    public class ServiceFeatureTable : ArcGISFeatureTable
    {
        readonly Uri uri;

        public ServiceFeatureTable(Uri uri)
        {
            this.uri = uri;
        }

        public Credential Credential { get; set; }

        /// <summary>Nothing is ever fetched from the service, so no feature is held locally.</summary>
        public override long NumberOfFeatures => 0;

        protected override Task OnLoadAsync()
        {
            return Task.FromException(Unreachable());
        }

        public async Task<FeatureQueryResult> PopulateFromServiceAsync(QueryParameters parameters, bool clearCache, IEnumerable<string> outFields)
        {
            await LoadAsync().ConfigureAwait(false);
            throw Unreachable();
        }

        Exception Unreachable()
        {
            return new HttpRequestException("The feature service at " + uri + " could not be reached.");
        }

        internal override Geometry.Envelope QueryExtent() => null;

        internal override IReadOnlyList<Feature> Query(QueryParameters parameters, CancellationToken cancellationToken) => throw Unreachable();

        internal override void Add(IReadOnlyList<Feature> features) => throw Unreachable();

        internal override void Update(IReadOnlyList<Feature> features) => throw Unreachable();

        internal override void Delete(IReadOnlyList<Feature> features) => throw Unreachable();
    }
}
