// Stand-in for ArcGIS Runtime's feature queries: what to find, how to order it and how much of it
// to return; the spatial tests hand on to NetTopologySuite.
using System.Collections.Generic;
using Esri.ArcGISRuntime.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace Esri.ArcGISRuntime.Data
{
    public enum SpatialRelationship
    {
        Intersects,
        Contains,
        EnvelopeIntersects
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public class OrderBy
    {
        public OrderBy()
        {
        }

        public OrderBy(string fieldName, SortOrder sortOrder)
        {
            FieldName = fieldName;
            SortOrder = sortOrder;
        }

        public string FieldName { get; set; }

        public SortOrder SortOrder { get; set; }
    }

    public class QueryParameters
    {
        /// <summary>An SQL condition on the table's columns, handed to the database as it is; empty for none.</summary>
        public string WhereClause { get; set; } = string.Empty;

        public Geometry.Geometry Geometry { get; set; }

        public SpatialRelationship SpatialRelationship { get; set; } = SpatialRelationship.Intersects;

        public bool ReturnGeometry { get; set; } = true;

        public SpatialReference OutSpatialReference { get; set; }

        public IList<OrderBy> OrderByFields { get; } = new List<OrderBy>();

        public IList<long> ObjectIds { get; } = new List<long>();

        /// <summary>At most this many features; 0 for all.</summary>
        public int MaxFeatures { get; set; }

        /// <summary>A copy of these parameters with another where clause.</summary>
        internal QueryParameters WithWhereClause(string whereClause)
        {
            var copy = new QueryParameters
            {
                WhereClause = whereClause,
                Geometry = Geometry,
                SpatialRelationship = SpatialRelationship,
                ReturnGeometry = ReturnGeometry,
                OutSpatialReference = OutSpatialReference,
                MaxFeatures = MaxFeatures
            };
            foreach (var orderBy in OrderByFields)
                copy.OrderByFields.Add(orderBy);
            foreach (var objectId in ObjectIds)
                copy.ObjectIds.Add(objectId);
            return copy;
        }

        /// <summary>Whether a feature's geometry stands in the asked relationship to the query geometry.</summary>
        internal static bool Relates(Nts.Geometry feature, Nts.Geometry query, SpatialRelationship relationship)
        {
            switch (relationship)
            {
                case SpatialRelationship.Contains:
                    return query.Contains(feature);
                case SpatialRelationship.EnvelopeIntersects:
                    return feature.EnvelopeInternal.Intersects(query.EnvelopeInternal);
                default:
                    return feature.Intersects(query);
            }
        }
    }
}
