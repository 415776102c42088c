// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.IGPResult): the outcome
// of a tool run. A tool that fails reports it here; it does not throw.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public interface IGPResult
    {
        /// <summary>The tool's output value; empty when it failed.</summary>
        string ReturnValue { get; }
        bool IsFailed { get; }
        IEnumerable<IGPMessage> Messages { get; }
        IEnumerable<IGPMessage> ErrorMessages { get; }
    }
}
