/*
 * Ribbon button that scans the active map, raises a metadata change notification, then opens the
 * viewer modally without a dataset key.
 */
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
    internal class MetadataViewer_OpenButton : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            // Called without await, unlike the context-menu button's asynchronous scan.
            MetadataTocScanner.ScanActiveMap();
            MetadataService.RaiseMetadataChanged();

            // Passes null instead of a dataset key.
            var window = new MetadataViewerWindow(null)
            {
                Owner = Application.Current.MainWindow
            };
            window.ShowDialog();
        }
    }
}
