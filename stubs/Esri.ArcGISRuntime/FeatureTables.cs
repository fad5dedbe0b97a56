// Stand-in for ArcGIS Runtime's feature service tables: a table of one layer of a feature service.
// It loads by taking the layer's description from the service, and each query asks the service for
// the rows its where clause selects (a geodatabase of that layer alone, only the data) and answers
// from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Tasks.Offline;

namespace Esri.ArcGISRuntime.Data
{
    public class ServiceFeatureTable : ArcGISFeatureTable
    {
        readonly Uri uri;
        GeodatabaseFeatureTable fetched;

        /// <summary>The table of the layer at the address: the service's address and the layer's id.</summary>
        public ServiceFeatureTable(Uri uri)
        {
            this.uri = uri;
        }

        public Credential Credential { get; set; }

        /// <summary>The features the last query fetched from the service.</summary>
        public override long NumberOfFeatures => fetched?.NumberOfFeatures ?? 0;

        protected override async Task OnLoadAsync()
        {
            var layer = await FetchAsync("1=2").ConfigureAwait(false);
            TableName = layer.TableName;
            DisplayName = layer.DisplayName;
            LayerInfo = layer.LayerInfo;
            GeometryType = layer.GeometryType;
            SpatialReference = layer.SpatialReference;
            GlobalIdField = layer.GlobalIdField;
            SubtypeField = layer.SubtypeField;
            FeatureSubtypes = layer.FeatureSubtypes;
            HasAttachments = layer.HasAttachments;
        }

        public Task<FeatureQueryResult> PopulateFromServiceAsync(QueryParameters parameters, bool clearCache, IEnumerable<string> outFields)
        {
            return QueryFeaturesAsync(parameters);
        }

        /// <summary>The layer's rows that the where clause selects, as the service hands them over; the ones fetched before are let go.</summary>
        async Task<GeodatabaseFeatureTable> FetchAsync(string whereClause)
        {
            string service = uri.AbsoluteUri.TrimEnd('/');
            var task = await GeodatabaseSyncTask.CreateAsync(new Uri(service.Substring(0, service.LastIndexOf('/'))), Credential).ConfigureAwait(false);
            var parameters = new GenerateGeodatabaseParameters();
            parameters.LayerOptions.Add(new GenerateLayerOption(long.Parse(service.Substring(service.LastIndexOf('/') + 1)), whereClause));
            var offered = await task.CreateReplicaAsync(parameters, true).ConfigureAwait(false);
            var geodatabase = await GeodatabaseSyncTask.DownloadAsync(offered.GetProperty("responseUrl").GetString(), Path.GetTempFileName()).ConfigureAwait(false);
            var table = geodatabase.GeodatabaseFeatureTables[0];
            await table.LoadAsync().ConfigureAwait(false);
            if (fetched != null)
            {
                fetched.Geodatabase.Close();
                File.Delete(fetched.Geodatabase.Path);
            }
            return fetched = table;
        }

        internal override Geometry.Envelope QueryExtent() => fetched?.QueryExtent();

        /// <summary>The features the service selects with the where clause, narrowed by the rest of the parameters.</summary>
        internal override IReadOnlyList<Feature> Query(QueryParameters parameters, CancellationToken cancellationToken)
        {
            var table = FetchAsync(parameters.WhereClause).GetAwaiter().GetResult();
            return table.Query(parameters.WithWhereClause(null), cancellationToken);
        }

        internal override void Add(IReadOnlyList<Feature> features) => throw ReadOnly();

        internal override void Update(IReadOnlyList<Feature> features) => throw ReadOnly();

        internal override void Delete(IReadOnlyList<Feature> features) => throw ReadOnly();

        NotSupportedException ReadOnly()
        {
            return new NotSupportedException("The app edits the service's features in its offline geodatabase; this table only reads them.");
        }
    }
}
