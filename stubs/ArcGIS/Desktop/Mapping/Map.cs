// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Map): a map of the project with its
// layers, known by its CIM path URI.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public class Map : ILayerContainer
    {
        internal readonly List<Layer> Children = new List<Layer>();

        internal Map(string name, string uri)
        {
            Name = name;
            URI = uri;
        }

        public string Name { get; }

        /// <summary>The map's CIM path, e.g. CIMPATH=map/map.xml.</summary>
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
            Add(Children);
            return all;
        }
    }
}
