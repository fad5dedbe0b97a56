// Stand-in for ArcGIS Runtime's geometry engine: planar operations through NetTopologySuite,
// projection through ProjNET, and geodetic measures on the WGS 84 ellipsoid.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.Operation.Overlay.Snap;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Nts = NetTopologySuite.Geometries;

namespace Esri.ArcGISRuntime.Geometry
{
    public class ProximityResult
    {
        internal ProximityResult(MapPoint coordinate, double distance, int partIndex, int pointIndex)
        {
            Coordinate = coordinate;
            Distance = distance;
            PartIndex = partIndex;
            PointIndex = pointIndex;
        }

        public MapPoint Coordinate { get; }

        public double Distance { get; }

        public int PartIndex { get; }

        public int PointIndex { get; }
    }

    public sealed class GeodeticDistanceResult
    {
        internal GeodeticDistanceResult(double distance, double azimuth1)
        {
            Distance = distance;
            Azimuth1 = azimuth1;
        }

        public double Distance { get; }

        /// <summary>The azimuth at the first point towards the second, clockwise from north.</summary>
        public double Azimuth1 { get; }
    }

    public static class GeometryEngine
    {
        static readonly CoordinateTransformationFactory transformations = new CoordinateTransformationFactory();
        static readonly CoordinateSystemFactory coordinateSystems = new CoordinateSystemFactory();

        public static Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            if (geometry == null || outputSpatialReference == null || geometry.SpatialReference == null || geometry.SpatialReference.Equals(outputSpatialReference))
                return geometry;
            var transform = transformations.CreateFromCoordinateSystems(geometry.SpatialReference.CoordinateSystem, outputSpatialReference.CoordinateSystem).MathTransform;
            return geometry.Map(p =>
            {
                var (x, y) = transform.Transform(p.X, p.Y);
                return new MapPoint(x, y, p.Z, outputSpatialReference);
            }, outputSpatialReference);
        }

        public static Envelope CombineExtents(Geometry geometry1, Geometry geometry2)
        {
            var envelope = new Nts.Envelope(geometry1.ToNts().EnvelopeInternal);
            envelope.ExpandToInclude(Project(geometry2, geometry1.SpatialReference).ToNts().EnvelopeInternal);
            return Envelope.FromNts(envelope, geometry1.SpatialReference);
        }

        #region Relations

        public static bool Intersects(Geometry geometry1, Geometry geometry2)
        {
            return Relate(geometry1, geometry2, (a, b) => a.Intersects(b));
        }

        public static bool Within(Geometry geometry1, Geometry geometry2)
        {
            return Relate(geometry1, geometry2, (a, b) => a.Within(b));
        }

        public static bool Contains(Geometry geometry1, Geometry geometry2)
        {
            return Relate(geometry1, geometry2, (a, b) => a.Contains(b));
        }

        public static bool Touches(Geometry geometry1, Geometry geometry2)
        {
            return Relate(geometry1, geometry2, (a, b) => a.Touches(b));
        }

        /// <summary>Whether the two geometries cover the same points.</summary>
        public static bool Equals(Geometry geometry1, Geometry geometry2)
        {
            return Relate(geometry1, geometry2, (a, b) => a.EqualsTopologically(b));
        }

        /// <summary>
        /// A relation between two geometries in the first one's spatial reference, where points
        /// closer than the reference's tolerance count as one, as they do for ArcGIS: each
        /// geometry's vertices and segments first take in the other's vertices within that tolerance.
        /// </summary>
        static bool Relate(Geometry geometry1, Geometry geometry2, Func<Nts.Geometry, Nts.Geometry, bool> relation)
        {
            double tolerance = Tolerance(geometry1.SpatialReference);
            var second = Project(geometry2, geometry1.SpatialReference).ToNts();
            var first = new Snapper(second, tolerance).Transform(geometry1.ToNts());
            return relation(first, new Snapper(first, tolerance).Transform(second));
        }

        /// <summary>Moves vertices onto the points of another geometry within a tolerance, and adds those points to segments that pass within it.</summary>
        sealed class Snapper : GeometryTransformer
        {
            readonly Coordinate[] points;
            readonly double tolerance;

