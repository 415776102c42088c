// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Map): a map, named and addressed
// by its URI, with its layers in drawing order.
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public class Map
    {
        private readonly List<Layer> _layers = new();

        internal Map(string name)
        {
            Name = name;
            URI = "CIMPATH=map/" + name + ".xml";
        }

        public string Name { get; }
        public string URI { get; }

        public IReadOnlyList<Layer> GetLayersAsFlattenedList()
        {
            lock (_layers) return _layers.ToList();
        }

        public IReadOnlyList<Layer> FindLayers(string name) =>
            GetLayersAsFlattenedList().Where(l => l.Name == name).ToList();

        /// <summary>Removes the layers; LayersRemovedEvent tells the subscribers.</summary>
        public void RemoveLayers(IEnumerable<Layer> layers)
        {
            var removed = new List<Layer>();
            lock (_layers)
            {
                foreach (var layer in layers.ToList())
                    if (_layers.Remove(layer))
                        removed.Add(layer);
            }
            if (removed.Count > 0)
                LayersRemovedEvent.Publish(new LayerEventsArgs(removed));
        }

        internal void AddLayer(Layer layer)
        {
            lock (_layers) _layers.Insert(0, layer);
            LayersAddedEvent.Publish(new LayerEventsArgs(new[] { layer }));
        }
    }
}
