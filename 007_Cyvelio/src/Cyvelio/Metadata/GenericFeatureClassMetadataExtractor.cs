/*
 * Claims feature layers whose feature class exists and is not seismic, and produces metadata
 * recording whether the class has Z values, with meters as the Z unit when it does.
 */
using ArcGIS.Desktop.Mapping;

namespace Cyvelio.Metadata
{
    public class GenericFeatureClassMetadataExtractor : IMetadataExtractor
    {
        public bool CanExtract(Layer layer)
        {
            if (layer is not FeatureLayer featureLayer)
                return false;

            var featureClass = featureLayer.GetFeatureClass();
            if (featureClass == null)
                return false;

            return !FeatureClassUtils.IsSeismicFeatureClass(featureClass);
        }

        public DatasetMetadata Extract(Layer layer)
        {
            // The unchecked cast relies on CanExtract having returned true for the same layer
            // first.
            var hasZ = ((FeatureLayer)layer).GetFeatureClass().GetDefinition().HasZ();
            var metadata = new GenericFeatureClassMetadata { HasZ = hasZ };

            if (hasZ)
            {
                metadata.ZUnit = ZUnit.Meters;
            }

            return metadata;
        }
    }
}
