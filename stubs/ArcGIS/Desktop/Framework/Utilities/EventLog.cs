// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Utilities.EventLog): the host's
// diagnostic event log. Entries go to the trace listeners.
namespace ArcGIS.Desktop.Framework.Utilities
{
    public static class EventLog
    {
        public enum EventType
        {
            Debug,
            Information,
            Warning,
            Error
        }

        public static void Write(EventType type, string entry)
        {
            System.Diagnostics.Trace.WriteLine($"{type}: {entry}");
        }
    }
}
