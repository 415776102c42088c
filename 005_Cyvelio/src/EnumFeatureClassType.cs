/*
 * Names the four vector geometry kinds that a feature class can hold.
 */
using ArcGIS.Core.Geometry;

namespace Cyvelio
{
    public enum EnumFeatureClassType
    {
        POINT,
        MULTIPOINT,
        POLYLINE,
        POLYGON
    }
}
