// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Layer): a layer of a map, with its
// parent container, its role in the map and the data connection it draws from.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class Layer : MapMember
    {
        internal Layer()
        {
        }

        internal Layer(string name, string uri, CIMDataConnection dataConnection)
        {
            Name = name;
            URI = uri;
            DataConnection = dataConnection;
        }

        internal CIMDataConnection DataConnection { get; }

        /// <summary>The map or group layer holding this layer.</summary>
        public ILayerContainer Parent { get; internal set; }

        public MapLayerType MapLayerType { get; internal set; } = MapLayerType.Operational;

        public ConnectionStatus ConnectionStatus { get; internal set; } = ConnectionStatus.Valid;

        public CIMDataConnection GetDataConnection() => DataConnection;

        public CIMBaseLayer GetDefinition() => new CIMBaseLayer { Name = Name, DataConnection = DataConnection };

        /// <summary>The path of the layer's data source; null for a layer without one.</summary>
        public virtual Uri GetPath() => null;

        /// <summary>The spatial reference of the layer's data; null for a layer without feature data.</summary>
        public ArcGIS.Core.Geometry.SpatialReference GetSpatialReference() =>
            (this as BasicFeatureLayer)?.GetTable() is ArcGIS.Core.Data.FeatureClass fc ? fc.GetDefinition().GetSpatialReference() : null;
    }
}
