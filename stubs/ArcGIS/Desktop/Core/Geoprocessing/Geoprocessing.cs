// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing): runs
// system geoprocessing tools by name. The stand-in host has no geoprocessing engine: a tool it does
// not run ends failed, with a message that says so, as the host reports a tool it cannot find.
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public static class Geoprocessing
    {
        /// <summary>The tool's parameter values, as the text the tools take.</summary>
        public static IReadOnlyList<string> MakeValueArray(params object[] arguments) =>
            (arguments ?? Array.Empty<object>()).Select(a => a switch
            {
                null => string.Empty,
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => a.ToString(),
            }).ToList();

        /// <summary>Environment settings given in order; unset (null) ones are left out.</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(params object[] settings) =>
            (settings ?? Array.Empty<object>())
                .Select((value, index) => new KeyValuePair<string, string>(index.ToString(), value?.ToString()))
                .Where(kv => kv.Value != null).ToList();

        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values,
            IEnumerable<KeyValuePair<string, string>> environments = null, CancelableProgressor progressor = null,
            GPToolExecuteEventHandler callback = null, GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            IGPResult result = new GPResult($"ERROR 000816: The tool is not valid: {toolPath} (the stand-in host runs no geoprocessing tools).");
            return Task.FromResult(result);
        }

        private sealed class GPResult : IGPResult
        {
            public GPResult(string error)
            {
                ReturnValue = string.Empty;
                IsFailed = true;
                ErrorMessages = new[] { error };
            }

            public string ReturnValue { get; }
            public bool IsFailed { get; }
            public IReadOnlyList<string> ErrorMessages { get; }
        }
    }
}
