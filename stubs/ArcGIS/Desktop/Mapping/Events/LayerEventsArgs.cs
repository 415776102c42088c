// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.LayerEventsArgs): the layers
// a layer event is about.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping.Events
{
    public class LayerEventsArgs : EventArgs
    {
        public LayerEventsArgs(IEnumerable<Layer> layers)
        {
            Layers = new List<Layer>(layers);
        }

        public IReadOnlyList<Layer> Layers { get; }
    }
}
