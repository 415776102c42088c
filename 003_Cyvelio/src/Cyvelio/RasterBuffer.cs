/*
 * Reads a large raster through a cache of tiles that are 255 by 255 pixels. Subclasses supply
 * readRasterTile, and init must set the size before any read. getTile maps a tile position to a
 * pixel window with a one-pixel border and keeps each tile read in the cache. getValue finds the
 * right tile for a pixel and turns no-data into null. The cubic and bilinear methods build on
 * getValue and fill gaps from the cells next to them.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{
  public abstract class RasterBuffer {

    /// <summary>
    /// data is indexed [column, row] relative to leftCol and bottomRow; the four bounds are
    /// inclusive pixel indices.
    /// </summary>
    public class RasterTile {
      public long bottomRow;
      public long topRow;
      public long leftCol;
      public long rightCol;
      public float? noDataValue;
      public float[,] data;
    }

    protected const long RasterBufferTileWidth = 255;
    protected const long RasterBufferTileHeight = 255;
    /// <summary>
    /// Extra pixels read on each side of a tile, so cells next to the edge of a tile have
    /// neighbours in the same tile.
    /// </summary>
    protected const long BorderWidth = 1;
    public long width;
    public long height;
    /// <summary>
    /// Keyed by tileCols * tileRow + tileCol; cached tiles are kept here for the life of the
    /// buffer.
    /// </summary>
    private Dictionary<long,RasterTile> cache;
    /// <summary>
    /// Holds the DateTime ticks of the latest request for each tile index.
    /// </summary>
    private Dictionary<long,long> tileRequestTime;
    private long tileCols;
    private long tileRows;

    protected abstract RasterTile readRasterTile(long colmin, long colmax, long rowmin, long rowmax);

    public RasterBuffer() {
      cache = new Dictionary<long, RasterTile>();
      tileRequestTime = new Dictionary<long, long>();
    }

    public void init(long width, long height) {
      this.width = width;
      this.height = height;
      // Rounds up so a partial last tile is counted, e.g. width 600 gives 3 tile columns.
      this.tileCols = (int)Math.Ceiling((double)width/RasterBufferTileWidth);
      this.tileRows = (int)Math.Ceiling((double)height/RasterBufferTileHeight);
    }

    public RasterTile getTile(long tileCol, long tileRow) {
      // Tile positions outside the grid give null instead of reading.
      if(tileCol < 0 || tileRow < 0 || tileCol >= tileCols || tileRow >= tileRows) {
        return null;
      }
      long tileIndex = tileCols*tileRow + tileCol;
      tileRequestTime[tileIndex] = DateTime.Now.Ticks;
      if(cache.ContainsKey(tileIndex)) {
        return cache[tileIndex];
      }
      //set up boundaries such that there is always pixels on the other side of the edge
      long colmin = Math.Max(0, (tileCol * RasterBufferTileWidth) - BorderWidth);
      // For tileCol 1 with a wide raster this gives columns 254 to 511, i.e. 258 columns, clipped
      // to the raster at its edges.
      long colmax = Math.Min(width - 1, ((tileCol+1)*RasterBufferTileWidth) + BorderWidth);
      long rowmin = Math.Max(0, (tileRow * RasterBufferTileHeight) - BorderWidth);
      long rowmax = Math.Min(height - 1, ((tileRow+1)*RasterBufferTileHeight) + BorderWidth);
      RasterTile tile = readRasterTile(colmin,colmax,rowmin,rowmax);
      cache[tileIndex] = tile;
      return tile;
    }

    public double? getValue(long col, long row) {
      // Floor keeps negative pixels on tile -1, which getTile rejects; col 300 falls in tile 1,
      // whose window starts at 254, so it becomes column 46 in the tile.
      long uiCell = (int)Math.Floor((double)(col) / RasterBufferTileWidth);
      long viCell = (int)Math.Floor((double)(row) / RasterBufferTileHeight);
      RasterTile tile = getTile(uiCell, viCell);
      if(tile == null) return null;
      long colInTile = col - tile.leftCol;
      long rowInTile = row - tile.bottomRow;
      // Guards against pixels past the end of a tile that a reader returned smaller than asked
      // for.
      if (colInTile >= tile.data.GetLength(0))
      {
        return null;
      }
      if (rowInTile >= tile.data.GetLength(1))
      {
        return null;
      }
      var value = tile.data[colInTile,rowInTile];
      if(tile.noDataValue != null) {
        // A cell equal to the tile's no-data value is reported as missing.
        if(value == (float)tile.noDataValue) {
          return null;
        }
      }
      return (float)value;
    }

    /// <summary>
    /// Interpolates along rows at one fixed column, from the four rows row_i - 1 to row_i + 2.
    /// </summary>
    public double? getCubicInterpolatedColumn(long col_i, double row)
    {
      var row_i = (int)Math.Floor(row);
      var rowFrac = row - (float)row_i;


      // Just below row 0 the base row moves up one and rowFrac goes negative, e.g. row -0.3 gives
      // row_i 0 and rowFrac -0.3, so the method extrapolates from real data.
      if (row_i == -1)
      {
        row_i++;
        rowFrac -= 1;
      }

      // On the last row the base moves down so row_i + 1 still exists, and rowFrac falls in 1 to
      // 2.
      if (row_i == this.height - 1)
      {
        row_i--;
        rowFrac += 1;
      }

      var v0 = this.getValue(col_i, row_i - 1);
      var v1 = this.getValue(col_i, row_i);
      var v2 = this.getValue(col_i, row_i + 1);
      var v3 = this.getValue(col_i, row_i + 2);

      // The two centre rows are required; a missing outer row is copied from its neighbour.
      if (v1 == null || v2 == null)
      {
        return null;
      }

      if (v0 == null)
      {
        v0 = v1;
      }

      if (v3 == null)
      {
        v3 = v2;
      }
      // Sample times -1, 0, 1 and 2 make rowFrac the position between v1 and v2 directly.
      return Ma.cubicInterpolate4Values(rowFrac, v0.Value, -1, v1.Value, 0, v2.Value, 1, v3.Value, 2);
    }

    /// <summary>
    /// Blends the four cells around a fractional pixel position, shifting the base cell at the
    /// raster edges the same way the cubic method does.
    /// </summary>
    public double? getBilinearInterpolatedValue(double col, double row)
    {
        var col_i = (int)Math.Floor(col);
        var colFrac = col - (float)col_i;
        if (col_i == -1)
        {
            col_i++;
            colFrac -= 1;
        }

        if (col_i == this.width - 1)
        {
            col_i--;
            colFrac += 1;
        }


        var row_i = (int)Math.Floor(row);
        var rowFrac = row - (float)row_i;


        if (row_i == -1)
        {
            row_i++;
            rowFrac -= 1;
        }

        if (row_i == this.height - 1)
        {
            row_i--;
            rowFrac += 1;
        }

        double? v00 = this.getValue(col_i, row_i);
        double? v10 = this.getValue(col_i + 1, row_i);
        double? v01 = this.getValue(col_i, row_i + 1);
        double? v11 = this.getValue(col_i + 1, row_i + 1);

        double value_sum = 0;
        int valid_count = 0;
        if (v00.HasValue) { value_sum += v00.Value; valid_count += 1; }
        if (v10.HasValue) { value_sum += v10.Value; valid_count += 1; }
        if (v01.HasValue) { value_sum += v01.Value; valid_count += 1; }
        if (v11.HasValue) { value_sum += v11.Value; valid_count += 1; }

        // All four corners missing gives null.
        if (valid_count == 0)
        {
            return null;
        }

        // Missing corners take the mean of those present, e.g. 1, 3 and 5 with one gap fill it
        // with 3.
        var avg_t_value = value_sum / valid_count;

        if (!v00.HasValue) { v00 = avg_t_value; }
        if (!v10.HasValue) { v10 = avg_t_value; }
        if (!v01.HasValue) { v01 = avg_t_value; }
        if (!v11.HasValue) { v11 = avg_t_value; }

        // Blends along columns first, then blends the two results along rows.
        var v_0 = colFrac * v10.Value + (1 - colFrac) * v00.Value;
        var v_1 = colFrac * v11.Value + (1 - colFrac) * v01.Value;
        var v = rowFrac * v_1 + (1 - rowFrac) * v_0;

        return v;
    }
  }
}
