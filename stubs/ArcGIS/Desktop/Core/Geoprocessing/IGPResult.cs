// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.IGPResult): the outcome
// of a tool run. A tool that fails reports it here; it does not throw.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public interface IGPResult
    {
        bool IsFailed { get; }
        IEnumerable<IGPMessage> Messages { get; }
        /// <summary>The tool's output value; the stand-in's tools report none.</summary>
        string ReturnValue { get; }
        /// <summary>The messages of type Error.</summary>
        IEnumerable<IGPMessage> ErrorMessages { get; }
    }
}
