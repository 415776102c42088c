/*
 * Lists four geometry kinds that a feature class can take.
 */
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
