// Stand-in for the ArcGIS Pro host SDK: namespaces the add-in imports with a using but takes no
// type from. An internal class only makes each namespace exist.
namespace ArcGIS.Desktop.Framework.DragDrop
{
    /// <summary>
    /// The SDK's namespace holds public types; in this stub it holds only this empty internal
    /// class, so a using of it compiles but yields no type.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Framework.KeyboardShortcuts
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Internal.Framework.Controls
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Data.PluginDatastore
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Data.UnitsOfMeasure
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Internal.CIM
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Threading.Tasks
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Catalog.ProSearchProvider
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Internal.Mapping
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Layouts
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Data.UtilityNetwork.Trace
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Internal.Geometry
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Editing.Attributes
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Core.Internal.CodeGeneration
{
    internal static class NamespaceAnchor
    {
    }
}

namespace ArcGIS.Desktop.Mapping.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}
