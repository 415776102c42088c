// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.IGPResult, IGPMessage):
// the outcome of a geoprocessing tool run and its error messages.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public interface IGPMessage
    {
        string Text { get; }
    }

    public interface IGPResult
    {
        bool IsFailed { get; }
        IEnumerable<IGPMessage> ErrorMessages { get; }
    }

    internal sealed class GPMessage : IGPMessage
    {
        public GPMessage(string text) { Text = text; }
        public string Text { get; }
    }

    internal sealed class GPResult : IGPResult
    {
        public GPResult(IEnumerable<string> errors) { ErrorMessages = errors.Select(e => (IGPMessage)new GPMessage(e)).ToList(); }
        public bool IsFailed => ErrorMessages.Any();
        public IEnumerable<IGPMessage> ErrorMessages { get; }
    }
}
