/*
 * Answers nearest-point queries against a set of 3D segments through a tree of XY bounding boxes
 * built in the constructor. A query first descends greedily to one leaf to get a candidate
 * distance. It then searches from the root with that distance as its radius, so most boxes are
 * pruned.
 */
using ArcGIS.Core.Geometry;

public class PolyLineSearchTree
{
    public SearchTreeNode root;
    public LineSegment3D[] lineSegments;
    public SpatialReference spatialReference;

    /// <summary>
    /// lines is kept by reference, so the caller's array is the one the builder reorders.
    /// </summary>
    public PolyLineSearchTree(LineSegment3D[] lines, SpatialReference spatialReference)
    {
        this.spatialReference = spatialReference;
        lineSegments = lines;
        LineSearchTreeBuilder builder = new LineSearchTreeBuilder(this);
        builder.buildLineSearchTree();
    }

    private List<Vector3D> getlineIntersections(LineSegment3D line)
    {
        return root.getlineIntersections2D(line, this);
    }

    private (Vector3D, double)? getNearestPointFromLine(LineSegment3D line, double maximum_search_radius = Double.PositiveInfinity)
    {
        var t1 = root.getNearestLeafNodeLineSegment(line.XY());
        var t2 = t1.getNearestPointOnLineFromLineSegment(line, maximum_search_radius, this);
        if (!t2.HasValue) {
            return null;
        }
        var t2v = t2.Value;
        double r = t2v.Item2;
        var t3 = root.getNearestPointOnLineFromLineSegment(line, r, this);
        if (t3.HasValue) { return t3; } 
        return t2;
    }
    
    public (Vector3D, double)? getNearestPoint(Vector2D point, double maxDistance = Double.PositiveInfinity)
    {
        // With a finite maxDistance, the whole query is rejected when even the root box is farther
        // away.
        if (maxDistance != Double.PositiveInfinity && root.box.distanceToPoint(point) > maxDistance) {
            return null;
        }
        var t1 = root.getNearestLeafNode(point);
        var t2 = t1.getNearestPoint(point, maxDistance, this);
        double r = maxDistance;
        if (t2.HasValue) {
            var t2v = t2.Value;
            r = t2v.Item2;
        }
        // The root search accepts only points strictly closer than r, so it returns null when the
        // leaf candidate is already the best, and t2 is returned instead. If the leaf found
        // nothing, r stays maxDistance.
        var t3 = root.getNearestPoint(point, r, this); 
        if (t3.HasValue) { return t3; } 
        return t2;
    }
}
