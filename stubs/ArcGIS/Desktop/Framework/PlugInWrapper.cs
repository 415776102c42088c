// Stand-in for the ArcGIS Pro host SDK: the wrapper the host keeps for each DAML control. It
// holds the control's caption, tooltip and checked state, creates the control on first click
// and honours the control's DAML condition over the application states.
using System.Windows.Input;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    internal sealed class PlugInWrapper : IPlugInWrapper, ICommand
    {
        private readonly object _lock = new object();
        private PlugIn? _plugIn;

        internal PlugInWrapper(DamlEntry? entry)
        {
            Entry = entry;
            ID = entry?.Id ?? string.Empty;
            Caption = entry?.Caption ?? string.Empty;
            Tooltip = entry?.Tooltip ?? string.Empty;
            TooltipHeading = entry?.TooltipHeading ?? string.Empty;
        }

        internal DamlEntry? Entry { get; }

        public string ID { get; }
        public string Caption { get; set; }
        public string Tooltip { get; set; }
        internal string TooltipHeading { get; set; }
        public bool Checked { get; set; }

        /// <summary>The control's own enabled flag (PlugIn.Enabled).</summary>
        internal bool PlugInEnabled { get; set; } = true;

        internal void Attach(PlugIn plugIn) => _plugIn ??= plugIn;

        public bool Enabled
        {
            get
            {
                if (!DamlRegistry.IsConditionSatisfied(Entry?.Condition))
                    return false;
                // A created control refreshes its own state first, as the host asks it to.
                _plugIn?.UpdateInternal();
                return PlugInEnabled;
            }
        }

        /// <summary>The control, created from its DAML class on first use.</summary>
        internal PlugIn PlugIn
        {
            get
            {
                lock (_lock)
                {
                    if (_plugIn == null && Entry != null)
                        _plugIn = (PlugIn)DamlRegistry.Create(Entry, this, Array.Empty<object>());
                    return _plugIn!;
                }
            }
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => Enabled;

        /// <summary>
        /// A click: a disabled control does nothing; a button runs its OnClick, a tool becomes the
        /// current tool, other controls are created.
        /// </summary>
        public void Execute(object? parameter)
        {
            if (!Enabled)
                return;
            var plugIn = PlugIn;
            if (plugIn is Button button)
                button.ClickInternal();
            else if (plugIn is Tool tool)
                tool.ActivateInternal();
        }
    }
}
