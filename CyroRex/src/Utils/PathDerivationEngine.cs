using System;
using System.Collections.Generic;
using System.Linq;

using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;

using System.Diagnostics;

namespace CyroRex.Utils
{
    /// <summary>
    /// Traces routes over the segments of a network polyline. Each public call copies the
    /// polyline's segments into PathSegment objects and consumes that working list, so calls do not
    /// share state.
    /// </summary>
    public class PathDerivationEngine
    {
        #region Constructor

        public PathDerivationEngine()
        {
        }

        #endregion

        #region Interface Methods

        /// <summary>
        /// Returns null when any argument is null or when no chain of segments links the start
        /// point to the end point. Points in another spatial reference are first projected into the
        /// network's spatial reference.
        /// </summary>
        public Polyline DeriveShortestPath(MapPoint startPoint, MapPoint endPoint, Polyline candidatePath)
        {
            Polyline shortestPath = null;
            if ((startPoint != null) && (endPoint != null) && (candidatePath != null))
            {
                // Check fro Spatial Reference match, if not project the input points to match the network path
                SpatialReference networkSR = candidatePath.SpatialReference;
                List<PathSegment> candidateSegments = new List<PathSegment>();

                // Projection comes first because every later match compares points by equality or
                // zero distance, and points in two spatial references would never match.
                if (startPoint.SpatialReference.IsEqual(networkSR) != true)
                {
                    startPoint = (MapPoint)GeometryEngine.Project(startPoint, networkSR);
                }
                if (endPoint.SpatialReference.IsEqual(networkSR) != true)
                {
                    endPoint = (MapPoint)GeometryEngine.Project(endPoint, networkSR);
                }
            
                // Loop through all parts in the candidatepath and all of the segments in those parts and create an array of all of the paths
                foreach (ReadOnlyPart aPart in candidatePath.Parts)
                {
                    // Every part is flattened into one list, so segments from different parts join
                    // wherever their end points coincide.
                    foreach (Segment aSeg in aPart)
                    {
                        candidateSegments.Add(new PathSegment(aSeg));
                    }
                }

                // The list is consumed by the search, which removes segments once used and may
                // reverse them in place.
                shortestPath = this.DeriveShortestPath(startPoint, endPoint, candidateSegments);
            }
            return shortestPath;
        }

        /// <summary>
        /// Returns the input polyline unchanged when the polyline or entry point is null or there
        /// are no stop points; otherwise returns the derived polyline, which is null when nothing
        /// leaves the entry point.
        /// </summary>
        public Polyline DerivePolylineStoppingAtPoints(Polyline startingPolyline, MapPoint entryPoint, MapPoint[] stopPoints)
        {
            Polyline fullPaths = startingPolyline;
            // stopPoints.Length is read directly, so a null array throws here rather than
            // returning the input.
            if ((startingPolyline != null) && (entryPoint != null) && (stopPoints.Length > 0))
            {
                // Check fro Spatial Reference match, if not project the input points to match the network path
                SpatialReference networkSR = startingPolyline.SpatialReference;
                List<PathSegment> candidateSegments = new List<PathSegment>();

                if (entryPoint.SpatialReference.IsEqual(networkSR) != true)
                {
                    entryPoint = (MapPoint)GeometryEngine.Project(entryPoint, networkSR);
                }
                for (int i = 0; i < stopPoints.Length; i++)
                {
                    MapPoint stopPoint = stopPoints[i];
                    if (stopPoint.SpatialReference.IsEqual(networkSR) != true)
                    {
                        // Projected points are written back into the caller's array, so after the
                        // call the caller sees network-projected stop points.
                        stopPoints[i] = (MapPoint)GeometryEngine.Project(stopPoint, networkSR);
                    }
                }

                // Loop through all parts in the candidatepath and all of the segments in those parts and create an array of all of the paths
                foreach (ReadOnlyPart aPart in startingPolyline.Parts)
                {
                    foreach (Segment aSeg in aPart)
                    {
                        candidateSegments.Add(new PathSegment(aSeg));
                    }
                }

                // The entry point and stop points are now all in the network's spatial reference,
                // which the segment splits rely on.
                fullPaths = this.DeriveFullPath(entryPoint, stopPoints, candidateSegments);
            }
            return fullPaths;
        }

        #endregion

        #region Implementation Methods

