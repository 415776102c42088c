/*
 * Declares a Z source that returns an optional Z for an XY point in a given spatial reference,
 * plus structs for a WKID and a survey trace position.
 */
using ArcGIS.Core.Data;
using Autofac;

public interface IZSource
{
    void initialize();
    Cyvelio.ProInputItem getSource();
    double? getZ(double x, double y, ArcGIS.Core.Geometry.SpatialReference spatialReference);
}

namespace Cyvelio
{
  public struct SREF
  {
    public int wkid;
  }

  public struct Survey3DPoint
  {
    public long trace;
    public double x;
    public double y;
    public int inline;
    public int crossline;
  }
}
