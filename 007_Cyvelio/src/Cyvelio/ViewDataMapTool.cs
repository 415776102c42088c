/*
 * A map tool where the user drags a rectangle on the active map view to pick features. When the
 * sketch completes, the features under the rectangle are grouped by layer into object IDs, each
 * one is flashed on the map, and the grouped IDs go to GroundModelModule for display.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Cyvelio;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Cyvelio {
    internal class ViewDataMapTool : MapTool {

        public ViewDataMapTool() {
            // The rectangle is kept in screen coordinates and finishes as soon as the mouse is
            // released, with no separate finishing click.
            IsSketchTool = true;
            SketchType = SketchGeometryType.Rectangle;
            SketchOutputMode = ArcGIS.Desktop.Mapping.SketchOutputMode.Screen;
            UseSnapping = true;
            CompleteSketchOnMouseUp = true;
            Cursor = Cursors.Cross;
        }

        protected override Task OnToolActivateAsync(bool active) {
            return base.OnToolActivateAsync(active);
        }

        protected override Task OnToolDeactivateAsync(bool hasMapViewChanged) {
            return base.OnToolDeactivateAsync(hasMapViewChanged);
        }

        protected override async Task<bool> OnSketchCompleteAsync(Geometry geometry) {
            var mv = MapView.Active;
            // Feature lookup and flashing run inside QueuedTask.Run, the ArcGIS Pro worker thread
            // that map queries require.
            var mapItemIDs = await QueuedTask.Run(() => {
                var result = mv.GetFeatures(geometry, true, false);
                var featureLayerToItemIDs = new Dictionary<BasicFeatureLayer, List<long>>();
                foreach (var item in result.ToDictionary()) {
                    // Each key is cast with as, so only layers that are a BasicFeatureLayer keep
                    // their real reference.
                    var layer = item.Key as BasicFeatureLayer;
                    var itemIDs = item.Value;
                    featureLayerToItemIDs[layer] = itemIDs;
                }

                foreach (var layer in featureLayerToItemIDs.Keys) {
                    var oids = featureLayerToItemIDs[layer];
                    foreach (var id in oids) {
                        mv.FlashFeature(layer, id);
                    }
                }
                return featureLayerToItemIDs;
            });

            // Runs after the await, once the grouped IDs are complete; the tool reports the sketch
            // as handled by returning true.
            GroundModelModule.Current.DisplayFeatures(mapItemIDs);
            return true;
        }

    }
}
