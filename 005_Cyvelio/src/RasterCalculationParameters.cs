/*
 * Groups the inputs for one raster calculation: two rasters, output file and workspace, an
 * operation with a constant or custom expression, and output settings. Defaults are -9999 for
 * no-data, 32-bit float pixels and a constant of 1.
 */
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;

namespace Cyvelio
{
    public class RasterCalculationParameters
    {
        public Raster RasterA { get; set; }
        public Raster RasterB { get; set; }
        public string OutputRasterFile { get; set; }
        public string OutputWorkspace { get; set; }
        public double OutputNoDataValue { get; set; } = -9999;
        public RasterPixelType PixelType { get; set; } = RasterPixelType.F32;
        public RasterCalculatorOperation Operation { get; set; }
        public double ConstantValue { get; set; } = 1;
        public string CustomExpression { get; set; }
        public bool TreatNoDataAsZero { get; set; }
        public SpatialReference SpatialReference { get; set; }
        public RasterExtentType ExtentType { get; set; }
        public RasterCellSizeType CellSizeType { get; set; }
    }
}
