// Stand-in for ArcGIS Runtime's data API: features, the tables that hold them, their attachments
// and the results of editing them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Mapping;

namespace Esri.ArcGISRuntime.Data
{
    public interface GeoElement
    {
        Geometry.Geometry Geometry { get; set; }

        IDictionary<string, object> Attributes { get; }
    }

    /// <summary>A row of a feature table: its geometry and its attribute values by field name, in any case.</summary>
    public class Feature : GeoElement
    {
        internal Feature(FeatureTable featureTable, IEnumerable<KeyValuePair<string, object>> attributes, Geometry.Geometry geometry)
        {
            FeatureTable = featureTable;
            Geometry = geometry;
            foreach (var attribute in attributes)
                Attributes[attribute.Key] = attribute.Value;
        }

        public Geometry.Geometry Geometry { get; set; }

        public IDictionary<string, object> Attributes { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public FeatureTable FeatureTable { get; internal set; }

        public object GetAttributeValue(string fieldName)
        {
            return Attributes.TryGetValue(fieldName, out var value) ? value : null;
        }

        public void SetAttributeValue(string fieldName, object value)
        {
            Attributes[fieldName] = value;
        }

        public void SetAttributeValue(Field field, object value)
        {
            SetAttributeValue(field.Name, value);
        }
    }

    /// <summary>A feature of an ArcGIS feature table; attachments added or deleted are stored when the feature is.</summary>
    public class ArcGISFeature : Feature
    {
        internal ArcGISFeature(ArcGISFeatureTable featureTable, IEnumerable<KeyValuePair<string, object>> attributes, Geometry.Geometry geometry) : base(featureTable, attributes, geometry)
        {
        }

        internal List<Attachment> AddedAttachments { get; } = new List<Attachment>();

        internal List<Attachment> DeletedAttachments { get; } = new List<Attachment>();

        /// <summary>The stored attachments not deleted since, then those added since.</summary>
        public async Task<IReadOnlyList<Attachment>> GetAttachmentsAsync()
        {
            // In this stub only a feature whose table is a GeodatabaseFeatureTable can list its
            // attachments, and a feature of any other table fails this cast with an
            // InvalidCastException. ArcGIS Runtime also lists the attachments of features from
            // service feature tables.
            var table = (GeodatabaseFeatureTable)FeatureTable;
            var stored = await table.ReadAttachmentsAsync(this).ConfigureAwait(false);
            return stored.Where(a => DeletedAttachments.All(d => d.Id != a.Id)).Concat(AddedAttachments).ToList();
        }

        public Task<Attachment> AddAttachmentAsync(string name, string contentType, byte[] data)
        {
            var attachment = new Attachment(name, contentType, data);
            AddedAttachments.Add(attachment);
            return Task.FromResult(attachment);
        }

