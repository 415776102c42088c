/*
 * Supplies Z values from a raster, which is loaded through ProInputItemLoader in initialize; that
 * call must come before getExtent or getZ. A raster buffer is built on first use and rebuilt
 * whenever a call asks for a different spatial reference.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Data.Raster;
using Cyvelio;

public class RasterZSource : IZSource
{
    RasterDatasetRasterBuffer rasterbuffer;
    RasterConnectionBase rasterConnection;
    ProInputItem inputItem;

    public RasterZSource( ProInputItem inputItem )
    {
        this.inputItem = inputItem;
    }

    public ProInputItem getSource() {
        return inputItem;
    }

    public void initialize()
    {
        rasterConnection = ProInputItemLoader.instance.getRasterConnection(inputItem);
    }

    void createRasterBuffer(SpatialReference sref)
    {
        ArcGIS.Core.Data.Raster.Raster raster = rasterConnection.getRaster();
        // The raster is set to the requested reference before buffering, so the extent and the
        // lookups are in that reference.
        raster.SetSpatialReference(sref);
        rasterbuffer = new RasterDatasetRasterBuffer(raster);
    }

    public Envelope getExtent(SpatialReference sref) {
        if ( rasterbuffer == null || !rasterbuffer.GetSpatialReference().IsEqual(sref) ) {
            createRasterBuffer(sref);
        }
        return rasterbuffer.getExtent();
    }


    public double? getZ(double x, double y, SpatialReference sref)
    {
        if ( rasterbuffer == null || !rasterbuffer.GetSpatialReference().IsEqual(sref) ) {
            createRasterBuffer(sref);
        }

        double? v = rasterbuffer.getValueAtCoordinate(x, y);
        if ( v == null ) {
            return null;
        }

        // The raster value is negated, so 120 is returned as -120; a coordinate with no value
        // gives null.
        return -(double) v;
    }
}
