/*
 * Snaps a map point onto a geometry. It prefers the geometry's nearest vertex when that vertex
 * lies within a tolerance, and otherwise takes the nearest point along the geometry's outline.
 * Both public entry points call ExecuteSnap with different flags, and the SnapResult records which
 * kind of snap was used.
 */
using System;
using Esri.ArcGISRuntime.Geometry;


namespace CyroRex.Components
{
    public static class EFSnapper
    {
        /// <summary>
        /// The flags combine, so Vertex | Segment (3) asks for vertex snapping with segment
        /// snapping as the fallback.
        /// </summary>
        [Flags]
        public enum SnapType
        {
            None = 0,
            Vertex = 1,
            Segment = 2
        }

        public class SnapResult
        {
            public EFSnapper.SnapType Type { get; internal set; }
            public ProximityResult Result { get; set; }
        }

        public static SnapResult SnapToGeometry(MapPoint input, Geometry snapToGeometry, double vertexSnapTolerance)
        {
            return ExecuteSnap(input, snapToGeometry, SnapType.Vertex | SnapType.Segment, vertexSnapTolerance);
        }

        public static SnapResult SnapToSegment(MapPoint input, Geometry snapToGeometry)
        {
            // Only Segment is set, so the vertex branch is skipped and the tolerance of 0 is never
            // read.
            return ExecuteSnap(input, snapToGeometry, SnapType.Segment, 0);
        }

        private static SnapResult ExecuteSnap(MapPoint input, Geometry snapToGeometry, SnapType type, double vertexSnapTolerance)
        {
            try
            {
                if (snapToGeometry == null) return null;

                //apply vertex snapping
                if ((type & SnapType.Vertex) == EFSnapper.SnapType.Vertex)
                {
                    ProximityResult vertexProximityResult = GeometryEngine.NearestVertex(snapToGeometry, input);
                    if (vertexProximityResult != null)
                    {
                        // When Segment is also requested, a vertex wins only within the tolerance.
                        // At a tolerance of 5, a vertex 3 away is returned, and one 8 away falls
                        // through to segment snapping. With Vertex alone, the nearest vertex is
                        // taken at any distance.
                        if ((type & SnapType.Segment) == 0 || vertexProximityResult.Distance <= vertexSnapTolerance)
                        {
                            return new SnapResult
                            {
                                Result = vertexProximityResult,
                                Type = EFSnapper.SnapType.Vertex
                            };
                        }
                    }
                }

                //get geometry to snap to
                Geometry geomToSnapTo = snapToGeometry;
                // A polygon is rebuilt as a polyline over the same parts, so the nearest
                // coordinate always lies on one of its rings.
                if (geomToSnapTo is Polygon)
                {
                    geomToSnapTo = new Polyline(((Polygon)geomToSnapTo).Parts, geomToSnapTo.SpatialReference);
                }

                //get coordinate result
                ProximityResult result = GeometryEngine.NearestCoordinate(geomToSnapTo, input);

                return new SnapResult
                {
                    Result = result,
                    Type = EFSnapper.SnapType.Segment
                };
            }
            catch (Exception ex)
            {
                // A failure is logged and returned as null, the same result a null target geometry
                // gives.
                EFMessenger.ShowAndLogExceptions(ex, "Error snapping to geometry", false);
                return null;
            }
        }

    }
}
