/// <summary>
/// Samples a raster buffer at (x, y) and returns the value negated, or null where the buffer
/// returns none.
/// </summary>
public class RasterZSource : IZSource
{
    Cyvelio.RasterDatasetRasterBuffer rasterbuffer;
    public RasterZSource(string workspace_str, string rasterName)
    {
        rasterbuffer = new Cyvelio.RasterDatasetRasterBuffer(workspace_str, rasterName, 0);
    }
    public double? getZ(double x, double y)
    {
        double? z = rasterbuffer.getValueAtCoordinate(x, y);
        if (z == null) return null;
        return -z;
    }
}
