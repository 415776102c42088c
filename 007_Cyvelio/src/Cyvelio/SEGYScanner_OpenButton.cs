/*
 * ArcGIS Pro add-in button that opens the SEG-Y scanner on the current map view, but only when a
 * 2D map view is active; otherwise it shows a message and does nothing.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Cyvelio.Services;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.DragDrop;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Framework;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Core.Geoprocessing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Xceed.Wpf.Toolkit;
using ArcGIS.Desktop.Core;
using System.Windows;
using static Cyvelio.GroundModel.Core.NetCdf.SegyToNetCdf;
using System.Diagnostics.Eventing.Reader;
using Cyvelio.Models;
using System.Reflection.Metadata;
using Microsoft.Extensions.Logging.Abstractions;
using Cyvelio.Services.Esri;
using Cyvelio.Data;
using Cyvelio.Data.Services;
using Microsoft.Extensions.DependencyInjection;
using Cyvelio.GroundModel.Core.NetCdf;
using Cyvelio.UI.DragDrop;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using Cyvelio.Tasks;


namespace Cyvelio
{
    internal class SEGYScanner_OpenButton : Button
    {
        protected override void OnClick()
        {
            // A missing view and a 3D scene view both fail here, and the null test comes first so
            // ViewingMode is never read on a null view.
            if (MapView.Active == null || MapView.Active.ViewingMode != MapViewingMode.Map)
            {
                MessageBox.Show("Please activate a 2D map.");
                return;
            }
            // The view checked above is the one passed on, so the scanner is always created for a
            // 2D map.
            SEGYScannerViewModel.Create(MapView.Active);
        }
    }
}
