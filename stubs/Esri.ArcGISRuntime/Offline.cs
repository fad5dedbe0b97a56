// Stand-in for ArcGIS Runtime's offline tasks: generating and syncing geodatabases through a
// sync-enabled feature service. The service is not rebuilt: it cannot be reached, so the task
// fails to load, its requests fail and its sync jobs end Failed.
using System;
using System.Collections.Generic;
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

    /// <summary>Sends a geodatabase's edits to its service and brings the service's back; the first request to the service fails.</summary>
    public sealed class SyncGeodatabaseJob : Job<IReadOnlyList<SyncLayerResult>>
    {
        readonly Uri serviceUri;

        internal SyncGeodatabaseJob(Uri serviceUri)
        {
            this.serviceUri = serviceUri;
        }

        private protected override Task<IReadOnlyList<SyncLayerResult>> WorkAsync()
        {
            return Task.FromException<IReadOnlyList<SyncLayerResult>>(Unreachable.Service(serviceUri));
        }
    }

    /// <summary>Makes a geodatabase of the service's layers on the server and downloads it to a path.</summary>
    public sealed class GenerateGeodatabaseJob : Job<Data.Geodatabase>
    {
        readonly Uri serviceUri;
        readonly string geodatabasePath;

        internal GenerateGeodatabaseJob(Uri serviceUri, string geodatabasePath)
        {
            this.serviceUri = serviceUri;
            this.geodatabasePath = geodatabasePath;
        }

        /// <summary>The job as JSON: where the geodatabase goes, and where the server offers it (unset until it does).</summary>
        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(new { generateGeodatabaseJob = new { geodatabasePath, serverDownloadUrl = (string)null } });
        }

        private protected override Task<Data.Geodatabase> WorkAsync()
        {
            return Task.FromException<Data.Geodatabase>(Unreachable.Service(serviceUri));
        }
    }

    /// <summary>A sync-enabled feature service; it loads by reading the service's description.</summary>
    public sealed class GeodatabaseSyncTask : Loadable
    {
        readonly Uri serviceUri;

        GeodatabaseSyncTask(Uri serviceUri, Credential credential)
        {
            this.serviceUri = serviceUri;
            Credential = credential;
        }

        /// <summary>The credential that signs the task's requests.</summary>
        public Credential Credential { get; }

        /// <summary>What the service says of itself, read on load; the service cannot be reached, so it stays unset.</summary>
        public ArcGISFeatureServiceInfo ServiceInfo { get; }

        /// <summary>A loaded task for the service; the credential would sign its requests, but the first one fails.</summary>
        public static async Task<GeodatabaseSyncTask> CreateAsync(Uri serviceUri, Credential credential)
        {
            var task = new GeodatabaseSyncTask(serviceUri, credential);
            await task.LoadAsync().ConfigureAwait(false);
            return task;
        }

        protected override Task OnLoadAsync()
        {
            return Task.FromException(Unreachable.Service(serviceUri));
        }

        public Task<GenerateGeodatabaseParameters> CreateDefaultGenerateGeodatabaseParametersAsync(Geometry.Geometry areaOfInterest)
        {
            return Task.FromException<GenerateGeodatabaseParameters>(Unreachable.Service(serviceUri));
        }

        public Task<SyncGeodatabaseParameters> CreateDefaultSyncGeodatabaseParametersAsync(Data.Geodatabase geodatabase)
        {
            return Task.FromException<SyncGeodatabaseParameters>(Unreachable.Service(serviceUri));
        }

        public GenerateGeodatabaseJob GenerateGeodatabase(GenerateGeodatabaseParameters parameters, string pathToGeodatabase)
        {
            return new GenerateGeodatabaseJob(serviceUri, pathToGeodatabase);
        }

        public SyncGeodatabaseJob SyncGeodatabase(SyncGeodatabaseParameters syncParameters, Data.Geodatabase geodatabase)
        {
            return new SyncGeodatabaseJob(serviceUri);
        }

        public Task UnregisterGeodatabaseAsync(Data.Geodatabase geodatabase)
        {
            return Task.FromException(Unreachable.Service(serviceUri));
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
