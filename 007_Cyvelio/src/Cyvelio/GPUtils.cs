using ArcGIS.Desktop.Core.Geoprocessing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
    /// <summary>
    /// The geoprocessing tools the add-in runs: enabling attachments on a feature class, and the
    /// per-band statistics of a raster.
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
        /// Minimum, maximum, mean and standard deviation of each band, from Get Raster Properties;
        /// a statistic the tool cannot give stays null. Null when the path is not a raster.
        /// </summary>
        public static RasterStats GetRasterStats2(string path)
        {
            var bandCount = Property(path, "BANDCOUNT");
            if (bandCount == null)
                return null;
            int bands = (int)bandCount.Value;
            var stats = new RasterStats
            {
                BandCount = bands,
                RowCount = (int)(Property(path, "ROWCOUNT") ?? 0),
                ColumnCount = (int)(Property(path, "COLUMNCOUNT") ?? 0),
                Minimum = new double?[bands],
                Maximum = new double?[bands],
                Mean = new double?[bands],
                Std = new double?[bands],
            };
            for (int b = 0; b < bands; b++)
            {
                var band = System.IO.Path.Combine(path, $"Band_{b + 1}");
                stats.Minimum[b] = Property(band, RasterStats.Property.MINIMUM.ToString());
                stats.Maximum[b] = Property(band, RasterStats.Property.MAXIMUM.ToString());
                stats.Mean[b] = Property(band, RasterStats.Property.MEAN.ToString());
                stats.Std[b] = Property(band, RasterStats.Property.STD.ToString());
            }
            return stats;
        }

        private static double? Property(string raster, string property)
        {
            var result = Geoprocessing.ExecuteToolAsync("management.GetRasterProperties", Geoprocessing.MakeValueArray(raster, property),
                null, null, null, GPExecuteToolFlags.None).Result;
            return !result.IsFailed && double.TryParse(result.ReturnValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        }
    }
}
