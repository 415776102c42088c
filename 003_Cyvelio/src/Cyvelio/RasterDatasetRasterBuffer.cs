/*
 * Serves cell values from one band of an ArcGIS raster dataset through the tiled buffer. The
 * constructor opens the dataset, sets an optional spatial reference, reads the full extent,
 * derives the cell size and calls init. Each tile read moves the raster's extent and size onto
 * that tile's cell window and flips rows so row 0 lies at YMin. getValueAtCoordinate turns map
 * coordinates into fractional cell positions for bilinear sampling, and Dispose closes the
 * connection.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using System;

namespace Cyvelio;
public class RasterDatasetRasterBuffer : RasterBuffer, IDisposable {

  private Raster raster_;
  private Envelope fullExtent;
  private Double cellSizeX;
  private Double cellSizeY;
  private RasterConnection rasterConnection;

  public double? getValueAtCoordinate(double x, double y) {
    // The -0.5 puts whole numbers at cell centres, e.g. XMin 0 and cell size 10 give x = 5 column
    // 0; rows count up from YMin.
    var col = -0.5 + (x - fullExtent.XMin) / cellSizeX;
    var row = -0.5 + (y - fullExtent.YMin) / cellSizeY;
    return getBilinearInterpolatedValue(col, row);
  }

  public RasterDatasetRasterBuffer(String rasterWorkspace, String rasterName, SpatialReference spatialReference, int bandNr=0) : base() {
    rasterConnection = new RasterConnection(rasterWorkspace, rasterName);
    raster_ = rasterConnection.rasterDataset.GetBand(bandNr).CreateDefaultRaster();
    if(spatialReference != null) {
      raster_.SetSpatialReference(spatialReference);
    }
    fullExtent = raster_.GetExtent();
    // Nearest neighbour means each read pixel takes the value of one source cell rather than a
    // blend.
    raster_.SetResamplingType(RasterResamplingType.NearestNeighbor);
    var cols = raster_.GetWidth();
    var rows = raster_.GetHeight();
    // Cell size is the extent divided by the pixel count, e.g. 1000 units over 100 columns gives
    // 10.
    cellSizeX = (fullExtent.XMax - fullExtent.XMin) / cols;
    cellSizeY = (fullExtent.YMax - fullExtent.YMin) / rows;
    init(cols, rows);
  }

  public SpatialReference GetSpatialReference() {
    return raster_.GetSpatialReference();
  }

  public void Dispose()
  {
    rasterConnection.Dispose();
  }

  public Envelope getExtent() {
    return fullExtent;
  }

  public Double getCellSizeX() {
    return cellSizeX;
  }

  public Double getCellSizeY() {
    return cellSizeY;
  }

  public SpatialReference spatialReference () {
    return raster_.GetSpatialReference();
  }

  protected override RasterTile readRasterTile(long colmin, long colmax, long rowmin, long rowmax) {
    var cols = (int)(colmax - colmin + 1);
    var rows = (int)(rowmax - rowmin + 1);
    // Size and extent are set to the tile window so each read pixel matches one cell; this changes
    // the shared raster on every tile read.
    raster_.SetWidth(cols);
    raster_.SetHeight(rows);
    var boundaryEnvelopeBuilder = new EnvelopeBuilder(fullExtent.SpatialReference);
    var xmin = fullExtent.XMin + colmin * cellSizeX;
    var xmax = fullExtent.XMin + (colmax+1) * cellSizeX;
    var ymin = fullExtent.YMin + rowmin * cellSizeY;
    var ymax = fullExtent.YMin + (rowmax+1) * cellSizeY;
    boundaryEnvelopeBuilder.SetXYCoords(new Coordinate2D(xmin,ymin), new Coordinate2D(xmax,ymax));
    raster_.SetExtent(boundaryEnvelopeBuilder.ToGeometry());
    var pixelBlock = raster_.CreatePixelBlock(cols, rows);
    // float.MaxValue marks no-data here and is stored on the tile so getValue reports those cells
    // as null.
    raster_.SetNoDataValue(float.MaxValue);
    raster_.Read(0,0,pixelBlock);
    var pixels = pixelBlock.GetPixelData(0, false);
    var data = new float[cols,rows];
    for(long i = 0; i < rows; i++) {
      for(long j = 0; j < cols; j++) {
        var v = Convert.ToSingle(pixels.GetValue(j,i));
        // The pixel block's first row is the top of the window, so rows are flipped, e.g. with 3
        // rows i = 0 goes to row 2, so row 0 matches bottomRow.
        data[j,rows-i-1] = v;
      }
    }
    
    var tile = new RasterTile(){
      noDataValue = float.MaxValue,
      data = data,
      rightCol = colmax,
      leftCol = colmin,
      bottomRow = rowmin,
      topRow = rowmax
    };
    return tile;
  }

}
