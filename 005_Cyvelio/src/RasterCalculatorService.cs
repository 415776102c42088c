/*
 * Runs a per-pixel raster calculator. It checks a RasterCalculationParameters request, creates an
 * empty GeoTIFF output grid sized by the chosen extent and cell-size rules, and then fills that
 * grid tile by tile. PerformCalculation is the entry point. It calls CreateOutputRaster, which
 * uses CalculateOutputExtent, ReprojectExtent and CalculateOutputCellSize, and then
 * CalculateRasterTileByTile. That order matters: the output file, with its .tif name written back
 * into the parameters, must exist before it is reopened for editing. Each tile passes through
 * ProcessTile, ProcessTileType and CalculatePixelValue, and custom formulas use NCalc. The
 * parameter object is shared state that is changed along the way, and PerformCalculation reports
 * failures as a (false, message) tuple rather than throwing.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using Cyvelio.Services;
using Microsoft.Extensions.Logging;
using NCalc;
using System;
using System.IO;
using System.Linq;

namespace Cyvelio;

/// <summary>
/// Service responsible for raster calculator operations
/// </summary>
public class RasterCalculatorService
{
    /// <summary>
    /// Used for settings notes, warnings and errors. Every use goes through ?., so a null logger
    /// just means nothing is logged.
    /// </summary>
    private readonly ILogger _logger;

    public RasterCalculatorService(ILogger logger = null)
    {
        // With no logger passed, one is taken from GroundModelCore.Resolve. If that also yields
        // null, logging is skipped rather than failing.
        _logger = logger ?? GroundModelCore.Resolve<ILogger>();
    }

    /// <summary>
    /// Performs raster calculation based on specified parameters
    /// </summary>
    /// <param name="parameters">Raster calculation parameters</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <returns>Tuple indicating success and message</returns>
    public (bool Success, string Message) PerformCalculation(RasterCalculationParameters parameters, IProgress<JobProgress> progress = null)
    {
        // Any exception thrown below, including from the raster or NCalc calls, is logged and
        // returned as (false, ex.Message), so callers only need to check the tuple.
        try
        {
            // Validate required inputs
            if (parameters.RasterA == null)
            {
                return (false, "Input raster A is required");
            }

            // Inputs are checked in order: raster A, output name, output workspace, then raster B.
            // The first missing input decides the message.
            if (string.IsNullOrWhiteSpace(parameters.OutputRasterFile))
            {
                return (false, "Output raster name is required");
            }

            if (string.IsNullOrWhiteSpace(parameters.OutputWorkspace))
            {
                return (false, "Output workspace is required");
            }

            // For operations that require two rasters
            if ((parameters.Operation == RasterCalculatorOperation.SubtractBA ||
                parameters.Operation == RasterCalculatorOperation.SubtractAB ||
                parameters.Operation == RasterCalculatorOperation.Add ||
                parameters.Operation == RasterCalculatorOperation.Multiply ||
                parameters.Operation == RasterCalculatorOperation.Divide ||
                (parameters.Operation == RasterCalculatorOperation.Custom &&
                 parameters.CustomExpression?.Contains('B') == true)) &&
                parameters.RasterB == null)
            {
                // Reached when RasterB is null for any of the five two-raster operations. It is
                // also reached for a Custom expression whose text contains an uppercase B
                // anywhere, so "A * 2" passes without raster B while "B - A" does not.
                return (false, "Input raster B is required for this operation");
            }

            // The settings and raster details gathered from here to the custom-expression checks
            // are only written to the log. Nothing read here feeds the calculation.
            _logger?.LogInformation("Raster calculation settings:");
            _logger?.LogInformation($"  Operation: {parameters.Operation}");
            _logger?.LogInformation($"  Extent Type: {parameters.ExtentType}");
            _logger?.LogInformation($"  Cell Size Type: {parameters.CellSizeType}");
            _logger?.LogInformation($"  Pixel Type: {parameters.PixelType}");
            _logger?.LogInformation($"  Treat NoData as Zero: {parameters.TreatNoDataAsZero}");

            // Get spatial reference information for logging
            SpatialReference srefA = parameters.RasterA.GetSpatialReference();
            var extentA = parameters.RasterA.GetExtent();
            var (cellSizeXA, cellSizeYA) = parameters.RasterA.GetMeanCellSize();

            _logger?.LogInformation($"  RasterA: {parameters.RasterA.GetWidth()}x{parameters.RasterA.GetHeight()}, " +
                                  $"CellSize: {cellSizeXA:F6}x{cellSizeYA:F6}, " +
                                  $"CRS: {srefA?.Name ?? "Unknown"} (WKID: {srefA?.Wkid ?? 0})");

            if (parameters.RasterB != null)
            {
                SpatialReference srefB = parameters.RasterB.GetSpatialReference();
                var extentB = parameters.RasterB.GetExtent();
                var (cellSizeXB, cellSizeYB) = parameters.RasterB.GetMeanCellSize();

                _logger?.LogInformation($"  RasterB: {parameters.RasterB.GetWidth()}x{parameters.RasterB.GetHeight()}, " +
                                      $"CellSize: {cellSizeXB:F6}x{cellSizeYB:F6}, " +
                                      $"CRS: {srefB?.Name ?? "Unknown"} (WKID: {srefB?.Wkid ?? 0})");

                // Only WKIDs are compared, so two rasters with no spatial reference both give null
                // and no note is logged. The reprojection itself happens later, when extents are
                // reprojected and both inputs are set to the output spatial reference.
                if (srefA?.Wkid != srefB?.Wkid)
                {
                    _logger?.LogInformation($"  Note: Input rasters have different CRS - automatic reprojection will be applied");
                }
            }

            // Validate custom expression if applicable
            if (parameters.Operation == RasterCalculatorOperation.Custom)
            {
                // Custom expressions pass three checks before any file is created: the text must
                // not be blank, NCalc must parse it, and a trial run must succeed.
                if (string.IsNullOrWhiteSpace(parameters.CustomExpression))
                {
                    return (false, "Custom expression cannot be empty");
                }

                // Validate expression format
                var expr = new NCalc.Expression(parameters.CustomExpression);
                // HasErrors reports parse errors. The message from expr.Error goes into the log,
                // the progress report and the returned tuple alike.
                if (expr.HasErrors())
                {
                    var errorMessage = expr.Error?.Message ?? "Unknown error";
                    _logger?.LogError($"Invalid custom expression: {parameters.CustomExpression} - {errorMessage}");

                    if (progress != null)
                    {
                        progress.Report(new JobProgress(0, $"Error: Invalid custom expression: {errorMessage}"));
                    }

                    return (false, $"Invalid custom expression: {errorMessage}");
                }

                // Test the expression with dummy values to catch runtime errors
                try
                {
                    // The trial run uses A = 1 and B = 1, and an expression that throws or returns
                    // null for these values is rejected here. This expression object is not used
                    // again; ProcessTileType builds its own for each tile.
                    expr.Parameters["A"] = 1.0;
                    expr.Parameters["B"] = 1.0;
                    var testResult = expr.Evaluate();
                    if (testResult == null)
                    {
                        if (progress != null)
                        {
                            progress.Report(new JobProgress(0, "Error: Expression returned null"));
                        }
                        return (false, "Expression returned null");
                    }
                }
                catch (Exception exprEx)
                {
                    _logger?.LogError(exprEx, $"Invalid custom expression: {parameters.CustomExpression}");

                    if (progress != null)
                    {
                        progress.Report(new JobProgress(0, $"Error: Invalid custom expression: {exprEx.Message}"));
                    }

                    return (false, $"Invalid custom expression: {exprEx.Message}");
                }
            }

            // Create output raster
            if (progress != null)
            {
                // Progress steps are 20 before the output is created, 30 before tiling, and then
                // up to 90 from the tile loop. Error reports always use 0 percent.
                progress.Report(new JobProgress(20, "Creating output raster..."));
            }

            // CreateOutputRaster may rename parameters.OutputRasterFile to .tif, and
            // CalculateRasterTileByTile reopens the file by that updated name, so this call must
            // come first.
            var createResult = CreateOutputRaster(parameters);
            if (!createResult.Success)
            {
                return createResult;
            }

            // Calculate output raster
            if (progress != null)
            {
                progress.Report(new JobProgress(30, "Starting calculation..."));
            }

            var calculateResult = CalculateRasterTileByTile(parameters, progress);

            // On failure the message is logged and reported as progress, and the same tuple is
            // still returned unchanged.
            if (!calculateResult.Success)
            {
                _logger?.LogError($"Calculation failed: {calculateResult.Message}");

                if (progress != null)
                {
                    progress.Report(new JobProgress(0, $"Error: {calculateResult.Message}"));
                }
            }

            return calculateResult;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception in PerformCalculation");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Creates the output raster with appropriate properties
    /// </summary>
    private (bool Success, string Message) CreateOutputRaster(RasterCalculationParameters parameters)
    {
        try
        {
            // Check if output workspace is a geodatabase
            if (parameters.OutputWorkspace.ToLower().EndsWith(".gdb"))
            {
                // The check is case-insensitive through ToLower, so a workspace ending in ".GDB"
                // is refused too. Only a folder can receive the GeoTIFF written through GdalUtils.
                return (false, "Geodatabase output is not supported. Please select a local folder for output.");
            }

            // Create output path
            string outputPath = parameters.OutputRasterFile;
            // Any other extension is replaced: "dem.img" becomes "dem.tif" and "dem" becomes
            // "dem.tif". The new name is stored back into parameters so the tile step opens the
            // same file.
            if (!outputPath.ToLower().EndsWith(".tif"))
            {
                outputPath = Path.ChangeExtension(outputPath, ".tif");
                parameters.OutputRasterFile = outputPath;
            }

            // Both extent and cell size fall back to raster A's values when there is no raster B.
            var extent = CalculateOutputExtent(parameters);
            var (cellSizeX, cellSizeY) = CalculateOutputCellSize(parameters);

            // An explicit output spatial reference wins over raster A's, matching the target that
            // CalculateOutputExtent reprojects to.
            SpatialReference srefA = parameters.SpatialReference ?? parameters.RasterA.GetSpatialReference();
            // Ceiling makes partial cells whole: an extent 1000 by 600 units wide at 30-unit cells
            // gives 34 by 20 cells. These counts are only logged; the tile step reads the real
            // size back from the created file.
            int width = (int)Math.Ceiling((extent.XMax - extent.XMin) / cellSizeX);
            int height = (int)Math.Ceiling((extent.YMax - extent.YMin) / cellSizeY);

            _logger?.LogInformation($"  Output raster: {width}x{height}, " +
                                  $"CellSize: {cellSizeX:F6}x{cellSizeY:F6}, " +
                                  $"CRS: {srefA?.Name ?? "Unknown"} (WKID: {srefA?.Wkid ?? 0})");

            // The empty output is created from the extent, cell size, output NoData value and
            // spatial reference. A false return gives a generic message, while an exception gives
            // a message carrying its text.
            if (!GdalUtils.CreateEmptyRasterGDAL(parameters.OutputWorkspace, outputPath,
                                                extent.XMin, extent.XMax, extent.YMin, extent.YMax,
                                                cellSizeX, cellSizeY,
                                                parameters.OutputNoDataValue, srefA))
            {
                return (false, "Failed to create output raster");
            }

            _logger?.LogInformation($"Output raster created successfully: {outputPath}");
            return (true, "Output raster created successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception in CreateOutputRaster");
            return (false, $"Failed to create output raster: {ex.Message}");
        }
    }

    /// <summary>
    /// Calculates the output extent based on the extent type
    /// </summary>
    private Envelope CalculateOutputExtent(RasterCalculationParameters parameters)
    {
        var extentA = parameters.RasterA.GetExtent();

        // With one raster, every extent type returns raster A's extent unchanged, with no
        // reprojection even when parameters.SpatialReference is set.
        if (parameters.RasterB == null)
        {
            // Single raster operation - use raster A extent regardless of type
            switch (parameters.ExtentType)
            {
                case RasterExtentType.FirstOf:
                case RasterExtentType.LastOf:
                case RasterExtentType.IntersectionOf:
                case RasterExtentType.UnionOf:
                    return extentA;
                default:
                    return extentA;
            }
        }

        // Two-raster operation
        var extentB = parameters.RasterB.GetExtent();
        // The target is the explicit output spatial reference or, failing that, raster A's own. In
        // the second case raster A's extent passes through ReprojectExtent unchanged.
        var targetSref = parameters.SpatialReference ?? extentA.SpatialReference;

        // Reproject extents to target spatial reference
        var reprojectedExtentA = ReprojectExtent(extentA, targetSref);
        var reprojectedExtentB = ReprojectExtent(extentB, targetSref);

        // FirstOf means raster A and LastOf means raster B. Any unlisted value falls back to
        // raster A.
        switch (parameters.ExtentType)
        {
            case RasterExtentType.FirstOf:
                return reprojectedExtentA;
            case RasterExtentType.LastOf:
                return reprojectedExtentB;
            case RasterExtentType.IntersectionOf:
                return CalculateIntersectionExtent(reprojectedExtentA, reprojectedExtentB);
            case RasterExtentType.UnionOf:
                return CalculateUnionExtent(reprojectedExtentA, reprojectedExtentB);
            default:
                return reprojectedExtentA;
        }
    }

    /// <summary>
    /// Returns the extent unchanged when either spatial reference is missing or the WKIDs already
    /// match. Otherwise it projects with a ProjectionTransformation; if that throws, it logs a
    /// warning and keeps the original extent so the run can continue.
    /// </summary>
    private Envelope ReprojectExtent(Envelope extent, SpatialReference targetSref)
    {
        if (targetSref == null || extent.SpatialReference == null ||
            extent.SpatialReference.Wkid == targetSref.Wkid)
        {
            return extent;
        }

        try
        {
            var transformation = ProjectionTransformation.Create(extent.SpatialReference, targetSref);
            return GeometryEngine.Instance.ProjectEx(extent, transformation) as Envelope;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, $"Failed to reproject extent from {extent.SpatialReference?.Name} to {targetSref?.Name}, using original extent");
            return extent;
        }
    }

    /// <summary>
    /// Takes the overlap per axis: A spanning x 0..100 and B spanning x 50..150 give x 50..100.
    /// Touching or disjoint extents (xmin &gt;= xmax) fall back to raster A's extent with a warning
    /// instead of failing.
    /// </summary>
    private Envelope CalculateIntersectionExtent(Envelope extentA, Envelope extentB)
    {
        var xmin = Math.Max(extentA.XMin, extentB.XMin);
        var xmax = Math.Min(extentA.XMax, extentB.XMax);
        var ymin = Math.Max(extentA.YMin, extentB.YMin);
        var ymax = Math.Min(extentA.YMax, extentB.YMax);

        if (xmin >= xmax || ymin >= ymax)
        {
            _logger?.LogWarning("No intersection between input rasters, using extent of Raster A");
            return extentA; // Return extent A instead of throwing exception
        }

        // Create new envelope in the target spatial reference
        return EnvelopeBuilderEx.CreateEnvelope(xmin, ymin, xmax, ymax, extentA.SpatialReference);
    }

    /// <summary>
    /// Takes the bounding box of both: A spanning x 0..100 and B spanning x 50..150 give x 0..150.
    /// Like the intersection, the result is tagged with raster A's spatial reference.
    /// </summary>
    private Envelope CalculateUnionExtent(Envelope extentA, Envelope extentB)
    {
        var xmin = Math.Min(extentA.XMin, extentB.XMin);
        var xmax = Math.Max(extentA.XMax, extentB.XMax);
        var ymin = Math.Min(extentA.YMin, extentB.YMin);
        var ymax = Math.Max(extentA.YMax, extentB.YMax);

        // Create new envelope in the target spatial reference
        return EnvelopeBuilderEx.CreateEnvelope(xmin, ymin, xmax, ymax, extentA.SpatialReference);
    }

    /// <summary>
    /// Calculates the output cell size based on the cell size type
    /// </summary>
    private (double CellSizeX, double CellSizeY) CalculateOutputCellSize(RasterCalculationParameters parameters)
    {
        // GetMeanCellSize gives an (X, Y) pair, and each rule below picks X and Y independently.
        var (cellSizeXA, cellSizeYA) = parameters.RasterA.GetMeanCellSize();

        // With one raster, every cell-size type gives raster A's cell size.
        if (parameters.RasterB == null)
        {
            // Single raster operation
            switch (parameters.CellSizeType)
            {
                case RasterCellSizeType.FirstOf:
                case RasterCellSizeType.LastOf:
                case RasterCellSizeType.MinOf:
                case RasterCellSizeType.MaxOf:
                case RasterCellSizeType.MeanOf:
                    return (cellSizeXA, cellSizeYA);
                default:
                    return (cellSizeXA, cellSizeYA);
            }
        }

        // Two-raster operation
        var (cellSizeXB, cellSizeYB) = parameters.RasterB.GetMeanCellSize();

        // For example, A at 10 by 10 and B at 30 by 30 give MinOf 10, MaxOf 30 and MeanOf 20. B's
        // size is used in its own units here, with no reprojection even when its CRS differs.
        switch (parameters.CellSizeType)
        {
            case RasterCellSizeType.FirstOf:
                return (cellSizeXA, cellSizeYA);
            case RasterCellSizeType.LastOf:
                return (cellSizeXB, cellSizeYB);
            case RasterCellSizeType.MinOf:
                return (Math.Min(cellSizeXA, cellSizeXB), Math.Min(cellSizeYA, cellSizeYB));
            case RasterCellSizeType.MaxOf:
                return (Math.Max(cellSizeXA, cellSizeXB), Math.Max(cellSizeYA, cellSizeYB));
            case RasterCellSizeType.MeanOf:
                return ((cellSizeXA + cellSizeXB) / 2, (cellSizeYA + cellSizeYB) / 2);
            default:
                return (cellSizeXA, cellSizeYA);
        }
    }

    /// <summary>
    /// Performs the raster calculation tile by tile to handle large rasters
    /// </summary>
    private (bool Success, string Message) CalculateRasterTileByTile(RasterCalculationParameters parameters, IProgress<JobProgress> progress = null)
    {
        try
        {
            // Open the output raster for editing
            using (var outConn = new RasterConnection(parameters.OutputWorkspace, parameters.OutputRasterFile))
            {
                // Opens the file made by CreateOutputRaster using the workspace and the possibly
                // renamed file name. The using block disposes the connection on every return path,
                // including the early failures.
                var outRaster = outConn.getRaster();
                if (outRaster == null)
                {
                    return (false, "Failed to open output raster");
                }

                if (!outRaster.CanEdit())
                {
                    return (false, "Output raster cannot be edited");
                }

                // Get dimensions
                int width = outRaster.GetWidth();
                int height = outRaster.GetHeight();

                // Raster A is pointed at the output's extent, spatial reference, width and height,
                // so reading at a pixel offset yields cells on the output grid, resampled by cubic
                // convolution. These calls change the raster objects held in parameters.
                var outputExtent = outRaster.GetExtent();
                var outputSref = outRaster.GetSpatialReference();
                parameters.RasterA.SetExtent(outputExtent);
                parameters.RasterA.SetSpatialReference(outputSref);
                parameters.RasterA.SetWidth(width);
                parameters.RasterA.SetHeight(height);
                parameters.RasterA.SetResamplingType(RasterResamplingType.CubicConvolution);
                var noDataA = parameters.RasterA.GetNoDataValue();

                // When GetNoDataValue gives a non-empty array, only its first entry is set back,
                // reducing it to a single value. A non-array value is left untouched.
                if (noDataA != null)
                {
                    if (noDataA is Array noDataArray && noDataArray.Length > 0)
                    {
                        parameters.RasterA.SetNoDataValue(noDataArray.GetValue(0));
                    }
                }

                // Raster B gets the same alignment to the output grid and the same NoData
                // reduction, so both inputs read cell for cell at the same offsets.
                if (parameters.RasterB != null){

                    parameters.RasterB.SetExtent(outputExtent);
                    parameters.RasterB.SetSpatialReference(outputSref);
                    parameters.RasterB.SetWidth(width);
                    parameters.RasterB.SetHeight(height);
                    parameters.RasterB.SetResamplingType(RasterResamplingType.CubicConvolution);

                    var noDataB = parameters.RasterB.GetNoDataValue();
                    if (noDataB != null)
                    {
                        if (noDataB is Array noDataArray && noDataArray.Length > 0)
                        {
                            parameters.RasterB.SetNoDataValue(noDataArray.GetValue(0));
                        }
                    }
                }

                // Process in 256x256 tiles
                int tileSize = Math.Min(256, Math.Min(width, height));

                // Calculate number of tiles
                int tilesX = (width + tileSize - 1) / tileSize;
                // Tile counts use ceiling division. For width 600 and height 300, tileSize is
                // min(256, 300) = 256, tilesX is (600+255)/256 = 3, tilesY is 2 and totalTiles is
                // 6. A 100 by 50 raster shrinks the tile size to 50, giving 2 by 1 tiles.
                int tilesY = (height + tileSize - 1) / tileSize;
                int totalTiles = tilesX * tilesY;

                // Safety check - reject very large rasters
                if (totalTiles > 10000)
                {
                    // Rasters over 10,000 tiles are refused before anything is written. With full
                    // 256-pixel tiles that limit is, for example, 100 by 100 tiles, or 25,600
                    // pixels square.
                    return (false, $"Raster is too large ({totalTiles} tiles). Maximum supported is 10,000 tiles.");
                }

                // Add timeout check (10 minutes maximum)
                DateTime startTime = DateTime.Now;
                // The deadline is checked only before each tile starts, so a tile in progress
                // always finishes. Tiles already written stay in the output file when the timeout
                // return happens.
                int maxMinutes = 10;
                DateTime timeout = startTime.AddMinutes(maxMinutes);

                // Process tile by tile using row-major order
                for (int tileRow = 0; tileRow < tilesY; tileRow++)
                {
                    for (int tileCol = 0; tileCol < tilesX; tileCol++)
                    {
                        // Check timeout
                        if (DateTime.Now > timeout)
                        {
                            return (false, $"Calculation timed out after {maxMinutes} minutes");
                        }

                        // Calculate tile coordinates
                        int tlcX = tileCol * tileSize;
                        int tlcY = tileRow * tileSize;

                        // Calculate actual tile size (handle edge tiles)
                        int tileWidth = Math.Min(tileSize, width - tlcX);
                        // Edge tiles are clipped: with width 600 the third column starts at 512
                        // and is 88 pixels wide.
                        int tileHeight = Math.Min(tileSize, height - tlcY);

                        // Calculate overall tile index (1-based)
                        int tileIndex = tileRow * tilesX + tileCol + 1;

                        // One failed tile stops the whole run, and later tiles are not attempted.
                        var (success, message) = ProcessTile(parameters, outRaster, tlcX, tlcY, tileWidth, tileHeight);

                        if (!success)
                        {
                            _logger?.LogError($"Failed to process tile at ({tlcX}, {tlcY}): {message}");
                            return (false, message);
                        }

                        // Report progress - convert tile index to percentage
                        int progressPercent = 30 + (int)((60.0 * tileIndex) / totalTiles);
                        // Progress spans 30 to 90: tile 3 of 6 gives 30 + 60*3/6 = 60, and the
                        // last tile gives 90.
                        if (progress != null)
                            progress.Report(new JobProgress(progressPercent, $"Processing tile {tileIndex}/{totalTiles}"));

                        // Force garbage collection every 20 tiles to prevent memory issues
                        if (tileIndex % 20 == 0)
                        {
                            // tileIndex is 1-based, so collection runs after tiles 20, 40, 60 and
                            // so on.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                    }
                }

                return (true, "Calculation completed successfully");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception in CalculateRasterTileByTile");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Processes a single tile of the raster calculation
    /// </summary>
    private (bool Success, string Message) ProcessTile(RasterCalculationParameters parameters, ArcGIS.Core.Data.Raster.Raster outRaster,
                                                      int tlcX, int tlcY, int width, int height)
    {
        try
        {
            ArcGIS.Core.Data.Raster.RasterPixelType pixelType = parameters.PixelType;
            // NoData values are read per tile after the setters in CalculateRasterTileByTile, so
            // they reflect any single value set there.
            var noDataA = parameters.RasterA.GetNoDataValue();
            var noDataB = parameters.RasterB?.GetNoDataValue();
            // The output NoData is wrapped in a one-element array so ProcessTileType reads it the
            // same way as the input NoData arrays.
            var noDataOut = new object[] { parameters.OutputNoDataValue };

            // Create pixel blocks for each raster
            var pbA = parameters.RasterA.CreatePixelBlock(width, height);

            // pbB stays null without raster B, and ProcessTileType treats that as a single-raster
            // tile.
            var pbB = parameters.RasterB?.CreatePixelBlock(width, height);

            // All three blocks share the tile's width and height, which the per-cell loops rely
            // on.
            var pbOut = outRaster.CreatePixelBlock(width, height);

            // Read data from input rasters
            parameters.RasterA.Read(tlcX, tlcY, pbA);

            if (parameters.RasterB != null)
            {
                parameters.RasterB.Read(tlcX, tlcY, pbB);
            }

            // Process based on raster pixel type
            if (pixelType == ArcGIS.Core.Data.Raster.RasterPixelType.F32)
            {
                ProcessTileType<float>(parameters, pbA, pbB, pbOut, noDataA, noDataB, noDataOut);
            }
            else if (pixelType == ArcGIS.Core.Data.Raster.RasterPixelType.F64)
            {
                ProcessTileType<double>(parameters, pbA, pbB, pbOut, noDataA, noDataB, noDataOut);
            }
            else
            {
                // Only F32 and F64 are handled. Any other PixelType fails the first tile before
                // anything is written, which ends the whole calculation.
                return (false, $"Unsupported pixel type: {pixelType}");
            }
            // Write the result to the output raster
            outRaster.Write(tlcX, tlcY, pbOut);
            // The block goes back at the same offset it was read from, and Refresh follows every
            // tile write.
            outRaster.Refresh();

            // Clean up - dispose of the pixel blocks
            pbA?.Dispose();
            pbB?.Dispose();
            pbOut?.Dispose();

            return (true, "Tile processed successfully");
        }
        catch (Exception ex)
        {
            // The exception is not logged here; CalculateRasterTileByTile logs its message along
            // with the tile offset.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Processes a tile with the specific pixel type
    /// </summary>
    private void ProcessTileType<T>(RasterCalculationParameters parameters,
                                    PixelBlock pbA,
                                    PixelBlock pbB,
                                    PixelBlock pbOut,
                                    object noDataA,
                                    object noDataB,
                                    object noDataOut) where T : struct
    {
        // Convert NoData values to the appropriate type
        T? noDataAVal = null;
        // NoData arrives as an object, and only an array's first element is converted to T. A
        // non-array or empty value leaves the input NoData as null, so no value matches it, and
        // the output NoData as default(T), which is zero.
        if (noDataA is Array noDataAArray && noDataAArray.Length > 0)
        {
            noDataAVal = (T)Convert.ChangeType(noDataAArray.GetValue(0), typeof(T));
        }

        T? noDataBVal = null;
        if (noDataB is Array noDataBArray && noDataBArray.Length > 0)
        {
            noDataBVal = (T)Convert.ChangeType(noDataBArray.GetValue(0), typeof(T));
        }

        var noDataOutVal = default(T);
        if (noDataOut is Array noDataOutArray && noDataOutArray.Length > 0)
        {
            noDataOutVal = (T)Convert.ChangeType(noDataOutArray.GetValue(0), typeof(T));
        }

        // Get raw data arrays as Array objects first to handle different dimensionalities
        var rawDataA = pbA.GetPixelData(0, false);
        // Only band 0 of each block is read and written.
        var rawDataB = pbB?.GetPixelData(0, false);
        var rawDataOut = pbOut.GetPixelData(0, true);

        // Get mask arrays
        var maskA = pbA.GetNoDataMask(0, false) as byte[];
        // Masks hold one bit per cell, and a cleared bit marks NoData. A mask that is not a byte[]
        // comes back null, and the bit check is then skipped.
        var maskB = pbB?.GetNoDataMask(0, false) as byte[];
        var maskOut = pbOut.GetNoDataMask(0, true) as byte[];

        // Handle different array dimensionalities
        T[,] dataA;
        T[,] dataB = null;
        T[,] dataOut;

        // Convert raw data to 2D arrays regardless of input dimensionality
        if (rawDataA is T[,] twoDimA)
        {
            // A 2D block is used as is, with its first index treated as column x, matching the
            // per-cell loops.
            dataA = twoDimA;
        }
        else if (rawDataA is T[] oneDimA)
        {
            // A 1D buffer is unpacked into a [width, height] array so the same loop code serves
            // both layouts.
            var width = pbA.GetWidth();
            var height = pbA.GetHeight();
            dataA = new T[width, height];

            // Convert linear array to 2D
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // The buffer is read row by row, as the no-data mask below is, so index
                    // y * width + x maps column x, row y.
                    dataA[x, y] = oneDimA[y * width + x];
                }
            }
        }
        else
        {
            throw new InvalidOperationException($"Unsupported data type for raster A: {rawDataA?.GetType()}. Expected {typeof(T[,])} or {typeof(T[])}");
        }

        // B is unpacked only when a B block exists; otherwise dataB stays null.
        if (rawDataB != null)
        {
            if (rawDataB is T[,] twoDimB)
            {
                dataB = twoDimB;
            }
            else if (rawDataB is T[] oneDimB)
            {
                var width = pbB.GetWidth();
                var height = pbB.GetHeight();
                dataB = new T[width, height];

                // Convert linear array to 2D
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        dataB[x, y] = oneDimB[y * width + x];
                    }
                }
            }
            else
            {
                throw new InvalidOperationException($"Unsupported data type for raster B: {rawDataB?.GetType()}. Expected {typeof(T[,])} or {typeof(T[])}");
            }
        }

        // Handle output data array
        if (rawDataOut is T[,] twoDimOut)
        {
            // In the 2D case, results are written straight into the array from GetPixelData, which
            // SetPixelData hands back at the end.
            dataOut = twoDimOut;
        }
        else if (rawDataOut is T[] oneDimOut)
        {
            // Create a proper 2D array for the output
            var width = pbOut.GetWidth();
            // In the 1D case, results go to this scratch array first and are copied into the
            // linear buffer after the loop.
            var height = pbOut.GetHeight();
            dataOut = new T[width, height];
            // We'll handle the copying back to the linear array after calculations
        }
        else
        {
            throw new InvalidOperationException($"Unsupported data type for output raster: {rawDataOut?.GetType()}. Expected {typeof(T[,])} or {typeof(T[])}");
        }

        // Get dimensions - now use the 2D dimensions since we've normalized the data
        int width2D = dataA.GetLength(0);
        // Loop bounds come from A's block, which matches the other blocks because ProcessTile
        // created all three at the same size.
        int height2D = dataA.GetLength(1);

        // Process each pixel
        bool isSingleRasterOp = parameters.Operation == RasterCalculatorOperation.MultiplyByNegativeOne ||
                            parameters.Operation == RasterCalculatorOperation.AddConstant ||
                            parameters.Operation == RasterCalculatorOperation.MultiplyConstant ||
                            (parameters.Operation == RasterCalculatorOperation.Custom && dataB == null);

        // One expression is built per tile and reused for every cell. Custom counts as
        // single-raster only when no B block exists, and B is then passed as 0. Negation and the
        // two constant operations are single-raster even when raster B is set, and B's cells are
        // then ignored.
        NCalc.Expression customExpression = null;
        if (parameters.Operation == RasterCalculatorOperation.Custom && !string.IsNullOrWhiteSpace(parameters.CustomExpression))
        {
            customExpression = new NCalc.Expression(parameters.CustomExpression);
        }

        for (int x = 0; x < width2D; x++)
        {
            for (int y = 0; y < height2D; y++)
            {
                // The index is row-major, so in a 4-wide tile the cell at x 1, y 2 uses bit 9 of
                // every mask.
                int linearIndex = y * width2D + x;

                var valueA = dataA[x, y];
                var valueB = default(T);

                // Without raster B, valueB stays default(T), which is zero.
                if (dataB != null)
                {
                    valueB = dataB[x, y];
                }

                // Check if pixels are NoData
                bool isNoDataA = maskA != null && !RasterUtils.GetBitFromMask(maskA, linearIndex);
                // A cell counts as no-data if its mask bit is cleared or its value equals the
                // band's no-data value. When the band reports none, the value is null and no cell
                // matches it, so a zero cell is a value.
                bool matchNoDataA = valueA.Equals(noDataAVal);
                bool isValidA = !isNoDataA && !matchNoDataA;

                // B counts as valid when it is absent, so a missing raster B never turns a cell
                // into NoData.
                bool isValidB = true;
                if (dataB != null)
                {
                    bool isNoDataB = maskB != null && !RasterUtils.GetBitFromMask(maskB, linearIndex);
                    bool matchNoDataB = valueB.Equals(noDataBVal);
                    isValidB = !isNoDataB && !matchNoDataB;
                }

                // Handle single raster operations first
                if (isSingleRasterOp)
                {
                    // For single raster operations, only process if A is valid
                    if (!isValidA)
                    {
                        // For single-raster operations, an invalid A gives the output NoData value
                        // with its mask bit cleared.
                        dataOut[x, y] = noDataOutVal;
                        RasterUtils.SetBitInMaskArray(maskOut, linearIndex, false);
                    }
                    else
                    {
                        double resultValue = Convert.ToDouble(valueA);
                        var calculatedValue = CalculatePixelValue(parameters, resultValue, 0, customExpression);

                        // Check for NaN or Infinity
                        if (!double.IsNaN(calculatedValue) && !double.IsInfinity(calculatedValue))
                        {
                            // A NaN or infinite result becomes NoData rather than a stored value.
                            // Such a result comes from a zero divisor, a failed expression or an
                            // unknown operation.
                            dataOut[x, y] = (T)Convert.ChangeType(calculatedValue, typeof(T));
                            RasterUtils.SetBitInMaskArray(maskOut, linearIndex, true);
                        }
                        else
                        {
                            dataOut[x, y] = noDataOutVal;
                            RasterUtils.SetBitInMaskArray(maskOut, linearIndex, false);
                        }
                    }
                }
                // Handle two-raster operations
                else
                {
                    // TreatNoDataAsZero logic - only applies to two-raster operations
                    if (parameters.TreatNoDataAsZero)
                    {
                        // Both invalid: NoData regardless of operation
                        if (!isValidA && !isValidB)
                        {
                            // With TreatNoDataAsZero, only a cell missing in both rasters becomes
                            // NoData. If A is 5 and B is missing, Add gives 5, while Divide has a
                            // zero divisor, so it returns NaN and the cell becomes NoData.
                            dataOut[x, y] = noDataOutVal;
                            RasterUtils.SetBitInMaskArray(maskOut, linearIndex, false);
                        }
                        // Otherwise the missing side counts as zero in the calculation
                        else
                        {
                            double resultValue = isValidA ? Convert.ToDouble(valueA) : 0;
                            double resultValueB = isValidB ? Convert.ToDouble(valueB) : 0;
                            var calculatedValue = CalculatePixelValue(parameters, resultValue, resultValueB, customExpression);

                            if (!double.IsNaN(calculatedValue) && !double.IsInfinity(calculatedValue))
                            {
                                dataOut[x, y] = (T)Convert.ChangeType(calculatedValue, typeof(T));
                                RasterUtils.SetBitInMaskArray(maskOut, linearIndex, true);
                            }
                            else
                            {
                                dataOut[x, y] = noDataOutVal;
                                RasterUtils.SetBitInMaskArray(maskOut, linearIndex, false);
                            }
                        }
                    }
                    else
                    {
                        // Standard behavior for two-raster operations
                        if (!isValidA || !isValidB)
                        {
                            // Without the flag, a cell missing in either raster is NoData,
                            // whatever the operation.
                            dataOut[x, y] = noDataOutVal;
                            RasterUtils.SetBitInMaskArray(maskOut, linearIndex, false);
                        }
                        else
                        {
                            double resultValue = Convert.ToDouble(valueA);
                            double resultValueB = Convert.ToDouble(valueB);
                            var calculatedValue = CalculatePixelValue(parameters, resultValue, resultValueB, customExpression);

                            if (!double.IsNaN(calculatedValue) && !double.IsInfinity(calculatedValue))
                            {
                                dataOut[x, y] = (T)Convert.ChangeType(calculatedValue, typeof(T));
                                RasterUtils.SetBitInMaskArray(maskOut, linearIndex, true);
                            }
                            else
                            {
                                dataOut[x, y] = noDataOutVal;
                                RasterUtils.SetBitInMaskArray(maskOut, linearIndex, false);
                            }
                        }
                    }
                }
            }
        }

        // Convert 2D array back to linear array if needed
        if (rawDataOut is T[] oneDimOutResult)
        {
            // The copy back is only needed for a 1D output buffer, because a 2D buffer already
            // holds the results.
            for (int x = 0; x < width2D; x++)
            {
                for (int y = 0; y < height2D; y++)
                {
                    // This writes back with the same y * width + x order that was used to unpack
                    // the inputs, so a cell returns to the slot it was read from.
                    oneDimOutResult[y * width2D + x] = dataOut[x, y];
                }
            }
        }

        // Set the output data
        pbOut.SetPixelData(0, rawDataOut);
        // Values and mask are both set on band 0 before ProcessTile writes the block to the
        // raster.
        pbOut.SetNoDataMask(0, maskOut);
    }

    /// <summary>
    /// Calculates the output pixel value based on the operation
    /// </summary>
    private double CalculatePixelValue(RasterCalculationParameters parameters, double valueA, double valueB, NCalc.Expression customExpression)
    {
        try
        {
            // With A = 3 and B = 10, SubtractBA gives 7 and SubtractAB gives -7. AddConstant and
            // MultiplyConstant use parameters.ConstantValue and ignore B.
            switch (parameters.Operation)
            {
                case RasterCalculatorOperation.MultiplyByNegativeOne:
                    return valueA * -1;
                case RasterCalculatorOperation.SubtractBA:
                    return valueB - valueA;
                case RasterCalculatorOperation.SubtractAB:
                    return valueA - valueB;
                case RasterCalculatorOperation.Add:
                    return valueA + valueB;
                case RasterCalculatorOperation.Multiply:
                    return valueA * valueB;
                // A zero divisor returns NaN, which the caller stores as NoData: 6 / 3 is 2, while
                // 6 / 0 becomes NoData.
                case RasterCalculatorOperation.Divide:
                    // Avoid division by zero
                    return (double)valueB != 0 ? (double)valueA / (double)valueB : double.NaN;
                case RasterCalculatorOperation.AddConstant:
                    return valueA + parameters.ConstantValue;
                case RasterCalculatorOperation.MultiplyConstant:
                    return valueA * parameters.ConstantValue;
                case RasterCalculatorOperation.Custom:
                    return EvaluateCustomExpression(customExpression, valueA, valueB);
                default:
                    // Unknown operations return NaN, so every cell ends up as NoData.
                    return double.NaN;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged for each failing cell and turned into NaN, which the caller
            // stores as NoData.
            _logger?.LogError(ex, $"Exception in CalculatePixelValue: operation={parameters.Operation}, valueA={valueA}, valueB={valueB}");
            return double.NaN;
        }
    }

    /// <summary>
    /// Evaluates a custom expression with A and B values
    /// </summary>
    private double EvaluateCustomExpression(NCalc.Expression expression, double valueA, double valueB)
    {
        try
        {
            // ProcessTileType passes null when the custom text is blank, and that case yields NaN
            // here.
            if (expression == null)
                return double.NaN;

            expression.Parameters["A"] = valueA;
            expression.Parameters["B"] = valueB;
            var result = expression.Evaluate();
            return Convert.ToDouble(result);
        }
        catch (Exception ex)
        {
            // Evaluation errors are logged for each failing cell and return NaN, so that cell
            // becomes NoData while the rest of the tile continues.
            _logger?.LogError(ex, "Exception evaluating custom expression");
            return double.NaN;
        }
    }

}