        public Task DeleteAttachmentsAsync(IEnumerable<Attachment> attachments)
        {
            foreach (var attachment in attachments.ToList())
            {
                if (!AddedAttachments.Remove(attachment))
                    DeletedAttachments.Add(attachment);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>A file attached to a feature; one not stored yet has the id -1.</summary>
    public sealed class Attachment
    {
        readonly GeodatabaseFeatureTable table;
        readonly byte[] data;

        internal Attachment(GeodatabaseFeatureTable table, long id, string name, string contentType, long size)
        {
            this.table = table;
            Id = id;
            Name = name;
            ContentType = contentType;
            Size = size;
        }

        internal Attachment(string name, string contentType, byte[] data)
        {
            this.data = data;
            Id = -1;
            Name = name;
            ContentType = contentType;
            Size = data.LongLength;
        }

        public long Id { get; internal set; }

        public string Name { get; }

        public string ContentType { get; }

        public long Size { get; }

        internal byte[] Data => data;

        public async Task<Stream> GetDataAsync()
        {
            var bytes = data ?? await table.ReadAttachmentDataAsync(Id).ConfigureAwait(false);
            return new MemoryStream(bytes, false);
        }
    }

    /// <summary>Features found by a query, in the order found.</summary>
    public sealed class FeatureQueryResult : IEnumerable<Feature>
    {
        readonly IReadOnlyList<Feature> features;

        internal FeatureQueryResult(IReadOnlyList<Feature> features)
        {
            this.features = features;
        }

        public IEnumerator<Feature> GetEnumerator()
        {
            return features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum EditOperation
    {
        Add,
        Update,
        Delete
    }

    /// <summary>The outcome of storing one edit of a feature.</summary>
    public sealed class FeatureEditResult
    {
        internal FeatureEditResult(long objectId, Guid globalId, EditOperation editOperation, Exception error)
        {
            ObjectId = objectId;
            GlobalId = globalId;
            EditOperation = editOperation;
            Error = error;
        }

        public long ObjectId { get; }

        public Guid GlobalId { get; }

        public EditOperation EditOperation { get; }

        public Exception Error { get; }

        public bool CompletedWithErrors => Error != null;
    }

    /// <summary>
    /// A loadable table of features, described once loaded by its layer info: queries and edits
    /// load it first, then hand on to the table's store through the internal members its kinds
    /// implement.
    /// </summary>
    public abstract class FeatureTable : Loadable
    {
        static readonly IReadOnlyList<Field> noFields = new List<Field>();

        public FeatureLayer FeatureLayer { get; internal set; }

        public string TableName { get; internal set; }

        public string DisplayName { get; internal set; }

        public ArcGISFeatureLayerInfo LayerInfo { get; internal set; }

        public IReadOnlyList<Field> Fields => LayerInfo?.Fields ?? noFields;

        public string ObjectIdField => LayerInfo?.ObjectIdFieldName;

        public Geometry.GeometryType GeometryType { get; internal set; } = Geometry.GeometryType.Unknown;

        public bool HasGeometry => GeometryType != Geometry.GeometryType.Unknown;

        internal Geometry.SpatialReference SpatialReference { get; set; }

        public abstract long NumberOfFeatures { get; }

        public Field GetField(string fieldName)
        {
            return Fields.FirstOrDefault(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A new feature with each attribute field present and empty, not in the table until added.</summary>
        public Feature CreateFeature()
        {
            var attributes = Fields.Where(f => f.FieldType != FieldType.Geometry).Select(f => new KeyValuePair<string, object>(f.Name, null));
            return NewFeature(attributes, null);
        }

        internal virtual Feature NewFeature(IEnumerable<KeyValuePair<string, object>> attributes, Geometry.Geometry geometry)
        {
            return new Feature(this, attributes, geometry);
        }

        public Task<FeatureQueryResult> QueryFeaturesAsync(QueryParameters parameters)
        {
            return QueryFeaturesAsync(parameters, CancellationToken.None);
        }

        public async Task<FeatureQueryResult> QueryFeaturesAsync(QueryParameters parameters, CancellationToken cancellationToken)
        {
            await LoadAsync().ConfigureAwait(false);
            var features = await Task.Run(() => Query(parameters, cancellationToken), cancellationToken).ConfigureAwait(false);
            return new FeatureQueryResult(features);
        }

        public async Task<long> QueryFeatureCountAsync(QueryParameters parameters)
        {
            await LoadAsync().ConfigureAwait(false);
            return await Task.Run(() => (long)Query(parameters, CancellationToken.None).Count).ConfigureAwait(false);
        }

        public Task AddFeatureAsync(Feature feature)
        {
            return AddFeaturesAsync(new[] { feature });
        }

        public async Task AddFeaturesAsync(IEnumerable<Feature> features)
        {
            await LoadAsync().ConfigureAwait(false);
            await Task.Run(() => Add(features.ToList())).ConfigureAwait(false);
        }

        public Task UpdateFeatureAsync(Feature feature)
        {
            return UpdateFeaturesAsync(new[] { feature });
        }

        public async Task UpdateFeaturesAsync(IEnumerable<Feature> features)
        {
            await LoadAsync().ConfigureAwait(false);
            await Task.Run(() => Update(features.ToList())).ConfigureAwait(false);
        }

        public Task DeleteFeatureAsync(Feature feature)
        {
            return DeleteFeaturesAsync(new[] { feature });
        }

        public async Task DeleteFeaturesAsync(IEnumerable<Feature> features)
        {
            await LoadAsync().ConfigureAwait(false);
            await Task.Run(() => Delete(features.ToList())).ConfigureAwait(false);
        }

        /// <summary>The extent of the table's features, or null when none has a geometry.</summary>
        internal abstract Geometry.Envelope QueryExtent();

        internal abstract IReadOnlyList<Feature> Query(QueryParameters parameters, CancellationToken cancellationToken);

        internal abstract void Add(IReadOnlyList<Feature> features);

        internal abstract void Update(IReadOnlyList<Feature> features);

        internal abstract void Delete(IReadOnlyList<Feature> features);
    }

    /// <summary>A table of an ArcGIS feature service or of a geodatabase taken from one.</summary>
    public abstract class ArcGISFeatureTable : FeatureTable
    {
        static readonly IReadOnlyList<FeatureType> noTypes = new List<FeatureType>();

        public string GlobalIdField { get; internal set; }

        public string TypeIdField => LayerInfo?.TypeIdFieldName;

        public IReadOnlyList<FeatureType> FeatureTypes => LayerInfo?.FeatureTypes ?? noTypes;

        public string SubtypeField { get; internal set; }

        public IReadOnlyList<FeatureSubtype> FeatureSubtypes { get; internal set; } = new List<FeatureSubtype>();

        public bool HasAttachments { get; internal set; }

        internal override Feature NewFeature(IEnumerable<KeyValuePair<string, object>> attributes, Geometry.Geometry geometry)
        {
            return new ArcGISFeature(this, attributes, geometry);
        }
    }
}
