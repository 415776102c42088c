using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio.UI.SegyScanner
{
    /// <summary>
    /// Finds the map's surfaces (its raster layers) under the trace positions of the scanner's
    /// section: one intersection per surface with a value under at least one trace, its z read from
    /// band 1 at each position, null where the surface has no value.
    /// </summary>
    public class SurfaceIntersectionsProvider : ISurfaceIntersectionsProvider
    {
        public Task<IReadOnlyList<SurfaceIntersection>> QueryIntersectingSurfacesAsync(
            IReadOnlyList<Coordinate2D> coordinates, SpatialReference spatialRef, MapView mapView,
            IReadOnlyList<SurfaceIntersection> currentIntersections)
        {
            return QueuedTask.Run<IReadOnlyList<SurfaceIntersection>>(() =>
            {
                var intersections = new List<SurfaceIntersection>();
                if (mapView?.Map == null)
                    return intersections;
                foreach (var layer in mapView.Map.GetLayersAsFlattenedList().OfType<BasicRasterLayer>())
                {
                    Raster raster = layer.GetRaster();
                    if (raster == null)
                        continue;
                    var points = coordinates.Select(c => SurfacePoint(raster, c, spatialRef)).ToList();
                    if (points.Any(p => p != null))
                        intersections.Add(new SurfaceIntersection { Name = layer.Name, Coordinates = points });
                }
                return intersections;
            });
        }

        /// <summary>The surface point under the position, in the section's coordinates; null off the surface or on no data.</summary>
        private static Point3D SurfacePoint(Raster raster, Coordinate2D position, SpatialReference spatialRef)
        {
            MapPoint point = MapPointBuilderEx.CreateMapPoint(position, spatialRef);
            SpatialReference rasterRef = raster.GetSpatialReference();
            if (spatialRef != null && rasterRef != null && !spatialRef.IsEqual(rasterRef))
                point = (MapPoint)GeometryEngine.Instance.Project(point, rasterRef);
            var (column, row) = raster.MapToPixel(point.X, point.Y);
            if (column < 0 || row < 0 || column >= raster.GetWidth() || row >= raster.GetHeight())
                return null;
            using PixelBlock block = raster.CreatePixelBlock(1, 1);
            raster.Read(column, row, block);
            var mask = (byte[])block.GetNoDataMask(0, false);
            if ((mask[0] & 0x80) == 0)
                return null;
            return new Point3D(position.X, position.Y, Convert.ToDouble(block.GetValue(0, 0, 0)));
        }
    }
}
