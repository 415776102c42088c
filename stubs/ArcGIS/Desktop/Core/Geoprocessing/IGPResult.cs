// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.IGPResult): the outcome
// of a tool run. A tool that fails reports it here; it does not throw.
// of a geoprocessing tool run.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public interface IGPResult
    {
        bool IsFailed { get; }
        IEnumerable<IGPMessage> Messages { get; }
        /// <summary>The tool's output value (e.g. the output dataset path); empty when it failed.</summary>
        string ReturnValue { get; }
        bool IsFailed { get; }
        IReadOnlyList<string> ErrorMessages { get; }
    }
}
