// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Map): a map of the project with its
// layers, known by its CIM path URI.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public class Map : ILayerContainer, ILayerContainerEdit
    {
        private static int _lastMapNumber;

        internal readonly List<Layer> Children = new List<Layer>();

        internal Map(string name)
            : this(name, "CIMPATH=map" + Interlocked.Increment(ref _lastMapNumber) + "/map.xml")
        {
        }

        internal Map(string name, string uri)
        {
            Name = name;
            URI = uri;
        }

        public string Name { get; }

        /// <summary>The map's CIM path, e.g. CIMPATH=map/map.xml; a pane reopens its map by this URI.</summary>
        public string URI { get; }

        public IReadOnlyList<Layer> Layers => Children.AsReadOnly();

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
            lock (Children)
                Add(Children.ToList());
            return all;
        }

        /// <summary>The layers named so, top first; recursive also looks into group layers.</summary>
        public IReadOnlyList<Layer> FindLayers(string name, bool recursive = false)
        {
            var layers = recursive ? GetLayersAsFlattenedList() : Layers;
            return layers.Where(l => string.Equals(l.Name, name, StringComparison.Ordinal)).ToList();
        }

        public void RemoveLayer(Layer layer)
        {
            lock (Children)
                Children.Remove(layer);
        }

        /// <summary>A new layer goes on top.</summary>
        void ILayerContainerEdit.AddLayer(Layer layer)
        {
            layer.Map = this;
            layer.Parent = this;
            lock (Children)
                Children.Insert(0, layer);
        }

        /// <summary>A 2D map, or a scene when its view shows it in 3D.</summary>
        public MapType MapType { get; internal set; } = MapType.Map;
    }
}
