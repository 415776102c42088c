using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for ImportSeismic2DDockpaneView.xaml
    /// </summary>
    public partial class ImportSeismic2DDockpaneView : UserControl
    {
        public ImportSeismic2DDockpaneView()
        {
            InitializeComponent();
        }
    }
}
