// Stand-in for ArcGIS Runtime's offline tasks: generating and syncing geodatabases through a
// sync-enabled feature service, asked over HTTP. The service makes a geodatabase of the layers and
// area asked and offers it for download (createReplica); a sync sends it the device's geodatabase
// and takes in the changes it sends back (synchronizeReplica).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Internal;
using Esri.ArcGISRuntime.Security;

namespace Esri.ArcGISRuntime.Tasks.Offline
{
    public enum SyncDirection
    {
        None,
        Download,
        Upload,
        Bidirectional
    }

    public enum AttachmentSyncDirection
    {
        Upload,
        Bidirectional
    }

    public enum SyncModel
    {
        Layer
    }

    public class GenerateLayerOption
    {
        public GenerateLayerOption()
        {
        }

        public GenerateLayerOption(long layerId)
        {
            LayerId = layerId;
        }

        public GenerateLayerOption(long layerId, bool includeRelated) : this(layerId)
        {
            IncludeRelated = includeRelated;
        }

        public GenerateLayerOption(long layerId, string whereClause) : this(layerId)
        {
            WhereClause = whereClause;
        }

        public long LayerId { get; set; }

        public bool IncludeRelated { get; set; }

        public bool UseGeometry { get; set; }

        internal string WhereClause { get; }
    }

    public class GenerateGeodatabaseParameters
    {
        public IList<GenerateLayerOption> LayerOptions { get; } = new List<GenerateLayerOption>();

        public SpatialReference OutSpatialReference { get; set; }

        public SyncModel SyncModel { get; set; }

        public bool ReturnAttachments { get; set; }

        public AttachmentSyncDirection AttachmentSyncDirection { get; set; }

        /// <summary>The area the layers that use the geometry are taken from.</summary>
        internal Geometry.Geometry Extent { get; set; }
    }

    public class SyncLayerOption
    {
        public SyncLayerOption(long layerId, SyncDirection syncDirection)
        {
            LayerId = layerId;
            SyncDirection = syncDirection;
        }

        internal long LayerId { get; }

        internal SyncDirection SyncDirection { get; }
    }

    public class SyncGeodatabaseParameters
    {
        public IList<SyncLayerOption> LayerOptions { get; } = new List<SyncLayerOption>();
    }

    public sealed class SyncLayerResult
    {
        internal SyncLayerResult(long layerId, string tableName, IReadOnlyList<Data.FeatureEditResult> editResults)
        {
            LayerId = layerId;
            TableName = tableName;
            EditResults = editResults;
        }

        public long LayerId { get; }

        public string TableName { get; }

        public IReadOnlyList<Data.FeatureEditResult> EditResults { get; }
    }

    /// <summary>Sends a geodatabase to its service with the layers to sync, and takes in the service's changes; a result for each layer.</summary>
    public sealed class SyncGeodatabaseJob : Job<IReadOnlyList<SyncLayerResult>>
    {
        readonly GeodatabaseSyncTask task;
        readonly SyncGeodatabaseParameters parameters;
        readonly Data.Geodatabase geodatabase;

        internal SyncGeodatabaseJob(GeodatabaseSyncTask task, SyncGeodatabaseParameters parameters, Data.Geodatabase geodatabase)
        {
            this.task = task;
            this.parameters = parameters;
            this.geodatabase = geodatabase;
        }

        private protected override async Task<IReadOnlyList<SyncLayerResult>> WorkAsync()
        {
            var layers = JsonSerializer.Serialize(parameters.LayerOptions.Select(o => new { id = o.LayerId, syncDirection = o.SyncDirection.ToString() }));
            var answer = await task.SendAsync("synchronizeReplica", ("replicaID", GeodatabaseSyncTask.ReplicaId(geodatabase)), ("syncLayers", layers),
                ("geodatabase", Convert.ToBase64String(geodatabase.ToBytes()))).ConfigureAwait(false);
            geodatabase.ApplySync(answer.GetProperty("changes"));
            return answer.GetProperty("layers").EnumerateArray().Select(layer => new SyncLayerResult(layer.GetProperty("id").GetInt64(), layer.GetProperty("name").GetString(),
                layer.GetProperty("editResults").EnumerateArray().Select(e => new Data.FeatureEditResult(e.GetProperty("objectId").GetInt64(), Guid.Parse(e.GetProperty("globalId").GetString()),
                    Enum.Parse<Data.EditOperation>(e.GetProperty("editOperation").GetString()), null)).ToList())).ToList();
        }
    }

