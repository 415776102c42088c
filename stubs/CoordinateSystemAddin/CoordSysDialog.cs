// Stand-in for the coordinate-system picker of the ArcGIS Pro SDK community samples
// (CoordinateSystemAddin.UI.CoordSysDialog). Nobody answers a dialog in the stand-in host, so it
// returns its default: closed without a choice, no spatial reference.
using ArcGIS.Core.Geometry;

namespace CoordinateSystemAddin.UI
{
    public class CoordSysDialog
    {
        /// <summary>The picked spatial reference; null when the dialog closed without a choice.</summary>
        public SpatialReference SpatialReference { get; private set; }

        public bool? ShowDialog()
        {
            Console.WriteLine("[CoordSysDialog] closed without a choice");
            return false;
        }

        /// <summary>The window the dialog is centred on.</summary>
        public System.Windows.Window Owner { get; set; }

        public System.Windows.WindowStartupLocation WindowStartupLocation { get; set; }
    }
}
