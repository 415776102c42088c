/*
 * Spatial index over 3D line segments for nearest-point and crossing queries in the XY plane. The
 * constructor hands the segment array to LineSearchTreeBuilder, which reorders it in place so each
 * SearchTreeNode owns a contiguous inclusive index range with an XY bounding box. Nearest queries
 * first descend greedily to one leaf to get a candidate distance, then search from the root with
 * that radius, pruning nodes whose box lies farther away. Nearest queries return z from the stored
 * segments, crossing queries from the query line.
 */
using System;
using System.Collections.Generic;

public class PolyLineSearchTree
    {
        public SearchTreeNode root;
        public LineSegment3D[] lineSegments;

        public PolyLineSearchTree(LineSegment3D[] lines)
        {
            // The caller's array is kept, not copied, so the builder's reordering is visible
            // through the array passed in.
            lineSegments = lines;
            LineSearchTreeBuilder builder = new LineSearchTreeBuilder(this);
            builder.buildLineSearchTree();
        }

        private List<Vector3D> getlineIntersections(LineSegment3D line)
        {
            return root.getlineIntersections2D(line, this);
        }

        private (Vector3D point, double distance)? getNearestPointFromLine(LineSegment3D line, double maximum_search_radius = double.PositiveInfinity)
        {
            (Vector3D point, double distance)? nearestFromLeaf = root.getNearestLeafNodeLineSegment(line.XY()).getNearestPointOnLineFromLineSegment(line, maximum_search_radius, this);
            // The leaf nearest the line may hold no segment within maximum_search_radius, giving
            // null.
            if (nearestFromLeaf == null) return null;

            double search_radius = nearestFromLeaf.Value.distance;


            (Vector3D point, double distance)? nearest = root.getNearestPointOnLineFromLineSegment(line, search_radius, this);
            // The root search keeps only strictly closer hits, so it returns null when the leaf's
            // candidate is already the best, and the leaf result is used.
            if (nearest != null)
            {
                return nearest;
            }
            else
            {
                return nearestFromLeaf;
            }
        }

        public (Vector3D point, double distance)? getNearestPoint(Vector2D point)
        {

            //The seach radius of each subsequent iteration can be quickly narrowed down by a hit resulting from searching the nearest convex from the point
            (Vector3D point, double distance)? nearestFromLeaf = root.getNearestLeafNode(point).getNearestPoint(point, double.PositiveInfinity, this);
            // Null only when the chosen leaf yields no segment, e.g. an empty array gives a root
            // with range (0, -1).
            if (nearestFromLeaf == null) return null;

            double search_radius = nearestFromLeaf.Value.distance;

            (Vector3D point, double distance)? nearest = root.getNearestPoint(point, search_radius, this);
            // As above, null here means nothing strictly closer than the leaf's candidate exists.
            if (nearest != null)
            {
                return nearest;
            }
            else
            {
                return nearestFromLeaf;
            }
        }
    }

/// <summary>
/// Tree node whose box bounds the XY of segments idxRange.start..idxRange.stop, inclusive, in the
/// shared array; children is null on leaves, and the two children split that range into adjacent
/// parts.
/// </summary>
public class SearchTreeNode
{
    public Box2D box;
    public (int start, int stop) idxRange;
    public (SearchTreeNode start, SearchTreeNode stop)? children;

    public List<Vector3D> getlineIntersections2D(LineSegment3D line, PolyLineSearchTree lst)
    {
        List<Vector3D> res = new List<Vector3D>();
        // A line missing the box cannot cross any segment inside, so the subtree is skipped.
        if (!box.lineIntersect(line.XY()))
        {
            return res;
        }
        if (children == null)
        {
            for (int i = idxRange.start; i <= idxRange.stop; i++)
            {
                // The crossing point is computed on the query line, so its z comes from the query
                // rather than the stored segment.
                Vector3D? shared_point = lst.lineSegments[i].XY().intersection(line, true);
                if (shared_point != null)
                {
                    res.Add((Vector3D)shared_point);
                }
            }
        }
        else
        {
            List<Vector3D> part = children.Value.start.getlineIntersections2D(line, lst);
            if (part.Count > 0)
            {
                res.AddRange(part);
            }
            part = children.Value.stop.getlineIntersections2D(line, lst);
            if (part.Count > 0)
            {
                res.AddRange(part);
            }
        }
        return res;
    }

    //node nearest point
    public SearchTreeNode getNearestLeafNode(Vector2D point)
    {
        if (children == null)
        {
            return this;
        }

        double distance_start_child = children.Value.start.box.distanceToPoint(point);
        double distance_stop_child = children.Value.stop.box.distanceToPoint(point);

        // Greedy descent into the child whose box is closer, ties going to the stop child; the
        // leaf found need not hold the nearest segment and only seeds the search radius.
        if (distance_start_child < distance_stop_child)
        {
            return children.Value.start.getNearestLeafNode(point);
        }
        else
        {
            return children.Value.stop.getNearestLeafNode(point);
        }
    }



