// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.BasicFeatureLayer): a layer that
// draws the rows of a table or feature class.
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class BasicFeatureLayer : Layer
    {
        private readonly Table _table;

        internal BasicFeatureLayer(string name, string uri, Table table, CIMDataConnection dataConnection)
            : base(name, uri, dataConnection)
        {
            _table = table;
        }

        /// <summary>The query limiting the features shown; null when none is active.</summary>
        public DefinitionQuery ActiveDefinitionQuery { get; set; }

        public Table GetTable() => _table;

        public override Uri GetPath() => _table?.GetPath();
    }
}
