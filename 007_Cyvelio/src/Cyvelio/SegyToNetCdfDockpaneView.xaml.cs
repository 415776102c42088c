using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for SegyToNetCdfDockpaneView.xaml
    /// </summary>
    public partial class SegyToNetCdfDockpaneView : UserControl
    {
        public SegyToNetCdfDockpaneView()
        {
            InitializeComponent();
        }
    }
}