        // Performs a manual breadth-first traversal of the start polyline through splitting and retraversing the polyline at each stop point
        // and then at each end point of the entry to start polyline or any splits it makes
        private Polyline DeriveFullPath(MapPoint entryPoint, MapPoint[] stopPoints, List<PathSegment> segments)
        {
            // Stays null unless at least one starting segment yields a polyline.
            Polyline fullPath = null;

            // Force a split at the entry point
            this.SplitSegmentsWhereNecessary(segments, entryPoint);
            
            // Create an empty polyline builder using the SR of the entry point snapped to the network
            PolylineBuilder pathBuilder = new PolylineBuilder(entryPoint.SpatialReference);

            // Set up a list of starting segments
            List<PathSegment> startingSegments = new List<PathSegment>();

            // Flag to indicate that path segments have been found for the derived full path
            bool bPathsFound = false;

            // Force a split at each of the stop points
            foreach (MapPoint stopPoint in stopPoints)
            {
                // Splitting at each stop point turns it into a segment end point, which is what
                // the traversal compares against to stop.
                this.SplitSegmentsWhereNecessary(segments, stopPoint);
            }

            // Find the starting segments in the entire network segment list and bank them whilst removing them from global list
            foreach (PathSegment startSeg in this.GetSegmentsFromStartPoint(entryPoint, segments))
            {
                // Starting segments are taken out of the shared list so that no traversal can
                // reach them again as children.
                segments.Remove(startSeg);
                startingSegments.Add(startSeg);
            }

            // Now start the fun... Traverse the network segments eastwards from each starting segment
            // building up two linked lists of segments.
            //
            // The traversal process uses a recursive breadth-first scan of the network segments started at the entry point of each starting segment
            // When we reach a stop point we don't look past it.
            // But... each split point will also necessitate a further breadth-first scan
            // A queue is used to store pending network segments to scan. At the very first pass only starting segments are queued
            // For every subsequent pass the children of the segment are queued.
            // Traversal continues until we no longer have any segments to process. This indicates that we have either reached a stop point or the
            // downstream edge of the network 
            //
            // The complicated part is linking parents to children. This has to be done at:
            // - the start segment traversal level (represents the starting polyline)
            // - each child segment (also represents splits in the staring polyline)
            foreach (PathSegment startSeg in startingSegments)
            {
                // Each traversal removes the segments it reaches from the shared list, so the
                // first starting segment to reach a segment keeps it.
                this.TraverseFullPath(startSeg, segments, stopPoints);
            }

            // Now traverse the linked list to extract each segment and add it to the polyline builder
            foreach (PathSegment startSegment in startingSegments)
            {
                // Each starting segment returns itself plus all its linked descendants as one
                // multi-part polyline.
                Polyline aPolyline = startSegment.GetFullPathPolyline();
                if (aPolyline != null)
                {
                    // Attempt to add the polyline as a part of the builder
                    pathBuilder.AddParts(aPolyline.Parts);
                    // Only a polyline that is not null sets the flag, so an entry point with no
                    // segments leaving it gives a null result.
                    bPathsFound = true;
                }
            }

            // Return the fullpath
            if (bPathsFound == true)
            {
                fullPath = pathBuilder.ToGeometry();
            }

            return fullPath;
        }

