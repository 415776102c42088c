using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Core.Geoprocessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
    /// <summary>
    /// Geoprocessing work of the add-in: enabling attachments on a feature class, and the per-band
    /// statistics of a raster that GDAL cannot open.
    /// </summary>
    public static class GPUtils
    {
        /// <summary>
        /// Runs Enable Attachments on the feature class; false with the tool's messages when it
        /// fails.
        /// </summary>
        public static async Task<(bool success, string message)> EnableFeatureClassAttachment(string gdbPath, string featureClassName)
        {
            var args = Geoprocessing.MakeValueArray(System.IO.Path.Combine(gdbPath, featureClassName));
            var result = await Geoprocessing.ExecuteToolAsync("management.EnableAttachments", args, null, null, null, GPExecuteToolFlags.None);
            var message = string.Join("\n", result.Messages.Select(m => m.Text));
            return (!result.IsFailed, message);
        }

        /// <summary>
        /// Minimum, maximum, mean and standard deviation of each band over the cells that hold
        /// data, read through the host's raster; a band without data gets nulls. Null when the
        /// path is not a raster.
        /// </summary>
        public static RasterStats GetRasterStats2(string path)
        {
            RasterConnection opened;
            try
            {
                opened = new RasterConnection(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
            }
            catch (Exception)
            {
                return null;
            }
            using var connection = opened;
            var raster = connection.getRaster();
            int bands = raster.GetBandCount();
            var stats = new RasterStats
            {
                BandCount = bands,
                RowCount = raster.GetHeight(),
                ColumnCount = raster.GetWidth(),
                Minimum = new double?[bands],
                Maximum = new double?[bands],
                Mean = new double?[bands],
                Std = new double?[bands],
            };
            for (int b = 0; b < bands; b++)
            {
                var cells = new List<double>();
                for (int r = 0; r < raster.GetHeight(); r++)
                {
                    for (int c = 0; c < raster.GetWidth(); c++)
                    {
                        if (raster.GetPixelValue(b, c, r) is { } v)
                            cells.Add(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                    }
                }
                if (cells.Count == 0)
                    continue;
                double mean = cells.Average();
                stats.Minimum[b] = cells.Min();
                stats.Maximum[b] = cells.Max();
                stats.Mean[b] = mean;
                stats.Std[b] = Math.Sqrt(cells.Sum(v => (v - mean) * (v - mean)) / cells.Count);
            }
            return stats;
        }
    }
}
