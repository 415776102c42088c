// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Controls.ProWindow): the host's
// window class; a plain WPF window.
namespace ArcGIS.Desktop.Framework.Controls
{
    public class ProWindow : System.Windows.Window
    {
    }
}