        // Performs a manual breadth-first search of the left-hand network polylines taking the left-hand edge of the first branch it comes
        // to until it joins the end node of the strat path.
        // Following these rules the first path found will be the shortest and typically most direct route between points.
        // The algorithm is based on a (less linear) version of Djikstra's Algrorithm http://en.wikipedia.org/wiki/Dijkstra%27s_Algorithm
        private Polyline DeriveShortestPath(MapPoint startPoint, MapPoint endPoint, List<PathSegment> segments)
        {
            // Stays null when no traced path ends exactly at the end point.
            Polyline foundPath = null;

            // Force a split at the entry point
            this.SplitSegmentsWhereNecessary(segments, startPoint);

            // Force a split at the exit point
            this.SplitSegmentsWhereNecessary(segments, endPoint);

            // Set up a list of path segments
            List<TracedPath> tracedPaths = new List<TracedPath>();

            // Define a flag that identifies when one or more starting points are found
            bool bAnyStartPointsFound = false;

            // First check to see if any paths start at the start point passed in
            List<PathSegment> startingPaths = this.GetSegmentsFromStartPoint(startPoint, segments);

            // Loop through the returned paths
            foreach (PathSegment aSeg in startingPaths)
            {
                // Since the starting point has been found we need to remove it from the candidate segments list
                segments.Remove(aSeg);

                // Save the path in the pathcollection along with the segment distance
                TracedPath newPath = new TracedPath();
                // Each segment leaving the start point seeds its own traced path, with its length
                // as the initial cost.
                newPath.AddSegment(aSeg);
                tracedPaths.Add(newPath);

                // With no seed paths the loop below never runs and the method returns null.
                bAnyStartPointsFound = true;
            }

            // Loop through the collection of paths until we either find a path that ends at the end point
            // or run out of paths to try
            while (bAnyStartPointsFound == true)
            {
                // Each step extends the cheapest unterminated path by one segment. The loop stops
                // when no unterminated path is left or the cheapest one already ends at the end
                // point.
                bAnyStartPointsFound = this.TraverseNextSegment(tracedPaths, segments, endPoint);
            }

            // Now see if we reached the end point
            foreach (TracedPath aPath in tracedPaths)
            {
                // The list is sorted by cost in the loop, so the first match is the cheapest path
                // among those sorted, apart from any branches added in the last step.
                MapPoint lastPoint = aPath.GetLastPoint();
                if (AreMapPointsEqual(lastPoint, endPoint) == true)
                {
                    foundPath = aPath.GetAsPolyline();
                    break;
                }
            }
            return foundPath;
        }

        /// <summary>
        /// Extends the cheapest open path by its cheapest outgoing segment and forks a copy of the
        /// path for every other outgoing segment. Returns false when no open path remains or the
        /// cheapest one is at the end point.
        /// </summary>
        private bool TraverseNextSegment(List<TracedPath> paths, List<PathSegment> segments, MapPoint endPoint)
        {
            bool bAnyPathsFound = false;
            TracedPath pathToWorkOn = this.GetNextPathToTry(paths);
            if (pathToWorkOn != null)
            {
                // This is reset to false when the selected path already ends at the end point,
                // which ends the search.
                bAnyPathsFound = true;
                // The candidate segment will be the one with the lowest "cost" from among the previously calculated segments
                PathSegment candidateSegment = null;
                // Get the last point on the previously collected path
                MapPoint pathLastPoint = pathToWorkOn.GetLastPoint();

                // Get all of the segments the start at this point
                List<PathSegment> nextSegments = new List<PathSegment>();
                // Check to see if we are at the end point
                if (AreMapPointsEqual(pathLastPoint, endPoint) == true)
                {
                    // Looks like we are...
                    bAnyPathsFound = false;
                }
                else
                {
                    // Finds the outgoing segment with the lowest cost. On equal costs the first
                    // one found wins. For costs 5, 3 and 3, the first segment of cost 3 is chosen.
                    double candidateSegmentCost = 0;
                    foreach (PathSegment nextSeg in this.GetSegmentsFromStartPoint(pathLastPoint, segments))
                    {
                        nextSegments.Add(nextSeg);
                        if (candidateSegment == null)
                        {
                            // This will be the lowest cost path so far since its the first segment
                            candidateSegment = nextSeg;
                            candidateSegmentCost = nextSeg.SegmentCost;
                        }
                        else
                        {
                            if (nextSeg.SegmentCost < candidateSegmentCost)
                            {
                                // This is a lowest cost path so far
                                candidateSegment = nextSeg;
                                candidateSegmentCost = nextSeg.SegmentCost;
                            }
                        }
                    }
                }

                // A path with no outgoing segments is marked terminated, so GetNextPathToTry skips
                // it from now on.
                if (candidateSegment == null)
                {
                    // We are at a dead end...
                    pathToWorkOn.IsTerminated = true;
                }
                else
                {
                    // Remove the next segments from the original list (which also removes the candidate segment)
                    foreach (PathSegment aSegment in nextSegments)
                    {
                        // All the outgoing segments leave the shared list, so no other path can
                        // later branch onto them.
                        segments.Remove(aSegment);
                    }
                    // Remove the candidate segment from the next segments so we don't add twice
                    nextSegments.Remove(candidateSegment);

                    // The rest of the segments should be saved as (evolving) potential paths
                    foreach (PathSegment aSegment in nextSegments)
                    {
                        // Each forked path copies the segments so far and adds one alternative
                        // segment, so its cost is the parent cost plus that segment's cost.
                        this.AddDuplicatePath(pathToWorkOn, aSegment, paths);
                    }

                    // Add the candidate to the pathToWorkOn
                    pathToWorkOn.AddSegment(candidateSegment);
                }

            }

            return bAnyPathsFound;
        }

