// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM): how a raster is resampled onto
// another grid.
namespace ArcGIS.Core.CIM
{
    public enum RasterResamplingType { NearestNeighbor, BilinearInterpolation, CubicConvolution, Majority, BilinearInterpolationPlus }
}
