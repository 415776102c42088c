/*
 * Answers a depth query at a plan-view point from the nearest digitised line. A polyline search
 * tree is built on first use and rebuilt whenever the caller's spatial reference differs from the
 * one it was built in. The z of the nearest point is then returned negated.
 */
using ArcGIS.Core.Geometry;
using System.Linq;

public class InterpretLinesZSource : IZSource
{

    private PolyLineSearchTree? plst;
    private string workspace_str;
    private string featureclass_str;
    private const double maxExtrapolationDistance = 10;  // Max distance from z-source before value becomes null .  

    public InterpretLinesZSource(string workspace_str, string featureClass_str)
    {
        this.workspace_str = workspace_str;
        this.featureclass_str = featureClass_str;
    }

    public double? getZ(double x, double y, SpatialReference spatialReference)
    {
        if (plst == null || !this.plst.spatialReference.IsEqual(spatialReference))
        {
            this.plst = Cyvelio.FeatureClassUtils.GetPolylineSearchTree(this.workspace_str, this.featureclass_str, null, spatialReference);
        }


        (Vector3D, double)? res = plst.getNearestPoint(new Vector2D(x, y));
        if(res == null)
        {
            return null;
        }
        // Only a hit strictly closer than maxExtrapolationDistance, in the plan-view units of the
        // query, yields a value; farther hits give null.
        if (res != null && res.Value.Item2 < maxExtrapolationDistance)
        {
            (Vector3D, double) point = res.Value;
            return -point.Item1.z;
        }
        return null;
    }
}
