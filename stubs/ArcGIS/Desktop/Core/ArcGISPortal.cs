// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.ArcGISPortal): a portal the user can
// sign on to; its token is handed out only while signed on.
namespace ArcGIS.Desktop.Core
{
    public class ArcGISPortal
    {
        private readonly string _token;

        internal ArcGISPortal(Uri portalUri, string token)
        {
            PortalUri = portalUri;
            _token = token;
        }

        public Uri PortalUri { get; }

        public bool IsSignedOn() => _token != null;

        public string GetToken() => _token;
    }
}
