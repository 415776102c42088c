// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.ArcGISPortalManager): the portals known
// to the application. The stand-in host has no portal connections.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Core
{
    public sealed class ArcGISPortalManager
    {
        public static ArcGISPortalManager Current { get; } = new ArcGISPortalManager();

        public IReadOnlyList<ArcGISPortal> GetPortals() => Array.Empty<ArcGISPortal>();
    }
}
