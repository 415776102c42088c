/*
 * Draws a red point at the given coordinates on a map view, keeping a single overlay: each update
 * disposes the previous overlay before adding the new one.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using System;

namespace Cyvelio
{
    /// <summary>
    /// Marks the trace under the scanner's cursor on the map: one point overlay, moved by
    /// replacing it.
    /// </summary>
    internal class MapOverlayPainter
    {
        private readonly Func<MapView> _mapView;
        private MapOverlayGraphics _cursor;

        public MapOverlayPainter(Func<MapView> mapView)
        {
            _mapView = mapView;
        }

        public void updateCursorPoint(double x, double y, SpatialReference spatialReference)
        {
            // The view is fetched through the delegate on every update rather than held. With no
            // view, nothing changes and the previous point stays drawn.
            MapView mapView = _mapView();
            if (mapView == null)
                return;
            _cursor.disposable?.Dispose();
            MapPoint point = MapPointBuilderEx.CreateMapPoint(x, y, spatialReference);
            var symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.RedRGB).MakeSymbolReference();
            _cursor = new MapOverlayGraphics { geometry = point, symbol = symbol, disposable = mapView.AddOverlay(point, symbol) };
        }
    }
}
