/// <summary>
/// A node of the segment bounding-box tree: box bounds the XY endpoints of the segments in idxRange
/// of the owning tree's array, and children is null for a leaf. Queries prune subtrees by box
/// distance and scan segments only in leaf ranges. The nearest-point searches pass a radius,
/// tightened by the first child's result, on to the second child.
/// </summary>
public class SearchTreeNode
{
    public Box2D box;
    /// <summary>
    /// Inclusive start and stop indices into the PolyLineSearchTree's lineSegments.
    /// </summary>
    public (Int32, Int32) idxRange;
    public (SearchTreeNode, SearchTreeNode)? children;
    
    public List<Vector3D> getlineIntersections2D(LineSegment3D line, PolyLineSearchTree lst)
    {
        var res = new List<Vector3D>();
        // A box that the line's XY projection cannot touch is skipped together with all of its
        // segments.
        if (!box.lineIntersect(line.XY())) {
            return res;
        }

        if (children == null) {
            for(int i = idxRange.Item1; i <= idxRange.Item2; i++) {
                Vector3D? r = (lst.lineSegments[i].XY()).intersection(line);
                if (r != null) {
                    res.Add(r.Value);
                }
            }
        } else {
            var t = children.Value.Item1.getlineIntersections2D(line, lst);
            if (t.Count > 0) {
                res.AddRange(t);
            }
            t = children.Value.Item2.getlineIntersections2D(line, lst);
            if (t.Count > 0) {
                res.AddRange(t);
            }
        }
        
        return res;
    }

    /// <summary>
    /// Descends greedily into the child whose box is closer; on equal distances, such as a point
    /// inside both boxes, the second child wins. The leaf found need not hold the nearest segment,
    /// so it only supplies a starting radius.
    /// </summary>
    public SearchTreeNode getNearestLeafNode(Vector2D point) 
    {   
        if (children == null) {
            return this;
        }
        var d1 = children.Value.Item1.box.distanceToPoint(point);
        var d2 = children.Value.Item2.box.distanceToPoint(point); 
        if (d1 < d2) {
            return children.Value.Item1.getNearestLeafNode (point);
        }
        return children.Value.Item2.getNearestLeafNode(point);
    }

    /// <summary>
    /// Same descent as getNearestLeafNode, using box-to-segment distance instead of box-to-point
    /// distance.
    /// </summary>
    public SearchTreeNode getNearestLeafNodeLineSegment(LineSegment2D line) 
    {   
        if (children == null) {
            return this;
        }

        double d1 = children.Value.Item1.box.distanceToLineSegment(line);
        double d2 = children.Value.Item2.box.distanceToLineSegment(line); 
        if (d1 < d2) {
            return children.Value.Item1.getNearestLeafNodeLineSegment (line);
        }
        return children.Value.Item2.getNearestLeafNodeLineSegment(line);
    }

    /// <summary>
    /// Returns the nearest point strictly closer than searchRadius, or null. A leaf scans its
    /// segments; an inner node searches its first child, tightens the radius with that result, then
    /// searches the second child.
    /// </summary>
    public (Vector3D, double)? getNearestPoint(Vector2D point, double searchRadius, PolyLineSearchTree lst)
    {
        if (box.distanceToPoint(point) > searchRadius) {
            return null;
        }

        if (children == null) {
            double d = searchRadius;
            Vector3D? point_min_distance = null;
            for(int i = idxRange.Item1; i <= idxRange.Item2; i++) {
                (Vector3D p, double d_tmp) = lst.lineSegments[i].nearestPoint2D(point);
                if (d_tmp < d) {
                    d = d_tmp;
                    point_min_distance = p;
                }
            }
            if (point_min_distance == null) {
                return null;
            }
            return (point_min_distance.Value, d);
        }

        var n1 = children.Value.Item1.getNearestPoint(point, searchRadius, lst);
        if (n1 != null) {
            double dist_d1;
            var (p1, _) = n1.Value;
            dist_d1 = (p1.XY() - point).length();
            if (dist_d1 < searchRadius) {
                searchRadius = dist_d1;
            }            
        }

        var n2 = children.Value.Item2.getNearestPoint(point, searchRadius, lst);
        // The second child returns a result only when it is strictly closer than the tightened
        // radius, so a non-null n2 always beats n1.
        if (n2 != null) {
            return n2;
        }

        return n1;
    }
    /// <summary>
    /// Same pruning scheme as getNearestPoint, measured from the XY projection of linesegment; the
    /// returned points lie on the tree's segments.
    /// </summary>
    public (Vector3D, double)? getNearestPointOnLineFromLineSegment(LineSegment3D linesegment, double searchRadius, PolyLineSearchTree lst)
    {
        if (box.distanceToLineSegment(linesegment.XY()) > searchRadius) {
            return null;
        }

        if (children == null) {
            double dist_searchRadius = searchRadius;
            Vector3D? p_nearest = null;
            for(int i = idxRange.Item1; i <= idxRange.Item2; i++) {
                (Vector3D p_, double d) = lst.lineSegments[i].nearestPointFromLine2D(linesegment.XY());
                if (d < dist_searchRadius) {
                    p_nearest = p_;
                    dist_searchRadius = d;
                }
            }
            if (p_nearest == null) {
                return null;
            }
            return (p_nearest.Value, dist_searchRadius);
        }

        var n1 = children.Value.Item1.getNearestPointOnLineFromLineSegment(linesegment, searchRadius, lst);
        
        if (n1 != null && n1.Value.Item2 < searchRadius) {
            searchRadius = n1.Value.Item2;
        }

        var n2 = children.Value.Item2.getNearestPointOnLineFromLineSegment(linesegment, searchRadius, lst);
        if (n2 != null) {
            return n2;
        }

        return n1;
    }


}
