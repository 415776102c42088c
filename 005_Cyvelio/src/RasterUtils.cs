/*
 * Reads pixels from ArcGIS raster datasets and packs the requested bands into one Base64 byte
 * buffer, interleaved pixel by pixel and wrapped in a RawRasterData. It also copies and deletes
 * raster files and reads or writes single bits in a packed mask. TransformRaster resamples a whole
 * dataset onto a given extent and grid and reads it from the origin. TransformRasterColRow first
 * calls readRasterColRow to read a window at a level of detail, then passes that block to
 * PixelBlockToRawRasterData. Both packing paths share the same pixel type mapping, float cleanup,
 * column-to-row reordering and band interleave, and read the no-data mask through GetBitFromMask.
 * copyRasterFile opens a connection and hands its dataset to copyRasterDataset, which takes the
 * output format from getRasterFormatString.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static Cyvelio.DatabaseUtils;

namespace Cyvelio
{
    /// <summary>
    /// Stateless static helpers: no fields are kept between calls, so each method builds its own
    /// Raster from the dataset it is handed.
    /// </summary>
    public class RasterUtils
    {
        /// <summary>
        /// Blocks the calling thread by spinning on the stopwatch until at least `seconds` have
        /// passed; it never sleeps, so one core stays busy for the whole wait. A zero or negative
        /// value ends the loop after a single pass, because the first check already fails.
        /// </summary>
        public static void DoWork(double seconds)
        {
            Stopwatch stopWatch = new();
            stopWatch.Start();
            bool keep_going = true;
            long counter = 0;
            while (keep_going)
            {
                // Dividing by 1000d keeps the comparison in fractional seconds, so 0.25 waits
                // about 250 ms instead of truncating to zero.
                keep_going = stopWatch.ElapsedMilliseconds / 1000d < seconds;
                counter++;
            }
        }

        /// <summary>
        /// Thin wrapper that turns an ArcGIS spatial reference JSON string into a SpatialReference
        /// via SpatialReferenceBuilder.FromJson.
        /// </summary>
        public static SpatialReference BuildSpatialRefFromJSON(string sref)
        {
            return SpatialReferenceBuilder.FromJson(sref);
        }

        /// <summary>
        /// Strings that cannot be parsed as an absolute URI, such as relative paths, return false.
        /// </summary>
        public static bool PathIsWellFormedUri(string path)
        {
            // Both checks must pass: the text must parse as an absolute URI, and
            // IsWellFormedOriginalString must also accept the original text, so an absolute URI
            // containing characters that need escaping, such as a space, still returns false.
            return Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsWellFormedOriginalString();
        }

        //get nodataStr from a raster
        public static String noDataStrFromRaster(Raster raster)
        {
            var nodataVal = raster.GetNoDataValue();
            // GetNoDataValue returns an object that may be an array; in that case only element 0
            // is used, so the first band's no-data value stands for every band.
            if (nodataVal.GetType().IsArray)
            {
                return (nodataVal as System.Array).GetValue(0).ToString();
            }
            else
            {
                return nodataVal.ToString();
            }
        }

        /// <summary>
        /// Resamples the whole dataset onto a width×height grid covering xmin..xmax by ymin..ymax
        /// and returns the bands named in bandIds_list, interleaved per pixel. An id below the
        /// rendered band count copies that plane. An id at or above it gets a synthetic band built
        /// from plane 0's no-data mask. renderedBandCount replaces the block's plane count only
        /// when it is positive. The raster's overall pixel type sets the element size used for
        /// every output band.
        /// </summary>
        public static RawRasterData TransformRaster(BasicRasterDataset basicRasterDataset, int width, int height, List<long> bandIds_list, double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, SpatialReference spatialRef, int renderedBandCount = -1)
        {
            Raster raster;
            // A RasterDataset yields its full raster; any other BasicRasterDataset falls back to
            // CreateDefaultRaster. readRasterColRow and copyRasterDataset make the same choice.
            if (basicRasterDataset is RasterDataset)
            {
                raster = (basicRasterDataset as RasterDataset).CreateFullRaster();
            }
            else
            {
                raster = basicRasterDataset.CreateDefaultRaster();
            }

            //set the spatial reference of the raster
            if (spatialRef != null)
            {
                // Applied before the extent is set, so the corner coordinates below are given in
                // this reference; when spatialRef is null, the raster keeps the reference it came
                // with.
                raster.SetSpatialReference(spatialRef);
            }
            //set the extent for the raster
            var rasterEnvBuilder = new EnvelopeBuilderEx(raster.GetExtent());
            // The builder starts from the raster's current extent and only its two corners are
            // replaced.
            rasterEnvBuilder.SetXYCoords(new Coordinate2D(xmin, ymin), new Coordinate2D(xmax, ymax));
            raster.SetExtent(rasterEnvBuilder.ToGeometry());

            //do not resample the input pixel values
            raster.SetResamplingType(RasterResamplingType.NearestNeighbor);
            //set the output dimensions
            raster.SetWidth(width);
            // With both extent and size fixed, the horizontal cell size becomes (xmax - xmin) /
            // width; for example, an extent 1000 units wide read at width 256 gives about 3.906
            // units per pixel.
            raster.SetHeight(height);

            // get the band count
            var bandCount = raster.GetBandCount();

            //create a pixel block from the position and size
            var pixelBlock = raster.CreatePixelBlock(width, height);

            // The plane count of the block; it serves as the rendered band count unless
            // renderedBandCount is positive.
            var rendererPlaneCount = pixelBlock.GetPlaneCount();

            if (hasNoData)
            {
                // Applied only when hasNoData is set, and before Read. The nullable double is
                // boxed, so a noDataValue with no value is passed as null.
                raster.SetNoDataValue(noDataValue as object);
            }
            //read the pixel values from the raster into our pixel block
            try
            {
                // Reads from pixel offset (0,0), filling the width×height block from the resampled
                // raster. Any exception from Read is replaced by an InvalidOperationException
                // whose message suggests building pyramids, and the original exception is not
                // attached.
                raster.Read(0, 0, pixelBlock);
            }
            catch
            {
                throw (new InvalidOperationException("Cannot read raster. Try to build pyramids for raster before display."));
            }
            var arcGISPixelType = raster.GetPixelType();

            // Pixel type ->  Value Range    ->  .NET type
            // 1bit unsigned    0 - 1 	        System.UBitPackedValue1
            // 2bit             0 - 3          System.UBitPackedValue2
            // 4bit             0 - 15         System.UBitPackedValue4
            // 8bit signed*     -128 - 127     System.SByte
            // 8bit unsigned*   0 - 255        System.Byte
            // 16bit signed     -32768 - 32767 System.Int16
            // 16bit unsigned   0 - 65535      System.UInt16
            // 32bit signed     -2147483648 - 2147483647           System.Int32
            // 32bit unsigned   0 - 4294967295                     System.UInt32
            // Floating point   as per .NET's System.Float        System.Single
            // Double precision as per .NET's System.Double       System.Double

            string rasterPixelType;
            int rasterPixelTypeSize;
            // Maps the raster's pixel type to a RawRasterDataPixelType name and a byte size per
            // element. U1, U2 and U4 are widened to one unsigned byte each. Any type not listed
            // throws before any output is allocated.
            if (arcGISPixelType == RasterPixelType.F32)
            {
                rasterPixelType = RawRasterDataPixelType.Float;
                rasterPixelTypeSize = 4;
            }
            else if (arcGISPixelType == RasterPixelType.F64)
            {
                rasterPixelType = RawRasterDataPixelType.Double;
                rasterPixelTypeSize = 8;
            }
            else if (arcGISPixelType == RasterPixelType.S32)
            {
                rasterPixelType = RawRasterDataPixelType.Int;
                rasterPixelTypeSize = 4;
            }
            else if (arcGISPixelType == RasterPixelType.U32)
            {
                rasterPixelType = RawRasterDataPixelType.UInt;
                rasterPixelTypeSize = 4;
            }
            else if (arcGISPixelType == RasterPixelType.S16)
            {
                rasterPixelType = RawRasterDataPixelType.Short;
                rasterPixelTypeSize = 2;
            }
            else if (arcGISPixelType == RasterPixelType.U16)
            {
                rasterPixelType = RawRasterDataPixelType.UShort;
                rasterPixelTypeSize = 2;
            }
            else if (arcGISPixelType == RasterPixelType.S8)
            {
                rasterPixelType = RawRasterDataPixelType.Byte;
                rasterPixelTypeSize = 1;
            }
            else if (arcGISPixelType == RasterPixelType.U8)
            {
                rasterPixelType = RawRasterDataPixelType.UByte;
                rasterPixelTypeSize = 1;
            }
            else if (arcGISPixelType == RasterPixelType.U1 || arcGISPixelType == RasterPixelType.U2 || arcGISPixelType == RasterPixelType.U4)
            {
                rasterPixelType = RawRasterDataPixelType.UByte;
                rasterPixelTypeSize = 1;
            }
            else
            {
                throw (new InvalidOperationException("Cannot read raster. It has unknown pixeltype."));
            }

            var bandCountToRender = bandIds_list.Count;
            // The buffer holds width×height×size×bands bytes; for example, 256×256 pixels of F32
            // with 3 requested bands gives 65,536 × 4 × 3 = 786,432 bytes before Base64.
            byte[] tileByteArray = new byte[width * height * rasterPixelTypeSize * bandCountToRender];
            // Only plane 0's mask is fetched, packed one bit per pixel and most significant bit
            // first, as GetBitFromMask reads it. If the block returns something other than a
            // byte[], the `as` cast leaves the mask null, and the code below treats that like a
            // set bit.
            byte[] noDataMask = pixelBlock.GetNoDataMask(0, false) as byte[];
            var rendererBandCount = renderedBandCount > 0 ? renderedBandCount : rendererPlaneCount;

            for (var i = 0; i < bandCountToRender; i++)
            {
                // Band ids arrive as longs and are cast to int to index pixel block planes.
                var requestedBandId = (int)bandIds_list[i];

                // Ids at or above the rendered band count have no plane to read, so a synthetic
                // 0/255 band is written in their slot instead.
                if (requestedBandId >= rendererBandCount)
                { //advanced rendering
                  // ArcGIS renerers require an 11 band dataset  ( values:  0,1,2,3 = RGB Alpha  4, 5= slope, aspect 6-10 = nulldata bitmask)
                  //nulldata values are NOT delivered in the pixelblock data
                  //But [12-14] computations for  HillShadeCombined are GETTING returned in the Pixelblock

                    for (var j = 0; j < width * height; j++)
                    {
                        // Pixel j gets 255 where its mask bit is set or there is no mask,
                        // otherwise 0. For multibyte types every byte of the element gets the same
                        // value, so an F32 element is four bytes of 255 rather than the float 255.
                        byte v = (noDataMask == null || GetBitFromMask(noDataMask, j)) ? (byte)255 : (byte)0;
                        // Interleaved layout: pixel j's element for output band i is element
                        // j×bands+i. With 3 bands, pixel 2 band 1 is element 7, starting at byte
                        // 7×size.
                        var index = j * bandCountToRender + i;
                        for (var n = 0; n < rasterPixelTypeSize; n++)
                        {
                            tileByteArray[rasterPixelTypeSize * index + n] = v;
                        }
                    }
                }
                else
                {
                    var arcGISpixelType_band = pixelBlock.GetPixelType(requestedBandId);
                    Array pixelData;
                    // Sub-byte bands are read value by value through GetValue into one byte per
                    // pixel. Each value is stored at w×height+h, which is the column-major order
                    // the transpose below reads from.
                    if (arcGISpixelType_band == RasterPixelType.U1 || arcGISpixelType_band == RasterPixelType.U2 || arcGISpixelType_band == RasterPixelType.U4)
                    {
                        pixelData = new byte[width * height];
                        //this will copy the correct values to the correct place..  maybe
                        for (int w = 0; w < width; w++)
                        {
                            for (int h = 0; h < height; h++)
                            {
                                Object val = pixelBlock.GetValue(requestedBandId, w, h);
                                pixelData.SetValue(val, w * height + h);
                            }
                        }
                    }
                    else
                    {
                        // Other types take the band's plane data as a two-dimensional array.
                        pixelData = pixelBlock.GetPixelData(requestedBandId, false);
                    }

                    // Only float planes are cleaned; every other type passes through unchanged.
                    // floatData is the same array as pixelData, so the changes made here reach the
                    // BlockCopy below. All three rules test the original value c, not a value
                    // already replaced by an earlier rule.
                    if (pixelData is float[,])
                    {
                        var floatData = (float[,])pixelData;

                        for (var u = 0; u < floatData.GetLength(0); u++)
                        {
                            for (var v = 0; v <= floatData.GetLength(1) - 1; v++)
                            {
                                float c = floatData[u, v];
                                // Values above 1e38, near the float maximum of about 3.4e38, are
                                // treated as no data and overwritten.
                                if (c > 1.0e38)
                                {
                                    floatData[u, v] = (float)noDataValue.Value;
                                }
                                if (noDataMask != null)
                                {
                                    // Turns element [column u, row v] into the row-major index
                                    // v×width+u, the same pixel order as j in the synthetic band
                                    // above; with a first dimension of 256, element [3,2] reads
                                    // bit 515.
                                    var bitPosition = v * floatData.GetLength(0) + u;
                                    bool noData = GetBitFromMask(noDataMask, bitPosition);
                                    // A clear bit forces the element to noDataValue, unless it
                                    // already equals it; a set bit leaves the value alone.
                                    if (!noData)
                                    {
                                        //this nodatamask does not seem to be reliable
                                        //if value of float is not the noDataValue- need to set it to the raster noDataValue
                                        if (noDataValue.HasValue && c != (float)noDataValue.Value)
                                        {
                                            floatData[u, v] = (float)noDataValue.Value;
                                        }
                                    }
                                }
                                //filter out any NaN occurances
                                if (float.IsNaN(c) || float.IsInfinity(c) || float.IsNegativeInfinity(c))
                                {
                                    // NaN and infinite values are replaced only when a no-data
                                    // value exists; otherwise they stay in the output. IsInfinity
                                    // already covers negative infinity.
                                    if (noDataValue.HasValue)
                                    {
                                        floatData[u, v] = (float)noDataValue.Value;
                                    }
                                }
                            }
                        }
                    }
                    byte[] pixelDataBytes = new byte[width * height * rasterPixelTypeSize];
                    // Copies exactly width×height×size raw bytes in memory order; for a 2-D array
                    // that order runs row-major over the first index, so the bytes come out column
                    // by column of the image.
                    Buffer.BlockCopy(pixelData, 0, pixelDataBytes, 0, pixelDataBytes.Length);

                    //  PixelBlock is in landscape orientation, ie.  width = ncols,  height = nrows
                    //  However the Raster Dataset is in portrait orientation, ie. width = nrows, height= nCols   Yes it's Confusing
                    //   Need to rearrange the data
                    byte[] pixelDataByteArrayTransposed = new byte[width * height * rasterPixelTypeSize];

                    // Reorders elements from column-major to row-major: for width 4 and height 3,
                    // the pixel at column 1, row 2 moves from element 1×3+2=5 to element 2×4+1=9.
                    // Every byte of a multibyte element moves together.
                    for (int r = 0; r < height; r++)
                    {
                        for (int c = 0; c < width; c++)
                        {
                            var source = c * height + r;
                            var dest = r * width + c;
                            for (int q = 0; q < rasterPixelTypeSize; q++)
                            {
                                byte val = pixelDataBytes[source * rasterPixelTypeSize + q];
                                pixelDataByteArrayTransposed[dest * rasterPixelTypeSize + q] = val;
                            }
                        }
                    }
                    // Use the pixelDataByteArrayTransposed to set the different Bands
                    for (var j = 0; j < width * height; j++)
                    {
                        // Each element of the reordered band is spread into its interleaved slot,
                        // j×bands+i, in the shared output buffer.
                        var indexLocal = j * bandCountToRender + i;
                        for (var k = 0; k < rasterPixelTypeSize; k++)
                        {
                            byte v = pixelDataByteArrayTransposed[j * rasterPixelTypeSize + k];
                            tileByteArray[rasterPixelTypeSize * indexLocal + k] = v;
                        }
                    }
                }
            }

            // The whole interleaved buffer becomes one Base64 string, about 4/3 the size of the
            // bytes.
            string tileDataString = Convert.ToBase64String(tileByteArray);

            // dataFound is always true on this path; noDataValue is echoed back as given, even
            // when hasNoData was false.
            return new RawRasterData
            {
                data = tileDataString,
                dataFound = true,
                pixeltype = rasterPixelType,
                noDataValue = noDataValue,
                numberOfBands = bandCountToRender,
                width = width,
                height = height,
            };
        }

        // Returns the pixel block read from the raster at the given LOD level and
        // column/row offset within the original raster.
        public static PixelBlock readRasterColRow(BasicRasterDataset basicRasterDataset, int lodLevel, int colMin, int rowMin, int width, int height, List<long> bandIds_list, bool hasNoData, double? noDataValue, SpatialReference spatialRef)
        {
            // Reads a width×height window at column colMin and row rowMin of a level of detail in
            // which each level halves the resolution. The caller owns the returned block.
            Raster raster;
            if (basicRasterDataset is RasterDataset)
            {
                raster = (basicRasterDataset as RasterDataset).CreateFullRaster();
            }
            else
            {
                raster = basicRasterDataset.CreateDefaultRaster();
            }
            //set the spatial reference of the raster
            if (spatialRef != null)
            {
                raster.SetSpatialReference(spatialRef);
            }
            //do not resample the input pixel values
            raster.SetResamplingType(RasterResamplingType.NearestNeighbor);
            // Full-resolution size and extent are read before the raster is reconfigured below.
            var fullWidth = raster.GetWidth();
            var fullHeight = raster.GetHeight();
            var env = raster.GetExtent();
            var envWidth = env.Width;
            var envHeight = env.Height;
            // Cell sizes come from the extent divided by the pixel count; for example, 1000 units
            // over 500 columns gives 2 units per cell.
            var cellSize = (envWidth / fullWidth);
            var cellSizeVertical = (envHeight / fullHeight);

            // The level doubles the cell size per step: level 0 is native and level 2 merges 4×4
            // source cells into one. Sizes round up, so 1000 columns at level 2 give 250 and 1001
            // give 251.
            var divisor = 1 << lodLevel;
            var currentWidth = (int)Math.Ceiling(fullWidth / (double)divisor);
            var currentHeight = (int)Math.Ceiling(fullHeight / (double)divisor);
            var currentCellSize = cellSize * divisor;
            var currentCellSizeVertical = cellSizeVertical * divisor;


            var rasterEnvBuilder = new EnvelopeBuilderEx(env);
            // The extent grows from the lower-left corner to cover whole cells at this level, so
            // an uneven size pushes it past the original upper or right edge; for example, 1001
            // one-unit columns at level 2 span 251×4 = 1004 units instead of 1001.
            rasterEnvBuilder.SetXYCoords(new Coordinate2D(env.XMin, env.YMin), new Coordinate2D(env.XMin + (currentWidth * currentCellSize), env.YMin + (currentHeight * currentCellSizeVertical)));
            raster.SetExtent(rasterEnvBuilder.ToGeometry());
            //set the output dimensions
            raster.SetWidth(currentWidth);
            // Output dimensions follow the extent, so each output pixel covers divisor source
            // cells in each direction.
            raster.SetHeight(currentHeight);

            // get the band count
            var bandCount = raster.GetBandCount();

            //create a pixel block from the position and size
            var pixelBlock = raster.CreatePixelBlock(width, height);
            if (hasNoData)
            {
                // Applied only when hasNoData is set, before the read, with the same boxing of the
                // nullable value as in TransformRaster.
                raster.SetNoDataValue(noDataValue as object);
            }
            //read the pixel values from the raster into our pixel block
            try
            {
                // The row offset is flipped so rowMin counts from the bottom edge of the level;
                // with currentHeight 250, rowMin 0 and height 64, the read starts at row 186 and
                // returns the bottom-most 64 rows.
                raster.Read(colMin, currentHeight - rowMin - height, pixelBlock);
            }
            catch
            {
                throw (new InvalidOperationException("Cannot read raster. Try to build pyramids for raster before display."));
            }
            return pixelBlock;
        }

        /// <summary>
        /// Packs a block that has already been read, using the same layout and cleanup as
        /// TransformRaster. Width, height and plane count come from the block itself instead of
        /// from parameters.
        /// </summary>
        public static RawRasterData PixelBlockToRawRasterData(PixelBlock currentPixelBlock, List<long> bandIds_list, bool hasNoData, double? noDataValue, int renderedBandCount = -1)
        {
            // The element type and size for every output band are decided by plane 0 alone.
            var arcGISPixelType = currentPixelBlock.GetPixelType(0);
            int width = currentPixelBlock.GetWidth();
            int height = currentPixelBlock.GetHeight();
            var rendererPlaneCount = currentPixelBlock.GetPlaneCount();
            string rasterPixelType;
            int rasterPixelTypeSize;
            if (arcGISPixelType == RasterPixelType.F32)
            {
                rasterPixelType = RawRasterDataPixelType.Float;
                rasterPixelTypeSize = 4;
            }
            else if (arcGISPixelType == RasterPixelType.F64)
            {
                rasterPixelType = RawRasterDataPixelType.Double;
                rasterPixelTypeSize = 8;
            }
            else if (arcGISPixelType == RasterPixelType.S32)
            {
                rasterPixelType = RawRasterDataPixelType.Int;
                rasterPixelTypeSize = 4;
            }
            else if (arcGISPixelType == RasterPixelType.U32)
            {
                rasterPixelType = RawRasterDataPixelType.UInt;
                rasterPixelTypeSize = 4;
            }
            else if (arcGISPixelType == RasterPixelType.S16)
            {
                rasterPixelType = RawRasterDataPixelType.Short;
                rasterPixelTypeSize = 2;
            }
            else if (arcGISPixelType == RasterPixelType.U16)
            {
                rasterPixelType = RawRasterDataPixelType.UShort;
                rasterPixelTypeSize = 2;
            }
            else if (arcGISPixelType == RasterPixelType.S8)
            {
                rasterPixelType = RawRasterDataPixelType.Byte;
                rasterPixelTypeSize = 1;
            }
            else if (arcGISPixelType == RasterPixelType.U8)
            {
                rasterPixelType = RawRasterDataPixelType.UByte;
                rasterPixelTypeSize = 1;
            }
            else if (arcGISPixelType == RasterPixelType.U1 || arcGISPixelType == RasterPixelType.U2 || arcGISPixelType == RasterPixelType.U4)
            {
                rasterPixelType = RawRasterDataPixelType.UByte;
                rasterPixelTypeSize = 1;
            }
            else
            {
                throw (new InvalidOperationException("Cannot read raster. It has unknown pixeltype."));
            }

            // Buffer size, mask source and rendered band count follow the same rules as in
            // TransformRaster.
            var bandCountToRender = bandIds_list.Count;
            byte[] tileByteArray = new byte[width * height * rasterPixelTypeSize * bandCountToRender];
            byte[] noDataMask = currentPixelBlock.GetNoDataMask(0, false) as byte[];
            var rendererBandCount = renderedBandCount > 0 ? renderedBandCount : rendererPlaneCount;
            for (var i = 0; i < bandCountToRender; i++)
            {
                var requestedBandId = (int)bandIds_list[i];
                // Ids beyond the rendered plane count become synthetic mask bands, written as 255
                // or 0 per pixel.
                if (requestedBandId >= rendererBandCount)
                { //advanced rendering
                  // ArcGIS renerers require an 11 band dataset  ( values:  0,1,2,3 = RGB Alpha  4, 5= slope, aspect 6-10 = nulldata bitmask)
                  //nulldata values are NOT delivered in the pixelblock data
                  //But [12-14] computations for  HillShadeCombined are GETTING returned in the Pixelblock
                    for (var j = 0; j < width * height; j++)
                    {
                        // A set bit or a missing mask gives 255 in every byte of the element; a
                        // clear bit gives 0.
                        byte v = (noDataMask == null || GetBitFromMask(noDataMask, j)) ? (byte)255 : (byte)0;
                        var index = j * bandCountToRender + i;
                        for (var n = 0; n < rasterPixelTypeSize; n++)
                        {
                            tileByteArray[rasterPixelTypeSize * index + n] = v;
                        }
                    }
                }
                else
                {
                    // Each requested plane's own type decides whether it is expanded value by
                    // value or taken directly as plane data.
                    var bandPixelType = currentPixelBlock.GetPixelType(requestedBandId);
                    Array pixelData;
                    if (bandPixelType == RasterPixelType.U1 || bandPixelType == RasterPixelType.U2 ||
                        bandPixelType == RasterPixelType.U4)
                    {
                        pixelData = new byte[width * height];
                        //this will copy the correct values to the correct place..  maybe
                        for (int w = 0; w < width; w++)
                        {
                            for (int h = 0; h < height; h++)
                            {
                                Object val = currentPixelBlock.GetValue(requestedBandId, w, h);
                                // Stored column-major at w×height+h, as the transpose below
                                // expects.
                                pixelData.SetValue(val, w * height + h);
                            }
                        }
                    }
                    else
                    {
                        pixelData = currentPixelBlock.GetPixelData(requestedBandId, false);
                    }

                    // In-place float cleanup, writing through to pixelData before the byte copy;
                    // each test uses the original value c.
                    if (pixelData is float[,])
                    {
                        var floatData = (float[,])pixelData;

                        for (var u = 0; u < floatData.GetLength(0); u++)
                        {
                            for (var v = 0; v <= floatData.GetLength(1) - 1; v++)
                            {
                                float c = floatData[u, v];
                                if (c > 1.0e38)
                                {
                                    // Overflow-sized values are forced to the no-data value.
                                    floatData[u, v] = (float)noDataValue.Value;
                                }
                                if (noDataMask != null)
                                {
                                    // Row-major pixel index v×width+u, matching the order in which
                                    // the mask is read for synthetic bands.
                                    var bitPosition = v * floatData.GetLength(0) + u;
                                    bool noData = GetBitFromMask(noDataMask, bitPosition);
                                    if (!noData)
                                    {
                                        //this nodatamask does not seem to be reliable
                                        //if value of float is not the noDataValue- need to set it to the raster noDataValue
                                        if (noDataValue.HasValue && c != (float)noDataValue.Value)
                                        {
                                            floatData[u, v] = (float)noDataValue.Value;
                                        }
                                    }
                                }
                                //filter out any NaN occurances
                                if (float.IsNaN(c) || float.IsInfinity(c) || float.IsNegativeInfinity(c))
                                {
                                    if (noDataValue.HasValue)
                                    {
                                        // NaN and infinities fall back to noDataValue only when
                                        // one is supplied.
                                        floatData[u, v] = (float)noDataValue.Value;
                                    }
                                }
                            }
                        }
                    }
                    byte[] pixelDataBytes = new byte[width * height * rasterPixelTypeSize];
                    // Raw bytes of the plane, column-major in image terms.
                    Buffer.BlockCopy(pixelData, 0, pixelDataBytes, 0, pixelDataBytes.Length);

                    byte[] pixelDataByteArrayTransposed = new byte[width * height * rasterPixelTypeSize];

                    // Column-major to row-major reorder, moving source c×height+r to destination
                    // r×width+c.
                    for (int r = 0; r < height; r++)
                    {
                        for (int c = 0; c < width; c++)
                        {
                            var source = c * height + r;
                            var dest = r * width + c;
                            for (int q = 0; q < rasterPixelTypeSize; q++)
                            {
                                byte val = pixelDataBytes[source * rasterPixelTypeSize + q];
                                pixelDataByteArrayTransposed[dest * rasterPixelTypeSize + q] = val;
                            }
                        }
                    }
                    // Interleaves this band into slot i of every pixel in the shared buffer.
                    for (var j = 0; j < width * height; j++)
                    {
                        var indexLocal = j * bandCountToRender + i;
                        for (var k = 0; k < rasterPixelTypeSize; k++)
                        {
                            byte v = pixelDataByteArrayTransposed[j * rasterPixelTypeSize + k];
                            tileByteArray[rasterPixelTypeSize * indexLocal + k] = v;
                        }
                    }
                }
            }

            // One Base64 string carries all requested bands.
            string tileDataString = Convert.ToBase64String(tileByteArray);

            // Reports the block's own width and height, which may differ from the window that was
            // requested.
            return new RawRasterData
            {
                data = tileDataString,
                dataFound = true,
                pixeltype = rasterPixelType,
                noDataValue = noDataValue,
                numberOfBands = bandCountToRender,
                width = width,
                height = height,
            };
        }

        /// <summary>
        /// Read and pack happen as two steps: the window is read at the given level first, then the
        /// resulting block is converted; renderedBandCount only affects the packing step.
        /// </summary>
        public static RawRasterData TransformRasterColRow(BasicRasterDataset basicRasterDataset, int lodLevel, int colMin, int rowMin, int width, int height, List<long> bandIds_list, bool hasNoData, double? noDataValue, SpatialReference spatialRef, int renderedBandCount = -1)
        {
            var currentPixelBlock = readRasterColRow(basicRasterDataset, lodLevel, colMin, rowMin, width, height, bandIds_list, hasNoData, noDataValue, spatialRef);
            return PixelBlockToRawRasterData(currentPixelBlock, bandIds_list, hasNoData, noDataValue, renderedBandCount);
        }

        /// <summary>
        /// Picks the save format from the workspace path without regard to case: a path ending in
        /// ".gdb" gives "GDB", the exact name "memory" gives "MEM", and anything else, such as a
        /// folder, gives "TIFF". For example, "out/data.GDB" yields "GDB".
        /// </summary>
        public static string getRasterFormatString(string outputWorkspace)
        {
            string format;
            if (outputWorkspace.ToLower().EndsWith(".gdb"))
            {
                // GDB is the valid value according to Esri.
                format = "GDB";
            }
            else if (outputWorkspace.ToLower() == "memory")
            {
                // We don't get the right results whether we use "MEMORY" or "MEM".
                format = "MEM";
            }
            else
            {
                //default to tiff for all other rasters
                format = "TIFF";
            }
            return format;
        }
        /// <summary>
        /// Saves the dataset's raster under rasterName in the datastore opened for outputWorkspace,
        /// using the format that getRasterFormatString picks. After SaveAs both the datastore and
        /// the new dataset are disposed, so nothing from the copy is returned.
        /// </summary>
        public static void copyRasterDataset(BasicRasterDataset rasterDataset, string outputWorkspace, string rasterName)
        {
            var outputDatastore = getDataStoreFromPath(outputWorkspace, ConnectionType.RASTER);
            string format = getRasterFormatString(outputWorkspace);
            Raster rasterInput;
            if (rasterDataset is RasterDataset)
            {
                rasterInput = (rasterDataset as RasterDataset).CreateFullRaster();
            }
            else
            {
                rasterInput = rasterDataset.CreateDefaultRaster();
            }
            RasterStorageDef rasterStorageDef = new RasterStorageDef();
            // The copy is written with pyramid level 0 and no compression.
            rasterStorageDef.SetPyramidLevel(0);
            rasterStorageDef.SetCompressionType(RasterCompressionType.None);
            var outputRasterDataset = rasterInput.SaveAs(rasterName, outputDatastore, format, rasterStorageDef);
            outputDatastore.Dispose();
            outputRasterDataset.Dispose();
        }

        /// <summary>
        /// Opens the input raster by workspace and name, then copies it. The using declaration
        /// disposes the connection only when the method returns, so its dataset stays open for the
        /// whole copy.
        /// </summary>
        public static void copyRasterFile(string inputWorkspace, string inputRasterName, string outputWorkspace, string outputRasterName)
        {
            using RasterConnection inputRasterConnection = new RasterConnection(inputWorkspace, inputRasterName);
            copyRasterDataset(inputRasterConnection.rasterDataset, outputWorkspace, outputRasterName);
        }

        /// <summary>
        /// Deletes a raster file and its sidecar files, the sidecars first. Each file is deleted
        /// only if it exists, so missing files are skipped without error.
        /// </summary>
        public static void removeTiffFile(string rasterFilePath)
        {
            // Remove related files
            string[] associatedFileExtensions = [".tfw", ".tif.aux.xml", ".tif.ovr", ".tif.vat.cpg"];
            foreach (string ext in associatedFileExtensions)
            {
                // ChangeExtension replaces only the last extension, so for "dir/a.tif" the
                // extension ".tif.aux.xml" gives "dir/a.tif.aux.xml" and ".tfw" gives "dir/a.tfw".
                string associatedFile = Path.ChangeExtension(rasterFilePath, ext);
                if (System.IO.File.Exists(associatedFile))
                {
                    System.IO.File.Delete(associatedFile);
                }
            }

            // Remove raster file
            if (System.IO.File.Exists(rasterFilePath))
            {
                System.IO.File.Delete(rasterFilePath);
            }
        }

        /// <summary>
        /// Reads one bit of a packed mask, most significant bit first in each byte: bitIndex 10
        /// falls in byte 1 at offset 2, which is shifted into bit 5 and tested with the mask 0x20.
        /// There is no range check here, so an index past the array end throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static bool GetBitFromMask(byte[] byteArray, int bitIndex)
        {
            // Calculate the byte that contains the specified bit
            int byteIndex = bitIndex / 8;

            // bits are ordered most significant first within each byte
            int offset = bitIndex % 8;
            offset = 8 - offset - 1;

            return (byteArray[byteIndex] & (1 << offset)) != 0;
        }

        /// <summary>
        /// Writes one bit using the same most-significant-first order as GetBitFromMask, so a bit
        /// set here reads back there. An index whose byte falls past the end throws
        /// ArgumentException; the other bits of the byte are left untouched.
        /// </summary>
        public static void SetBitInMaskArray(byte[] byteArray, int bitIndex, bool value)
        {
            // Calculate the byte that needs to be modified
            int byteIndex = bitIndex / 8;
            if (byteIndex < 0 || byteIndex >= byteArray.Length)
            {
                throw new ArgumentException("SetBitInMaskArray failed. Index is out of range.");
            }
            // Calculate the bit index within the byte
            int bitOffset = bitIndex % 8;
            bitOffset = 8 - bitOffset - 1;

            // Set or clear the bit
            if (value)
            {
                // Set the bit using OR assignment
                byteArray[byteIndex] |= (byte)(1 << bitOffset);
            }
            else
            {
                // Clear the bit using AND assignment with the bitwise complement
                byteArray[byteIndex] &= (byte)~(1 << bitOffset);
            }
        }
    }
}