    public SearchTreeNode getNearestLeafNodeLineSegment(LineSegment2D line)
    {
        if (children == null)
        {
            return this;
        }

        double distance_start_child = children.Value.start.box.distanceToLineSegment(line);
        double distance_stop_child = children.Value.stop.box.distanceToLineSegment(line);

        // Same greedy choice, using the distance from each child's box to the segment.
        if (distance_start_child < distance_stop_child)
        {
            return children.Value.start.getNearestLeafNodeLineSegment(line);
        }
        else
        {
            return children.Value.stop.getNearestLeafNodeLineSegment(line);
        }
    }

    //node nearest points
    public (Vector3D point, double distance)? getNearestPoint(Vector2D point, double searchRadius, PolyLineSearchTree lst)
    {
        //There can not possibly be points within this convex
        if (box.distanceToPoint(point) > searchRadius) return null;


        // Leaf: only hits strictly below searchRadius count, so a segment exactly at the radius is
        // not returned.
        if (children == null)
        {
            double smallestDistance = searchRadius;

            Vector3D? nearestPoint = null;

            for (int i = idxRange.start; i <= idxRange.stop; i++)
            {
                (Vector3D point, double distance) nearest = lst.lineSegments[i].nearestPoint2D(point);
                if (nearest.distance < smallestDistance)
                {
                    smallestDistance = nearest.distance;
                    nearestPoint = nearest.point;
                }
            }
            if (nearestPoint == null)
            {
                return null;
            }
            return (
                point: (Vector3D)nearestPoint,
                distance: smallestDistance);
        }
        else
        {
            (Vector3D point, double distance)? startChild = children.Value.start.getNearestPoint(point, searchRadius, lst);
            //The childs found so far is a good candidate to reduce the search radius
            if (startChild != null) 
            {
                // A hit from the start child tightens the radius for the stop child, e.g. radius 8
                // and a start hit at 3 let the stop child prune boxes farther than 3.
                double distanceToPoint = startChild.Value.point.XY().distanceTo(point);
                if (distanceToPoint < searchRadius)
                {
                    searchRadius = distanceToPoint;
                }
            }

            (Vector3D point, double distance)? stopChild = children.Value.stop.getNearestPoint(point, searchRadius, lst);

            // A stop hit exists only when strictly closer than the start hit, because the radius
            // was lowered to it, so preferring it yields the nearer of the two.
            if (stopChild != null)
            {
                return stopChild;
            }
            return startChild;
        }
    }


    public (Vector3D point, double distance)? getNearestPointOnLineFromLineSegment(LineSegment3D linesegment, double searchRadius, PolyLineSearchTree lst)
    {
        //There can not possibly be points within this convex
        if (box.distanceToLineSegment(linesegment.XY()) > searchRadius) return null;

        // Leaf distances are horizontal, from nearestPointFromLine2D, and returned points lie on
        // the stored segment.
        if (children == null)
        {
            double smallestDistance = searchRadius;

            Vector3D? nearestPoint = null;

            for (int i = idxRange.start; i <= idxRange.stop; i++)
            {
                (Vector3D point, double distance) nearest = lst.lineSegments[i].nearestPointFromLine2D(linesegment.XY());
                if (nearest.distance < smallestDistance)
                {
                    nearestPoint = nearest.point;
                    smallestDistance = nearest.distance;
                }
            }

            if (nearestPoint == null)
            {
                return null;
            }
            return (
                point: (Vector3D)nearestPoint,
                distance: smallestDistance);
        }
        else
        {
            (Vector3D point, double distance)? startChild = children.Value.start.getNearestPointOnLineFromLineSegment(linesegment, searchRadius, lst);
            
            if(startChild != null)
            {
                // The start child's distance narrows the radius for the stop child, as in
                // getNearestPoint.
                if (startChild.Value.distance < searchRadius) {
                    searchRadius = startChild.Value.distance;
                }
            }

            (Vector3D point, double distance)? stopChild = children.Value.stop.getNearestPointOnLineFromLineSegment(linesegment, searchRadius, lst);
            if (stopChild != null)
            {
                return stopChild;
            }
            return startChild;
        }
    }
}

/// <summary>
/// Builds the tree by recursive in-place partitioning of PolyLineSearchTree.lineSegments; it writes
/// root and reorders the array, so it must run before any query.
/// </summary>
public class LineSearchTreeBuilder
{
    private PolyLineSearchTree lst;

