// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GroupLayer): a layer holding
// other layers.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public class GroupLayer : Layer, ILayerContainer
    {
        internal readonly List<Layer> Children = new List<Layer>();

        internal GroupLayer(string name, string uri) : base(name, uri, null)
        {
        }

        public IReadOnlyList<Layer> Layers => Children.AsReadOnly();
    }
}
