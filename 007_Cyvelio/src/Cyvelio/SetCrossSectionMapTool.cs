/*
 * A map tool that turns a single click into a set of line features for cross-section navigation.
 * The constructor sets up a snapping point sketch that finishes on mouse-up. When the sketch
 * completes, a queued task finds the features under the click and keeps only polyline or line
 * feature layers. If more than one layer matched and any of them is a 2D seismic layer in the
 * current viewer's file list, it narrows the set to those layers. It then flashes every kept
 * feature and returns the layer-to-IDs map. The map is handed to the ground model module, or a
 * message is shown if the map is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio
{

    internal class SetCrossSectionMapTool : MapTool
    {
        public SetCrossSectionMapTool()
        {
            IsSketchTool = true;
            SketchType = SketchGeometryType.Point;
            // The sketch geometry arrives in screen coordinates, and GetFeatures is called with
            // that same geometry.
            SketchOutputMode = SketchOutputMode.Screen;
            UseSnapping = true;
            CompleteSketchOnMouseUp = true;
            Cursor = Cursors.Cross;
        }

        protected override Task OnToolActivateAsync(bool active)
        {
            return base.OnToolActivateAsync(active);
        }

        protected override Task OnToolDeactivateAsync(bool hasMapViewChanged)
        {
            return base.OnToolDeactivateAsync(hasMapViewChanged);
        }

        protected override async Task<bool> OnSketchCompleteAsync(Geometry geometry)
        {
            MapView mv = MapView.Active;

            // The map view is read before entering the task and used inside it, so the query,
            // filtering and flashing all run against that one view.
            Dictionary<BasicFeatureLayer, List<long>> layerObjects = await QueuedTask.Run(() =>
            {
                SelectionSet selectionSet = mv.GetFeatures(geometry, true, false);

                Dictionary<BasicFeatureLayer, List<long>> selectableLayerObjects = new Dictionary<BasicFeatureLayer, List<long>>();
                foreach (KeyValuePair<MapMember, List<long>> kvp in selectionSet.ToDictionary())
                {
                    if (kvp.Key is FeatureLayer featureLayer)
                    {
                        // Polygon and point layers under the click are dropped here, so clicking
                        // only on those gives an empty result.
                        if ((featureLayer.ShapeType == ArcGIS.Core.CIM.esriGeometryType.esriGeometryPolyline ||
                                featureLayer.ShapeType == ArcGIS.Core.CIM.esriGeometryType.esriGeometryLine))
                        {
                            List<long> foids = kvp.Value;
                            selectableLayerObjects[featureLayer] = foids;
                        }
                    }
                }

                // Cross section view navigation requires a line feature
                if (selectableLayerObjects.Count > 1)
                {
                    // With no open viewer or no file items, the narrowing step is skipped and all
                    // the line layers are kept.
                    List<TocItem> fileItems = ChromePaneViewModel.CurrentChromeViewer?.FileItems;
                    if (fileItems != null)
                    {
                        // First, try to find 2D Seismic layers
                        var seismicLayerObjects = selectableLayerObjects
                            .Where(kvp => TOCViewModel.FindItemFromLayer(fileItems, kvp.Key) is Seismic2DLayerItem)
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                        // Seismic layers take priority only when at least one exists; otherwise
                        // the mixed set stays as it is.
                        if (seismicLayerObjects.Count > 0)
                        {
                            // Found 2D Seismic layers - use only those
                            selectableLayerObjects = seismicLayerObjects;
                        }
                    }
                }

                foreach (KeyValuePair<BasicFeatureLayer, List<long>> kvp in selectableLayerObjects)
                {
                    foreach (long oid in kvp.Value)
                    {
                        mv.FlashFeature(kvp.Key, oid);
                    }
                }

                return selectableLayerObjects;
            }, TaskCreationOptions.None);

            if (layerObjects.Count == 0)
            {
                MessageBox.Show("Cross section navigation requires a line or polyline feature.", "Invalid Feature Type");
                // The tool returns true here too, so an unsuitable click only shows the message
                // and the module is not updated.
                return true;
            }

            GroundModelModule.Current.SetCrossSectionGeometry(layerObjects);
            return true;
        }
    }
}
