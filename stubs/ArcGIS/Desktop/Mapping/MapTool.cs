// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapTool): a DAML tool that works on
// the active map view, optionally by sketching a geometry the host hands to OnSketchCompleteAsync.
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Mapping
{
    public enum SketchGeometryType { Point, Multipoint, Line, Polygon, Rectangle, Circle, Ellipse, Lasso }

    public enum SketchOutputMode { Map, Screen }

    public class MapViewMouseButtonEventArgs : EventArgs
    {
        public MapViewMouseButtonEventArgs(MapView mapView) { MapView = mapView; }
        public MapView MapView { get; }
        public bool Handled { get; set; }
    }

    public abstract class MapTool : Tool
    {
        protected bool IsSketchTool { get; set; }
        protected SketchGeometryType SketchType { get; set; }
        protected SketchOutputMode SketchOutputMode { get; set; }
        protected bool UseSnapping { get; set; }
        protected bool CompleteSketchOnMouseUp { get; set; }
        protected System.Windows.Input.Cursor Cursor { get; set; }
        protected CIMSymbolReference SketchSymbol { get; set; }

        protected MapView ActiveMapView => MapView.Active;

        protected virtual Task OnToolActivateAsync(bool hasMapViewChanged) => Task.CompletedTask;

        protected virtual Task OnToolDeactivateAsync(bool hasMapViewChanged) => Task.CompletedTask;

        protected virtual Task<bool> OnSketchCompleteAsync(Geometry geometry) => Task.FromResult(false);

        protected virtual void OnToolMouseDown(MapViewMouseButtonEventArgs e)
        {
        }

        /// <summary>A graphic drawn over the active map until the returned object is disposed.</summary>
        protected Task<IDisposable> AddOverlayAsync(Geometry geometry, CIMSymbolReference symbol) =>
            Task.FromResult(ActiveMapView.AddOverlay(geometry, symbol));
    }
}
