/*
 * Samples one band of a raster at a set of points. sampleGeometryFromRasterDataset imports a JSON
 * multipoint, projects it into the raster's spatial reference and passes the coordinates to
 * getRasterSamplesAtPoints. That method reprojects if still needed, reads cell values through the
 * block-based getSamplesFromRasterDataset3 and puts the caller's coordinates back into the
 * results. Each sampler returns one entry per input point, with null for points outside the raster
 * or without data, so the list index identifies the point throughout. pointListToResult then drops
 * the nulls and records each value with its original index.
 */
using System;
using System.Collections.Generic;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;

// https://www.arcgis.com/home/item.html?id=26725e3313bc4194a09444505330e074

// ProSnippets
// URL: https://github.com/ArcGIS/arcgis-pro-sdk/blob/master/ArcGIS.Desktop.Snippets/Content/RasterData.cs

// Entire package with samples: https://github.com/Esri/arcgis-pro-sdk/wiki/guide-data
namespace Cyvelio
{
    public class RasterGetSamples
    {
        /// <summary>
        /// Maps each point to a pixel of the band raster with MapToPixel and reads that cell
        /// directly; a column outside 0..width-1 or a row outside 0..height-1 gives null.
        /// </summary>
        private static List<Point3D> getSamplesFromRasterDataset(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
        {
            Raster raster = rasterdataset.CreateDefaultRaster();
            raster = raster.GetBand(bandId).CreateDefaultRaster();
            var results = new List<Point3D>();

            int width = raster.GetWidth();
            int height = raster.GetHeight();

            for (int i = 0; i < pointlist.Count; i++)
            {
                Coordinate2D point = pointlist[i];
                Tuple<int, int> pixel = raster.MapToPixel(point.X, point.Y);
                if (pixel.Item1 < 0 || pixel.Item1 > width - 1 || pixel.Item2 < 0 || pixel.Item2 > height - 1)
                {
                    results.Add(null);
                }
                else
                {
                    // The raster built from a single band is read at plane 0.
                    var pvalue = raster.GetPixelValue(0, pixel.Item1, pixel.Item2);
                    if (pvalue == null)
                    {
                        results.Add(null);
                    }
                    else
                    {
                        Point3D pr;
                        if (pvalue is float)
                        {
                            pr = new Point3D(point.X, point.Y, (float)pvalue);
                        }
                        else if (pvalue is double)
                        {
                            pr = new Point3D(point.X, point.Y, (double)pvalue);
                        }
                        else
                        {
                            // Integer and other boxed types can't be unboxed to double directly,
                            // so they are converted through their text form.
                            double value = System.Convert.ToDouble(pvalue.ToString());
                            pr = new Point3D(point.X, point.Y, value);
                        }
                        results.Add(pr);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Samples by resampling: the band raster is shrunk to a 1x1 grid whose extent is moved to
        /// a 1 by 1 map-unit square centered on each point, so the single pixel read is a cubic
        /// convolution estimate at that spot rather than a raw cell value.
        /// </summary>
        private static List<Point3D> getSamplesFromRasterDataset2(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
        {
            Raster raster;
            if (rasterdataset is RasterDataset)
                raster = (rasterdataset as RasterDataset).CreateFullRaster();
            else
                raster = rasterdataset.CreateDefaultRaster();

            raster = raster.GetBand(bandId).CreateDefaultRaster();
            var ext = raster.GetExtent();
            raster.SetWidth(1);
            raster.SetHeight(1);
            // cubic convolution
            raster.SetResamplingType(ArcGIS.Core.CIM.RasterResamplingType.CubicConvolution);

            var results = new List<Point3D>();
            for (int i = 0; i < pointlist.Count; i++)
            {
                Coordinate2D point = pointlist[i];

                MapPoint p = ArcGIS.Core.Geometry.MapPointBuilderEx.CreateMapPoint(point.X, point.Y, null);
                // The containment test uses the band's extent taken before the raster was resized,
                // so points outside the data get null without a read.
                if (!ArcGIS.Core.Geometry.GeometryEngine.Instance.Contains(ext, p))
                {
                    results.Add(null);
                    continue;
                }

                Envelope pointExtent = ArcGIS.Core.Geometry.EnvelopeBuilderEx.CreateEnvelope(point.X - 0.5, point.Y - 0.5, point.X + 0.5, point.Y + 0.5, null);

                raster.SetExtent(pointExtent);
                // Now the 1x1 raster is centered on the point
                // Store in point x,y
                var pvalue = raster.GetPixelValue(0, 0, 0);
                if (pvalue == null)
                {
                    results.Add(null);
                }
                else
                {
                    Point3D pr;
                    if (pvalue is float)
                    {
                        pr = new Point3D(point.X, point.Y, (float)pvalue);
                    }
                    else if (pvalue is double)
                    {
                        pr = new Point3D(point.X, point.Y, (double)pvalue);
                    }
                    else
                    {
                        double value = System.Convert.ToDouble(pvalue.ToString());
                        pr = new Point3D(point.X, point.Y, value);
                    }
                    results.Add(pr);
                }
            }
            return results;
        }

        /// <summary>
        /// A null pixel becomes NaN, which the sampler treats as no data.
        /// </summary>
        private static double objectToDouble(object o)
        {
            if (o == null)
            {
                return double.NaN;
            }
            else if (o is float)
            {
                return (float)o;
            }
            else if (o is double)
            {
                return (double)o;
            }
            {
                return System.Convert.ToDouble(o);
            }
        }

        /// <summary>
        /// Samples by reading the band in 256 by 256 cell pixel blocks with nearest neighbor
        /// resampling. A block is reread only when a point falls in a different block than the
        /// previous point, so spatially clustered point lists need few reads.
        /// </summary>
        private static List<Point3D> getSamplesFromRasterDataset3(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
        {
            Raster raster;
            if (rasterdataset is RasterDataset)
                raster = (rasterdataset as RasterDataset).CreateFullRaster();
            else
                raster = rasterdataset.CreateDefaultRaster();

            raster = raster.GetBand(bandId).CreateDefaultRaster();

            var rasterExtent = raster.GetExtent();


            int rasterWidth = raster.GetWidth();
            int rasterHeight = raster.GetHeight();
            // Cell size in map units comes from extent and pixel count; for example, an extent
            // 1000 wide over 500 columns gives 2 units per cell.
            double rasterCellWidth = rasterExtent.Width / rasterWidth;
            double rasterCellHeight = rasterExtent.Height / rasterHeight;

            // Blocks are 256 by 256 cells, but consecutive blocks advance by 255, so each block
            // shares one column and row with the next.
            int blockWidth = 256;
            int blockHeight = 256;
            int maxColIndex = blockWidth - 1;
            int maxRowIndex = blockHeight - 1;

            raster.SetWidth(blockWidth);
            raster.SetHeight(blockHeight);

            // 0 => NEAREST NEIGHBOR
            raster.SetResamplingType(ArcGIS.Core.CIM.RasterResamplingType.NearestNeighbor);

            int lastBlockXIndex = 0;
            int lastBlockYIndex = 0;
            int numExtentSwitches = 0;

            PixelBlock block = raster.CreatePixelBlock(blockWidth, blockHeight);

            var results = new List<Point3D>();
            for (int i = 0; i < pointlist.Count; i++)
            {
                Coordinate2D point = pointlist[i];

                // Calculate raster position
                double col, row;
                // Fractional cell position measured from the lower left corner, so row grows
                // upward; with XMin 0, cell width 2 and X 601, col is 300.5.
                col = (point.X - rasterExtent.XMin) / rasterCellWidth;
                row = (point.Y - rasterExtent.YMin) / rasterCellHeight;

                // Points left of or below the extent, or at or beyond its right or top edge, get
                // null.
                if (col < 0 || col >= rasterWidth || row < 0 || row >= rasterHeight)
                {
                    results.Add(null);
                    continue;
                }

                // Calculate block number
                int blockXIndex = (int)Math.Floor((col / maxColIndex));
                int blockYIndex = (int)Math.Floor((row / maxRowIndex));

                // Only change the extent when the block it is referencing changes
                if (numExtentSwitches == 0 || lastBlockXIndex != blockXIndex || lastBlockYIndex != blockYIndex)
                {
                    numExtentSwitches++;
                    double blockExtentXMin, blockExtentXMax, blockExtentYMin, blockExtentYMax;
                    // Each block extent spans one stride of 255 cells plus one extra cell, that is
                    // 256 cells, matching the pixel block; block 1 covers columns 255 through 510.
                    blockExtentXMin = rasterExtent.XMin + blockXIndex * maxColIndex * rasterCellWidth;
                    blockExtentXMax = rasterExtent.XMin + (blockXIndex + 1) * maxColIndex * rasterCellWidth + rasterCellWidth;
                    blockExtentYMin = rasterExtent.YMin + blockYIndex * maxRowIndex * rasterCellHeight;
                    blockExtentYMax = rasterExtent.YMin + (blockYIndex + 1) * maxRowIndex * rasterCellHeight + rasterCellHeight;

                    Envelope blockExtent = ArcGIS.Core.Geometry.EnvelopeBuilderEx.CreateEnvelope(blockExtentXMin, blockExtentYMin, blockExtentXMax, blockExtentYMax, null);
                    raster.SetExtent(blockExtent);

                    // Fills the reused pixel block with the whole resampled block, starting at its
                    // top-left pixel.
                    raster.Read(0, 0, block);
                    lastBlockXIndex = blockXIndex;
                    lastBlockYIndex = blockYIndex;
                }

                // change to block reference
                col = (col - blockXIndex * maxColIndex);
                row = (row - blockYIndex * maxRowIndex);

                // The value of the cell that holds the point; pixel rows run top down, so the row
                // counted from the bottom is flipped.
                double value = objectToDouble(block.GetValue(0, (int)col, blockHeight - (int)row - 1));

                // NaN comes from a null pixel or from a NaN cell value, and both are reported as
                // no data.
                if (Double.IsNaN(value))
                {
                    results.Add(null);
                }
                else
                {
                    Point3D pr = new Point3D(point.X, point.Y, value);
                    results.Add(pr);
                }
            }
            return results;
        }

        /// <summary>
        /// Keeps only non-null samples, and locationId is the index in the input list; for [p0,
        /// null, p2] the result holds ids 0 and 2, and the missing 1 marks a point without a value.
        /// </summary>
        private static GetSamplesResult pointListToResult(List<Point3D> pointList)
        {
            GetSamplesResult gps = new GetSamplesResult();
            for (int i = 0; i < pointList.Count; i++)
            {
                Point3D p3d = pointList[i];
                if (p3d != null)
                {
                    ResultLocation loc = new ResultLocation();
                    loc.locationId = i;
                    loc.value = p3d.z;
                    gps.samples.Add(loc);
                }
            }
            return gps;
        }

        /// <summary>
        /// Imports the JSON geometry and projects it only when both it and outputSref have spatial
        /// references and they differ. Only multipoints are accepted; any other type throws
        /// NotImplementedException naming the geometryType argument, not the imported type.
        /// </summary>
        private static IReadOnlyList<Coordinate2D> PointListFromGeometry(string geometry, string geometryType, ArcGIS.Core.Geometry.SpatialReference outputSref)
        {
            // Import multipoint or geometry from json string
            var geom = ArcGIS.Core.Geometry.GeometryEngine.Instance.ImportFromJson(ArcGIS.Core.Geometry.JsonImportFlags.JsonImportDefaults, geometry);
            ArcGIS.Core.Geometry.SpatialReference sref = geom.SpatialReference;

            if (outputSref != null && sref != null && !sref.IsEqual(outputSref, false))
            {
                ArcGIS.Core.Geometry.ProjectionTransformation projTransform =
                 ArcGIS.Core.Geometry.ProjectionTransformation.Create(sref, outputSref);

                geom = ArcGIS.Core.Geometry.GeometryEngine.Instance.ProjectEx(geom, projTransform);
            }


            if (geom.GeometryType == GeometryType.Multipoint)
            {
                var mp = geom as Multipoint;
                return mp.Points.Copy2DCoordinatesToList();
            }
            throw new NotImplementedException("PointListFromGeometry: Support for geometry type: " + geometryType + " Not implemented yet");
        }

        static SpatialReference spatialReferenceFromJsonGeometry(string geometry)
        {
            var geom = ArcGIS.Core.Geometry.GeometryEngine.Instance.ImportFromJson(ArcGIS.Core.Geometry.JsonImportFlags.JsonImportDefaults, geometry);
            return geom.SpatialReference;
        }

        /// <summary>
        /// Returns the input list itself when the references match. Otherwise it wraps the
        /// coordinates in a multipoint, projects it and copies the coordinates back in the same
        /// order.
        /// </summary>
        public static IReadOnlyList<ArcGIS.Core.Geometry.Coordinate2D> projectPointList(IReadOnlyList<ArcGIS.Core.Geometry.Coordinate2D> points, ArcGIS.Core.Geometry.SpatialReference fromSRef, ArcGIS.Core.Geometry.SpatialReference toSRef)
        {
            // https://pro.arcgis.com/de/pro-app/latest/tool-reference/data-management/calculate-geometry-attributes.htm
            // https://github.com/Esri/arcgis-runtime-samples-dotnet/blob/translation/source/Net451/SDK/ArcGISDesktop/ArcGISDesktop/Samples/Geometry/DenseGeometry.cs
            if (fromSRef.IsEqual(toSRef, false))
            {
                return points;
            }

            var multipointBuilder = new MultipointBuilderEx();
            multipointBuilder.InsertPoints(0, points);
            ArcGIS.Core.Geometry.Multipoint multipoint = multipointBuilder.ToGeometry();

            ArcGIS.Core.Geometry.ProjectionTransformation projTransform =
                 ArcGIS.Core.Geometry.ProjectionTransformation.Create(fromSRef, toSRef);

            var projGeometry = ArcGIS.Core.Geometry.GeometryEngine.Instance.ProjectEx(multipoint, projTransform);
            var projMp = projGeometry as Multipoint;
            return projMp.Points.Copy2DCoordinatesToList();
        }

        /// <summary>
        /// Projects the points when the raster has a spatial reference that differs from theirs,
        /// then samples them with getSamplesFromRasterDataset3 and writes the unprojected input
        /// coordinates back into each non-null result. This relies on the sampler returning one
        /// entry per input point, in input order.
        /// </summary>
        public static List<Point3D> getRasterSamplesAtPoints(BasicRasterDataset rasterDataset, int bandId, IReadOnlyList<Coordinate2D> points, ArcGIS.Core.Geometry.SpatialReference pointsSpatialReference)
        {
            // Project points to raster Sref if different

            SpatialReference rasterSref = rasterDataset.CreateDefaultRaster().GetSpatialReference();

            IReadOnlyList<Coordinate2D> projPoints = points;
            // check for null
            if (rasterSref != null && !rasterSref.IsEqual(pointsSpatialReference, false))
            {
                projPoints = projectPointList(points, pointsSpatialReference, rasterSref);
            }

            var tmpSamples3 = getSamplesFromRasterDataset3(rasterDataset, projPoints, bandId);

            if (rasterSref != null && !rasterSref.IsEqual(pointsSpatialReference, false))
            {
                for (int i = 0; i < tmpSamples3.Count; i++)
                {
                    if (tmpSamples3[i] != null)
                    {
                        tmpSamples3[i].x = points[i].X;
                        tmpSamples3[i].y = points[i].Y;
                    }
                }
            }

            return tmpSamples3;
        }

        /// <summary>
        /// The points come back already in the raster's reference, and that same reference is
        /// passed on as the points' reference, so getRasterSamplesAtPoints does no second
        /// projection and the sampled x,y stay as imported.
        /// </summary>
        public static GetSamplesResult sampleGeometryFromRasterDataset(BasicRasterDataset rasterDataset, int bandId, string geometryJson, string geometryType)
        {
            // Import multipoint or geometry from json string
            SpatialReference rasterSref = rasterDataset.CreateDefaultRaster().GetSpatialReference();

            IReadOnlyList<Coordinate2D> points = PointListFromGeometry(geometryJson, geometryType, rasterSref);

            var tmpSamples = getRasterSamplesAtPoints(rasterDataset, bandId, points, rasterSref);
            return pointListToResult(tmpSamples);
        }
    }
}
