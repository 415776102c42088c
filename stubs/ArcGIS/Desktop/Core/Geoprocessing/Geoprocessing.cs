// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing): runs a geoprocessing
// tool by name. The stand-in host has only the tools the add-in runs; any other tool fails with a
// message saying so. Tool names are taken in either form, "management.EnableAttachments" or
// "EnableAttachments_management".
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags { None = 0, AddOutputsToMap = 1, AddToHistory = 2, RefreshProjectItems = 4, GPThread = 8, InheritGPOptions = 16, Default = AddOutputsToMap | AddToHistory | RefreshProjectItems }

    public interface IGPMessage
    {
        int Type { get; }
        int ErrorCode { get; }
        string Text { get; }
    }

    public interface IGPResult
    {
        bool IsFailed { get; }
        int ErrorCode { get; }
        string ReturnValue { get; }
        IEnumerable<IGPMessage> Messages { get; }
        IEnumerable<IGPMessage> ErrorMessages { get; }
    }

    public delegate void GPToolExecuteEventHandler(string eventName, object o);

    public static class Geoprocessing
    {
        public static IReadOnlyList<string> MakeValueArray(params object[] args) =>
            args.Select(a => a switch
            {
                null => string.Empty,
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => a.ToString() ?? string.Empty,
            }).ToList();

        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values,
            IEnumerable<KeyValuePair<string, string>> environments = null, CancellationToken? cancellationToken = null,
            GPToolExecuteEventHandler callback = null, GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            var args = values?.ToList() ?? new List<string>();
            IGPResult result;
            try
            {
                result = ToolName(toolPath) switch
                {
                    "management.enableattachments" => EnableAttachments(args),
                    "management.getrasterproperties" => GetRasterProperties(args),
                    _ => GPResult.Failed(999999, $"The tool {toolPath} is not available in the stand-in host."),
                };
            }
            catch (Exception e)
            {
                result = GPResult.Failed(999999, e.Message);
            }
            return Task.FromResult(result);
        }

        private static string ToolName(string toolPath)
        {
            var name = toolPath.Trim().ToLowerInvariant();
            int underscore = name.LastIndexOf('_');
            return underscore > 0 && !name.Contains('.') ? name[(underscore + 1)..] + "." + name[..underscore] : name;
        }

        /// <summary>EnableAttachments(in_dataset): the dataset must be a feature class or table.</summary>
        private static IGPResult EnableAttachments(List<string> args)
        {
            var path = args.ElementAtOrDefault(0);
            if (LayerFactory.OpenDataset(PathUri(path)) is not Table)
                return GPResult.Failed(732, $"Dataset {path} does not exist or is not supported.");
            return GPResult.Succeeded(path);
        }

        /// <summary>
        /// GetRasterProperties(in_raster, property_type): "&lt;raster&gt;" or "&lt;raster&gt;/Band_n"
        /// (n from 1), one of MINIMUM, MAXIMUM, MEAN, STD, ROWCOUNT, COLUMNCOUNT, BANDCOUNT, over
        /// the cells that hold data.
        /// </summary>
        private static IGPResult GetRasterProperties(List<string> args)
        {
            var path = args.ElementAtOrDefault(0) ?? string.Empty;
            var property = (args.ElementAtOrDefault(1) ?? string.Empty).ToUpperInvariant();
            int band = 0;
            var name = Path.GetFileName(path);
            if (name.StartsWith("Band_", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[5..], out var n))
            {
                band = n - 1;
                path = Path.GetDirectoryName(path);
            }
            if (LayerFactory.OpenDataset(PathUri(path)) is not RasterDataset dataset)
                return GPResult.Failed(999999, $"{path} is not a raster dataset.");
            var raster = dataset.CreateFullRaster();
            if (band < 0 || band >= raster.GetBandCount())
                return GPResult.Failed(999999, $"{path} has no band {band + 1}.");
            var cells = new List<double>();
            for (int r = 0; r < raster.GetHeight(); r++)
            {
                for (int c = 0; c < raster.GetWidth(); c++)
                {
                    if (raster.GetPixelValue(band, c, r) is { } v)
                        cells.Add(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                }
            }
            double mean = cells.Count > 0 ? cells.Average() : double.NaN;
            double? value = property switch
            {
                "MINIMUM" => cells.Count > 0 ? cells.Min() : null,
                "MAXIMUM" => cells.Count > 0 ? cells.Max() : null,
                "MEAN" => cells.Count > 0 ? mean : null,
                "STD" => cells.Count > 0 ? Math.Sqrt(cells.Sum(v => (v - mean) * (v - mean)) / cells.Count) : null,
                "ROWCOUNT" => raster.GetHeight(),
                "COLUMNCOUNT" => raster.GetWidth(),
                "BANDCOUNT" => raster.GetBandCount(),
                _ => throw new ArgumentException($"{property} is not a raster property."),
            };
            return value == null
                ? GPResult.Failed(1, $"{path} has no statistics: no cell holds data.")
                : GPResult.Succeeded(value.Value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static Uri PathUri(string path) => string.IsNullOrEmpty(path) ? null : new Uri(Path.GetFullPath(path));

        private sealed class GPMessage : IGPMessage
        {
            public int Type { get; init; }
            public int ErrorCode { get; init; }
            public string Text { get; init; }
        }

        private sealed class GPResult : IGPResult
        {
            public bool IsFailed { get; private init; }
            public int ErrorCode { get; private init; }
            public string ReturnValue { get; private init; }
            public IEnumerable<IGPMessage> Messages { get; private init; } = new List<IGPMessage>();
            public IEnumerable<IGPMessage> ErrorMessages => Messages.Where(m => m.ErrorCode != 0);

            public static GPResult Succeeded(string value) => new() { ReturnValue = value };

            public static GPResult Failed(int code, string text) => new()
            {
                IsFailed = true,
                ErrorCode = code,
                Messages = new List<IGPMessage> { new GPMessage { Type = 2, ErrorCode = code, Text = text } },
            };
        }
    }
}
