// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.ArcGISPortalManager, ArcGISPortal):
// the portals the host knows. The stand-in host knows ArcGIS Online and is signed on to no
// portal, so no portal hands out a token.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Core
{
    public sealed class ArcGISPortalManager
    {
        private readonly List<ArcGISPortal> _portals = new List<ArcGISPortal> { new ArcGISPortal(new Uri("https://www.arcgis.com/")) };

        private ArcGISPortalManager()
        {
        }

        public static ArcGISPortalManager Current { get; } = new ArcGISPortalManager();

        public IReadOnlyList<ArcGISPortal> GetPortals() => _portals;
    }

    public sealed class ArcGISPortal
    {
        internal ArcGISPortal(Uri portalUri)
        {
            PortalUri = portalUri;
        }

        public Uri PortalUri { get; }

        public bool IsSignedOn() => false;

        /// <summary>The sign-in token; none without a sign-in.</summary>
        public string GetToken() => IsSignedOn() ? throw new InvalidOperationException() : null;
    }
}
