// Stand-in for ArcGIS Runtime's geometry API: immutable geometries in a spatial reference;
// the computations hand on to NetTopologySuite and projection to ProjNET (WGS 84, Web Mercator
// and the WGS 84 UTM zones).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using Nts = NetTopologySuite.Geometries;

namespace Esri.ArcGISRuntime.Geometry
{
    /// <summary>
    /// Imitates ArcGIS Runtime geometries that keep their points and spatial reference. Each shape
    /// turns into NetTopologySuite geometry through ToNts for computation, and FromNts turns
    /// results back. Map rebuilds a shape in another spatial reference by mapping its coordinates,
    /// and ToJson writes ArcGIS JSON, with each subclass supplying its coordinate members through
    /// WriteJson.
    /// </summary>
    public enum GeometryType
    {
        Point,
        Envelope,
        Polyline,
        Polygon,
        Multipoint,
        Unknown
    }

    public sealed class SpatialReference : IEquatable<SpatialReference>
    {
        public SpatialReference(int wkid)
        {
            Wkid = wkid == 102100 ? 3857 : wkid;
        }

        public int Wkid { get; }

        /// <summary>
        /// Only wkid 4326 counts as geographic in this stub, whereas ArcGIS Runtime reports any
        /// geographic coordinate system, such as 4269, as geographic.
        /// </summary>
        public bool IsGeographic => Wkid == 4326;

        public static SpatialReference Create(int wkid)
        {
            return new SpatialReference(wkid);
        }

        internal static SpatialReference CreateFromCore(SpatialReference core)
        {
            return core;
        }

        public bool IsEqual(SpatialReference other)
        {
            return Equals(other);
        }

        public bool Equals(SpatialReference other)
        {
            return other != null && other.Wkid == Wkid;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SpatialReference);
        }

        public override int GetHashCode()
        {
            return Wkid;
        }

        public override string ToString()
        {
            return "wkid " + Wkid;
        }

