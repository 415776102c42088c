/*
 * Resamples a raster dataset onto a grid the caller chooses and packs the chosen bands into one
 * Base64 string. Around that it offers helpers for spatial references, URI checks, no-data text
 * and getting the dataset behind a map layer. TransformRaster opens the dataset, applies an
 * optional spatial reference, the requested extent and output size, and reads one PixelBlock. It
 * then maps the Pro pixel type to a RawRasterDataPixelType name and byte width. Each requested
 * band is reordered to row-major and interleaved pixel by pixel into one byte buffer, which is
 * returned inside a RawRasterData. ReadRasterDatasetFromLayer serves layer-based callers and hands
 * back a task that has already finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Text.Json;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio
{
    /// <summary>
    /// Names written into RawRasterData.pixeltype by TransformRaster; 1, 2 and 4 bit rasters are
    /// reported as UByte, signed 8 bit as Byte.
    /// </summary>
    public static class RawRasterDataPixelType
   {
      public static readonly string Float = "Float";
      public static readonly string Double = "Double";
      public static readonly string Int = "Int";
      public static readonly string UInt = "UInt";
      public static readonly string Short = "Short";
      public static readonly string UShort = "UShort";
      public static readonly string Byte = "Byte";
      public static readonly string UByte = "UByte";
   }

   /// <summary>
   /// Result record of TransformRaster: data holds Base64 of interleaved band bytes whose element
   /// type is named by pixeltype. TransformRaster leaves format at its default "raw" and does not
   /// set depth or what.
   /// </summary>
   public class RawRasterData
   {
      public string format { get { return format_; } set { format_ = value; } }
      /// <summary>
      /// Backing store for format, itself public, starting as "raw".
      /// </summary>
      public string format_ = "raw";
      public string pixeltype { get; set; }
      public double? noDataValue { get; set; }
      
      /// <summary>
      /// Base64 of width*height*numberOfBands elements, with the bands interleaved per pixel in
      /// bandIds_list order.
      /// </summary>
      public string data { get; set; }

      public int numberOfBands { get; set; }
      public int width { get; set; }
      public int height { get; set; }
      public int depth { get; set; }
      /// <summary>
      /// TransformRaster sets this to true whenever it returns; on failure it throws instead of
      /// returning false.
      /// </summary>
      public bool dataFound { get; set; }
      public string what { get; set; }
   }

   /// <summary>
   /// Starts timing when constructed; stop halts the inner System.Diagnostics.Stopwatch.
   /// </summary>
   public class StopWatch
   {
      string name;
      System.Diagnostics.Stopwatch sw;

      public StopWatch(string name)
      {
         this.name = name;
         this.sw = new Stopwatch();
         sw.Start();
      }

      public void stop()
      {
         sw.Stop();
      }
   }


   public class RasterUtils
   {
      // Busy wait process to test qt parallelism DEBUG
      public static void DoWork(double seconds)
      {
         Stopwatch stopWatch = new Stopwatch();
         stopWatch.Start();

         bool go = true;
         long c = 0;
         while (go)
         {
            // The loop exits only once the elapsed time reaches seconds; zero or negative seconds
            // give a single pass, because go starts true.
            go = (stopWatch.ElapsedMilliseconds / 1000.0) < seconds;
            c++;
         };
      }

      public static ArcGIS.Core.Geometry.SpatialReference BuildSpatialRefFromJSON(string sref)
      {
         // Parses an Esri JSON spatial reference string; RasterData uses it when a caller passes
         // sref.
         return ArcGIS.Core.Geometry.SpatialReferenceBuilder.FromJson(sref);
      }

      /// <summary>
      /// Strings that cannot be parsed as an absolute URI, such as relative paths, return false.
      /// </summary>
      public static bool PathIsWellFormedUri(string path)
      {
         // Both the absolute parse and the well-formedness check of the original string must pass.
         return Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsWellFormedOriginalString();
      }

      public static string noDataStrFromRaster(Raster raster)
      {
         Object noDataVal = raster.GetNoDataValue();

         Type objType = noDataVal.GetType();
         // GetNoDataValue can return either one value or an array; for an array only element 0 is
         // turned into text.
         if (objType.IsArray)
         {
            return (noDataVal as Array).GetValue(0).ToString();
         }
         else
         {
            return noDataVal.ToString();
         }
      }

      /// <summary>
      /// Opens the dataset and forces it onto a width by height grid over [xmin,xmax] x
      /// [ymin,ymax], in spatialRef or, when that is null, the dataset's own reference, with
      /// bilinear-plus resampling. It then reads the grid and packs the bands listed in
      /// bandIds_list. Throws InvalidOperationException for a failed read, an unsupported pixel
      /// type, or a band ID at or past the plane count.
      /// </summary>
      public static RawRasterData TransformRaster(BasicRasterDataset basicRasterDataset, int width, int height, List<long> bandIds_list,
         double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, ArcGIS.Core.Geometry.SpatialReference spatialRef)
      {
         Raster raster;

         // If it is possible to cast basicRasterDataset as RasterDataset, then use CreateFullRaster to open, if not use CreateDefaultRaster
         if (basicRasterDataset is RasterDataset)
         {
            raster = (basicRasterDataset as RasterDataset).CreateFullRaster();
         }
         else
         {
            raster = basicRasterDataset.CreateDefaultRaster(); // CreateFullRaster with arguments is deprecated, but seems unneccesary alltogether with CreateDefaultRaster
         }

         if (spatialRef != null)
         {
            // Set before the extent is changed, so the extent below is applied after the new
            // reference is in place.
            raster.SetSpatialReference(spatialRef);
         }

         // The builder is seeded from the current extent only to be overwritten: the corners come
         // from the caller's bounds.
         var envBuilder = new ArcGIS.Core.Internal.Geometry.EnvelopeBuilder(raster.GetExtent());

         envBuilder.SetXYCoords(new ArcGIS.Core.Geometry.Coordinate2D(xmin, ymin), new ArcGIS.Core.Geometry.Coordinate2D(xmax, ymax));

         raster.SetExtent(envBuilder.ToGeometry());
         raster.SetResamplingType(ArcGIS.Core.CIM.RasterResamplingType.BilinearInterpolationPlus);

         // Width and height set the output pixel count; together with the new extent they fix the
         // cell size, e.g. 1000 map units over 500 columns gives 2 units per cell.
         raster.SetWidth(width);
         raster.SetHeight(height);

         var bandCount = raster.GetBandCount();

         // The block is sized to the whole output grid, so the single Read at 0,0 fills every
         // pixel.
         PixelBlock pixelBlock = raster.CreatePixelBlock(width, height);

         int planeCount = pixelBlock.GetPlaneCount();

         if (hasNoData)
         {
            // Set before Read so the read uses the caller's no-data value; noDataValue is passed
            // through to the result either way.
            raster.SetNoDataValue(noDataValue);
         }
         try
         {
            raster.Read( 0, 0, pixelBlock );
         }
         catch
         {
            // Any read failure is replaced by this message; the original exception is not kept.
            throw new InvalidOperationException("Cannot read raster. Try to build pyramids for raster before display.");
         }
         
         // The pixel type comes from the raster as a whole, so every band is packed with this one
         // element width.
         var pixeltype_enum = raster.GetPixelType();

         string pixelType = null;
         int pixelSize = 0;
         if (pixeltype_enum == RasterPixelType.F32)
         {
            pixelType = RawRasterDataPixelType.Float;
            pixelSize = sizeof(float);
         }
         else if (pixeltype_enum == RasterPixelType.F64)
         {
            pixelType = RawRasterDataPixelType.Double;
            pixelSize = sizeof(double);
         }
         else if (pixeltype_enum == RasterPixelType.S32)
         {
            pixelType = RawRasterDataPixelType.Int;
            pixelSize = sizeof(int);
         }
         else if (pixeltype_enum == RasterPixelType.U32)
         {
            pixelType = RawRasterDataPixelType.UInt;
            pixelSize = sizeof(uint);
         }
         else if (pixeltype_enum == RasterPixelType.S16)
         {
            pixelType = RawRasterDataPixelType.Short;
            pixelSize = sizeof(Int16);
         }
         else if (pixeltype_enum == RasterPixelType.U16)
         {
            pixelType = RawRasterDataPixelType.UShort;
            pixelSize = sizeof(UInt16);
         }
         else if (pixeltype_enum == RasterPixelType.S8)
         {
            pixelType = RawRasterDataPixelType.Byte;
            pixelSize = sizeof(byte);
         }
         else if (pixeltype_enum == RasterPixelType.U8)
         {
            pixelType = RawRasterDataPixelType.UByte;
            pixelSize = sizeof(byte);
         }
         else if (pixeltype_enum == RasterPixelType.U1 || pixeltype_enum == RasterPixelType.U2 || pixeltype_enum == RasterPixelType.U4)
         {
            // 1, 2, 4 need read value for each element, to fill byte array
            pixelType = RawRasterDataPixelType.UByte;
            pixelSize = sizeof(byte);
         }
         else
         {
            throw new InvalidOperationException("Cannot read raster. It has unknown pixeltype.");
         }

         // Bands are written in list order and may repeat; each bandId is an index into the
         // PixelBlock planes.
         int totalNumberOfBands = bandIds_list.Count;

         // Holds all bands: e.g. 4x3 floats with 2 bands is 4*3*4*2 = 96 bytes.
         byte[] readValuesRawBytes = new byte[width * height * pixelSize * totalNumberOfBands];

         for (var loopNumber = 0; loopNumber < totalNumberOfBands; loopNumber++)
         {
            int bandId = (int)bandIds_list[loopNumber];

            if (bandId >= planeCount)
            {
               throw new InvalidOperationException("Cannot read raster. Trying to read invalid band ID.");
            }

            RasterPixelType bandPixeltype_enum = pixelBlock.GetPixelType(bandId);

            Array readValues;

            if (bandPixeltype_enum == RasterPixelType.U1 || bandPixeltype_enum == RasterPixelType.U2 || bandPixeltype_enum == RasterPixelType.U4)
            {
               // getPixelData does not work for bit pixel types so getValue one by one and convert them to Byte
               readValues = new byte[width * height];
               for (int w = 0; w < width; w++)
               {
                  for (int h = 0; h < height; h++)
                  {
                     object o = pixelBlock.GetValue(bandId, w, h);
                     // Filled at w*height+h, the same column-major order the transpose below
                     // reads.
                     readValues.SetValue(o, w * height + h);
                  }
               }
            }
            else
            {
               readValues = pixelBlock.GetPixelData(bandId, false);
            }

            // transpose rasterBuffer to comply with descartes coordinate system (origin in lower left corner) instead of PixelBlock (origin in upper left corner)
            byte[] bandRawDataBytes = new byte[width * height * pixelSize];
            // Copies the raw bytes of the element array; readValues must be an array of primitives
            // holding at least width*height*pixelSize bytes.
            Buffer.BlockCopy(readValues, 0, bandRawDataBytes, 0, bandRawDataBytes.Length);

            byte[] bandRawDataBytesTransposed = new byte[width * height * pixelSize];
            for (int h = 0; h < height; h++)
            {
               for (int w = 0; w < width; w++)
               {
                  // The source is column-major and the destination row-major, with h=0 still
                  // first: for width 3 and height 2, pixel w=1,h=0 moves from element 2 to element
                  // 1.
                  int srcIndex = w * height + h;
                  int dstIndex = (h * width) + w;
                  for (int i = 0; i < pixelSize; i++)
                  {
                     byte val = bandRawDataBytes[(srcIndex * pixelSize) + i]; // værdien i det i'te byte på pixelen
                     bandRawDataBytesTransposed[(dstIndex * pixelSize) + i] = val;
                  }
               }
            }

            // if multiple bands, construct readValuesRawBytes with rawbytes from bands
            for (int i = 0; i < width * height; i++)
            {
               // Interleaves bands per pixel at element pixel*bands+band, e.g. with 2 float bands,
               // pixel 5 band 1 is element 11, bytes 44 to 47.
               var readValuesRawBytesIndex = (i * totalNumberOfBands) + loopNumber;
               for (var pixelSizeIndex = 0; pixelSizeIndex < pixelSize; pixelSizeIndex++)
               {
                  var b = bandRawDataBytesTransposed[(i * pixelSize) + pixelSizeIndex];
                  readValuesRawBytes[(pixelSize * readValuesRawBytesIndex) + pixelSizeIndex] = b;
               }
            }
         }

         // Base64 keeps the buffer's byte order, and element bytes are in the platform's in-memory
         // order.
         string encodedReadValues = Convert.ToBase64String(readValuesRawBytes);

         var returnData = new RawRasterData{
            data = encodedReadValues,
            dataFound = true,
            pixeltype = pixelType,
            noDataValue = noDataValue,
            numberOfBands = totalNumberOfBands,
            width = width,
            height = height
         };

         return returnData;

      }

      
      /// <summary>
      /// Runs on QueuedTask and blocks until done, so the returned task is already complete. A
      /// broken connection throws, surfacing from Wait as an AggregateException. Layers that are
      /// neither BasicRasterLayer nor MosaicLayer give a null result.
      /// </summary>
      public static Task<BasicRasterDataset> ReadRasterDatasetFromLayer(Layer layerObject)
      {
         var rasterDatasetTask = QueuedTask.Run(() =>
         {
            if (layerObject.ConnectionStatus == ConnectionStatus.BrokenVersion)
            {
               throw new Exception("Raster Dataset is missing");
            }
            if (layerObject is BasicRasterLayer)
            {
               BasicRasterLayer rastlayer = layerObject as BasicRasterLayer;
               Raster raster = rastlayer.GetRaster();
               BasicRasterDataset rasterDataset = raster.GetRasterDataset();

               return rasterDataset;
            }
            else if (layerObject is MosaicLayer)
            {
               MosaicLayer rastlayer = layerObject as MosaicLayer;
               // Mosaic layers are read through their image sublayer.
               BasicRasterLayer imageLayer = rastlayer.GetImageLayer();
               Raster raster = imageLayer.GetRaster();
               BasicRasterDataset rasterDataset = raster.GetRasterDataset();

               return rasterDataset;
            }
            else
            {
               return null;
            }
         });

         rasterDatasetTask.Wait();
         return rasterDatasetTask;
      }
   }
}
