using System.Windows.Controls;

namespace Cyvelio.UI
{
    /// <summary>
    /// Interaction logic for SegyScanInfoView.xaml
    /// </summary>
    public partial class SegyScanInfoView : UserControl
    {
        public SegyScanInfoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The grid makes one column per public property of its rows, so HasErrors has to be
        /// cancelled by name here.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // This prevents the 'HasErrors' property from being auto-generated
            if (e.PropertyName == "HasErrors")
            {
                e.Cancel = true;
            }
        }
    }
}
