using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using OSGeo.GDAL;
using OSGeo.OSR;
using System;
using System.Diagnostics;
using System.IO;

namespace Cyvelio
{
    /// <summary>
    /// The static constructor runs initialize() before the first GdalUtils member is used, so PROJ
    /// and GDAL_DATA point at the add-in's share folder.
    /// </summary>
    public class GdalUtils
    {
        #region static constructors

        static GdalUtils()
        {
            initialize();
        }

        public static void initialize()
        {
            // Both paths sit under the add-in assembly folder, so the share\proj and share\gdal
            // directories must ship beside the DLL.
            var projPath = GroundModelCore.AddinAssemblyLocation() + "\\share\\proj";
            var gdalPath = GroundModelCore.AddinAssemblyLocation() + "\\share\\gdal";
            Console.WriteLine($"Setting PROJ search path to: {projPath}");
            Console.WriteLine($"Setting GDAL_DATA to: {gdalPath}");
            Osr.SetPROJSearchPath(projPath);
            Gdal.SetConfigOption("GDAL_DATA", gdalPath);
            Gdal.AllRegister();
        }
        #endregion

        /// <summary>
        /// The conversion relies on GDAL's ZMap reader; both datasets are disposed only on success,
        /// and every failure throws.
        /// </summary>
        public static void ConvertZMapToTiff(string zmapFilePath, string tiffFilePath)
        {
            var dataset = Gdal.Open(zmapFilePath, Access.GA_ReadOnly);
            if (dataset == null)
            {
                throw new Exception($"Failed to open ZMap file: {zmapFilePath}");
            }

            var driver = Gdal.GetDriverByName("GTiff");
            if (driver == null)
            {
                throw new Exception("GTiff driver is not available.");
            }

            var tiffDataset = driver.CreateCopy(tiffFilePath, dataset, 0, null, null, null);
            if (tiffDataset == null)
            {
                throw new Exception($"Failed to create TIFF file: {tiffFilePath}");
            }
            tiffDataset.Dispose();
            dataset.Dispose();
        }
        /// <summary>
        /// Writes a single-band Float32 GeoTIFF filled with NoData that has the same extent and row
        /// and column count as the given raster. Returns false on any error and never throws.
        /// </summary>
        public static bool CreateEmptyRasterCloneGDAL(string dataWorkspace, string dataName, Raster raster, double noDataValue = double.NaN, SpatialReference targetSpatialReference = null)
        {
            try
            {
                Gdal.AllRegister();
                var extent = raster.GetExtent();
                var width = raster.GetWidth();
                var height = raster.GetHeight();

                // Cell size comes from the extent divided by the pixel count, not from the
                // reported mean cell size. For example, an extent 1000 wide over 200 columns gives
                // 5.
                var cellSizeX = extent.Width / width;
                var cellSizeY = extent.Height / height;

                var (meanCellSizeX, meanCellSizeY) = raster.GetMeanCellSize();
                Debug.WriteLine($"Mean cell size: {meanCellSizeX} x {meanCellSizeY}");

                // A supplied target spatial reference only replaces the written WKT; the extent is
                // not reprojected.
                var spatialReference = targetSpatialReference ?? raster.GetSpatialReference();

                var xSize = width;
                var ySize = height;

                // A name inside a .gdb is left alone, but the file is still written with the GTiff
                // driver.
                if (!dataWorkspace.ToLower().EndsWith(".gdb") && !dataName.ToLower().EndsWith(".tif"))
                {
                    // If dataWorkspace is not a .gdb file and dataName is not a .tif file, then
                    // we assume that dataName is a .tif
                    dataName = Path.ChangeExtension(dataName, ".tif");
                }

                // Output path (GeoTIFF)
                var outPath = Path.Combine(dataWorkspace, dataName);


                var driverGtiff = Gdal.GetDriverByName("GTiff");
                if (driverGtiff == null)
                    throw new Exception("GTiff driver not available.");

                // Create output raster
                var outDataSet = driverGtiff.Create(outPath, xSize, ySize, 1, DataType.GDT_Float32, null);
                if (outDataSet == null)
                    throw new Exception("Failed to create output dataset.");

                // Set GeoTransform
                double[] geoTransform = new double[] {
                extent.XMin,        // top left x
                cellSizeX,          // w-e pixel resolution
                0,                  // rotation, 0 if image is "north up"
                extent.YMax,        // top left y
                0,                  // rotation, 0 if image is "north up"
                -cellSizeY          // n-s pixel resolution (negative value)
            };
                outDataSet.SetGeoTransform(geoTransform);

                // Set projection
                var spatialRefWKT = spatialReference.Wkt;
                outDataSet.SetProjection(spatialRefWKT);

                // Get the first band (band index starts at 1)
                var band = outDataSet.GetRasterBand(1);

                // Fill the array with NoData values
                double noData = double.IsNaN(noDataValue)
                    ? float.MaxValue
                    : noDataValue;
                band.SetNoDataValue(noData);

                // xSize * ySize is int arithmetic, so very large grids can overflow before the
                // allocation.
                var dataBuffer = new float[xSize * ySize];

                // Initialize the entire array with NoData values
                for (int i = 0; i < dataBuffer.Length; i++)
                {
                    dataBuffer[i] = (float)noData;
                }

                // Write the raster data
                band.WriteRaster(0, 0, xSize, ySize, dataBuffer, xSize, ySize, 0, 0);

                // Flush and close
                band.FlushCache();
                outDataSet.FlushCache();
                outDataSet.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating empty raster clone: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Works like the clone method but takes bounds and cell size directly. Spatial reference
        /// may be null, and then no projection is written.
        /// </summary>
        public static bool CreateEmptyRasterGDAL(string dataWorkspace, string dataName, double xMin, double xMax, double yMin, double yMax, double cellSizeX, double cellSizeY, double noDataValue, SpatialReference spatialReference)
        {
            try
            {
                Gdal.AllRegister();

                // Calculate raster size
                int xSize = (int)Math.Round((xMax - xMin) / cellSizeX);
                int ySize = (int)Math.Round((yMax - yMin) / cellSizeY);

                // If dataWorkspace is not a .gdb file and dataName is not a .tif file, then
                // we assume that dataName is a .tif
                if (!(dataWorkspace.ToLower().EndsWith(".gdb") ||
                      dataName.ToLower().EndsWith(".tif")))
                    dataName = Path.ChangeExtension(dataName, ".tif");

                // Output path (GeoTIFF)
                string outPath = Path.Combine(dataWorkspace, dataName);

                var driverGtiff = Gdal.GetDriverByName("GTiff");
                if (driverGtiff == null)
                    throw new Exception("GTiff driver not available.");

                // Create output raster
                var outDataSet = driverGtiff.Create(outPath, xSize, ySize, 1, DataType.GDT_Float32, null);
                if (outDataSet == null)
                    throw new Exception("Failed to create output dataset.");

                // Set GeoTransform
                double[] geoTransform = new double[] {
                xMin,        // top left x
                cellSizeX,   // w-e pixel resolution
                0,           // rotation, 0 if image is "north up"
                yMax,        // top left y
                0,           // rotation, 0 if image is "north up"
                -cellSizeY   // n-s pixel resolution (negative value)
            };
                outDataSet.SetGeoTransform(geoTransform);

                // Set projection
                if (spatialReference is not null)
                {
                    var spatialRefWKT = spatialReference.Wkt;
                    outDataSet.SetProjection(spatialRefWKT);
                }

                // Get the first band (band index starts at 1)
                var band = outDataSet.GetRasterBand(1);

                // Fill the array with NoData values
                double noData = double.IsNaN(noDataValue)
                    ? float.MaxValue
                    : noDataValue;
                band.SetNoDataValue(noData);

                var dataBuffer = new float[xSize * ySize];

                // Initialize the entire array with NoData values
                for (int i = 0; i < dataBuffer.Length; i++)
                {
                    dataBuffer[i] = (float)noData;
                }

                // Write the raster data
                band.WriteRaster(0, 0, xSize, ySize, dataBuffer, xSize, ySize, 0, 0);

                // Flush and close
                band.FlushCache();
                outDataSet.FlushCache();
                outDataSet.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating empty raster: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file cannot be opened, has no bands, or throws. A band whose
        /// statistics fail gets null entries instead of failing the whole call.
        /// </summary>
        public static RasterStats GetRasterStats(string filename)
        {
            try
            {
                var dataset = Gdal.Open(filename, Access.GA_ReadOnly);

                if (dataset == null)
                {
                    return null;
                }

                // --- Get raster dimensions
                int bandCount = dataset.RasterCount;
                if (bandCount < 1)
                {
                    dataset.Dispose();
                    return null;
                }
                int width = dataset.RasterXSize;
                int height = dataset.RasterYSize;

                // --- Determines type of Pixel by examining the first band

                var typeOfPixel = (int)dataset.GetRasterBand(1).DataType;

                // Prepare arrays to store min, max, mean, std for each band
                double?[] minArray = new double?[bandCount];
                double?[] maxArray = new double?[bandCount];
                double?[] meanArray = new double?[bandCount];
                double?[] stdArray = new double?[bandCount];

                // --- For each band, compute basic raster statistics
                for (int bi = 0; bi < bandCount; bi++)
                {
                    Band band = dataset.GetRasterBand(bi + 1);

                    // Band.GetStatistics(int approxOk, int force, out min, out max, out mean, out stdDev)
                    //   - approxOk = 0 => exact statistics
                    //   - force    = 1 => compute if not already cached

                    double minVal, maxVal, meanVal, stdDev;
                    // Exact statistics may scan every pixel, so large rasters can be slow.
                    var err = band.GetStatistics(0, 1, out minVal, out maxVal, out meanVal, out stdDev);

                    if (err == CPLErr.CE_None)
                    {
                        minArray[bi] = minVal;
                        maxArray[bi] = maxVal;
                        meanArray[bi] = meanVal;
                        stdArray[bi] = stdDev;
                    }
                    else
                    {
                        minArray[bi] = null;
                        maxArray[bi] = null;
                        meanArray[bi] = null;
                        stdArray[bi] = null;
                    }
                }
                // --- Close
                dataset.Dispose();

                return new RasterStats()
                {
                    Minimum = minArray,
                    Maximum = maxArray,
                    Mean = meanArray,
                    Std = stdArray,
                    ValueType = typeOfPixel,
                    RowCount = height,
                    ColumnCount = width,
                    BandCount = bandCount
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting raster statistics: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The File.Exists check rejects anything that is not a local file path before GDAL is
        /// tried.
        /// </summary>
        public static bool CanOpenAsRaster(string filename)
        {
            if (!File.Exists(filename)) return false;
            try
            {
                var dataSet = Gdal.Open(filename, Access.GA_ReadOnly);
                if (dataSet == null) return false;
                dataSet.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
