// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Events): the project events the
// add-in subscribes to. Whoever opens or closes a project in the stand-in publishes them.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Core.Events
{
    public class ProjectEventArgs : EventArgs
    {
    }

    public class ProjectItemsChangedEventArgs : EventArgs
    {
    }

    public static class ProjectOpenedEvent
    {
        private static readonly EventSubscribers<ProjectEventArgs> _subscribers = new EventSubscribers<ProjectEventArgs>();

        public static void Subscribe(Action<ProjectEventArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(ProjectEventArgs args) => _subscribers.Publish(args);
    }

    public static class ProjectClosedEvent
    {
        private static readonly EventSubscribers<ProjectEventArgs> _subscribers = new EventSubscribers<ProjectEventArgs>();

        public static void Subscribe(Action<ProjectEventArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(ProjectEventArgs args) => _subscribers.Publish(args);
    }
}
