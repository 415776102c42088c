// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Events): the application events
// the add-in subscribes to. Subscribers are called on the publishing thread.
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework.Events
{
    /// <summary>The subscriber list behind one static event class.</summary>
    internal sealed class EventSubscribers<T>
    {
        private readonly List<Action<T>> _subscribers = new List<Action<T>>();

        public EventSubscribers()
        {
            AddInHost.Unloading += () => { lock (_subscribers) _subscribers.Clear(); };
        }

        public void Subscribe(Action<T> action)
        {
            lock (_subscribers)
                _subscribers.Add(action);
        }

        public void Publish(T args)
        {
            List<Action<T>> copy;
            lock (_subscribers)
                copy = _subscribers.ToList();
            foreach (var action in copy)
                action(args);
        }

        public void Unsubscribe(Action<T> action)
        {
            lock (_subscribers)
                _subscribers.Remove(action);
        }
    }

    public class PaneEventArgs : EventArgs
    {
        public PaneEventArgs(Pane incomingPane, Pane outgoingPane)
        {
            IncomingPane = incomingPane;
            OutgoingPane = outgoingPane;
        }

        public Pane IncomingPane { get; }
        public Pane OutgoingPane { get; }
    }

    /// <summary>Lets a handler cancel the routed action (here: closing a pane).</summary>
    public class CancelRoutedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>Raised when another pane becomes the active pane.</summary>
    public static class ActivePaneChangedEvent
    {
        private static readonly EventSubscribers<PaneEventArgs> _subscribers = new EventSubscribers<PaneEventArgs>();

        public static void Subscribe(Action<PaneEventArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(PaneEventArgs args) => _subscribers.Publish(args);
    }
}
