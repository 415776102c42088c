// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Licensing.LicenseInformation): the product
// level of the running host. The stand-in host answers Basic, the lowest level.
namespace ArcGIS.Core.Licensing
{
    public enum LicenseLevels { Basic = 100, Standard = 200, Advanced = 300 }

    public static class LicenseInformation
    {
        public static LicenseLevels Level => LicenseLevels.Basic;
    }
}
