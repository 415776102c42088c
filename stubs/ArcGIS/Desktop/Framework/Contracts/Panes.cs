// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Contracts.DockPane, Pane):
// dock panes and view panes the host creates from DAML, open, activate and close.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class DockPane : PlugIn
    {
        /// <summary>The DAML content view (a WPF control), null where WPF cannot run.</summary>
        public object Content { get; internal set; }

        public bool IsVisible { get; private set; }

        /// <summary>Shows the dock pane.</summary>
        public void Activate(bool focus = false)
        {
            IsVisible = true;
            NotifyPropertyChanged(nameof(IsVisible));
        }
    }

    public abstract class Pane : PlugIn
    {
        private static uint _lastInstanceID;

        protected Pane()
        {
            InstanceID = Interlocked.Increment(ref _lastInstanceID);
            ContentID = ID;
        }

        /// <summary>Identifies the pane's content: the DAML id for a custom pane, the map URI for a map pane.</summary>
        public string ContentID { get; internal set; }

        public uint InstanceID { get; }

        /// <summary>The DAML content view (a WPF control), null where WPF cannot run.</summary>
        public object Content { get; internal set; }

        protected virtual Task InitializeAsync() => Task.CompletedTask;

        protected virtual Task UninitializeAsync() => Task.CompletedTask;

        internal Task InitializeInternalAsync() => InitializeAsync();

        /// <summary>Makes this the active pane; the modules and ActivePaneChangedEvent are told.</summary>
        public void Activate()
        {
            var outgoing = FrameworkApplication.Panes.ActivePane;
            if (outgoing == this)
                return;
            FrameworkApplication.Panes.ActivePane = this;
            if (outgoing != null)
                DamlRegistry.ForEachModule(m => m.PaneDeactivated(outgoing));
            DamlRegistry.ForEachModule(m => m.PaneActivated(this));
            ActivePaneChangedEvent.Publish(new PaneEventArgs(this, outgoing));
        }

        /// <summary>
        /// Closes the pane unless a module cancels in OnPaneClosing; the pane then uninitializes
        /// and leaves the pane collection.
        /// </summary>
        public void Close()
        {
            var closing = new CancelRoutedEventArgs();
            DamlRegistry.ForEachModule(m => m.PaneClosing(this, closing));
            if (closing.Cancel)
                return;
            var wasActive = FrameworkApplication.Panes.ActivePane == this;
            FrameworkApplication.Panes.Remove(this);
            UninitializeAsync().ContinueWith(
                t => Console.Error.WriteLine($"Pane {ID}: UninitializeAsync failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
            DamlRegistry.ForEachModule(m => m.PaneClosed(this));
            if (wasActive)
                ActivePaneChangedEvent.Publish(new PaneEventArgs(null, this));
        }
    }

    /// <summary>A property page (DAML insertPage) of the Options or project settings sheet.</summary>
    public abstract class Page : PlugIn
    {
        private bool _isModified;

        public bool IsModified
        {
            get => _isModified;
            set => SetProperty(ref _isModified, value);
        }

        protected virtual Task InitializeAsync() => Task.CompletedTask;

        protected virtual Task CommitAsync() => Task.CompletedTask;

        protected virtual void Uninitialize()
        {
        }

        internal Task InitializeInternalAsync() => InitializeAsync();
        internal Task CommitInternalAsync() => CommitAsync();
        internal void UninitializeInternal() => Uninitialize();
    }

    /// <summary>An undoable operation.</summary>
    public abstract class Operation
    {
        public abstract string Name { get; }

        public virtual string Category => string.Empty;

        /// <summary>Performs the operation; true when it succeeded.</summary>
        protected virtual bool Do() => true;

        protected abstract Task UndoAsync();

        protected abstract Task RedoAsync();

        internal bool DoInternal() => Do();
    }
}
