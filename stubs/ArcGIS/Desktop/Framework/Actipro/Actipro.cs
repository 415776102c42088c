// Stand-in for the Actipro WPF controls that ship with the ArcGIS Pro host: the ribbon text box
// the add-in derives its number boxes from (a plain WPF text box).
namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
    }
}

// Imported by the add-in, which takes no type from it; the internal class only makes the
// namespace exist.
namespace ActiproSoftware.Windows.Controls.PropertyGrid.ComponentModel
{
    internal static class NamespaceAnchor
    {
    }
}
