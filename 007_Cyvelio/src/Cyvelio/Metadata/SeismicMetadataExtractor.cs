/*
 * Recognises feature layers whose feature class passes the seismic check, and builds a seismic
 * record whose Z unit is read from the first row of the layer's table.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio.Metadata
{
    public class SeismicMetadataExtractor : IMetadataExtractor
    {
        public bool CanExtract(Layer layer)
        {
            if (!(layer is FeatureLayer fl))
                return false;

            var fc = fl.GetFeatureClass();
            if (fc == null)
                return false;

            return FeatureClassUtils.IsSeismicFeatureClass(fc);
        }

        public DatasetMetadata Extract(Layer layer)
        {
            // The cast relies on CanExtract having accepted this layer; any other layer type
            // throws InvalidCastException here.
            var fl = (FeatureLayer)layer;
            var unit = ZUnit.metres;

            using (var table = fl.GetTable())
            using (var def = table.GetDefinition())
            using (var cursor = table.Search())
            {
                // Only the first row is read. An empty table returns the metres default without
                // looking up the field.
                var firstRow = cursor.MoveNext() ? cursor.Current : null;
                if (firstRow == null)
                    return new SeismicMetadata { Unit = ZUnit.metres }; // default unit

                var unitField = def.FindField("SeismicZUnit");

                // A missing SeismicZUnit field, or a value that does not map to a ZUnit, leaves
                // the unit as metres.
                if (unitField >= 0)
                    unit = Cyvelio.Utils.EnumExtensions.FromValue<ZUnit>(firstRow[unitField]?.ToString()) ?? ZUnit.metres;
            }

            return new SeismicMetadata()
            {
                Unit = unit
            };
        }
    }
}
