// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Contracts.PlugIn): the base of
// every class the host creates from DAML. Id, caption and tooltip come from the DAML entry.
namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class PlugIn : PropertyChangedBase
    {
        internal readonly PlugInWrapper Wrapper;

        protected PlugIn()
        {
            // Created by the host from DAML: take the entry's id and the control's wrapper.
            var pending = DamlRegistry.TakePending(GetType());
            Wrapper = pending?.wrapper ?? new PlugInWrapper(pending?.entry);
            Wrapper.Attach(this);
            ID = Wrapper.ID;
        }

        public string ID { get; }

        public string Caption
        {
            get => Wrapper.Caption;
            set { Wrapper.Caption = value; NotifyPropertyChanged(); }
        }

        public string Tooltip
        {
            get => Wrapper.Tooltip;
            set { Wrapper.Tooltip = value; NotifyPropertyChanged(); }
        }

        public string TooltipHeading
        {
            get => Wrapper.TooltipHeading;
            set { Wrapper.TooltipHeading = value; NotifyPropertyChanged(); }
        }

        public bool Enabled
        {
            get => Wrapper.PlugInEnabled;
            set { Wrapper.PlugInEnabled = value; NotifyPropertyChanged(); }
        }

        /// <summary>Called by the host before it shows the control, to refresh Enabled and the like.</summary>
        protected virtual void OnUpdate()
        {
        }

        internal void UpdateInternal() => OnUpdate();
    }

    public abstract class Button : PlugIn
    {
        protected virtual void OnClick()
        {
        }

        internal void ClickInternal() => OnClick();
    }

    /// <summary>A DAML tool; the map tools derive from it.</summary>
    public abstract class Tool : PlugIn
    {
        /// <summary>The host made this the current tool (a click on it); a map tool starts here.</summary>
        internal virtual void ActivateInternal()
        {
        }
    }

    public abstract class CustomControl : PlugIn
    {
    }
}
