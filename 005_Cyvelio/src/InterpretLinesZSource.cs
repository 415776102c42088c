using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Cyvelio;


/// Given a feature class (polygon or polyline) with top horizons, this ZSource can interpolate depths for given coordinates. 
/// This might be used as an alternative to the RasterZSource.class
public class InterpretLinesZSource : IZSource
{
    /// <summary>
    /// A point farther than this from the nearest interpreted line gets no depth.
    /// </summary>
    const double maxExtrapolationDistance = 10; //in meters
    PolyLineSearchTree? plst;
    TableConnectionBase featureClassConnection;
    ProInputItem inputItem;

    public void initialize()
    {
        featureClassConnection = ProInputItemLoader.instance.getFeatureClassConnection(inputItem);
    }

    public InterpretLinesZSource(ProInputItem inputItem)
    {
        this.inputItem = inputItem;
    }

    public ProInputItem getSource()
    {
        return inputItem;
    }

    public double? getZ(double x, double y, SpatialReference spatialReference)
    {
        // The search tree is built lazily and rebuilt when the spatial reference changes. The
        // definition query is honoured, with null treated as no filter.
        if ( plst == null || !plst.spatialReference.IsEqual(spatialReference) ) {
            string defquery = featureClassConnection.activeDefinitionQuery == null ? "" : featureClassConnection.activeDefinitionQuery;
            plst = FeatureClassUtils.GetPolylineSearchTree(featureClassConnection.featureClass, defquery, spatialReference);
        }

        (Vector3D s, double d)? nearp = plst.getNearestPoint(new Vector2D(x, y), double.PositiveInfinity);
        if ( nearp == null ) {
            return null;
        }
        if ( nearp != null && nearp?.d < maxExtrapolationDistance ) {
            // Line z values are negated to give positive depths, the same as the raster source.
            return -nearp?.s.z;
        } else {
            return null;
        }
    }

}
