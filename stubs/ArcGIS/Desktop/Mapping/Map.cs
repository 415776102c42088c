// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Map): a map of the project and its
// layers, known by its CIM path URI.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public class Map : ILayerContainerEdit, ILayerContainer
    {
        private static int _lastMapNumber;
        private readonly List<Layer> _layers = new List<Layer>();

        internal Map(string name)
        {
            Name = name;
            URI = "CIMPATH=map" + Interlocked.Increment(ref _lastMapNumber) + "/map.xml";
        }

        public string Name { get; }

        /// <summary>Identifies the map in the project; a pane reopens its map by this URI.</summary>
        public string URI { get; }

        /// <summary>The layers named so, top first; recursive also looks into group layers (none here).</summary>
        public IReadOnlyList<Layer> FindLayers(string name, bool recursive = false)
        {
            lock (_layers)
                return _layers.Where(l => string.Equals(l.Name, name, StringComparison.Ordinal)).ToList();
        }

        public void RemoveLayer(Layer layer)
        {
            lock (_layers)
                _layers.Remove(layer);
        }

        /// <summary>A new layer goes on top.</summary>
        void ILayerContainerEdit.AddLayer(Layer layer)
        {
            layer.Map = this;
            lock (_layers)
                _layers.Insert(0, layer);
        }

        public IReadOnlyList<Layer> Layers
        {
            get { lock (_layers) return _layers.ToList(); }
        }

        /// <summary>Every layer of the map, group layers and their layers included, top down.</summary>
        public IReadOnlyList<Layer> GetLayersAsFlattenedList()
        {
            var all = new List<Layer>();
            void Add(IEnumerable<Layer> layers)
            {
                foreach (var layer in layers)
                {
                    all.Add(layer);
                    if (layer is GroupLayer group)
                        Add(group.Layers);
                }
            }
            Add(Layers);
            return all;
        }

        /// <summary>A 2D map, or a scene when its view shows it in 3D.</summary>
        public MapType MapType { get; internal set; } = MapType.Map;
        public void RemoveLayers(IEnumerable<Layer> layers)
        {
            foreach (var layer in layers.ToList())
                RemoveLayer(layer);
        }
    }
}
