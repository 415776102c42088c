// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.FeatureLayer): a layer drawing a
// feature class.
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Mapping
{
    public class FeatureLayer : Layer
    {
        private readonly FeatureClass _featureClass;

        internal FeatureLayer(string name, FeatureClass featureClass)
            : base(name, featureClass.GetDefinition().GetSpatialReference())
        {
            _featureClass = featureClass;
        }

        public FeatureClass GetFeatureClass() => _featureClass;
    }
}