            public Snapper(Nts.Geometry target, double tolerance)
            {
                var distinct = target.Coordinates.Distinct().ToArray();
                // The snapper takes a list whose last point repeats its first as a closed ring and
                // drops that last point, so a single point is given twice.
                points = distinct.Length == 1 ? new[] { distinct[0], distinct[0] } : distinct;
                this.tolerance = tolerance;
            }

            protected override CoordinateSequence TransformCoordinates(CoordinateSequence coordinates, Nts.Geometry parent)
            {
                var snapped = new LineStringSnapper(coordinates.ToCoordinateArray(), tolerance).SnapTo(points);
                return Factory.CoordinateSequenceFactory.Create(snapped);
            }
        }

        /// <summary>ArcGIS's default XY tolerance: a millimetre, or its angle on the equator for geographic references.</summary>
        static double Tolerance(SpatialReference spatialReference)
        {
            return spatialReference?.IsGeographic == true ? 8.983152841195214E-09 : 0.001;
        }

        #endregion

        #region Planar operations

        /// <summary>The planar distance, in the first geometry's units, between the nearest points of two geometries.</summary>
        public static double Distance(Geometry geometry1, Geometry geometry2)
        {
            return geometry1.ToNts().Distance(Project(geometry2, geometry1.SpatialReference).ToNts());
        }

        /// <summary>The area within a planar distance, in the geometry's units, of a geometry.</summary>
        public static Polygon Buffer(Geometry geometry, double distance)
        {
            return (Polygon)Geometry.FromNts(geometry.ToNts().Buffer(distance), geometry.SpatialReference);
        }

        public static Geometry Union(Geometry geometry1, Geometry geometry2)
        {
            return Geometry.FromNts(geometry1.ToNts().Union(Project(geometry2, geometry1.SpatialReference).ToNts()), geometry1.SpatialReference);
        }

        /// <summary>The union of geometries in the first one's spatial reference; of mixed dimensions, the highest is kept.</summary>
        public static Geometry Union(IEnumerable<Geometry> geometries)
        {
            var list = geometries.ToList();
            var spatialReference = list.FirstOrDefault()?.SpatialReference;
            var collection = Geometry.Factory.BuildGeometry(list.Select(g => Project(g, spatialReference).ToNts()));
            return Geometry.FromNts(collection.Union(), spatialReference);
        }

        /// <summary>A point inside the polygon, away from its boundary where the polygon allows.</summary>
        public static MapPoint LabelPoint(Polygon polygon)
        {
            return (MapPoint)Geometry.FromNts(polygon.ToNts().InteriorPoint, polygon.SpatialReference);
        }

        /// <summary>
        /// Cuts a polyline where the cutter crosses it. The pieces left of the cutter make the first
        /// polyline and those right of it (or along it) the second; each part the cutter does not
        /// cross follows as a polyline of its own. A polyline the cutter does not cross gives none.
        /// </summary>
        public static Geometry[] Cut(Geometry geometry, Polyline cutter)
        {
            if (!(geometry is Polyline polyline))
                throw new ArgumentException("Only polylines can be cut.", nameof(geometry));
            var spatialReference = polyline.SpatialReference;
            var blades = ((Polyline)Project(cutter, spatialReference)).Parts.SelectMany(p => p)
                .Select(s => new LineSegment(s.StartPoint.ToCoordinate(), s.EndPoint.ToCoordinate()))
                .ToList();
            var left = new List<List<MapPoint>>();
            var right = new List<List<MapPoint>>();
            var uncut = new List<Geometry>();
            foreach (var part in polyline.Parts.Where(p => p.PointCount > 1))
            {
                var pieces = CutPart(part.Points.Select(p => p.ToCoordinate()).ToList(), blades);
                if (pieces.Count == 1 && pieces[0].StartBlade == null && pieces[0].EndBlade == null)
                {
                    uncut.Add(new Polyline(part.Points, spatialReference));
                    continue;
                }
                foreach (var (coordinates, startBlade, endBlade) in pieces)
                {
                    var side = startBlade != null
                        ? Orientation.Index(startBlade.P0, startBlade.P1, coordinates[1])
                        : Orientation.Index(endBlade.P0, endBlade.P1, coordinates[coordinates.Count - 2]);
                    (side == OrientationIndex.CounterClockwise ? left : right).Add(coordinates.Select(c => MapPoint.FromCoordinate(c, spatialReference)).ToList());
                }
            }
            if (left.Count == 0 && right.Count == 0)
                return new Geometry[0];
            return new Geometry[] { new Polyline(left, spatialReference), new Polyline(right, spatialReference) }.Concat(uncut).ToArray();
        }

