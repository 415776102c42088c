// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.FeatureLayer): a layer over a
// feature class.
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Mapping
{
    public class FeatureLayer : BasicFeatureLayer
    {
        internal FeatureLayer(string name, string uri, FeatureClass featureClass, CIMDataConnection dataConnection)
            : base(name, uri, featureClass, dataConnection)
        {
        }

        public FeatureClass GetFeatureClass() => GetTable() as FeatureClass;
    }
}
