// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.FeatureLayer): a feature layer,
// drawn with a simple renderer.
using System.Collections.Generic;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Mapping
{
    public class FeatureLayer : BasicFeatureLayer
    {
        private CIMRenderer _renderer;

        public FeatureClass GetFeatureClass() => OpenFeatureClass();

        /// <summary>A new layer draws every feature with one default symbol of its shape type.</summary>
        public CIMRenderer GetRenderer()
        {
            return _renderer ??= new CIMSimpleRenderer
            {
                Label = Name,
                Symbol = SymbolFactory.DefaultSymbolFor(ShapeType).MakeSymbolReference(),
            };
        }

        /// <summary>The layer's fields; the alias is the field's alias name, or its name.</summary>
        public List<FieldDescription> GetFieldDescriptions()
        {
            var fc = OpenFeatureClass();
            if (fc == null)
                return new List<FieldDescription>();
            return fc.GetDefinition().GetFields()
                .Select(f => new FieldDescription(f.Name, string.IsNullOrEmpty(f.AliasName) ? f.Name : f.AliasName, f.FieldType))
                .ToList();
        }

        internal FeatureLayer()
        {
        }

        /// <summary>A layer the host makes itself (AddInHost.AddLayer) over the feature class its data connection names.</summary>
        internal FeatureLayer(string name, string uri, FeatureClass featureClass, CIMDataConnection dataConnection)
        {
            Name = name;
            URI = uri;
            DataSource = DataSourceOf(dataConnection);
        }
    }
}
