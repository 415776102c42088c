/*
 * Serves RasterBuffer tiles from one band of an ArcGIS Raster and converts map coordinates to
 * cells for bilinear lookup. Both constructors record the full extent, and initRaster then derives
 * the cell sizes and grid size from it. Each tile read reshapes the shared Raster object to the
 * tile's window and reads it as a pixel block. The extent kept at construction, not the raster's
 * current one, therefore defines the grid.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System;

namespace Cyvelio;

public class RasterDatasetRasterBuffer : RasterBuffer, IDisposable
{
    Raster raster_;

    private Envelope fullExtent;
    private double cellSizeX;
    private double cellSizeY;
    private RasterConnection rasterConnection;

    public double? getValueAtCoordinate(double x, double y)
    {
        // Cell centres sit at whole column and row numbers counted from XMin and YMin. Example:
        // XMin 100 and cell size 2 put x = 103 at column 1.0.
        double col = -0.5 + (x - fullExtent.XMin) / cellSizeX;
        double row = -0.5 + (y - fullExtent.YMin) / cellSizeY;

        return getBilinearInterpolatedValue(col, row);
    }

    /// <summary>
    /// Opens the raster through a RasterConnection that Dispose later closes. The band is taken
    /// from bandNr: directly for a RasterDataset, and through a default raster otherwise.
    /// </summary>
    public RasterDatasetRasterBuffer(string rasterWorkspace, string rasterName, SpatialReference spatialReference, int bandNr = 0)
    {
        rasterConnection = new RasterConnection(rasterWorkspace, rasterName);

        Raster raster;
        if (rasterConnection.rasterDataset is RasterDataset)
        {
            raster = (rasterConnection.rasterDataset as RasterDataset).GetBand(bandNr).CreateDefaultRaster();
        }
        else {
            raster = rasterConnection.rasterDataset.CreateDefaultRaster().GetBand(bandNr).CreateDefaultRaster();
        }

        // Set it at construction since geometry of the VRT can be faulty
        if (spatialReference != null)
        {
            raster.SetSpatialReference(spatialReference);
        }

        raster_ = raster;

        fullExtent = raster_.GetExtent();

        initRaster();
    }

    /// <summary>
    /// No connection is kept here, so Dispose leaves the given raster open.
    /// </summary>
    public RasterDatasetRasterBuffer(Raster raster)
    {
        raster_ = raster;

        fullExtent = raster_.GetExtent();

        initRaster();
    }

    private void initRaster()
    {
        // Nearest-neighbour resampling keeps values read through a changed extent from being
        // blended.
        raster_.SetResamplingType(RasterResamplingType.NearestNeighbor);

        int width = raster_.GetWidth();
        int height = raster_.GetHeight();

        cellSizeX = (fullExtent.XMax - fullExtent.XMin) / width;
        cellSizeY = (fullExtent.YMax - fullExtent.YMin) / height;

        init(width, height);
    }

    public SpatialReference GetSpatialReference()
    {
        return raster_.GetSpatialReference();
    }

    public void Dispose()
    {
        // Using block might also close raster, so we have to check
        if (rasterConnection != null)
        {
            rasterConnection.Dispose();
        }
    }

    public Envelope getExtent()
    {
        return fullExtent;
    }

    public double getCellSizeX()
    {
        return cellSizeX;
    }

    public double getCellSizeY()
    {
        return cellSizeY;
    }


    public SpatialReference spatialReference()
    {
        return raster_.GetSpatialReference();
    }

    protected override RasterTile readRasterTile(long colmin, long colmax, long rowmin, long rowmax)
    {
        // Bounds are inclusive, so columns 254 to 511 make a block 258 cells wide.
        int newWidth = (int)(colmax - colmin + 1);
        int newHeight = (int)(rowmax - rowmin + 1);

        raster_.SetWidth(newWidth);
        raster_.SetHeight(newHeight);

        EnvelopeBuilderEx envelopeBuilder = new EnvelopeBuilderEx(fullExtent.SpatialReference);

        // Setting the size and extent to whole cells makes each output pixel one source cell. Rows
        // count up from YMin, so rowmin maps to the window's bottom edge.
        double new_xmin = fullExtent.XMin + colmin * cellSizeX;
        double new_xmax = fullExtent.XMin + (colmax + 1) * cellSizeX;

        double new_ymin = fullExtent.YMin + rowmin * cellSizeY;
        double new_ymax = fullExtent.YMin + (rowmax + 1) * cellSizeY;

        envelopeBuilder.SetXYCoords(new Coordinate2D(new_xmin, new_ymin), new Coordinate2D(new_xmax, new_ymax));

        raster_.SetExtent(envelopeBuilder.ToGeometry());
        PixelBlock pixelBlock = raster_.CreatePixelBlock(newWidth, newHeight);

        // float.MaxValue marks no-data both in the read and in the tile, so getValue returns null
        // for those cells.
        raster_.SetNoDataValue(float.MaxValue);
        raster_.Read(0, 0, pixelBlock);

        // Copy pixel by pixel :(
        Array data = pixelBlock.GetPixelData(0, false);

        // Flip indexing & flip vertically
        float[,] imputedData = new float[newWidth, newHeight];
        for (long row = 0; row < newHeight; row++)
        {
            for (long col = 0; col < newWidth; col++)
            {
                float height = Convert.ToSingle(data.GetValue(col, row));

                // Block row 0 is the top of the window. Storing it at newHeight - 1 puts index 0
                // at the bottom row, which matches bottomRow = rowmin.
                imputedData[col, newHeight - row - 1] = height;
            }
        }

        RasterTile resultTile = new RasterTile
        {
            noDataValue = float.MaxValue,
            data = imputedData,
            rightCol = colmax,
            leftCol = colmin,
            bottomRow = rowmin,
            topRow = rowmax
        };

        return resultTile;
    }
}
