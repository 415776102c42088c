/*
 * Raster helpers for background work. TransformRaster resamples a dataset onto a requested extent
 * and grid size, reads the chosen bands and packs them into base64 bytes in a RawRasterData. The
 * copy helpers save a full raster in a format chosen from the output workspace path, and
 * removeTiffFile deletes a TIFF together with its sidecar files. The mask helpers read and write
 * single bits in MSB-first packed byte arrays. StopWatch wraps System.Diagnostics.Stopwatch, and
 * DoWork spins on a clock for a given time.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Path = System.IO.Path;

namespace Cyvelio
{
    /// <summary>
    /// pause and stop both halt the inner Stopwatch without resetting it, so calling start after
    /// pause resumes the elapsed count; restart zeroes the count and runs again.
    /// </summary>
    public class StopWatch
    {
        private string name;
        private Stopwatch sw;

        /// <summary>
        /// Builds and starts the stopwatch in one call, so timing has already begun when the caller
        /// receives the instance.
        /// </summary>
        public static StopWatch startNew(string name)
        {
            var s = new StopWatch(name);
            s.start();

            return s;
        }

        public StopWatch(string name)
        {
            this.name = name;
            sw = new Stopwatch();
        }

        public void start() { sw.Start(); }
        public void pause() { sw.Stop(); }
        public void restart() { sw.Restart(); }
        public void stop() { sw.Stop(); }

        /// <summary>
        /// Stops the clock only if it is still running, so calling it after stop or pause changes
        /// nothing.
        /// </summary>
        public void done()
        {
            if (sw.IsRunning)
            {
                sw.Stop();
            }
        }
    }

    public class RasterUtils
    {
        /// <summary>
        /// Busy-waits on the calling thread until the elapsed time reaches seconds * 1000
        /// milliseconds, e.g. 0.5 waits 500 ms. For zero or a negative value the first reading is
        /// not below the target, so the loop is skipped.
        /// </summary>
        public static void DoWork(double seconds)
        {
            var sw = new Stopwatch();

            sw.Start();
            double total = sw.ElapsedMilliseconds;
            long repeats = 0;

            while (total < seconds * 1000)
            {
                total = sw.ElapsedMilliseconds;
                repeats++;
            }
        }

        public static SpatialReference BuildSpatialRefFromJSON(string sref)
        {
            return SpatialReferenceBuilder.FromJson(sref);
        }

        /// <summary>
        /// True only for an absolute URI whose original text is already well formed; a relative
        /// path such as data\a.tif fails the absolute parse.
        /// </summary>
        public static bool PathIsWellFormedUri(string path)
        {
            return Uri.TryCreate(path, UriKind.Absolute, out Uri result) && result.IsWellFormedOriginalString();
        }

        /// <summary>
        /// When the raster reports no-data as an array with one entry per band, only the first
        /// entry is returned as text.
        /// </summary>
        public static string noDataStrFromRaster(Raster raster)
        {
            var noData = raster.GetNoDataValue();

            if (noData.GetType().IsArray)
            {
                return (noData as Array).GetValue(0).ToString();
            }
            else
            {
                return noData.ToString();
            }
        }

        /// <summary>
        /// Does the export in a single read. The raster is optionally given a new spatial
        /// reference, then a new extent and a width x height grid, so the read is resampled with
        /// BilinearInterpolationPlus. After one read into a pixel block, each requested band is
        /// reordered to row-major and interleaved per pixel into one byte array.
        /// </summary>
        public static RawRasterData TransformRaster(BasicRasterDataset basicRasterDataset, int width, int height, List<long> bandIds_list, double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, SpatialReference spatialRef)
        {
            // Back ground work cannot use any GUI things, so use noGUI raster dataset object if it is available...
            var raster = (basicRasterDataset is RasterDataset dataset) ? dataset.CreateFullRaster() : basicRasterDataset.CreateDefaultRaster();

            // A null spatialRef leaves the dataset's own spatial reference in place.
            if (spatialRef != null)
            {
                raster.SetSpatialReference(spatialRef);
            }

            // The builder starts from the current extent so the envelope keeps its spatial
            // reference; only the corner coordinates are replaced.
            var newRasterExtent = new EnvelopeBuilderEx(raster.GetExtent());
            newRasterExtent.SetXYCoords(new Coordinate2D(xmin, ymin), new Coordinate2D(xmax, ymax));

            raster.SetExtent(newRasterExtent.ToGeometry());
            raster.SetResamplingType(RasterResamplingType.BilinearInterpolationPlus);

            // Width and height define the output grid, so cell size becomes extent size divided by
            // them, e.g. an extent 1000 units wide with width 250 gives 4-unit cells.
            raster.SetWidth(width);
            raster.SetHeight(height);

            int bandCount = raster.GetBandCount();

            // The block covers the whole output grid, so the single Read at (0, 0) fills every
            // pixel.
            var tempBlock = raster.CreatePixelBlock(width, height);

            int planeCount = tempBlock.GetPlaneCount();

            // No-data is applied to the raster only when hasNoData is set, but the returned object
            // echoes noDataValue either way.
            if (hasNoData)
            {
                raster.SetNoDataValue(noDataValue);
            }

            // Any read failure is replaced by one InvalidOperationException suggesting pyramids;
            // the original exception is not attached.
            try
            {
                raster.Read(0, 0, tempBlock);
            }
            catch
            {
                throw new InvalidOperationException("Cannot read raster. Try to build pyramids for raster before display.");
            }

            // Output type name and byte width come from the raster's overall pixel type, not from
            // each band, e.g. S16 gives Short at 2 bytes per value.
            RasterPixelType rasterPixelType = raster.GetPixelType();

            string pixeltype;
            int bytesPerPixel;

            if (rasterPixelType == RasterPixelType.F32)
            {
                pixeltype = RawRasterDataPixelType.Float;
                bytesPerPixel = 4;
            }
            else if (rasterPixelType == RasterPixelType.F64)
            {
                pixeltype = RawRasterDataPixelType.Double;
                bytesPerPixel = 8;
            }
            else if (rasterPixelType == RasterPixelType.S32)
            {
                pixeltype = RawRasterDataPixelType.Int;
                bytesPerPixel = 4;
            }
            else if (rasterPixelType == RasterPixelType.U32)
            {
                pixeltype = RawRasterDataPixelType.UInt;
                bytesPerPixel = 4;
            }
            else if (rasterPixelType == RasterPixelType.S16)
            {
                pixeltype = RawRasterDataPixelType.Short;
                bytesPerPixel = 2;
            }
            else if (rasterPixelType == RasterPixelType.U16)
            {
                pixeltype = RawRasterDataPixelType.UShort;
                bytesPerPixel = 2;
            }
            else if (rasterPixelType == RasterPixelType.S8)
            {
                pixeltype = RawRasterDataPixelType.Byte;
                bytesPerPixel = 1;
            }
            else if (rasterPixelType == RasterPixelType.U8)
            {
                pixeltype = RawRasterDataPixelType.UByte;
                bytesPerPixel = 1;
            }
            else if (rasterPixelType == RasterPixelType.U4 || rasterPixelType == RasterPixelType.U2 || rasterPixelType == RasterPixelType.U1)
            {
                // Packed 1, 2 and 4 bit rasters are widened to one unsigned byte per pixel.
                pixeltype = RawRasterDataPixelType.UByte;
                bytesPerPixel = 1;
            }
            else
            {
                // Any other pixel type ends the export here, before any band is read.
                throw new InvalidOperationException("Cannot read raster. It has unknown pixeltype.");
            }

            int numberOfBands = bandIds_list.Count;

            // Output size is width * height * bytesPerPixel * band count, e.g. a 100 x 50 Float
            // raster with 3 bands needs 60,000 bytes.
            byte[] dataArray = new byte[width * height * bytesPerPixel * numberOfBands];

            for (int i = 0; i < numberOfBands; i++)
            {
                int bandId = (int)bandIds_list[i];
                // bandId is used as a zero-based plane index into the block; an id equal to or
                // above the plane count stops the whole export.
                if (bandId >= planeCount)
                {
                    throw new InvalidOperationException("Cannot read raster. Trying to read invalid band ID.");
                }

                var bandPixelType = tempBlock.GetPixelType(bandId);

                Array rList;

                if (bandPixelType == RasterPixelType.U4 || bandPixelType == RasterPixelType.U2 || bandPixelType == RasterPixelType.U1)
                {
                    // GetPixelData function does not work with packed bits data, use legacy way to get values...
                    //
                    rList = new Byte[width * height];
                    // Values are stored at col * height + row, the same column-major order the
                    // reordering loop below expects from GetPixelData, so both branches feed the
                    // same step.
                    for (int col = 0; col < width; col++)
                    {
                        for (int row = 0; row < height; row++)
                        {
                            var val = tempBlock.GetValue(bandId, col, row);
                            rList.SetValue(val, col * height + row);
                        }
                    }
                }
                else
                {
                    rList = tempBlock.GetPixelData(bandId, false);
                }

                // Exactly width * height * bytesPerPixel bytes are copied from the band array,
                // taken in the array's memory order.
                byte[] dataArrayTmp = new byte[width * height * bytesPerPixel];
                
                System.Buffer.BlockCopy(rList, 0, dataArrayTmp, 0, dataArrayTmp.Length);

                // Swap rows to columns from raster format and client request or combine multiple bands...
                byte[] dataArrayTmp2 = new byte[width * height * bytesPerPixel];
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        // Converts column-major to row-major order, e.g. with width 3 and height
                        // 2, pixel col 1 row 0 moves from index 2 to index 1.
                        int oldPixelIndex = col * height + row;
                        int newPixelIndex = row * width + col;

                        for (int ipixel = 0; ipixel < bytesPerPixel; ipixel++)
                        {
                            var value = dataArrayTmp[oldPixelIndex * bytesPerPixel + ipixel];
                            dataArrayTmp2[newPixelIndex * bytesPerPixel + ipixel] = value;
                        }
                    }
                }

                // Combine bands data to single output array...
                for (int ipixel = 0; ipixel < (width * height); ipixel++)
                {
                    // Bands are interleaved per pixel in bandIds_list order, e.g. with 2 bands,
                    // pixel 3 of the second listed band lands at element 7, bytes 7 *
                    // bytesPerPixel onward.
                    int newIndex = ipixel * numberOfBands + i;
                    for (int j = 0; j < bytesPerPixel; j++)
                    {
                        var value = dataArrayTmp2[ipixel * bytesPerPixel + j];
                        dataArray[bytesPerPixel * newIndex + j] = value;
                    }
                }
            }

            // The whole interleaved array becomes one base64 string, and dataFound is always true
            // on this path.
            string base64String = Convert.ToBase64String(dataArray);

            return new RawRasterData()
            {
                data = base64String,
                dataFound = true,
                pixeltype = pixeltype,
                noDataValue = noDataValue,
                numberOfBands = numberOfBands,
                width = width,
                height = height
            };
        }

        /*
         * Raster format used when saving: GDB for file geodatabases, MEM for in-memory workspace, TIFF otherwise.
        */
        public static string getRasterFormatString(string outputWorkspace)
        {
            string format;
            // The checks ignore case: a path ending in Data.GDB gives GDB and MEMORY gives MEM,
            // while anything else, such as a plain folder, gives TIFF.
            if (outputWorkspace.ToLower().EndsWith(".gdb"))
            {
                format = "GDB";
            }
            else if (outputWorkspace.ToLower() == "memory")
            {
                format = "MEM";
            }
            else
            {
                format = "TIFF";
            }

            return format;
        }

        public static void copyRasterDataset(RasterDataset rasterDataset, string outputWorkspace, string rasterName)
        {
            // The data store and the saved dataset are both disposed once SaveAs returns; the copy
            // is written with pyramid level 0 and no compression.
            var dataStore = DatabaseUtils.getDataStoreFromPath(outputWorkspace, DatabaseUtils.ConnectionType.RASTER);
            string format = RasterUtils.getRasterFormatString(outputWorkspace);

            // A full raster is used so the saved copy carries every band rather than a default
            // band selection.
            var newRaster = rasterDataset.CreateFullRaster();

            RasterStorageDef rasterStorageDef = new RasterStorageDef();
            rasterStorageDef.SetPyramidLevel(0);
            rasterStorageDef.SetCompressionType(RasterCompressionType.None);

            var newDataset = newRaster.SaveAs(rasterName, dataStore, format, rasterStorageDef);
            dataStore.Dispose();
            newDataset.Dispose();
        }

        public static void copyRasterFile(string inputWorkspace, string inputRasterName, string outputWorkspace, string outputRasterName)
        {
            // The connection is disposed after the copy, whether it succeeds or throws.
            using (var inputConnection = new RasterConnection(inputWorkspace, inputRasterName))
            {
                copyRasterDataset(inputConnection.rasterDataset, outputWorkspace, outputRasterName);
            }
        }

        public static void removeTiffFile(string rasterFilePath)
        {
            // ChangeExtension replaces only the last extension, so for survey.tif the sidecars are
            // survey.tfw, survey.tif.aux.xml, survey.tif.ovr and survey.tif.vat.cpg; missing ones
            // are skipped.
            var files = new string[] { ".tfw", ".tif.aux.xml", ".tif.ovr", ".tif.vat.cpg" };
            foreach (var file in files)
            {
                var f = Path.ChangeExtension(rasterFilePath, file);

                if (File.Exists(f))
                {
                    File.Delete(f);
                }
            }

            // The main file is deleted last, after its sidecars.
            if (File.Exists(rasterFilePath))
            {
                File.Delete(rasterFilePath);
            }
        }

        /*
         * Get bit mask validity flag from 1 byte in msb first bit endian order from packed 1 bit per column
         * raster mask presentation (for example .msk ESRI file format encoded with same packed format at 8 columns for each new byte).
         *
         * Mask values encoding format:
         *
         * In MSB first bit encoding order "Bit 0" is most significant bit and byteArray[0] is first byte.
         * For byte I bit field is:
         * (128, 64, 32, 16, 8, 4, 2, 1)
         *
         * For example:
         * For first byte with value 76 bit field is:
         *  0 1 0 0 1 1 0 0
         *
         * For second byte with value 189 bit field is:
         *  1 0 1 1 1 1 0 1
         *
         * Order of columns will be dependent of raster projection direction so for 2x2 raster we could get four different formats
         * depending raster projection direction and raster data source format:
         *
         * [Bit0 Bit1]
         * [Bit2 Bit3]
         *
         * [Bit1 Bit0]
         * [Bit3 Bit2]
         *
         * [Bit2 Bit3]
         * [Bit0 Bit1]
         *
         * [Bit3 Bit2]
         * [Bit1 Bit0]
        */
        public static bool GetBitFromMask(byte[] byteArray, int bitIndex)
        {
            // The byte comes from division and the bit from the remainder, e.g. bitIndex 10 reads
            // byte 1 at shift 5, mask 32. There is no range check here, so an index past the array
            // raises the array's own IndexOutOfRangeException.
            var index = bitIndex / 8;
            var bitIndex2 = bitIndex % 8;

            // We read data from MSB bit, instead of normal LSB bit order
            bitIndex2 = 8 - bitIndex2 - 1;

            return (byteArray[index] & (1 << bitIndex2)) != 0;
        }

        /*
         * Set bit in validity bit mask flag to native byte format - data is stored with MSB byte
         * order use with function GetBitFromMask after converting native values to this format...
        */
        public static void SetBitInMaskArray(byte[] byteArray, int bitIndex, bool value)
        {
            // A byte index outside the array is rejected before any byte changes.
            var index = bitIndex / 8;
            if (index < 0 || index >= byteArray.Length)
            {
                throw new ArgumentException("SetBitInMaskArray failed. Index is out of range.");
            }

            // e.g. bitIndex 3 selects byte 0 at shift 4, mask 16. Setting ORs the mask in, and
            // clearing ANDs with its complement, so the other seven bits keep their values.
            var bitIndex2 = bitIndex % 8;

            // We use MSB instead of normal LSB bit order
            bitIndex2 = 8 - bitIndex2 - 1;

            if (value)
            {
                byteArray[index] |= (byte)(1 << bitIndex2);
            }
            else
            {
                byteArray[index] &= (byte)~(1 << bitIndex2);
            }
        }
    }
}