    /// <summary>Makes a geodatabase of the service's layers on the server and downloads it to a path.</summary>
    public sealed class GenerateGeodatabaseJob : Job<Data.Geodatabase>
    {
        readonly GeodatabaseSyncTask task;
        readonly GenerateGeodatabaseParameters parameters;
        readonly string geodatabasePath;
        string serverDownloadUrl;

        internal GenerateGeodatabaseJob(GeodatabaseSyncTask task, GenerateGeodatabaseParameters parameters, string geodatabasePath)
        {
            this.task = task;
            this.parameters = parameters;
            this.geodatabasePath = geodatabasePath;
        }

        /// <summary>The job as JSON: where the geodatabase goes, and where the server offers it (unset until it does).</summary>
        public string ToJson()
        {
            return JsonSerializer.Serialize(new { generateGeodatabaseJob = new { geodatabasePath, serverDownloadUrl } });
        }

        private protected override async Task<Data.Geodatabase> WorkAsync()
        {
            var offered = await task.CreateReplicaAsync(parameters, false).ConfigureAwait(false);
            serverDownloadUrl = offered.GetProperty("responseUrl").GetString();
            return await GeodatabaseSyncTask.DownloadAsync(serverDownloadUrl, geodatabasePath).ConfigureAwait(false);
        }
    }

    /// <summary>A sync-enabled feature service; it loads by reading the service's description.</summary>
    public sealed class GeodatabaseSyncTask : Loadable
    {
        readonly Uri serviceUri;
        IReadOnlyList<long> layerIds;

        GeodatabaseSyncTask(Uri serviceUri, Credential credential)
        {
            this.serviceUri = serviceUri;
            Credential = credential;
        }

        /// <summary>The credential that signs the task's requests.</summary>
        public Credential Credential { get; }

        /// <summary>What the service says of itself, read on load.</summary>
        public ArcGISFeatureServiceInfo ServiceInfo { get; private set; }

        /// <summary>A loaded task for the service; the credential's token signs its requests.</summary>
        public static async Task<GeodatabaseSyncTask> CreateAsync(Uri serviceUri, Credential credential)
        {
            var task = new GeodatabaseSyncTask(serviceUri, credential);
            await task.LoadAsync().ConfigureAwait(false);
            return task;
        }

        protected override async Task OnLoadAsync()
        {
            var service = await SendAsync(null).ConfigureAwait(false);
            layerIds = service.GetProperty("layers").EnumerateArray().Concat(service.GetProperty("tables").EnumerateArray()).Select(l => l.GetProperty("id").GetInt64()).ToList();
            var extent = service.GetProperty("fullExtent");
            ServiceInfo = new ArcGISFeatureServiceInfo(extent.ValueKind == JsonValueKind.Null ? null : new Envelope(extent.GetProperty("xmin").GetDouble(), extent.GetProperty("ymin").GetDouble(),
                extent.GetProperty("xmax").GetDouble(), extent.GetProperty("ymax").GetDouble(), SpatialReference.Create(extent.GetProperty("spatialReference").GetProperty("wkid").GetInt32())));
        }

        /// <summary>A request to the service (or one of its operations) with the credential's token; an error it answers with is thrown.</summary>
        internal Task<JsonElement> SendAsync(string operation, params (string Name, string Value)[] parameters)
        {
            var uri = new Uri(serviceUri.AbsoluteUri.TrimEnd('/') + (operation == null ? string.Empty : "/" + operation));
            var token = ("token", (Credential as TokenCredential)?.Token);
            return operation == null ? ArcGISRest.GetAsync(uri, token) : ArcGISRest.PostAsync(uri, parameters.Append(token).ToArray());
        }

