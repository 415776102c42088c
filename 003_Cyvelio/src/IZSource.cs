/*
 * Looks up an optional Z value at an x, y position in a given spatial reference.
 */
using ArcGIS.Core.Geometry;

public interface IZSource
{
    double? getZ(double x, double y, SpatialReference spatialReference);
}
