using System.Windows;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for ImportZGYDockpaneView.xaml
    /// </summary>
    public partial class ImportZGYDockpaneView : UserControl
    {
        public ImportZGYDockpaneView()
        {
            InitializeComponent();
            // Takes the current license state at creation, because the event below reports only
            // later changes.
            IsEnabled = GroundModelModule.Current.State == ArcGIS.Desktop.Framework.Contracts.ExtensionState.Enabled;
            ImportZGYDockpaneViewModel vm = new ImportZGYDockpaneViewModel();
            DataContext = vm;
            GroundModelModule.Current.LicenseStateEvent += OnLicenseStateChanged;
        }

        private void OnLicenseStateChanged(bool consumed)
        {
            // Disabling the view also disables every control inside it.
            IsEnabled = consumed;
        }
    }
}