        /// <summary>
        /// Breadth-first walk from one starting segment. Each reached segment is recorded as a
        /// child of the segment it continues, building a tree that GetFullPathPolyline later
        /// flattens.
        /// </summary>
        private void TraverseFullPath(PathSegment startSegment, List<PathSegment> segments, MapPoint[] endPoints)
        {
            Queue<PathSegment> pendingSegments = new Queue<PathSegment>();
            pendingSegments.Enqueue(startSegment);

            // Query the queue until there is nothing left processibg.
            while (pendingSegments.Count > 0)
            {
                // Remove the segment at the head queue
                PathSegment currentSegment = pendingSegments.Dequeue();

                // Traversal always continues from EndPoint because GetSegmentsFromStartPoint
                // reverses any segment that touches by its end.
                MapPoint lastPoint = currentSegment.EndPoint;

                // Loop through all of the end points
                bool bIsEndPoint = false;
                // Stop points are matched with the same equality or zero-distance test used
                // everywhere else, so an inexact point stops nothing.
                foreach (MapPoint aEndPoint in endPoints)
                {
                    // Check to see if we are at the end point
                    if (AreMapPointsEqual(lastPoint, aEndPoint) == true)
                    {
                        // Looks like we are...
                        bIsEndPoint = true;
                        break;
                    }
                }

                // Process each next segment, that is each segment that has the point we are at for a start point
                // However stop does searching if we encounter an end point
                foreach (PathSegment nextSegment in this.GetSegmentsFromStartPoint(lastPoint, segments.AsReadOnly()))
                {
                    // Remove next segment from net seg list
                    segments.Remove(nextSegment);

                    // Queue the next segment if we haven't reached an end point
                    if (bIsEndPoint == false)
                    {
                        // At a stop point, segments beyond it are still removed above but neither
                        // queued nor linked, so no other traversal can pass through the stop
                        // point.
                        pendingSegments.Enqueue(nextSegment);
                        currentSegment.AddChildSegment(nextSegment);
                    }
                }
            }

            return;
        }

        /// <summary>
        /// The new path copies the segment references rather than the segments, so a segment
        /// reversed later is seen reversed by every path holding it.
        /// </summary>
        private void AddDuplicatePath(TracedPath aPath, PathSegment segmentToAdd, List<TracedPath> paths)
        {
            // Duplicate the traced path
            TracedPath newPath = aPath.Duplicate();
            // Add the splitting segment to this "leaf" of the path
            newPath.AddSegment(segmentToAdd);
            // Add the leaf to the paths list
            paths.Add(newPath);
        }

        /// <summary>
        /// Points match when IsEqual succeeds or when their geometric distance is exactly zero. No
        /// tolerance is applied, so nearly equal points never match.
        /// </summary>
        private bool AreMapPointsEqual(MapPoint point1, MapPoint point2)
        {
            bool bEqual = point1.IsEqual(point2);
            if (bEqual == false)
            {
                // Could(!) be that the Multipart gemetry Isequal operator is failing due to a slight difference in SegmentInfo origin
                // Use a distance check to see if the points are actually the same
                bEqual = (GeometryEngine.Distance(point1, point2) == 0.0);
            }

            return (bEqual);
        }

        private TracedPath GetNextPathToTry(List<TracedPath> paths)
        {
            // Sort the paths of cost so that the lowest cost path comes first
            TracedPath bestPath = null;
            // Sorting in place reorders the caller's list on every step, which
            // DeriveShortestPath's final scan relies on.
            paths.Sort((x,y) => x.PathCost.CompareTo(y.PathCost));
            foreach (TracedPath aPath in paths)
            {
                if (aPath.IsTerminated == false)
                {
                    // Suitable path found
                    bestPath = aPath;
                    break;
                }
            }

            return bestPath;
        }

