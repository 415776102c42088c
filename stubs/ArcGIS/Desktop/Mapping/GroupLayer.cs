// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GroupLayer): a layer that holds
// other layers.
using System.Collections.Generic;
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class GroupLayer : Layer, ILayerContainer, ILayerContainerEdit
    {
        internal readonly LayerList LayerList = new LayerList();

        public IReadOnlyList<Layer> Layers => LayerList.Layers;

        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => LayerList.Flattened();

        public IReadOnlyList<Layer> FindLayers(string name, bool recursive = true) => LayerList.Find(name, recursive);

        /// <summary>A layer made for the group goes on top of it.</summary>
        void ILayerContainerEdit.AddLayer(Layer layer) => Map.AddLayer(layer, this, 0);

        public override CIMBaseLayer GetDefinition() => new CIMGroupLayer
        {
            Name = Name,
            URI = URI,
            Layers = Layers.Select(l => l.URI).ToArray(),
        };
    }
}
