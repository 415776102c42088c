// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.IMapPane and the host's map pane):
// the pane that shows a map's view. Its DAML id is "esri_mapping_mapPane" and its content id the
// map's URI. CreateMapPaneAsync opens a map in a new pane, as the user does in the host.
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    internal sealed class MapPane : Pane, IMapPane
    {
        internal const string PaneID = "esri_mapping_mapPane";

        public MapPane(Map map, MapViewingMode viewingMode)
        {
            MapView = new MapView(map, viewingMode);
            ContentID = map.URI;
            Caption = map.Name;
        }

        public MapView MapView { get; }
    }

    public static class MapPaneExtensions
    {
        /// <summary>Opens the map in a new map pane, which becomes the active pane.</summary>
        public static Task<IMapPane> CreateMapPaneAsync(this PaneCollection panes, Map map, MapViewingMode viewingMode = MapViewingMode.Map)
        {
            var entry = new DamlEntry
            {
                Id = MapPane.PaneID,
                Kind = "pane",
                ClassName = typeof(MapPane).FullName!,
                Caption = map.Name,
                Assembly = typeof(MapPane).Assembly,
            };
            var pane = (MapPane)DamlRegistry.Create(entry, null, new object[] { map, viewingMode });
            panes.Open(pane);
            MapViewInitializedEvent.Publish(new MapViewEventArgs(pane.MapView));
            ActiveMapViewChangedEvent.Publish(new ActiveMapViewChangedEventArgs(pane.MapView, null));
            return Task.FromResult<IMapPane>(pane);
        }
    }
}
