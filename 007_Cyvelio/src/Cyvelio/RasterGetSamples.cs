/*
 * Samples raster values at the points of an Esri JSON multipoint and returns them keyed by each
 * point's position in the input. The public entry points get a dataset from a layer or path, move
 * onto QueuedTask and call sampleGeometryFromRasterDataset. That method reprojects the points into
 * the raster's reference and samples them with getSamplesFromRasterDataset3.
 * getSamplesFromRasterDataset3 reads the raster in 256-pixel tiles, reloading only when a point
 * falls in a different tile, and interpolates bilinearly within the tile. Points outside the
 * raster or touching missing values become null entries, which pointListToResult drops while
 * keeping the original indices.
 */
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
   /// <summary>
   /// One sample: the input x and y, with the value read there in z.
   /// </summary>
   class Point3D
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
      /// <summary>
      /// Index of the sampled point in the input multipoint, so callers can match values after
      /// missing points are dropped.
      /// </summary>
      public int locationId { get; set; }
   }

   public class GetSamplesResult
   {
      // GetSamples
      public List<ResultLocation> samples_;
      public List<ResultLocation> samples
      {
         get
         {
            return samples_;
         }
         set
         {
            samples_ = value;
         }
      }

      public GetSamplesResult()
      {
         // Starts empty rather than null, so samples can be added to directly.
         samples_ = new List<ResultLocation>();
      }

   }

   public class RasterGetSamples
   {

      /// <summary>
      /// Nearest-pixel sampler: maps each point to a pixel of the chosen band and reads it without
      /// resampling. The output has one entry per input point, null where the point is off the
      /// raster or the pixel has no value.
      /// </summary>
      static List<Point3D> getSamplesFromRasterDataset(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
      {
         Raster raster = rasterdataset.CreateDefaultRaster();
         // Replaces the raster with a single-band raster of bandId, which is why the pixel reads
         // below use plane 0.
         raster = (raster.GetBand(bandId) as BasicRasterDataset).CreateDefaultRaster();

         List<Point3D> pointList = new List<Point3D>();

         int width = raster.GetWidth();
         int height = raster.GetHeight();

         for (int i = 0; i < pointlist.Count; i++)
         {
            Coordinate2D coordinate = pointlist[i];
            Tuple<int, int> pixel = raster.MapToPixel(coordinate.X, coordinate.Y);

            // Pixel indices must lie in 0..width-1 and 0..height-1.
            if ((pixel.Item1 < 0) || (pixel.Item1 > (width - 1)) || (pixel.Item2 < 0) || (pixel.Item2 > (height - 1)))
            {
               pointList.Add((Point3D)null); // add value missing
               continue;
            }

            object value = raster.GetPixelValue(0, pixel.Item1, pixel.Item2);
            if (value == null)
            {
               pointList.Add((Point3D)null); // add value missing
               continue;
            }

            Point3D p;

            if (value is float)
            {
               // Unboxing must match the boxed type exactly, hence the separate float and double
               // branches; other types go through text.
               p = new Point3D(coordinate.X, coordinate.Y, (float)value);
            }
            else if (value is double)
            {
               p = new Point3D(coordinate.X, coordinate.Y, (double)value);
            } else
            {
               double v = Convert.ToDouble(value.ToString());
               p = new Point3D(coordinate.X, coordinate.Y, v);
            }

            pointList.Add(p);

         }

         return pointList;
      }

      /// <summary>
      /// Resampling sampler: shrinks the band raster to a 1x1 output and, for each point, sets a
      /// small extent around it so cubic convolution yields one interpolated value.
      /// </summary>
      static List<Point3D> getSamplesFromRasterDataset2(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
      {

         Raster raster;
         if ( rasterdataset is RasterDataset)
         {
            raster = (rasterdataset as RasterDataset).CreateFullRaster();
         }
         else
         {
            raster = rasterdataset.CreateDefaultRaster();
         }

         raster = (raster.GetBand(bandId) as BasicRasterDataset).CreateDefaultRaster();
         
         Envelope env = raster.GetExtent();

         int oneSize = 1;
         raster.SetWidth(oneSize);
         raster.SetHeight(oneSize);
         raster.SetResamplingType(ArcGIS.Core.CIM.RasterResamplingType.CubicConvolution);
         
         List<Point3D> pointList = new List<Point3D>();
         for ( int i = 0; i < pointlist.Count; i++)
         {
            Coordinate2D coordinate = pointlist[i];

            MapPoint p = MapPointBuilder.CreateMapPoint( coordinate.X, coordinate.Y );
            // Points are tested against the band's full extent, read once before the loop starts
            // changing the extent.
            if (!GeometryEngine.Instance.Contains(env, p))
            { // outside of raster
               pointList.Add((Point3D)null ); // add value missing
               continue;
            }

            // slightly larger extent than one pixel (to avoid rounding issues)
            Envelope smallExt = EnvelopeBuilder.CreateEnvelope(coordinate.X-0.5, coordinate.Y - 0.5, coordinate.X + 0.5, coordinate.Y + 0.5 );
            // The box is plus or minus 0.5 in map units whatever the cell size, e.g. point (100,
            // 200) gives 99.5..100.5 by 199.5..200.5.
            raster.SetExtent(smallExt);
            // With width and height of 1 the only pixel is 0,0 of plane 0.
            object value = raster.GetPixelValue(0,0,0);

            if (value == null)
            {
               pointList.Add((Point3D)null); // add value missing
               continue;
            }

            Point3D p3d;

            if (value is float)
            {
               p3d = new Point3D(coordinate.X, coordinate.Y, (float)value);
            }
            else if (value is double)
            {
               p3d = new Point3D(coordinate.X, coordinate.Y, (double)value);
            }
            else
            {
               double v = Convert.ToDouble(value.ToString());
               p3d = new Point3D(coordinate.X, coordinate.Y, v);
            }

            pointList.Add(p3d);
         }

         return pointList;
      }

      /// <summary>
      /// Null becomes NaN so the bilinear step can reject it; float and double are unboxed
      /// directly, and other numeric types are converted.
      /// </summary>
      static double objectToDouble( object o )
      {
         if (o == null)
         {
            return double.NaN;
         }
         if (o is float)
         {
            return (float)o;
         }
         else if (o is double)
         {
            return (double)o;
         }
         else
         {
            return Convert.ToDouble(o);
         }
      }

      // bilinear interpolation, returns tuple of value and boolean for value ok or not
      static Tuple<double, bool> getBilinearInterpolatedValueFromRaster( PixelBlock raster, double col, double row)
      {
         // col and row count from the block's left and bottom edges; all four neighbours must
         // exist, so col must lie in [0, width-1) and row in [0, height-1).
         int width = raster.GetWidth();
         int height = raster.GetHeight();

         int colNatural = (int)Math.Floor(col);
         double colFrac = col - colNatural;
         int rowNatural = (int)Math.Floor(row);
         double rowFrac = row - rowNatural;

         // check if on edge of raster
         if ((colNatural < 0) || (colNatural > (width - 2)) || (rowNatural < 0) || (rowNatural > (height - 2)))
         {
            return new Tuple<double, bool>(0.0, false); // no out of bounds
         }

         // (rowNatural, colNatural) is coordinate of pixel

         double v00 = objectToDouble(raster.GetValue(0, colNatural, height - rowNatural-1));
         // Block rows count down from the top, so row r maps to height-r-1: with height 256 and
         // row 10.25, v00 and v01 come from block row 245, v10 and v11 from row 244.
         double v01 = objectToDouble(raster.GetValue(0, colNatural + 1, height - rowNatural-1));
         double v10 = objectToDouble(raster.GetValue(0, colNatural, height - (rowNatural + 1)-1));
         double v11 = objectToDouble(raster.GetValue(0, colNatural + 1, height - (rowNatural + 1)-1));

         // Any neighbour that is null or NaN rejects the sample.
         if (double.IsNaN(v00) || double.IsNaN(v10) || double.IsNaN(v01) || double.IsNaN(v11))
         {
            return new Tuple<double, bool>(0.0, false); // no NaN
         }

         // Blends across columns, then rows: v00=10, v01=20, v10=30, v11=40 with colFrac 0.5 and
         // rowFrac 0.25 give r1=15, r2=35 and value 15*0.75+35*0.25=20.
         double r1 = v00 * (1 - colFrac) + v01 * colFrac;
         double r2 = v10 * (1 - colFrac) + v11 * colFrac;

         double value = r1 * (1 - rowFrac) + r2 * rowFrac;
         return new Tuple<double, bool>(value, true);
      }

      /// <summary>
      /// Tiled bilinear sampler used by sampleGeometryFromRasterDataset. It converts each point to
      /// a fractional pixel position from the extent's lower-left corner, loads the 256x256 tile
      /// containing it and interpolates there.
      /// </summary>
      static List<Point3D> getSamplesFromRasterDataset3(BasicRasterDataset rasterdataset, IReadOnlyList<Coordinate2D> pointlist, int bandId)
      {

         Raster raster;
         if (rasterdataset is RasterDataset)
         {
            raster = (rasterdataset as RasterDataset).CreateFullRaster();
         }
         else
         {
            raster = rasterdataset.CreateDefaultRaster();
         }

         raster = (raster.GetBand(bandId) as BasicRasterDataset).CreateDefaultRaster();

         Envelope env = raster.GetExtent();
         int dbWidth = raster.GetWidth();
         int dbHeight = raster.GetHeight();

         // pixel size in other crs:
         double dbPixSizeX = env.Width / (dbWidth+1); // there is one pixel outside of the raster (because crs locations is shifted by one
         double dbPixSizeY = env.Height / (dbHeight+1);

         // Tiles start every 255 pixels but span 256, so neighbouring tiles share one pixel column
         // and row, and a point near a tile's right or top edge still has its +1 neighbour.
         int tile_size = 256;
         int extend_limit = tile_size - 1;

         raster.SetWidth(tile_size);
         raster.SetHeight(tile_size);
         // Nearest neighbour keeps tile cells at raw values; the interpolation happens in
         // getBilinearInterpolatedValueFromRaster instead.
         raster.SetResamplingType(ArcGIS.Core.CIM.RasterResamplingType.NearestNeighbor);

         int tile_typex = 0;
         int tile_typey = 0;
         // tile_num only records whether a tile has been read yet.
         int tile_num = 0;

         // One block is reused for every tile, and each Read overwrites it.
         PixelBlock pixelBlock = raster.CreatePixelBlock(tile_size, tile_size);

         List<Point3D> pointList = new List<Point3D>();
         for ( int i = 0; i < pointlist.Count; i++)
         {
            Coordinate2D coordinate = pointlist[i];

            // Positions are fractional pixels measured up from YMin, e.g. X = XMin + 600.4 cell
            // widths gives 600.4.
            double pixelPosX = (coordinate.X - env.XMin) / dbPixSizeX;
            double pixelPosY = (coordinate.Y - env.YMin) / dbPixSizeY;

            if ( (pixelPosX < 0 ) || pixelPosX >= dbWidth || pixelPosY < 0 || pixelPosY >= dbHeight)
            { // outside of raster
               pointList.Add((Point3D)null ); // add value missing
               continue;
            }

            // PIXEL EXTEND ##########################################
            int byte_x = (int)Math.Floor(pixelPosX / extend_limit);
            // Tile indices, e.g. pixelPosX 600.4 gives 600.4/255, floored to 2.
            int byte_y = (int)Math.Floor(pixelPosY / extend_limit);
            // Only one tile is kept, so points that alternate between tiles cause a reread each
            // time.
            if (tile_num == 0 || tile_typex != byte_x || tile_typey != byte_y)
            { // first loop or changing tiles (only have 1 tile at a time, therefor we need to update it only when we want to look outside the one we have loaded now (this speeds up consecutive points close to each other
               // set new extend and read the new tile
               tile_num++;

               double tileStartMinX = env.XMin + byte_x * (dbPixSizeX * extend_limit);
               // Adding one more cell width makes the tile 256 cells wide, matching the 256-pixel
               // block.
               double tileStartMaxX = env.XMin + (byte_x + 1) * (dbPixSizeX * extend_limit) + dbPixSizeX;
               double tileStartMinY = env.YMin + byte_y * (dbPixSizeY * extend_limit);
               double tileStartMaxY = env.YMin + (byte_y + 1) * (dbPixSizeY * extend_limit) + dbPixSizeY;

               Envelope tileEnv = EnvelopeBuilder.CreateEnvelope( tileStartMinX, tileStartMinY, tileStartMaxX, tileStartMaxY );

               raster.SetExtent(tileEnv);

               raster.Read(0, 0, pixelBlock);

               tile_typex = byte_x;
               tile_typey = byte_y;
               // PIXEL EXTEND END ##################################
            }

            // Local position within the tile, e.g. 600.4 - 2*255 = 90.4.
            pixelPosX -= byte_x * extend_limit;
            pixelPosY -= byte_y * extend_limit;

            Tuple<double,bool> value = getBilinearInterpolatedValueFromRaster(pixelBlock, pixelPosX, pixelPosY);
            // Points outside the tile's interpolation range or touching missing values are
            // recorded as null.
            if ( !value.Item2 )
            {
               pointList.Add((Point3D)null ); // add value missing
               continue;
            }
            Point3D p = new Point3D( coordinate.X, coordinate.Y, value.Item1 );

            pointList.Add(p);

         }

         return pointList;
      }


      /// <summary>
      /// Drops null entries but keeps each point's original index, e.g. [p0, null, p2] yields
      /// locationIds 0 and 2.
      /// </summary>
      private static GetSamplesResult pointListToResult(List<Point3D> pointList)
      {
         GetSamplesResult result = new GetSamplesResult();       

         for (int i = 0; i < pointList.Count; i++)
         {
            Point3D p = pointList[i];
            if (p != null)
            {
               ResultLocation location = new ResultLocation();
               location.locationId = i;
               location.value = p.z;
               result.samples.Add(location);
            }
         }

         return result;
      }

      /// <summary>
      /// Parses Esri JSON geometry, reprojects it into outputSref when both references are known
      /// and differ, and returns its 2D coordinates. Only multipoints are accepted; geometryType
      /// appears only in the error text.
      /// </summary>
      private static IReadOnlyList<Coordinate2D> PointListFromGeometry(string geometry, string geometryType, SpatialReference outputSref)
      {
         var geoparsedGeometry = GeometryEngine.Instance.ImportFromJson(JsonImportFlags.JsonImportDefaults, geometry);
         SpatialReference geomSref = geoparsedGeometry.SpatialReference;
         if ( outputSref != null && geomSref != null && !geomSref.IsEqual(outputSref, false))
         {
            ProjectionTransformation pt = ProjectionTransformation.Create( geomSref, outputSref, null );
            geoparsedGeometry = GeometryEngine.Instance.ProjectEx(geoparsedGeometry, pt);
         }

         if (geoparsedGeometry.GeometryType == GeometryType.Multipoint)
         {
            var multiPointGeom = geoparsedGeometry as Multipoint;
            var pointlist = multiPointGeom.Points.Copy2DCoordinatesToList();
            return pointlist;
         }
         throw new NotImplementedException("PointListFromGeometry: Support for geometry type: " + geometryType + " Not implemented yet" );         
      }

      /// <summary>
      /// Reads only the spatial reference from a JSON geometry.
      /// </summary>
      private static SpatialReference spatialReferenceFromJsonGeometry(string geometry)
      {
         var geoparsedGeometry = GeometryEngine.Instance.ImportFromJson(JsonImportFlags.JsonImportDefaults, geometry);
         return geoparsedGeometry.SpatialReference;
      }

      // Sample points from geometry
      public static GetSamplesResult sampleGeometryFromRasterDataset(BasicRasterDataset rasterDataset, int bandId, string geometryJson, string geometryType)
      {
         // The default raster's reference is the target for reprojecting the points, so sampling
         // works in raster coordinates.
         SpatialReference rasterSref = rasterDataset.CreateDefaultRaster().GetSpatialReference();

         var pointlist = PointListFromGeometry(geometryJson, geometryType, rasterSref);
         // The tiled bilinear sampler does the work here.
         return pointListToResult(getSamplesFromRasterDataset3(rasterDataset, pointlist, bandId));
      }

      public static Task<GetSamplesResult> sampleGeometryFromRasterLayer(Layer layer, int bandId, string geometryJson, string geometryType)
      {
         // Exceptions from reading the layer are thrown here by the inner Wait, not through the
         // returned task.
         var readTask = RasterUtils.ReadRasterDatasetFromLayer(layer);
         // Sampling runs inside QueuedTask; the dataset task is already complete because
         // ReadRasterDatasetFromLayer waits on it.
         return readTask.ContinueWith((rasterdatasettask) =>
         {
            // Unwrap turns the nested task into one Task<GetSamplesResult> that completes when the
            // queued sampling does.
            return QueuedTask.Run(() => sampleGeometryFromRasterDataset(rasterdatasettask.Result, bandId, geometryJson, geometryType));
         }).Unwrap();
      }

      public static Task<GetSamplesResult> sampleGeometryFromRasterPath(string path, int bandId, string geometryJson, string geometryType)
      {
         return QueuedTask.Run(() =>
         {
            // The connection stays open until sampling has finished inside the using block.
            using (var rasterConnection = new RasterConnection(path))
            {
               return sampleGeometryFromRasterDataset(rasterConnection.rasterDataset, bandId, geometryJson, geometryType);
            }
         });

      }

   }
}
