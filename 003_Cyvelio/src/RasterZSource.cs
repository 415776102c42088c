/*
 * Supplies z values by sampling a raster at a coordinate. It goes through a raster buffer created
 * on first use and recreated whenever a caller asks in a different spatial reference. Values come
 * back negated, and a position with no value gives null.
 */
using ArcGIS.Core.Geometry;

public class RasterZSource : IZSource
{
    private Cyvelio.RasterDatasetRasterBuffer? rasterbuffer;

    private string workspace;

    private string rastername;

    public RasterZSource(string workspace_str, string rasterName)
    {
        this.workspace = workspace_str;
        this.rastername = rasterName;
    }

    /// <summary>
    /// Replaces any earlier buffer; both getExtent and getZ call this before reading.
    /// </summary>
    private void createRasterBuffer(SpatialReference sref)
    {
        this.rasterbuffer = new Cyvelio.RasterDatasetRasterBuffer(this.workspace, this.rastername, sref, 0);
    }

    public Envelope? getExtent(SpatialReference sref)
    {
        if (this.rasterbuffer == null || !this.rasterbuffer.GetSpatialReference().IsEqual(sref))
        {
            this.createRasterBuffer(sref);
        }
        return this.rasterbuffer.getExtent();
    }


    public double? getZ(double x, double y, SpatialReference sref)
    {
        if (this.rasterbuffer == null || !this.rasterbuffer.GetSpatialReference().IsEqual(sref))
        {
            this.createRasterBuffer(sref);
        }
        double? z = this.rasterbuffer.getValueAtCoordinate(x, y);
        if (z == null)
        { 
            return null; 
        }
        return -z;
    }
}