    //Trade off between memory and computing speed
    //Lower numbers = more computing speed and less memory
    //Higher numbers = Less computing speed and more memory
    private int maxNumLevels;
    //Lower numbers = More computing speed and more memory
    //Higher numbers = Less computing speed and less memory
    private int minNumChildElements;
    public LineSearchTreeBuilder(PolyLineSearchTree lst)
    {
        this.lst = lst;
    }
    public void buildLineSearchTree()
    {
        // Nodes split only while holding at least 12 segments (stopIdx - startIdx > 10) and below
        // level 15; e.g. range 0..11 splits, while 0..10 stays a leaf.
        minNumChildElements = 10;
        maxNumLevels = 15;
        lst.root = buildNode(0, lst.lineSegments.Length - 1, 0);
    }

    private SearchTreeNode buildNode(int startIdx, int stopIdx, int level)
    {
        Box2D bounds = getBounds(startIdx, stopIdx);

        SearchTreeNode res = new SearchTreeNode
        {
            box = bounds,
            idxRange = (start: startIdx, stop: stopIdx)
        };

        if (stopIdx - startIdx > minNumChildElements && level < maxNumLevels)
        {
            Vector2D center = new Vector2D(
                (bounds.max.x + bounds.min.x) * 0.5,
                (bounds.max.y + bounds.min.y) * 0.5);

            int[] countX = countSplitElements(startIdx, stopIdx, 0, center.x);
            int numBalanceX = Math.Abs(countX[0] - countX[1]);
            int[] countY = countSplitElements(startIdx, stopIdx, 1, center.y);
            int numBalanceY = Math.Abs(countY[0] - countY[1]);


            // Picks y (1) when the x imbalance is greater or equal, otherwise x; e.g. counts 9/3
            // in x and 6/6 in y give imbalances 6 and 0, so y is split.
            int splitDim = numBalanceX >= numBalanceY ? 1 : 0;
            
            int start = startIdx;
            int stop = stopIdx;
            // Two-pointer partition by segment midpoint: start skips items below the center, stop
            // skips items at or above it, and mismatched pairs are swapped until the pointers
            // meet.
            while (start != stop)
            {
                LineSegment3D cur;
                cur = lst.lineSegments[start];
                while (cur.center(splitDim) < center[splitDim] && start != stop)
                {
                    start++;
                    cur = lst.lineSegments[start];
                }
                cur = lst.lineSegments[stop];
                while (cur.center(splitDim) >= center[splitDim] && start != stop)
                {
                    stop--;
                    cur = lst.lineSegments[stop];
                }

                if (start != stop)
                {
                    LineSegment3D temp = lst.lineSegments[start];
                    lst.lineSegments[start] = lst.lineSegments[stop];
                    lst.lineSegments[stop] = temp;
                    start++;
                    if (stop != start)
                    {
                        stop--;
                    }
                }
            }
            // The item where the pointers met joins its own side; either way stop ends at start +
            // 1, so the children cover startIdx..start and stop..stopIdx without gap or overlap.
            LineSegment3D loop = lst.lineSegments[start];
            if (loop.center(splitDim) < center[splitDim])
            {
                stop++;
            }
            else
            {
                start--;
            }



            SearchTreeNode startNode = buildNode(startIdx, start, level + 1);
            SearchTreeNode stopNode = buildNode(stop, stopIdx, level + 1);

            res.children = (start: startNode, stop: stopNode);
        }
        return res;
    }

    //Count how many items are localized before and after the split value
    private int[] countSplitElements(int startIdx, int stopIdx, int splitDim, double splitValue) {
        int num_before = 0;
        int num_after = 0;
        // Midpoints equal to the split value count as after, matching the partition's >= test.
        for (int i = startIdx; i <= stopIdx; i++) {
            if (lst.lineSegments[i].center(splitDim) < splitValue)
            {
                num_before++;
            }
            else
            {
                num_after++;
            }
        }
        return new int[] { num_before, num_after };
    }

    //Get the Bounding Box of all line elements
    private Box2D getBounds(int startIdx, int stopIdx) {
        Vector2D min = new Vector2D(double.PositiveInfinity,
                      double.PositiveInfinity);
        Vector2D max = new Vector2D(double.NegativeInfinity,
                      double.NegativeInfinity);
        // Only the XY of both endpoints is used, so z never affects the box; an empty range leaves
        // min at +infinity and max at -infinity.
        for (int i = startIdx; i <= stopIdx; i++)
        {
            LineSegment3D seg = lst.lineSegments[i];
            if (seg.start.x < min.x) { min.x = seg.start.x; }
            if (seg.stop.x < min.x) { min.x = seg.stop.x; }
            if (seg.start.y < min.y) { min.y = seg.start.y; }
            if (seg.stop.y < min.y) { min.y = seg.stop.y; }

            if (seg.start.x > max.x) { max.x = seg.start.x; }
            if (seg.stop.x > max.x) { max.x = seg.stop.x; }
            if (seg.start.y > max.y) { max.y = seg.start.y; }
            if (seg.stop.y > max.y) { max.y = seg.stop.y; }
        }

        return new Box2D(min, max);
    }
}
