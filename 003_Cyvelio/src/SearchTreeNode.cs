/*
 * Node of the bounding-box tree that PolyLineSearchTree queries. box bounds the endpoints of the
 * segments at the inclusive indices idxRange in the tree's segment array, and children is null on
 * leaves. Each query tests the box first, descends only where a result is possible, and does exact
 * segment tests at leaves. The nearest-point searches are branch and bound: the first child's
 * result shrinks the radius passed to the second, so the second returns only something strictly
 * closer.
 */
using System.Collections.Generic;

public class SearchTreeNode
{
    public Box2D box;
    public (int, int) idxRange;
    public (SearchTreeNode, SearchTreeNode)? children;

    public List<Vector3D> getlineIntersections2D(LineSegment3D line, PolyLineSearchTree lst)
    {
        List<Vector3D> res = new List<Vector3D>();
        // A line that misses the box cannot hit any segment beneath it, so the subtree is skipped.
        if (!box.lineIntersect(line.XY()))
        {
            return res;
        }
        if (children == null)
        {
            for (int i = idxRange.Item1; i <= idxRange.Item2; i++)
            {
                // Each hit is computed on the tree segment, so it carries that segment's
                // interpolated z.
                Vector3D? intersection = line.XY().intersection(lst.lineSegments[i], true);
                if (intersection != null)
                {
                    res.Add(intersection.Value);
                }
            }
        }
        else
        {
            List<Vector3D> igs = children.Value.Item1.getlineIntersections2D(line, lst);
            if (igs.Count > 0)
                res.AddRange(igs);
            igs = children.Value.Item2.getlineIntersections2D(line, lst);
            if (igs.Count > 0)
                res.AddRange(igs);
        }
        return res;
    }

    public SearchTreeNode getNearestLeafNode(Vector2D point)
    {
        if (children == null)
        {
            return this;
        }
        // Greedy descent to the child whose box is nearer, with ties going to the second child.
        // The leaf reached is only a starting guess and need not hold the nearest segment.
        double distance_1 = children.Value.Item1.box.distanceToPoint(point);
        double distance_2 = children.Value.Item2.box.distanceToPoint(point);

        if (distance_1 < distance_2)
            return children.Value.Item1.getNearestLeafNode(point);
        else
            return children.Value.Item2.getNearestLeafNode(point);
    }

    public SearchTreeNode getNearestLeafNodeLineSegment(LineSegment2D line)
    {
        if (children == null)
        {
            return this;
        }
        double distance_1 = children.Value.Item1.box.distanceToLineSegment(line);
        double distance_2 = children.Value.Item2.box.distanceToLineSegment(line);

        if (distance_1 < distance_2)
            return children.Value.Item1.getNearestLeafNodeLineSegment(line);
        else
            return children.Value.Item2.getNearestLeafNodeLineSegment(line);
    }

    public (Vector3D, double)? getNearestPoint(Vector2D point, double searchRadius, PolyLineSearchTree lst)
    {
        // Pruning step: nothing in a box farther away than the radius can beat it. A radius of
        // infinity never prunes.
        if (box.distanceToPoint(point) > searchRadius)
        {
            return null;
        }
        if(children == null)
        {
            // Starting at the radius with a strict comparison means a leaf returns only points
            // closer than the radius, or null if there are none.
            double nearest_distance = searchRadius;
            Vector3D? nn_point = null;
            for (int i = idxRange.Item1; i <= idxRange.Item2; i++)
            {
                (Vector3D, double) res = lst.lineSegments[i].nearestPoint2D(point);
                if (res.Item2 < nearest_distance)
                {
                    nearest_distance = res.Item2;
                    nn_point = res.Item1;
                }
            }
            if (nn_point == null)
            {
                return null;
            }
            return (nn_point.Value, nearest_distance);
        }
        else
        {
            (Vector3D, double)? point1 = children.Value.Item1.getNearestPoint(point, searchRadius, lst);
            // Example: radius 5 and a first-child hit at 2 shrink the radius to 2. The second
            // child is then pruned unless its box lies within 2, and any result it returns beats
            // the first.
            if (point1 != null)
            {
                double dist = (point1.Value.Item1.XY() - point).length();
                if (dist < searchRadius)
                {
                    searchRadius = dist;
                }
            }
            (Vector3D, double)? point2 = children.Value.Item2.getNearestPoint(point, searchRadius, lst);
            if (point2 != null)
            {
                return point2;
            }
            return point1;
        }
    }

    public (Vector3D, double)? getNearestPointOnLineFromLineSegment(LineSegment3D linesegment, double searchRadius, PolyLineSearchTree lst)
    {
        // Same pruning and radius-shrinking as getNearestPoint, with distances measured in plan
        // view from box or segment to the query segment.
        if (box.distanceToLineSegment(linesegment.XY()) > searchRadius)
        {
            return null;
        }
        if (children == null)
        {
            double nearest_distance = searchRadius;
            Vector3D? nn_point = null;
            for (int i = idxRange.Item1; i <= idxRange.Item2; i++)
            {
                (Vector3D, double) res = lst.lineSegments[i].nearestPointFromLine2D(linesegment.XY());
                if (res.Item2 < nearest_distance)
                {
                    nn_point = res.Item1;
                    nearest_distance = res.Item2;
                }
            }
            if (nn_point == null)
            {
                return null;
            }
            return (nn_point.Value, nearest_distance);
        }
        else
        {
            (Vector3D, double)? point1 = children.Value.Item1.getNearestPointOnLineFromLineSegment(linesegment, searchRadius, lst);
            if (point1 != null)
            {
                
                if (point1.Value.Item2 < searchRadius)
                {
                    searchRadius = point1.Value.Item2;
                }
            }
            (Vector3D, double)? point2 = children.Value.Item2.getNearestPointOnLineFromLineSegment(linesegment, searchRadius, lst);
            if (point2 != null)
            {
                return point2;
            }
            return point1;
        }
    }
}