        /// <summary>The ProjNET coordinate system, for the references this host can project between.</summary>
        internal CoordinateSystem CoordinateSystem
        {
            get
            {
                // Any wkid other than 4326, 3857 or a WGS 84 UTM zone throws here, whereas ArcGIS
                // Runtime can project between many more coordinate systems.
                switch (Wkid)
                {
                    case 4326:
                        return GeographicCoordinateSystem.WGS84;
                    case 3857:
                        return ProjectedCoordinateSystem.WebMercator;
                    case int north when north > 32600 && north <= 32660:
                        return ProjectedCoordinateSystem.WGS84_UTM(north - 32600, true);
                    case int south when south > 32700 && south <= 32760:
                        return ProjectedCoordinateSystem.WGS84_UTM(south - 32700, false);
                    default:
                        throw new ArgumentException("Projection to or from " + this + " is not supported.");
                }
            }
        }
    }

    public static class SpatialReferences
    {
        public static SpatialReference Wgs84 { get; } = new SpatialReference(4326);

        public static SpatialReference WebMercator { get; } = new SpatialReference(3857);
    }

    public abstract class Geometry
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();

        protected Geometry(SpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        public SpatialReference SpatialReference { get; }

        public abstract GeometryType GeometryType { get; }

        public abstract bool IsEmpty { get; }

        public virtual bool HasZ => false;

        /// <summary>
        /// Always false in this stub, whereas ArcGIS Runtime reports true for geometries that hold
        /// curve segments such as arcs or Bézier curves.
        /// </summary>
        public virtual bool HasCurves => false;

        public virtual Envelope Extent => Envelope.FromNts(ToNts().EnvelopeInternal, SpatialReference);

        internal Geometry CoreGeometry => this;

        /// <summary>Whether the other geometry is of the same type and spatial reference, with the same coordinates.</summary>
        public bool IsEqual(Geometry other)
        {
            return other != null && other.GeometryType == GeometryType && Equals(other.SpatialReference, SpatialReference)
                && ToNts().EqualsExact(other.ToNts());
        }

        /// <summary>The geometry in the ArcGIS JSON geometry format.</summary>
        public string ToJson()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    WriteJson(writer);
                    if (SpatialReference != null)
                    {
                        writer.WriteStartObject("spatialReference");
                        writer.WriteNumber("wkid", SpatialReference.Wkid);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>Writes the members of the JSON object that hold the coordinates.</summary>
        internal abstract void WriteJson(Utf8JsonWriter writer);

        internal static void WriteJsonPoints(Utf8JsonWriter writer, IEnumerable<MapPoint> points, bool hasZ)
        {
            writer.WriteStartArray();
            foreach (var point in points)
            {
                writer.WriteStartArray();
                writer.WriteNumberValue(point.X);
                writer.WriteNumberValue(point.Y);
                if (hasZ)
                    writer.WriteNumberValue(point.HasZ ? point.Z : 0);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }

        /// <summary>The geometry as NetTopologySuite's, for the computations that hand on to it.</summary>
        internal abstract Nts.Geometry ToNts();

        /// <summary>A geometry of this one's type with each coordinate mapped.</summary>
        internal abstract Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference);

        internal static Geometry FromNts(Nts.Geometry geometry, SpatialReference spatialReference)
        {
            switch (geometry)
            {
                case null:
                    return null;
                case Nts.Point p:
                    return p.IsEmpty ? null : MapPoint.FromCoordinate(p.Coordinate, spatialReference);
                case Nts.MultiPoint mp:
                    return new Multipoint(mp.Coordinates.Select(c => MapPoint.FromCoordinate(c, spatialReference)), spatialReference);
                case Nts.LineString ls:
                    return new Polyline(new[] { ls.Coordinates.Select(c => MapPoint.FromCoordinate(c, spatialReference)) }, spatialReference);
                case Nts.MultiLineString mls:
                    return new Polyline(mls.Geometries.Select(g => g.Coordinates.Select(c => MapPoint.FromCoordinate(c, spatialReference))), spatialReference);
                case Nts.Polygon _:
                case Nts.MultiPolygon _:
                    var rings = new List<IEnumerable<MapPoint>>();
                    for (int i = 0; i < geometry.NumGeometries; i++)
                    {
                        var polygon = (Nts.Polygon)geometry.GetGeometryN(i);
                        if (polygon.IsEmpty)
                            continue;
                        rings.Add(Ring(polygon.ExteriorRing, spatialReference));
                        rings.AddRange(polygon.InteriorRings.Select(r => Ring(r, spatialReference)));
                    }
                    return new Polygon(rings, spatialReference);
                case Nts.GeometryCollection collection:
                    if (collection.IsEmpty)
                        return null;
                    var dimension = collection.Geometries.Max(g => g.Dimension);
                    return FromNts(Factory.BuildGeometry(collection.Geometries.Where(g => g.Dimension == dimension)).Union(), spatialReference);
                default:
                    throw new ArgumentException("Unsupported geometry " + geometry.GeometryType);
            }
        }

        /// <summary>A ring without the closing point, as parts of polygons hold them.</summary>
        static IEnumerable<MapPoint> Ring(LineString ring, SpatialReference spatialReference)
        {
            return ring.Coordinates.Take(ring.NumPoints - 1).Select(c => MapPoint.FromCoordinate(c, spatialReference));
        }
    }

    public class MapPoint : Geometry
    {
        public MapPoint(double x, double y) : this(x, y, null)
        {
        }

        public MapPoint(double x, double y, SpatialReference spatialReference) : this(x, y, double.NaN, spatialReference)
        {
        }

        public MapPoint(double x, double y, double z, SpatialReference spatialReference) : base(spatialReference)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public override bool HasZ => !double.IsNaN(Z);

        public override GeometryType GeometryType => GeometryType.Point;

        public override bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);

        public override Envelope Extent => new Envelope(X, Y, X, Y, SpatialReference);

        internal MapPoint CorePoint => this;

        internal static MapPoint CreateFromCore(MapPoint core)
        {
            return core;
        }

        internal static MapPoint CreateFromCore(MapPoint core, bool hasSpatialReference, SpatialReference spatialReference)
        {
            return core == null || hasSpatialReference || spatialReference == null ? core : new MapPoint(core.X, core.Y, core.Z, spatialReference);
        }

        /// <summary>Whether the other point is in the same spatial reference with each coordinate within the tolerance.</summary>
        public bool Equals(MapPoint other, double tolerance)
        {
            return other != null && Equals(other.SpatialReference, SpatialReference)
                && Math.Abs(other.X - X) <= tolerance && Math.Abs(other.Y - Y) <= tolerance
                && (!HasZ || !other.HasZ || Math.Abs(other.Z - Z) <= tolerance);
        }

        internal MapPoint WithSpatialReference(SpatialReference spatialReference)
        {
            return Equals(SpatialReference, spatialReference) ? this : new MapPoint(X, Y, Z, spatialReference);
        }

        internal Coordinate ToCoordinate()
        {
            return HasZ ? new CoordinateZ(X, Y, Z) : new Coordinate(X, Y);
        }

        internal static MapPoint FromCoordinate(Coordinate c, SpatialReference spatialReference)
        {
            return new MapPoint(c.X, c.Y, c.Z, spatialReference);
        }

        internal override Nts.Geometry ToNts()
        {
            return Factory.CreatePoint(ToCoordinate());
        }

        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference)
        {
            return map(this);
        }

        internal override void WriteJson(Utf8JsonWriter writer)
        {
            if (IsEmpty)
            {
                writer.WriteNull("x");
                return;
            }
            writer.WriteNumber("x", X);
            writer.WriteNumber("y", Y);
            if (HasZ)
                writer.WriteNumber("z", Z);
        }

        public override string ToString()
        {
            return $"MapPoint[X={X}, Y={Y}{(HasZ ? ", Z=" + Z : "")}, {SpatialReference}]";
        }
    }

    public class Envelope : Geometry
    {
        public Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference) : base(spatialReference)
        {
            XMin = Math.Min(xMin, xMax);
            YMin = Math.Min(yMin, yMax);
            XMax = Math.Max(xMin, xMax);
            YMax = Math.Max(yMin, yMax);
        }

        public Envelope(MapPoint corner1, MapPoint corner2) : this(corner1.X, corner1.Y, corner2.X, corner2.Y, corner1.SpatialReference)
        {
        }

        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }

        public double Width => XMax - XMin;

        public double Height => YMax - YMin;

        public override GeometryType GeometryType => GeometryType.Envelope;

        public override bool IsEmpty => double.IsNaN(XMin) || double.IsNaN(YMin);

        public override Envelope Extent => this;

        public MapPoint GetCenter()
        {
            return new MapPoint((XMin + XMax) / 2, (YMin + YMax) / 2, SpatialReference);
        }

        internal static Envelope FromNts(Nts.Envelope envelope, SpatialReference spatialReference)
        {
            return envelope.IsNull ? new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, spatialReference) : new Envelope(envelope.MinX, envelope.MinY, envelope.MaxX, envelope.MaxY, spatialReference);
        }

        internal IEnumerable<MapPoint> Corners()
        {
            yield return new MapPoint(XMin, YMin, SpatialReference);
            yield return new MapPoint(XMin, YMax, SpatialReference);
            yield return new MapPoint(XMax, YMax, SpatialReference);
            yield return new MapPoint(XMax, YMin, SpatialReference);
        }

        internal override Nts.Geometry ToNts()
        {
            return IsEmpty ? Factory.CreatePolygon() : Factory.ToGeometry(new Nts.Envelope(XMin, XMax, YMin, YMax));
        }

        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference)
        {
            var corners = Corners().Select(map).ToList();
            return new Envelope(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y), spatialReference);
        }

        internal override void WriteJson(Utf8JsonWriter writer)
        {
            if (IsEmpty)
            {
                writer.WriteNull("xmin");
                return;
            }
            writer.WriteNumber("xmin", XMin);
            writer.WriteNumber("ymin", YMin);
            writer.WriteNumber("xmax", XMax);
            writer.WriteNumber("ymax", YMax);
        }
    }

    public class Multipoint : Geometry
    {
        public Multipoint(IEnumerable<MapPoint> points, SpatialReference spatialReference) : base(spatialReference)
        {
            Points = points.Select(p => p.WithSpatialReference(spatialReference)).ToList().AsReadOnly();
        }

        public Multipoint(IEnumerable<MapPoint> points) : this(points, points.FirstOrDefault()?.SpatialReference)
        {
        }

        public override bool HasZ => Points.Any(p => p.HasZ);

        public IReadOnlyList<MapPoint> Points { get; }

        public override GeometryType GeometryType => GeometryType.Multipoint;

        public override bool IsEmpty => Points.Count == 0;

        internal override Nts.Geometry ToNts()
        {
            return Factory.CreateMultiPointFromCoords(Points.Select(p => p.ToCoordinate()).ToArray());
        }

        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference)
        {
            return new Multipoint(Points.Select(map), spatialReference);
        }

        internal override void WriteJson(Utf8JsonWriter writer)
        {
            if (HasZ)
                writer.WriteBoolean("hasZ", true);
            writer.WritePropertyName("points");
            WriteJsonPoints(writer, Points, HasZ);
        }
    }

    /// <summary>A line segment between two points of a part.</summary>
    public class Segment
    {
        internal Segment(MapPoint startPoint, MapPoint endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public MapPoint StartPoint { get; }

        public MapPoint EndPoint { get; }

        /// <summary>The points a run of segments passes through; parts give their own points, so a part of one point keeps it.</summary>
        internal static List<MapPoint> PointsOf(IEnumerable<Segment> segments)
        {
            switch (segments)
            {
                case ReadOnlyPart part when !part.IsClosed:
                    return part.points.ToList();
                case Part part:
                    return part.points.ToList();
            }
            var points = new List<MapPoint>();
            foreach (var segment in segments)
            {
                if (points.Count == 0)
                    points.Add(segment.StartPoint);
                points.Add(segment.EndPoint);
            }
            return points;
        }

        /// <summary>The spatial reference of a part, or else of the first segment's start point.</summary>
        internal static SpatialReference SpatialReferenceOf(IEnumerable<Segment> segments)
        {
            switch (segments)
            {
                case ReadOnlyPart part:
                    return part.SpatialReference;
                case Part part:
                    return part.SpatialReference;
                default:
                    return segments.FirstOrDefault()?.StartPoint.SpatialReference;
            }
        }
    }

    /// <summary>
    /// The points of one path of a polyline or ring of a polygon; a ring's last segment runs back
    /// to its first point, which it does not repeat.
    /// </summary>
    public class ReadOnlyPart : IReadOnlyList<Segment>
    {
        internal readonly List<MapPoint> points;

        internal ReadOnlyPart(IEnumerable<MapPoint> points, SpatialReference spatialReference, bool isClosed)
        {
            this.points = points.Select(p => p.WithSpatialReference(spatialReference)).ToList();
            SpatialReference = spatialReference;
            IsClosed = isClosed;
        }

        internal bool IsClosed { get; }

        public SpatialReference SpatialReference { get; }

        public IReadOnlyList<MapPoint> Points => points.AsReadOnly();

        public int PointCount => points.Count;

        public MapPoint StartPoint => points.FirstOrDefault();

        public MapPoint EndPoint => points.LastOrDefault();

        public int Count => IsClosed && points.Count > 1 ? points.Count : Math.Max(0, points.Count - 1);

        public Segment this[int index] => new Segment(points[index], points[(index + 1) % points.Count]);

        public IEnumerator<Segment> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class Multipart : Geometry
    {
        internal Multipart(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference, bool closedParts) : base(spatialReference)
        {
            Parts = parts.Select(p => new ReadOnlyPart(p, spatialReference, closedParts)).ToList().AsReadOnly();
        }

        public IReadOnlyList<ReadOnlyPart> Parts { get; }

        public override bool IsEmpty => Parts.All(p => p.PointCount == 0);

        public override bool HasZ => Parts.Any(p => p.Points.Any(q => q.HasZ));

        internal IEnumerable<IEnumerable<MapPoint>> MapParts(Func<MapPoint, MapPoint> map)
        {
            return Parts.Select(p => p.Points.Select(map).ToList());
        }

        /// <summary>Writes the parts as a JSON array of point arrays, each ring closed on its first point.</summary>
        internal void WriteJsonParts(Utf8JsonWriter writer, string name)
        {
            if (HasZ)
                writer.WriteBoolean("hasZ", true);
            writer.WriteStartArray(name);
            foreach (var part in Parts)
                WriteJsonPoints(writer, part.IsClosed && part.PointCount > 0 ? part.Points.Concat(new[] { part.StartPoint }) : part.Points, HasZ);
            writer.WriteEndArray();
        }
    }

    public class Polyline : Multipart
    {
        public Polyline(IEnumerable<MapPoint> points, SpatialReference spatialReference) : this(new[] { points }, spatialReference)
        {
        }

        public Polyline(IEnumerable<MapPoint> points) : this(points, points.FirstOrDefault()?.SpatialReference)
        {
        }

        public Polyline(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference) : base(parts, spatialReference, false)
        {
        }

        public Polyline(IEnumerable<Segment> segments) : this(Segment.PointsOf(segments), Segment.SpatialReferenceOf(segments))
        {
        }

        public Polyline(IEnumerable<IEnumerable<Segment>> parts) : this(parts, parts.Select(Segment.SpatialReferenceOf).FirstOrDefault())
        {
        }

        public Polyline(IEnumerable<IEnumerable<Segment>> parts, SpatialReference spatialReference) : this(parts.Select(Segment.PointsOf).ToList(), spatialReference)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polyline;

        internal override Nts.Geometry ToNts()
        {
            var lines = Parts.Where(p => p.PointCount > 1).Select(p => Factory.CreateLineString(p.Points.Select(q => q.ToCoordinate()).ToArray())).ToArray();
            return lines.Length == 1 ? lines[0] : Factory.CreateMultiLineString(lines);
        }

        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference)
        {
            return new Polyline(MapParts(map), spatialReference);
        }

        internal override void WriteJson(Utf8JsonWriter writer)
        {
            WriteJsonParts(writer, "paths");
        }
    }

    public class Polygon : Multipart
    {
        public Polygon(IEnumerable<MapPoint> points, SpatialReference spatialReference) : this(new[] { points }, spatialReference)
        {
        }

        public Polygon(IEnumerable<MapPoint> points) : this(points, points.FirstOrDefault()?.SpatialReference)
        {
        }

        public Polygon(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference) : base(parts, spatialReference, true)
        {
        }

        public override GeometryType GeometryType => GeometryType.Polygon;

        internal static Polygon CreateFromCore(Polygon core, bool hasSpatialReference, SpatialReference spatialReference)
        {
            return core == null || hasSpatialReference || spatialReference == null ? core : (Polygon)core.Map(p => p, spatialReference);
        }

        /// <summary>Rings close on their first point; a ring holding the others' points makes a hole of them.</summary>
        internal override Nts.Geometry ToNts()
        {
            // Rings become holes here only when another ring contains them, whereas ArcGIS treats
            // ring winding order as meaningful, with clockwise outer rings and counterclockwise
            // holes.
            var rings = Parts.Where(p => p.PointCount > 2)
                .Select(p => Factory.CreateLinearRing(p.Points.Concat(new[] { p.Points[0] }).Select(q => q.ToCoordinate()).ToArray()))
                .ToList();
            var shells = rings.Where(r => !rings.Any(o => o != r && Factory.CreatePolygon(o).Contains(Factory.CreatePolygon(r)))).ToList();
            var polygons = shells.Select(s => Factory.CreatePolygon(s, rings.Where(h => h != s && Factory.CreatePolygon(s).Contains(Factory.CreatePolygon(h))).ToArray())).ToArray();
            return polygons.Length == 1 ? polygons[0] : Factory.CreateMultiPolygon(polygons);
        }

        internal override Geometry Map(Func<MapPoint, MapPoint> map, SpatialReference spatialReference)
        {
            return new Polygon(MapParts(map), spatialReference);
        }

        internal override void WriteJson(Utf8JsonWriter writer)
        {
            WriteJsonParts(writer, "rings");
        }
    }
}
