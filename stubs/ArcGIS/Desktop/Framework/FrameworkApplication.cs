// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.FrameworkApplication and the
// objects it hands out): states, plug-in wrappers, dock panes, panes and modules, all looked up
// by the DAML ids of the add-ins loaded through AddInHost. Only the members the add-in calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    public enum ApplicationTheme
    {
        Default,
        Dark,
        HighContrast,
    }

    public static class FrameworkApplication
    {
        public static StateContainer State { get; } = new StateContainer();

        public static DockPaneManager DockPaneManager { get; } = new DockPaneManager();

        public static PaneCollection Panes { get; } = new PaneCollection();

        /// <summary>The stand-in host always runs in the default (light) theme.</summary>
        public static ApplicationTheme ApplicationTheme => ApplicationTheme.Default;

        /// <summary>
        /// The module with this DAML id; it is created and initialized on first request, as the host
        /// loads a module just in time. Null when no loaded add-in declares the id.
        /// </summary>
        public static Module FindModule(string id)
        {
            return DamlRegistry.FindModule(id);
        }

        /// <summary>
        /// The wrapper of the DAML control (button, tool, combo box, custom control) with this id.
        /// The control itself is created when first clicked.
        /// </summary>
        public static IPlugInWrapper GetPlugInWrapper(string id, bool showErrorIfNotFound = false)
        {
            var wrapper = DamlRegistry.GetWrapper(id);
            if (wrapper == null && showErrorIfNotFound)
                Dialogs.MessageBox.Show($"The plug-in '{id}' was not found.", "ArcGIS Pro");
            return wrapper;
        }

        public static IReadOnlyList<AddInInfo> GetAddInInfos()
        {
            return DamlRegistry.AddIns;
        }
    }

    /// <summary>Add-in information from the AddInInfo element of a Config.daml.</summary>
    public sealed class AddInInfo
    {
        internal AddInInfo(string id, string version, string targetVersion)
        {
            ID = id;
            Version = version;
            TargetVersion = targetVersion;
        }

        public string ID { get; }
        public string Version { get; }
        /// <summary>The desktopVersion the add-in was built for.</summary>
        public string TargetVersion { get; }

        /// <summary>
        /// Compatible when the target version has the host's major version and is not newer than
        /// the host.
        /// </summary>
        public bool IsCompatible =>
            System.Version.TryParse(TargetVersion, out var target)
            && target.Major == AddInHost.HostVersion.Major
            && target <= AddInHost.HostVersion;
    }

    /// <summary>The application states; conditions in DAML are evaluated over them.</summary>
    public sealed class StateContainer
    {
        private readonly HashSet<string> _active = new HashSet<string>();

        public void Activate(string stateID)
        {
            lock (_active)
                _active.Add(stateID);
        }

        public void Deactivate(string stateID)
        {
            lock (_active)
                _active.Remove(stateID);
        }

        public bool Contains(string stateID)
        {
            lock (_active)
                return _active.Contains(stateID);
        }

        internal void Clear()
        {
            lock (_active)
                _active.Clear();
        }
    }

    public interface IPlugInWrapper
    {
        string ID { get; }
        string Caption { get; set; }
        string Tooltip { get; set; }
        bool Checked { get; set; }
        /// <summary>The control's DAML condition holds and the control itself is enabled.</summary>
        bool Enabled { get; }
    }

    public sealed class DockPaneManager
    {
        private readonly Dictionary<string, DockPane> _created = new Dictionary<string, DockPane>();
        private readonly HashSet<string> _creating = new HashSet<string>();
        private readonly HashSet<string> _failed = new HashSet<string>();

        /// <summary>
        /// The dock pane with this DAML id, created (with its content) on first request; null when
        /// no loaded add-in declares it.
        /// </summary>
        public DockPane Find(string id)
        {
            lock (_created)
            {
                if (_created.TryGetValue(id, out var pane))
                    return pane;
                // A lookup from inside the pane's own construction finds no pane yet.
                if (!_creating.Add(id))
                    return null;
                if (_failed.Contains(id))
                    return null;
                try
                {
                    pane = DamlRegistry.CreateDockPane(id);
                }
                catch (Exception e)
                {
                    // As the host does with a dock pane whose class fails to construct (here: a view
                    // model that builds WPF objects, which cannot run), it reports it once and goes on
                    // without the pane.
                    _failed.Add(id);
                    var cause = e.GetBaseException();
                    Console.Error.WriteLine($"[host] Dock pane {id} cannot be created here ({cause.GetType().Name}: {cause.Message.Trim()})");
                    return null;
                }
                finally
                {
                    _creating.Remove(id);
                }
                if (pane != null)
                    _created[id] = pane;
                return pane;
            }
        }

        internal IEnumerable<DockPane> Created
        {
            get { lock (_created) return _created.Values.ToList(); }
        }

        /// <summary>Whether the dock pane has been created (Find creates it).</summary>
        public bool IsDockPaneCreated(string id)
        {
            lock (_created)
                return _created.ContainsKey(id);
        }

        internal void Clear()
        {
            lock (_created)
            {
                _created.Clear();
                _failed.Clear();
            }
        }
    }

    /// <summary>The open panes (views) of the application.</summary>
    public sealed class PaneCollection : IEnumerable<Pane>
    {
        private readonly List<Pane> _panes = new List<Pane>();

        internal Pane? ActivePane { get; set; }

        /// <summary>
        /// Creates the pane declared under this DAML id, passing args to its constructor, opens and
        /// activates it.
        /// </summary>
        public Pane Create(string paneID, params object[] args)
        {
            var pane = DamlRegistry.CreatePane(paneID, args);
            if (pane != null)
                Open(pane);
            return pane;
        }

        internal void Remove(Pane pane)
        {
            lock (_panes)
                _panes.Remove(pane);
            if (ActivePane == pane)
                ActivePane = null;
        }

        internal void Clear()
        {
            lock (_panes)
                _panes.Clear();
            ActivePane = null;
        }

        public IEnumerator<Pane> GetEnumerator()
        {
            List<Pane> copy;
            lock (_panes)
                copy = _panes.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Opens and activates a pane: one Create made from DAML, or one the host makes itself (a map pane).</summary>
        internal void Open(Pane pane)
        {
            lock (_panes)
                _panes.Add(pane);
            // The host does not wait for a pane's initialization; a failure is reported, not thrown.
            pane.InitializeInternalAsync().ContinueWith(
                t => Console.Error.WriteLine($"Pane {pane.ID}: InitializeAsync failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
            DamlRegistry.ForEachModule(m => m.PaneOpened(pane));
            pane.Activate();
        }
    }
}