        /// <summary>
        /// Returns the segments touching the point at either end. Any segment that touches by its
        /// end is reversed in the caller's list, so the change persists.
        /// </summary>
        private List<PathSegment> GetSegmentsFromStartPoint(MapPoint aPoint, IList<PathSegment> segments)
        {
            // Find all of the segments which start at the given point
            List<PathSegment> matchingSegments = new List<PathSegment>();
            foreach (PathSegment seg in segments)
            {
                // Look for start point matches
                if (AreMapPointsEqual(seg.StartPoint, aPoint) == true)
                {
                    matchingSegments.Add(seg);
                }
                // Also look for end point matches... and if we find them reverse the PathSegment so that its start point is for where we at at
                if (AreMapPointsEqual(seg.EndPoint, aPoint) == true)
                {
                    // A segment whose two ends both equal the point is reversed and added twice.
                    seg.ReverseInSitu();
                    matchingSegments.Add(seg);
                }
            }
            return matchingSegments;
        }
        /// <summary>
        /// Makes aPoint an end point of the nearest segment by replacing that segment with two
        /// halves. The flag is set only when a closer candidate already has aPoint as an end, and a
        /// set flag suppresses the split.
        /// </summary>
        private void SplitSegmentsWhereNecessary(List<PathSegment> segments, MapPoint aPoint)
        {
            // Set inital snap tolerance
            double bestDistance = -1.0;

            // Flag to determine where we actually need to split
            bool bSplit = false;
            // An empty segment list leaves this null, and the split below then dereferences it.
            PathSegment bestSeg = null;

            // Loop through all segments to find the closest edge point
            foreach (PathSegment aSeg in segments)
            {
                // The distance is measured to the segment's two-point polyline, so it is zero for
                // a point lying on it.
                double distance = GeometryEngine.Distance(aPoint, aSeg.AsPolyline);
                if ((bestSeg == null) || (distance < bestDistance))
                {
                    // We have our first guess or closer match
                    bestDistance = distance;
                    bestSeg = aSeg;

                    // Now check to see if the "split" point will be equal to the the start or end of an edge
                    // If its equal there is no need to split this segment, so set the flag accordingly
                    if (aSeg.StartPoint.IsEqual(aPoint) == true)
                    {
                        bSplit = true;
                    }
                    if (aSeg.EndPoint.IsEqual(aPoint) == true)
                    {
                        bSplit = true;
                    }
                }
            }

            if (bSplit == false)
            {
                // We need to split the closest path at our split point
                List<PathSegment> splitSegments = bestSeg.SplitAt(aPoint);

                segments.Remove(bestSeg);
                // The halves go at the end of the list, which changes the order in which later
                // searches meet segments.
                segments.AddRange(splitSegments);
            }
        }

        #endregion

        #region Private classes to represent fabric path segments

        // Path segment class to represent a section of network fabric
        private class PathSegment
        {
            #region Constructors

            /// <summary>
            /// Only the segment's end points are kept; any curve between them is replaced by a
            /// straight line.
            /// </summary>
            public PathSegment(Segment aSegment)
            {
                Initialise(aSegment.StartPoint, aSegment.EndPoint);
            }

            public PathSegment(MapPoint startPoint, MapPoint endPoint)
            {
                Initialise(startPoint, endPoint);
            }

            #endregion

            #region Interface methods

            /// <summary>
            /// Returns two new segments joined at splitPoint. Children and cost are not carried
            /// over; each half's cost is recomputed from its own end points.
            /// </summary>
            public List<PathSegment> SplitAt(MapPoint splitPoint)
            {
                // Create two new segments and return them
                List<PathSegment> splitSegments = new List<PathSegment>();
                PathSegment firstSegment = new PathSegment(StartPoint, splitPoint);
                PathSegment secondSegment = new PathSegment(splitPoint, EndPoint);

                splitSegments.Add(firstSegment);
                splitSegments.Add(secondSegment);
                return splitSegments;
            }

            /// <summary>
            /// Swaps the ends but leaves AsPolyline and its vertex order as they were, so output
            /// polylines keep the original direction of each segment.
            /// </summary>
            public void ReverseInSitu()
            {
                MapPoint holder = StartPoint;
                StartPoint = EndPoint;
                EndPoint = holder;
            }

            public void AddChildSegment(PathSegment childSeg)
            {
                ChildSegments.Add(childSeg);
            }

            public IReadOnlyList<PathSegment> GetChildSegments()
            {
                return ChildSegments.AsReadOnly();
            }

            #endregion

            #region Composite Polyline methods

