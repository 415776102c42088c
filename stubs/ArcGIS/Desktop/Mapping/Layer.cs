// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Layer): a layer of a map, under
// the map itself or under a group layer, with the path of its data source.
using System.IO;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class Layer : MapMember
    {
        /// <summary>The map, or the group layer holding this layer.</summary>
        public ILayerContainer Parent { get; internal set; }

        public MapLayerType MapLayerType => MapLayerType.Operational;

        /// <summary>The layer's data source (a dataset path), null for layers without one.</summary>
        internal Uri DataSource { get; set; }

        /// <summary>Broken when the layer names a data source that can no longer be opened.</summary>
        public virtual ConnectionStatus ConnectionStatus => ConnectionStatus.Valid;

        /// <summary>Nothing hides a layer in the stand-in host.</summary>
        public bool IsVisible => true;

        public Uri GetPath() => DataSource;

        public virtual SpatialReference GetSpatialReference() => Map?.SpatialReference;

        public virtual CIMBaseLayer GetDefinition() => new CIMBaseLayer { Name = Name, URI = URI, DataConnection = GetDataConnection() };

        public CIMDataConnection GetDataConnection()
        {
            if (DataSource == null)
                return null;
            var path = DataSource.IsFile ? DataSource.LocalPath : DataSource.ToString();
            return new CIMStandardDataConnection
            {
                WorkspaceConnectionString = "DATABASE=" + Path.GetDirectoryName(path),
                Dataset = Path.GetFileName(path),
            };
        }

        /// <summary>The stand-in draws nothing, so there is no display cache to clear.</summary>
        public void ClearDisplayCache()
        {
        }

        /// <summary>The dataset path a standard data connection names ("DATABASE=&lt;workspace&gt;" and the dataset).</summary>
        internal static Uri DataSourceOf(CIMDataConnection dataConnection)
        {
            if (dataConnection is not CIMStandardDataConnection standard || string.IsNullOrEmpty(standard.Dataset))
                return null;
            var workspace = (standard.WorkspaceConnectionString ?? "").Split(';')
                .Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("DATABASE=", StringComparison.OrdinalIgnoreCase))?.Substring("DATABASE=".Length);
            return string.IsNullOrEmpty(workspace) ? null : new Uri(Path.Combine(workspace, standard.Dataset));
        }
    }
}
