/*
 * Holds raster statistics as per-band nullable arrays for minimum, maximum, mean and standard
 * deviation, plus value type and row, column and band counts.
 */
using System;
using ArcGIS.Core.Data.Raster;

namespace Cyvelio
{
    public class RasterStats
    {
        public enum Property { MAXIMUM, MINIMUM, MEAN, STD }
        public double?[] Minimum;
        public double?[] Maximum;
        public double?[] Mean;
        public double?[] Std;

        public int ValueType;
        public int RowCount;
        public int ColumnCount;
        public int BandCount;
    }
}