        /// <summary>
        /// Asks the service for a geodatabase of the layers, each with its where clause, the area in
        /// the service's spatial reference (latitudes beyond Web Mercator's reach cut to it), and
        /// the attachments when asked; only the data when it is not to be synced.
        /// </summary>
        internal Task<JsonElement> CreateReplicaAsync(GenerateGeodatabaseParameters parameters, bool dataOnly)
        {
            string area = null;
            if (parameters.Extent != null && ServiceInfo?.FullExtent != null)
            {
                var extent = parameters.Extent.Extent;
                if (extent.SpatialReference?.Wkid == 4326)
                    extent = new Envelope(extent.XMin, Math.Max(extent.YMin, -85.0511), extent.XMax, Math.Min(extent.YMax, 85.0511), extent.SpatialReference);
                var projected = GeometryEngine.Project(extent, ServiceInfo.FullExtent.SpatialReference).Extent;
                area = JsonSerializer.Serialize(new { xmin = projected.XMin, ymin = projected.YMin, xmax = projected.XMax, ymax = projected.YMax });
            }
            var layers = JsonSerializer.Serialize(parameters.LayerOptions.Select(o => new { id = o.LayerId, where = o.WhereClause, useGeometry = o.UseGeometry, includeRelated = o.IncludeRelated }));
            return SendAsync("createReplica", ("layers", layers), ("geometry", area), ("returnAttachments", parameters.ReturnAttachments ? "true" : "false"), ("dataOnly", dataOnly ? "true" : null));
        }

        /// <summary>The geodatabase the service offers at the address, downloaded to the path and opened.</summary>
        internal static async Task<Data.Geodatabase> DownloadAsync(string offered, string path)
        {
            using (var data = await ArcGISRest.GetStreamAsync(new Uri(offered)).ConfigureAwait(false))
            using (var file = File.Create(path))
                await data.CopyToAsync(file).ConfigureAwait(false);
            return await Data.Geodatabase.OpenAsync(path).ConfigureAwait(false);
        }

        /// <summary>The replica a geodatabase taken from a service was registered as.</summary>
        internal static string ReplicaId(Data.Geodatabase geodatabase)
        {
            return geodatabase.Scalar("SELECT replica_id FROM gdb_replica") as string ?? throw new ArcGISException(geodatabase.Path + " was not taken from a feature service.");
        }

        /// <summary>Every layer of the service, with the area given, in the area's spatial reference.</summary>
        public async Task<GenerateGeodatabaseParameters> CreateDefaultGenerateGeodatabaseParametersAsync(Geometry.Geometry areaOfInterest)
        {
            await LoadAsync().ConfigureAwait(false);
            var parameters = new GenerateGeodatabaseParameters { Extent = areaOfInterest, OutSpatialReference = areaOfInterest?.SpatialReference, SyncModel = SyncModel.Layer };
            foreach (long id in layerIds)
                parameters.LayerOptions.Add(new GenerateLayerOption(id) { UseGeometry = true });
            return parameters;
        }

        /// <summary>Each layer of the geodatabase, both ways.</summary>
        public Task<SyncGeodatabaseParameters> CreateDefaultSyncGeodatabaseParametersAsync(Data.Geodatabase geodatabase)
        {
            var parameters = new SyncGeodatabaseParameters();
            foreach (var table in geodatabase.GeodatabaseFeatureTables)
                parameters.LayerOptions.Add(new SyncLayerOption(table.ServiceLayerId, SyncDirection.Bidirectional));
            return Task.FromResult(parameters);
        }

        public GenerateGeodatabaseJob GenerateGeodatabase(GenerateGeodatabaseParameters parameters, string pathToGeodatabase)
        {
            return new GenerateGeodatabaseJob(this, parameters, pathToGeodatabase);
        }

        public SyncGeodatabaseJob SyncGeodatabase(SyncGeodatabaseParameters syncParameters, Data.Geodatabase geodatabase)
        {
            return new SyncGeodatabaseJob(this, syncParameters, geodatabase);
        }

        /// <summary>Tells the service to forget the geodatabase's replica.</summary>
        public Task UnregisterGeodatabaseAsync(Data.Geodatabase geodatabase)
        {
            return SendAsync("unRegisterReplica", ("replicaID", ReplicaId(geodatabase)));
        }
    }
}

namespace Esri.ArcGISRuntime.ArcGISServices
{
    public sealed class ArcGISFeatureServiceInfo
    {
        internal ArcGISFeatureServiceInfo(Envelope fullExtent)
        {
            FullExtent = fullExtent;
        }

        public Envelope FullExtent { get; }
    }
}
