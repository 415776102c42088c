/// <summary>
/// Holds the segment array and tree root for nearest-point and intersection queries, tagged with
/// the spatial reference of the segments. Construction builds the tree at once, which reorders the
/// passed array in place. Nearest queries run in two passes. A greedy descent to one leaf gives a
/// first candidate distance, then a pruned search of the whole tree looks only for something
/// strictly closer.
/// </summary>
public class PolyLineSearchTree
{
    public SearchTreeNode root;
    public LineSegment3D[] lineSegments;

    public ArcGIS.Core.Geometry.SpatialReference spatialReference;

    public PolyLineSearchTree(LineSegment3D[] lines, ArcGIS.Core.Geometry.SpatialReference spatialReference)
    {
        this.spatialReference = spatialReference;
        this.lineSegments = lines;
        LineSearchTreeBuilder builder = new LineSearchTreeBuilder(this);
        builder.buildLineSearchTree();
    }

    private List<Vector3D> getlineIntersections(LineSegment3D line)
    {
        return root.getlineIntersections2D(line, this);
    }

    private (Vector3D, double)? getNearestPointFromLine(LineSegment3D line, double maximum_search_radius = double.PositiveInfinity)
    {
        (Vector3D, double)? nearestLineSegmentPoint = root.getNearestLeafNodeLineSegment(line.XY()).getNearestPointOnLineFromLineSegment(line, maximum_search_radius, this);
        if (nearestLineSegmentPoint == null)
        {
            return null;
        }
        double nearestPointDistance = nearestLineSegmentPoint.Value.Item2;
        (Vector3D, double)? res = root.getNearestPointOnLineFromLineSegment(line, nearestPointDistance, this);
        if (res != null) //If we found a closer point within the distance
        {
            return res.Value;
        }
        return nearestLineSegmentPoint;
    }

    public (Vector3D, double)? getNearestPoint(Vector2D point) {
        // Start the search in the leafnode that point "lies" within
        (Vector3D, double)? res = root.getNearestLeafNode(point).getNearestPoint(point, double.PositiveInfinity ,this);
        // Null means the starting leaf produced no candidate, as happens with an empty segment
        // array.
        if (res == null)
        {
            return null;
        }
        double dist = res.Value.Item2;
        (Vector3D, double)? res2 = root.getNearestPoint(point, dist, this);
        if(res2 != null)
        {
            return res2;
        }
        return res;
    }
} 
