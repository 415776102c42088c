/*
 * Context-menu button that opens a modal metadata viewer for the layer selected in the active map
 * view. It is enabled only while a layer is selected. A click rescans the active map for metadata
 * and raises a change notification before opening the viewer on that layer's canonical dataset
 * key.
 */
using System.Linq;
using System.Xaml;
using System.Windows;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Cyvelio.Metadata;
using Autofac;
namespace Cyvelio
{
    [System.CLSCompliant(false)]
    public class ContextMenuMetadataButton : ArcGIS.Desktop.Framework.Contracts.Button
    {
        private IMetadataService _metadataService = GroundModelModule.Container.Resolve<IMetadataService>();
        private IMetadataExtractor _extractorService = GroundModelModule.Container.Resolve<IMetadataExtractor>();

        /// <summary>
        /// Sets Enabled from whether the active map view exists and has at least one selected
        /// layer.
        /// </summary>
        protected override void OnUpdate()
        {
            bool enabled = false;
            if (MapView.Active != null)
            {
                var layer = MapView.Active.GetSelectedLayers().FirstOrDefault();
                enabled = layer != null;
            }
            Enabled = enabled;
        }

        protected override async void OnClick()
        {
            Layer? layer = null;
            if (MapView.Active != null)
            {
                var selectedLayers = MapView.Active.GetSelectedLayers();
                layer = selectedLayers.FirstOrDefault();
            }
            
            if (layer == null)
                return;

            // Awaited so the scan finishes before the change notification and before the viewer
            // reads metadata.
            await MetadataTocScanner.ScanActiveMapAsync();
            MetadataService.RaiseMetadataChanged();

            // Only the first selected layer is used; its URI becomes a DatasetKey, which is mapped
            // to its canonical key.
            var window = new MetadataViewerWindow(GroundModelModule.Container.Resolve<IMetadataService>().ResolveToCanonical(new DatasetKey(layer.URI)))
            {
                Owner = Application.Current.MainWindow
            };
            // ShowDialog blocks until the viewer closes.
            window.ShowDialog();
        }
    }
}
