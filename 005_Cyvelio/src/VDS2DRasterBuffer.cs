
/*
 * Supplies RasterBuffer tiles from an OpenVDSRasterReader opened with a URL and a connection
 * string. The reader's size sets the grid, and each tile window is passed on as int bounds. No
 * no-data value is set, so getValue treats no value as no-data.
 */
namespace Cyvelio;

public class VDS2DRasterBuffer : RasterBuffer, System.IDisposable
{
    private OpenVDSRasterReader reader_;

    public VDS2DRasterBuffer(string vds_url, string connectionString)
    {
        reader_ = new OpenVDSRasterReader(vds_url, connectionString);

        (long width, long height) = reader_.size();

        init(width, height);
    }

    public void Dispose()
    {
        reader_.Dispose();
    }

    protected override RasterTile readRasterTile(long colmin, long colmax, long rowmin, long rowmax)
    {
        float[,] data = reader_.readFloats((int)colmin, (int)colmax, (int)rowmin, (int)rowmax);

        return new RasterTile{
            data = data,
            rightCol = colmax,
            leftCol = colmin,
            bottomRow = rowmin,
            topRow = rowmax
        };
    }
}
