/*
 * Reads raster cells through a cache of fixed-size tiles and interpolates between cells. A derived
 * class supplies readRasterTile and must call init with the grid size before any read, because
 * init sets the tile counts that bound every lookup. getValue finds a cell's tile, loads it once
 * through getTile and indexes into it. The cubic and bilinear methods build on getValue and fill
 * in missing neighbours from the cells that have values.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Cyvelio
{
    public abstract class RasterBuffer
    {
        /// <summary>
        /// One loaded window of cells. The four bounds are inclusive cell indices, and data is
        /// indexed as [col - leftCol, row - bottomRow]. A null noDataValue means every value is
        /// kept.
        /// </summary>
        public class RasterTile
        {
            public long bottomRow;
            public long topRow;
            public long leftCol;
            public long rightCol;

            public float? noDataValue;

            public float[,] data;
        };

        /// <summary>
        /// Tiles step by 255 cells, and each read also takes up to BorderWidth extra cells on each
        /// side, so neighbouring tiles overlap.
        /// </summary>
        protected const long RasterBufferTileWidth = 256 - 1;
        protected const long RasterBufferTileHeight = 256 - 1;
        protected const long BorderWidth = 1;

        // index = tileCol + tileRow*NTileCols;
        Dictionary<long, RasterTile> cache;

        Dictionary<long, long> tileRequestTime;

        public long width;
        public long height;
        long tileCols;
        long tileRows;

        public RasterBuffer()
        {
            cache = new Dictionary<long, RasterTile>();
            tileRequestTime = new Dictionary<long, long>();
        }

        // actual rasterbuffer should have file access
        protected abstract RasterTile readRasterTile(long colmin, long colmax, long rowmin, long rowmax);

        // should be called by the deriving classes
        public void init(long width, long height)
        {
            this.width = width;
            this.height = height;

            // Example: a width of 600 gives ceil(600/255) = 3 tile columns.
            tileCols = (int)Math.Ceiling((double)width / (double)RasterBufferTileWidth);
            tileRows = (int)Math.Ceiling((double)height / (double)RasterBufferTileHeight);
        }

        public RasterTile getTile(long tileCol, long tileRow)
        {
            if (tileCol < 0 || tileRow < 0 || tileCol >= tileCols || tileRow >= tileRows)
            {
                return null;
            }

            long index = tileCols * tileRow + tileCol;

            tileRequestTime[index] = DateTime.Now.Ticks;

            if (cache.ContainsKey(index))
            {
                return cache[index];
            }

            // Example: tile column 1 of a 600-wide raster reads columns 254 to 511, 258 in all.
            // Tile column 0 reads columns 0 to 256, clamped at the left edge.
            long colmin = Math.Max(0, tileCol * RasterBufferTileWidth - BorderWidth);
            long colmax = Math.Min(width - 1, (tileCol + 1) * RasterBufferTileWidth + BorderWidth);
            long rowmin = Math.Max(0, tileRow * RasterBufferTileHeight - BorderWidth);
            long rowmax = Math.Min(height - 1, (tileRow + 1) * RasterBufferTileHeight + BorderWidth);

            RasterTile tile = readRasterTile(colmin, colmax, rowmin, rowmax);

            // Once read, a tile stays in the cache, so the same tile index is never read twice.
            cache[index] = tile;

            return tile;
        }

        public double? getValue(long col, long row)
        {
            // Example: column 300 falls in tile 1, whose data starts at column 254, so the local
            // column is 46. Negative cells land on tile -1 and return null.
            long tileCol = (int)Math.Floor((double)col / (double)RasterBufferTileWidth);
            long tileRow = (int)Math.Floor((double)row / (double)RasterBufferTileHeight);

            RasterTile tile = getTile(tileCol, tileRow);

            if (tile == null)
            {
                return null;
            }

            long localInternalCol = col - tile.leftCol;
            long localInternalRow = row - tile.bottomRow;

            // Cells inside the last tile's stride but past the raster edge fall outside the
            // clamped data and return null.
            if (localInternalCol >= tile.data.GetLength(0))
            {
                return null;
            }

            if (localInternalRow >= tile.data.GetLength(1))
            {
                return null;
            }

            float result = tile.data[localInternalCol, localInternalRow];
            if (tile.noDataValue != null)
            {
                if (result == (float)tile.noDataValue)
                {
                    return null;
                }
            }

            return (double)result;
        }

        /// <summary>
        /// Interpolates down one column at a fractional row. The samples sit at positions -1, 0, 1
        /// and 2 around lowRow, so the fraction is the cubic's t directly. Example: row 10.25 reads
        /// rows 9 to 12 with t = 0.25.
        /// </summary>
        public double? getCubicInterpolatedColumn(long col_i, double row)
        {
            int lowRow = (int)Math.Floor(row);
            double fraction = row - (float)lowRow;

            // Rows in -1..0 and the last row are shifted one step inward so that rows lowRow and
            // lowRow+1 exist. This leaves a fraction below 0, or from 1 to 2, which extrapolates.
            if (lowRow == -1)
            {
                lowRow++;
                fraction--;
            }

            if (lowRow == height - 1)
            {
                lowRow--;
                fraction++;
            }

            double? v0 = getValue(col_i, lowRow - 1);
            double? v1 = getValue(col_i, lowRow);
            double? v2 = getValue(col_i, lowRow + 1);
            double? v3 = getValue(col_i, lowRow + 2);

            // one of the main points is unknown 
            if (v1 == null || v2 == null)
            {
                return null;
            }

            // A missing outer row copies its inner neighbour, while a missing inner row gives
            // null.
            if (v0 == null)
            {
                v0 = v1;
            }

            if (v3 == null)
            {
                v3 = v2;
            }

            double result = Ma.cubicInterpolate4Values(fraction, (double)v0, -1,
                                                                 (double)v1, 0,
                                                                 (double)v2, 1,
                                                                 (double)v3, 2);
            return (double)result;
        }

        /// <summary>
        /// Bilinear interpolation at a fractional cell position, with the same edge shifts on both
        /// axes as the cubic column method.
        /// </summary>
        public double? getBilinearInterpolatedValue(double col, double row)
        {
            int lowCol = (int)Math.Floor(col);
            double toppartCol = col - (float)lowCol;

            if (lowCol == -1)
            {
                lowCol++;
                toppartCol--;
            }

            if (lowCol == width - 1)
            {
                lowCol--;
                toppartCol++;
            }

            int lowRow = (int)Math.Floor(row);
            double toppartRow = row - (float)lowRow;

            if (lowRow == -1)
            {
                lowRow++;
                toppartRow--;
            }

            if (lowRow == height - 1)
            {
                lowRow--;
                toppartRow++;
            }

            double? v00 = getValue(lowCol, lowRow);
            double? v10 = getValue(lowCol + 1, lowRow);
            double? v01 = getValue(lowCol, lowRow + 1);
            double? v11 = getValue(lowCol + 1, lowRow + 1);

            double v00_v10 = 0;
            int num = 0;
            if (v00 != null) {
                v00_v10 = (double)v00;
                num++;
            }
            if (v10 != null) {
                v00_v10 += (double)v10;
                num++;
            }
            if (v01 != null) {
                v00_v10 += (double)v01;
                num++;
            }
            if (v11 != null) {
                v00_v10 += (double)v11;
                num++;
            }
            if (num == 0) {
                return null;
            }
            // Missing corners take the mean of the present ones. Example: v00 = 10, v10 = 20, v01
            // missing and v11 = 30 give a mean of 20, and at fractions 0.5 and 0.5 the result is
            // (15 + 25) / 2 = 20.
            double mean = v00_v10 / (double)num;
            if(v00 == null)
            {
                v00 = mean;
            }
            if (v10 == null)
            {
                v10 = mean;
            }
            if (v01 == null)
            {
                v01 = mean;
            }
            if (v11 == null)
            {
                v11 = mean;
            }

            double topLower = toppartCol * (double)v10 + (1 - toppartCol) * (double)v00;
            double topUpper = toppartCol * (double)v11 + (1 - toppartCol) * (double)v01;

            return (double)(toppartRow * topUpper + (1 - toppartRow) * topLower);
        }
    }
}
