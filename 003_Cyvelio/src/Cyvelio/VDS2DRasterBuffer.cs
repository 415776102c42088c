/*
 * Serves raster values from an OpenVDS reader through the tiled buffer. The constructor takes the
 * raster size from the reader and calls init; each tile read asks the reader for one cell window,
 * and Dispose releases the reader.
 */
using Microsoft.Extensions.Logging;
using System;
using Cyvelio;

namespace Cyvelio
{
    public class VDS2DRasterBuffer : RasterBuffer, IDisposable
    {

        private OpenVDSRasterReader reader_;

        public VDS2DRasterBuffer(string vds_url, string connectionString) : base()
        {
            reader_ = new OpenVDSRasterReader(vds_url, connectionString);
            (long cols, long rows) = reader_.size();
            init(cols, rows);
        }

        public void Dispose()
        {
            reader_.Dispose();
        }

        protected override RasterTile readRasterTile(long colmin, long colmax, long rowmin, long rowmax)
        {
            // Tile bounds are cast to int for the reader call.
            var data = reader_.readFloats((int)colmin, (int)colmax, (int)rowmin, (int)rowmax);
            // noDataValue stays null, so getValue treats every cell as valid.
            var tile = new RasterTile(){
                data = data,
                rightCol = colmax,
                leftCol = colmin,
                bottomRow = rowmin,
                topRow = rowmax
            };
            return tile;
        }

    }
}
