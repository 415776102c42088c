/*
 * Code-behind of the Upsert VDS Metadata pane's view; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for UpsertVdsMetadataDockpaneView.xaml
    /// </summary>
    public partial class UpsertVdsMetadataDockpaneView : UserControl
    {
        public UpsertVdsMetadataDockpaneView()
        {
            // Builds the XAML-declared controls; none exist before this call.
            InitializeComponent();
        }
    }
}