            /// <summary>
            /// Flattens this segment and its descendants into a polyline with one part per segment,
            /// in breadth-first order.
            /// </summary>
            public Polyline GetFullPathPolyline()
            {
                // Create the polyline from this segment and all children
                PolylineBuilder polylineBuilder = new PolylineBuilder(this.AsPolyline.SpatialReference);

                // Create a queue to perform a breadth first traversal of the composite path
                Queue<PathSegment> segments = new Queue<PathSegment>();
                segments.Enqueue(this);

                // Process each segment on the queue by adding it to the polyline builder and then checking it for children segments
                while (segments.Count > 0)
                {
                    PathSegment currentSeg = segments.Dequeue();

                    // Add the current (polyline version) of the segment to the builder
                    foreach (ReadOnlyPart aPart in currentSeg.AsPolyline.Parts)
                    {
                        polylineBuilder.AddPart(aPart);
                    }

                    // Add the child segments to the queue
                    foreach (PathSegment aSeg in currentSeg.GetChildSegments())
                    {
                        segments.Enqueue(aSeg);
                    }
                }
                // Return the polyline
                return polylineBuilder.ToGeometry();
            }

            #endregion

            #region Properties

            public MapPoint StartPoint
            {
                get;
                set;
            }
            public MapPoint EndPoint
            {
                get;
                set;
            }
            public double SegmentCost
            {
                get
                {
                    return _SegmentCost;
                }
                set
                {
                    this._SegmentCost = value;
                }
            }
            public Polyline AsPolyline
            {
                get;
                set;
            }

            #endregion

            #region Implementation

            /// <summary>
            /// The cost is the straight-line distance between the end points. For points (0,0) and
            /// (3,4) in a planar spatial reference it is 5.
            /// </summary>
            private void Initialise(MapPoint startPoint, MapPoint endPoint)
            {
                // Save the start and end points as passed
                StartPoint = startPoint;
                EndPoint = endPoint;

                // Create a polyline for the segment
                List<MapPoint> pathPoints = new List<MapPoint>();
                pathPoints.Add(StartPoint);
                pathPoints.Add(EndPoint);

                // Calculate the segment cost
                SegmentCost = GeometryEngine.Distance(StartPoint, EndPoint);

                // Cretae a polyline version of the segment
                AsPolyline = new Polyline(pathPoints);

                // Initialise the child seg of the segment
                ChildSegments = new List<PathSegment>();
            }

            #endregion

            #region Fields

            private double _SegmentCost;

            private List<PathSegment> ChildSegments;

            #endregion
        }

        /// <summary>
        /// One candidate route: an ordered list of segments plus the running total of their costs.
        /// </summary>
        private class TracedPath
        {
            #region Constructors

            public TracedPath()
            {
                Segments = new List<PathSegment>();
            }
            #endregion

            #region Interface Methods

            public void AddSegment(PathSegment aSegment)
            {
                Segments.Add(aSegment);
                // The cost is updated only here, so it always equals the sum of the costs of the
                // added segments.
                PathCost += aSegment.SegmentCost;
            }

            public MapPoint GetLastPoint()
            {
                int lastSegIndex = Segments.Count - 1;
                // Throws on an empty path; every path is created with at least one segment before
                // this is called.
                return Segments[lastSegIndex].EndPoint;
            }

            public Polyline GetAsPolyline()
            {
                List<MapPoint> pathPoints = new List<MapPoint>();
                foreach (PathSegment aSeg in Segments)
                {
                    // The start point of each segment plus the last end point gives one vertex per
                    // junction. Three segments give four vertices.
                    pathPoints.Add(aSeg.StartPoint);
                }
                pathPoints.Add(this.GetLastPoint());
                return new Polyline(pathPoints);
            }

            /// <summary>
            /// Rebuilding through AddSegment makes the copy's cost equal to the original's.
            /// </summary>
            public TracedPath Duplicate()
            {
                TracedPath aNewPath = new TracedPath();
                foreach (PathSegment aSeg in Segments)
                {
                    aNewPath.AddSegment(aSeg);
                }

                return aNewPath;
            }

            #endregion

            #region Properties

            public double PathCost
            {
                get
                {
                    return _PathCost;
                }
                set
                {
                    _PathCost = value;
                }
            }
            public bool IsTerminated
            {
                get
                {
                    return _IsTerminated;
                }
                set
                {
                    _IsTerminated = value;
                }
            }

            #endregion

            #region Fields

            private double _PathCost;
            private List<PathSegment> Segments;
            private bool _IsTerminated;

            #endregion
        }

        #endregion
    }
}