        /// <summary>The pieces of a path between the points where the blades cross it, each with the blades at its ends.</summary>
        static List<(List<Coordinate> Coordinates, LineSegment StartBlade, LineSegment EndBlade)> CutPart(List<Coordinate> path, List<LineSegment> blades)
        {
            var pieces = new List<(List<Coordinate>, LineSegment, LineSegment)>();
            var current = new List<Coordinate> { path[0] };
            LineSegment startBlade = null;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var segment = new LineSegment(path[i], path[i + 1]);
                var crossings = blades.Select(b => (Blade: b, Point: segment.Intersection(b)))
                    .Where(c => c.Point != null)
                    .OrderBy(c => c.Point.Distance(path[i]));
                foreach (var (blade, point) in crossings)
                {
                    if (current.Count == 1 && current[0].Equals2D(point))
                        continue;
                    AddDistinct(current, point);
                    pieces.Add((current, startBlade, blade));
                    current = new List<Coordinate> { point };
                    startBlade = blade;
                }
                AddDistinct(current, path[i + 1]);
            }
            if (current.Count > 1)
                pieces.Add((current, startBlade, null));
            return pieces;
        }

        static void AddDistinct(List<Coordinate> coordinates, Coordinate coordinate)
        {
            if (!coordinates[coordinates.Count - 1].Equals2D(coordinate))
                coordinates.Add(coordinate);
        }

        /// <summary>
        /// Moves a geometry in a wrap-around reference (WGS 84 or Web Mercator) into the world
        /// between -180° and 180°: points one by one, each part of a polyline or polygon whole by
        /// the turns that bring its centre there. Other references are left as they are.
        /// </summary>
        public static Geometry NormalizeCentralMeridian(Geometry geometry)
        {
            double world = geometry.SpatialReference?.Wkid == 4326 ? 360 : geometry.SpatialReference?.Wkid == 3857 ? 2 * Math.PI * 6378137 : 0;
            if (world == 0 || geometry.IsEmpty)
                return geometry;
            double Offset(double x) => -world * Math.Floor((x + world / 2) / world);
            MapPoint Shift(MapPoint p, double dx) => new MapPoint(p.X + dx, p.Y, p.Z, geometry.SpatialReference);
            switch (geometry)
            {
                case MapPoint p:
                    return Shift(p, Offset(p.X));
                case Envelope e:
                    double de = Offset((e.XMin + e.XMax) / 2);
                    return new Envelope(e.XMin + de, e.YMin, e.XMax + de, e.YMax, e.SpatialReference);
                case Multipoint m:
                    return new Multipoint(m.Points.Select(p => Shift(p, Offset(p.X))), m.SpatialReference);
                case Multipart m:
                    var parts = m.Parts.Select(part =>
                    {
                        double dp = Offset((part.Points.Min(p => p.X) + part.Points.Max(p => p.X)) / 2);
                        return part.Points.Select(p => Shift(p, dp)).ToList();
                    }).ToList();
                    return m is Polygon ? (Geometry)new Polygon(parts, m.SpatialReference) : new Polyline(parts, m.SpatialReference);
                default:
                    return geometry;
            }
        }

        #endregion

        #region Proximity

        public static ProximityResult NearestCoordinate(Geometry geometry, MapPoint point)
        {
            var target = point.ToNts();
            ProximityResult best = null;
            foreach (var (partIndex, points, closed) in Paths(geometry))
            {
                for (int i = 0; i < points.Count; i++)
                {
                    int next = i + 1 < points.Count ? i + 1 : closed ? 0 : -1;
                    Coordinate nearest;
                    if (next < 0)
                        nearest = points[i].ToCoordinate();
                    else
                        nearest = new LineSegment(points[i].ToCoordinate(), points[next].ToCoordinate()).ClosestPoint(target.Coordinate);
                    double distance = nearest.Distance(target.Coordinate);
                    if (best == null || distance < best.Distance)
                        best = new ProximityResult(MapPoint.FromCoordinate(nearest, geometry.SpatialReference), distance, partIndex, i);
                }
            }
            return best;
        }

        public static ProximityResult NearestVertex(Geometry geometry, MapPoint point)
        {
            ProximityResult best = null;
            foreach (var (partIndex, points, _) in Paths(geometry))
            {
                for (int i = 0; i < points.Count; i++)
                {
                    double distance = points[i].ToCoordinate().Distance(point.ToCoordinate());
                    if (best == null || distance < best.Distance)
                        best = new ProximityResult(points[i], distance, partIndex, i);
                }
            }
            return best;
        }

        /// <summary>The point lists of a geometry, with whether each closes on itself.</summary>
        static IEnumerable<(int, IReadOnlyList<MapPoint>, bool)> Paths(Geometry geometry)
        {
            switch (geometry)
            {
                case MapPoint p:
                    return new[] { (0, (IReadOnlyList<MapPoint>)new[] { p }, false) };
                case Multipoint m:
                    return m.Points.Select((p, i) => (i, (IReadOnlyList<MapPoint>)new[] { p }, false));
                case Envelope e:
                    return new[] { (0, (IReadOnlyList<MapPoint>)e.Corners().ToList(), true) };
                case Multipart m:
                    return m.Parts.Select((p, i) => (i, p.Points, m is Polygon));
                default:
                    return Enumerable.Empty<(int, IReadOnlyList<MapPoint>, bool)>();
            }
        }

        #endregion

        #region Geodetic measures

        /// <summary>The length of a geometry's paths (a polygon's rings run back to their start) along geodesics on the ellipsoid.</summary>
        public static double LengthGeodetic(Geometry geometry, LinearUnit lengthUnit, GeodeticCurveType curveType)
        {
            double meters = 0;
            foreach (var (_, points, closed) in Paths(ToWgs84(geometry)))
            {
                int count = closed && points.Count > 1 ? points.Count : points.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    var a = points[i];
                    var b = points[(i + 1) % points.Count];
                    meters += Ellipsoid.Inverse(a.X, a.Y, b.X, b.Y).Distance;
                }
            }
            return LinearUnit.FromMeters(meters, lengthUnit);
        }

        /// <summary>
        /// The area of a polygon or envelope on the ellipsoid; as for ArcGIS, clockwise rings count
        /// positive and counter-clockwise ones negative. Other geometries have none.
        /// </summary>
        public static double AreaGeodetic(Geometry geometry, AreaUnit areaUnit, GeodeticCurveType curveType)
        {
            var wgs84 = ToWgs84(geometry);
            if (!(wgs84 is Polygon || wgs84 is Envelope))
                return 0;
            return AreaUnit.FromSquareMeters(Paths(wgs84).Sum(p => Ellipsoid.RingArea(p.Item2)), areaUnit);
        }

        public static GeodeticDistanceResult DistanceGeodetic(MapPoint point1, MapPoint point2, LinearUnit distanceUnit, AngularUnit azimuthUnit, GeodeticCurveType curveType)
        {
            var a = (MapPoint)ToWgs84(point1);
            var b = (MapPoint)ToWgs84(point2);
            var (meters, azimuth) = Ellipsoid.Inverse(a.X, a.Y, b.X, b.Y);
            return new GeodeticDistanceResult(LinearUnit.FromMeters(meters, distanceUnit), AngularUnit.FromDegrees(azimuth, azimuthUnit));
        }

        /// <summary>Each point moved a distance along the geodesic that leaves it at an azimuth, in the point's own spatial reference.</summary>
        public static IReadOnlyList<MapPoint> MoveGeodetic(IEnumerable<MapPoint> pointCollection, double distance, LinearUnit distanceUnit, double azimuth, AngularUnit azimuthUnit, GeodeticCurveType curveType)
        {
            double meters = LinearUnit.ToMeters(distance, distanceUnit);
            double degrees = AngularUnit.ToDegrees(azimuth, azimuthUnit);
            return pointCollection.Select(point =>
            {
                var start = (MapPoint)ToWgs84(point);
                var (longitude, latitude) = Ellipsoid.Direct(start.X, start.Y, degrees, meters);
                return (MapPoint)Project(new MapPoint(longitude, latitude, start.Z, SpatialReferences.Wgs84), point.SpatialReference);
            }).ToList();
        }

        /// <summary>
        /// The area within a distance on the ground of a geometry: the buffer is drawn in a
        /// transverse Mercator projection centred on the geometry, where distances near the centre
        /// are true, and brought back to the geometry's spatial reference.
        /// </summary>
        public static Polygon BufferGeodetic(Geometry geometry, double distance, LinearUnit distanceUnit)
        {
            var wgs84 = ToWgs84(geometry).ToNts();
            var center = wgs84.EnvelopeInternal.Centre;
            var local = LocalTransverseMercator(center.X, center.Y);
            var toLocal = transformations.CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84, local).MathTransform;
            var fromLocal = transformations.CreateFromCoordinateSystems(local, GeographicCoordinateSystem.WGS84).MathTransform;
            var buffer = Transform(Transform(wgs84, toLocal).Buffer(LinearUnit.ToMeters(distance, distanceUnit)), fromLocal);
            return (Polygon)Project(Geometry.FromNts(buffer, SpatialReferences.Wgs84), geometry.SpatialReference);
        }

        static Geometry ToWgs84(Geometry geometry)
        {
            if (geometry.SpatialReference == null)
                throw new ArgumentException("A geodetic measure needs a geometry with a spatial reference.", nameof(geometry));
            return Project(geometry, SpatialReferences.Wgs84);
        }

        static ProjectedCoordinateSystem LocalTransverseMercator(double longitude, double latitude)
        {
            var projection = coordinateSystems.CreateProjection("Local transverse Mercator", "Transverse_Mercator", new List<ProjectionParameter>
            {
                new ProjectionParameter("latitude_of_origin", latitude),
                new ProjectionParameter("central_meridian", longitude),
                new ProjectionParameter("scale_factor", 1),
                new ProjectionParameter("false_easting", 0),
                new ProjectionParameter("false_northing", 0)
            });
            return coordinateSystems.CreateProjectedCoordinateSystem("Local transverse Mercator", GeographicCoordinateSystem.WGS84, projection,
                ProjNet.CoordinateSystems.LinearUnit.Metre, new AxisInfo("East", AxisOrientationEnum.East), new AxisInfo("North", AxisOrientationEnum.North));
        }

        static Nts.Geometry Transform(Nts.Geometry geometry, MathTransform transform)
        {
            var copy = geometry.Copy();
            copy.Apply(new TransformFilter(transform));
            return copy;
        }

        sealed class TransformFilter : ICoordinateSequenceFilter
        {
            readonly MathTransform transform;

            public TransformFilter(MathTransform transform)
            {
                this.transform = transform;
            }

            public bool Done => false;

            public bool GeometryChanged => true;

            public void Filter(CoordinateSequence sequence, int index)
            {
                var (x, y) = transform.Transform(sequence.GetX(index), sequence.GetY(index));
                sequence.SetX(index, x);
                sequence.SetY(index, y);
            }
        }

        #endregion
    }

    /// <summary>
    /// Geodesics on the WGS 84 ellipsoid by Vincenty's formulae, and areas on the sphere of equal
    /// area (the authalic sphere), with latitudes taken to their authalic ones.
    /// </summary>
    internal static class Ellipsoid
    {
        const double A = 6378137;
        const double F = 1 / 298.257223563;
        const double B = A * (1 - F);
        const double Radians = Math.PI / 180;
        static readonly double E2 = F * (2 - F);
        static readonly double E = Math.Sqrt(E2);
        static readonly double QPole = Q(1);
        static readonly double AuthalicRadius = A * Math.Sqrt(QPole / 2);

        /// <summary>The geodesic distance in metres between two points, and the azimuth in degrees at the first towards the second.</summary>
        public static (double Distance, double Azimuth) Inverse(double longitude1, double latitude1, double longitude2, double latitude2)
        {
            double l = (longitude2 - longitude1) * Radians;
            double u1 = Math.Atan((1 - F) * Math.Tan(latitude1 * Radians));
            double u2 = Math.Atan((1 - F) * Math.Tan(latitude2 * Radians));
            double sinU1 = Math.Sin(u1), cosU1 = Math.Cos(u1), sinU2 = Math.Sin(u2), cosU2 = Math.Cos(u2);
            double lambda = l, previous;
            double sinLambda, cosLambda, sinSigma, cosSigma, sigma, cosSqAlpha, cos2SigmaM;
            int iterations = 0;
            do
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                double t = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                sinSigma = Math.Sqrt(cosU2 * sinLambda * cosU2 * sinLambda + t * t);
                if (sinSigma == 0)
                    return (0, 0);
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSqAlpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha : 0;
                double c = F / 16 * cosSqAlpha * (4 + F * (4 - 3 * cosSqAlpha));
                previous = lambda;
                lambda = l + (1 - c) * F * sinAlpha * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            }
            while (Math.Abs(lambda - previous) > 1e-12 && ++iterations < 200);
            var (a, b) = Coefficients(cosSqAlpha);
            double deltaSigma = DeltaSigma(b, sinSigma, cosSigma, cos2SigmaM);
            double distance = B * a * (sigma - deltaSigma);
            double azimuth = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) / Radians;
            return (distance, azimuth);
        }

        /// <summary>The point a distance in metres along the geodesic that leaves a point at an azimuth in degrees.</summary>
        public static (double Longitude, double Latitude) Direct(double longitude, double latitude, double azimuth, double distance)
        {
            double alpha1 = azimuth * Radians;
            double sinAlpha1 = Math.Sin(alpha1), cosAlpha1 = Math.Cos(alpha1);
            double tanU1 = (1 - F) * Math.Tan(latitude * Radians);
            double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1), sinU1 = tanU1 * cosU1;
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1 - sinAlpha * sinAlpha;
            var (a, b) = Coefficients(cosSqAlpha);
            double sigma = distance / (B * a), previous;
            double sinSigma, cosSigma, cos2SigmaM;
            int iterations = 0;
            do
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                previous = sigma;
                sigma = distance / (B * a) + DeltaSigma(b, sinSigma, cosSigma, cos2SigmaM);
            }
            while (Math.Abs(sigma - previous) > 1e-12 && ++iterations < 200);
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            double t = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            double latitude2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1 - F) * Math.Sqrt(sinAlpha * sinAlpha + t * t));
            double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            double c = F / 16 * cosSqAlpha * (4 + F * (4 - 3 * cosSqAlpha));
            double l = lambda - (1 - c) * F * sinAlpha * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            double longitude2 = longitude + l / Radians;
            return (longitude2 - 360 * Math.Floor((longitude2 + 180) / 360), latitude2 / Radians);
        }

        static (double A, double B) Coefficients(double cosSqAlpha)
        {
            double uSq = cosSqAlpha * (A * A - B * B) / (B * B);
            return (1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq))),
                uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq))));
        }

        static double DeltaSigma(double b, double sinSigma, double cosSigma, double cos2SigmaM)
        {
            return b * sinSigma * (cos2SigmaM + b / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                - b / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
        }

        /// <summary>
        /// The area in square metres of a ring of longitudes and latitudes, positive when clockwise:
        /// the sum over its edges of the signed areas between each edge and the equator.
        /// </summary>
        public static double RingArea(IReadOnlyList<MapPoint> ring)
        {
            double excess = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                double dLambda = Math.IEEERemainder((q.X - p.X) * Radians, 2 * Math.PI);
                double t1 = Math.Tan(AuthalicLatitude(p.Y) / 2), t2 = Math.Tan(AuthalicLatitude(q.Y) / 2);
                excess += 2 * Math.Atan2(Math.Tan(dLambda / 2) * (t1 + t2), 1 + t1 * t2);
            }
            return excess * AuthalicRadius * AuthalicRadius;
        }

        static double AuthalicLatitude(double latitude)
        {
            return Math.Asin(Math.Max(-1, Math.Min(1, Q(Math.Sin(latitude * Radians)) / QPole)));
        }

        static double Q(double sinPhi)
        {
            return (1 - E2) * (sinPhi / (1 - E2 * sinPhi * sinPhi) - Math.Log((1 - E * sinPhi) / (1 + E * sinPhi)) / (2 * E));
        }
    }
}
