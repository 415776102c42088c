// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Contracts.Module,
// IExtensionConfig, ModuleSettingsReader/Writer): the add-in module the host creates from
// Config.daml, with the lifecycle and project-settings calls the host makes on it.
using System.Collections.Generic;
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class Module : PlugIn
    {
        private bool _initialized;

        protected virtual bool Initialize() => true;

        protected virtual void Uninitialize()
        {
        }

        protected virtual bool CanUnload() => true;

        protected virtual Task OnReadSettingsAsync(ModuleSettingsReader settings) => Task.CompletedTask;

        protected virtual Task OnWriteSettingsAsync(ModuleSettingsWriter settings) => Task.CompletedTask;

        protected virtual void OnPaneOpened(Pane pane)
        {
        }

        protected virtual void OnPaneClosing(Pane pane, CancelRoutedEventArgs e)
        {
        }

        protected virtual void OnPaneClosed(Pane pane)
        {
        }

        protected virtual void OnPaneActivated(Pane pane)
        {
        }

        protected virtual void OnPaneDeactivated(Pane pane)
        {
        }

        // The host's calls into the module.
        internal void InitializeInternal() => _initialized = Initialize();

        /// <summary>Uninitialize runs only for a module whose Initialize succeeded.</summary>
        internal void UninitializeInternal()
        {
            if (_initialized)
                Uninitialize();
            _initialized = false;
        }

        internal Task ReadSettingsAsync(ModuleSettingsReader settings) => OnReadSettingsAsync(settings);
        internal Task WriteSettingsAsync(ModuleSettingsWriter settings) => OnWriteSettingsAsync(settings);
        internal void PaneOpened(Pane pane) => OnPaneOpened(pane);
        internal void PaneClosing(Pane pane, CancelRoutedEventArgs e) => OnPaneClosing(pane, e);
        internal void PaneClosed(Pane pane) => OnPaneClosed(pane);
        internal void PaneActivated(Pane pane) => OnPaneActivated(pane);
        internal void PaneDeactivated(Pane pane) => OnPaneDeactivated(pane);
    }

    public enum ExtensionState
    {
        Enabled,
        Disabled,
        Unavailable,
    }

    /// <summary>A module that is a licensed extension; the host's extension list shows and sets its state.</summary>
    public interface IExtensionConfig
    {
        string Message { get; set; }
        string ProductName { get; set; }
        ExtensionState State { get; set; }
    }

    /// <summary>The module's settings as the project stored them: string values by key.</summary>
    public sealed class ModuleSettingsReader
    {
        private readonly IReadOnlyDictionary<string, string> _values;

        internal ModuleSettingsReader(IReadOnlyDictionary<string, string> values)
        {
            _values = values;
        }

        /// <summary>The stored value, or null for a key the project does not hold.</summary>
        public object Get(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>Collects the module's settings for the project being saved.</summary>
    public sealed class ModuleSettingsWriter
    {
        internal Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public void Add(string key, string value)
        {
            Values[key] = value;
        }
    }
}
