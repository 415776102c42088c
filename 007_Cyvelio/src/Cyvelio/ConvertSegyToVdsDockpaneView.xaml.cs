using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for ConvertSegyToVdsDockpaneView.xaml
    /// </summary>
    public partial class ConvertSegyToVdsDockpaneView : UserControl
    {
        public ConvertSegyToVdsDockpaneView()
        {
            InitializeComponent();
        }
    }
}
