// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a map
// pane; Active is the view of the active map pane, null while none is open. The stand-in's views
// draw nothing.
using System.Collections.Generic;
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class MapView
    {
        internal MapView(Map map, MapViewingMode viewingMode = default)
        {
            Map = map;
            ViewingMode = viewingMode;
        }

        public static MapView Active { get; internal set; }

        public Map Map { get; }

        public MapViewingMode ViewingMode { get; }

        /// <summary>The stand-in's views draw nothing, so they are ready at once.</summary>
        public bool IsReady => true;

        /// <summary>The stand-in's views draw nothing, so zooming only reports success.</summary>
        public bool ZoomTo(Layer layer, bool selectedOnly = false, TimeSpan? duration = null) => layer != null;

        internal readonly List<Layer> SelectedLayers = new List<Layer>();

        /// <summary>The layers selected in the view's table of contents.</summary>
        public IReadOnlyList<Layer> GetSelectedLayers() => SelectedLayers.ToList();
    }
}
