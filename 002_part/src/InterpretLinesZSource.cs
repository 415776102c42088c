/// <summary>
/// Finds the nearest polyline point horizontally around (x, y) and returns its negated z when
/// closer than 10 units, otherwise null.
/// </summary>
public class InterpretLinesZSource : IZSource
{
    private const double maxExtrapolationDistance = 10;
    PolyLineSearchTree plst;
    public InterpretLinesZSource(string workspace_str, string featureClass_str)
    {
        plst = Cyvelio.FeatureClassUtils.GetPolylineSearchTree(workspace_str, featureClass_str, null, null);
    }
    public double? getZ(double x, double y)
    {
        double? z = null;
        var nearest_point = plst.getNearestPoint(new Vector2D(x, y));
        if (nearest_point == null) return null;
        // Distance is horizontal; a point exactly 10 away already gives null.
        if (nearest_point != null && ((nearest_point.Value).distance < maxExtrapolationDistance))
        {
            z = -(nearest_point.Value).point.z;
        }
        return z;
    }
}
