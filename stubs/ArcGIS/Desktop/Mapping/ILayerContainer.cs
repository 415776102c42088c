// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ILayerContainer): a map or group
// layer that holds layers, the first one drawn on top.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public interface ILayerContainer
    {
        IReadOnlyList<Layer> Layers { get; }

        /// <summary>Every layer below the container, parents before their children, top first.</summary>
        IReadOnlyList<Layer> GetLayersAsFlattenedList();

        IReadOnlyList<Layer> FindLayers(string name, bool recursive = true);
    }

    /// <summary>The layer list kept by a map or a group layer.</summary>
    internal sealed class LayerList
    {
        private readonly List<Layer> _layers = new List<Layer>();

        public IReadOnlyList<Layer> Layers
        {
            get { lock (_layers) return _layers.ToList(); }
        }

        public void Insert(int index, Layer layer)
        {
            lock (_layers)
                _layers.Insert(Math.Clamp(index, 0, _layers.Count), layer);
        }

        public bool Remove(Layer layer)
        {
            lock (_layers)
                return _layers.Remove(layer);
        }

        public IReadOnlyList<Layer> Flattened()
        {
            var all = new List<Layer>();
            foreach (var layer in Layers)
            {
                all.Add(layer);
                if (layer is ILayerContainer container)
                    all.AddRange(container.GetLayersAsFlattenedList());
            }
            return all;
        }

        public IReadOnlyList<Layer> Find(string name, bool recursive) =>
            (recursive ? Flattened() : Layers).Where(l => l.Name == name).ToList();
    }
}
