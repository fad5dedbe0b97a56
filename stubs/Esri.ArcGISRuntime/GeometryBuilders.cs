// Stand-in for ArcGIS Runtime's geometry builders: mutable parts, polylines and envelopes that
// make immutable geometries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Esri.ArcGISRuntime.Geometry
{
    /// <summary>The points of one path, which can be changed while it is being built.</summary>
    public class Part : IEnumerable<Segment>
    {
        internal readonly List<MapPoint> points;

        public Part(IEnumerable<MapPoint> points, SpatialReference spatialReference)
        {
            var list = points.ToList();
            SpatialReference = spatialReference ?? list.FirstOrDefault()?.SpatialReference;
            this.points = list.Select(p => p.WithSpatialReference(SpatialReference)).ToList();
        }

        public Part(IEnumerable<Segment> segments, SpatialReference spatialReference) : this(Segment.PointsOf(segments), spatialReference ?? Segment.SpatialReferenceOf(segments))
        {
        }

        public SpatialReference SpatialReference { get; }

        public IReadOnlyList<MapPoint> Points => points.AsReadOnly();

        public int PointCount => points.Count;

        public MapPoint StartPoint => points.FirstOrDefault();

        public MapPoint EndPoint => points.LastOrDefault();

        public void SetPoint(int index, MapPoint point)
        {
            points[index] = point.WithSpatialReference(SpatialReference);
        }

        public IEnumerator<Segment> GetEnumerator()
        {
            for (int i = 0; i + 1 < points.Count; i++)
                yield return new Segment(points[i], points[i + 1]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PolylineBuilder
    {
        readonly List<Part> parts = new List<Part>();

        public PolylineBuilder(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        public PolylineBuilder(Polyline polyline) : this(polyline.SpatialReference)
        {
            AddParts(polyline.Parts);
        }

        public SpatialReference SpatialReference { get; }

        public IReadOnlyList<Part> Parts => parts.AsReadOnly();

        public bool IsEmpty => parts.All(p => p.PointCount == 0);

        public void AddPart(IEnumerable<Segment> segments)
        {
            parts.Add(new Part(Segment.PointsOf(segments), SpatialReference));
        }

        public void AddParts(IEnumerable<IEnumerable<Segment>> parts)
        {
            foreach (var part in parts)
                AddPart(part);
        }

        public Polyline ToGeometry()
        {
            return new Polyline(parts.Select(p => p.Points), SpatialReference);
        }
    }

    public class EnvelopeBuilder
    {
        NetTopologySuite.Geometries.Envelope envelope;

        /// <summary>Starts from an envelope; without one the builder is empty and takes its extent from the first union.</summary>
        public EnvelopeBuilder(Envelope envelope)
        {
            SpatialReference = envelope?.SpatialReference;
            this.envelope = envelope == null || envelope.IsEmpty ? new NetTopologySuite.Geometries.Envelope() : new NetTopologySuite.Geometries.Envelope(envelope.XMin, envelope.XMax, envelope.YMin, envelope.YMax);
        }

        public EnvelopeBuilder(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
            envelope = new NetTopologySuite.Geometries.Envelope(xMin, xMax, yMin, yMax);
        }

        public SpatialReference SpatialReference { get; private set; }

        /// <summary>Grows to take in another envelope, projected to this one's spatial reference.</summary>
        public void UnionOf(Envelope other)
        {
            if (other == null || other.IsEmpty)
                return;
            if (envelope.IsNull && SpatialReference == null)
                SpatialReference = other.SpatialReference;
            var projected = SpatialReference == null ? other : GeometryEngine.Project(other, SpatialReference).Extent;
            envelope.ExpandToInclude(projected.XMin, projected.YMin);
            envelope.ExpandToInclude(projected.XMax, projected.YMax);
        }

        /// <summary>Scales the width and height by a factor about the centre.</summary>
        public void Expand(double factor)
        {
            if (envelope.IsNull)
                return;
            var center = envelope.Centre;
            double halfWidth = envelope.Width * factor / 2, halfHeight = envelope.Height * factor / 2;
            envelope = new NetTopologySuite.Geometries.Envelope(center.X - halfWidth, center.X + halfWidth, center.Y - halfHeight, center.Y + halfHeight);
        }

        public Envelope ToGeometry()
        {
            return Envelope.FromNts(envelope, SpatialReference);
        }
    }
}
