/*
 * Code-behind for the raster calculator dock pane: binds to the view model's Instance and enables
 * the view only while the module's extension is enabled, tracking later license-state events.
 */
using System.Windows.Controls;
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
	/// <summary>
	/// Interaction logic for RasterCalculatorDockPane.xaml
	/// </summary>
	public partial class RasterCalculatorDockPaneView : UserControl
	{
		public RasterCalculatorDockPaneView()
		{
			InitializeComponent();
			this.IsEnabled = (GroundModelModule.Current.State == ExtensionState.Enabled);
			this.DataContext = RasterCalculatorDockPaneViewModel.Instance;
			GroundModelModule.Current.LicenseStateEvent += OnLicenseStateChanged;
		}
		private void OnLicenseStateChanged(bool consumed)
		{
			this.IsEnabled = consumed;
		}
	}
}
