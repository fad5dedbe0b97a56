// Stand-in for ArcGIS Runtime's descriptions of ArcGIS service layers: a feature layer's fields,
// types and relationships, as a geodatabase taken from the service records them.
using System.Collections.Generic;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Symbology;

namespace Esri.ArcGISRuntime.ArcGISServices
{
    public enum RelationshipCardinality
    {
        OneToOne,
        OneToMany,
        ManyToMany
    }

    public enum RelationshipRole
    {
        Origin,
        Destination
    }

    /// <summary>A relationship as one of its two tables sees it.</summary>
    public sealed class RelationshipInfo
    {
        internal RelationshipInfo(long id, string name, long relatedTableId, RelationshipRole role, RelationshipCardinality cardinality, string keyField)
        {
            Id = id;
            Name = name;
            RelatedTableId = relatedTableId;
            Role = role;
            Cardinality = cardinality;
            KeyField = keyField;
        }

        public long Id { get; }

        public string Name { get; }

        /// <summary>The service layer id of the table at the other end.</summary>
        public long RelatedTableId { get; }

        public RelationshipRole Role { get; }

        public RelationshipCardinality Cardinality { get; }

        /// <summary>This table's field that the relationship matches on.</summary>
        public string KeyField { get; }
    }

    /// <summary>How a layer's features are drawn; null where a geodatabase records no drawing info for its table.</summary>
    public sealed class DrawingInfo
    {
        internal DrawingInfo(Renderer renderer)
        {
            Renderer = renderer;
        }

        public Renderer Renderer { get; }
    }

    public sealed class ArcGISFeatureLayerInfo
    {
        internal ArcGISFeatureLayerInfo(long serviceLayerId, string serviceLayerName, string displayFieldName, string objectIdFieldName, string typeIdFieldName,
            IReadOnlyList<Field> fields, IReadOnlyList<FeatureType> featureTypes, IReadOnlyList<RelationshipInfo> relationshipInfos, DrawingInfo drawingInfo)
        {
            ServiceLayerId = serviceLayerId;
            ServiceLayerName = serviceLayerName;
            DisplayFieldName = displayFieldName;
            ObjectIdFieldName = objectIdFieldName;
            TypeIdFieldName = typeIdFieldName;
            Fields = fields;
            FeatureTypes = featureTypes;
            RelationshipInfos = relationshipInfos;
            DrawingInfo = drawingInfo;
        }

        public long ServiceLayerId { get; }

        public string ServiceLayerName { get; }

        public string DisplayFieldName { get; }

        public string ObjectIdFieldName { get; }

        public string TypeIdFieldName { get; }

        public IReadOnlyList<Field> Fields { get; }

        public IReadOnlyList<FeatureType> FeatureTypes { get; }

        public IReadOnlyList<RelationshipInfo> RelationshipInfos { get; }

        public DrawingInfo DrawingInfo { get; }
    }
}
