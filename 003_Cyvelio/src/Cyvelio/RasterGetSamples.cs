using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;

using Path = System.IO.Path;

namespace Cyvelio
{
    public class Point3D
    {
        public double x;
        public double y;
        public double z;

        public Point3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Point2D
    {
        public double x;
        public double y;
        public string spatialReference;

        public Point2D(double x, double y, string sref)
        {
            this.x = x;
            this.y = y;
            this.spatialReference = sref;
        }
    }

    public class ResultLocation
    {
        public double value { get; set; }
        public int locationId { get; set; }
    }

    public class GetSamplesResult
    {
        public List<ResultLocation> samples_;
        public List<ResultLocation> samples { get => samples_; set => samples_ = value; }

        public GetSamplesResult()
        {
            samples_ = new List<ResultLocation>();
        }
    }

    public partial class RasterGetSamples
    {
        /// <summary>
        /// Nearest pixel sampling. It returns one entry per input point, in input order, with null
        /// for points outside the raster or on a missing pixel value.
        /// </summary>
        private static List<Point3D> getSamplesFromRasterDataset(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
        {
            // Running in background, no map, use basic raster data object, not raster...
            var raster = rasterdataset.CreateDefaultRaster();

            // Seems to work well even with multiple bands and not using raster mosaic functions...
            raster = (raster.GetBand(bandId).CreateDefaultRaster());

            var results = new List<Point3D>();

            int width = raster.GetWidth();
            int height = raster.GetHeight();

            for (int iPoint = 0; iPoint < pointlist.Count; iPoint++)
            {
                var point = pointlist[iPoint];
                // MapToPixel gives integer pixel indexes, so a point anywhere inside a pixel
                // returns that pixel's value.
                var (column, row) = raster.MapToPixel(point.X, point.Y);

                // Skip coordinates out of raster range...
                if (column < 0 || column > width - 1 || row < 0 || row > height - 1)
                {
                    results.Add(null);
                    continue;
                }

                var newValue = raster.GetPixelValue(0, column, row);
                if (newValue == null)
                {
                    results.Add(null);
                    continue;
                }

                Point3D p;
                if (newValue.GetType() == typeof(float))
                {
                    p = new Point3D(point.X, point.Y, (float)newValue);
                }
                else if (newValue.GetType() == typeof(double))
                {
                    p = new Point3D(point.X, point.Y, (double)newValue);
                }
                else
                {
                    // Other pixel types are converted through their string form, so the value must
                    // print as a parseable number.
                    var d = Convert.ToDouble(newValue.ToString());
                    p = new Point3D(point.X, point.Y, d);
                }

                results.Add(p);
            }

            return results;
        }

        /// <summary>
        /// Resamples a 1x1 pixel window centred on each point with cubic convolution. The window is
        /// fixed at 1 map unit on each side, whatever the raster's cell size.
        /// </summary>
        private static List<Point3D> getSamplesFromRasterDataset2(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
        {
            // Running in background, no map, use basic raster data object, not raster...
            var raster = (rasterdataset is RasterDataset dataset) ? dataset.CreateFullRaster() : rasterdataset.CreateDefaultRaster();

            // Seems to work well even with multiple bands and not using raster mosaic functions...
            raster = (raster.GetBand(bandId).CreateDefaultRaster());

            var raster_extent = raster.GetExtent();
            raster.SetWidth(1);
            raster.SetHeight(1);
            raster.SetResamplingType(RasterResamplingType.CubicConvolution);

            var results = new List<Point3D>();

            for (int iPoint = 0; iPoint < pointlist.Count; iPoint++)
            {
                var point = pointlist[iPoint];
                MapPoint mapPoint = MapPointBuilderEx.CreateMapPoint(point.X, point.Y);

                // Avoid invalid values outside raster...
                if (!GeometryEngine.Instance.Contains(raster_extent, mapPoint))
                {
                    results.Add(null);
                    continue;
                }

                var envelope = EnvelopeBuilderEx.CreateEnvelope(point.X - 0.5, point.Y - 0.5, point.X + 0.5, point.Y + 0.5);
                raster.SetExtent(envelope);

                var newValue = raster.GetPixelValue(0, 0, 0);
                if (newValue == null)
                {
                    results.Add(null);
                    continue;
                }

                Point3D p;
                if (newValue.GetType() == typeof(float))
                {
                    p = new Point3D(point.X, point.Y, (float)newValue);
                }
                else if (newValue.GetType() == typeof(double))
                {
                    p = new Point3D(point.X, point.Y, (double)newValue);
                }
                else
                {
                    var d = Convert.ToDouble(newValue.ToString());
                    p = new Point3D(point.X, point.Y, d);
                }

                results.Add(p);
            }

            return results;
        }

        /// <summary>
        /// A null value, meaning no data, becomes NaN so that the bilinear check can reject it.
        /// </summary>
        private static double objectToDouble(object o)
        {
            if (o == null)
            {
                return Double.NaN;
            }
            else if (o.GetType() == typeof(float))
            {
                return (float)o;
            }
            else if (o.GetType() == typeof(double))
            {
                return (double)o;
            }
            else
            {
                return Convert.ToDouble(o);
            }
        }

        /// <summary>
        /// Returns (value, false) when the 2x2 neighbourhood does not fit in the block or any
        /// corner is NaN. Col and row count upward from the bottom left.
        /// </summary>
        private static Tuple<double,bool> getBilinearInterpolatedValueFromRaster(PixelBlock raster, double col, double row)
        {
            int width = raster.GetWidth();
            int height = raster.GetHeight();

            //  1 value in ground model should area 1 x1 meters not 0 x 0 meters, so we cannot start this calculation with 0 indexes...
            //
            int ix = (int)System.Math.Floor(col);
            // The fractional part is the interpolation weight. For example col 3.25 gives ix 3 and
            // colFactor 0.25.
            double colFactor = (double)(col - ix);

            int iy = (int)System.Math.Floor(row);
            double rowFactor = (double)(row - iy);

            // Return zero if values are out of area of block of two pixels values...
            if ( ix < 0 || ix > (width - 2) || iy < 0 || iy > (height - 2))
            {
                return new Tuple<double, bool>(0, false);
            }

            // MapToPixel (col, row) zero in left corner of raster, but PixelBlock.GetValue (x, y) has zero in left upper corner of raster...
            // Replace BilinearInterpolation function with own zero counting sytem to get same results as GDAL library GetSamples...
            //
            double q11 = objectToDouble(raster.GetValue(0, ix, height - iy - 1));
            double q21 = objectToDouble(raster.GetValue(0, ix + 1, height - iy - 1));

            double q12 = objectToDouble(raster.GetValue(0, ix, height - (iy + 1) - 1));
            double q22 = objectToDouble(raster.GetValue(0, ix + 1, height - (iy + 1) - 1));

            // Dummy values should created invalid results as GDAL library implementation do...
            //
            if (Double.IsNaN(q11) || Double.IsNaN(q12) || Double.IsNaN(q21) || Double.IsNaN(q22))
            {
                return new Tuple<double, bool>(0, false);
            }

            var temp1 = q11 * (1.0 - colFactor) + q21 * colFactor;
            var temp2 = q12 * (1.0 - colFactor) + q22 * colFactor;
            var newValue = temp1 * (1.0 - rowFactor) + temp2 * rowFactor;

            return new Tuple<double, bool>(newValue, true);
        }

        /// <summary>
        /// Block cached bilinear sampling. The raster is read in 256x256 windows, and a window is
        /// read again only when a point falls in a different block than the previous one. Sorting
        /// points spatially therefore cuts down reads.
        /// </summary>
        private static List<Point3D> getSamplesFromRasterDataset3(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
        {
            // Running in background, no map, use basic raster data object, not raster...
            var raster = (rasterdataset is RasterDataset dataset) ? dataset.CreateFullRaster() : rasterdataset.CreateDefaultRaster();

            // Seems to work well even with multiple bands and not using raster mosaic functions...
            raster = (raster.GetBand(bandId).CreateDefaultRaster());

            var raster_extent = raster.GetExtent();

            var width = raster.GetWidth();
            var height = raster.GetHeight();

            // The cell size is the extent divided by width. For example an extent of 1000 over
            // 1000 columns gives diffx 1.0.
            var diffx = (raster_extent.Width / width);
            var diffy = (raster_extent.Height / height);

            // This can considerably affect performance:
            //
            // Same "optimal" 256x256 block size is used for both create raster and read raster operations.
            // Create raster function seems to have considerably better performance with smaller blocks
            // and read raster has better performance with larger blocks. Raster *can* be created with size
            // of sample area, but format seems to be lost this way and sample block created do not work (at least with tiff files).
            //
            int blockSize = 256;
            // Neighbouring blocks step by 255 cells and overlap by one cell, so the right and top
            // neighbours of a block's last cell are in the same block.
            int blockSizeDiff = blockSize - 1;

            raster.SetWidth(blockSize);
            raster.SetHeight(blockSize);
            raster.SetResamplingType(RasterResamplingType.NearestNeighbor);

            // Create raster seems to be considerably slow...
            int block_x = 0;
            int block_y = 0;
            int runNumber = 0;

            // So. We do this for each different block_x and block_y, reusing extent for same block face more than once.
            //
            var raster_block = raster.CreatePixelBlock(blockSize, blockSize);

            var results = new List<Point3D>();

            for (int iPoint = 0; iPoint < pointlist.Count; iPoint++)
            {
                var point = pointlist[iPoint];

                // Calculate column and row at original raster resolution. When moving between blocks we need to
                // add this (column, row) to new block envelope as new starting (0, 0) point...
                //
                var column = (point.X - raster_extent.XMin) / diffx;
                var row = (point.Y - raster_extent.YMin) / diffy;

                // Avoid invalid values outside raster -- do not even allow points on raster edge
                // get values as in GDAL SDK get samples function...
                if (column < 0 || column >= width || row < 0 || row >= height)
                {
                    results.Add(null);
                    continue;
                }

                // For example column 600 gives b_x 2, which starts at cell 510 and leaves a local
                // column of 90.
                int b_x = (int)Math.Floor(column / blockSizeDiff);
                int b_y = (int)Math.Floor(row / blockSizeDiff);

                // runNumber 0 forces the first read even when the first point is in block (0,0).
                if (runNumber == 0 || block_x != b_x || block_y != b_y)
                {
                    // Also run first sample run - signal it with runNumber 0
                    //
                    runNumber++;

                    // Create raster can be very slow so we should avoid running it without good reasons...
                    var newEnvelope = EnvelopeBuilderEx.CreateEnvelope(raster_extent.XMin + b_x * blockSizeDiff * diffx,
                        // Add diffx to get enough area to calculate bilinear interpolated value...
                        (raster_extent.XMin + ((b_x + 1) * blockSizeDiff) * diffx) + diffx,
                        (raster_extent.YMin + b_y * blockSizeDiff * diffy),
                        // Add diffy to get enough area to calculate bilinear interpolated value...
                        (raster_extent.YMin + ((b_y + 1) * blockSizeDiff) * diffy) + diffy);

                    // The block size stays 256x256, so the new envelope is resampled to exactly
                    // that pixel grid before it is read.
                    raster.SetExtent(newEnvelope);

                    // Read seems to be fast, inverse to create raster...
                    raster.Read(0, 0, raster_block);

                    block_x = b_x;
                    block_y = b_y;
                }

                // Adjust column and row values to be read from starting left corder of (0,0) of raster block,
                // not from left corder of raster...
                column = column - (b_x * blockSizeDiff);
                row = row - (b_y * blockSizeDiff);

                var (newValue, ok) = getBilinearInterpolatedValueFromRaster(raster_block, column, row);

                if (!ok)
                {
                    results.Add(null);
                    continue;
                }

                var p = new Point3D(point.X, point.Y, newValue);
                results.Add(p);
            }

            return results;
        }

        /// <summary>
        /// Null entries are dropped. locationId keeps the original point index so callers can match
        /// results to their input.
        /// </summary>
        private static GetSamplesResult pointListToResult(List<Point3D> pointList)
        {
            GetSamplesResult result = new GetSamplesResult();
            for (int i = 0; i < pointList.Count; i++)
            {
                var p = pointList[i];
                if (p != null)
                {
                    var rL = new ResultLocation();
                    rL.locationId = i;
                    rL.value = p.z;
                    result.samples.Add(rL);
                }
            }

            return result;
        }

        /*
         * Parse geometry from JSON to Coordinate2d lists - merge also multipoints to single list - we do not really use multiple multipoint locations at once...
         */
        private static IReadOnlyList<Coordinate2D> PointListFromGeometry(string geometry, string geometryType, SpatialReference outputSref)
        {
            var g = GeometryEngine.Instance.ImportFromJson(JsonImportFlags.jsonImportDefaults, geometry);
            var geometrySref = g.SpatialReference;

            // Project to raster sref before getting samples...
            if (outputSref != null && geometrySref != null && !geometrySref.IsEqual(outputSref))
            {
                var transf = ProjectionTransformation.Create(geometrySref, outputSref);
                g = GeometryEngine.Instance.ProjectEx(g, transf);
            }

            // Points are formatted depending geometry type...
            if (g.GeometryType == GeometryType.Multipoint)
            {
                var mpo = g as Multipoint;
                var points = mpo.Points;
                var pointList = points.Copy2DCoordinatesToList();

                return pointList;
            }

            throw new NotImplementedException("PointListFromGeometry: Support for geometry type: " + geometryType + " Not implemented yet");
        }

        private static SpatialReference spatialReferenceFromJsonGeometry(string geometry)
        {
            var g = GeometryEngine.Instance.ImportFromJson(JsonImportFlags.jsonImportDefaults, geometry);
            return g.SpatialReference;
        }

        /// <summary>
        /// Points are projected into the raster's reference for sampling, but the x and y returned
        /// are the caller's original coordinates. The results list has the same length as points.
        /// </summary>
        public static List<Point3D> getRasterSamplesAtPoints(BasicRasterDataset rasterDataset, int bandId, IReadOnlyList<Coordinate2D> points, SpatialReference pointsSpatialReference)
        {
            var rSpatialRef = rasterDataset.CreateDefaultRaster().GetSpatialReference();

            IReadOnlyList<Coordinate2D> finalPoints = points;
            // With no raster spatial reference, the points are used unprojected.
            if (rSpatialRef != null && !rSpatialRef.IsEqual(pointsSpatialReference))
            {
                finalPoints = projectPointList(points, pointsSpatialReference, rSpatialRef);
            }

            var results = getSamplesFromRasterDataset3(rasterDataset, finalPoints, bandId);

            // Return transformed points (points in output sref) and not transformed values
            // from points in raster sref....
            if (rSpatialRef != null && !rSpatialRef.IsEqual(pointsSpatialReference))
            {
                for (int i = 0; i < results.Count; i++)
                {
                    if (results[i] != null)
                    {
                        results[i].x = points[i].X;
                        results[i].y = points[i].Y;
                    }
                }
            }

            return results;
        }

        public static GetSamplesResult sampleGeometryFromRasterDataset(BasicRasterDataset rasterDataset, int bandId, string geometryJson, string geometryType)
        {
            var rSpatialRef = rasterDataset.CreateDefaultRaster().GetSpatialReference();
            // The points are already projected to the raster reference here, so
            // getRasterSamplesAtPoints does not project them again.
            var pointList = PointListFromGeometry(geometryJson, geometryType, rSpatialRef);

            var results = getRasterSamplesAtPoints(rasterDataset, bandId, pointList, rSpatialRef);

            return pointListToResult(results);
        }
    }
}
