using ArcGIS.Desktop.Framework.Contracts;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for VdsCopyDockPaneView.xaml
    /// </summary>
    public partial class VdsCopyDockPaneView : UserControl
    {
        public VdsCopyDockPaneView()
        {
            InitializeComponent();
            // The view starts enabled only while the extension state is On.
            this.IsEnabled = GroundModelModule.Current.State == ExtensionState.Enabled;
            VdsCopyDockPaneViewModel dataModel = new();

            DataContext = dataModel;
            // License state events later enable or disable the whole view.
            GroundModelModule.Current.LicenseStateEvent += new GroundModelModule.LicenseStateChanged(OnLicenseStateChanged);
        }

        private void OnLicenseStateChanged(bool consumed)
        {
            this.IsEnabled = consumed;
        }
    }
}
